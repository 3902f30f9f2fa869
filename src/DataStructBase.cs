/*
 * Base for structures that turn themselves into a byte array.
 */
namespace Remoter
{
    public abstract class DataStructBase
    {
        public abstract byte[] ToArray();
    }
}
