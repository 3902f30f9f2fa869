/*
 * Extends the WPF XML data provider so that a language file given by an absolute path is watched
 * on disk. Any change, creation, deletion or rename of that file asks LanguageContext to refresh
 * its language source. It then raises a change notification for LanguageDataProvider, so bindings
 * read their text again.
 */
namespace LanguageManager {
    using System;
    using System.Windows.Data;
    using System.Windows;
    using System.IO;

    public class LngXmlDataProvider : XmlDataProvider {

        FileSystemWatcher watcher = new FileSystemWatcher();

        /// <summary>
        /// Hides rather than overrides the base Source, so the watcher is set up only when Source
        /// is assigned through this type; assigning it via an XmlDataProvider reference skips the
        /// watcher.
        /// </summary>
        public new Uri Source {
            get {
                return base.Source;
            }
            set {
                base.Source = value;
                watcher.EnableRaisingEvents = false;
                // A relative URI leaves the watcher disabled, so such a file is not reloaded when
                // it is edited.
                if (value.IsAbsoluteUri) {
                    watcher.Path = Path.GetDirectoryName(value.OriginalString);
                    watcher.Filter = Path.GetFileName(value.OriginalString);
                    // Handlers of an earlier Source come off first, so each change reloads once.
                    watcher.Changed -= new FileSystemEventHandler(file_Changed);
                    watcher.Deleted -= new FileSystemEventHandler(file_Changed);
                    watcher.Created -= new FileSystemEventHandler(file_Changed);
                    watcher.Renamed -= new RenamedEventHandler(file_Renamed);
                    watcher.Changed += new FileSystemEventHandler(file_Changed);
                    watcher.Deleted += new FileSystemEventHandler(file_Changed);
                    watcher.Created += new FileSystemEventHandler(file_Changed);
                    watcher.Renamed += new RenamedEventHandler(file_Renamed);
                    watcher.EnableRaisingEvents = true;
                }
            }
        }

        void file_Renamed(object sender, RenamedEventArgs e) {
            LanguageContext.Instance.UpdateLanguageSource(null);
            LanguageContext.Instance.OnPropertyChanged("LanguageDataProvider");
        }

        void file_Changed(object sender, FileSystemEventArgs e) {
            LanguageContext.Instance.UpdateLanguageSource(null);
            LanguageContext.Instance.OnPropertyChanged("LanguageDataProvider");
        }

    }
}
