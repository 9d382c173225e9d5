using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SPFlashPlugIn
{
    public class MotorolaHexFile
    {
        private List<MotorolaHexRecord> _records;

        /// <summary>
        /// Get or sets the module name parsed fromthe file
        /// </summary>
        public string ModuleName { get; private set; }

        /// <summary>
        /// Load and parse a hex file
        /// </summary>
        /// <param name="fileName">Name of the file to be loaded</param>
        public void Load(string fileName)
        {
            // File.Exists also returns false for a path that cannot be accessed, which is then
            // reported as FileNotFoundException.
            if (File.Exists(fileName) == false)
            {
                throw new FileNotFoundException(String.Format("The file {0} could not be found", fileName));
            }
            // This replaces earlier records. A failing line leaves the records read before it in
            // the list.
            _records = new List<MotorolaHexRecord>();
            // Open the file and parse the content
            using (StreamReader reader = File.OpenText(fileName))
            {
                string record;
                while ((record = reader.ReadLine()) != null)
                {
                    MotorolaHexRecord theRecord = new MotorolaHexRecord(record);
                    if (theRecord.IsValidRecord == false)
                    {
                        throw new FileLoadException(String.Format("Failed to load the file {0}; it is not a valid Motorola Hex file", fileName.ToLower()));
                    }
                    if (theRecord.RecordType == MotorolaHexRecord.RecordTypes.S0)
                    {
                        // Header record
                        ModuleName = GetModuleNameFromRecord(theRecord);
                    }
                    else if (theRecord.IsDataRecord == true)
                    {
                        // Only S1 to S3 are kept. The comparer below orders by address and returns
                        // 0 for equal addresses, whose relative order List.Sort does not keep.
                        _records.Add(theRecord);
                    }
                }
                reader.Close();
            }
            // Sort the the records by putting the in address order
            _records.Sort(delegate(MotorolaHexRecord m1, MotorolaHexRecord m2) 
                { return m1.Address >= m2.Address ? (m1.Address > m2.Address ? 1 : 0) : -1; });
        }

        /// <summary>
        /// Parse the hex file data; the path for Pocket PC systems
        /// </summary>
        /// <param name="hexFileData">Data from a Motorola Hex firmware file</param>
        public void Parse(string hexFileData)
        {
            _records = new List<MotorolaHexRecord>();
            using (var stream = new StringReader(hexFileData))
            {
                string record;
                while ((record = stream.ReadLine()) != null)
                {
                    MotorolaHexRecord theRecord = new MotorolaHexRecord(record);
                    if (theRecord.IsValidRecord == false)
                    {
                        throw new FileLoadException(String.Format("Failed to parse the stream as it is not a valid Motorola Hex file"));
                    }
                    // Each S0 line overwrites ModuleName, so the last one wins.
                    if (theRecord.RecordType == MotorolaHexRecord.RecordTypes.S0)
                    {
                        // Header record
                        ModuleName = GetModuleNameFromRecord(theRecord);
                    }
                    else if (theRecord.IsDataRecord == true)
                    {
                        _records.Add(theRecord);
                    }
                }
            }
            // Sort the the records by putting the in address order
            _records.Sort(delegate(MotorolaHexRecord m1, MotorolaHexRecord m2) 
                { return m1.Address >= m2.Address ? (m1.Address > m2.Address ? 1 : 0) : -1; });
        }

        /// <summary>
        /// Returns the composite length of all the data records
        /// </summary>
        /// <returns></returns>
        public long DataLength()
        {
            // Example: a first record at 0x1000 and a 16-byte last record at 0x1FF0 give 0x1000,
            // gaps included. At least one data record is needed.
            return _records[_records.Count - 1].Address + _records[_records.Count - 1].DataLength - _records[0].Address;
        }

        /// <summary>
        /// Returns the initial address in the file's record collection
        /// </summary>
        public long StartAddress
        {
            // Load or Parse must have found at least one data record first.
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
            // A value of -1 sets no limit, so every gap byte gets emptyValue.
            return GetDataBlock(startingAddress, blockLength, emptyValue, out dataBlock, removeUsedRecords, -1);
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
        /// <param name="emptyValueLength">The length of the empty value that should be stored in the data block</param>
        /// <returns>False if the block contains only 'empty' values</returns>
        public bool GetDataBlock(long startingAddress, long blockLength, byte emptyValue, out byte[] dataBlock, bool removeUsedRecords,
            long emptyValueLength)
        {
            dataBlock = new byte[blockLength];
            // Find the record containing the starting address
            int startRecordIndex = -1;
            for (int i = 0; i < _records.Count; ++i)
            {
                var record = _records[i];
                if (record.IsDataRecord == true && startRecordIndex == -1)
                {
                    // If the starting pointer is before the end of the record (in it, or in the gap before it),
                    // then use it as the starting index
                    if (startingAddress < (record.Address + record.DataLength))
                    {
                        // Because the list is sorted, this record either contains startingAddress
                        // or is the first one after the gap it falls in.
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
                    // emptyValueLength is not applied here.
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
            long currentRecordStartAddress = _records[currentRecordIndex].Address;
            int currentRecordLength = _records[currentRecordIndex].DataLength;
            // Check there as data in any of the fields in the data block. If it is not use this to indicate that the returned data block is empty
            bool dataBlockPopulated = false;
            // This holds the index of the last record moved past. The record the block ends in,
            // and the last record in the list, are never removed, so their remaining bytes stay
            // for the next call.
            int removeEndIndex = -1;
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
                        // Changing record consumes no block byte, and the same address is tested
                        // again against the new record.
                        currentRecordLength = _records[currentRecordIndex].DataLength;
                        recordData = _records[currentRecordIndex].Data();
                        continue;
                    }
                    else
                    {
                        // Last record, so set the data address to a high, out of range number, so all the remaining data is marked as emplty
                        currentRecordStartAddress = long.MaxValue;
                        // The first test now always fails, so the remainder of the block goes to
                        // the fill below.
                        continue;
                    }
                }
                // Nothing in the range, so fill the data with the empty value
                if (emptyValueLength == -1 || currentBlockIndex < emptyValueLength)
                {
                    // The limit is a block position: with emptyValueLength 4, gap bytes at index 4
                    // and later stay 0.
                    dataBlock[currentBlockIndex++] = emptyValue;
                }
                else
                {
                    // The byte is left at the 0 the array was allocated with.
                    ++currentBlockIndex;
                }
                ++currentDataAddress;
            }
            // Check if the records are to be removed
            if (removeUsedRecords == true && removeEndIndex != -1)
            {
                // This removes records from the first one used through removeEndIndex, and the
                // list stays sorted.
                _records.RemoveRange(startRecordIndex, removeEndIndex - startRecordIndex + 1);
            }
            return dataBlockPopulated;
        }

        private static string GetModuleNameFromRecord(MotorolaHexRecord s0Record)
        {
            string moduleName = string.Empty;
            if (s0Record.RecordType == MotorolaHexRecord.RecordTypes.S0 && s0Record.DataLength != 0)
            {
                byte[] data = s0Record.Data();
                StringBuilder buffer = new StringBuilder();
                for (int i = 0; i < s0Record.DataLength; ++i)
                {
                    // Each byte maps to the char with the same code; no encoding is applied.
                    buffer.Append(((char)data[i]));
                }
                moduleName = buffer.ToString();
            }
            return moduleName;
        }
    }
}
