/*
 * Wraps an entry count as a one-byte ConfigArray named EventMatrixDesc. The count is cast to byte,
 * so only its low 8 bits are kept.
 */
namespace Remoter
{
    public class EventMatrixHeader
    {
        private int numberOfEntries;

        public EventMatrixHeader(int numberOfEntries)
        {
            this.numberOfEntries = numberOfEntries;
        }

        public ConfigArray ToConfigArray()
        {
            return new ConfigArray("EventMatrixDesc", new byte[] {(byte)numberOfEntries});
        }
	
	    public int NumberOfEntries
        {
            get { return numberOfEntries; }
            set { numberOfEntries = value; }
        }
    }
}
