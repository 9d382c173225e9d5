/*
 * Parses the reply to a parameter read. The reply gives a parameter count, a signed access status
 * and, when that status is Ok, a data type byte followed by a big-endian value. The value's size
 * comes from ECmpRequest.DataTypeSizes. The value is converted to decimal, and any other status
 * leaves Value at 0 with the status passed through.
 */
using System;
using System.IO;

namespace Code_Tables.ECMP
{
    public class ECmpReadResponse : EventArgs
    {
        public decimal Value { get; private set; } 
        public ECmpRequest.ParameterAccessStatuses Status { get; private set; } 


        /// <summary>
        /// Get the read response
        /// </summary>
        /// <param name="stream">The stream to read the response from</param>
        /// <returns>A valid instance upon success.</returns>
        public static ECmpReadResponse CreateFromStream(Stream stream)
        {
            // Only the first parameter in the reply is parsed, though the count may be higher.
            int paramCount = stream.ReadByte();
            decimal value = 0;

            if (paramCount == -1)
                throw new InvalidOperationException("Response to read request is too short");
             
            if (paramCount < 1)
                throw new InvalidOperationException("Too few parameter values in response to read request");

            // Casting through sbyte sign-extends the byte, so 0xFF becomes -1 rather than 255 in
            // the status enum.
            ECmpRequest.ParameterAccessStatuses status = (ECmpRequest.ParameterAccessStatuses)((sbyte)stream.ReadByte());
            if (status == ECmpRequest.ParameterAccessStatuses.Ok)
            {
                ECmpRequest.ParameterAccessDataTypes dataType = (ECmpRequest.ParameterAccessDataTypes)stream.ReadByte();
                
                // The data type selects the byte count from ECmpRequest.DataTypeSizes, and a type
                // missing from that table throws there.
                byte[] data = new byte[ECmpRequest.DataTypeSizes[dataType]];
                stream.Read(data, 0, data.Length);

                // The value arrives most significant byte first. Reversing it on little-endian
                // hosts lets BitConverter read it correctly: UInt16 bytes 0x01 0x2C become 0x2C
                // 0x01, giving 300.
                if (BitConverter.IsLittleEndian)
                {
                    for (int i = 0; i < (data.Length / 2); i++)
                    {
                        byte t = data[i];
                        int opp = data.Length - i - 1;

                        data[i] = data[opp];
                        data[opp] = t;
                    }
                }

                switch(dataType)
                {
                    case ECmpRequest.ParameterAccessDataTypes.Single:
                        // Converting a float or double that is NaN, infinite or beyond decimal's
                        // range to decimal throws OverflowException.
                        value = (decimal)BitConverter.ToSingle(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.Double:
                        value = (decimal)BitConverter.ToDouble(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.Int8:
                        // The single byte is reinterpreted as signed, so 0xFE becomes -2.
                        value = (sbyte)data[0];
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.UInt8:
                        value = data[0];
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.UInt16:
                        value = BitConverter.ToUInt16(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.Int16:
                        value = BitConverter.ToInt16(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.UInt32:
                        value = BitConverter.ToUInt32(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.Int32:
                        value = BitConverter.ToInt32(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.UInt64:
                        value = BitConverter.ToUInt64(data, 0);
                        break;
                    case ECmpRequest.ParameterAccessDataTypes.Int64:
                        value = BitConverter.ToInt64(data, 0);
                        break;
                    // Only the listed numeric types are converted, and any other type throws.
                    default:
                        throw new InvalidOperationException("Datatype of parameter is not supported in this implementation.");
                }
            }

            ECmpReadResponse result = new ECmpReadResponse();
            result.Value = value;
            result.Status = status;

            return result;
        }
    }
}
