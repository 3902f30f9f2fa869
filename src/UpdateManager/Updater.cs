/*
 * Checks a web server for newer program files and downloads them. An XML descriptor at the base
 * URL lists, for each product, its files with version, length and checksum, plus localized
 * messages. GetFileDescriptors parses it, FindNewFiles compares each entry against the copy beside
 * this assembly, and UpdateFile fetches and writes one file. StartProductUpdater instead downloads
 * a separate updater program to the temp folder and starts it with arguments pointing back to the
 * descriptor, the entry application and this folder. Download progress goes out through
 * DownloadState, marshalled through a dispatcher when one was given.
 */
namespace UpdateManager {
    using System;
    using System.Xml;
    using System.Net;
    using System.IO;
    using System.Reflection;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Windows.Threading;

    public class Updater {
        /// <summary>
        /// allOffset and allSize describe progress across a whole batch of files rather than the
        /// current file alone.
        /// </summary>
        public delegate void DownloadStateEvent(string filename, int allOffset, int allSize);

        public event DownloadStateEvent DownloadState;

        /// <summary>
        /// One File entry of the descriptor; Length and Crc are 0 and Version is empty when those
        /// attributes are absent.
        /// </summary>
        public class FileDescriptor {
            // Properties
            public string FileName {
                get { return fileName; }
                set { fileName = value; }
            }
            public string Version {
                get { return version; }
                set { version = value; }
            }
            public int Length {
                get { return length; }
                set { length = value; }
            }
            public int Crc {
                get { return crc; }
                set { crc = value; }
            }
            // Fields
            string fileName = string.Empty;
            string version = string.Empty;
            int length = 0;
            int crc = 0;
        }

        /// <summary>
        /// Files of one product together with its id, its display name and messages keyed by
        /// upper-cased language id.
        /// </summary>
        public class FileDescriptors : List<FileDescriptor> {
            // Constructor
            public FileDescriptors(string productId, string productName) {
                ProductId = productId;
                ProductName = productName;
            }
            // Properties
            public string ProductId {
                get { return productId; }
                set { productId = value; }
            }
            public string ProductName {
                get { return productName; }
                set { productName = value; }
            }
            public Dictionary<string, string> Messages {
                get { return messages; }
                set { messages = value; }
            }
            // Fields
            string productId;
            string productName;
            Dictionary<string, string> messages = new Dictionary<string, string>();
        }

        string baseUrl = "http://updates.example/download/updates";
        string xmlFilename = "updates.xml";
        string updateFilename = "updater.exe";
        /// <summary>
        /// When null, DownloadState is raised directly on the thread doing the download.
        /// </summary>
        Dispatcher dispatcher = null;
        bool isTestUpdate = false;

        /// <summary>
        /// Test mode points every download, including the descriptor and the updater program, at
        /// the /test subfolder of the base URL.
        /// </summary>
        public Updater(Dispatcher dispatcher, bool isTestUpdate) {
            this.dispatcher = dispatcher;
            this.isTestUpdate = isTestUpdate;
            if (isTestUpdate) {
                baseUrl += "/test";
            }
        }

        public Updater(bool isTestUpdate)
            : this(null, isTestUpdate) { }

        // Build from xmlDescriptor
        FileDescriptors BuildFileDescriptorFromXml(XmlNodeList xmlNodes, string productId, string productName) {
            FileDescriptors fileDescriptors = new FileDescriptors(productId, productName);
            foreach (XmlNode node in xmlNodes) {
                if (node.Name.Equals("Message")) {
                    // Language and Text are required on a Message: if either is missing, the
                    // attribute access throws and the exception leaves this method. For a repeated
                    // language only the first text is kept.
                    string name = node.Attributes["Language"].Value.ToUpper();
                    if (!fileDescriptors.Messages.ContainsKey(name)) {
                        string value = node.Attributes["Text"].Value;
                        // Turns the two characters backslash-n written in the attribute into real
                        // line breaks.
                        value = value.Replace("\\n", "\n");
                        fileDescriptors.Messages.Add(name, value);
                    }
                }
                if (node.Name.Equals("File")) {
                    string name = string.Empty;
                    string version = string.Empty;
                    int length = 0;
                    int crc = 0;
                    XmlAttribute xmlName = node.Attributes["Name"];
                    XmlAttribute xmlVersion = node.Attributes["Version"];
                    XmlAttribute xmlLength = node.Attributes["Length"];
                    XmlAttribute xmlCrc = node.Attributes["Crc"];
                    // A File without a Name still gets an entry, named <missing file>.
                    name = (xmlName != null ? xmlName.Value : "<missing file>");
                    if (xmlVersion != null) {
                        version = xmlVersion.Value;
                    }
                    if (xmlLength != null) {
                        // Non-numeric Length or Crc text makes Convert.ToInt32 throw.
                        length = Convert.ToInt32(xmlLength.Value);
                    }
                    if (xmlCrc != null) {
                        crc = Convert.ToInt32(xmlCrc.Value);
                    }
                    fileDescriptors.Add(new FileDescriptor() { FileName = name, Version = version, Length = length, Crc = crc });
                }
            }
            return fileDescriptors;
        }

        // Download xmlDescriptor
        XmlDocument DownloadUpdateDescriptor() {
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the downloaded document
            // are not fetched.
            xmlDocument.XmlResolver = null;
            try {
                Uri uri = new Uri(string.Format("{0}/{1}", baseUrl, xmlFilename));
                WebRequest request = WebRequest.Create(uri);
                request.Method = "GET";
                using (WebResponse response = request.GetResponse()) {
                    StreamReader stream = new StreamReader(response.GetResponseStream());
                    xmlDocument.Load(stream);
                    stream.Close();
                    response.Close();
                }
            }
            catch (Exception) {
                // Any network or XML parse failure yields null rather than an exception.
                xmlDocument = null;
            }
            return xmlDocument;
        }

        // DownloadState notification
        void DownloadStateHandler(string filename, int allOffset, int allSize) {
            if (DownloadState != null) {
                if (dispatcher != null) {
                    // Invoke is synchronous, so the download waits until every handler has run on
                    // the dispatcher thread.
                    dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate {
                        DownloadState(filename, allOffset, allSize);
                        return null;
                    }), new object[0]);
                }
                else {
                    DownloadState(filename, allOffset, allSize);
                }
            }
        }

        // Download a file from server
        byte[] DownloadFile(string productId, string filename) {
            return DownloadFile(productId, filename, 0, 0);
        }

        // Download a file from server
        byte[] DownloadFile(string productId, string filename, int allOffset, int allSize) {
            byte[] reval = null;
            try {
                Uri uri = new Uri(string.Format("{0}/{1}/{2}", baseUrl, productId, filename));
                WebRequest request = WebRequest.Create(uri);
                request.Method = "GET";
                using (WebResponse response = request.GetResponse())
                using (StreamReader stream = new StreamReader(response.GetResponseStream())) {
                    reval = new byte[response.ContentLength];
                    int pos = 0;
                    do {
                        int read = stream.BaseStream.Read(reval, pos, reval.Length - pos);
                        // The server closed the connection before the announced length came.
                        if (read == 0 && reval.Length > 0) {
                            throw new IOException();
                        }
                        pos += read;
                        // Reports the batch position: for a 1000-byte file started at allOffset
                        // 5000 of allSize 8000, the reported offsets rise from 5000 to 6000.
                        DownloadStateHandler(filename, allOffset + pos, allSize);
                    } while (pos != reval.Length);
                    stream.Close();
                    response.Close();
                }
            }
            catch (Exception) {
                reval = null;
            }
            return reval;
        }


        // Get file descriptors
        public FileDescriptors GetFileDescriptors(string productId) {
            FileDescriptors fileDescriptors = null;
            XmlDocument xmlDocument = DownloadUpdateDescriptor();
            if (xmlDocument != null) {
                // The root element, whatever declaration or comments stand beside it.
                XmlElement xmlRoot = xmlDocument.DocumentElement;
                if (xmlRoot != null && xmlRoot.Name.Equals("Products")) {
                    foreach (XmlNode node in xmlRoot.ChildNodes) {
                        if (node.Name.Equals(productId)) {
                            // ProductName is required on the product element; only the first
                            // matching element is used.
                            string productName = node.Attributes["ProductName"].Value;
                            fileDescriptors = BuildFileDescriptorFromXml(node.ChildNodes, productId, productName);
                            break;
                        }
                    }
                }
            }
            return fileDescriptors;
        }

        // Find new files
        public FileDescriptors FindNewFiles(FileDescriptors fileDescriptors) {
            FileDescriptors result = new FileDescriptors(fileDescriptors.ProductId, fileDescriptors.ProductName);
            result.ProductId = fileDescriptors.ProductId;
            result.ProductName = fileDescriptors.ProductName;
            result.Messages = fileDescriptors.Messages;

            foreach (FileDescriptor fileDescriptor in fileDescriptors) {
                bool needDownload = false;
                string version = string.Empty;
                try {
                    string extent = Path.GetExtension(fileDescriptor.FileName).ToLower();
                    // Only assemblies carry a readable version; for other files, or when reading
                    // fails, version stays empty and the decision falls to length and checksum.
                    if (extent.Equals(".exe") || extent.Equals(".dll")) {
                        // The file in the program folder, not in the working directory.
                        AssemblyName assemblyName = AssemblyName.GetAssemblyName(Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath), fileDescriptor.FileName));
                        version = assemblyName.Version.ToString();
                    }
                }
                catch { }
                // A readable local version that differs from the listed one forces a download,
                // even when the listed Version is empty.
                if (version.Length == 0 || version.Equals(fileDescriptor.Version)) {
                    try {
                        string path = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                        if (path.StartsWith(@"file:\")) {
                            path = path.Substring(6);
                        }
                        string filename = Path.Combine(path, fileDescriptor.FileName);
                        FileInfo fileInfo = new FileInfo(filename);
                        // A missing file throws from FileInfo.Length, and the catch below marks it
                        // as needing download.
                        if ((int)fileInfo.Length == fileDescriptor.Length) {
                            byte[] data = File.ReadAllBytes(filename);
                            int crc = 0;
                            // Checksum: XOR and then add each byte, kept to 16 bits. For bytes {1,
                            // 2}: 0^1=1, +1=2, 2^2=0, +2=2, so crc is 2.
                            for (int i = 0; i < data.Length; i++) {
                                crc ^= data[i];
                                crc += data[i];
                            }
                            crc &= 0xFFFF;
                            needDownload = (crc != fileDescriptor.Crc);
                        }
                        else {
                            needDownload = true;
                        }
                    }
                    catch {
                        needDownload = true;
                    }
                }
                else {
                    needDownload = true;
                }
                if (needDownload) {
                    result.Add(fileDescriptor);
                }
            }
            return result;
        }

        // Is available updates
        public bool IsAvailableUpdates(string productId) {
            FileDescriptors fileDescriptors = GetFileDescriptors(productId);
            if (fileDescriptors == null) {
                throw new System.IO.IOException();
            }
            return (FindNewFiles(fileDescriptors).Count > 0);
        }

        // Update file
        public bool UpdateFile(string productId, string path, string filename) {
            return UpdateFile(productId, path, filename, 0, 0);
        }

        // Update file
        public bool UpdateFile(string productId, string path, string filename, int allOffset, int allSize) {
            bool reval = false;
            byte[] data = DownloadFile(productId, filename, allOffset, allSize);
            if (data != null) {
                try {
                    // Without a path, filename is used as given.
                    if (path != null) {
                        filename = Path.Combine(path, filename);
                    }
                    string dir = Path.GetDirectoryName(filename);
                    if (!Directory.Exists(dir)) {
                        Directory.CreateDirectory(dir);
                    }
                    File.WriteAllBytes(filename, data);
                    reval = true;
                }
                catch { }
            }
            return reval;
        }

        // Run process
        public bool StartProductUpdater(string productId, string languageId) {
            return StartProductUpdater(productId, languageId, false);
        }

        // Run process
        public bool StartProductUpdater(string productId, string languageId, bool isSilent) {
            bool reval = false;
            // An empty product id leaves the product segment of the URL empty.
            byte[] data = DownloadFile("", updateFilename);
            if (data != null) {
                try {
                    // Always the same temp file name, so an earlier copy is overwritten.
                    string filename = string.Format("{0}tell_updater.exe", Path.GetTempPath());
                    File.WriteAllBytes(filename, data);
                    Uri uri = new Uri(string.Format("{0}/{1}", baseUrl, xmlFilename));
                    string appPath = Assembly.GetEntryAssembly().GetName().CodeBase;
                    string updPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                    // GetDirectoryName on a CodeBase URI can leave a file:\ prefix, which is cut
                    // off here to get a plain folder path.
                    if (updPath.StartsWith(@"file:\")) {
                        updPath = updPath.Substring(6);
                    }
                    // Example for product X with language DE and no flags: -xml
                    // "<base>/updates.xml" -run "<entry CodeBase>" -dir "<folder>" -product "X"
                    // -lng "DE". -silentmode and -testupdate are added before -lng only when set.
                    string args = string.Empty;
                    args += string.Format(" -xml \"{0}\"", uri);
                    args += string.Format(" -run \"{0}\"", appPath);
                    args += string.Format(" -dir \"{0}\"", updPath);
                    args += string.Format(" -product \"{0}\"", productId);
                    if (isSilent) {
                        args += " -silentmode";
                    }
                    if (isTestUpdate) {
                        args += " -testupdate";
                    }
                    if (languageId != null) {
                        args += string.Format(" -lng \"{0}\"", languageId);
                    }
                    Process process = new Process();
                    process.StartInfo.FileName = filename;
                    process.StartInfo.Arguments = args;
                    // The updater runs with this assembly's folder as its working directory.
                    process.StartInfo.WorkingDirectory = updPath;
                    process.Start();
                    reval = true;
                }
                catch { }
            }
            return reval;
        }
    }
}
