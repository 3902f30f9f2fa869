/*
 * Config entry holding a 32-bit unsigned value, serialized as the ConfigBase header followed by
 * four value bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Remoter
{
    public class ConfigU32 : ConfigBase
    {        
        private uint configValue;

        public ConfigU32(string name, uint configValue) :
            base(name, ConfigBase.RemoterConfigType.REMOTER_CONFIG_TYPE_U32)
        {
            this.configValue = configValue;
        }

        public override byte[] ToArray()
        {
            List<byte> configArray = new List<byte>();
            configArray.AddRange(base.ToArray());
            // The bytes are in machine order. On little-endian hosts this matches the
            // little-endian decoding in ConfigBuilder.Load.
            configArray.AddRange(BitConverter.GetBytes(configValue));
            return configArray.ToArray();
        }
	
	    public uint ConfigValue
        {
            get { return configValue; }
            set { configValue = value; }
        }
    }
}
