using System.Collections.Generic;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Thai text in the single-byte code page (TIS-620) that fixed-size name fields of the
    /// protocol carry: ASCII stays as it is and the Thai block U+0E01..U+0E5B maps to
    /// 0xA1..0xFB.
    /// </summary>
    public static class RanThaiText
    {
        private const int ThaiFirst = 0x0E01;
        private const int ThaiLast = 0x0E5B;
        /// <summary>U+0E01 - 0xA1.</summary>
        private const int ThaiOffset = 0x0E01 - 0xA1;

        /// <summary>
        /// Characters outside ASCII and the Thai block have no byte in the code page and are
        /// written as '?'.
        /// </summary>
        public static byte[] GetBytes(string text)
        {
            if (string.IsNullOrEmpty(text)) return new byte[0];
            var bytes = new List<byte>(text.Length);
            foreach (char c in text)
            {
                if (c < 0x80) bytes.Add((byte)c);
                else if (c >= ThaiFirst && c <= ThaiLast) bytes.Add((byte)(c - ThaiOffset));
                else bytes.Add((byte)'?');
            }
            return bytes.ToArray();
        }
    }
}
