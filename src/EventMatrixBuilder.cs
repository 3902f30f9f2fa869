/*
 * Holds a list of event matrices and converts between them and ConfigArray entries whose values
 * are runs of 36-byte EventMatrix records.
 */
using System;
using System.Collections.Generic;

namespace Remoter
{
    public class EventMatrixBuilder
    {
        private List<EventMatrix> eventMatrices = new List<EventMatrix>();

        public void Add(EventMatrix eventMatrix)
        {
            eventMatrices.Add(eventMatrix);
        }

        public void AddRange(EventMatrixBuilder eventMatrixBuilder)
        {
            eventMatrices.AddRange(eventMatrixBuilder.EventMatrices);
        }

        public static EventMatrixBuilder FromConfigArray(ConfigArray configArray)
        {
            EventMatrixBuilder emb = null;

            byte[] array = configArray.ConfigValue;

            int eventCount = array.Length / EventMatrix.Length;

            // A value that is not an exact multiple of EventMatrix.Length gives null. Reusing temp
            // works because EventMatrix.FromArray copies each field into new arrays.
            if (array.Length == eventCount * EventMatrix.Length)
            {
                emb = new EventMatrixBuilder();

                byte[] temp = new byte[EventMatrix.Length];
                for (int i = 0; i < eventCount; i++)
                {
                    Array.Copy(array, EventMatrix.Length * i, temp, 0, EventMatrix.Length);
                    emb.Add(EventMatrix.FromArray(temp));
                }
            }

            return emb;
        }

        public ConfigArray[] ConfigArrays
        {
            get
            {
                List<ConfigArray> configArrays = new List<ConfigArray>();
                List<byte> temp = new List<byte>();
                int index = 0;
                foreach(EventMatrix em in eventMatrices)
                {
                    byte[] eventMatrix = em.ToArray();
                    // Chunks stay at or under 240 bytes, below ConfigArray's one-byte length
                    // limit, so each holds six 36-byte records (216 bytes). For example, 14
                    // matrices give EVM00 and EVM01 with six each, then EVM02 with two.
                    if (temp.Count + eventMatrix.Length > 240)
                    {
                        configArrays.Add(new ConfigArray(String.Format("EVM{0:00}", index++), temp.ToArray()));
                        temp = new List<byte>();
                    }

                    temp.AddRange(eventMatrix);
                }

                // An empty matrix list produces no arrays at all.
                if (temp.Count > 0)
                {
                    configArrays.Add(new ConfigArray(String.Format("EVM{0:00}", index), temp.ToArray()));
                }

                return configArrays.ToArray();
            }
        }

        /// <summary>
        /// Returns the live list, so changes made by callers change the builder.
        /// </summary>
        public List<EventMatrix> EventMatrices
        {
            get { return eventMatrices; }
            set { eventMatrices = value; }
        }
    }
}
