/*
 * Supplies localized text to WPF bindings. Each converter instance is tied to one XML attribute
 * path, which it looks up first in the current language document and then in a default. It returns
 * a placeholder when neither yields text. The bound value and the converter parameter are ignored,
 * so the output depends only on the constructor arguments and the loaded documents.
 */
namespace LanguageManager {
    using System.Windows.Data;
    using System.Xml;

    public class LanguageConverter : IValueConverter {

        private string name;
        private string propName;
        private object defaultValue;

        public LanguageConverter(string name, string propName, object defaultValue) {
            this.name = name;
            this.propName = propName;
            this.defaultValue = defaultValue;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {

            object reval = null;

            XmlDocument xmlDocument = LanguageContext.Instance.LanguageDataProvider.Document;
            if (xmlDocument != null) {
                XmlNode xmlName = xmlDocument.SelectSingleNode(string.Format("/Language/{0}/@{1}", name, propName));
                if (xmlName != null) {
                    if (!string.IsNullOrEmpty(xmlName.Value)) {
                        reval = xmlName.Value;
                    }
                }
            }
            if (reval == null) {
                // A non-empty defaultValue takes priority over the default-language document,
                // which is consulted only when no default was given.
                if (string.IsNullOrEmpty((string) defaultValue)) {
                    xmlDocument = LanguageContext.Instance.LanguageDataProviderDefault.Document;
                    if (xmlDocument != null) {
                        XmlNode xmlName = xmlDocument.SelectSingleNode(string.Format("/Language/{0}/@{1}", name, propName));
                        if (xmlName != null) {
                            if (!string.IsNullOrEmpty(xmlName.Value)) {
                                reval = xmlName.Value;
                            }
                        }
                    }
                }
                else {
                    reval = defaultValue;
                }
                if (reval == null) {
                    reval = "<???>";
                }
            }

            // Applied after every fallback, so the placeholder is also replaced in defaults and in
            // text from the fallback document.
            if (reval is string) {
                reval = ((string) reval).Replace("%PRODUCTNAME%", "easyAID");
            }

            return reval;

        }

        /// <summary>
        /// One-way only: changes from the target are never written back.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return Binding.DoNothing;
        }

    }
}
