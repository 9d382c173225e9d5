using System;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpResetResponse : EventArgs, IECmpGenericResponse
    {
        public byte ResetType { get; protected set; } 
        public sbyte Status { get; protected set; } 

        public ECmpResetResponse(byte type, sbyte status)
        {
            ResetType = type;
            Status = status;
        }

        /// <summary>
        /// Get the reset response
        /// </summary>
        /// <param name="stream">The stream to read the response from</param>
        /// <returns>A valid instance upon success.</returns>
        public static ECmpResetResponse CreateFromStream(Stream stream)
        {
            int type = stream.ReadByte();
            int status = stream.ReadByte();

            // ReadByte reports end of stream as -1. Checking before the casts keeps that from
            // passing as byte 0xFF.
            if ((type == -1) || (status == -1)) throw new InvalidOperationException("Response too short");

            // Status is signed, so a byte of 0xFF becomes -1.
            return new ECmpResetResponse((byte)type, (sbyte)status);
        }
    }
}
