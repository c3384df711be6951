using System;
using System.ComponentModel;
using System.Resources;

namespace Gartelix.Common
{
    /// <summary>
    /// A description whose text is the string resource named by the key, from
    /// LocalizableDescriptionAttribute.resx beside this file.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class LocalizableDescriptionAttribute : DescriptionAttribute
    {
        private static readonly ResourceManager mResources = new ResourceManager(typeof(LocalizableDescriptionAttribute));

        public LocalizableDescriptionAttribute(string resourceKey)
            : base(resourceKey)
        {
        }

        public override string Description
        {
            get { return mResources.GetString(DescriptionValue); }
        }
    }
}
