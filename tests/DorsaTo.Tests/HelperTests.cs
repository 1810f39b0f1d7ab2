/*
 * Checks LogicCoreModel's static text helpers and the bit-field and byte-array extension methods
 * for uint, ushort and byte, with no board attached. Each assertion pairs a sample input with the
 * value it should give, and the last test lists arguments that must throw
 * ArgumentOutOfRangeException. In the bit-field calls the arguments read as start bit, width and
 * value, as the worked results show.
 */
using DorsaTo.Extensions;
using DorsaTo.Model;
using System;
using Xunit;

namespace DorsaTo.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ValueTextHelpersConvertNamesAndValues()
        {
            Assert.Equal(12, LogicCoreModel.GetIndexFromName("Reg1_2"));
            // Reg alone has no digits and is expected to give -1.
            Assert.Equal(-1, LogicCoreModel.GetIndexFromName("Reg"));
            Assert.True(LogicCoreModel.IsHex("09afAF"));
            Assert.False(LogicCoreModel.IsHex("0g"));
            Assert.True(LogicCoreModel.IsNumeric("-12"));
            // 2 is not a binary digit, so binary mode refuses 12.
            Assert.False(LogicCoreModel.IsNumeric("12", binary: true));
            Assert.Equal("0xFF", LogicCoreModel.ToHex(255));
            Assert.Equal(0x1F, LogicCoreModel.FromHex("0x1F"));
            Assert.Equal(0x12345678, LogicCoreModel.FromHex32("0x12345678"));
            Assert.Equal("0b00000101", LogicCoreModel.ToBinary(5));
            Assert.Equal(5, LogicCoreModel.FromBinary("0b00000101"));
        }

        [Fact]
        public void FromHexReadsTextWithoutPrefixAsDecimal()
        {
            // Without the 0x prefix, text is read as decimal: 10 stays ten, and 256, one past a
            // byte's range, overflows.
            Assert.Equal(10, LogicCoreModel.FromHex("10"));
            Assert.Equal(-300, LogicCoreModel.FromHex32("-300"));
            Assert.Throws<OverflowException>(() => LogicCoreModel.FromHex("256"));
        }

        [Fact]
        public void BitFieldHelpersSetAndReadFields()
        {
            // Bits 4 to 6 are cleared with the mask 0x70, so 0xFFFFFFFF becomes 0xFFFFFF8F.
            Assert.Equal(0xFFFFFF8Fu, uint.MaxValue.SetBits(4, 3, 0));
            // Bits 4 to 11 of 0xABCD are 0xBC.
            Assert.Equal(0xBCu, 0xABCDu.GetBits(4, 8));
            Assert.True(0x80000000u.GetBit(31));
            Assert.Equal(0x80000001u, 1u.SetBit(31, true));
            Assert.Equal((ushort)0x0F50, ((ushort)0x0FF0).SetBits(4, 4, 5));
            Assert.Equal((ushort)0x5, ((ushort)0x0F50).GetBits(4, 4));
            Assert.Equal((ushort)0x8000, ((ushort)0).SetBit(15, true));
            Assert.True(((ushort)0x8000).GetBit(15));
            // Bits 3 and 4 are set to binary 10: bit 4 stays 1 and bit 3 clears, so 0xFF becomes
            // 0xF7.
            Assert.Equal((byte)0xF7, ((byte)0xFF).SetBits(3, 2, 2));
            Assert.Equal((byte)2, ((byte)0xF7).GetBits(3, 2));
            Assert.Equal((byte)0x7F, ((byte)0xFF).SetBit(7, false));
            Assert.False(((byte)0x7F).GetBit(7));

            byte[] array = new byte[6];
            // Little-endian at index 1 puts 0x44 first and fills bytes 1 to 4.
            array.InsertIntIntoByteArray(0x11223344, 1);
            Assert.Equal(new byte[] { 0, 0x44, 0x33, 0x22, 0x11, 0 }, array);
            Assert.Equal(0x11223344u, array.GetIntFromByteArray(1));
            // Big-endian at index 2 writes 0x11 through 0x44 into bytes 2 to 5, over the earlier
            // bytes, while byte 1 keeps its 0x44.
            array.InsertIntIntoByteArray(0x11223344, 2, littleEndian: false);
            Assert.Equal(new byte[] { 0, 0x44, 0x11, 0x22, 0x33, 0x44 }, array);
            Assert.Equal(0x11223344u, array.GetIntFromByteArray(2, littleEndian: false));
        }

        [Fact]
        public void BitFieldHelpersRefuseFieldsOutsideTheValue()
        {
            // Each call reaches past the value's bits or gives a value too wide for its field:
            // bits 30 to 32 exceed 32 bits, 4 needs three bits where two are given, and 8 needs
            // four where three are given.
            Assert.Throws<ArgumentOutOfRangeException>(() => 0u.SetBits(30, 3, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => 0u.GetBit(32));
            Assert.Throws<ArgumentOutOfRangeException>(() => ((ushort)0).SetBits(14, 3, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ((ushort)0).SetBits(0, 2, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => ((byte)0).SetBits(6, 3, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => ((byte)0).SetBits(0, 3, 8));
            Assert.Throws<ArgumentOutOfRangeException>(() => ((byte)0).SetBit(8, true));
        }
    }
}
