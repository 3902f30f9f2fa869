/*
 * Abstract base for a link to a device: subclasses implement reading, sending, purging, closing,
 * DTR control and the connection state, and they report connection changes through three events
 * that they raise only via the protected *Synchronized helpers.
 */
namespace Remoter
{
    public abstract class DeviceConnector
    {
        public delegate void ConnectedEvent(bool isSuccess, string deviceString);
        public event ConnectedEvent Connected;
        /// <summary>
        /// Each helper checks for subscribers first, because invoking an event that has no handlers
        /// would throw; the port name is passed on as the event's deviceString.
        /// </summary>
        protected void ConnectedSynchronized(bool isSuccess, string comPortName)
        {
            if (Connected != null)
            {
                Connected(isSuccess, comPortName);
            }
        }

        public delegate void ServerConnectedEvent();
        public event ServerConnectedEvent ServerConnected;
        protected void ServerConnectedSynchronized()
        {
            if (ServerConnected != null)
            {
                ServerConnected();
            }
        }

        public delegate void DisconnectedEvent();
        public event DisconnectedEvent Disconnected;
        protected void DisconnectedSynchronized()
        {
            if (Disconnected != null)
            {
                Disconnected();
            }
        }

        public abstract void Reconnect();

        public abstract byte[] Read(int length, int timeOutMS);

        public abstract bool Send(string text);

        public abstract bool Send(byte[] data);

        public abstract void Purge();

        public abstract void Close();

        public abstract void EnableDTR(bool isEnable);

        public abstract bool IsConnected { get; }
    }
}
