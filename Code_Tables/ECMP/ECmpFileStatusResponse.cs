using System;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpFileStatusResponse : EventArgs
    {
        public ECmpRequest.FileStatus Status { get; protected set; } 

        public ECmpFileStatusResponse(byte status)
        {
            // Shifting left then right by 24 on an int sign-extends bit 7 before the enum cast, so
            // 0x80 becomes -128 and 0xFF becomes -1.
            Status = (ECmpRequest.FileStatus)((status << 24) >> 24);
        }

        /// <summary>
        /// Get the close file status
        /// </summary>
        /// <param name="stream">The stream to read the response from</param>
        /// <returns>A valid instance upon success.</returns>
        public static ECmpFileStatusResponse CreateFromStream(Stream stream)
        {
            int status = stream.ReadByte();

            if (status == -1) throw new InvalidOperationException("Response too short");

            return new ECmpFileStatusResponse((byte)status);
        }
    }
}
