/*
 * Holds the six one-byte fields of a packet header and converts them to and from a six-byte array
 * in a fixed order: session, packet, type, size, flags, crc. The type byte takes values from
 * RemoterDataType, and the flags byte is built from RemoterHeaderFlags bits. Both are stored as
 * raw bytes, so callers cast to and from the enums. GetStructSize derives the expected array
 * length from ToArray, so FromArray and ToArray stay in step.
 */
using System;
using System.Linq;

namespace Remoter
{
    public class DataHeader : DataStructBase
    {


        #region local parameter storage
        private byte sessionId;
        private byte packetId;
        private byte type;
        private byte size;
        private byte flags;
        private byte crc;
        #endregion

        /// <summary>
        /// Exists so GetStructSize can build a header just to measure its serialized length.
        /// </summary>
        private DataHeader()
            : this(0, 0, 0, 0, 0, 0)
        {
        }

        public DataHeader(byte sessionId, byte packetId, byte type, byte size, byte flags, byte crc)
        {
            this.sessionId = sessionId;
            this.packetId = packetId;
            this.type = type;
            this.size = size;
            this.flags = flags;
            this.crc = crc;
        }

        /// <summary>
        /// Returns null when the array is null or its length is not exactly GetStructSize() (6). A
        /// buffer that holds a header followed by a payload is therefore rejected and must be cut
        /// to its first six bytes first.
        /// </summary>
        public static DataHeader FromArray(byte[] array)
        {
            DataHeader ph = null;
            if (array != null)
            {
                if (array.Length == DataHeader.GetStructSize())
                {
                    // Indexes match the order ToArray writes, so a header survives a round trip
                    // byte for byte.
                    ph = new DataHeader(array[0], array[1], array[2], array[3], array[4], array[5]);
                }

            }
            return ph;
        }

        public override byte[] ToArray()
        {
            return new byte[] {
                sessionId,
                packetId,
                type,
                size,
                flags,
                crc
            };
        }

        /// <summary>
        /// Serializes an all-zero header and counts the bytes, so the size follows ToArray: six
        /// fields give 6.
        /// </summary>
        public static int GetStructSize()
        {
            return (new DataHeader().ToArray()).Length;
        }



        #region Getter/Setter functions

        public byte SessionId
        {
            get
            {
                return sessionId;
            }
            set
            {
                sessionId = value;
            }
        }

        public byte PacketId
        {
            get
            {
                return packetId;
            }
            set
            {
                packetId = value;
            }
        }
        public byte Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }
        public byte Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }

        public byte Flags
        {
            get
            {
                return flags;
            }
            set
            {
                flags = value;
            }
        }
        public byte Crc
        {
            get
            {
                return crc;
            }
            set
            {
                crc = value;
            }
        }
        #endregion

        /// <summary>
        /// Members count up from ACK = 0 without gaps, so for example CONFIG is 7 and SIMPIN is 23.
        /// The number stored in the type byte depends on this order, so inserting a member
        /// renumbers every member after it.
        /// </summary>
        public enum RemoterDataType
        {
            REMOTER_DATA_TYPE_ACK = 0x00,
            REMOTER_DATA_TYPE_HELO,
            REMOTER_DATA_TYPE_RANDOM_NUMBER,
            REMOTER_DATA_TYPE_PASSWORD_HASH,
            REMOTER_DATA_TYPE_CHANGE_PASSWORD,
            REMOTER_DATA_TYPE_KEEP_ALIVE,
            REMOTER_DATA_TYPE_GET_CONFIG,
            REMOTER_DATA_TYPE_CONFIG,
            REMOTER_DATA_TYPE_GET_CONSOLE,
            REMOTER_DATA_TYPE_CONSOLE,
            REMOTER_DATA_TYPE_GET_EVENTLIST,
            REMOTER_DATA_TYPE_EVENTLIST,
            REMOTER_DATA_TYPE_GET_FILELIST,
            REMOTER_DATA_TYPE_FILELIST,
            REMOTER_DATA_TYPE_GET_FILE,
            REMOTER_DATA_TYPE_FILE,
            REMOTER_DATA_TYPE_GET_STATUS,
            REMOTER_DATA_TYPE_STATUS,
            REMOTER_DATA_TYPE_STOP_ALARMS,
            REMOTER_DATA_TYPE_SYNC_DATETIME,
            REMOTER_DATA_TYPE_INVERT_RELAY,
            REMOTER_DATA_TYPE_CHECK_GPRS_PW,
            REMOTER_DATA_TYPE_BULK_FILE,
            REMOTER_DATA_TYPE_SIMPIN

        };

        /// <summary>
        /// Distinct bits that can be combined with OR in the flags byte: 0x03 carries both.
        /// </summary>
        public enum RemoterHeaderFlags
        {
            REMOTER_FLAG_FIRST = 0x01,
            REMOTER_FLAG_LAST = 0x02
        };

        /// <summary>
        /// Byte copies of the enum bits, so flags can be tested or combined without casts.
        /// </summary>
        public const byte FLAG_FIRST = (byte)RemoterHeaderFlags.REMOTER_FLAG_FIRST;
        public const byte FLAG_LAST = (byte)RemoterHeaderFlags.REMOTER_FLAG_LAST;
    }
}
