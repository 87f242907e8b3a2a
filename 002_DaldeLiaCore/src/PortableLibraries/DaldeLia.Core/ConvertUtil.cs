/*
 * Converts a hexadecimal string, with or without a leading "0x", into a byte array, reading two
 * characters per byte.
 */
using System;

namespace DaldeLia.Core
{
    public static class ConvertUtil
    {
        public static byte[] StringToByteArray(string hex)
        {
            if (hex.StartsWith("0x"))
            {
                hex = hex.Substring(2);
            }

            int numberChars = hex.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
            {
                // Each character pair is parsed in base 16, so "0x1aFF" becomes "1aFF" and gives
                // the bytes 0x1A and 0xFF.
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
    }
}
