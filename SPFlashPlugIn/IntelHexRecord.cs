/*
 * Parses one Intel HEX record held as a string and decodes its fields from fixed character
 * positions on every property read, rather than once at construction. A static addressing scheme
 * is shared by all records. The file loaders set it, together with each record's BaseAddress, when
 * they meet an extended address record, and Address reads both. IsValidRecord checks the type, the
 * length and the checksum, and callers test it before reading Data or Address.
 */
using System;
using System.IO;
using System.Text;

namespace SPFlashPlugIn
{
    internal class IntelHexRecord
    {
        /// <summary>
        /// Unknown is the state before any extended address record has been seen; the loaders
        /// switch it to Linear or Segmented and reject a file that later needs the other one.
        /// </summary>
        public enum AddressingSchemes { Linear = 0, Segmented = 1, Unknown = 2 };

        /// <summary>
        /// Values 0 to 5 match the two-digit type codes by position in TypeIDStrings, and Unknown
        /// takes the final slot.
        /// </summary>
        public enum RecordTypes { DataRecord = 0, EndOfFile, ExtendedSegmentAddress, StartSegmentAddress, ExtendedLinearAddress, 
            StartLinearAddress, Unknown };

        /// <summary>
        /// The index of an entry equals its RecordTypes value; the final entry is selected for any
        /// code that matches none of the others.
        /// </summary>
        private static readonly string[] TypeIDStrings = new[] { "00", "01", "02", "03", "04", "05", "--" };

        private const int AddressLengthForType = 4;

        /// <summary>
        /// Raw line including its leading start character; nothing in this class resets the static
        /// AddressingScheme between files.
        /// </summary>
        private readonly string _recordString;

        /// <summary>
        /// Indicates the hex file addressing scheme
        /// </summary>
        public static AddressingSchemes AddressingScheme { get; set; }

        static IntelHexRecord()
        {
            AddressingScheme = AddressingSchemes.Unknown;
        }

        /// <summary>
        /// Filled in by the loader from the latest extended address record before a data record is
        /// stored; it stays zero when the file has none.
        /// </summary>
        public uint BaseAddress { get; set; }

        public bool IsDataRecord
        {
            get { return RecordType == RecordTypes.DataRecord; }
        }

        public uint Address
        {
            get
            {
                // Linear base holds the upper 16 bits, so base 0x00010000 plus offset 0x1234 gives
                // 0x00011234; otherwise base is the segment times 16, so segment 0x1000 plus
                // offset 0x0010 gives 0x10010.
                if (AddressingScheme == AddressingSchemes.Linear)
                {
                    // addresses are always 32-bit 
                    return BaseAddress + (LoadOffset & 0xffffffff);
                }
                // addresses are always 16-bit 
                return BaseAddress + (LoadOffset & 0xffff);
            }
        }

        public RecordTypes RecordType
        {
            get
            {
                if (string.IsNullOrEmpty(_recordString))
                {
                    throw new InvalidOperationException("The record string has not beed set");
                }
                var type = RecordTypes.Unknown;
                for (int index = 0; index < TypeIDStrings.Length; index++)
                {
                    // Characters 7 and 8 follow the start character, the count and the offset; the
                    // index test means the last pass always yields Unknown, and a line shorter
                    // than nine characters makes Substring throw.
                    if (_recordString.Substring(7, 2) == TypeIDStrings[index] || index == TypeIDStrings.Length - 1)
                    {
                        type = (RecordTypes)index;
                        break;
                    }
                }
                return type;
            }
        }

        public uint LoadOffset
        {
            get
            {
                // Four hex digits at characters 3 to 6, read big-endian, so "1A2B" gives 0x1A2B.
                string hexAddressStr = _recordString.Substring(3, AddressLengthForType);
                uint address;
                if (!UInt32.TryParse(hexAddressStr, System.Globalization.NumberStyles.HexNumber, null, out address))
                {
                    throw new InvalidDataException("The address within the record was not in a recognised format");
                }
                return address;
            }
        }

        public int DataLength
        {
            get
            {
                int payloadLength;
                // Characters 1 and 2 count only the data bytes, so "10" means 16 bytes.
                if (!int.TryParse(_recordString.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out payloadLength))
                {
                    throw new InvalidDataException("The address within the record was not in a recognised format");
                }
                return payloadLength;
            }
        }

        public byte CheckSum
        {
            get
            {
                string hexCheckSumString = _recordString.Substring(_recordString.Length - 2, 2);
                byte checkSum;
                if (!byte.TryParse(hexCheckSumString, System.Globalization.NumberStyles.HexNumber, null, out checkSum))
                    throw new InvalidDataException(String.Format("The checksum byte within the record was not in the expected recognised format, {0}", hexCheckSumString));
                return checkSum;
            }
        }

        public byte CalculateCheckSum()
        {
            int checkSum = 0;
            // Subtracts every byte pair from the count through the last data byte, skipping the
            // start character and the stored checksum, then keeps the low byte; bytes 02 00 00 04
            // 00 01 sum to 7, giving 0xF9.
            for (int charCtr = 1; charCtr < _recordString.Length - 2; charCtr += 2)
            {
                int dataByte;
                if (!int.TryParse(_recordString.Substring(charCtr, 2), System.Globalization.NumberStyles.HexNumber, null, out dataByte))
                    throw new InvalidDataException("A byte within the record was not in the expected recognised format");
                checkSum -= dataByte;
            }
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
        /// Length is checked before the checksum so the byte pairs line up, e.g. 16 data bytes need
        /// (16+5)*2+1 = 43 characters; a non-hex digit in any field throws InvalidDataException
        /// rather than returning false.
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
                if (_recordString.Length != (DataLength + 5) * 2 + 1)
                {
                    return false;
                }
                // Is the checksum ok
                return CheckSumOk;
            }
        }

        /// <summary>
        /// Decodes DataLength bytes starting at character 9, two digits at a time; a zero count
        /// gives an empty array, and each call parses again.
        /// </summary>
        public byte[] Data()
        {
            byte[] data = new byte[DataLength];
            string valueString = _recordString.Substring(9, DataLength * 2);
            StringBuilder valueBuilder = new StringBuilder(valueString);

            // Get the data bytes from the data string
            int index = 0;
            while (valueBuilder.Length > 0)
            {
                string byteString = valueBuilder.ToString().Substring(0, 2);
                if (!byte.TryParse(byteString, System.Globalization.NumberStyles.HexNumber, null, out data[index++]))
                {
                    throw new InvalidDataException(String.Format("A data byte within the record was not in a recognised format, {0}", byteString));
                }
                valueBuilder.Remove(0, 2);
            }
            return data;
        }

        public IntelHexRecord(string recordString)
        {
            // A well-formed line is odd in length because of its single start character, so an
            // empty string fails here.
            if ((recordString.Length & 0x01) != 1)
            {
                throw new InvalidDataException("The record length is not odd");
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
            // Prints the load offset in decimal, without the base address.
            buffer.Append(RecordType.ToString()).Append(" - ").Append(LoadOffset.ToString());
            return buffer.ToString();
        }
    }
}
