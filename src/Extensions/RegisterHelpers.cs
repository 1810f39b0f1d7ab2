/*
 * Extension methods that read and write bit fields in uint, ushort and byte values, and pack or
 * unpack a uint as four bytes of a byte array. Each width has the same four operations: field set
 * and get, and single-bit set and get. Each operation checks its arguments against the type's
 * width before computing. Setters return a new value and leave the argument unchanged, so callers
 * must store the result.
 */
using System;

namespace DorsaTo.Extensions
{
    public static class RegisterHelpers
    {
        /// <summary>
        /// Set the bits of a value
        /// </summary>
        /// <param name="bit">Bit zero indexed</param>
        public static uint SetBits(this uint b, int bit, int length, uint value)
        {
            // Rejects a field that would run past bit 31, such as bit 30 with length 3.
            if (bit < 0 || bit > 31 || bit + length > 32)
                throw new ArgumentOutOfRangeException(nameof(bit));
            // The largest value that fits in length bits is 7 when length is 3. A value of 8
            // throws here instead of spilling into the neighbouring bits.
            if (value > (uint.MaxValue >> (32 - length)))
                throw new ArgumentOutOfRangeException(nameof(value));
            // The field mask is length ones shifted to bit; e.g. bit 4, length 3 clears 0x70
            // before OR-ing value.
            return (value << bit) | (b & ~((uint.MaxValue >> (32 - length)) << (bit)));
        }

        /// <summary>
        /// Get the bits of a value
        /// </summary>
        /// <param name="bit">Bit zero indexed</param>
        public static uint GetBits(this uint b, int bit, int length)
        {
            if (bit < 0 || bit > 31 || bit + length > 32)
                throw new ArgumentOutOfRangeException(nameof(bit));
            // Shifts the field down to bit 0 and masks it to length bits. For example, 0xAF with
            // bit 4 and length 3 gives 0xA & 7 = 2.
            return (b >> bit) & (uint.MaxValue >> (32 - length));
        }

        public static bool GetBit(this uint b, int bit)
        {
            if (bit < 0 || bit > 31)
                throw new ArgumentOutOfRangeException(nameof(bit));
            // The mask is built as a uint, so bit 31 is not sign-extended when the sides are compared.
            return (b & (1u << bit)) == 1u << bit;
        }

        public static uint SetBit(this uint b, int bit, bool value)
        {
            if (bit < 0 || bit > 31)
                throw new ArgumentOutOfRangeException(nameof(bit));
            // Clearing ANDs with the inverted single-bit mask and setting ORs it in, so setting a
            // bit that is already set returns b unchanged.
            if (!value)
                return (b & ~(uint)(1 << bit));
            return (b | (uint)(1 << bit));
        }

        /// <summary>
        /// The shifts here happen in int arithmetic. The high bits that ~ sets in the mask are
        /// zeroed by the AND with b, and the result is then cast back to ushort.
        /// </summary>
        public static ushort SetBits(this ushort b, int bit, int length, ushort value)
        {
            if (bit < 0 || bit > 15 || bit + length > 16)
                throw new ArgumentOutOfRangeException(nameof(bit));
            if (value > (ushort)(ushort.MaxValue >> (16 - length)))
                throw new ArgumentOutOfRangeException(nameof(value));

            return (ushort)((value << bit) | (b & ~((ushort.MaxValue >> (16 - length)) << (bit))));
        }

        public static ushort GetBits(this ushort b, int bit, int length)
        {
            if (bit < 0 || bit > 15 || bit + length > 16)
                throw new ArgumentOutOfRangeException(nameof(bit));

            return (ushort)(b >> bit & (ushort.MaxValue >> (16 - length)));
        }

        public static bool GetBit(this ushort b, int bit)
        {
            if (bit < 0 || bit > 15)
                throw new ArgumentOutOfRangeException(nameof(bit));
            return (b & (1 << bit)) == 1 << bit;
        }

        public static ushort SetBit(this ushort b, int bit, bool value)
        {
            if (bit < 0 || bit > 15)
                throw new ArgumentOutOfRangeException(nameof(bit));
            if (!value)
                return (ushort)(b & ~(ushort)(1 << bit));
            return (ushort)(b | (ushort)(1 << bit));
        }

        public static byte SetBits(this byte b, int bit, int length, byte value)
        {
            if (bit < 0 || bit > 7 || bit + length > 8)
                throw new ArgumentOutOfRangeException(nameof(bit));
            if (value > (byte)(byte.MaxValue >> (8 - length)))
                throw new ArgumentOutOfRangeException(nameof(value));

            return (byte)((value << bit) | (b & ~(byte.MaxValue >> (8 - length) << (bit))));
        }

        public static byte GetBits(this byte b, int bit, int length)
        {
            if (bit < 0 || bit > 7 || bit + length > 8)
                throw new ArgumentOutOfRangeException(nameof(bit));

            return (byte)(b >> bit & (byte.MaxValue >> (8 - length)));
        }

        public static bool GetBit(this byte b, int bit)
        {
            if (bit < 0 || bit > 7)
                throw new ArgumentOutOfRangeException(nameof(bit));
            return (b & (1 << bit)) == 1 << bit;
        }

        public static byte SetBit(this byte b, int bit, bool value)
        {
            if (bit < 0 || bit > 7)
                throw new ArgumentOutOfRangeException(nameof(bit));
            if (!value)
                return (byte)(b & ~(byte)(1 << bit));
            return (byte)(b | (byte)(1 << bit));
        }

        /// <summary>
        /// Writes four bytes starting at startIndex. Little-endian order turns 0x12345678 into 78
        /// 56 34 12, and big-endian order into 12 34 56 78. There is no bounds check, so an index
        /// past the end throws IndexOutOfRangeException after the earlier bytes are already
        /// written.
        /// </summary>
        public static void InsertIntIntoByteArray(this byte[] b, uint value, int startIndex, bool littleEndian = true)
        {
            byte bitPosition;
            for (int i = 0; i < 4; i++)
            {
                bitPosition = littleEndian ? (byte)(i * 8) : (byte)((3 - i) * 8);
                b[startIndex + i] = (byte)((value >> bitPosition) & byte.MaxValue);
            }
        }

        /// <summary>
        /// Reverses InsertIntIntoByteArray when given the same endianness flag. Each byte is
        /// shifted to its position and ORed into data, so reading 78 56 34 12 little-endian returns
        /// 0x12345678.
        /// </summary>
        public static uint GetIntFromByteArray(this byte[] b, int startIndex, bool littleEndian = true)
        {
            byte bitPosition;
            uint data = 0;
            for (int i = 0; i < 4; i++)
            {
                bitPosition = littleEndian ? (byte)(i * 8) : (byte)((3 - i) * 8);
                data = (uint)(b[startIndex + i] << bitPosition) | data;
            }
            return data;
        }
    }
}
