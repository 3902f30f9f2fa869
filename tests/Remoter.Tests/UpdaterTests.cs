/*
 * Runs the updater against a local update server, with the process-wide default web proxy pointed
 * at that server so the updater's requests reach it. The constructor writes an updates.xml and one
 * product file under the server folder. It also puts two files beside the program: one equal to
 * the served content and one that differs in its last character. Dispose undoes all of this and
 * puts the old proxy back; because the proxy is global state, this relies on xUnit not running
 * tests of one class in parallel. The tests cover the product's file list and messages, picking
 * out changed files, a download, a response cut short, and a server that is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// The program update check through the update-server stand-in, made the web proxy so the
    /// program's own server address is kept.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private const string ProductId = "easyAID_Remoter";
        private readonly string folder = Path.Combine(Path.GetTempPath(), "RemoterUpdates" + Guid.NewGuid().ToString("N"));
        // The program folder, as the updater finds it (the test runner may load a shadow copy).
        private readonly string programFolder = Path.GetDirectoryName(new Uri(typeof(UpdateManager.Updater).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Saved so that Dispose can put back the process-wide default proxy.
        /// </summary>
        private readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;
        private readonly UpdateServer.UpdateServer server;

        public UpdaterTests()
        {
            // The server gets the whole folder. The updater is expected to find the list at
            // download/updates/updates.xml and each product's files in a subfolder named after the
            // product id.
            string updates = Path.Combine(folder, "download", "updates");
            Directory.CreateDirectory(Path.Combine(updates, ProductId));
            // Another product comes first in the list, so the lookup must go by element name. The
            // message holds a backslash and n, which must come back as a real line break. Both
            // file entries list the same length and Crc.
            File.WriteAllText(Path.Combine(updates, "updates.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<Products>" +
                "<OtherProduct ProductName=\"Other\"><File Name=\"other.txt\" Length=\"1\" Crc=\"1\" /></OtherProduct>" +
                "<" + ProductId + " ProductName=\"Remoter\">" +
                "<Message Language=\"en\" Text=\"New features\\nand fixes\" />" +
                "<File Name=\"update_same.txt\" Version=\"\" Length=\"3\" Crc=\"452\" />" +
                "<File Name=\"update_changed.txt\" Length=\"3\" Crc=\"452\" />" +
                "</" + ProductId + "></Products>");
            File.WriteAllText(Path.Combine(updates, ProductId, "update_same.txt"), "abc");
            // FindNewFiles compares the list against these copies beside the program. "abc" equals
            // the served file and "abd" does not, so only update_changed.txt is expected as new.
            File.WriteAllText(Path.Combine(programFolder, "update_same.txt"), "abc");
            File.WriteAllText(Path.Combine(programFolder, "update_changed.txt"), "abd");

            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so that the server can open the same port number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new UpdateServer.UpdateServer(port, folder);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        public void Dispose()
        {
            server.Dispose();
            WebRequest.DefaultWebProxy = oldProxy;
            Directory.Delete(folder, true);
            File.Delete(Path.Combine(programFolder, "update_same.txt"));
            File.Delete(Path.Combine(programFolder, "update_changed.txt"));
        }

        [Fact]
        public void TheUpdateCheckFindsTheChangedFileAndDownloadsIt()
        {
            UpdateManager.Updater updater = new UpdateManager.Updater(false);

            UpdateManager.Updater.FileDescriptors listed = updater.GetFileDescriptors(ProductId);
            Assert.Equal("Remoter", listed.ProductName);
            Assert.Equal(new[] { "update_same.txt", "update_changed.txt" }, listed.Select(f => f.FileName));
            // The language key comes back in upper case from the "en" attribute.
            Assert.Equal("New features\nand fixes", listed.Messages["EN"]);

            Assert.Equal(new[] { "update_changed.txt" }, updater.FindNewFiles(listed).Select(f => f.FileName));

            string target = Path.Combine(folder, "downloaded");
            // Nothing here creates the target folder, so UpdateFile has to make it. A file the
            // server does not have must give false.
            Assert.True(updater.UpdateFile(ProductId, target, "update_same.txt"));
            Assert.Equal("abc", File.ReadAllText(Path.Combine(target, "update_same.txt")));
            Assert.False(updater.UpdateFile(ProductId, target, "missing.txt"));
        }

        [Fact]
        public async Task ADownloadCutShortFailsInsteadOfHanging()
        {
            // A bare listener on another free port acts as the proxy for this test only. Dispose
            // still restores the proxy that was saved before the constructor changed it.
            TcpListener shortServer = new TcpListener(IPAddress.Loopback, 0);
            shortServer.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)shortServer.LocalEndpoint).Port);
            // Runs on a pool thread because the download blocks while this thread answers the
            // request.
            Task<bool> update = Task.Run(() => new UpdateManager.Updater(false).UpdateFile(ProductId, folder, "update_same.txt"));
            using (TcpClient client = shortServer.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                StreamReader head = new StreamReader(stream);
                // Reads request lines up to the empty line that ends the HTTP headers.
                while (head.ReadLine().Length > 0)
                {
                }
                // Promises 10 body bytes but sends only 3 and then closes, so the body ends early.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10\r\nConnection: close\r\n\r\nabc");
                stream.Write(answer, 0, answer.Length);
            }
            shortServer.Stop();

            // If the download has not finished within 10 seconds, WhenAny returns the delay task
            // and the check fails. Once it finishes, it must report false.
            Assert.Same(update, await Task.WhenAny(update, Task.Delay(10000)));
            Assert.False(await update);
        }

        [Fact]
        public void WithTheServerGoneThereAreNoDescriptors()
        {
            // With the server disposed, nothing answers on the proxy port, and GetFileDescriptors
            // is expected to return null rather than throw.
            server.Dispose();
            Assert.Null(new UpdateManager.Updater(false).GetFileDescriptors(ProductId));
        }
    }
}
