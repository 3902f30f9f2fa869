/*
 * A plain record for one file entry, holding its index, name, start, size and allocated amount;
 * the three string properties render the numbers for display.
 */
using System;

namespace Remoter
{
    public class FileListDescriptor
    {
        private int index;
        private string filename;
        private int start;
        private int size;
        private int allocated;

        /// <summary>
        /// Stores the values as given; nothing checks that size fits within allocated or that any
        /// value is non-negative.
        /// </summary>
        public FileListDescriptor(int index, string filename, int start, int size, int allocated)
        {
            this.index = index;
            this.filename = filename;
            this.start = start;
            this.size = size;
            this.allocated = allocated;
        }

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }

        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                filename = value;
            }
        }

        public int Start
        {
            get
            {
                return start;
            }
            set
            {
                start = value;
            }
        }

        public int Size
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

        public int Allocated
        {
            get
            {
                return allocated;
            }
            set
            {
                allocated = value;
            }
        }

        /// <summary>
        /// Each formatted property writes the value as 0x followed by eight zero-padded uppercase
        /// hex digits, e.g. a start of 4096 gives "0x00001000". A negative value shows its 32-bit
        /// two's complement, so -1 gives "0xFFFFFFFF".
        /// </summary>
        public string StartString
        {
            get
            {
                return string.Format("0x{0:X8}", start);
            }
        }

        public string SizeString
        {
            get
            {
                return string.Format("0x{0:X8}", size);
            }
        }

        public string AllocatedString
        {
            get
            {
                return string.Format("0x{0:X8}", allocated);
            }
        }
    }
}
