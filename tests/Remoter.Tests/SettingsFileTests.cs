/*
 * Builds settings, writes them out in each form the program uses, and reads them back. The three
 * outputs are the .rcf file through Save and Load, the summary text through Export, and the split
 * into payloads that a second builder puts back together with Add. Entries are compared as Base64
 * strings of each entry's ToArray bytes, so both their order and their content have to survive.
 * Each test instance works in its own temporary folder, which the constructor creates and Dispose
 * deletes along with everything in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Remoter.Tests
{
    /// <summary>
    /// Settings as the program keeps them: the .rcf file, the text export and the split into
    /// payloads for the module.
    /// </summary>
    public class SettingsFileTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid for each instance keeps every test's files apart from those of other
        /// instances.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "RemoterTests" + Guid.NewGuid().ToString("N"));

        public SettingsFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each call returns a new builder, so the builder that is saved and the one compared
        /// against are separate objects with the same four entries and version 1.25.
        /// </summary>
        private static ConfigBuilder Sample()
        {
            ConfigBuilder builder = new ConfigBuilder();
            builder.Add(new ConfigU8("Volume", 7));
            builder.Add(new ConfigU16("Ring", 0x1234));
            builder.Add(new ConfigU32("Test", 0xA1B2C3D4));
            builder.Add(new ConfigArray("Tel1", Encoding.ASCII.GetBytes("+4912345")));
            builder.Version = 1.25m;
            return builder;
        }

        [Fact]
        public void SavedSettingsLoadBackAndATamperedFileIsRefused()
        {
            string file = Path.Combine(folder, "settings.rcf");
            Assert.True(Sample().Save(file));

            ConfigBuilder loaded = ConfigBuilder.Load(file);
            Assert.NotNull(loaded);
            Assert.Equal(1.25m, loaded.Version);
            // Both sides are turned into bytes. A Load that reorders an entry, drops one or alters
            // a value fails here.
            Assert.Equal(Sample().ConfigList.Select(c => Convert.ToBase64String(c.ToArray())),
                         loaded.ConfigList.Select(c => Convert.ToBase64String(c.ToArray())));

            string text = File.ReadAllText(file);
            // The edit only takes effect if Save writes the version as this exact element text.
            // Load is then expected to refuse the changed file by returning null, not to read
            // 1.26.
            File.WriteAllText(file, text.Replace("<Version>1.25</Version>", "<Version>1.26</Version>"));
            Assert.Null(ConfigBuilder.Load(file));

            // Input that is not XML at all must also give null rather than an exception.
            File.WriteAllText(file, "not xml");
            Assert.Null(ConfigBuilder.Load(file));
        }

        [Fact]
        public void ExportWritesTheSummaryAsUnicodeText()
        {
            string file = Path.Combine(folder, "summary.txt");
            ConfigBuilder builder = Sample();
            builder.Summary = "Phone 1: +4912345\r\nRinger: 7";

            Assert.True(builder.Export(file));
            // Encoding.Unicode is UTF-16 little-endian. Reading the file with it must return the
            // summary unchanged, CR LF included.
            Assert.Equal(builder.Summary, File.ReadAllText(file, Encoding.Unicode));
            // A target folder that does not exist must make Export return false instead of
            // throwing.
            Assert.False(builder.Export(Path.Combine(folder, "missing", "summary.txt")));
        }

        [Fact]
        public void SettingsSplitIntoPayloadsUnder255BytesThatParseBack()
        {
            ConfigBuilder builder = new ConfigBuilder();
            // Forty text and number pairs make 80 entries, which are expected not to fit in one
            // payload, so at least two payloads must come out.
            for (int i = 0; i < 40; i++)
            {
                builder.Add(new ConfigArray("Sms" + i, Encoding.ASCII.GetBytes("Alarm text number " + i)));
                builder.Add(new ConfigU16("Gap" + i, (ushort)(i * 300)));
            }

            ConfigPayload[] payloads = builder.Payloads;
            Assert.True(payloads.Length > 1);

            ConfigBuilder received = new ConfigBuilder();
            foreach (ConfigPayload payload in payloads)
            {
                byte[] wire = payload.ToArray();
                // Every serialized payload must be at most 255 bytes.
                Assert.True(wire.Length < 256);
                // FromArray parses the wire bytes and Add appends them in payload order. Together
                // they must rebuild the entries in their first order.
                received.Add(ConfigPayload.FromArray(wire));
            }
            Assert.Equal(builder.ConfigList.Select(c => Convert.ToBase64String(c.ToArray())),
                         received.ConfigList.Select(c => Convert.ToBase64String(c.ToArray())));

            byte[] truncated = payloads[0].ToArray();
            // Cutting three bytes off the end must make FromArray return null rather than a
            // partial payload.
            Array.Resize(ref truncated, truncated.Length - 3);
            Assert.Null(ConfigPayload.FromArray(truncated));
        }
    }
}
