/*
 * Parses the payload of a file-command reply into typed results: a status-only reply, a status
 * plus a length-prefixed byte block, and a status plus one 16-bit value. Each CreateFromStream
 * reads from the stream's current position, so the caller must already have consumed any bytes
 * ahead of the status byte. Multi-byte values are read high byte first, and a stream that ends
 * early raises InvalidOperationException. The subclasses hide the base factory with new instead of
 * overriding it, so the static type named at the call picks the layout.
 */
using System;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpFileStatusResponse : EventArgs
    {
        public ECmpRequest.FileStatus Status { get; protected set; }

        public ECmpFileStatusResponse(byte status)
        {
            // Shifting the promoted int left 24 and then arithmetically right 24 sign-extends the
            // byte, so 0x05 stays 5 while 0xFF becomes -1 before the cast to FileStatus.
            Status = (ECmpRequest.FileStatus)((status << 24) >> 24);
        }

        public static ECmpFileStatusResponse CreateFromStream(Stream stream)
        {
            var statusByte = stream.ReadByte();
            if (statusByte == -1)
            {
                throw new InvalidOperationException("Response too short");
            }

            return new ECmpFileStatusResponse((byte)statusByte);
        }
    }

    public class ECmpFileResponseWithDataArray : ECmpFileStatusResponse
    {
        public byte[] Data { get; protected set; }
        public ushort Length { get; protected set; }

        public ECmpFileResponseWithDataArray(byte status, byte[] data, ushort length)
            : base(status)
        {
            Data = data;
            Length = length;
        }

        public new static ECmpFileResponseWithDataArray CreateFromStream(Stream stream)
        {
            var statusByte = stream.ReadByte();
            var lengthByte1 = stream.ReadByte();
            var lengthByte2 = stream.ReadByte();

            // Big-endian length: the bytes 0x01 then 0x2C give 0x012C = 300. The end-of-stream
            // checks come after the data loop below, so a truncated reply is reported there.
            var length = (ushort)((BitConverter.GetBytes(lengthByte1)[0] << 8) | BitConverter.GetBytes(lengthByte2)[0]);
            var data = new byte[length];

            // the data may arrive in more than one read
            int read = 0, chunk;
            // The loop stops once length bytes are in or Read returns 0; in the second case read
            // stays below length and the check below throws.
            while ((read < length) && ((chunk = stream.Read(data, read, length - read)) > 0))
            {
                read += chunk;
            }

            if ((lengthByte1 == -1) || (lengthByte2 == -1) || (statusByte == -1) || (read < length))
            {
                throw new InvalidOperationException("Response too short");
            }

            return new ECmpFileResponseWithDataArray((byte)statusByte, data, length);
        }
    }

    public class ECmpFileResponseWith16BitData : ECmpFileStatusResponse
    {
        public ushort Data { get; protected set; }

        public ECmpFileResponseWith16BitData(byte status, ushort data)
            : base(status)
        {
            Data = data;
        }

        public new static ECmpFileResponseWith16BitData CreateFromStream(Stream stream)
        {
            var statusByte = stream.ReadByte();
            var high = stream.ReadByte();
            var low = stream.ReadByte();

            // Same high-then-low order as the data-array reply: 0x00 then 0x07 gives 7.
            var value = (ushort)((BitConverter.GetBytes(high)[0] << 8) | BitConverter.GetBytes(low)[0]);

            if ((high == -1) || (low == -1) || (statusByte == -1))
            {
                throw new InvalidOperationException("Response too short");
            }

            return new ECmpFileResponseWith16BitData((byte)statusByte, value);
        }
    }
}
