/*
 * Sends a date and time under the SYNC_DATETIME data type as a 4-byte count of seconds since 1970.
 */
using System;

namespace Remoter
{
    public class SyncDateTimePayload : Payload
    {
        private DateTime dt;

        public SyncDateTimePayload(DateTime dateTime)
        {
            dt = dateTime;
        }

        public override byte[] ToArray()
        {
            byte[] a = new byte[sizeof(Int32)];

            // Seconds of this machine's wall clock since 1970-01-01 00:00, as the module keeps its clock.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);

            // Ticks are 100 ns each, so dividing by TicksPerSecond drops any fraction of a second.
            long unixTime = (dt.Ticks - epoch.Ticks) / TimeSpan.TicksPerSecond;

            // Little-endian, low 32 bits only: 2000-01-01 00:00:00 gives 946684800 = 0x386D4380,
            // sent as 80 43 6D 38.
            a[0] = (byte)((unixTime >> 0) & 0xFF);
            a[1] = (byte)((unixTime >> 8) & 0xFF);
            a[2] = (byte)((unixTime >> 16) & 0xFF);
            a[3] = (byte)((unixTime >> 24) & 0xFF);

            return a;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_SYNC_DATETIME; }
        }
    }
}
