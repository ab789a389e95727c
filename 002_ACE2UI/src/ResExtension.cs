/*
 * XAML markup extension that looks up a localized string by Key through SR.GetString and returns
 * it as the property value. A failed lookup returns readable error text instead of throwing, so a
 * bad key shows up in the UI.
 */
using System;
using System.Windows.Markup;

using ACE2_UI.Utilities;

namespace ACE2_UI
{
    [MarkupExtensionReturnType(typeof(object))]
    [ContentProperty("Key")]
    public class ResExtension : MarkupExtension
    {
        public ResExtension()
            : base()
        {
        }

        /// <summary>
        /// This one-string constructor lets markup pass the key as a positional argument.
        /// </summary>
        public ResExtension(string key)
            : this()
        {
            this.Key = key;
        }

        public string Key{ get; set; }
        private object GetValue(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "Resource key is empty.";
            }

            string rt = SR.GetString(key);

            // An empty lookup result is treated the same as a missing key.
            if (string.IsNullOrEmpty(rt))
            {
                return string.Format("Can't find resource value by key:'{0}'.", key);
            }

            return rt;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;

            // The value depends only on Key, not on the target object or property.
            return GetValue(this.Key);
        }
    }
}
