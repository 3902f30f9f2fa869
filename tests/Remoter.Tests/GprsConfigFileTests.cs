/*
 * Checks GprsConfigFile against a file built from ConfigPayload with one entry of each kind: text,
 * U8, U16 and U32. Parsing keeps the file's order and types, and a file one byte short or one byte
 * long is refused with null. Edited values come back as strings, and ToFile must turn them into
 * the type each entry was read with or give null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// gprs.cfg as the GPRS tab reads it from the module and writes it back.
    /// </summary>
    public class GprsConfigFileTests
    {
        private static byte[] SampleFile()
        {
            ConfigPayload file = new ConfigPayload();
            file.Add(new ConfigArray("APN", Encoding.ASCII.GetBytes("internet.example")));
            file.Add(new ConfigU8("Mode", 2));
            file.Add(new ConfigU16("Port", 8443));
            file.Add(new ConfigU32("Serial", 123456789));
            return file.ToArray();
        }

        [Fact]
        public void SettingsAreReadAsTextAndNumbersAndABrokenFileIsRefused()
        {
            Dictionary<string, object> settings = GprsConfigFile.Parse(SampleFile());

            // The keys come back in the order they were written to the file.
            Assert.Equal(new[] { "APN", "Mode", "Port", "Serial" }, settings.Keys);
            Assert.Equal("internet.example", settings["APN"]);
            Assert.Equal((byte)2, settings["Mode"]);
            Assert.Equal((ushort)8443, settings["Port"]);
            Assert.Equal(123456789u, settings["Serial"]);

            byte[] file = SampleFile();
            Assert.Null(GprsConfigFile.Parse(file.Take(file.Length - 1).ToArray()));
            Assert.Null(GprsConfigFile.Parse(file.Concat(new byte[] { 0 }).ToArray()));
        }

        [Fact]
        public void EditedSettingsAreWrittenWithTheTypesTheyWereReadWith()
        {
            // Entries are made from the parsed pairs and then edited with strings, as a user would
            // type them.
            List<GprsConfigFile.Entry> shown = GprsConfigFile.Parse(SampleFile()).Select(s => new GprsConfigFile.Entry(s.Key, s.Value)).ToList();
            shown[0].Value = "apn.other";
            shown[2].Value = "9000";

            Dictionary<string, object> written = GprsConfigFile.Parse(GprsConfigFile.ToFile(shown));

            Assert.Equal("apn.other", written["APN"]);
            Assert.Equal((byte)2, written["Mode"]);
            // "9000" is written back as a U16, because Port was read as one.
            Assert.Equal((ushort)9000, written["Port"]);
            Assert.Equal(123456789u, written["Serial"]);

            // 300 does not fit the U8 that Mode was read as, so the whole file is refused.
            shown[1].Value = "300";
            Assert.Null(GprsConfigFile.ToFile(shown));
            // Mode is set back to a valid value first, so the null below comes only from the
            // 250-character text.
            shown[1].Value = "2";
            shown[0].Value = new string('x', 250);
            Assert.Null(GprsConfigFile.ToFile(shown));
        }
    }
}
