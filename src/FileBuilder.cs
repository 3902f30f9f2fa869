/*
 * Accumulates raw file bytes in a growable list. FromArray starts a new builder with the given
 * bytes, and FileArray exposes the live list itself.
 */
using System.Collections.Generic;

namespace Remoter
{
    public class FileBuilder
    {        
        private List<byte> fileArray = new List<byte>();

        public void AddRange(IEnumerable<byte> array)
        {
            fileArray.AddRange(array);
        }

        public static FileBuilder FromArray(byte[] array)
        {
            FileBuilder fb = new FileBuilder();
            fb.AddRange(array);
            return fb;
        }

        public List<byte> FileArray
        {
            get { return fileArray; }
            set { fileArray = value; }
        }
    }
}
