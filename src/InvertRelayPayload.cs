/*
 * Sends a relay index as a single byte under the INVERT_RELAY data type; the cast keeps only the
 * low 8 bits, so index 257 goes out as 1.
 */
using System;

namespace Remoter
{
    public class InvertRelayPayload : Payload
    {
        private int index;

        public InvertRelayPayload(int index)
        {
            this.index = index;
        }

        public override byte[] ToArray()
        {
            byte[] array = new byte[1];
            array[0] = (byte)index;
            return array;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_INVERT_RELAY; }
        }
    }
}
