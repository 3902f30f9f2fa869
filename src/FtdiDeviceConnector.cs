/*
 * Connects to an FTDI USB device whose description matches the given text and watches the link
 * with a once-a-second timer. The constructor starts an asynchronous scan. When the scan finishes,
 * the result is handed to the dispatcher thread and raised as Connected, where success means a
 * port name was found. Whenever the timer sees the port neither connected nor scanning, it raises
 * Disconnected, closes the port and scans again, so a lost or never-found device is retried until
 * Close stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Threading;

namespace Remoter
{
    public class FtdiDeviceConnector : DeviceConnector
    {
        private Dispatcher dispatcher;
        private FtdiPort ftdiPort;
        private string usbDescription;

        private DispatcherTimer timer;

        public FtdiDeviceConnector(Dispatcher dispatcher, int baudRate, string usbDescription, bool isEnableRtsCts)
        {
            this.dispatcher = dispatcher;
            ftdiPort = new FtdiPort(baudRate, isEnableRtsCts);
            this.usbDescription = usbDescription;

            timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Tick += new EventHandler(timer_Tick);

            ftdiPort.ScanFinished += new FtdiPort.ScanFinishedEvent(ftdiPort_ScanFinished);
            ftdiPort.ScanAsync(timer.Dispatcher, usbDescription, null, null, 500);
            timer.IsEnabled = true;
        }

        public override void Reconnect()
        {
        }

        /// <summary>
        /// Keeps asking for the bytes still missing until length bytes arrive or timeOutMS passes,
        /// measured from the first attempt; e.g. with 10 wanted and 4 received, the next call
        /// requests 6. An empty read waits 100 ms before retrying. A timeout returns what has
        /// arrived so far, a failed port read returns null, and a length of 0 returns an empty
        /// array at once.
        /// </summary>
        public override byte[] Read(int length, int timeOutMS)
        {
            List<byte> dataList = new List<byte>();
            byte[] data;
            if (length != 0)
            {
                DateTime start = DateTime.Now;
                do
                {
                    if (ftdiPort.Read(out data, (uint)(length - dataList.Count)))
                    {
                        if (data != null && data.Length != 0)
                        {
                            dataList.AddRange(data);
                            if (dataList.Count == length)
                            {
                                break;
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        dataList = null;
                        break;
                    }
                } while ((DateTime.Now - start).TotalMilliseconds <= timeOutMS);
            }
            data = null;
            if (dataList != null)
            {
                data = dataList.ToArray();
            }
            return data;
        }

        public override bool Send(string text)
        {
            return ftdiPort.Send(text);
        }

        public override bool Send(byte[] data)
        {
            return ftdiPort.Send(data);
        }

        public override void Purge()
        {
            ftdiPort.Purge();
        }

        public override void Close()
        {
            // The timer is disabled first so no tick starts a new scan and a late scan result is
            // dropped; then the running scan is stopped before the port is closed.
            timer.IsEnabled = false;
            ftdiPort.ScanAsyncStop();
            ftdiPort.Close();
        }

        public override void EnableDTR(bool isEnable)
        {
            ftdiPort.EnableDTR(isEnable);
        }

        public override bool IsConnected
        {
            get
            {
                return ftdiPort.IsConnected;
            }
        }

        /// <summary>
        /// Hands the result to the dispatcher thread packed in an object array; Connected is raised
        /// only while the timer is enabled, so a scan that ends after Close reports nothing.
        /// </summary>
        private void ftdiPort_ScanFinished(string comPortName)
        {
            dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
                delegate(object args)
                {
                    if (timer.IsEnabled)
                    {
                        ConnectedSynchronized((bool)((object[])args)[0], ((object[])args)[1] as string);
                    }
                    return null;
                }),
                new object[] { comPortName != null, comPortName }
            );
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (!ftdiPort.IsConnected)
            {
                if (!ftdiPort.IsScanning)
                {
                    dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(
                        delegate
                        {
                            DisconnectedSynchronized();
                            return null;
                        }),
                        new object[0]
                    );

                    ftdiPort.Close();
                    ftdiPort.ScanAsync(dispatcher, usbDescription, null, null, 500);
                }
            }
        }
    }
}
