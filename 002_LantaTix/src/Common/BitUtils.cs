/*
 * Static byte helpers for binary payloads: fixed-width integers read and written at an offset,
 * nibble and bit extraction, hex text conversion, additive checksums and a CRC-16. Every integer
 * method except PutUInt32Big uses little-endian order whatever the host order, swapping bytes when
 * BitConverter reports a big-endian machine. None checks bounds itself; an offset too close to the
 * array end fails with IndexOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LantaTix.Common
{
    public static class BitUtils
    {
        #region Methods - GetInt16

        /// <summary>
        /// array[offset] is the low byte and array[offset + 1] the high byte; ToInt16 makes the
        /// result signed, so 34 12 gives 0x1234 = 4660 and FF FF gives -1.
        /// </summary>
        public static int GetInt16(byte[] array, int offset)
        {
            byte[] buf = new byte[2];

            if (BitConverter.IsLittleEndian)
            {
                buf[0] = array[offset + 0];
                buf[1] = array[offset + 1];
            }
            else
            {
                buf[1] = array[offset + 0];
                buf[0] = array[offset + 1];
            }

            return BitConverter.ToInt16(buf, 0);
        }

        #endregion

        #region Methods - PutInt16

        /// <summary>
        /// The cast keeps only the low 16 bits, so 0x12345 writes 45 23.
        /// </summary>
        public static void PutInt16(int value, byte[] array, int offset)
        {
            byte[] buf = BitConverter.GetBytes((short)value);

            if (BitConverter.IsLittleEndian)
            {
                array[offset + 0] = buf[0];
                array[offset + 1] = buf[1];
            }
            else
            {
                array[offset + 0] = buf[1];
                array[offset + 1] = buf[0];
            }
        }

        #endregion

        #region Methods - PutInt32

        /// <summary>
        /// Least significant byte first: 0x01020304 becomes 04 03 02 01.
        /// </summary>
        public static void PutInt32(int value, byte[] array, int offset)
        {
            byte[] buf = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                for (int i = 0; i < 4; ++i)
                    array[offset + i] = buf[i];
            }
            else
            {
                for (int i = 0; i < 4; ++i)
                    array[offset + i] = buf[3 - i];
            }
        }

        #endregion

        #region Methods - PutUInt32

        public static void PutUInt32(uint value, byte[] array, int offset)
        {
            byte[] buf = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                for (int i = 0; i < 4; ++i)
                    array[offset + i] = buf[i];
            }
            else
            {
                for (int i = 0; i < 4; ++i)
                    array[offset + i] = buf[3 - i];
            }
        }

        /// <summary>
        /// Most significant byte first on either host order, so 0x01020304 becomes 01 02 03 04.
        /// </summary>
        public static void PutUInt32Big(uint value, byte[] array, int offset)
        {
            byte[] buf = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                for (int i = 0; i < 4; i++)
                    array[offset + i] = buf[3 - i];
            }
            else
            {
                for (int i = 0; i < 4; i++)
                    array[offset + i] = buf[i];
            }
        }

        #endregion

        #region Methods - PutInt64

        public static void PutInt64(long value, byte[] array, int offset)
        {
            byte[] buf = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                for (int i = 0; i < 8; ++i)
                    array[offset + i] = buf[i];
            }
            else
            {
                for (int i = 0; i < 8; ++i)
                    array[offset + i] = buf[7 - i];
            }
        }

        #endregion

		#region Methods - Clamp
        
		/// <summary>
		/// Max is tested before min, so when min exceeds max a value above max returns max:
		/// Clamp(5, 10, 0) gives 0.
		/// </summary>
		public static int Clamp(this int value, int min, int max)
		{
			if (value > max) return max;
			else if (value < min) return min;
			else return value;
		}

		#endregion

		#region Methods - MostSignificantNibble

		/// <summary>
		/// Upper four bits as 0 to 15: 0xAB gives 10.
		/// </summary>
		public static int MostSignificantNibble(this byte value)
        {
            return (value & 0xF0) >> 4;
        }

        #endregion

        #region Methods - LeastSignificantNibble

        public static int LeastSignificantNibble(this byte value)
        {
            return value & 0x0F;
        }

        #endregion

        #region Methods - Bit

        /// <summary>
        /// Returns 0 or 1, counting from the least significant bit: 0x05 with index 2 gives 1, and
        /// indexes 8 through 31 give 0.
        /// </summary>
        public static int Bit(this byte value, int index)
        {
            return (value & (1 << index)) >> index;
        }

        #endregion

        #region Methods - EncodeHexString

        /// <summary>
        /// Two uppercase hex digits per byte joined by separator: 0A and FF give "0A FF".
        /// </summary>
        public static string EncodeHexString(this IEnumerable<byte> bytes, string separator = " ")
        {
            if (bytes == null) throw new ArgumentNullException("bytes");

            return string.Join(separator, bytes.Select(x => x.ToString("X2")));
        }

        #endregion

        #region Methods - DecodeHexString

        /// <summary>
        /// Removes every separator, then parses two characters per byte, so "0A:FF" gives 0A FF; a
        /// trailing odd character is dropped by the halved length, and non-hex pairs throw
        /// FormatException. The default separator differs from EncodeHexString's, so a round trip
        /// needs it passed explicitly.
        /// </summary>
        public static byte[] DecodeHexString(string hex, string separator = ":")
        {
            if (hex == null) throw new ArgumentNullException("hex");

            hex = hex.Replace(separator, "");
            var res = new byte[hex.Length/2];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = Convert.ToByte(hex.Substring(i*2, 2), 16);
            }
            return res;
        }

        #endregion

        #region Methods - Checksum8

        /// <summary>
        /// Sum of all bytes modulo 256: FF and 02 give 01, and an empty array gives 0.
        /// </summary>
        public static byte Checksum8(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");

            int csum = 0;

            for (int i = 0; i < data.Length; i++)
            {
                csum = (csum + data[i]) & 0xFF;
            }

            return ((byte)csum);
        }

        #endregion

        #region Methods - Checksum32

        /// <summary>
        /// Sum of all bytes kept within 32 bits; an empty array gives 0.
        /// </summary>
        public static uint Checksum32(byte[] data)
        {
            if (data == null) throw new ArgumentNullException("data");

            long sum = 0;

            for (int i = 0; i < data.Length; i++)
            {
                sum = (sum + data[i]) & 0xFFFFFFFF;
            }

            return ((uint)sum);
        }

        #endregion

        #region Methods - CRC16

        /// <summary>
        /// Bitwise CRC-16 over the first size bytes, or the whole array when size is 0: the
        /// register starts at 0xFFFF, each byte enters least significant bit first, and 0x8408 is
        /// XORed in whenever the register's low bit differs from the data bit.
        /// </summary>
        public static ushort CRC16(byte[] data, int size = 0)
        {
            var ret = 0xffff;
            int tmp;

            // The complement of the start value becomes 0 after the ushort cast.
            if (data.Length == 0)
                return ((ushort)(~ret));

            // size must not exceed data.Length, since data[i] is read for every i below it.
            if (size == 0) size = data.Length;

            for (int i = 0; i < size; ++i) {
                tmp = 0xff & data[i];

                for (int j = 0; j < 8; ++j) {
                    if (((ret & 1) ^ (tmp & 1)) != 0)
                        ret = (ret >> 1) ^ 0x8408;
                    else
                        ret >>= 1;

                    tmp >>= 1;
                }
            }

            tmp = ret = ~ret;

            // Swaps the two bytes of the complemented register: a complemented value of 0x1234 is
            // returned as 0x3412.
            ret = ret << 8 | ((tmp >> 8) & 0xff);

            return ((ushort)ret);
        }

        #endregion
    }
}
