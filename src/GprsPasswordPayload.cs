/*
 * Packs an ID and a password into a fixed 36-byte block for the CHECK_GPRS_PW data type, and
 * parses such a block back. ToArray writes the ASCII ID and zero-fills to byte 16, then writes the
 * ASCII password and zero-fills to 36. FromArray reads each field up to its first zero byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Remoter
{
    public class GprsPasswordPayload : Payload
    {
        public const int Length = 16 + 20;

        public string Id { get; set; }
        public string Password { get; set; }

        public GprsPasswordPayload(string id, string password)
        {
            this.Id = id;
            this.Password = password;
        }

        public override byte[] ToArray()
        {
            List<byte> list = new List<byte>();
            list.AddRange(ASCIIEncoding.ASCII.GetBytes(Id));
            while (list.Count < 16)
            {
                list.Add(0x00);
            }
            list.AddRange(ASCIIEncoding.ASCII.GetBytes(Password));
            // Example: ID "AB" and password "xyz" give two ID bytes, fourteen zeros, the three
            // password bytes at 16 to 18, then seventeen zeros up to 36.
            while (list.Count < GprsPasswordPayload.Length)
            {
                list.Add(0x00);
            }
            return list.ToArray();
        }

        public static GprsPasswordPayload FromArray(byte[] array)
        {
            // A field filled to its last byte has no zero byte behind it.
            int firstIndex = Array.IndexOf(array, (byte)0, 0, 16);
            // With no zero byte after position 16, the password runs to the end of the array,
            // whatever its length.
            int secondIndex = Array.IndexOf(array, (byte)0, 16);
            return new GprsPasswordPayload(ASCIIEncoding.ASCII.GetString(array, 0, firstIndex < 0 ? 16 : firstIndex),
                                           ASCIIEncoding.ASCII.GetString(array, 16, (secondIndex < 0 ? array.Length : secondIndex) - 16));
        }

        public override DataHeader.RemoterDataType Type
        {
            get { return DataHeader.RemoterDataType.REMOTER_DATA_TYPE_CHECK_GPRS_PW; }
        }
    }
}
