/*
 * Collects typed config entries and moves them between three forms: size-limited ConfigPayload
 * packets, an XML file holding a checksum, and a text export of Summary. Save writes a Config
 * table of name, type byte and value bytes, plus a one-row Application table with Version and a
 * checksum. Load reads the same two tables back and rebuilds the entries. It accepts the file only
 * if the checksum it recomputes equals the stored one. The checksum starts from a fixed seed and
 * adds GetCrc of each entry's name, type byte and value bytes, then GetCrc of the version text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Xml;

namespace Remoter
{
    public class ConfigBuilder
    {
        /// <summary>
        /// Insertion order is kept here, and both Payloads and Save walk the entries in this order.
        /// </summary>
        private List<ConfigBase> configList = new List<ConfigBase>();
        /// <summary>
        /// Written to the Application table by Save and folded into the checksum as
        /// invariant-culture text.
        /// </summary>
        decimal version = 0;
        string summary = String.Empty;

        public void Add(ConfigBase config)
        {
            configList.Add(config);
        }

        /// <summary>
        /// Flattens the payload, so its entries are added one by one and the payload boundary is
        /// not kept.
        /// </summary>
        public void Add(ConfigPayload config)
        {
            configList.AddRange(config.ConfigList);
        }

        public void AddRange(ConfigBase[] configs)
        {
            configList.AddRange(configs);
        }

        /// <summary>
        /// Packs entries greedily. Each entry goes into the current payload, and when that payload
        /// refuses it a new payload is started with it.
        /// </summary>
        public ConfigPayload[] Payloads
        {
            get
            {
                List<ConfigPayload> payloads = new List<ConfigPayload>();

                ConfigPayload cp = new ConfigPayload();
                foreach (ConfigBase config in configList)
                {
                    if (!cp.Add(config))
                    {
                        payloads.Add(cp);
                        cp = new ConfigPayload();
                        // The return value is ignored, so an entry of 255 or more bytes is refused
                        // even by an empty payload and appears in no payload.
                        cp.Add(config);
                    }
                }
                // The last payload is always added, so an empty builder still yields one empty
                // payload.
                payloads.Add(cp);
                return payloads.ToArray();
            }
        }

        /// <summary>
        /// Mixes each byte into a running 32-bit value with uint multiplication that wraps. An
        /// empty array returns the seed unchanged.
        /// </summary>
        private static uint GetCrc(byte[] array)
        {
            uint crc = 0xA5C8FF32;
            for (int i = 0; i < array.Length; i++)
            {
                uint temp = (uint)array[i] ^ 0x3f;
                crc ^= temp * 0x1234;
                crc *= 0x6789;
            }

            return crc;
        }

        /// <summary>
        /// Maps stored type bytes 0 to 3 onto the four config kinds. Any other byte throws, and
        /// Load catches that and returns null.
        /// </summary>
        private static ConfigBase.RemoterConfigType ToConfigType(byte val)
        {
            ConfigBase.RemoterConfigType ret;

            switch (val)
            {
                case 0x00:
                    ret = ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U8;
                    break;
                case 0x01:
                    ret = ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U16;
                    break;
                case 0x02:
                    ret = ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U32;
                    break;
                case 0x03:
                    ret = ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_ARRAY;
                    break;
                default:
                    throw new InvalidCastException();

            }

            return ret;
        }

        /// <summary>
        /// Returns null rather than throwing when the file is unreadable, has the wrong tables,
        /// holds an unknown type, or fails the checksum.
        /// </summary>
        public static ConfigBuilder Load(string filename)
        {
            ConfigBuilder result = null;
            try
            {
                ConfigBuilder builder = new ConfigBuilder();                
                DataSet ds = new DataSet();
                DataTable tbl;

                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so references to external resources are
                // not fetched.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(filename, settings))
                {
                    // ReadSchema takes column types from the inline schema that Save writes, and
                    // the casts to byte, byte[], decimal and uint below rely on those types.
                    ds.ReadXml(reader, XmlReadMode.ReadSchema);
                }

                if (ds.Tables.Count == 2)
                {
                    tbl = ds.Tables[0];
                    if (tbl.TableName.Equals("Config"))
                    {
                        // Must be the same seed that Save uses, or no saved file would match.
                        uint configCrc = 0xdeadbeef;
                        foreach (DataRow dr in tbl.Rows)
                        {
                            ConfigBase cb = null;

                            string name = (string)dr["name"];
                            ConfigBase.RemoterConfigType type = ToConfigType((byte)dr["Type"]);
                            byte[] value = (byte[])dr["Value"];

                            // The checksum input is the ASCII name, one type byte, then the value
                            // bytes, laid out exactly as Save builds it.
                            byte[] ab = Encoding.ASCII.GetBytes(name);
                            byte[] s = new byte[ab.Length + 1 + value.Length];
                            Array.Copy(ab, s, ab.Length);
                            s[ab.Length] = (byte)type;
                            Array.Copy(value, 0, s, ab.Length + 1, value.Length);
                            configCrc += GetCrc(s);

                            switch (type)
                            {
                                case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U8:
                                    cb = new ConfigU8(name, value[0]);
                                    break;
                                case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U16:
                                    // The value bytes are little-endian, for example bytes 0x34,
                                    // 0x12 give 0x1234.
                                    cb = new ConfigU16(name, (ushort)(value[1] << 8 | value[0]));
                                    break;
                                case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U32:
                                    cb = new ConfigU32(name, (uint)value[3] << 24 | (uint)value[2] << 16 | (uint)value[1] << 8 | value[0]);
                                    break;
                                case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_ARRAY:
                                    cb = new ConfigArray(name, value);
                                    break;
                            }
                            if (cb != null)
                            {
                                builder.Add(cb);
                            }
                            else
                            {
                                builder = null;
                                break;
                            }
                        }
                        if (builder != null)
                        {
                            tbl = ds.Tables[1];
                            if (tbl.TableName.Equals("Application"))
                            {
                                if (tbl.Rows.Count == 1)
                                {
                                    DataRow dr = tbl.Rows[0];

                                    builder.Version = (decimal)dr["Version"];
                                    // The checksum uses the decimal's text, so 1.5 and 1.50
                                    // produce different checksums even though they compare equal.
                                    byte[] b = Encoding.ASCII.GetBytes(builder.Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    configCrc += GetCrc(b);

                                    // A row whose ConfigCrc is not boxed as uint makes this
                                    // unboxing throw, and the catch then leaves the result null.
                                    if (configCrc == (uint)dr["ConfigCrc"])
                                    {
                                        result = builder;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Any exception inside the try also leaves the result null.
            return result;
        }

        /// <summary>
        /// Returns false only when writing the file throws. An exception while building the tables
        /// is not caught here.
        /// </summary>
        public bool Save(string filename)
        {
            bool ret = false;
            DataSet ds = new DataSet("Remoter");
            DataTable tbl = new DataTable("Config");

            tbl.Columns.Add("Name", System.Type.GetType("System.String"));
            tbl.Columns.Add("Type", System.Type.GetType("System.Byte"));
            tbl.Columns.Add("Value", System.Type.GetType("System.Byte[]"));

            uint configCrc = 0xdeadbeef;

            foreach (ConfigBase cb in configList)
            {
                byte[] ab = Encoding.ASCII.GetBytes(cb.Name);
                byte[] b = cb.ToArray();
                // Strips the name and two header bytes from ToArray's output, plus one more for an
                // array's length byte, leaving only the value bytes. For name "AB" as U16 the
                // output is 6 bytes, minus 4, leaving 2.
                byte[] bb = new byte[b.Length - (ab.Length + (cb.ConfigType == ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_ARRAY ? 3 : 2))];
                Array.Copy(b, b.Length - bb.Length, bb, 0, bb.Length);
                byte[] s = new byte[ab.Length + 1 + bb.Length];
                
                Array.Copy(ab, s, ab.Length);
                s[ab.Length] = (byte)cb.ConfigType;
                Array.Copy(bb, 0, s, ab.Length + 1, bb.Length);                

                tbl.Rows.Add(new object[] { cb.Name, (byte)cb.ConfigType, bb });
                // The per-entry checksums are summed, so reordering the entries does not change
                // the total.
                configCrc += GetCrc(s);
            }

            ds.Tables.Add(tbl);

            tbl = new DataTable("Application");
            tbl.Columns.Add("Version", System.Type.GetType("System.Decimal"));
            tbl.Columns.Add("ConfigCrc", System.Type.GetType("System.UInt32"));

            byte[] a = Encoding.ASCII.GetBytes(version.ToString(System.Globalization.CultureInfo.InvariantCulture));
            configCrc += GetCrc(a);

            tbl.Rows.Add(new object[] { version, configCrc });
            ds.Tables.Add(tbl);

            try
            {
                // The schema is written inline so that Load's ReadSchema recovers the typed
                // columns.
                ds.WriteXml(filename, XmlWriteMode.WriteSchema);
                ret = true;
            }
            catch (Exception)
            {
            }

            return ret;
        }

        /// <summary>
        /// Overwrites the file with Summary encoded as UTF-16 and returns false if writing throws.
        /// </summary>
        public bool Export(string filename)
        {
            bool ret = false;

            try
            {
                using (StreamWriter writer = new StreamWriter(filename, false, Encoding.Unicode))
                {
                    writer.Write(summary);
                    writer.Close();
                }
                ret = true;
            }
            catch(Exception)
            {
            }
            
            return ret;
        }

        /// <summary>
        /// Returns a new array each call, but the entry objects in it are the ones the builder
        /// holds.
        /// </summary>
        public ConfigBase[] ConfigList
        {
            get { return configList.ToArray(); }
        }
        
        public decimal Version
        {
            get { return version; }
            set { version = value; }
        }

        public string Summary
        {
            get { return summary; }
            set { summary = value; }
        }
    }
}
