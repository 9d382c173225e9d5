namespace Code_Tables.ECMP
{
    /// <summary>
    /// CRC calculations used by the ECMP (Modbus RTU function 66) protocol
    /// </summary>
    public static class CrcGenerator
    {
        /// <summary>
        /// Calculates the Modbus RTU CRC-16 (polynomial 0xA001, initial value 0xFFFF) of a frame.
        /// The bytes are swapped so that writing the high byte first puts the CRC on the wire low byte first.
        /// </summary>
        /// <param name="data">Frame data</param>
        /// <param name="length">Number of bytes of the frame to include</param>
        /// <returns>Byte swapped CRC</returns>
        public static int ModbusRtuCRC(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Shifting right with the reflected polynomial processes each byte least
                    // significant bit first.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            // Swaps the two CRC bytes, e.g. a computed 0x1234 is returned as 0x3412.
            return ((crc & 0xFF) << 8) | (crc >> 8);
        }

        /// <summary>
        /// Adds a byte to a running CRC-32 (polynomial 0xEDB88320)
        /// </summary>
        /// <param name="crc">Running CRC, starting at 0xFFFFFFFF</param>
        /// <param name="value">Byte to add</param>
        public static void CRC32Byte(ref uint crc, byte value)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                // Reflected form; callers start at 0xFFFFFFFF and complement the final value, as
                // ECmpFunctions does with ~crc.
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
        }
    }
}
