/*
 * Connects to a fixed endpoint on a background thread, then polls the stream and reports
 * connection, incoming data and disconnection through events. Connect must be called before Send
 * can write, because the reader thread sets the stream field that Send uses and Disconnect clears.
 * Each event is raised through BeginInvoke on a delegate, so handlers run off the reader thread
 * and the reader does not wait for them. Disconnect runs under a lock and raises the disconnected
 * event only while the stream is still open, so a repeated call raises nothing more.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace Remoter {
    public class AsyncTcpClient : IDisposable {
        public delegate void ConnectedEventHandler(bool isConnected);
        public event ConnectedEventHandler ConnectedEvent;
        public delegate void DisconnectedEventHandler();
        public event DisconnectedEventHandler DisconnectedEvent;
        public delegate void ReadEventHandler(byte[] data);
        public event ReadEventHandler ReadEvent;
        TcpClient client = null;
        NetworkStream ns = null;
        /// <summary>
        /// Serializes Disconnect between the reader thread, which calls it when its loop ends, and
        /// callers on other threads.
        /// </summary>
        Object disconnectLock = new Object();
        IPEndPoint endPoint;
        bool isConnected = false;
        
        public AsyncTcpClient(IPEndPoint endPoint) {
            this.endPoint = endPoint;
        }

        public delegate void MethodInvokerB1(Boolean isConnected);
        private void ConnectedHandler(Boolean isConnected) {
            if (ConnectedEvent != null) {
                MethodInvokerB1 methodB = delegate(bool isConn) {
                    ConnectedEvent(isConn);
                };
                methodB.BeginInvoke(isConnected, null, null);
            }
        }

        public delegate void MethodInvoker();
        private void DisconnectedHandler() {
            if (DisconnectedEvent != null) {
                MethodInvoker method = delegate { DisconnectedEvent(); };
                method.BeginInvoke(null, null);
            }
        }

        public delegate void MethodInvokerBA1(byte[] data);
        /// <summary>
        /// Each event carries everything read since the last poll, not one message: for example,
        /// two 1024-byte reads and a 300-byte read arrive as a single 2348-byte array.
        /// </summary>
        private void ReadHandler(byte[] data) {
            if (ReadEvent != null) {
                MethodInvokerBA1 methodBA1 = delegate (byte[] d) {
                    ReadEvent(d);
                };
                methodBA1.BeginInvoke(data, null, null);
            }
        }
        
        public void Connect() {
            // The thread connects, opens the stream, reports the result, then reads until the peer
            // closes or an exception ends the loop.
            Thread thread = new Thread(delegate () {
                try {
                    client = new TcpClient();
                    client.Connect(endPoint);
                    isConnected = true;
                } catch (Exception ex) {
                    // On failure isConnected stays false, so the else branch below reports
                    // ConnectedHandler(false).
                    client.Close();
                    Debug.WriteLine(ex.Message);
                }

                if (isConnected) {
                    byte[] data = new byte[1024];
                    try {
                        ns = client.GetStream();
                    } catch (Exception ex) {
                        isConnected = false;
                        Debug.WriteLine(ex.Message);
                    }
                    // Reported only after GetStream; if it throws, listeners see false instead.
                    ConnectedHandler(isConnected);
                    if (isConnected) {
                        List<byte> buffer = new List<byte>();
                        try {
                            ns.ReadTimeout = 1000;
                            while (client.Connected) {                                    
                                // A peer that closed the connection leaves the socket readable
                                // with nothing to read.
                                if (client.Client.Poll(0, SelectMode.SelectRead) && !ns.DataAvailable)
                                    break;
                                // Drains all bytes already available, in chunks of up to 1024,
                                // before raising one read event.
                                while (ns.DataAvailable) {
                                    int len = ns.Read(data, 0, data.Length);
                                    byte[] cpy = new byte[len];
                                    Array.Copy(data, cpy, len);
                                    buffer.AddRange(cpy);
                                }
                            
                                // When nothing arrived, the loop sleeps 100 ms, so an idle
                                // connection is polled about ten times a second.
                                if (buffer.Count > 0) {
                                    ReadHandler(buffer.ToArray());
                                    buffer.Clear();
                                } else
                                    Thread.Sleep(100);                                    
                            }                            
                        } catch {}
                        // Any exception from the loop is swallowed; the connection is then closed
                        // and DisconnectedEvent raised through Disconnect.
                        isConnected = false;
                        Disconnect();
                    }
                } else
                    ConnectedHandler(false);
            });
            // A background thread, so an open connection does not keep the program running.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Writes synchronously on the caller's thread and returns false when no stream is open or
        /// the write throws.
        /// </summary>
        public bool Send(byte[] data) {
            bool success = false;
            if (ns != null) {
                try { 
                    ns.Write(data, 0, data.Length);
                    success = true;
                } catch (Exception) { }
            }
            return success;
        }
            
        
        public void Disconnect() {
            lock(disconnectLock) {
                if (ns != null) {
                    ns.Close();
                    // Clearing ns makes later Disconnect calls skip the event and makes Send
                    // return false.
                    ns = null;
                    DisconnectedHandler();
                }
            
                // A closed TcpClient has no Client socket left, and Connected would throw.
                if (client != null && client.Client != null && client.Connected)
                    client.Close();
            }
        }

        public void Dispose() {
            Disconnect();
        }

        /// <summary>
        /// Setting this changes only the flag, not the connection itself.
        /// </summary>
        public Boolean IsConnected { get { return isConnected; } set { isConnected = value; } }
    }
}
