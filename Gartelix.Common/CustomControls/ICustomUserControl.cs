using System.Windows.Forms;

namespace Gartelix.Common.CustomControls
{
    public enum SpecialButtonState
    {
        Normal,
        Hover,
        Selected,
        Disabled
    }

    public enum TextAlignMode
    {
        Line,
        Rectangle
    }

    /// <summary>
    /// A child holds a reference back to its parent.
    /// </summary>
    public interface IChildUserControl : ICustomUserControl
    {
        IParentUserControl ParentUserControl
        {
            get;
            set;
        }
    }

    public interface IParentUserControl : ICustomUserControl
    {
        /// <summary>
        /// Children are keyed by an IExtendedPanelKey, and the list ordering may depend on Degree.
        /// </summary>
        CustomSortedList<IExtendedPanelKey, IChildUserControl> Items
        {
            get;
        }
    }

    /// <summary>
    /// Selection and hover are set and removed in pairs, which lets controls switch visual state on
    /// their own.
    /// </summary>
    public interface ICustomUserControl
    {
        void SetSelection();
        void RemoveSelection();
        void SetHover();
        void RemoveHover();
    }

    public interface IExtendedPanelKey
    {
        int Degree
        {
            get;
            set;
        }
    }
}
