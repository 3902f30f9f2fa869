// STAND-IN for FTDI's managed driver wrapper FTD2XX_NET.dll (class FTDI), which no package registry
// serves. It holds only the members Remoter's FtdiPort calls. There is no USB here: the devices it lists
// are the ones a test plugs in with FTDI.PlugIn, each a loopback cable, so what is written to a device
// comes back to be read from it. On Windows, FTDI's own FTD2XX_NET.dll takes this library's place.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE = 1,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
            FT_INVALID_PARAMETER = 6,
            FT_INVALID_BAUD_RATE = 7
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_NONE = 0x0000;
            public const ushort FT_FLOW_RTS_CTS = 0x0100;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 0x01;
            public const byte FT_PURGE_TX = 0x02;
        }

        /// <summary>
        /// The real FT_DEVICE_INFO_NODE also carries flags, type, ID, location and handle fields;
        /// this stub has and fills only serial number and description.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// One plugged-in device: a loopback cable with its receive queue.
        /// </summary>
        private class Device
        {
            public string Description;
            public string SerialNumber;
            public string ComPortName;
            public bool IsOpen;
            public Queue<byte> Received = new Queue<byte>();
        }

        private static readonly List<Device> devices = new List<Device>();

        private Device device;

        /// <summary>
        /// Plugs in a loopback device; it is listed from now on.
        /// </summary>
        public static void PlugIn(string description, string serialNumber, string comPortName)
        {
            lock (devices)
            {
                devices.Add(new Device() { Description = description, SerialNumber = serialNumber, ComPortName = comPortName });
            }
        }

        public bool IsOpen
        {
            get { return device != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            lock (devices)
            {
                devcount = (uint)devices.Count;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            lock (devices)
            {
                if (devicelist.Length < devices.Count)
                {
                    return FT_STATUS.FT_INVALID_PARAMETER;
                }
                for (int i = 0; i < devices.Count; i++)
                {
                    devicelist[i] = new FT_DEVICE_INFO_NODE() { SerialNumber = devices[i].SerialNumber, Description = devices[i].Description };
                }
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            lock (devices)
            {
                Device found = devices.FirstOrDefault(d => d.SerialNumber == serialnumber);
                if (found == null)
                {
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                }
                if (found.IsOpen || device != null)
                {
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                }
                found.IsOpen = true;
                device = found;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            lock (devices)
            {
                if (device == null)
                {
                    return FT_STATUS.FT_INVALID_HANDLE;
                }
                device.IsOpen = false;
                device = null;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            return BaudRate == 0 ? FT_STATUS.FT_INVALID_BAUD_RATE : FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Data bits, stop bits and parity are ignored here, as are the flow-control and DTR
        /// settings below, and this stub only checks that a device is open; the real driver applies
        /// them to the chip.
        /// </summary>
        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDTR(bool Enable)
        {
            return device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = device == null ? string.Empty : device.ComPortName;
            return device == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            lock (device.Received)
            {
                RxQueue = (uint)device.Received.Count;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Returns at once with whatever is queued, possibly zero bytes, while the real driver's
        /// Read waits for numBytesToRead bytes until its read timeout runs out.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            lock (device.Received)
            {
                numBytesRead = 0;
                while (numBytesRead < numBytesToRead && numBytesRead < dataBuffer.Length && device.Received.Count > 0)
                {
                    dataBuffer[numBytesRead++] = device.Received.Dequeue();
                }
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            lock (device.Received)
            {
                for (int i = 0; i < numBytesToWrite; i++)
                {
                    device.Received.Enqueue(dataBuffer[i]);
                }
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Only the receive bit has an effect here; the real driver also clears its transmit buffer
        /// when FT_PURGE_TX is set.
        /// </summary>
        public FT_STATUS Purge(uint purgemask)
        {
            if (device == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0)
            {
                lock (device.Received)
                {
                    device.Received.Clear();
                }
            }
            return FT_STATUS.FT_OK;
        }
    }
}
