/*
 * Converts the messages of a remote-device protocol between typed objects and raw byte arrays, one
 * class per message kind, each reporting its kind through the Type override. Outgoing messages
 * build bytes in ToArray, and incoming ones are parsed by a static FromArray that returns null
 * when the input is null or has the wrong length. Fixed-size kinds learn their expected length by
 * serialising a throwaway instance in GetStructSize. Multi-byte numbers are little-endian
 * throughout. File transfer splits data into chunks whose size depends on the shortened file name,
 * and the caller passes back the count written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Remoter
{
    /// <summary>
    /// One-byte reply carrying an AckStatus code; the byte is the enum value, so OK is 0 and the
    /// other codes follow in declaration order.
    /// </summary>
    public class AckPayload : Payload
    {
        public enum AckStatus
        {
            ACK_STATUS_OK = 0,
            ACK_STATUS_CRC_ERROR,
            ACK_STATUS_MISSING_AUTHENTATION,
            ACK_STATUS_INVALID_SESSION_ID,
            ACK_STATUS_DATA_ERROR,
            ACK_STATUS_NO_CONFIG,
            ACK_STATUS_WRONG_PW
        };

        private AckStatus status;

        public AckPayload(AckStatus status)
        {
            this.status = status;
        }

        /// <summary>
        /// The status is cast straight to a byte, so the wire value is the enum's underlying
        /// number, for example 6 for the wrong-password code.
        /// </summary>
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
                (byte)status
            };

            return array;
        }

        /// <summary>
        /// Accepts only an array of exactly GetStructSize bytes (currently one); a null, empty or
        /// longer array yields null rather than an exception. A byte outside the enum's range is
        /// still cast and stored as an undeclared AckStatus value.
        /// </summary>
        public static AckPayload FromArray(byte[] array)
        {
            AckPayload payload = null;
            if (array != null)
            {
                if (array.Length == AckPayload.GetStructSize())
                {
                    payload = new AckPayload((AckPayload.AckStatus)array[0]);
                }
            }
            return payload;
        }

        /// <summary>
        /// Measures the serialised form of a dummy instance instead of hard-coding 1, so the
        /// expected length follows ToArray if the layout changes.
        /// </summary>
        public static int GetStructSize()
        {
            return new AckPayload(AckStatus.ACK_STATUS_OK).ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_ACK; }
        }

        public AckStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }
    }

    /// <summary>
    /// Message with no body; ToArray gives an empty array and FromArray accepts only a zero-length
    /// array.
    /// </summary>
    public class HeloPayload : Payload
    {
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
            };

            return array;
        }

        public static HeloPayload FromArray(byte[] array)
        {
            HeloPayload payload = null;
            if (array != null)
            {
                if (array.Length == HeloPayload.GetStructSize())
                {
                    payload = new HeloPayload();
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new HeloPayload().ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_HELO; }
        }
    }

    /// <summary>
    /// Read-only view of a fixed 10-byte block received from the device: firmware version, required
    /// remoter version, a device byte, two random bytes and a GPRS flag. Instances come only from
    /// FromArray because the constructor is private.
    /// </summary>
    public class RandomNumberPayload : Payload
    {
        /// <summary>
        /// Byte count FromArray insists on; the offsets 0 to 9 read below depend on it.
        /// </summary>
        public const int Length = 10;

        private int[] firmwareVersion = new int[3];
        private int[] requiredRemoterVersion = new int[2];

        private byte deviceID;
        private byte[] randomNumbers = new byte[2];

        bool isGprsSupport;

        /// <summary>
        /// Keeps the exact bytes passed to FromArray so ToArray can hand them back without
        /// re-encoding.
        /// </summary>
        byte[] randomPayloadArray = null;

        private RandomNumberPayload()
        { }

        /// <summary>
        /// Returns the stored array itself, not a copy, so changes by the caller show through in
        /// this object.
        /// </summary>
        public override byte[] ToArray()
        {
            return this.randomPayloadArray;
        }

        /// <summary>
        /// Any length other than 10 gives null. Versions are stored minor-first on the wire, which
        /// is why index 1 is read before index 0.
        /// </summary>
        public static RandomNumberPayload FromArray(byte[] array)
        {
            RandomNumberPayload payload = null;
            if (array != null)
            {
                if (array.Length == RandomNumberPayload.GetStructSize())
                {
                    payload = new RandomNumberPayload();
                    payload.randomPayloadArray = array;

                    payload.firmwareVersion[0] = array[1];
                    payload.firmwareVersion[1] = array[0];
                    // Third version part is 16-bit little-endian: bytes 2 and 3 of 0x05, 0x01 give
                    // 0x0105 = 261.
                    payload.firmwareVersion[2] = (array[3] << 8) | (array[2]);

                    // Same swapped order as the firmware version: byte 5 is the major part and
                    // byte 4 the minor part.
                    payload.requiredRemoterVersion[0] = array[5];
                    payload.requiredRemoterVersion[1] = array[4];

                    payload.deviceID = array[6];
                    payload.randomNumbers[0] = array[7];
                    payload.randomNumbers[1] = array[8];

                    // Any non-zero byte counts as GPRS support, not only 1.
                    payload.isGprsSupport = (array[9] != 0);
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return RandomNumberPayload.Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_RANDOM_NUMBER; }
        }

        public byte[] RandomNumbers
        {
            get { return randomNumbers; }
            set { randomNumbers = value; }
        }

        public int[] RequiredRemoterVersion
        {
            get { return requiredRemoterVersion; }
            set { requiredRemoterVersion = value; }
        }

        public bool IsGprsSupport
        {
            get { return isGprsSupport; }
            set { isGprsSupport = value; }
        }
    }

    /// <summary>
    /// Sends a password hash as a length-prefixed ASCII string.
    /// </summary>
    public class PasswordHashPayload : Payload
    {
        private string pwHash = string.Empty;

        public PasswordHashPayload(string pwHash)
        {
            this.pwHash = pwHash;
        }

        /// <summary>
        /// Layout is one length byte followed by the ASCII bytes of the hash; "abc" becomes 0x03,
        /// 'a', 'b', 'c'. The length comes from the string's character count, so it matches the
        /// byte count only for pure ASCII text.
        /// </summary>
        public override byte[] ToArray()
        {
            List<byte> payloadList = new List<byte>();

            payloadList.Add((byte)pwHash.Length);
            payloadList.AddRange(System.Text.Encoding.ASCII.GetBytes(pwHash));

            return payloadList.ToArray();
        }

        /// <summary>
        /// Gets the Tpye of the Payload.
        /// </summary>
        /// <see cref="Remoter.Payload.Type"/>
        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_PASSWORD_HASH; }
        }
    }

    /// <summary>
    /// Carries the old password hash in clear and the new password masked with that hash, so the
    /// receiver needs the old hash to recover the new password.
    /// </summary>
    public class ChangePasswordHashPayload : Payload
    {
        private string pwOldHash = string.Empty;
        private string pwNew = string.Empty;

        public ChangePasswordHashPayload(string pwOldHash, string pwNew)
        {
            this.pwOldHash = pwOldHash;
            this.pwNew = pwNew;
        }

        public override byte[] ToArray()
        {
            List<byte> payloadList = new List<byte>();

            // Old hash goes first as a length byte plus its ASCII bytes; the unmasked copy in
            // oldHashArray is reused below as the mask.
            payloadList.Add((byte)pwOldHash.Length);
            byte[] oldHashArray = System.Text.Encoding.ASCII.GetBytes(pwOldHash);

            payloadList.AddRange(oldHashArray);

            // The new password's length byte is written unmasked; only the following password
            // bytes are XORed.
            payloadList.Add((byte)pwNew.Length);
            byte[] newPwArray = System.Text.Encoding.ASCII.GetBytes(pwNew);

            // Each new-password byte is XORed with the old-hash byte at the same index: 'A' (0x41)
            // against '1' (0x31) gives 0x70. Indexing oldHashArray by i requires the old hash to
            // be at least as long as the new password.
            for(int i = 0; i < newPwArray.Length; i++)
            {
                newPwArray[i] = (byte)(newPwArray[i] ^ oldHashArray[i]);
            }

            payloadList.AddRange(newPwArray);

            return payloadList.ToArray();
        }

        /// <summary>
        /// Gets the Tpye of the Payload.
        /// </summary>
        /// <see cref="Remoter.Payload.Type"/>
        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CHANGE_PASSWORD; }
        }
    }

    /// <summary>
    /// Empty-body message; only a zero-length array parses back into an instance.
    /// </summary>
    public class KeepAlivePayload : Payload
    {
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
            };

            return array;
        }

        public static KeepAlivePayload FromArray(byte[] array)
        {
            KeepAlivePayload payload = null;
            if (array != null)
            {
                if (array.Length == KeepAlivePayload.GetStructSize())
                {
                    payload = new KeepAlivePayload();
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new KeepAlivePayload().ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_KEEP_ALIVE; }
        }
    }

    /// <summary>
    /// Requests a configuration entry by index, sent as a single byte.
    /// </summary>
    public class GetConfigPayload : Payload
    {
        private int index;

        public GetConfigPayload(int index)
        {
            this.index = index;
        }

        /// <summary>
        /// The index is truncated to its low byte, so 256 is sent as 0 and 300 as 44.
        /// </summary>
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
                (byte)this.index
            };

            return array;
        }

        public static GetConfigPayload FromArray(byte[] array)
        {
            GetConfigPayload payload = null;
            if (array != null)
            {
                if (array.Length == GetConfigPayload.GetStructSize())
                {
                    payload = new GetConfigPayload(array[0]);
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new GetConfigPayload(0).ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_CONFIG; }
        }
    }

    /// <summary>
    /// Empty-body request; FromArray returns an instance only for a zero-length array.
    /// </summary>
    public class GetConsolePayload : Payload
    {
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
            };

            return array;
        }

        public static GetConsolePayload FromArray(byte[] array)
        {
            GetConsolePayload payload = null;
            if (array != null)
            {
                if (array.Length == GetConsolePayload.GetStructSize())
                {
                    payload = new GetConsolePayload();
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new GetConsolePayload().ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_CONSOLE; }
        }
    }

    /// <summary>
    /// Holds a list of console text records, each tagged with a ConsoleType, and packs them back to
    /// back with no count or terminator.
    /// </summary>
    public class ConsolePayload : Payload
    {
        public enum ConsoleType : int
        {
            GENERAL = 0,
            GSM_MODULE,
            DTMF,
            EVENT,

            MAX
        }

        /// <summary>
        /// One console record; the text bytes are stored as a copy, so later changes to the
        /// caller's array do not reach the record.
        /// </summary>
        public class ConsoleData
        {
            ConsoleType consoleType;
            byte[] textArray;

            public ConsoleData(ConsoleType consoleType, byte[] textArray)
            {
                this.consoleType = consoleType;
                // Copying here means a null textArray throws in the constructor rather than later
                // in ToArray.
                this.textArray = new byte[textArray.Length];
                Array.Copy(textArray, this.textArray, textArray.Length);
            }

            public ConsoleType ConsoleType
            {
                get { return consoleType; }
                set { consoleType = value; }
            }

            public byte[] TextArray
            {
                get { return textArray; }
                set { textArray = value; }
            }
        }

        public void Add(ConsoleType consoleType, byte[] textArray)
        {
            this.consoleDatas.Add(new ConsoleData(consoleType, textArray));
        }

        /// <summary>
        /// Each record is written as type byte, length byte, then the text, so the list [(DTMF,
        /// "12")] becomes 0x02, 0x02, '1', '2'. The length is one byte, so a record in this format
        /// carries at most 255 text bytes.
        /// </summary>
        public override byte[] ToArray()
        {
            List<byte> array = new List<byte>();

            foreach (ConsoleData consoleData in this.consoleDatas)
            {
                array.Add((byte)consoleData.ConsoleType);
                array.Add((byte)consoleData.TextArray.Length);
                array.AddRange(consoleData.TextArray);
            }

            return array.ToArray();
        }

        private List<ConsoleData> consoleDatas = new List<ConsoleData>();

        /// <summary>
        /// Unlike the fixed-size payloads, any non-null array yields an instance, and an empty
        /// array gives one with no records.
        /// </summary>
        public static ConsolePayload FromArray(byte[] array)
        {
            ConsolePayload payload = null;
            if (array != null)
            {
                payload = new ConsolePayload();
                // Fewer than two bytes left cannot hold a type and length, so leftover single
                // bytes are ignored.
                while(array.Length >= 2)
                {
                    ConsoleType consoleType = (ConsoleType)array[0];
                    int len = array[1];

                    // A record whose declared length runs past the end stops parsing, keeping only
                    // the records decoded before it. Example: 0x00, 0x02, 'h', 'i', 0x03, 0x05,
                    // 'x' yields (GENERAL, "hi") and then stops at the truncated EVENT record.
                    if (array.Length >= (2 + len))
                    {
                        byte[] tmpArr = new byte[len];
                        Array.Copy(array, 2, tmpArr, 0, len);
                        payload.Add(consoleType, tmpArr);
                        // Slices off the consumed record by copying the rest into a fresh array,
                        // so each pass again starts reading at index 0.
                        tmpArr = new byte[array.Length - (len + 2)];
                        Array.Copy(array, len + 2, tmpArr, 0, tmpArr.Length);
                        array = tmpArr;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return payload;
        }

        /// <summary>
        /// Gets the Tpye of the Payload.
        /// </summary>
        /// <see cref="Remoter.Payload.Type"/>
        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CONSOLE; }
        }

        public List<ConsoleData> ConsoleDatas
        {
            get { return consoleDatas; }
            set { consoleDatas = value; }
        }
    }

    /// <summary>
    /// Requests a page of events: a starting index and a maximum item count, each sent as 16 bits.
    /// </summary>
    public class GetEventListPayload : Payload
    {
        int index;
        int maxItems;

        public GetEventListPayload(int index, int maxItems)
        {
            this.index = index;
            this.maxItems = maxItems;
        }

        /// <summary>
        /// Both values are written low byte first and truncated to 16 bits; index 300 becomes 0x2C,
        /// 0x01.
        /// </summary>
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
                (byte)(this.index),
                (byte)(this.index >> 8),
                (byte)(this.maxItems),
                (byte)(this.maxItems >> 8),
            };

            return array;
        }

        public static GetEventListPayload FromArray(byte[] array)
        {
            GetEventListPayload payload = null;
            if (array != null)
            {
                if (array.Length == GetEventListPayload.GetStructSize())
                {
                    // Rebuilds the two 16-bit values from their little-endian byte pairs; 0x2C,
                    // 0x01, 0x0A, 0x00 gives index 300 and maxItems 10.
                    payload = new GetEventListPayload((array[1] << 8) + (array[0]), (array[3] << 8) + (array[2]));
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new GetEventListPayload(0, 0).ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_EVENTLIST; }
        }
    }

    /// <summary>
    /// Opaque event-list bytes passed through without interpretation.
    /// </summary>
    public class EventListPayload : Payload
    {
        private byte[] eventListData = new byte[0];

        /// <summary>
        /// Both the constructor and ToArray copy the bytes, while the EventListData property
        /// returns and replaces the internal array directly.
        /// </summary>
        public EventListPayload(byte[] eventListData)
        {
            this.eventListData = new byte[eventListData.Length];
            Array.Copy(eventListData, this.eventListData, eventListData.Length);
        }

        public override byte[] ToArray()
        {
            byte[] array = new byte[this.eventListData.Length];
            Array.Copy(this.eventListData, array, eventListData.Length);

            return array;
        }

        /// <summary>
        /// Accepts any non-null length, including zero, since the content is not parsed here.
        /// </summary>
        public static EventListPayload FromArray(byte[] array)
        {
            EventListPayload payload = null;
            if (array != null)
            {
                payload = new EventListPayload(array);
            }
            return payload;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_EVENTLIST; }
        }

        public byte[] EventListData
        {
            get { return eventListData; }
            set { eventListData = value; }
        }
    }

    /// <summary>
    /// Requests a file list by index, sent as one truncated byte.
    /// </summary>
    public class GetFileListPayload : Payload
    {
        int index;

        public GetFileListPayload(int index)
        {
            this.index = index;
        }

        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
                (byte)index,
            };

            return array;
        }

        public static GetFileListPayload FromArray(byte[] array)
        {
            GetFileListPayload payload = null;
            if (array != null)
            {
                if (array.Length == GetFileListPayload.GetStructSize())
                {
                    payload = new GetFileListPayload(array[0]);
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new GetFileListPayload(0).ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_FILELIST; }
        }
    }

    /// <summary>
    /// Opaque file-list bytes; copied on the way in and out, but exposed uncopied through
    /// FileListData.
    /// </summary>
    public class FileListPayload : Payload
    {
        private byte[] fileListData = new byte[0];

        public FileListPayload(byte[] fileListData)
        {
            this.fileListData = new byte[fileListData.Length];
            Array.Copy(fileListData, this.fileListData, fileListData.Length);
        }

        public override byte[] ToArray()
        {
            byte[] array = new byte[this.fileListData.Length];
            Array.Copy(this.fileListData, array, fileListData.Length);

            return array;
        }

        public static FileListPayload FromArray(byte[] array)
        {
            FileListPayload payload = null;
            if (array != null)
            {
                payload = new FileListPayload(array);
            }
            return payload;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_FILELIST; }
        }

        public byte[] FileListData
        {
            get { return fileListData; }
            set { fileListData = value; }
        }
    }

    /// <summary>
    /// Requests a file from a byte offset: a fixed 20-byte block holding a zero-padded name and a
    /// 32-bit position.
    /// </summary>
    public class GetFilePayload : Payload
    {
        string filename;
        int pos;

        public GetFilePayload(string filename, int pos)
        {
            this.filename = filename;
            this.pos = pos;
        }

        public override byte[] ToArray()
        {
            // Bytes 0 to 15 hold the name and 16 to 19 the position. At most 15 name bytes are
            // copied, so byte 15 is always zero and ends the name for FromArray.
            byte[] array = new byte[20];
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(filename), array, Math.Min(filename.Length, 15));
            
            // Position is little-endian; 70000 (0x11170) becomes 0x70, 0x11, 0x01, 0x00.
            array[16] = (byte)(pos & 0xFF);
            array[17] = (byte)((pos >> 8) & 0xFF);
            array[18] = (byte)((pos >> 16) & 0xFF);
            array[19] = (byte)((pos >> 24) & 0xFF);

            return array;
        }

        /// <summary>
        /// Needs exactly 20 bytes; the name ends at the first zero byte, and if no byte in the
        /// array is zero the result is null.
        /// </summary>
        public static GetFilePayload FromArray(byte[] array)
        {
            GetFilePayload payload = null;
            if (array != null)
            {
                if (array.Length == GetFilePayload.GetStructSize())
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        if (array[i] == 0)
                        {
                            string tmpFilename = System.Text.Encoding.ASCII.GetString(array, 0, i);
                            // The position is read only once the name's end is found, and the loop
                            // stops after the first zero, so only one instance is built.
                            int tmpPos = (array[19] << 24) | (array[18] << 16) | (array[17] << 8) | (array[16]);

                            payload = new GetFilePayload(tmpFilename, tmpPos);
                            break;
                        }
                    }
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new GetFilePayload(string.Empty, 0).ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_FILE; }
        }
    }

    /// <summary>
    /// Carries one chunk of a file transfer as raw bytes; FromParams builds the chunk and FromArray
    /// wraps received bytes unparsed.
    /// </summary>
    public class FilePayload : Payload
    {
        private byte[] fileArrayData = new byte[0];

        public FilePayload(byte[] fileArrayData)
        {
            this.fileArrayData = new byte[fileArrayData.Length];
            Array.Copy(fileArrayData, this.fileArrayData, fileArrayData.Length);
        }

        public override byte[] ToArray()
        {
            byte[] array = new byte[this.fileArrayData.Length];
            Array.Copy(this.fileArrayData, array, fileArrayData.Length);

            return array;
        }

        /// <summary>
        /// Builds a chunk of position (4 bytes), total size (4 bytes), the shortened name, a zero
        /// byte and as much of data from pos as fits. The header and data together are capped at
        /// 251 bytes. written reports how many data bytes went in, so the caller can advance pos by
        /// it for the next chunk.
        /// </summary>
        public static FilePayload FromParams(int pos, string filename, int size, byte[] data, out int written)
        {
            List<byte> array = new List<byte>();

            // pos is both the wire offset and the index into data where this chunk starts.
            array.Add((byte)(pos & 0xFF));
            array.Add((byte)((pos >> 8) & 0xFF));
            array.Add((byte)((pos >> 16) & 0xFF));
            array.Add((byte)((pos >> 24) & 0xFF));

            //max data length
            int dataLength = 251;

            // Total file size, little-endian, in case the receiver needs to know when the transfer
            // is complete.
            array.Add((byte)(size & 0xFF));
            array.Add((byte)((size >> 8) & 0xFF));
            array.Add((byte)((size >> 16) & 0xFF));
            array.Add((byte)((size >> 24) & 0xFF));


            // Names over 15 characters keep their extension and lose characters from the stem:
            // "measurement_data.csv" (20) keeps 11 stem characters plus ".csv", giving
            // "measurement.csv".
            if (filename.Length > 15)
            {
                string appendix = Path.GetExtension(filename);
                filename = string.Format("{0}{1}", filename.Substring(0, (15 - appendix.Length)), appendix);
            }

            // The zero byte after the name lets the receiver find where the name ends and the data
            // begins.
            array.AddRange(System.Text.Encoding.ASCII.GetBytes(filename));
            array.Add(0);

            //data length = remaining packet length - current length
            dataLength -= (9 + filename.Length);

            // The room left is 251 minus 9 minus the name length, where 9 is the 8 header bytes
            // plus the zero byte. For "log.txt" that is 235; with 1000 bytes of data and pos 900,
            // only 100 remain, so the chunk is shortened to 100.
            if ((data.Length - pos) < dataLength)
            {
                dataLength = data.Length - pos;
            }

            byte[] dataArray = new byte[dataLength];

            // Copies from data starting at pos; pos must not be greater than data.Length.
            Array.Copy(data, pos, dataArray, 0, dataLength);
            array.AddRange(dataArray);

            // The caller uses this count to move on; it is 0 once pos reaches the end of the data.
            written = dataLength;

            return new FilePayload(array.ToArray());
        }

        public static FilePayload FromArray(byte[] array)
        {
            FilePayload payload = null;
            if (array != null)
            {
                payload = new FilePayload(array);
            }
            return payload;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_FILE; }
        }

        public byte[] FileArrayData
        {
            get { return fileArrayData; }
            set { fileArrayData = value; }
        }
    }

    /// <summary>
    /// Like FilePayload, but each chunk also carries a 16-bit index and a 16-bit maximum index
    /// ahead of the position, which shrinks the data room by those 4 bytes.
    /// </summary>
    public class BulkFilePayload : Payload
    {
        private byte[] fileArrayData = new byte[0];

        public BulkFilePayload(byte[] fileArrayData)
        {
            this.fileArrayData = new byte[fileArrayData.Length];
            Array.Copy(fileArrayData, this.fileArrayData, fileArrayData.Length);
        }

        public override byte[] ToArray()
        {
            byte[] array = new byte[this.fileArrayData.Length];
            Array.Copy(this.fileArrayData, array, fileArrayData.Length);

            return array;
        }

        /// <summary>
        /// Layout is index (2), maxIndex (2), position (4), size (4), name, zero byte, data, with
        /// header and data capped at 247 bytes. For "log.txt" the data room is 247 - 16 = 231
        /// bytes, and written reports how many were taken.
        /// </summary>
        public static BulkFilePayload FromParams(int index, int maxIndex, int pos, string filename, int size, byte[] data, out int written)
        {
            List<byte> array = new List<byte>();

            // Index and maxIndex are little-endian and cut to 16 bits, so values above 65535 wrap.
            array.Add((byte)(index & 0xFF));
            array.Add((byte)((index >> 8) & 0xFF));
            
            array.Add((byte)(maxIndex & 0xFF));
            array.Add((byte)((maxIndex >> 8) & 0xFF));
            
            array.Add((byte)(pos & 0xFF));
            array.Add((byte)((pos >> 8) & 0xFF));
            array.Add((byte)((pos >> 16) & 0xFF));
            array.Add((byte)((pos >> 24) & 0xFF));

            //max data length
            int dataLength = 247;

            array.Add((byte)(size & 0xFF));
            array.Add((byte)((size >> 8) & 0xFF));
            array.Add((byte)((size >> 16) & 0xFF));
            array.Add((byte)((size >> 24) & 0xFF));


            // Uses the same shortening rule as FilePayload so both sides see the same 15-character
            // name.
            if (filename.Length > 15)
            {
                string appendix = Path.GetExtension(filename);
                filename = string.Format("{0}{1}", filename.Substring(0, (15 - appendix.Length)), appendix);
            }

            array.AddRange(System.Text.Encoding.ASCII.GetBytes(filename));
            array.Add(0);

            //data length = remaining packet length - current length
            dataLength -= (9 + filename.Length);

            // The last chunk is shortened to the bytes remaining after pos, as in
            // FilePayload.FromParams.
            if ((data.Length - pos) < dataLength)
            {
                dataLength = data.Length - pos;
            }

            byte[] dataArray = new byte[dataLength];

            Array.Copy(data, pos, dataArray, 0, dataLength);
            array.AddRange(dataArray);

            written = dataLength;

            return new BulkFilePayload(array.ToArray());
        }

        public static BulkFilePayload FromArray(byte[] array)
        {
            BulkFilePayload payload = null;
            if (array != null)
            {
                payload = new BulkFilePayload(array);
            }
            return payload;
        }

        /// <summary>
        /// Gives the largest data chunk BulkFilePayload.FromParams can hold for this name, so
        /// callers can work out chunk counts ahead of time.
        /// </summary>
        public static int GetPacketSize(string filename)
        {
            int rValue = 255;

            // The name must be shortened the same way FromParams does it, otherwise the length
            // subtracted would differ from the name actually sent.
            if (filename.Length > 15)
            {
                string appendix = Path.GetExtension(filename);
                filename = string.Format("{0}{1}", filename.Substring(0, (15 - appendix.Length)), appendix);
            }

            //max data length
            rValue -= (8 /* (BulkFilePayload info length) */ + (9 + filename.Length));

            // 255 - (8 + 9 + n) equals FromParams' 247 - (9 + n); for "log.txt" both give 231.
            return rValue;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_BULK_FILE; }
        }

        public byte[] FileArrayData
        {
            get { return fileArrayData; }
            set { fileArrayData = value; }
        }
    }

    /// <summary>
    /// Empty-body request; only a zero-length array parses.
    /// </summary>
    public class GetStatusPayload : Payload
    {
        public override byte[] ToArray()
        {
            byte[] array = new byte[] {
            };

            return array;
        }

        public static GetStatusPayload FromArray(byte[] array)
        {
            GetStatusPayload payload = null;
            if (array != null)
            {
                if (array.Length == GetStatusPayload.GetStructSize())
                {
                    payload = new GetStatusPayload();
                }
            }
            return payload;
        }

        public static int GetStructSize()
        {
            return new GetStatusPayload().ToArray().Length;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_GET_STATUS; }
        }
    }

    /// <summary>
    /// Decodes the device's fixed 90-byte status report into clock, firmware, power, GSM, SIM and
    /// two radio-remote readings.
    /// </summary>
    public class StatusPayload : Payload
    {
        /// <summary>
        /// Bit masks for the 16-bit flag word at offset 28; several can be set at once.
        /// </summary>
        public enum StatusFlags
        {
            PSF_CHARGING = (1 << 0),
            PSF_SIM1_ACTIVE = (1 << 1),
            PSF_SIM2_ACTIVE = (1 << 2),
            PSF_SIM1_PRESENT = (1 << 3),
            PSF_SIM2_PRESENT = (1 << 4),
            PSF_GPRS_ACTIVE = (1 << 5),
            PSF_SIMPIN_REQ = (1 << 6),
        }

        public enum GsmStates
        {
            INACTIVE,
            WAITING_FOR_REGISTRATION,
            ACTIVE
        }

        /// <summary>
        /// Raw report bytes kept for ToArray; stays null for an instance not produced by FromArray.
        /// </summary>
        byte[] statusArray = null;

        private DateTime date_Time;
        private int[] firmwareVersion = new int[3];
        private string firmwareVersionString = string.Empty;
        private DateTime? firmwareDate;
        private bool isCharging;
        private bool isSim1Present, isSim2Present;
        private bool isSim1Active, isSim2Active;
        private bool isGprsActive;
        private bool isSimPinReq;

        private decimal v_Temp, v_Dc, v_Akku;
        private GsmStates gsmState;
        private int signalStrength;
        private string sim1_ProviderName, sim2_ProviderName;

        private decimal iqRF_Internal_Version;

        private decimal iqRF1_Remote_Version;
        private decimal iqRF1_Remote_Battery;
        private DateTime iqRF1_Remote_TimeStamp;

        private decimal iqRF2_Remote_Version;
        private decimal iqRF2_Remote_Battery;
        private DateTime iqRF2_Remote_TimeStamp;

        /// <summary>
        /// Returns the stored array itself rather than a copy, so edits by the caller show through
        /// here.
        /// </summary>
        public override byte[] ToArray()
        {
            return this.statusArray;
        }

        /// <summary>
        /// Field offsets are fixed: clock 0, firmware version 4, firmware date 8, version text 12,
        /// flags 28, DC voltage 30, battery voltage 32, temperature 34, GSM state 36, signal 37,
        /// SIM names 38 and 55, internal radio version 72, remote timestamps 74 and 78, remote
        /// versions 82 and 86, remote batteries 84 and 88.
        /// </summary>
        public static StatusPayload FromArray(byte[] array)
        {
            StatusPayload payload = null;
            if (array != null)
            {
                // Any length other than 90 gives null, so every index read below stays within the
                // array.
                if (array.Length == 90)
                {
                    payload = new StatusPayload();
                    payload.statusArray = array;

                    int pos = 0;

                    // The shifts are computed as a 32-bit int before widening, so a top byte of
                    // 0x80 or above gives a negative value.
                    Int64 dateTimeValue = ((array[pos + 3] << 24) | (array[pos + 2] << 16) | (array[pos + 1] << 8) | array[pos]);
                    // Negative seconds are clamped to zero, which turns such a clock into
                    // 1970-01-01 00:00:00 instead of a date before the epoch.
                    if (dateTimeValue < 0)
                    {
                        dateTimeValue = 0;
                    }
                    DateTime date_Timeref = new DateTime(1970, 1, 1, 0, 0, 0); // Seconds of the module's wall clock
                    payload.date_Time = date_Timeref.AddSeconds(dateTimeValue);

                    pos += 4;

                    // Same swapped order as RandomNumberPayload: bytes 02 01 05 00 give version
                    // 1.2.5.
                    payload.firmwareVersion[0] = array[pos + 1];
                    payload.firmwareVersion[1] = array[pos + 0];
                    payload.firmwareVersion[2] = (array[pos + 3] << 8) | (array[pos + 2]);
                    pos += 4;

                    try
                    {
                        // Year is 16-bit little-endian, then month and day bytes; 0xE8, 0x07, 3,
                        // 15 gives 2024-03-15.
                        payload.firmwareDate = new DateTime((short)((array[pos + 1] << 8) | (array[pos + 0])), array[pos + 2], array[pos + 3]);
                    }
                    catch
                    {
                        // An impossible date, such as month 0 from an unset firmware field, makes
                        // the constructor throw, and the date is then recorded as unknown.
                        payload.firmwareDate = null;
                    }
                    pos += 4;

                    payload.firmwareVersionString = string.Empty;
                    // The text field is 16 bytes wide but at most 15 are read, stopping early at a
                    // zero byte; each byte is taken as one character.
                    for (int i = 0; i < 15; i++)
                    {
                        if (array[pos + i] == 0)
                        {
                            break;
                        }
                        payload.firmwareVersionString += (char)array[pos + i];
                    }
                    pos += 16;

                    // Flag word is little-endian; 0x0B, 0x00 sets charging, SIM1 active and SIM1
                    // present.
                    int tmp = (array[pos + 1] << 8) | array[pos + 0];
                    payload.isCharging = ((tmp & (int)StatusFlags.PSF_CHARGING) != 0);
                    payload.isSim1Active = ((tmp & (int)StatusFlags.PSF_SIM1_ACTIVE) != 0);
                    payload.isSim2Active = ((tmp & (int)StatusFlags.PSF_SIM2_ACTIVE) != 0);
                    payload.isSim1Present = ((tmp & (int)StatusFlags.PSF_SIM1_PRESENT) != 0);
                    payload.isSim2Present = ((tmp & (int)StatusFlags.PSF_SIM2_PRESENT) != 0);
                    payload.isGprsActive = ((tmp & (int)StatusFlags.PSF_GPRS_ACTIVE) != 0);
                    payload.isSimPinReq = ((tmp & (int)StatusFlags.PSF_SIMPIN_REQ) != 0);

                    pos += 2;

                    // DC voltage is in hundredths of a volt, unsigned: 0xB0, 0x04 is 1200, so
                    // 12.00.
                    payload.v_Dc = (Convert.ToDecimal((array[pos + 1] << 8) | array[pos + 0])) / 100;
                    pos += 2;

                    payload.v_Akku = (Convert.ToDecimal((array[pos + 1] << 8) | array[pos + 0])) / 100;
                    pos += 2;

                    // The Int16 cast makes temperature signed, in tenths of a degree: 0x06, 0xFF
                    // is -250, so -25.0.
                    payload.v_Temp = (Convert.ToDecimal((Int16)((array[pos + 1] << 8) | array[pos + 0]))) / 10;
                    pos += 2;

                    // The GSM state byte is cast unchecked, so values above 2 become undeclared
                    // GsmStates values.
                    payload.gsmState = (GsmStates)array[pos++];

                    payload.signalStrength = array[pos++];


                    // Each provider name sits in a 17-byte slot, the second starting 17 bytes
                    // after the first; 255 marks that no zero byte has been seen yet in that slot.
                    int sim1_EOL = 255;
                    int sim2_EOL = 255;
                    for (int i = 0; i < 17; i++)
                    {
                        // Only the first zero in each slot is recorded, giving the name length for
                        // that slot.
                        if(sim1_EOL == 255)
                        {
                            if (array[pos + i] == 0)
                            {
                                sim1_EOL = i;
                            }
                        }

                        if (sim2_EOL == 255)
                        {
                            if (array[pos + 17 + i] == 0)
                            {
                                sim2_EOL = i;
                            }
                        }
                    }

                    // A slot with no zero byte gives an empty name rather than 17 characters.
                    if (sim1_EOL == 255)
                    {
                        sim1_EOL = 0;
                    }
                    if (sim2_EOL == 255)
                    {
                        sim2_EOL = 0;
                    }
                
                    // A zero found at index 0 also yields an empty string.
                    payload.sim1_ProviderName = System.Text.ASCIIEncoding.ASCII.GetString(array, pos, sim1_EOL);

                    payload.sim2_ProviderName = System.Text.ASCIIEncoding.ASCII.GetString(array, pos + 17 , sim2_EOL);
                    // Skips both 17-byte slots at once.
                    pos += 34;

                    // Internal radio version is a 16-bit count of tenths: 0x17, 0x00 gives 2.3.
                    payload.iqRF_Internal_Version = Convert.ToDecimal((array[pos + 1] << 8) | array[pos + 0]) / 10;
                    pos += 2;

                    // Remote timestamps use the same epoch, the same 32-bit reading and the same
                    // negative-to-zero clamp as the device clock.
                    dateTimeValue = ((array[pos + 3] << 24) | (array[pos + 2] << 16) | (array[pos + 1] << 8) | array[pos]);
                    if (dateTimeValue < 0)
                    {
                        dateTimeValue = 0;
                    }
                    payload.iqRF1_Remote_TimeStamp = date_Timeref.AddSeconds(dateTimeValue);
                    pos += 4;

                    dateTimeValue = ((array[pos + 3] << 24) | (array[pos + 2] << 16) | (array[pos + 1] << 8) | array[pos]);
                    if (dateTimeValue < 0)
                    {
                        dateTimeValue = 0;
                    }
                    payload.iqRF2_Remote_TimeStamp = date_Timeref.AddSeconds(dateTimeValue);
                    pos += 4;

                    // Only the first byte of the 2-byte field is read, as two decimal digits in
                    // its nibbles: 0x23 gives 2 * 10 + 3 = 23, so 2.3.
                    payload.iqRF1_Remote_Version = Convert.ToDecimal((array[pos + 0] >> 4) * 10 + (array[pos + 0] & 0xF)) / 10;
                    pos += 2;

                    // Remote battery is a 16-bit value in thousandths: 0x94, 0x0B is 2964, so
                    // 2.964.
                    payload.iqRF1_Remote_Battery = Convert.ToDecimal((array[pos + 1] << 8) | array[pos + 0]) / 1000;
                    pos += 2;

                    payload.iqRF2_Remote_Version = Convert.ToDecimal((array[pos + 0] >> 4) * 10 + (array[pos + 0] & 0xF)) / 10;
                    pos += 2;

                    payload.iqRF2_Remote_Battery = Convert.ToDecimal((array[pos + 1] << 8) | array[pos + 0]) / 1000;
                }
            }
            return payload;
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_STATUS; }
        }

        public int[] FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }

        public string FirmwareVersionString
        {
            get { return firmwareVersionString; }
            set { firmwareVersionString = value; }
        }

        public DateTime? FirmwareDate
        {
            get { return firmwareDate; }
            set { firmwareDate = value; }
        }

        public DateTime Date_Time
        {
            get { return date_Time; }
            set { date_Time = value; }
        }

        public bool IsCharging
        {
            get { return isCharging; }
            set { isCharging = value; }
        }

        public bool IsSim1Present
        {
            get { return isSim1Present; }
            set { isSim1Present = value; }
        }

        public bool IsSim2Present
        {
            get { return isSim2Present; }
            set { isSim2Present = value; }
        }

        public bool IsSim1Active
        {
            get { return isSim1Active; }
            set { isSim1Active = value; }
        }

        public bool IsSim2Active
        {
            get { return isSim2Active; }
            set { isSim2Active = value; }
        }

        public bool IsGprsActive
        {
            get { return isGprsActive; }
            set { isGprsActive = value; }
        }

        public bool IsSimPinReq
        {
            get { return isSimPinReq; }
            set { isSimPinReq = value; }
        }

        public decimal Temperature
        {
            get { return v_Temp; }
            set { v_Temp = value; }
        }

        public decimal V_Dc
        {
            get { return v_Dc; }
            set { v_Dc = value; }
        }

        public decimal V_Akku
        {
            get { return v_Akku; }
            set { v_Akku = value; }
        }

        public GsmStates GsmState
        {
            get { return gsmState; }
            set { gsmState = value; }
        }

        public int SignalStrength
        {
            get { return signalStrength; }
            set { signalStrength = value; }
        }

        public string Sim1_ProviderName
        {
            get { return sim1_ProviderName; }
            set { sim1_ProviderName = value; }
        }

        public string Sim2_ProviderName
        {
            get { return sim2_ProviderName; }
            set { sim2_ProviderName = value; }
        }

        public decimal IqRF_Internal_Version
        {
            get { return iqRF_Internal_Version; }
            set { iqRF_Internal_Version = value; }
        }

        public decimal IqRF1_Remote_Version
        {
            get { return iqRF1_Remote_Version; }
            set { iqRF1_Remote_Version = value; }
        }

        public decimal IqRF1_Remote_Battery
        {
            get { return iqRF1_Remote_Battery; }
            set { iqRF1_Remote_Battery = value; }
        }

        public DateTime IqRF1_Remote_TimeStamp
        {
            get { return iqRF1_Remote_TimeStamp; }
            set { iqRF1_Remote_TimeStamp = value; }
        }

        public decimal IqRF2_Remote_Version
        {
            get { return iqRF2_Remote_Version; }
            set { iqRF2_Remote_Version = value; }
        }

        public decimal IqRF2_Remote_Battery
        {
            get { return iqRF2_Remote_Battery; }
            set { iqRF2_Remote_Battery = value; }
        }

        public DateTime IqRF2_Remote_TimeStamp
        {
            get { return iqRF2_Remote_TimeStamp; }
            set { iqRF2_Remote_TimeStamp = value; }
        }
    }
}
