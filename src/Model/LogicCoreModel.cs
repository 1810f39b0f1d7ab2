/*
 * Static helpers that parse and format numbers as text: hex or decimal parsing, 8-bit binary
 * strings, character checks, and pulling a number out of a name. CustomI2CCommad parses every
 * script operand through FromHex.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DorsaTo.Model
{
    public class LogicCoreModel
    {
        I2CRegisterModel _i2CRegisterModel;

        public LogicCoreModel()
        {

        }

        #region Parameters
        /// <summary>
        /// Concatenates every digit in the name wherever it appears, so "Reg1_2" gives 12. A name
        /// with no digits gives -1, and more digits than an int can hold throws.
        /// </summary>
        public static int GetIndexFromName(string propName)
        {
            string numStr = string.Empty;
            int index = -1;
            for (int i = 0; i < propName.Length; i++)
                if (Char.IsDigit(propName[i]))
                    numStr += propName[i].ToString();

            if (numStr.Length > 0)
                index = int.Parse(numStr);

            return index;
        }
        /// <summary>
        /// An empty sequence counts as hex. No prefix is accepted, so "0x1F" fails on the 'x'.
        /// </summary>
        public static bool IsHex(IEnumerable<char> chars)
        {
            bool isHex;
            foreach (var c in chars)
            {
                isHex = (
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F'));

                if (!isHex)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Without binary, '-' is accepted at any position, so "1-2" passes; empty input returns
        /// true.
        /// </summary>
        public static bool IsNumeric(IEnumerable<char> chars, bool binary = false)
        {
            bool isNum;
            foreach (var c in chars)
            {
                if (c == '-' && !binary)
                    isNum = true;
                else if (binary)
                    isNum = c == '0' || c == '1';
                else
                    isNum = (c >= '0' && c <= '9');

                if (!isNum)
                    return false;
            }
            return true;
        }
        public static string ToHex(int value)
        {
            return "0x" + value.ToString("X");
        }
        /// <summary>
        /// "0x" selects hex and is assumed to be the first two characters; anything else parses as
        /// decimal. So "0x1F" gives 31 and "16" gives 16, and values above 255 throw
        /// OverflowException.
        /// </summary>
        public static byte FromHex(string value)
        {
            return value.Contains("0x")
                    ? byte.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber)
                    : byte.Parse(value, System.Globalization.NumberStyles.Integer);
        }
        public static int FromHex32(string value)
        {
            return value.Contains("0x")
                    ? int.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber)
                    : int.Parse(value, System.Globalization.NumberStyles.Integer);
        }

        /// <summary>
        /// Emits exactly 8 bits, most significant first, so 5 gives "0b00000101".
        /// </summary>
        public static string ToBinary(int value)
        {
            string toRet = "";
            for (int i = 7; i >= 0; i--)
            {
                if (value - Math.Pow(2, i) >= 0)
                {
                    toRet += "1";
                    value -= (byte)(Math.Pow(2, i));
                }
                else
                    toRet += "0";
            }
            return "0b" + toRet;
        }

        /// <summary>
        /// Reads the first 8 characters after an optional "0b" as bits, most significant first;
        /// shorter input throws.
        /// </summary>
        public static byte FromBinary(string value)
        {
            byte result = 0;
            if (value.Contains("0b"))
                value = value.Substring(2);
            for (int i = 0; i < 8; i++)
                if (value[i] == '1')
                    result += (byte)Math.Pow(2, 7 - i);
            return result;
        }
        #endregion
    }
}
