/*
 * Computes LIN frame checksums, LIN identifier parity bits, a complemented byte-sum checksum and a
 * 32-bit seed-to-key transform. The methods share no state; each works only on its arguments.
 */
using System;

namespace neoCSNet2003.CRC
{
    public class CRC
    {
        private const int MAX_DATA = 8;

        public static byte BIT(byte A, int B) { return ((byte)((A >> B) & 0x01)); }

        /// <summary>
        /// Always reads the first MAX_DATA (8) bytes, so a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static byte LinCalcChecksum(byte[] data)
        {
            UInt16 sum = 0;

            for (byte i = 0; i < MAX_DATA; i++)
            {
                sum += data[i];

                // End-around carry keeps the sum within one byte: 0xF0 + 0x20 = 0x110 becomes
                // 0x11.
                if ((sum & 0xff00) != 0)
                    sum = (byte)((sum & 0x00ff) + 1);

            }
            sum ^= 0xFF;

            return ((byte)sum);
        }

        /// <summary>
        /// Same as the overload above but sums the first len bytes; len 0 returns 0xFF.
        /// </summary>
        public static byte LinCalcChecksum(byte[] data, int len)
        {
            UInt16 sum = 0;

            for (byte i = 0; i < len; i++)
            {
                sum += data[i];

                if ((sum & 0xff00) != 0)
                    sum = (byte)((sum & 0x00ff) + 1);
            }
            sum ^= 0xFF;

            return ((byte)sum);
        }

        /// <summary>
        /// Seeds the carry-wrapped sum with val before the 8 data bytes, so val counts as an extra
        /// leading byte.
        /// </summary>
        public static byte EnhancedLinCalcChecksum(byte[] data, byte val)
        {
            uint sum = 0;

            sum += val;

            if ((sum & 0xff00) != 0)
                sum = (sum & 0x00ff) + 1;

            for (byte i = 0; i < MAX_DATA; i++)
            {
                sum = sum + data[i];

                if ((sum & 0xff00) != 0)
                    sum = (sum & 0x00ff) + 1;
            }
            sum = sum ^ 0xFF;

            return ((byte)sum);

        }

        /// <summary>
        /// Keeps the id's low byte and ORs P0 (XOR of bits 0, 1, 2, 4) into bit 6 and P1 (inverted
        /// XOR of bits 1, 3, 4, 5) into bit 7.
        /// </summary>
        public static byte LinCalcParity(uint id)
        {
            byte temp = (byte)id;

            byte temp1 = (byte)(CRC.BIT(temp, 0) ^ CRC.BIT(temp, 1) ^
                CRC.BIT(temp, 2) ^ CRC.BIT(temp, 4));
            temp1 <<= 6; //to place P0 at bit 6

            // After the shift by 7 and the byte cast, only bit 0 of the inverted XOR survives.
            byte temp2 = (byte)(~CRC.BIT(temp, 1) ^ CRC.BIT(temp, 3) ^
                CRC.BIT(temp, 4) ^ CRC.BIT(temp, 5));
            temp2 <<= 7; //to place P1 at bit 7

            temp = (byte)(temp | temp1 | temp2);

            return temp;
        }

        byte S19CheckSum(byte[] data, int len)
        {
            int cl = 0; //checksum total
            int i = 0;
            for (; i < len; i++)
                cl = cl + data[i];

            // Equals the ones' complement of the total's low byte, e.g. a total of 0x1F3 gives
            // 0x0C.
            return (byte)(255 - (cl & 0xff));
        }

        /// <summary>
        /// Reads the first four seed bytes as a big-endian word, runs 35 shift-and-XOR rounds and
        /// writes the result big-endian into key, which must already hold four bytes.
        /// </summary>
        public static void uds_calc_key(byte[] seed, ref byte[] key)
        {
            byte i;
            uint poly = 0x7FADEBFC;
            byte[] k = new byte[4];
            UInt32 sn = (UInt32)(seed[0] << 24) + (UInt32)(seed[1] << 16) + (UInt32)(seed[2] << 8) + (UInt32)seed[3];

            for (i = 0; i < 35; i++)
            {
                if ((sn & 0x80000000) != 0)
                {
                    sn = sn << 1;
                    sn = sn ^ poly;
                }
                else
                {
                    sn = sn << 1;
                }
            }

            key[0] = (byte)(sn >> 24);
            key[1] = (byte)(sn >> 16);
            key[2] = (byte)(sn >> 8);
            key[3] = (byte)sn;
        }
    }
}
