/*
 * Holds a named configuration entry with a type tag and serializes it as a length-prefixed byte
 * record.
 */
using System.Collections.Generic;
using System.Text;

namespace Remoter
{
    #region "RECORD CLASSES"
    public class ConfigBase : DataStructBase
    {
        #region PRIVATE MEMBERS
        private string name;
        /// <summary>
        /// Members take the default numbering 0 to 3, and that number is the byte written as the
        /// type tag.
        /// </summary>
        public enum RemoterConfigType : int
        {
            REMOTER_CONFIG_TYPE_U8,
            REMOTER_CONFIG_TYPE_U16,
            REMOTER_CONFIG_TYPE_U32,
            REMOTER_CONFIG_TYPE_ARRAY
        }

        private RemoterConfigType configType;
        #endregion
        #region CONSTRUCTORS
        public ConfigBase(string name, RemoterConfigType configType)
        {
            this.name = name;
            this.configType = configType;
        }
        #endregion
        #region PUBLIC METHODES
        public override byte[] ToArray()
        {
            List<byte> tmp = new List<byte>();
            // The prefix counts characters, which equals the byte count because ASCII uses one
            // byte per character.
            tmp.Add((byte)name.Length);
            tmp.AddRange(Encoding.ASCII.GetBytes(name));
            // For example, name "ab" with U16 gives bytes 2, 0x61, 0x62, 1.
            tmp.Add((byte)configType);
            return tmp.ToArray();
        }
        #endregion
        #region PUBLIC PROPERTIES
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public RemoterConfigType ConfigType
        {
            get { return configType; }
            set { configType = value; }
        }
        #endregion
    }
    #endregion
}
