using System.Text;
using System.Threading;
using FTD2XX_NET;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// FtdiPort over the FTD2XX_NET stand-in, whose devices are loopback cables.
    /// </summary>
    public class FtdiPortTests
    {
        private static string ScanFor(FtdiPort port, string usbDescription)
        {
            // "none" stays if ScanFinished never fires, so a reported null can be told apart from
            // no report at all.
            string result = "none";
            ManualResetEvent finished = new ManualResetEvent(false);
            port.ScanFinished += delegate (string comPortName) { result = comPortName; finished.Set(); };
            port.ScanAsync(null, usbDescription, null, null, 50);
            Assert.True(finished.WaitOne(5000));
            return result;
        }

        [Fact]
        public void ScanOpensTheModuleAndBytesComeBackThroughTheLoopback()
        {
            // The stub's device list is static, so these devices stay listed for every later test
            // in the run.
            FTDI.PlugIn("USB SERIAL CABLE", "FT000001", "COM3");
            FTDI.PlugIn("USB TELL DEVICE", "FT000002", "COM7");
            FtdiPort port = new FtdiPort(14400, false);

            Assert.Equal("COM7", ScanFor(port, "USB TELL DEVICE"));
            Assert.True(port.IsConnected);

            byte[] data;
            Assert.True(port.Send("HELO"));
            Assert.True(port.Send(new byte[] { 1, 2, 3 }));
            // Both sends sit in one loopback queue of 7 bytes: asking for 5 gives "HELO" plus the
            // 1, the next read gets the remaining 2 and 3, and a third read succeeds with nothing.
            Assert.True(port.Read(out data, 5));
            Assert.Equal("HELO\u0001", Encoding.ASCII.GetString(data));
            Assert.True(port.Read(out data, 100));
            Assert.Equal(new byte[] { 2, 3 }, data);
            Assert.True(port.Read(out data, 100));
            Assert.Empty(data);

            port.Send(new byte[] { 9, 9 });
            port.Purge();
            Assert.True(port.Read(out data, 100));
            Assert.Empty(data);

            // The stub refuses to open a device that is already open, so the second port's scan
            // ends and reports null.
            Assert.Null(ScanFor(new FtdiPort(9600, true), "USB TELL DEVICE"));

            port.Close();
            Assert.False(port.IsConnected);
            // With the device closed, the stub answers every call with an invalid handle, so Read
            // and Send return false.
            Assert.False(port.Read(out data, 100));
            Assert.False(port.Send("AT"));
        }

        [Fact]
        public void ScanWithoutTheDeviceGoesOnUntilStopped()
        {
            FtdiPort port = new FtdiPort(14400, false);
            bool isReported = false;
            port.ScanFinished += delegate { isReported = true; };

            port.ScanAsync(null, "USB DEVICE NOT PLUGGED IN", null, null, 20);
            Thread.Sleep(300);
            Assert.True(port.IsScanning);
            Assert.False(port.IsConnected);

            // The scan must stop without ever raising ScanFinished, neither with a port nor with
            // null.
            port.ScanAsyncStop();
            Thread.Sleep(300);
            Assert.False(port.IsScanning);
            Assert.False(isReported);
        }
    }
}
