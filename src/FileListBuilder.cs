/*
 * Keeps an ordered list of file descriptors and parses them from a packed byte table whose first
 * byte is the file count.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Remoter
{
    public class FileListBuilder
    {
        private List<FileListDescriptor> fileListItems = new List<FileListDescriptor>();

        public void Add(string filename, int start, int size, int allocated)
        {
            // Each descriptor gets the current list count as its index, so indices run 0, 1, 2 in
            // insertion order.
            fileListItems.Add(new FileListDescriptor(fileListItems.Count, filename, start, size, allocated));
        }

        /// <summary>
        /// Incoming entries are renumbered so their indices continue this list's sequence.
        /// </summary>
        public void AddRange(FileListBuilder fileListBuilder)
        {
            foreach (FileListDescriptor fd in fileListBuilder.FileListItems)
            {
                Add(fd.Filename, fd.Start, fd.Size, fd.Allocated);
            }
        }

        public static FileListBuilder FromArray(byte[] array)
        {
            FileListBuilder flb = null;
            if (array.Length > 0)
            {
                int numOfFiles = array[0];

                flb = new FileListBuilder();
                int i = 1;
                for (int k = 0; k < numOfFiles; k++)
                {
                    int start = i;

                    // Each entry is a NUL-terminated ASCII name followed by start, size and
                    // allocated as 4-byte little-endian ints. The bound keeps i + 12 inside the
                    // array. For example, name "ab" at offset 1 puts the NUL at 3 and the fields
                    // at 4 to 15, and the next entry starts at 16.
                    for (;i < array.Length - 12; i++)
                    {
                        if (array[i] == 0x00)
                        {
                            string filename = Encoding.ASCII.GetString(array, start, i - start);

                            int s = (array[i + 4] << 24 | array[i + 3] << 16 | array[i + 2] << 8 | array[i + 1]);
                            int z = (array[i + 8] << 24 | array[i + 7] << 16 | array[i + 6] << 8 | array[i + 5]);
                            int a = (array[i + 12] << 24 | array[i + 11] << 16 | array[i + 10] << 8 | array[i + 9]);
                            flb.Add(filename, s, z, a);
                            i += 12;
                            break;
                        }
                    }
                    // If no NUL was found before the bound, the entry is skipped without adding a
                    // descriptor.
                    i++;
                }
            }
            return flb;
        }

        public List<FileListDescriptor> FileListItems
        {
            get { return fileListItems; }
            set { fileListItems = value; }
        }        
    }
}
