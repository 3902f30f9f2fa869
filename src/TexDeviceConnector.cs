using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace Remoter
{
    /// <summary>
    /// Reaches the module over the internet through the relay server, with TexClient carrying the
    /// same packets as the USB link.
    /// </summary>
    public class TexDeviceConnector : DeviceConnector
    {
        private Dispatcher dispatcher;
        private TexClient texClient;
        private string endPointName;
        private Queue<byte> received = new Queue<byte>();

        /// <summary>
        /// The module serial holds the module's group in its upper 12 bits and its id in the lower
        /// 12, as TexClient's packets address it; the program's own group, id and the server id are
        /// 0. The connection starts at once.
        /// </summary>
        public TexDeviceConnector(Dispatcher dispatcher, IPEndPoint endPoint, int moduleSerial)
        {
            this.dispatcher = dispatcher;
            this.endPointName = endPoint.ToString();
            texClient = new TexClient(endPoint, 0, (moduleSerial >> 12) & 0xFFF, 0, 0, moduleSerial & 0xFFF);
            texClient.ConnectedEvent += new AsyncTcpClient.ConnectedEventHandler(texClient_ConnectedEvent);
            texClient.ServerConnectedEvent += new TexClient.ServerConnectedEventHandler(texClient_ServerConnectedEvent);
            texClient.DisconnectedEvent += new AsyncTcpClient.DisconnectedEventHandler(texClient_DisconnectedEvent);
            texClient.ReadDataEvent += new AsyncTcpClient.ReadEventHandler(texClient_ReadDataEvent);
            texClient.Connect();
        }

        public override void Reconnect()
        {
        }

        /// <summary>
        /// Waits until length bytes have arrived or the timeout ends and gives what has arrived;
        /// null once the link is down.
        /// </summary>
        public override byte[] Read(int length, int timeOutMS)
        {
            DateTime start = DateTime.Now;
            while (true)
            {
                lock (received)
                {
                    if (!texClient.IsConnected)
                    {
                        return null;
                    }
                    if (received.Count >= length || (DateTime.Now - start).TotalMilliseconds > timeOutMS)
                    {
                        byte[] data = new byte[Math.Min(length, received.Count)];
                        for (int i = 0; i < data.Length; i++)
                        {
                            data[i] = received.Dequeue();
                        }
                        return data;
                    }
                }
                Thread.Sleep(10);
            }
        }

        public override bool Send(string text)
        {
            return Send(Encoding.ASCII.GetBytes(text));
        }

        public override bool Send(byte[] data)
        {
            return texClient.SendData(data);
        }

        public override void Purge()
        {
            lock (received)
            {
                received.Clear();
            }
        }

        public override void Close()
        {
            texClient.Disconnect();
        }

        /// <summary>
        /// There is no DTR line over the internet.
        /// </summary>
        public override void EnableDTR(bool isEnable)
        {
        }

        public override bool IsConnected
        {
            get { return texClient.IsConnected; }
        }

        private void texClient_ConnectedEvent(bool isConnected)
        {
            dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
            {
                ConnectedSynchronized(isConnected, endPointName);
                return null;
            }), null);
        }

        /// <summary>
        /// The server has taken the program's answer to its authentication request; the module is
        /// then told who is calling before the program's packets follow.
        /// </summary>
        private void texClient_ServerConnectedEvent()
        {
            texClient.DeviceAuthentication();
            dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
            {
                ServerConnectedSynchronized();
                return null;
            }), null);
        }

        private void texClient_DisconnectedEvent()
        {
            dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
            {
                DisconnectedSynchronized();
                return null;
            }), null);
        }

        private void texClient_ReadDataEvent(byte[] data)
        {
            lock (received)
            {
                foreach (byte b in data)
                {
                    received.Enqueue(b);
                }
            }
        }
    }
}
