/*
 * Checks the byte layouts the module uses, building wire bytes by hand or with the payload classes
 * and reading them back. A packet is a DataHeader of GetStructSize bytes followed by a payload.
 * The CRC test rebuilds a received packet and flips one byte at a time. The status test places
 * known little-endian values in a 90-byte block and traces each decoded property. The console,
 * file list, file chunk and GPRS password tests do the same for their formats, including input
 * that is cut short or fills a field completely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// Packets and payloads as the module sends and takes them.
    /// </summary>
    public class WireFormatTests
    {
        /// <summary>
        /// Splits the wire bytes at the header size and wraps the rest in a FilePayload, whatever
        /// type the header names. Here it only carries the payload bytes for the CRC check.
        /// </summary>
        private static DataDescriptor Received(byte[] wire)
        {
            int headerSize = DataHeader.GetStructSize();
            DataHeader header = DataHeader.FromArray(wire.Take(headerSize).ToArray());
            return new DataDescriptor(header, FilePayload.FromArray(wire.Skip(headerSize).ToArray()));
        }

        [Fact]
        public void PacketCrcCatchesAChangedByte()
        {
            // The first argument, 3, is expected back at byte 4. FLAG_FIRST and FLAG_LAST are
            // combined with OR into one flags byte.
            DataDescriptor sent = new DataDescriptor(3, 9, (byte)(DataHeader.FLAG_FIRST | DataHeader.FLAG_LAST), new GetFilePayload("gprs.cfg", 500));
            sent.MakeCrc();
            byte[] wire = sent.ToArray();

            // The packet is a 6-byte header plus a 20-byte payload. Byte 2 holds the data type and
            // byte 3 the payload length.
            Assert.Equal(6 + 20, wire.Length);
            Assert.Equal((byte)DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_FILE, wire[2]);
            Assert.Equal(20, wire[3]);
            Assert.Equal(0x03, wire[4]);
            Assert.True(Received(wire).IsValidCrc());

            // Each byte except index 5 gets its lowest bit flipped in a fresh copy, and every such
            // copy must fail the CRC check.
            for (int i = 0; i < wire.Length; i++)
            {
                if (i == 5)
                {
                    continue;
                }
                byte[] changed = (byte[])wire.Clone();
                changed[i] ^= 0x01;
                Assert.False(Received(changed).IsValidCrc(), "byte " + i);
            }
        }

        [Fact]
        public void StatusIsReadFromTheModulesNinetyBytes()
        {
            // Values are little-endian. Bytes 0 to 3 hold 1000, read as 1000 seconds, which is
            // 00:16:40 on 1970-01-01.
            byte[] status = new byte[90];
            status[0] = 0xE8; status[1] = 0x03;
            // Bytes 4 and 5 give 3 and 2, and bytes 6 to 7 give 0x012C = 300. These come back as
            // {2, 3, 300}, so byte 5 comes first.
            status[4] = 3; status[5] = 2; status[6] = 0x2C; status[7] = 0x01;
            // 0x07E9 = 2025, followed by month 5 and day 17.
            status[8] = 0xE9; status[9] = 0x07; status[10] = 5; status[11] = 17;
            Encoding.ASCII.GetBytes("V2.3 beta").CopyTo(status, 12);
            status[28] = (byte)(StatusPayload.StatusFlags.PSF_CHARGING | StatusPayload.StatusFlags.PSF_SIM1_PRESENT | StatusPayload.StatusFlags.PSF_SIMPIN_REQ);
            // 0x04B0 = 1200 is read as 12.00, so the raw value counts hundredths.
            status[30] = 0xB0; status[31] = 0x04;
            // 0xFFF6 as a signed 16-bit value is -10, read as -1.0, so this raw value counts
            // tenths.
            status[34] = 0xF6; status[35] = 0xFF;
            status[36] = (byte)StatusPayload.GsmStates.ACTIVE;
            status[37] = 21;
            Encoding.ASCII.GetBytes("Provider").CopyTo(status, 38);
            // 0x0BB8 = 3000 is read as 3.000, so this value counts thousandths.
            status[84] = 0xB8; status[85] = 0x0B;

            StatusPayload payload = StatusPayload.FromArray(status);

            Assert.Equal(new[] { 2, 3, 300 }, payload.FirmwareVersion);
            // The module clock is seconds of wall-clock time from 1970-01-01 00:00, as the clock sync sets it.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 16, 40), payload.Date_Time);
            // Encoding the decoded time for a clock sync must give back exactly the first four
            // status bytes.
            Assert.Equal(status.Take(4), new SyncDateTimePayload(payload.Date_Time).ToArray());
            Assert.Equal(new DateTime(2025, 5, 17), payload.FirmwareDate);
            Assert.Equal("V2.3 beta", payload.FirmwareVersionString);
            Assert.True(payload.IsCharging && payload.IsSim1Present && payload.IsSimPinReq);
            Assert.False(payload.IsSim2Present || payload.IsGprsActive);
            Assert.Equal(12.00m, payload.V_Dc);
            Assert.Equal(-1.0m, payload.Temperature);
            Assert.Equal(StatusPayload.GsmStates.ACTIVE, payload.GsmState);
            Assert.Equal(21, payload.SignalStrength);
            Assert.Equal("Provider", payload.Sim1_ProviderName);
            Assert.Equal(3.000m, payload.IqRF1_Remote_Battery);

            // Month 13 is not a valid date, so FirmwareDate must be null rather than throwing. A
            // block one byte short of 90 must give no payload at all.
            status[10] = 13;
            Assert.Null(StatusPayload.FromArray(status).FirmwareDate);
            Assert.Null(StatusPayload.FromArray(new byte[89]));
        }

        [Fact]
        public void ConsoleTextsAreSplitByCategory()
        {
            List<byte> wire = new List<byte>();
            // Each entry is a type byte, a length byte and then that many text bytes.
            wire.Add((byte)ConsolePayload.ConsoleType.GSM_MODULE);
            wire.Add(5);
            wire.AddRange(Encoding.ASCII.GetBytes("AT+OK"));
            wire.Add((byte)ConsolePayload.ConsoleType.EVENT);
            wire.Add(4);
            wire.AddRange(Encoding.ASCII.GetBytes("Zone"));
            // This entry claims 9 bytes but only 3 follow. It must be dropped while the two
            // complete entries stay.
            wire.Add((byte)ConsolePayload.ConsoleType.DTMF);
            wire.Add(9);
            wire.AddRange(Encoding.ASCII.GetBytes("cut"));

            List<ConsolePayload.ConsoleData> texts = ConsolePayload.FromArray(wire.ToArray()).ConsoleDatas;

            Assert.Equal(2, texts.Count);
            Assert.Equal(ConsolePayload.ConsoleType.GSM_MODULE, texts[0].ConsoleType);
            Assert.Equal("AT+OK", Encoding.ASCII.GetString(texts[0].TextArray));
            Assert.Equal(ConsolePayload.ConsoleType.EVENT, texts[1].ConsoleType);
            Assert.Equal("Zone", Encoding.ASCII.GetString(texts[1].TextArray));
        }

        [Fact]
        public void FileListIsReadEntryByEntry()
        {
            // The leading 2 matches the two entries that follow. Each entry is a zero-terminated
            // name and three little-endian 32-bit values, read back as Start, Size and Allocated.
            List<byte> wire = new List<byte> { 2 };
            wire.AddRange(Encoding.ASCII.GetBytes("gprs.cfg\0"));
            wire.AddRange(new byte[] { 0x00, 0x10, 0, 0, 0x2A, 0, 0, 0, 0x00, 0x01, 0, 0 });
            wire.AddRange(Encoding.ASCII.GetBytes("a.wav\0"));
            wire.AddRange(new byte[] { 0x00, 0x20, 0, 0, 0x10, 0x27, 0, 0, 0x00, 0x40, 0, 0 });

            FileListBuilder received = new FileListBuilder();
            received.AddRange(FileListBuilder.FromArray(wire.ToArray()));

            Assert.Equal(new[] { "gprs.cfg", "a.wav" }, received.FileListItems.Select(f => f.Filename));
            // Index follows the position in the list, counting from 0.
            Assert.Equal(new[] { 0, 1 }, received.FileListItems.Select(f => f.Index));
            Assert.Equal(0x1000, received.FileListItems[0].Start);
            Assert.Equal(42, received.FileListItems[0].Size);
            Assert.Equal(10000, received.FileListItems[1].Size);
            Assert.Equal(0x4000, received.FileListItems[1].Allocated);
            // An empty array must give null.
            Assert.Null(FileListBuilder.FromArray(new byte[0]));
        }

        [Fact]
        public void FileChunksCarryTheWholeFileBothWays()
        {
            // The cast to byte wraps i * 7 past 255 (i = 37 gives 259, which becomes 3). This
            // gives a pattern in which a misplaced chunk shows up.
            byte[] data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

            List<byte> uploaded = new List<byte>();
            int pos = 0;
            while (pos < data.Length)
            {
                int written;
                // Each chunk holds the 32-bit offset, the 32-bit total length, the zero-terminated
                // name and then data. Written tells how many data bytes went in, and pos moves on
                // by that many.
                byte[] chunk = FilePayload.FromParams(pos, "firmware_image.bin", data.Length, data, out written).ToArray();
                Assert.True(chunk.Length <= 251);
                Assert.Equal(pos, BitConverter.ToInt32(chunk, 0));
                Assert.Equal(data.Length, BitConverter.ToInt32(chunk, 4));
                int nameEnd = Array.IndexOf(chunk, (byte)0, 8);
                // The 18-character name must come back shortened to 15 characters, keeping its
                // .bin extension.
                Assert.Equal("firmware_im.bin", Encoding.ASCII.GetString(chunk, 8, nameEnd - 8));
                uploaded.AddRange(chunk.Skip(nameEnd + 1));
                pos += written;
            }
            Assert.Equal(data, uploaded.ToArray());

            FileBuilder downloaded = new FileBuilder();
            // The 1000 bytes come back in slices of 240, the last one 40 bytes long, and joined
            // they must equal the original.
            for (int offset = 0; offset < data.Length; offset += 240)
            {
                FilePayload received = FilePayload.FromArray(data.Skip(offset).Take(240).ToArray());
                // FileBuilder.FromArray reads the payload bytes as file data, and AddRange appends
                // them in arrival order.
                downloaded.AddRange(FileBuilder.FromArray(received.ToArray()).FileArray);
            }
            Assert.Equal(data, downloaded.FileArray.ToArray());
        }

        [Fact]
        public void GprsPasswordPayloadHoldsSerialAndPasswordInFixedFields()
        {
            // The payload has a fixed length, with the serial starting at byte 0 and the password
            // at byte 16.
            byte[] wire = new GprsPasswordPayload("123456789", "secret").ToArray();

            Assert.Equal(GprsPasswordPayload.Length, wire.Length);
            Assert.Equal("123456789", Encoding.ASCII.GetString(wire, 0, 9));
            Assert.Equal("secret", Encoding.ASCII.GetString(wire, 16, 6));
            GprsPasswordPayload parsed = GprsPasswordPayload.FromArray(wire);
            Assert.Equal("123456789", parsed.Id);
            Assert.Equal("secret", parsed.Password);
            // The parsed payload must report the GPRS password check as its data type.
            Assert.Equal(DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CHECK_GPRS_PW, parsed.Type);

            // Fields filled to the last byte have no zero byte behind them.
            parsed = GprsPasswordPayload.FromArray(new GprsPasswordPayload("1234567890123456", "abcdefghijklmnopqrst").ToArray());
            Assert.Equal("1234567890123456", parsed.Id);
            Assert.Equal("abcdefghijklmnopqrst", parsed.Password);
        }
    }
}
