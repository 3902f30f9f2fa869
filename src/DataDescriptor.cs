/*
 * Joins a header and a payload into one byte sequence, and computes or checks a one-byte checksum
 * kept in the header. The checksum covers the serialized bytes with the header's checksum field
 * set to 0x5A, so MakeCrc must run after both parts are final.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Remoter
{
    public class DataDescriptor : DataStructBase
    {
        private DataHeader header;
        private Payload data;

        public DataDescriptor(DataHeader header, Payload data)
        {
            this.header = header;
            this.data = data;
        }

        public DataDescriptor(byte sessionId, byte packetId, byte flags, Payload data) :
            this(new DataHeader(sessionId, packetId, (byte)data.Type, (byte)data.ToArray().Length, flags, 0x5A), data)
        {
        }

        public void MakeCrc()
        {
            // Fixing the field at 0x5A keeps the stored checksum out of its own input, matching
            // the value the shorter constructor sets.
            header.Crc = 0x5A;
            byte[] rawData = ToArray();

            byte crc = 0xA5;

            for (int i = 0; i < rawData.Length; ++i)
            {
                // For a zero byte with crc 0xA5, x is 0x3F, the XOR term is 0x0C giving 0xA9, and
                // adding 0x0F gives 0xB8; the addition wraps modulo 256.
                byte x = (byte)(rawData[i] ^ 0x3F);
                crc ^= (byte)((x >> 2) & 0x3C);
                crc += (byte)(x & 0x0F);
            }

            header.Crc = crc;
        }

        public bool IsValidCrc()
        {
            byte oldCrc = header.Crc;
            MakeCrc();
            byte newCrc = header.Crc;
            // Restoring the stored value means checking never overwrites a received checksum.
            header.Crc = oldCrc;
            return oldCrc == newCrc;
        }

        public override byte[] ToArray()
        {
            List<byte> result = new List<byte>();
            result.AddRange(header.ToArray());
            result.AddRange(data.ToArray());
            return result.ToArray();
        }

        public DataHeader Header
        {
            get { return header; }
            set { this.header = value; }
        }

        public Payload Data
        {
            get { return data; }
            set { this.data = value; }
        }
    }
}
