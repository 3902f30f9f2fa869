/*
 * Describes one alarm event: the event id, fixed-size code fields, flags, four relay actions, and
 * SMS and audio indexes. It converts to and from a fixed 36-byte little-endian record, which
 * EventMatrixBuilder packs into config arrays. SmsText, IsShowDefault and Aec are held only in
 * memory and are never part of that record. Equals compares the serialized fields and SmsText.
 */
using System;

namespace Remoter
{
    public class EventMatrix
    {
        /// <summary>
        /// Two relay settings are equal when their modes match. The duration is compared only when
        /// the mode is MonoStable, so an On relay with a stale duration still equals any other On
        /// relay.
        /// </summary>
        public class RelayInformation
        {
            private RelayModes relayMode;
            private int monoStable_Ms;            

            public override bool Equals(object obj)
            {
                bool ret = false;

                if (obj != null)
                {
                    if (GetType() == obj.GetType())
                    {
                        RelayInformation o = (RelayInformation)obj;
                        if (this.relayMode == o.relayMode)
                        {
                            ret = relayMode == RelayModes.MonoStable ? monoStable_Ms == o.monoStable_Ms : true;
                        }
                    }
                }

                return ret;
            }

            public override int GetHashCode()
            {
                // Uses only the mode, which equal instances always share, so the hash stays
                // consistent with Equals.
                return (int)relayMode;
            }

            public RelayModes RelayMode
            {
                get { return relayMode; }
                set { relayMode = value; }
            }
            
            public int MonoStable_Ms
            {
                get { return monoStable_Ms; }
                set { monoStable_Ms = value; }
            }
        }

        /// <summary>
        /// The implicit values 0 to 3 are what is stored, as a 16-bit little-endian number, in each
        /// relay slot.
        /// </summary>
        public enum RelayModes
        {
            BiStable,
            MonoStable,
            On,
            Off
        }

        private int eventId;
        private byte[] cid;
        private byte[] partitionCode;
        private byte[] zone;
        private uint flags;
        private RelayInformation[] relayInfo;
        private String smsText = string.Empty;
        private int smsIndex;
        private int audioIndex;


        /// <summary>
        /// The 36 bytes are laid out as: eventId 2 bytes, cid 4, partitionCode 2, zone 3 plus 1
        /// padding byte, flags 4, four relay slots of 4 bytes each, smsIndex 2, and audioIndex 2.
        /// </summary>
        public const int Length = 36;

        private bool isShowDefault = true;
        private AlarmEventControl aec;

        public EventMatrix(
            int eventId,
            byte[] cid,
            byte[] partitionCode,
            byte[] zone,
            uint flags,
            RelayInformation[] relayInfo,
            int smsIndex,
            int audioIndex) :
            this(eventId, cid, partitionCode, zone, flags, relayInfo, smsIndex, audioIndex, true)
         {
         }

         /// <summary>
         /// Rejects a cid that is not 4 bytes, a partitionCode that is not 2 bytes or a zone that
         /// is not 3 bytes, because ToArray copies these into fixed slots. The length of relayInfo
         /// is not checked.
         /// </summary>
         public EventMatrix(
            int eventId,
            byte[] cid,
            byte[] partitionCode,
            byte[] zone,
            uint flags,
            RelayInformation[] relayInfo,
            int smsIndex,
            int audioIndex,
             bool isShowDefault)
        {
            if (!(cid.Length == 4 && partitionCode.Length == 2) ||
                !(zone.Length == 3))
            {
                throw new ArgumentException();
            }
            this.eventId = eventId;
            this.cid = cid;
            this.partitionCode = partitionCode;
            this.zone = zone;
            this.flags = flags;
            this.relayInfo = relayInfo;
            this.smsIndex = smsIndex;
            this.audioIndex = audioIndex;
            this.isShowDefault = isShowDefault;
        }

        /// <summary>
        /// Returns null unless the input is exactly 36 bytes. Every field is read little-endian at
        /// the offsets given for Length.
        /// </summary>
        public static EventMatrix FromArray(byte[] array)
        {
            EventMatrix em = null;

            if (array.Length == EventMatrix.Length)
            {
                int i = 0;

                int eventId = (array[i + 1] << 8 | array[i]);
                i += 2;

                byte[] cid = new byte[] { array[i], array[i + 1], array[i + 2], array[i + 3] };
                i += 4;
                
                byte[] partitionCode = new byte[] { array[i], array[i + 1] };
                i += 2;

                byte[] zone = new byte[]{array[i], array[i + 1], array[i + 2]};
                // Advances by 4 even though zone is 3 bytes, skipping the padding byte that
                // ToArray leaves at zero.
                i += 4;

                uint flags = (uint)(array[i+3] << 24 | array[i+2] << 16 | array[i+1] << 8 | array[i]);
                i += 4;

                RelayInformation[] relayInfo = new RelayInformation[4];

                for (int r = 0; r < relayInfo.Length; r++, i += 4)
                {
                    relayInfo[r] = new RelayInformation();
                    relayInfo[r].RelayMode = (RelayModes)(array[i + 1] << 8 | array[i]);
                    if (relayInfo[r].RelayMode == RelayModes.MonoStable)
                    {
                        // Durations are stored in 10 ms units, so a stored 150 reads back as 1500
                        // ms. Other modes leave MonoStable_Ms at 0.
                        relayInfo[r].MonoStable_Ms = (array[i + 3] << 8 | array[i + 2]) * 10;
                    }
                }

                int smsIndex = (array[i + 1] << 8 | array[i]);
                i += 2;

                int audioIndex = (array[i + 1] << 8 | array[i]);
                i += 2;

                // Uses the eight-argument constructor, so IsShowDefault comes back true and
                // SmsText stays empty.
                em = new EventMatrix(
                    eventId,
                    cid,
                    partitionCode,
                    zone,
                    flags,
                    relayInfo,
                    smsIndex,
                    audioIndex
                    );
            }

            return em;
        }

        /// <summary>
        /// Writes the same layout that FromArray reads. eventId, smsIndex and audioIndex keep only
        /// their low 16 bits.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] array = new byte[Length];

            int i = 0;

            array[i] = (byte)(this.eventId & 0xff);
            array[i + 1] = (byte)((this.eventId >> 8) & 0xff);
            i += 2;

            Array.Copy(this.cid, 0, array, i, this.cid.Length);
            i += 4;

            Array.Copy(this.partitionCode, 0, array, i, this.partitionCode.Length);
            i += 2;

            Array.Copy(this.zone, 0, array, i, this.zone.Length);
            // Byte 11 is the padding after the 3-byte zone and stays zero.
            i += 4;

            array[i] = (byte)(this.flags & 0xff);
            array[i + 1] = (byte)((this.flags >> 8) & 0xff);
            array[i + 2] = (byte)((this.flags >> 16) & 0xff);
            array[i + 3] = (byte)((this.flags >> 24) & 0xff);
            i += 4;

            for (int r = 0; r < relayInfo.Length; r++, i += 4)
            {
                array[i] = (byte)((int)relayInfo[r].RelayMode & 0xff);
                array[i + 1] = (byte)(((int)relayInfo[r].RelayMode >> 8) & 0xff);

                int ms = 0;
                if (relayInfo[r].RelayMode == RelayModes.MonoStable)
                {
                    // Integer division drops anything below 10 ms, so 1505 ms is stored as 150 and
                    // reads back as 1500. Values above 655350 ms lose their high bits.
                    ms = relayInfo[r].MonoStable_Ms / 10;
                }
                // Modes other than MonoStable write a duration of 0.
                array[i + 2] = (byte)(ms);
                array[i + 3] = (byte)((ms >> 8) & 0xff);
            }

            array[i] = (byte)(this.smsIndex & 0xff);
            array[i + 1] = (byte)((this.smsIndex >> 8) & 0xff);
            i += 2;

            array[i] = (byte)(this.audioIndex & 0xff);
            array[i + 1] = (byte)((this.audioIndex >> 8) & 0xff);

            return array;
        }

        /// <summary>
        /// Requires the same runtime type and equal eventId, flags, smsIndex and audioIndex. It
        /// also needs a non-null SmsText here that equals the other's, pairwise-equal relays, and
        /// byte-for-byte equal cid, partitionCode and zone. IsShowDefault and Aec are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool ret = false;

            if (obj != null)
            {
                if (GetType() == obj.GetType())
                {                    
                    EventMatrix o = (EventMatrix)obj;

                    if (this.eventId == o.eventId && 
                        this.flags == o.flags &&
                        this.smsIndex == o.smsIndex &&
                        this.smsText != null && this.smsText.Equals(o.smsText) &&
                        this.audioIndex == o.audioIndex)
                    {
                        bool check = true;
                        for (int i = 0; i < this.relayInfo.Length; i++ )
                        {
                            if (!this.relayInfo[i].Equals(o.relayInfo[i]))
                            {
                                check = false;
                                break;
                            }
                        }

                        if (check && (this.cid != null && o.cid != null && this.cid.Length == o.cid.Length))
                        {
                            for (int i = 0; i < this.cid.Length; i++ )
                            {
                                if (!(this.cid[i] == o.cid[i]))
                                {
                                    check = false;
                                }
                                ret = check;
                            }

                            if (check && (o.partitionCode != null && this.partitionCode.Length == o.partitionCode.Length))
                            {
                                for (int i = 0; i < this.partitionCode.Length; i++ )
                                {
                                    if (!(this.partitionCode[i] == o.partitionCode[i]))
                                    {
                                        check = false;
                                    }
                                    ret = check;
                                }

                                if (check && (o.zone != null && this.zone.Length == o.zone.Length))
                                {
                                    for (int i = 0; i < this.zone.Length; i++ )
                                    {
                                        if (!(this.zone[i] == o.zone[i]))
                                        {
                                            check = false;
                                        }
                                        ret = check;
                                    }
                                }
                                else
                                {
                                    ret = false;
                                }
                            }
                            else
                            {
                                ret = false;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        public override int GetHashCode()
        {
            // Sums fields that Equals also compares, so equal matrices always get equal hash
            // codes.
            return eventId + (int)flags + smsIndex;
        }

        public int EventId
        {
            get { return eventId; }
            set { eventId = value; }
        }

        public byte[] Cid
        {
            get { return cid; }
            set { cid = value; }
        }

        public byte[] PartitionCode
        {
            get { return partitionCode; }
            set { partitionCode = value; }
        }

        public byte[] Zone
        {
            get { return zone; }
            set { zone = value; }
        }

        public uint Flags
        {
            get { return flags; }
            set { flags = value; }
        }

        public RelayInformation[] RelayInfo
        {
            get { return relayInfo; }
            set { relayInfo = value; }
        }

        /// <summary>
        /// Not part of the 36-byte record, yet Equals compares it.
        /// </summary>
        public String SmsText
        {
            get { return smsText; }
            set { smsText = value; }
        }

        public int AudioIndex
        {
            get { return audioIndex; }
            set { audioIndex = value; }
        }

        /// <summary>
        /// Kept only in memory: it is not serialized and Equals ignores it.
        /// </summary>
        public bool IsShowDefault
        {
            get { return isShowDefault; }
            set { isShowDefault = value; }
        }

        /// <summary>
        /// Kept only in memory: it is not serialized and Equals ignores it.
        /// </summary>
        public AlarmEventControl Aec
        {
            get { return aec; }
            set { aec = value; }
        }
    }
}
