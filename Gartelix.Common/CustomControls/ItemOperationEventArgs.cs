using System;

namespace Gartelix.Common.CustomControls
{
    /// <summary>
    /// Raised by CustomSortedList when an item is added or removed.
    /// </summary>
    public class ItemOperationEventArgs : EventArgs
    {
        private int mIndex;
        private IParentUserControl mParentControl;
        private bool mRemoved;

        /// <summary>
        /// The item's sorted index in the list.
        /// </summary>
        public int Index
        {
            get { return mIndex; }
        }

        /// <summary>
        /// The parent of a child control, otherwise null.
        /// </summary>
        public IParentUserControl ParentControl
        {
            get { return mParentControl; }
        }

        public bool Removed
        {
            get { return mRemoved; }
        }

        public ItemOperationEventArgs(int index, IParentUserControl parentControl, bool removed)
        {
            mIndex = index;
            mParentControl = parentControl;
            mRemoved = removed;
        }
    }
}
