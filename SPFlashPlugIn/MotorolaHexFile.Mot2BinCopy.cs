using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace SPFlashPlugIn
{
    // Note for development on this type:
    // Motorola S-Record data:
    // Record type identifier (two characters)
    // Count of Characters in record (two characters defining the count of all of the characters in the record; basically the record length)
    // Address (four, six or eight characters (defined by the record type identifier))
    // Data (variable length, defined by the count of characters in the record)
    // Checksum (two characters calculated by subtracting the other bytes from 0xFF)
    
    /// <summary>
    /// Reads a Motorola Hex (S-Record) format file
    /// </summary>    
    public class MotorolaHexFile
    {
        private List<MotorolaHexRecord> _records;
        /// <summary>
        /// Gets the name of the module that this hex file refers to
        /// This is the value of the data within the S0 record at the start of the hex file
        /// </summary>
        public string ModuleName { get; private set; }

        /// <summary>
        /// Loads the file and parses the Motorola record into records for later parsing
        /// </summary>
        /// <param name="fileName">File to load</param>
        /// <exception cref="FileNotFoundException">Thrown if the file does not exist</exception>
        public void Load(string fileName)
        {
            // File.Exists also returns false for a path that cannot be accessed, so that case is
            // reported as FileNotFoundException too.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(String.Format("The file {0} could not be found", fileName));
            }

            // A new list replaces the records of any earlier file. If a line fails, the records
            // read before it stay in the list.
            _records = new List<MotorolaHexRecord>();
            using (StreamReader reader = File.OpenText(fileName))
            {
                string buffer;

                while ((buffer = reader.ReadLine()) != null)
                {
                    MotorolaHexRecord record = new MotorolaHexRecord(buffer);
                    if (!record.IsValidRecord)
                    {
                        throw new FileLoadException(String.Format("Failed to load the file {0}; it is not a valid Motorola Hex file", fileName.ToLower()));
                    }

                    if (record.RecordType == MotorolaHexRecord.RecordTypes.S0)
                    {
                        // Each S0 line overwrites ModuleName, so the last header wins. A file
                        // without S0 keeps any earlier value.
                        ModuleName = GetModuleNameFromRecord(record);
                    }
                    else if (record.IsDataRecord)
                    {
                        // Only S1, S2 and S3 are kept; S5 and S7 to S9 are checked and then
                        // dropped. The list is sorted by address after the loop, and List.Sort
                        // does not keep the order of records with equal addresses.
                        _records.Add(record);
                    }
                }

                reader.Close();
            }  

            // Sort records
            _records.Sort(delegate(MotorolaHexRecord m1, MotorolaHexRecord m2) { return m1.Address < m2.Address ? -1 : (m1.Address > m2.Address ? 1 : 0); });            
        }

        /// <summary>
        /// Parses the passed file data into hex records for latter extraction of a particular section of data
        /// </summary>
        /// <param name="hexFileData">The file contents of a motorola hex file</param>
        public void Parse(string hexFileData)
        {
            _records = new List<MotorolaHexRecord>();
            using (StringReader reader = new StringReader(hexFileData))
            {
                string buffer = reader.ReadLine();
                while (buffer != null)
                {
                    MotorolaHexRecord record = new MotorolaHexRecord(buffer);
                    if (!record.IsValidRecord)
                    {
                        throw new FileLoadException(String.Format("Failed to parse the stream as it is not a valid Motorola Hex file"));
                    }

                    if (record.RecordType == MotorolaHexRecord.RecordTypes.S0)
                    {
                        ModuleName = GetModuleNameFromRecord(record);
                    }
                    else if (record.IsDataRecord)
                    {
                        _records.Add(record);
                    }

                    buffer = reader.ReadLine();
                }                
            }

            // Sort records into address order
            _records.Sort(delegate(MotorolaHexRecord m1, MotorolaHexRecord m2) { return m1.Address < m2.Address ? -1 : (m1.Address > m2.Address ? 1 : 0); });            
        }             
            
        /// <summary>
        /// The full data load length covered by this hex file
        /// This is the difference between the start address and the end of the last data record
        /// </summary>
        public long DataLength()
        {
            // The length includes gaps between records. Example: a first record at 0x1000 and a
            // 16-byte last record at 0x1FF0 give 0x2000 - 0x1000 = 0x1000. At least one data
            // record is required.
            return (_records[_records.Count - 1].Address + _records[_records.Count - 1].DataLength - _records[0].Address);            
        }

        /// <summary>
        /// The start address where the data loaded should be placed.
        /// In many (most) cases this is also the logical address of the program within the flash module
        /// </summary>
        public long StartAddress
        {
            get
            {
                // This is the lowest data address after sorting. Load or Parse must have run and
                // found at least one data record.
                return _records[0].Address;
            }
        }

        /// <summary>
        /// Gets a block of data from the hex file starting at the specified address.
        /// Any empty addresses before the first data address or that do not have any data due to discontinuities
        /// within the loaded hex file are filled with the passed emptyValue.
        /// The length of this datablock should be less than or equal to 0x10000 (64kb) (this is a limitation of the device).
        /// </summary>
        /// <param name="startingAddress">Where to start the data block</param>
        /// <param name="blockLength">The number of data bytes in the block</param>
        /// <param name="emptyValue">The value to use for filling any empty block addresses</param>
        /// <param name="removeUsedRecords">Indicates whether loaded data should be preserved (false) or removed (true) after the data block is created</param>
        /// <param name="dataBlock">(output) The loaded data block</param>
        /// <returns>Returns true if any one data byte was actually loaded into the block</returns>
        public bool GetDataBlock(long startingAddress, long blockLength, byte emptyValue, out byte[] dataBlock, bool removeUsedRecords)
        {
            // A value of -1 for emptyValueLength fills every gap byte with emptyValue.
            return GetDataBlock(startingAddress, blockLength, emptyValue, out dataBlock, removeUsedRecords, -1);
        }

        /// <summary>
        /// Gets a block of data from the hex file starting at the specified address.
        /// Any empty addresses before the first data address or that do not have any data due to discontinuities
        /// within the loaded hex file are filled with the passed emptyValue.
        /// The length of this datablock should be less than or equal to 0x10000 (64kb) (this is a limitation of the device).
        /// </summary>
        /// <param name="startingAddress">Where to start the data block</param>
        /// <param name="blockLength">The number of data bytes in the block</param>
        /// <param name="emptyValue">The value to use for filling any empty block addresses</param>
        /// <param name="removeUsedRecords">Indicates whether loaded data should be preserved (false) or removed (true) after the data block is created</param>
        /// <param name="emptyValueLength">Specifies the maximum number of emptyValues to prefix the datablock when starting with space.  Rest of the space is created by 0 values</param>
        /// <param name="dataBlock">(output) The loaded data block</param>
        /// <returns>Returns true if any one data byte was actually loaded into the block</returns>
        public bool GetDataBlock(long startingAddress, long blockLength, byte emptyValue, out byte[] dataBlock, bool removeUsedRecords, long emptyValueLength)
        {
            // Allocate the block memory
            dataBlock = new byte[blockLength];

            // Find first data record for this address.
            int firstRecord = -1;
            for (int i = 0; i < _records.Count; ++i)
            {
                MotorolaHexRecord record = _records[i];
                if (record.IsDataRecord && firstRecord == -1)
                {
                    // The list is sorted, so the first record ending after startingAddress either
                    // contains it or follows the gap it falls in. Example: with 16-byte records at
                    // 0x100 and 0x120, a start of 0x110 selects the record at 0x120.
                    if (startingAddress < record.Address + record.DataLength)
                    {
                        firstRecord = i;
                        break;
                    }
                }
            }

            // No record for this address space
            if (firstRecord == -1)
            {
                // emptyValueLength is not applied on this path, so every byte gets emptyValue.
                for (int j = 0; j < blockLength; ++j)
                {
                    dataBlock[j] = emptyValue;
                }

                return false;
            }

            // Retrieve records
            int recordIndex = firstRecord;
            int blockIndex = 0;

            long currentAddress = startingAddress;
            byte[] currentData = _records[recordIndex].Data();
            long currentRecordAddress = _records[recordIndex].Address;
            int currentRecordDataLength = _records[recordIndex].DataLength;

            bool loaded = false;
            int lastRecordProcessed = -1;
            // Example: with 16-byte records at 0x100 and 0x120, a start of 0x108 and a length of
            // 0x20, block 0-7 copies 0x108-0x10F, block 8-23 is gap, and block 24-31 copies
            // 0x120-0x127.
            while (blockIndex < blockLength)
            {
                // An address below the record start is in a gap and falls through to the fill
                // below.
                if (currentAddress >= currentRecordAddress)
                {
                    if (currentAddress < currentRecordAddress + currentRecordDataLength)
                    {
                        dataBlock[blockIndex++] = currentData[currentAddress - currentRecordAddress];
                        ++currentAddress;

                        loaded = true;
                        continue;
                    }
                    else
                    {
                        // Move to next record
                        if (recordIndex + 1 < _records.Count)
                        {
                            // Only records the block moved past count as used. The record the
                            // block ends in keeps its remaining bytes for the next call.
                            lastRecordProcessed = recordIndex;
                            // Switching records consumes no block byte, and the loop retests the
                            // same address. A record starting below currentAddress is read from
                            // offset currentAddress - Address.
                            currentRecordAddress = _records[++recordIndex].Address;
                            currentRecordDataLength = _records[recordIndex].DataLength;
                            currentData = _records[recordIndex].Data();
                            continue;
                        }
                        else
                        {
                            // No more data, fill with empty values;
                            currentRecordAddress = long.MaxValue;
                            // With the start at long.MaxValue the first test never passes again,
                            // so the rest of the block goes to the fill below. lastRecordProcessed
                            // is not updated here, so the final record in the list is never
                            // removed.
                            continue;
                        }
                    }
                }

                // Fill with empty values up to the next address;
                if (emptyValueLength == -1 || blockIndex < emptyValueLength)
                {
                    // The limit compares the block position, not the number of fills. Example:
                    // emptyValueLength 4 with data starting at block index 8 gives emptyValue at
                    // 0-3 and 0 at 4-7.
                    dataBlock[blockIndex++] = emptyValue;
                }
                else
                {
                    // This byte keeps the 0 it was allocated with.
                    blockIndex++;
                }

                ++currentAddress;
            }

            // Remove used records if required
            if (removeUsedRecords && lastRecordProcessed != -1)
            {
                // Removing a contiguous run keeps the list sorted, so later calls with higher
                // addresses search fewer records.
                _records.RemoveRange(firstRecord, lastRecordProcessed - firstRecord + 1);
            }

            return loaded;
        }

        /// <summary>
        /// Gets the module name from the first S0 record and reads it as a string
        /// </summary>
        /// <param name="s0Record">The record containing the module name</param>
        /// <returns>The module name</returns>
        private static string GetModuleNameFromRecord(MotorolaHexRecord s0Record)
        {
            // The name stays empty when the record is not S0 or carries no data.
            string module = String.Empty;

            if (s0Record.RecordType == MotorolaHexRecord.RecordTypes.S0 && s0Record.DataLength != 0)
            {
                byte[] moduleNameBytes = s0Record.Data();
                StringBuilder moduleNameBuffer = new StringBuilder();
                for (int i = 0; i < s0Record.DataLength; i++)
                {
                    // Each byte becomes the char with the same code, 0 to 255; no text encoding is
                    // applied.
                    moduleNameBuffer.Append((char)moduleNameBytes[i]);
                }
                module = moduleNameBuffer.ToString();
            }

            return module;
        }

    }

    /// <summary>
    /// Represents a single Motorola Hex format record
    /// </summary>    
    internal class MotorolaHexRecord
    {
        #region enums

        // The record type for each type of record is appended to the start of the record
        public enum RecordTypes
        {
            /// <summary>
            /// Each member's position is used as an index into TypeIdStrings and
            /// AddressLengthForType. Unknown must stay last for the fallback in RecordType.
            /// </summary>
            S0, // Header
            S1, // Data with 16bit address 
            S2, // Data with 24bit address 
            S3, // Data with 32bit address
            S5, // Record count
            S7, // End of file (32bit address)
            S8, // End of file (24bit address)
            S9, // End of file (16bit address)
            Unknown
        }


        #endregion

        // Associates a record type with the hex string idenitifer
        static readonly string[] TypeIdStrings = new string[] { "S0", "S1", "S2", "S3", "S5", "S7", "S8", "S9", "--" };

        // Associates a record type with the number of address characters in the record
        // (Note for S0 headers, the address field is not used but follows the same padding conventions)
        static readonly int[] AddressLengthForType = new int[] { 4, 4, 6, 8, 4, 8, 6, 4, 0 };        

        /// <summary>
        /// The Motorola Hex record
        /// </summary>
        private readonly string _recordString;
        public bool IsDataRecord
        {
            get
            {
                RecordTypes type = RecordType;
                return type == RecordTypes.S1 || type == RecordTypes.S2 || type == RecordTypes.S3;
            }
        }

        /// <summary>
        /// Specifies the type of the record
        /// </summary>
        public RecordTypes RecordType
        {
            get
            {
                // The constructor accepts a zero-length string, so a blank line in the input stops
                // Load or Parse here with InvalidOperationException.
                if(string.IsNullOrEmpty(_recordString))
                {
                    throw new InvalidOperationException("The record string has not beed set");
                }

                // Default type
                RecordTypes type = RecordTypes.S0;

                // Identify the record from the record type string at the start of each record
                for (int i = 0; i < TypeIdStrings.Length; ++i)
                {
                    // Fallback to last enum value for dodgy file
                    if (_recordString.StartsWith(TypeIdStrings[i]) || i == TypeIdStrings.Length - 1)
                    {
                        // Index i is cast straight to RecordTypes, so TypeIdStrings,
                        // AddressLengthForType and the enum must list the types in the same order.
                        // The last entry matches any prefix, so an unrecognised line yields
                        // Unknown rather than the S0 default.
                        type = (RecordTypes)i;
                        break;
                    }
                }
                
                return type;
            }
        }

        /// <summary>
        /// Gets the address to write this data at
        /// </summary>
        public long Address
        {
            get
            {
                // Obtain the length of the address portion of this record
                int addressLength = AddressLengthForType[(int)RecordType];
                if (addressLength == 0)
                {
                    throw new InvalidDataException("The record has no address data");
                }

                // Get the address length characters after the record type identifier
                string addressString = _recordString.Substring(4, addressLength);

                // The address starts at index 4, after two type and two count characters.
                // HexNumber takes plain hex digits only, so "S1130100..." gives 0x0100.
                long result;
                if (!long.TryParse(addressString, NumberStyles.HexNumber, null, out result))
                {
                    throw new InvalidDataException("The address within the record was not in a recognised format");
                }

                return result;
            }
        }

        /// <summary>
        /// Obtains the length of the data within the record
        /// (The data has a variable length defined by the order of the motorola record, S0, S1, ...)
        /// </summary>
        public int DataLength
        {
            get
            {
                // The byte count covers the address, data and checksum. Example: an S1 record with
                // count 0x13 (19) holds 19 - 2 address bytes - 1 checksum byte = 16 data bytes.
                return PayloadLength - (AddressLengthForType[(int)RecordType] / 2) - 1; // bytes
            }
        }

        /// <summary>
        /// The length in bytes of the payload (address, data, checksum) of the record starting at byte index 2
        /// </summary>
        public int PayloadLength
        {
            get
            {
                // Get the byte count field, two bytes after the record type identifier
                string sizeString = _recordString.Substring(2, 2);

                // Convert the data to an integer
                int result;
                // The count is in bytes, so the rest of the line after it is count * 2 characters.
                if (!int.TryParse(sizeString, NumberStyles.HexNumber, null, out result))
                {
                    throw new InvalidDataException("The payload byte count within the record was not in a recognised format");
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the checksum stored within the record
        /// </summary>
        public byte CheckSum
        {
            get
            {
                // Get the last two characters of this record, without calculating the record length
                string checksum = _recordString.Substring(_recordString.Length - 2, 2);

                // Convert value back into a byte
                byte retval;
                if (!byte.TryParse(checksum, NumberStyles.HexNumber, null, out retval))
                {
                    throw new InvalidDataException(String.Format("The checksum byte within the record was not in the expected recognised format, {0}", checksum));
                }

                return retval;
            }
        }

        /// <summary>
        /// Calculates the record checksum as per the Motorola specification
        /// </summary>
        /// <returns>The calculated checksum</returns>
        public byte CalculateCheckSum()
        {
            // The sum is kept in an int and only the low byte of its complement is returned, so
            // carries past 8 bits drop out. Example: a sum of 0x1234 complements to ...EDCB, and
            // 0xCB is returned.
            int checkSum = 0;

            // Add in the byte count
            checkSum += PayloadLength;

            // Add in the address field bytes
            long address = Address;
            // Address bytes are added low byte first, which does not affect the sum. S2 adds 6 / 2
            // = 3 bytes.
            for (int i = 0; i < (AddressLengthForType[(int)RecordType] / 2); ++i)
            {
                checkSum += (int)(address & 0xFF);
                address = address >> 8;
            }

            // Add in the data
            byte[] data = Data();
            for (int i = 0; i < data.Length; ++i )
            {
                checkSum += data[i];
            }

            // Obtain the complement of the sum
            checkSum = ~checkSum;

            return (byte)checkSum;
        }

        /// <summary>
        /// Returns true if this is a valid record (checksum is correct)
        /// </summary>
        public bool CheckSumOk
        {
            get
            {
                return CalculateCheckSum() == CheckSum;
            }
        }        
        
        /// <summary>
        /// Gets a value indicating wether this is a valid record (checksum is correct, record length is OK)
        /// </summary>
        public bool IsValidRecord
        {
            get
            {
                // Check record type is not unkonwn
                if (RecordType == RecordTypes.Unknown)
                {
                    // This is checked first because Address throws for Unknown, whose address
                    // length is 0.
                    return false;
                }

                // Check the length is even and correct
                if (_recordString.Length != ((PayloadLength + 2) * 2))
                {
                    // The record needs two type characters, two count characters and two per
                    // payload byte, so a count of 0x13 needs (19 + 2) * 2 = 42 characters. This
                    // runs before the checksum so that Address, Data and CheckSum read inside the
                    // string. A non-hex count makes PayloadLength throw here instead of returning
                    // false.
                    return false;
                }

                // Check the checksum is ok
                if (!CheckSumOk)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Gets the data within this record
        /// </summary>
        public byte[] Data()
        {
            // S0 uses the same layout, so its header text starts at index 8, after a
            // four-character address.
            byte[] returnData = new byte[DataLength];

            // Get the data characters from within the string
            string dataString = _recordString.Substring(4 + AddressLengthForType[(int)RecordType], DataLength * 2);

            StringBuilder currentBuffer = new StringBuilder(dataString);

            int i = 0;
            while (currentBuffer.Length > 0)
            {
                // The string holds DataLength * 2 characters, so it always splits evenly into
                // pairs.
                string byteVal = currentBuffer.ToString().Substring(0, 2);
                if (!byte.TryParse(byteVal, NumberStyles.HexNumber, null, out returnData[i++]))
                {
                    throw new InvalidDataException(String.Format("A data byte within the record was not in a recognised format, {0}", byteVal));
                }
                currentBuffer.Remove(0, 2);
            }

            return returnData;
        }

        #region constructors

        /// <summary>
        /// An odd-length line throws InvalidDataException here, before IsValidRecord runs, so Load
        /// and Parse report it as that rather than as FileLoadException.
        /// </summary>
        public MotorolaHexRecord(string recordString)
        {
            // Check the record length is even
            if ((recordString.Length % 2) != 0)
            {
                throw new InvalidDataException("The record length is not a multiple of two");
            }

            _recordString = recordString;
        }
        #endregion

        public override string ToString()
        {
            StringBuilder val = new StringBuilder();
            // The address is shown in decimal. An Unknown record throws from Address.
            val.Append(RecordType.ToString()).Append(" - ").Append(Address.ToString());

            return val.ToString();
        }
    }
}
