/*
 * Carries a SIM PIN as its bare ASCII bytes under the SIMPIN data type, with no length field or
 * terminator; FromArray decodes the whole array back, and characters outside ASCII are encoded as
 * '?'.
 */
using System;
using System.Text;

namespace Remoter
{
    public class SimPinPayload : Payload
    {
        public string Pin { get; set; }

        public SimPinPayload(string pin)
        {
            this.Pin = pin;
        }

        public override byte[] ToArray()
        {
            return ASCIIEncoding.ASCII.GetBytes(Pin);
        }

        public static SimPinPayload FromArray(byte[] array)
        {
            return new SimPinPayload(ASCIIEncoding.ASCII.GetString(array));
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_SIMPIN; }
        }
    }
}
