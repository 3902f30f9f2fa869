/*
 * A named configuration entry that holds one unsigned 16-bit value and serializes as the base
 * entry's bytes followed by the value's two bytes.
 */
using System;
using System.Collections.Generic;

namespace Remoter
{
    public class ConfigU16 : ConfigBase
    {
        private ushort configValue;

        public ConfigU16(string name, ushort configValue)
            : base(name, ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U16)
        {
            this.configValue = configValue;
        }

        public override byte[] ToArray()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(base.ToArray());
            // BitConverter writes in the platform's byte order, so on a little-endian machine the
            // value 0x1234 is appended as 0x34 then 0x12.
            bytes.AddRange(BitConverter.GetBytes(this.configValue));
            return bytes.ToArray();
        }

        public ushort ConfigValue
        {
            get
            {
                return configValue;
            }
            set
            {
                configValue = value;
            }
        }
    }
}
