/*
 * Parses one Motorola S-record held as a string and decodes its type, byte count, address and data
 * from fixed character positions on demand. The address width depends on the type and is looked up
 * in AddressLengthForType by the RecordTypes value. The enum, TypeIdStrings and that table must
 * therefore stay in the same order. IsValidRecord joins the fields together by checking the type,
 * then that the string length agrees with the byte count, then that the recomputed checksum
 * matches the stored one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SPFlashPlugIn
{
    internal class MotorolaHexRecord
    {
        /// <summary>
        /// Each value is an index into TypeIdStrings and AddressLengthForType; S4 and S6 have no
        /// entry, so they come out as Unknown.
        /// </summary>
        public enum RecordTypes 
        { 
            S0 = 0, 
            S1, 
            S2,
            S3, 
            S5, 
            S7, 
            S8, 
            S9,
            Unknown
        };

        private static readonly string[] TypeIdStrings = new[] { "S0", "S1", "S2", "S3", "S5", "S7", "S8", "S9", "--" };

        /// <summary>
        /// Address width in hex characters per type: 4 for S0, S1, S5 and S9; 6 for S2 and S8; 8
        /// for S3 and S7; Unknown has 0, so Address throws for it.
        /// </summary>
        private static readonly int[] AddressLengthForType = new[] { 4, 4, 6, 8, 4, 8, 6, 4, 0 };

        private readonly string _recordString;

        public bool IsDataRecord
        {
            // Only S1 to S3 carry loadable bytes; the file loaders read S0 for the module name and
            // drop every other type.
            get { return RecordType == RecordTypes.S1 || RecordType == RecordTypes.S2 || RecordType == RecordTypes.S3;}
        }

        public RecordTypes RecordType
        {
            get
            {
                if (string.IsNullOrEmpty(_recordString))
                {
                    throw new InvalidOperationException("The record string has not beed set");
                }
                var type = RecordTypes.S0;
                for (int index = 0; index < TypeIdStrings.Length; index++)
                {
                    // The first two characters choose the type; the final index always matches, so
                    // an unrecognised prefix gives Unknown and the S0 starting value never
                    // survives the loop.
                    if (_recordString.StartsWith(TypeIdStrings[index]) || index == TypeIdStrings.Length - 1)
                    {
                        type = (RecordTypes) index;
                        break;
                    }
                }
                return type;
            }
        }

        public long Address
        {
            get
            {
                int byteLength = AddressLengthForType[(int) RecordType];
                if (byteLength == 0)
                {
                    throw new InvalidDataException("The record has no address data");
                }
                // The address starts at character 4, after the type and the count, so an S2 line
                // with "012345" there gives 0x12345.
                string hexAddressStr = _recordString.Substring(4, byteLength);
                long address;
                if (!long.TryParse(hexAddressStr, NumberStyles.HexNumber, null, out address))
                {
                    throw new InvalidDataException("The address within the record was not in a recognised format");
                }
                return address;
            }
        }

        public int DataLength
        {
            // The byte count covers the address, the data and the checksum, so an S1 line with
            // count 0x13 (19) holds 19 - 2 - 1 = 16 data bytes.
            get { return PayloadLength - AddressLengthForType[(int) RecordType]/2 - 1; }
        }

        public int PayloadLength
        {
            get
            {
                string hexPayloadLengthStr = _recordString.Substring(2, 2);
                int recordLength;
                if (!int.TryParse(hexPayloadLengthStr, NumberStyles.HexNumber, null, out recordLength))
                {
                    throw new InvalidDataException("The payload byte count within the record was not in a recognised format");
                }
                return recordLength;
            }
        }

        public byte CheckSum
        {
            get 
            {
                string hexCheckSumString = _recordString.Substring(_recordString.Length - 2, 2);
                byte checkSum;
                if (!byte.TryParse(hexCheckSumString, NumberStyles.HexNumber, null, out checkSum))
                    throw new InvalidDataException(String.Format("The checksum byte within the record was not in the expected recognised format, {0}", hexCheckSumString));
                return checkSum;
            }
        }

        public byte CalculateCheckSum()
        {
            // Add all byte-pairs of the payload
            // Take one's complement
            int checkSum = 0;
            checkSum += PayloadLength;  // Add byte-count
            long address = Address;
            // Adds AddressLengthForType/2 address bytes, lowest first; the order does not change
            // the sum.
            for (int i = 0; i < AddressLengthForType[(int) RecordType] / 2; i++)
            {
                checkSum += (int) (address & 0xFF);
                address = address >> 8;
            }
            // Add bytes of the data
            byte[] data = Data();
            for (int i = 0; i < data.Length; i++)
            {
                checkSum += data[i];
            }
            // Keeps the low byte of the one's complement, so count 03 with address 0000 and no
            // data sums to 3 and gives 0xFC.
            checkSum = ~checkSum;
            return (byte)checkSum;
        }

        public bool CheckSumOk
        {
            get
            {
                return CalculateCheckSum() == CheckSum;
            }
        }

        /// <summary>
        /// Expects two type characters, two count characters and two per counted byte, e.g. count
        /// 19 needs (19+2)*2 = 42 characters; a non-hex field throws instead of returning false.
        /// </summary>
        public bool IsValidRecord
        {
            get
            {
                // Is the record header valid
                if (RecordType == RecordTypes.Unknown)
                {
                    return false;
                }
                // Is the record the correct length
                if (_recordString.Length != (PayloadLength + 2) * 2)
                {
                    return false;
                }
                // Is the checksum ok
                return CheckSumOk;
            }
        }

        public byte[] Data()
        {
            byte[] data = new byte[DataLength];
            // Data begins after the type, the count and the address field, at character 8 for S1
            // and 12 for S3.
            string valueString = _recordString.Substring(4 + AddressLengthForType[(int)RecordType], DataLength * 2);
            StringBuilder valueBuilder = new StringBuilder(valueString);

            // Get the data bytes from the data string
            int index = 0;
            while (valueBuilder.Length > 0)
            {
                string byteString = valueBuilder.ToString().Substring(0, 2);
                if (!byte.TryParse(byteString, NumberStyles.HexNumber, null, out data[index++]))
                {
                    throw new InvalidDataException(String.Format("A data byte within the record was not in a recognised format, {0}", byteString));
                }
                valueBuilder.Remove(0, 2);
            }
            return data;
        }

        public MotorolaHexRecord(string recordString)
        {
            // An empty line passes this check, but then RecordType throws
            // InvalidOperationException when it is validated.
            if ((recordString.Length % 2) != 0)
            {
                throw new InvalidDataException("The record length is not a multiple of two");
            }
            
            _recordString = recordString;
        }

        /// <summary>
        /// Retrieves a string describing this instance
        /// </summary>
        /// <returns>The address and description of this instance</returns>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            // Prints the address in decimal; for an Unknown record the Address read throws.
            buffer.Append(RecordType.ToString()).Append(" - ").Append(Address.ToString());
            return buffer.ToString();
        }
    }
}
