using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Remoter
{
    /// <summary>
    /// The module's GPRS settings file gprs.cfg: a count byte, then the settings as ConfigBase
    /// records in the layout ConfigPayload carries. On screen an array is ASCII text and U8, U16
    /// and U32 are numbers.
    /// </summary>
    public static class GprsConfigFile
    {
        /// <summary>
        /// One setting as the GPRS tab shows it: the value as text, and the type it was read with.
        /// </summary>
        public class Entry
        {
            public Entry(string name, object value)
            {
                Name = name;
                Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                ValueType = value.GetType();
            }

            public string Name { get; private set; }
            public string Value { get; set; }
            public Type ValueType { get; private set; }
        }

        public static Dictionary<string, object> FromConfigs(ConfigBase[] configs)
        {
            // Dictionary.Add throws if two configs share a name. Only array, U8, U16 and U32
            // configs are copied, and arrays are decoded as ASCII strings.
            Dictionary<string, object> gprsConfigs = new Dictionary<string, object>();
            foreach (ConfigBase c in configs)
            {
                if (c is ConfigArray)
                {
                    ConfigArray ca = c as ConfigArray;
                    gprsConfigs.Add(ca.Name, Encoding.ASCII.GetString(ca.ConfigValue));
                }
                else if (c is ConfigU8)
                {
                    ConfigU8 cu8 = c as ConfigU8;
                    gprsConfigs.Add(cu8.Name, cu8.ConfigValue);
                }
                else if (c is ConfigU16)
                {
                    ConfigU16 cu16 = c as ConfigU16;
                    gprsConfigs.Add(cu16.Name, cu16.ConfigValue);
                }
                else if (c is ConfigU32)
                {
                    ConfigU32 cu32 = c as ConfigU32;
                    gprsConfigs.Add(cu32.Name, cu32.ConfigValue);
                }
            }
            return gprsConfigs;
        }

        /// <summary>
        /// Null when the file is not whole: a record cut short, bytes left over, or a record that
        /// ConfigPayload could not take.
        /// </summary>
        public static Dictionary<string, object> Parse(byte[] file)
        {
            ConfigPayload payload = ConfigPayload.FromArray(file);
            if (payload == null || payload.ToArray().Length != file.Length)
            {
                return null;
            }
            return FromConfigs(payload.ConfigList);
        }

        /// <summary>
        /// The file Parse reads back, each value written with the type it was read with; null when
        /// a value does not fit its type or the settings do not fit one file.
        /// </summary>
        public static byte[] ToFile(IEnumerable<Entry> entries)
        {
            ConfigPayload payload = new ConfigPayload();
            try
            {
                foreach (Entry entry in entries)
                {
                    object value = Convert.ChangeType(entry.Value, entry.ValueType, CultureInfo.InvariantCulture);
                    ConfigBase config;
                    if (value is byte)
                    {
                        config = new ConfigU8(entry.Name, (byte)value);
                    }
                    else if (value is ushort)
                    {
                        config = new ConfigU16(entry.Name, (ushort)value);
                    }
                    else if (value is uint)
                    {
                        config = new ConfigU32(entry.Name, (uint)value);
                    }
                    else
                    {
                        config = new ConfigArray(entry.Name, Encoding.ASCII.GetBytes((string)value));
                    }
                    if (!payload.Add(config))
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return payload.ToArray();
        }
    }
}
