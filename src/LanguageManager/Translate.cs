namespace LanguageManager {
    using System.Globalization;

    /// <summary>
    /// Texts for code: the current language, then the default language, then "&lt;???&gt;".
    /// </summary>
    public static class Translate {

        public static string GetValue(string name, string property) {
            return (string) new LanguageConverter(name, property, null).Convert(null, typeof(string), null, CultureInfo.CurrentCulture);
        }
    }
}
