// STAND-IN for the program's update server, which can't be had here: a plain HTTP server for tests on
// 127.0.0.1 and a port the test picks, serving the files of a folder the test fills. The program's server
// address stays as it is; a test makes this server the web proxy (WebRequest.DefaultWebProxy), so a
// request comes as "GET http://<update host>/<path> HTTP/1.1" and is answered with <folder>/<path>.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public class UpdateServer : IDisposable
    {
        private TcpListener listener;
        private string folder;

        public UpdateServer(int port, string folder)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(AcceptProcess);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void AcceptProcess()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Answer(client.GetStream());
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads the request head and answers 200 with the file, or 404; one request a connection.
        /// </summary>
        private void Answer(NetworkStream stream)
        {
            StringBuilder head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return;
                }
                head.Append((char)b);
            }
            string[] requestLine = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            Uri target;
            string path = Uri.TryCreate(requestLine[1], UriKind.Absolute, out target) ? target.AbsolutePath : requestLine[1];
            string file = Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/'));

            byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            string status = File.Exists(file) ? "200 OK" : "404 Not Found";
            byte[] answer = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, body.Length));
            stream.Write(answer, 0, answer.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
