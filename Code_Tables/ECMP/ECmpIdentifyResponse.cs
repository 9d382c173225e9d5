/*
 * Parses a reply to an identify request. The reply gives a category and a length, then product
 * type and derivative for drives, a big-endian option id, and optionally one attribute with an
 * ASCII value ending in a zero byte. A value of -1 for ProductType or Derivative shows that the
 * reply carried no drive fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpIdentifyResponse : EventArgs, IECmpGenericResponse
    {
        public enum Categories
        {
            Drive = 0,
            OptionModule = 1
        }

        /// <summary>
        /// Always 0 for instances built by CreateFromStream.
        /// </summary>
        public sbyte Status { get; private set; }

        public Categories Category { get; private set; }
        public int ProductType { get; private set; }
        public int Derivative { get; private set; }
        public ushort OptionId { get; private set; }
        public string AttributeValue { get; private set; }
        public ECmpRequest.IdentifyAttributes AttributeType { get; private set; }

        /// <summary>
        /// ProductType and Derivative start at -1, so callers can tell when the reply did not
        /// include drive fields.
        /// </summary>
        public ECmpIdentifyResponse(sbyte status)
        {
            Status = status;
            ProductType = -1;
            Derivative = -1;
            OptionId = 0;
        }

        /// <summary>
        /// Get the identify response
        /// </summary>
        /// <param name="stream">The stream to read the response from</param>
        /// <returns>A valid instance upon success.</returns>
        public static ECmpIdentifyResponse CreateFromStream(Stream stream)
        {
            ECmpIdentifyResponse result = new ECmpIdentifyResponse(0)
                                              {Category = (Categories)stream.ReadByte()};

            int length = stream.ReadByte();

            // A length below 2 cannot hold the option id. A -1 from the end of the stream is also
            // rejected here.
            if (length < 2) throw new InvalidOperationException("Response too short");

            if (result.Category == Categories.Drive)
            {
                // A drive entry must have length 4: product type, derivative and the 2-byte option
                // id.
                if (length != 4) throw new InvalidOperationException("Response too short");

                int productType = stream.ReadByte();
                int derivative = stream.ReadByte();

                result.ProductType = productType;
                result.Derivative = derivative;
            }

            // Big-endian: bytes 0x12 then 0x34 give an option id of 0x1234.
            ushort optionId = (ushort)((stream.ReadByte() << 8) | stream.ReadByte());

            result.OptionId = optionId;

            int attributeLength = stream.ReadByte();
            // An attribute length of 0 or -1 means no attribute follows, so AttributeType and
            // AttributeValue keep their defaults.
            if (attributeLength > 0)
            {
                result.AttributeType = (ECmpRequest.IdentifyAttributes) stream.ReadByte();

                List<byte> bytes = new List<byte>();
                int readByte;
                // The value ends at a zero byte or the end of the stream. With no bytes read,
                // AttributeValue stays null.
                while (((readByte = stream.ReadByte()) != 0) && (readByte != -1))
                {
                    bytes.Add((byte) readByte);
                }

                if (bytes.Count > 0)
                {
                    result.AttributeValue = Encoding.ASCII.GetString(bytes.ToArray());
                }
            }


            return result;
        }
    }
}
