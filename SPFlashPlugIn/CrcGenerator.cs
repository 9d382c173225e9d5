using System.IO;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Generates the CRC-32 checksum of firmware files
    /// </summary>
    public static class CrcGenerator
    {
        /// <summary>
        /// Calculates the CRC-32 (polynomial 0xEDB88320) of the contents of a file
        /// </summary>
        /// <param name="fileName">File to calculate the CRC of</param>
        /// <returns>CRC of the file's bytes</returns>
        public static uint Crc32File(string fileName)
        {
            // The CRC starts at all ones and is inverted at the end. An empty file therefore gives
            // 0, and the bytes of "123456789" give 0xCBF43926.
            uint crc = 0xFFFFFFFF;
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int value;
                while ((value = stream.ReadByte()) != -1)
                {
                    crc ^= (byte)value;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        // Reflected form: the lowest bit is shifted out first, to match the
                        // 0xEDB88320 polynomial.
                        crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                    }
                }
            }
            return ~crc;
        }
    }
}
