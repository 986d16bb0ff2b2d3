/*
 * Computes a 128-bit digest of a UTF-8 string and returns it as 32 lowercase hex characters.
 * ComputeHash encodes the input with GetByteArray, runs ComputeHashInt, and formats the 16 result
 * bytes through GetStringFromByteArray. ComputeHashInt pads the message to a multiple of 64 bytes.
 * It then passes each 64-byte block through 64 mixing steps that draw on the T and s tables and
 * LeftRotate, and adds the results into four 32-bit chaining words.
 */
using System;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManager.Common
{
    public class MDCustom
    {
        /// <summary>
        /// One additive constant per mixing step, indexed by the step number 0 to 63.
        /// </summary>
        private static readonly uint[] T = new uint[]{
            0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee,
            0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
            0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be,
            0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
            0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa,
            0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
            0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed,
            0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
            0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c,
            0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
            0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05,
            0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
            0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039,
            0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
            0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1,
            0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
        };

        /// <summary>
        /// Left-rotation amount for each of the 64 steps; each group of sixteen steps repeats its
        /// own four amounts.
        /// </summary>
        private static readonly int[] s = new int[]{
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

        public static byte[] GetByteArray(string strIn)
        {
            return Encoding.UTF8.GetBytes(strIn);
        }

        public static string GetStringFromByteArray(byte[] inArray)
        {
            StringBuilder sOutput = new StringBuilder(inArray.Length);

            for (int i = 0; i < inArray.Length; i++)
            {
                // Each byte becomes two lowercase hex digits, so 16 bytes give 32 characters.
                sOutput.Append(inArray[i].ToString("x2"));
            }

            return sOutput.ToString();
        }

        public static string ComputeHash(string input)
        {
            return GetStringFromByteArray(ComputeHashInt(GetByteArray(input)));
        }

        public static byte[] ComputeHashInt(byte[] message)
        {
            int initialLength = message.Length;
            // The 8L operand forces 64-bit multiplication, so a message of 256 MiB or more does
            // not overflow an int bit count.
            long initialBitLength = initialLength * 8L;

            // Pad the message
            int paddingLength = (56 - (initialLength + 1) % 64 + 64) % 64;
            // The total is the message, one marker byte, zero bytes up to 56 mod 64, and 8 length
            // bytes, which is always a multiple of 64: 0 bytes give 64, 55 give 64, and 56 give
            // 128, because after 56 bytes the marker leaves no room for the length in the same
            // block.
            byte[] paddedMessage = new byte[initialLength + 1 + paddingLength + 8];
            // Bytes not written here or below stay zero and form the padding.
            Array.Copy(message, paddedMessage, initialLength);
            paddedMessage[initialLength] = 0x80; // Append '1' bit

            // Append length of message (before pre-processing), in bits, as 64-bit little-endian integer
            for (int i = 0; i < 8; i++)
            {
                // Byte i holds bits 8i to 8i+7, low byte first: a 3-byte message (24 bits) writes
                // 0x18 followed by seven zeros.
                paddedMessage[paddedMessage.Length - 8 + i] = (byte)((initialBitLength >> (i * 8)) & 0xFF);
            }

            // Initialize hash values
            uint a0 = 0x67452301;
            uint b0 = 0xefcdab89;
            uint c0 = 0x98badcfe;
            uint d0 = 0x10325476;

            // Process message in 512-bit chunks
            for (int chunk = 0; chunk < paddedMessage.Length / 64; chunk++)
            {
                // A fresh word array for each block, filled from that block's 64 bytes.
                uint[] M = new uint[16];

                // Break chunk into sixteen 32-bit words M[j], 0 ≤ j ≤ 15
                for (int i = 0; i < 16; i++)
                {
                    // BitConverter reads each 4-byte group in the machine's byte order, the same
                    // order GetBytes uses when the result is written out.
                    M[i] = BitConverter.ToUInt32(paddedMessage, chunk * 64 + i * 4);
                }

                // Initialize hash value for this chunk
                uint A = a0;
                uint B = b0;
                uint C = c0;
                uint D = d0;

                // Main loop
                for (int i = 0; i < 64; i++)
                {
                    uint F, g;
                    // Steps 0 to 15 take message words in order. Later groups pick g as (5i+1),
                    // (3i+5) or 7i mod 16, so step 17 uses word 86 % 16 = 6.
                    if (i < 16)
                    {
                        // Takes bits of C where B is set and bits of D where it is clear.
                        F = (B & C) | (~B & D);
                        g = (uint)i;
                    }
                    else if (i < 32)
                    {
                        // Takes bits of B where D is set and bits of C where it is clear.
                        F = (D & B) | (~D & C);
                        g = (uint)(5 * i + 1) % 16;
                    }
                    else if (i < 48)
                    {
                        // Bitwise parity of the three words.
                        F = B ^ C ^ D;
                        g = (uint)(3 * i + 5) % 16;
                    }
                    else
                    {
                        F = C ^ (B | ~D);
                        g = (uint)(7 * i) % 16;
                    }

                    // The words shift roles: A takes the old D, D the old C, C the old B, and only
                    // B receives a newly mixed value.
                    uint temp = D;
                    D = C;
                    C = B;
                    B = B + LeftRotate(A + F + T[i] + M[g], s[i]);
                    A = temp;
                }

                // Add this chunk's hash to result so far
                a0 += A;
                // Adding each block's result to the chaining words makes every block depend on all
                // the blocks before it.
                b0 += B;
                c0 += C;
                d0 += D;
            }

            // Produce the final hash value
            byte[] hash = new byte[16];
            // The digest lays out a0, b0, c0, d0 in that order, each as 4 bytes in machine byte
            // order.
            Array.Copy(BitConverter.GetBytes(a0), 0, hash, 0, 4);
            Array.Copy(BitConverter.GetBytes(b0), 0, hash, 4, 4);
            Array.Copy(BitConverter.GetBytes(c0), 0, hash, 8, 4);
            Array.Copy(BitConverter.GetBytes(d0), 0, hash, 12, 4);
            return hash;

        }
        private static uint LeftRotate(uint x, int c)
        {
            // Every amount in s lies between 4 and 23, so neither shift reaches 32.
            return (x << c) | (x >> (32 - c));
        }
    }
}
