using System;
using System.Text;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpFileResponseWithDataArray : ECmpFileStatusResponse
    {
        public byte[] Data { get; protected set; }
        public ushort Length { get; protected set; }

        public ECmpFileResponseWithDataArray(byte status, byte[] data, ushort length) : base(status)
        {
            Data = data;
            Length = length;
        }


        /// <summary>
        /// Get the read response
        /// </summary>
        /// <param name="stream">The stream to read the response from</param>
        /// <returns>A valid instance upon success.</returns>
        public static ECmpFileResponseWithDataArray CreateFromStream(Stream stream)
        {
            int status = stream.ReadByte();
            int high = stream.ReadByte();
            int low = stream.ReadByte();

            // Length arrives high byte first. On little-endian hosts GetBytes(int)[0] is the low
            // byte, so a missing byte (-1) decodes as 0xFF until the check below rejects it.
            ushort length = (ushort)((BitConverter.GetBytes(high)[0] << 8) | BitConverter.GetBytes(low)[0]);
            byte[] data = new byte[length];

            // the data may arrive in more than one read
            int read = 0, chunk;
            // Stops early at end of stream, leaving read below length.
            while ((read < length) && ((chunk = stream.Read(data, read, length - read)) > 0))
                read += chunk;

            // Checked after reading, so any value decoded from a missing byte is discarded by the
            // throw.
            if ((high == -1) || (low == -1) || (status == -1)
                || (read < length))
                throw new InvalidOperationException("Response too short");

            return new ECmpFileResponseWithDataArray((byte)status, data, length);
        }
    }
}
