using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Holds the data records of an Intel Hex file, sorted by address. Load or Parse must run
    /// before any other member, or the others meet a null list.
    /// </summary>
    public class IntelHexFile
    {
        private List<IntelHexRecord> _records;

        /// <summary>
        /// Load and parse a hex file
        /// </summary>
        /// <param name="fileName">Name of the file to be loaded</param>
        public void Load(string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                // Checked first, so a missing file is reported with this message before any
                // reading starts.
                throw new FileNotFoundException(String.Format("The file {0} could not be found", fileName));
            }
            // The base applies to every following data record until the next extended address
            // record replaces it. Data records before any such record use base 0.
            uint baseAddress = 0;
            _records = new List<IntelHexRecord>();
            // Open the file and parse the content
            using (StreamReader reader = File.OpenText(fileName))
            {
                string record;
                while ((record = reader.ReadLine()) != null)
                {
                    // A blank line has even length, so the record constructor throws
                    // InvalidDataException before this validity check is reached.
                    IntelHexRecord theRecord = new IntelHexRecord(record);
                    if (theRecord.IsValidRecord == false)
                    {
                        throw new FileLoadException(String.Format("Failed to load the file {0}; it is not a valid Intel Hex file", fileName.ToLower()));
                    }
                    // Check the record type
                    if (theRecord.RecordType == IntelHexRecord.RecordTypes.ExtendedLinearAddress)
                    {
                        // Extended Linear Address
                        byte[] data = theRecord.Data();
                        // These are the upper 16 bits of a 32-bit address. For example, data 0x00,
                        // 0x08 gives base 0x00080000.
                        baseAddress = ((uint)data[0] << 24) | ((uint)data[1] << 16);
                        // The scheme is static and shared by all instances, and only the static
                        // constructor sets it to Unknown. So one process cannot mix linear and
                        // segmented records, even across files.
                        if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Unknown)
                        {
                            IntelHexRecord.AddressingScheme = IntelHexRecord.AddressingSchemes.Linear;
                        }
                        else if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Segmented)
                        {
                            throw new FileLoadException(String.Format("Failed to load the file {0}; file contains a mixture of addressing modes", fileName.ToLower()));
                        }
                    }
                    else if (theRecord.RecordType == IntelHexRecord.RecordTypes.ExtendedSegmentAddress)
                    {
                        // Extended Segment Address
                        byte[] data = theRecord.Data();
                        // This is the segment value times 16. For example, data 0x12, 0x34 gives
                        // base 0x12340.
                        baseAddress = ((uint)(data[0] << 12) | (uint)(data[1] << 4));
                        if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Unknown)
                        {
                            IntelHexRecord.AddressingScheme = IntelHexRecord.AddressingSchemes.Segmented;
                        }
                        else if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Linear)
                        {
                            throw new FileLoadException(String.Format("Failed to load the file {0}; file contains a mixture of addressing modes", fileName.ToLower()));
                        }
                    }
                    // Only data records are kept; end-of-file and start address records are
                    // dropped. Lines after an end-of-file record are still parsed and checked.
                    if (theRecord.IsDataRecord == true)
                    {
                        // Stored on each record because Address adds it every time it is read.
                        theRecord.BaseAddress = baseAddress;
                        _records.Add(theRecord);
                    }
                }
            }
            // Sort the the records by putting the in address order
            _records.Sort(delegate(IntelHexRecord m1, IntelHexRecord m2) { return m1.Address >= m2.Address ? (m1.Address > m2.Address ? 1 : 0) : -1; });
        }

        /// <summary>
        /// Parse the hex file data; the path for Pocket PC systems
        /// </summary>
        /// <param name="hexFileData">Data from an Intel Hex firmware file</param>
        public void Parse(string hexFileData)
        {
            // The same steps as Load, but from text already in memory, so there is no file check
            // and no file name in the errors.
            _records = new List<IntelHexRecord>();
            using (var stream = new StringReader(hexFileData))
            {
                // Loop through each of the lines of the file (stream)
                string record;
                uint baseAddress = 0;
                while ((record = stream.ReadLine()) != null)
                {
                    IntelHexRecord theRecord = new IntelHexRecord(record);
                    if (theRecord.IsValidRecord == false)
                    {
                        throw new FileLoadException("Failed to load the file; it is not a valid Intel Hex file");
                    }
                    // Uses the same static addressing scheme as Load, so the mixing rule applies
                    // across both methods.
                    if (theRecord.RecordType == IntelHexRecord.RecordTypes.ExtendedLinearAddress)
                    {
                        // Extended Linear Address
                        byte[] data = theRecord.Data();
                        baseAddress = ((uint)data[0] << 24) | ((uint)data[1] << 16);
                        if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Unknown)
                        {
                            IntelHexRecord.AddressingScheme = IntelHexRecord.AddressingSchemes.Linear;
                        }
                        else if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Segmented)
                        {
                            throw new FileLoadException("Failed to load the file; file contains a mixture of addressing modes");
                        }
                    }
                    else if (theRecord.RecordType == IntelHexRecord.RecordTypes.ExtendedSegmentAddress)
                    {
                        // Extended Segment Address
                        byte[] data = theRecord.Data();
                        baseAddress = ((uint)(data[0] << 12) | (uint)(data[1] << 4));
                        if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Unknown)
                        {
                            IntelHexRecord.AddressingScheme = IntelHexRecord.AddressingSchemes.Segmented;
                        }
                        else if (IntelHexRecord.AddressingScheme == IntelHexRecord.AddressingSchemes.Linear)
                        {
                            throw new FileLoadException("Failed to load the file; file contains a mixture of addressing modes");
                        }
                    }
                    if (theRecord.IsDataRecord == true)
                    {
                        theRecord.BaseAddress = baseAddress;
                        _records.Add(theRecord);
                    }
                }
            }
            // Sort the the records by putting the in address order
            _records.Sort(delegate(IntelHexRecord m1, IntelHexRecord m2) { return m1.Address >= m2.Address ? (m1.Address > m2.Address ? 1 : 0) : -1; });
        }

        /// <summary>
        /// Returns the composite length of all the data records
        /// </summary>
        /// <returns></returns>
        public long DataLength()
        {
            // The span from the lowest address to the end of the last sorted record, gaps
            // included. For example, 16 bytes at 0x100 and 8 bytes at 0x200 give 0x108. Needs at
            // least one data record, or the index is out of range.
            return _records[_records.Count - 1].Address + _records[_records.Count - 1].DataLength - _records[0].Address;
        }

        /// <summary>
        /// Returns the initial address in the file's record collection
        /// </summary>
        public long StartAddress
        {
            // Records are sorted in ascending order, so this is the lowest address. An empty list
            // throws.
            get { return _records[0].Address; }
        }

        /// <summary>
        /// Get a data block (array) of a specific size. All block addresses are resolved even if the
        /// the hex file isn't contiguous.
        /// </summary>
        /// <param name="startingAddress">Pointer for the first address in the data block to be fetched</param>
        /// <param name="blockLength">Block length required</param>
        /// <param name="emptyValue">Value for an 'empty' byte</param>
        /// <param name="dataBlock">Returned data array</param>
        /// <param name="removeUsedRecords">Indicates if any part of this record containing the used data should be removed</param>
        /// <returns>False if the block contains only 'empty' values</returns>
        public bool GetDataBlock(long startingAddress, long blockLength, byte emptyValue, out byte[] dataBlock, bool removeUsedRecords)
        {
            // Every element is filled below, either with record bytes or with emptyValue.
            dataBlock = new byte[blockLength];
            // Find the record containing the starting address
            int startRecordIndex = -1;
            // The start is the first record that ends after startingAddress, whether the address
            // falls inside it or in the gap before it.
            for (int i = 0; i < _records.Count; ++i)
            {
                IntelHexRecord record = _records[i];
                if (record.IsDataRecord == true && startRecordIndex == -1)
                {
                    // If the starting pointer is before the end of the record (in it, or in the gap before it),
                    // then use it as the starting index
                    if (startingAddress < (record.Address + record.DataLength))
                    {
                        startRecordIndex = i;
                        break;
                    }
                }
            }
            // Check if the starting address is even vaguely valid
            if (startRecordIndex == -1)
            {
                // It is not, so simply populate the data with empty data until the block is full
                for (int i = 0; i < blockLength; ++i)
                {
                    // No record ends after startingAddress, so the whole block is emptyValue and
                    // the result is false.
                    dataBlock[i] = emptyValue;
                }
                return false;
            }
            // Set the current record object to the current record based on the starting index
            // Start at the specific point in the block, relative to the first block
            int currentRecordIndex = startRecordIndex;
            // Make a pointer for the current index in the data block
            int currentBlockIndex = 0;
            // Make a pointer to the current address of the data within the record
            long currentDataAddress = startingAddress;
            // Get the data from the current record
            byte[] recordData = _records[currentRecordIndex].Data();
            // Kept in a local so the last-record branch can move it to long.MaxValue without
            // changing the list.
            long currentRecordStartAddress = _records[currentRecordIndex].Address;
            int currentRecordLength = _records[currentRecordIndex].DataLength;
            // Check there as data in any of the fields in the data block. If it is not use this to indicate that the returned data block is empty
            bool dataBlockPopulated = false;
            // Index of the last record the loop has moved past. A record still being read when the
            // block fills is not counted.
            int removeEndIndex = -1;
            // Each pass either writes one byte or switches record, so the loop ends once
            // blockLength bytes are written.
            while (currentBlockIndex < blockLength)
            {
                // Check if the data address is within the current record address range
                if (currentDataAddress >= currentRecordStartAddress)
                {
                    // Is it in range 
                    if (currentDataAddress < (currentRecordStartAddress + currentRecordLength))
                    {
                        // In range so populate the data array and increment the data address pointer
                        dataBlock[currentBlockIndex++] = recordData[currentDataAddress - currentRecordStartAddress];
                        ++currentDataAddress;
                        // Indicate that the data block is populated with data - this will become 'sticky'
                        dataBlockPopulated = true;
                        continue;
                    }
                    // Data address is not in range, so need to move to next record
                    else if (currentRecordIndex + 1 < _records.Count)
                    {
                        // Move to the next record
                        removeEndIndex = currentRecordIndex++;
                        // Get from the new record
                        currentRecordStartAddress = _records[currentRecordIndex].Address;
                        currentRecordLength = _records[currentRecordIndex].DataLength;
                        // The new record may start above currentDataAddress. The gap is then
                        // filled with emptyValue below until that start is reached.
                        recordData = _records[currentRecordIndex].Data();
                        continue;
                    }
                    else
                    {
                        // Last record, so set the data address to a high, out of range number, so all the remaining data is marked as emplty
                        currentRecordStartAddress = long.MaxValue;
                        // Every address is below long.MaxValue, so every remaining byte becomes
                        // emptyValue.
                        continue;
                    }
                }
                // Nothing in the range, so fill the data with the empty value
                dataBlock[currentBlockIndex++] = emptyValue;
                // Gap bytes still advance the address, so later record bytes land at their own
                // offset in the block.
                ++currentDataAddress;
            }
            // Check if the records are to be removed
            if (removeUsedRecords == true && removeEndIndex != -1)
            {
                // Example: a block from 0x100 to 0x11F over 16-byte records at 0x100, 0x110 and
                // 0x120 removes only the first record. The second was still being read when the
                // block filled.
                _records.RemoveRange(startRecordIndex, removeEndIndex - startRecordIndex + 1);
            }
            // True if at least one byte came from a record, even if that byte equals emptyValue.
            return dataBlockPopulated;
        }

        private string GetModuleNameFromRecord(MotorolaHexRecord s0Record)
        {
            string moduleName = string.Empty;
            if (s0Record.RecordType == MotorolaHexRecord.RecordTypes.S0 && s0Record.DataLength != 0)
            {
                byte[] data = s0Record.Data();
                StringBuilder buffer = new StringBuilder();
                for (int i = 0; i < s0Record.DataLength; ++i)
                {
                    buffer.Append(((char)data[i]));
                }
                moduleName = buffer.ToString();
            }
            return moduleName;
        }
    }
}
