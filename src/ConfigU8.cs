using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Remoter
{
    /// <summary>
    /// Serialized as the ConfigBase bytes followed by one value byte.
    /// </summary>
    public class ConfigU8 : ConfigBase
    {
        private byte configValue;

        public ConfigU8(string name, byte configValue)
            : base(name, ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U8)
        {
            this.configValue = configValue;
        }

        public override byte[] ToArray()
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(base.ToArray());
            bytes.Add(this.configValue);
            return bytes.ToArray();
        }

        public byte ConfigValue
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
