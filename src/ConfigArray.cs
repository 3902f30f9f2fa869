/*
 * Config entry that carries a raw byte array. Its serialized form is the header from
 * ConfigBase.ToArray, then one length byte, then the bytes themselves.
 */
using System.Collections.Generic;

namespace Remoter
{
    public class ConfigArray : ConfigBase
    {
        private byte[] configValue;

        public ConfigArray(string name, byte[] configValue) :
            base(name, RemoterConfigType.REMOTER_CONFIG_TYPE_ARRAY)
        {
            this.configValue = configValue;
        }

        public override byte[] ToArray()
        {
            List<byte> configArray = new List<byte>();
            configArray.AddRange(base.ToArray());
            // The length is cast to a byte, so the prefix matches the data only for values shorter
            // than 256 bytes.
            configArray.Add((byte)configValue.Length);
            configArray.AddRange(configValue);
            return configArray.ToArray();
        }

        public byte[] ConfigValue
        {
            get { return configValue; }
            set { configValue = value; }
        }
    }
}
