/*
 * Carries one flag byte under the STOP_ALARMS data type, 1 for erase-all and 0 otherwise, and
 * parses it back.
 */
using System;
using System.Linq;

namespace Remoter
{
    public class StopAlarmPayload : Payload
    {
        private bool isEraseAll;

        public StopAlarmPayload(bool isEraseAll)
        {
            this.isEraseAll = isEraseAll;
        }

        public override byte[] ToArray()
        {
            return new byte[] { isEraseAll ? (byte)0x01 : (byte)0x00 };
        }

        /// <summary>
        /// Returns null for a null array or for any length other than GetStructSize; any nonzero
        /// byte reads as erase-all.
        /// </summary>
        public static StopAlarmPayload FromArray(byte[] array)
        {
            StopAlarmPayload payload = null;

            if (array != null)
            {
                if (array.Length == GetStructSize())
                {
                    payload = new StopAlarmPayload(array[0] != 0x00);
                }
            }

            return payload;
        }

        /// <summary>
        /// The size is found by serializing a sample, so it follows ToArray's layout; here it is 1.
        /// </summary>
        public static int GetStructSize()
        {
            return new StopAlarmPayload(false).ToArray().Length;
        }


        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_STOP_ALARMS; }
        }
    }
}
