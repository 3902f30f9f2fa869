/*
 * Describes one available language by its identifier and produces a flag image for it. The image
 * is looked up first as a PNG file under the Languages folder of the directory LanguageContext
 * reports, then as the embedded resource flag_<id>.png, then as the embedded flag_unknown.png. A
 * failure at any step is swallowed and the next step is tried.
 */
namespace LanguageManager {
    using System;
    using System.Windows.Media.Imaging;
    using System.Windows.Resources;
    using System.Windows;
    using System.IO;

    public class LanguageDescriptor {

        string languageId;

        public LanguageDescriptor(string languageId) {
            this.languageId = languageId;
        }

        public string LanguageId {
            get { return languageId; }
        }

        /// <summary>
        /// Builds a new BitmapImage on every read and caches nothing, so binding to it repeatedly
        /// reopens the sources; each later attempt runs only while bitmapImage is still null.
        /// </summary>
        public BitmapImage BitmapSource {
            get {
                BitmapImage bitmapImage = null;
                // Try 1 (from Language directory as *.png)
                Uri uri = new Uri(Path.Combine(LanguageContext.GetCurrentDirectory(), string.Format("Languages/{0}.png", languageId)), UriKind.Absolute);
                // The URI's OriginalString serves as the plain file path, e.g.
                // <dir>/Languages/DE.png for id DE.
                if (File.Exists(uri.OriginalString)) {
                    try {
                        StreamReader stream = new StreamReader(uri.OriginalString);
                        bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = stream.BaseStream;
                        // Decoded at once, so the file can be closed.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        stream.Close();
                    }
                    catch { }
                }
                // Try 2 (Internal)
                if (bitmapImage == null) {
                    try {
                        // The resource name is lower-cased, so id DE looks for
                        // /Images/flag_de.png, while the file lookup above keeps the id's case.
                        uri = new Uri(string.Format("/Images/flag_{0}.png", languageId.ToLower()), UriKind.Relative);
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uri);
                        bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = streamInfo.Stream;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        streamInfo.Stream.Close();
                    }
                    catch { }
                }
                // Try 3 (Default)
                if (bitmapImage == null) {
                    try {
                        // Last resort shared by all unknown ids; if even this fails, whatever
                        // bitmapImage holds is returned.
                        uri = new Uri("/Images/flag_unknown.png", UriKind.Relative);
                        StreamResourceInfo streamInfo = Application.GetResourceStream(uri);
                        bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = streamInfo.Stream;
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        streamInfo.Stream.Close();
                    }
                    catch { }
                }
                return bitmapImage;
            }
        }

    }
}
