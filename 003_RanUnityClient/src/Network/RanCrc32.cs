/*
 * Computes the standard reflected CRC-32 of a byte range, using a 256-entry lookup table built
 * once when the type is first used.
 */
namespace RanUnityClient.Network
{
    /// <summary>
    /// CRC-32
    /// </summary>
    public static class RanCrc32
    {
        private static readonly uint[] Table = BuildTable();

        /// <summary>
        /// พารามิเตอร์เดียวกับ zlib `crc32()` และ <c>java.util.zip.CRC32</c>
        /// </summary>
        public static uint Compute(byte[] data, int offset, int length)
        {
            // The register starts at all ones and is inverted at the end; for length 0 the loop is
            // skipped and ~0xFFFFFFFF gives 0.
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < length; i++)
            {
                // Each byte is XORed into the low 8 bits to pick a table entry, which is XORed
                // into the register shifted right by 8. offset + length must lie inside data, or
                // indexing throws.
                crc = (crc >> 8) ^ Table[(int)((crc ^ data[offset + i]) & 0xFF)];
            }
            return ~crc;
        }

        private static uint[] BuildTable()
        {
            // พหุนาม reflected 0xEDB88320 อันเดียวกับ java.util.zip.CRC32
            var t = new uint[256];
            for (uint i = 0; i < (uint)t.Length; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    // Entry i is byte value i pushed through eight shift-and-conditional-XOR
                    // steps, the same work the table saves per input byte.
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                t[i] = c;
            }
            return t;
        }
    }
}
