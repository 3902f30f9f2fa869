namespace Remoter
{
    /// <summary>
    /// AES-128 (FIPS-197) on one 16-byte block, with the key schedule run on the fly in the key
    /// array itself: Encode leaves the last round key in it, CalcDecodeKey turns a cipher key into
    /// that last round key, and Decode runs the schedule backwards from it.
    /// </summary>
    public class Aes
    {
        private static readonly byte[] sbox = new byte[256];
        private static readonly byte[] invSbox = new byte[256];
        private static readonly byte[] rcon = { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, 0x1B, 0x36 };

        /// <summary>
        /// The S-box is the multiplicative inverse in GF(2^8) followed by the affine transform.
        /// </summary>
        static Aes()
        {
            for (int i = 0; i < 256; i++)
            {
                byte inverse = 0;
                for (int j = 1; j < 256 && i != 0; j++)
                {
                    if (Multiply((byte)i, (byte)j) == 1)
                    {
                        inverse = (byte)j;
                        break;
                    }
                }
                int s = inverse;
                for (int shift = 1; shift <= 4; shift++)
                {
                    s ^= (inverse << shift | inverse >> (8 - shift)) & 0xFF;
                }
                sbox[i] = (byte)(s ^ 0x63);
                invSbox[sbox[i]] = (byte)i;
            }
        }

        private static byte Multiply(byte a, byte b)
        {
            int product = 0;
            int x = a;
            for (int bit = 0; bit < 8; bit++)
            {
                if ((b >> bit & 1) != 0)
                {
                    product ^= x;
                }
                x = (x & 0x80) != 0 ? (x << 1 ^ 0x11B) : x << 1;
            }
            return (byte)product;
        }

        private static void AddRoundKey(byte[] block, byte[] key)
        {
            for (int i = 0; i < 16; i++)
            {
                block[i] ^= key[i];
            }
        }

        /// <summary>
        /// The key word step shared by both directions: the first word takes the S-box of the
        /// rotated last word and the round constant.
        /// </summary>
        private static void FirstWord(byte[] key, int round)
        {
            key[0] ^= (byte)(sbox[key[13]] ^ rcon[round]);
            key[1] ^= sbox[key[14]];
            key[2] ^= sbox[key[15]];
            key[3] ^= sbox[key[12]];
        }

        private static void NextRoundKey(byte[] key, int round)
        {
            FirstWord(key, round);
            for (int i = 4; i < 16; i++)
            {
                key[i] ^= key[i - 4];
            }
        }

        private static void PreviousRoundKey(byte[] key, int round)
        {
            for (int i = 15; i >= 4; i--)
            {
                key[i] ^= key[i - 4];
            }
            FirstWord(key, round);
        }

        /// <summary>
        /// Byte r + 4c is row r of column c; row r moves r columns to the left (to the right when
        /// inverse).
        /// </summary>
        private static void ShiftRows(byte[] block, bool isInverse)
        {
            byte[] old = (byte[])block.Clone();
            for (int r = 1; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    int from = isInverse ? (c + 4 - r) % 4 : (c + r) % 4;
                    block[r + 4 * c] = old[r + 4 * from];
                }
            }
        }

        private static void MixColumns(byte[] block, bool isInverse)
        {
            byte[] m = isInverse ? new byte[] { 14, 11, 13, 9 } : new byte[] { 2, 3, 1, 1 };
            for (int c = 0; c < 4; c++)
            {
                byte[] column = { block[4 * c], block[4 * c + 1], block[4 * c + 2], block[4 * c + 3] };
                for (int r = 0; r < 4; r++)
                {
                    block[4 * c + r] = (byte)(Multiply(m[0], column[r]) ^ Multiply(m[1], column[(r + 1) % 4]) ^
                        Multiply(m[2], column[(r + 2) % 4]) ^ Multiply(m[3], column[(r + 3) % 4]));
                }
            }
        }

        private static void SubBytes(byte[] block, byte[] table)
        {
            for (int i = 0; i < 16; i++)
            {
                block[i] = table[block[i]];
            }
        }

        public void Encode(byte[] block, byte[] key)
        {
            AddRoundKey(block, key);
            for (int round = 0; round < 10; round++)
            {
                SubBytes(block, sbox);
                ShiftRows(block, false);
                if (round < 9)
                {
                    MixColumns(block, false);
                }
                NextRoundKey(key, round);
                AddRoundKey(block, key);
            }
        }

        public void CalcDecodeKey(byte[] key)
        {
            for (int round = 0; round < 10; round++)
            {
                NextRoundKey(key, round);
            }
        }

        public void Decode(byte[] block, byte[] key)
        {
            AddRoundKey(block, key);
            for (int round = 9; round >= 0; round--)
            {
                ShiftRows(block, true);
                SubBytes(block, invSbox);
                PreviousRoundKey(key, round);
                AddRoundKey(block, key);
                if (round > 0)
                {
                    MixColumns(block, true);
                }
            }
        }
    }
}
