/*
 * A config packet that gathers entries only while their combined serialized size stays under 255
 * bytes. It serializes as a count byte followed by each entry's bytes, and FromArray parses that
 * form back.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Remoter
{
    public class ConfigPayload : Payload
    {
        private List<ConfigBase> configList = new List<ConfigBase>();

        /// <summary>
        /// Running total of the added entries' ToArray lengths, excluding the count byte.
        /// </summary>
        private int byteLen = 0;

        public bool Add(ConfigBase config)
        {
            int size = config.ToArray().Length;
            // Strictly below 255, so entries use at most 254 bytes and the whole packet with its
            // count byte fits in 255. For example, at 250 a 5-byte entry is refused.
            bool check = (byteLen + size) < 255;
            if (check)
            {
                configList.Add(config);
                byteLen += size;
            }
            return check;
        }

        public override byte[] ToArray()
        {
            List<byte> configArray = new List<byte>();
            configArray.Add((byte)configList.Count);
            foreach (ConfigBase config in configList)
            {                
                configArray.AddRange(config.ToArray());
            }
            return configArray.ToArray();
        }

        public static ConfigPayload FromArray(byte[] array)
        {
            ConfigPayload cp = new ConfigPayload();

            // Starts at 1 to skip the count byte at index 0.
            int index = 1;
            if (array.Length > 0)
            {
                // Each entry is a name-length byte, the ASCII name, a type byte, then the value.
                // Arrays carry their own length byte, and U16 and U32 use 2 and 4 bytes.
                for (int i = 0; i < array[0]; i++)
                {
                    int length;
                    String configName;
                    ConfigBase config;
                    ConfigBase.RemoterConfigType type;
                    try
                    {
                        length = array[index++];
                        configName = Encoding.ASCII.GetString(array, index, length);
                        index += length;
                        type = (ConfigBase.RemoterConfigType)array[index++];

                        config = null;
                        switch (type)
                        {
                            case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_ARRAY:
                                int len = array[index++];
                                byte[] t = new byte[len];
                                Array.Copy(array, index, t, 0, len);
                                index += len;
                                config = new ConfigArray(configName, t);
                                break;
                            case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U8:
                                byte a = array[index++];
                                config = new ConfigU8(configName, a);                                                                
                                break;
                            case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U16:
                                // BitConverter reads in the machine's byte order, matching how
                                // ConfigU32 writes its value.
                                ushort b = BitConverter.ToUInt16(array, index);
                                index += 2;
                                config = new ConfigU16(configName, b);
                                break;
                            case ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U32:
                                uint c = BitConverter.ToUInt32(array, index);
                                index += 4;
                                config = new ConfigU32(configName, c);
                                break;
                        }

                        // An unknown type leaves config null, so Add throws on it and the catch
                        // below handles it.
                        cp.Add(config);
                    }
                    catch
                    {
                        // A truncated buffer or a bad entry discards everything parsed so far and
                        // returns null. An empty array returns an empty payload.
                        cp = null;
                        break;
                    }
                }
            }

            return cp;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CONFIG; }
        }

        public int Count
        {
            get { return configList.Count; }
        }

        public ConfigBase[] ConfigList
        {
            get { return configList.ToArray(); }
        }
    }
}
