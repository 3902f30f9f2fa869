namespace LanguageManager {
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Holds the current language (Languages/{LanguageId}.xml beside the executable) and the
    /// default language EN, which answers every key the current one lacks.
    /// </summary>
    public class LanguageContext : INotifyPropertyChanged {

        public const string DefaultLanguageId = "EN";

        private static LanguageContext instance;
        private static string languageId = DefaultLanguageId;

        // Loaded synchronously, so a Document is there as soon as a Source is set.
        private LngXmlDataProvider languageDataProvider = new LngXmlDataProvider() { IsAsynchronous = false };
        private LngXmlDataProvider languageDataProviderDefault = new LngXmlDataProvider() { IsAsynchronous = false };

        public event PropertyChangedEventHandler PropertyChanged;

        private LanguageContext() {
            languageDataProviderDefault.Source = GetLanguageUri(DefaultLanguageId);
            languageDataProvider.Source = GetLanguageUri(languageId);
        }

        public static LanguageContext Instance {
            get {
                if (instance == null) {
                    instance = new LanguageContext();
                }
                return instance;
            }
        }

        /// <summary>
        /// Setting it loads that language's file and tells the bindings.
        /// </summary>
        public static string LanguageId {
            get { return languageId; }
            set {
                Instance.UpdateLanguageSource(value);
                Instance.OnPropertyChanged("LanguageDataProvider");
            }
        }

        public LngXmlDataProvider LanguageDataProvider {
            get { return languageDataProvider; }
        }

        public LngXmlDataProvider LanguageDataProviderDefault {
            get { return languageDataProviderDefault; }
        }

        /// <summary>
        /// Switches to the given language; null reloads the files of the languages in use.
        /// </summary>
        public void UpdateLanguageSource(string newLanguageId) {
            if (newLanguageId == null) {
                languageDataProviderDefault.Refresh();
                languageDataProvider.Refresh();
            }
            else if (!newLanguageId.Equals(languageId)) {
                languageId = newLanguageId;
                languageDataProvider.Source = GetLanguageUri(languageId);
            }
        }

        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public static string[] GetLanguageIds() {
            string folder = Path.Combine(GetCurrentDirectory(), "Languages");
            if (!Directory.Exists(folder)) {
                return new string[0];
            }
            return Directory.GetFiles(folder, "*.xml").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(id => id).ToArray();
        }

        public static string GetCurrentDirectory() {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static Uri GetLanguageUri(string id) {
            return new Uri(Path.Combine(GetCurrentDirectory(), "Languages", id + ".xml"), UriKind.Absolute);
        }
    }
}
