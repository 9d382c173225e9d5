/*
 * Parses a status byte followed by a 16-bit big-endian value from a response stream. The value
 * goes into Data, and the status goes to the base class. If any of the three reads hits the end of
 * the stream, it throws instead of returning.
 */
using System;
using System.Text;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpFileResponseWith16BitData : ECmpFileStatusResponse
    {
        public ushort Data { get; protected set; }

        public ECmpFileResponseWith16BitData(byte status, ushort data) : base(status)
        {
            Data = data;
        }

        /// <summary>
        /// Get the read response
        /// </summary>
        /// <param name="stream">The stream to read the response from</param>
        /// <returns>A valid instance upon success.</returns>
        public static ECmpFileResponseWith16BitData CreateFromStream(Stream stream)
        {
            int status = stream.ReadByte();
            int high = stream.ReadByte();
            int low = stream.ReadByte();

            // The high byte shifts up by 8 and is ORed with the low byte. For example, bytes 0x01
            // then 0x2C give 0x012C, which is 300.
            ushort value = (ushort) ((BitConverter.GetBytes(high)[0] << 8) | BitConverter.GetBytes(low)[0]);


            // A -1 from ReadByte means the stream ended before all three bytes arrived.
            if ((high == -1) || (low == -1) || (status == -1)) throw new InvalidOperationException("Response too short");

            return new ECmpFileResponseWith16BitData((byte)status, value);
        }
    }
}
