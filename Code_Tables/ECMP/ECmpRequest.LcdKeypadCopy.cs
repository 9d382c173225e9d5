using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Code_Tables.ECMP
{
    /// <summary>
    /// A class for constructing and processing ECMP frames for sending requests to a drive or similar device.
    /// </summary>
    public class ECmpRequest
    {
        /// <summary>
        /// A value to be added to request codes to get the corresponding response code.
        /// </summary>
        public const byte ResponseCodeOffset = 128;

        /// <summary>
        /// The last used transaction ID.
        /// </summary>
        private static byte _lastTransactionId = 0;

        /// <summary>
        /// The address scheme to be used for the node address of the destination device.
        /// </summary>
        public AddressingScheme RequestDestAddrScheme { get; protected set; }

        /// <summary>
        /// The node address of the destination device.
        /// </summary>
        public byte RequestDestAddress { get; protected set; }

        /// <summary>
        /// The address scheme to be used for the node address of the sending device.
        /// </summary>
        public AddressingScheme RequestSrcAddrScheme { get; protected set; }

        /// <summary>
        /// The node address of the sending device.
        /// </summary>
        public byte RequestSrcAddress { get; protected set; }

        /// <summary>
        /// The request resource code.
        /// </summary>
        public RequestCode Code { get; protected set; }

        /// <summary>
        /// The transaction ID identifying the request.
        /// </summary>
        public byte TransactionId { get; protected set; }

        /// <summary>
        /// A list of the addresses of special "files" used in the implementation.
        /// </summary>
        public static readonly Dictionary<SpecialFile, string> SpecialFilePaths = new Dictionary<SpecialFile, string>
        {
            { SpecialFile.ParamDbCustomisationTable, "/dbase/custom" },
            { SpecialFile.ParamDb, "/dbase/main" },
            { SpecialFile.VariableMaximums, "/dbase/vmax" },
            { SpecialFile.VariableMinimums, "/dbase/vmin" },
            { SpecialFile.ApplicationFirmware, "/fw/app" },
            { SpecialFile.Bootloader, "/fw/bootldr" },
            { SpecialFile.FileSystem, "/fs/" },
            { SpecialFile.ScopeNn, "/scope/_nn_" },
            { SpecialFile.OptionAppsMenuCustomisationTableNn, "/sys/apps/_nn_" },
            { SpecialFile.MenuCustomisationNn, "/sys/menu/_nn_" },
            { SpecialFile.DerivativeProgramImage, "/sys/prog/deriv" },
            { SpecialFile.UserProgramImage, "/sys/prog/user" },
            { SpecialFile.OptionSetupMenuCustomisationNn, "/sys/setup/_nn_" },
            { SpecialFile.VirtualFileSystem, "/vfs/" }
        };

        /// <summary>
        /// The maximum length of a response from a target device.
        /// </summary>
        public static ushort MaximumResponseLength = 2048;

        /// <summary>
        /// Available ECMP links' addressing schemes.
        /// </summary>
        public enum AddressingScheme
        {
            /// <summary>
            /// The destination device is the target needed for the request.
            /// </summary>
            NoRoute = 0,

            /// <summary>
            /// The destination device sits between the target device and this device.
            /// </summary>
            Intercept = 1,

            /// <summary>
            /// The destination device is the next device on the path to the target.
            /// </summary>
            DefaultRoute = 2,

            /// <summary>
            /// The destination device is a diagnostics port.
            /// </summary>
            Diagnostics = 3,

            /// <summary>
            /// The destination device is specified by name.
            /// </summary>
            Named = 4
        }

        /// <summary>
        /// Available file access modes.
        /// </summary>
        public enum FileAccessMode
        {
            /// <summary>
            /// Get basic information about a file rather than accessing the contents.
            /// </summary>
            Information = 0,

            /// <summary>
            /// Read an existing file.
            /// </summary>
            Read = 1,

            /// <summary>
            /// Create a new file.
            /// </summary>
            Create = 2,

            /// <summary>
            /// Create a new file or append to an existing file.
            /// </summary>
            Append = 3,

            /// <summary>
            /// Read an existing file, making the read operation non-blocking.
            /// </summary>
            NonBlockingRead = 0x80,

            /// <summary>
            /// Create a new file, making the create operation non-blocking.
            /// </summary>
            NonBlockingCreate = 0x81,

            /// <summary>
            /// Create a new file or append to an existing file, making the append operation non-blocking.
            /// </summary>
            NonBlockingAppend = 0x82
        }

        /// <summary>
        /// Available attributes for file info requests.
        /// </summary>
        public enum FileInfoAttributes
        {
            /// <summary>
            /// Length of file in bytes.
            /// </summary>
            FileLength = 0x00,

            /// <summary>
            /// Output whether file header CRC is correct boolean (0/1).
            /// </summary>
            Integrity = 0x01,

            /// <summary>
            /// Output CRC32 checksum of opened file.
            /// </summary>
            Crc32 = 0x02
        }

        /// <summary>
        /// A list of ECMP status codes.
        /// </summary>
        public enum FileStatus
        {
            /// <summary>
            /// Zero and positive values report progress or success, and negative values are errors.
            /// Ok, OkMoreData and OkEof take 1, 2 and 3 implicitly.
            /// </summary>
            Processing = 0,
            Ok,
            OkMoreData,
            OkEof,
            InvalidFileHandle = -1,
            OperationBlocked = -2,
            UnsupportedBlockingMode = -3,
            NoOperationInProgress = -4,
            FileNotFound = -5,
            ReadOnly = -6,
            WriteOnly = -7,
            CreateFailed = -8,
            NoMoreData = -9,
            WrongMode = -10,
            TooBig = -11,
            Protected = -12,
            CrcError = -13,
            InvalidLength = -14,
            TooManyOpenFilesError = -15,
            InvalidFile = -16,
            InvalidRequest = -17
        }

        /// <summary>
        /// A list of ECMP request codes.
        /// </summary>
        public enum RequestCode
        {
            /// <summary>
            /// Request codes stay below 0x80 because the response code is the request code plus
            /// ResponseCodeOffset. For example, FileOpen 0x20 is answered with 0xA0.
            /// </summary>
            Identify = 0x00,
            Info = 0x01,
            Interrogate = 0x02,
            Reset = 0x03,

            Read = 0x10,
            ReadWithType = 0x11,
            Write = 0x12,
            ObjectInfo = 0x13,
            GetNextObject = 0x14,

            FileOpen = 0x20,
            FileRead = 0x21,
            FileWrite = 0x22,
            FileClose = 0x23,
            FileInfo = 0x24,
            FileDelete = 0x25,
            FileState = 0x26,

            SyncInfo = 0x30,
            CyclicLink = 0x31,

            Discovery = 0x40,
            Topology = 0x41,

            Socket = 0x50,
            Ethernet = 0x51,

            RunControl = 0x60,
            RunStatus = 0x61,

            CyclicFrame = 0x70,
            NestFrame = 0x71,
            RouteFrame = 0x72,
            TunnelFrame = 0x73,

            Error = 0x7d,
            Diagnostics = 0x7e,
            Reserved = 0x7f
        }

        /// <summary>
        /// Available response statuses.
        /// </summary>
        public enum ResponseStatus
        {
            /// <summary>
            /// The request was processed successfully and the response returned in full.
            /// </summary>
            Ok = 0,

            /// <summary>
            /// The request succeeded but additional chunked responses will follow.
            /// </summary>
            OkChunksToFollow = 1,

            /// <summary>
            /// The device is still processing the request. The request should be sent again to collect the response.
            /// </summary>
            ProcessingRequest = 2,

            /// <summary>
            /// No slave ECMP instance is available within the caller firmware or targeted external context.
            /// </summary>
            SlaveNotReady = -1,

            /// <summary>
            /// The request frame is too long to fit within the receiving device s receive buffer.
            /// </summary>
            RequestTooLong = -2,

            /// <summary>
            /// The client or slave has lost track of the data/request sequence number or the slave is busy.
            /// </summary>
            ChunkingError = -3
        }

        /// <summary>
        /// A list of special files used in an ECMP implementation.
        /// </summary>
        public enum SpecialFile
        {
            /// <summary>
            /// Parameter database customisation table.
            /// </summary>
            ParamDbCustomisationTable,

            /// <summary>
            /// Parameter database.
            /// </summary>
            ParamDb,

            /// <summary>
            /// Variable maximum value database.
            /// </summary>
            VariableMaximums,

            /// <summary>
            /// Variable minimum value database.
            /// </summary>
            VariableMinimums,

            /// <summary>
            /// Application firmware image.
            /// </summary>
            ApplicationFirmware,

            /// <summary>
            /// Bootloader firmware image.
            /// </summary>
            Bootloader,

            /// <summary>
            /// File system.
            /// </summary>
            FileSystem,

            /// <summary>
            /// Oscilloscope waveform customisation table.
            /// </summary>
            ScopeNn,

            /// <summary>
            /// Option apps menu customisation table.
            /// </summary>
            OptionAppsMenuCustomisationTableNn,

            /// <summary>
            /// Menu customisation table.
            /// </summary>
            MenuCustomisationNn,

            /// <summary>
            /// A derivative application image.
            /// </summary>
            DerivativeProgramImage,

            /// <summary>
            /// A user application image.
            /// </summary>
            UserProgramImage,

            /// <summary>
            /// Option setup menu customisation table.
            /// </summary>
            OptionSetupMenuCustomisationNn,

            /// <summary>
            /// Virtual file system.
            /// </summary>
            VirtualFileSystem
        }

        /// <summary>
        /// Replaces the "_nn_" in an ECMP file path with an integer value.
        /// </summary>
        /// <param name="path">The ECMP file path to correct.</param>
        /// <param name="number">The value to replace "_nn_" with.</param>
        /// <returns>The corrected ECMP file path.</returns>
        public static String CreateEcmpFilePath(String path, Int32 number)
        {
            // Only paths ending in "_nn_" are changed, and every "_nn_" is replaced: "/scope/_nn_"
            // with 3 gives "/scope/3". Other paths come back unchanged.
            if (path.EndsWith("_nn_"))
            {
                return path.Replace("_nn_", number.ToString());
            }
            return path;
        }

        /// <summary>
        /// Creates a file open request.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="filePath">The path to the file to be opened.</param>
        /// <param name="accessMode">The operation to be performed on the file.</param>
        public void CreateFileOpenRequest(Stream stream, String filePath, FileAccessMode accessMode)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            // Code is stored so that ProcessResponse can check the response code and choose the
            // parser. Each Create...Request call overwrites it.
            Code = RequestCode.FileOpen;
            stream.WriteByte((Byte)RequestCode.FileOpen); // Code
            stream.WriteByte((Byte)0); // Number of attributes
            stream.WriteByte((Byte)accessMode);
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            Int16 length = (Int16)filePath.Length;
            // The path length is written high byte first, followed by one byte per char.
            stream.WriteByte((Byte)(length >> 8));
            stream.WriteByte((Byte)(length & 0xff));
            // Each char is narrowed to its low 8 bits, so only characters up to U+00FF arrive
            // unchanged. The byte count matches the length written above.
            foreach (Byte character in filePath)
            {
                stream.WriteByte(character);
            }
        }

        /// <summary>
        /// Creates a file close request.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="fileHandle">The file handle returned by the file open request.</param>
        /// <param name="dataLength">The octet length of the file.</param>
        /// <param name="crc">The file's 32-bit CRC.</param>
        public void CreateFileCloseRequest(Stream stream, UInt16 fileHandle, UInt32 dataLength, UInt32 crc)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            Code = RequestCode.FileClose;
            stream.WriteByte((Byte)RequestCode.FileClose); // Code
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            // The file handle is sent high byte first: 0x0102 goes out as 01 02.
            stream.WriteByte((Byte)(fileHandle >> 8));
            stream.WriteByte((Byte)(fileHandle & 0xff));
            // On a little-endian host, taking index 3 - i emits the most significant byte first.
            // For example, 0x00001000 goes out as 00 00 10 00.
            for (Int32 i = 0; i < 4; ++i)
            {
                stream.WriteByte(BitConverter.GetBytes(dataLength)[3 - i]);
            }
            for (Int32 i = 0; i < 4; ++i)
            {
                stream.WriteByte(BitConverter.GetBytes(crc)[3 - i]);
            }
        }

        /// <summary>
        /// Creates a file read request.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="fileHandle">The file handle returned by the file open request.</param>
        /// <param name="bytesToRead">The number of bytes to read.</param>
        public void CreateFileReadRequest(Stream stream, UInt16 fileHandle, UInt16 bytesToRead)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            Code = RequestCode.FileRead;
            stream.WriteByte((Byte)RequestCode.FileRead); // Code
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            stream.WriteByte((Byte)(fileHandle >> 8));
            stream.WriteByte((Byte)(fileHandle & 0xff));
            stream.WriteByte((Byte)(bytesToRead >> 8));
            stream.WriteByte((Byte)(bytesToRead & 0xff));
        }

        /// <summary>
        /// Creates a file write request.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="fileHandle">The file handle returned by the file open request.</param>
        /// <param name="dataLength">The size of data total to be written.</param>
        /// <param name="data">An array of data to be written.</param>
        public void CreateFileWriteRequest(Stream stream, UInt16 fileHandle, UInt16 dataLength, Byte[] data)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            Code = RequestCode.FileWrite;
            stream.WriteByte((Byte)RequestCode.FileWrite); // Code
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            stream.WriteByte((Byte)(fileHandle >> 8));
            stream.WriteByte((Byte)(fileHandle & 0xff));
            stream.WriteByte((Byte)(dataLength >> 8));
            stream.WriteByte((Byte)(dataLength & 0xff));
            // Exactly dataLength bytes are sent, not data.Length. The array must hold at least
            // dataLength elements or the loop throws IndexOutOfRangeException.
            for (Int32 i = 0; i < dataLength; ++i)
            {
                stream.WriteByte(data[i]);
            }
        }

        /// <summary>
        /// Creates a file info request
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="fileHandle">The file handle to be returned by the file open request.</param>
        /// <param name="attributes">A list of attributes to be requested.</param>
        public void CreateFileInfoRequest(Stream stream, UInt16 fileHandle, FileInfoAttributes[] attributes)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }
            Code = RequestCode.FileInfo;
            stream.WriteByte((Byte)RequestCode.FileInfo); // Code
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            stream.WriteByte((Byte)(fileHandle >> 8));
            stream.WriteByte((Byte)(fileHandle & 0xff));
            // The attribute count takes one byte, so it only matches the entries that follow when
            // the array holds at most 255 attributes.
            stream.WriteByte((Byte)attributes.Length);
            foreach (FileInfoAttributes attribute in attributes)
            {
                stream.WriteByte((Byte)attribute);
            }
        }

        /// <summary>
        /// Creates a file delete request.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="fileHandle">The file handle returned by the file open request.</param>
        public void CreateFileDeleteRequest(Stream stream, UInt16 fileHandle)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            Code = RequestCode.FileDelete;
            stream.WriteByte((Byte)RequestCode.FileDelete); // Code
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            stream.WriteByte((Byte)(fileHandle >> 8));
            stream.WriteByte((Byte)(fileHandle & 0xff));
        }

        /// <summary>
        /// Creates a file state request.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="fileHandle">The file handle returned by the file open request.</param>
        public void CreateFileStateRequest(Stream stream, UInt16 fileHandle)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            Code = RequestCode.FileState;
            stream.WriteByte((Byte)RequestCode.FileState); // Code
            stream.WriteByte((Byte)0); // Option flags (currently unused)
            stream.WriteByte((Byte)(fileHandle >> 8));
            stream.WriteByte((Byte)(fileHandle & 0xff));
        }

        /// <summary>
        /// Private constructor.
        /// </summary>
        /// <param name="transactionId">The transaction ID set in the request frame.</param>
        private ECmpRequest(Byte transactionId)
        {
            // The constructor is private so that every instance comes from Create, which writes
            // the frame header and assigns the transaction ID.
            TransactionId = transactionId;
        }

        /// <summary>
        /// Creates a request object and populates the beginning of the request with the initial necessary details.
        /// </summary>
        /// <param name="stream">The stream to write the request to.</param>
        /// <param name="destAddrScheme">The addressing scheme of the destination device.</param>
        /// <param name="destAddress">The node address of the destination device.</param>
        /// <param name="srcAddrScheme">The address scheme of the sending device.</param>
        /// <param name="srcAddress">The node address of the sending device.</param>
        /// <returns>An ECMP Request object.</returns>
        public static ECmpRequest Create(Stream stream, AddressingScheme destAddrScheme, Byte destAddress, AddressingScheme srcAddrScheme, Byte srcAddress)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            stream.WriteByte((Byte)destAddrScheme);
            // Only DefaultRoute and Diagnostics carry an address byte after the scheme.
            // ProcessResponse reads addresses under the same rule (schemes 2 and 3).
            if (destAddrScheme == AddressingScheme.DefaultRoute || destAddrScheme == AddressingScheme.Diagnostics)
            {
                stream.WriteByte(destAddress);
            }
            stream.WriteByte((Byte)srcAddrScheme);
            if (srcAddrScheme == AddressingScheme.DefaultRoute || srcAddrScheme == AddressingScheme.Diagnostics)
            {
                stream.WriteByte(srcAddress);
            }
            // The transaction ID is static, so it is shared by all requests in the process. It
            // wraps from 255 to 1, so 0 is never sent.
            if (++_lastTransactionId == 0)
            {
                _lastTransactionId = 1;
            }
            stream.WriteByte(_lastTransactionId);
            // The maximum response length goes out high byte first: 2048 is sent as 0x08 0x00.
            stream.WriteByte((Byte)(MaximumResponseLength >> 8));
            stream.WriteByte((Byte)(MaximumResponseLength & 0xff));

            // The addresses and schemes are stored even when no address byte was written, because
            // ProcessResponse compares against them.
            return new ECmpRequest(_lastTransactionId)
                {
                    RequestDestAddress = destAddress,
                    RequestDestAddrScheme = destAddrScheme,
                    RequestSrcAddress = srcAddress,
                    RequestSrcAddrScheme = srcAddrScheme
                };
        }

        /// <summary>
        /// Processes a response from a file request.
        /// </summary>
        /// <param name="stream">The stream read from to get the response.</param>
        /// <param name="responseData">The response data, if there was any.</param>
        /// <returns>The response status.</returns>
        public ResponseStatus ProcessResponse(Stream stream, out ECmpFileStatusResponse responseData)
        {
            // The response header has the same layout as the request header, with source and
            // destination swapped.
            Int32 srcAddr, destAddr;
            Int32 destAddrScheme = stream.ReadByte();
            // A scheme with no address byte yields address 0.
            if (destAddrScheme == 2 || destAddrScheme == 3)
            {
                destAddr = stream.ReadByte();
            }
            else
            {
                destAddr = 0;
            }
            Int32 srcAddrScheme = stream.ReadByte();
            if (srcAddrScheme == 2 || srcAddrScheme == 3)
            {
                srcAddr = stream.ReadByte();
            }
            else
            {
                srcAddr = 0;
            }
            Int32 transactionId = stream.ReadByte();
            Int32 status = stream.ReadByte();
            Int32 bufferSize = stream.ReadByte();

            // ReadByte returns -1 at end of stream, so any missing header byte is caught here
            // before the comparisons below.
            if (transactionId == -1 || destAddr == -1 || destAddrScheme == -1 || srcAddr == -1 || srcAddrScheme == -1 || status == -1
                || bufferSize == -1)
            {
                throw new InvalidDataException("Response too short");
            }

            // The responder's source must be our destination and its destination our source.
            // Because schemes without an address byte parse as 0, such requests must have been
            // created with address 0 to pass.
            if (RequestDestAddress != srcAddr)
            {
                throw new InvalidDataException("Source address mismatch in response");
            }
            if ((Int32)RequestDestAddrScheme != srcAddrScheme)
            {
                throw new InvalidDataException("Source address scheme mismatch in response");
            }
            if ((Int32)RequestSrcAddrScheme != destAddrScheme)
            {
                throw new InvalidDataException("Destination address scheme mismatch in response");
            }
            if (RequestSrcAddress != destAddr)
            {
                throw new InvalidDataException("Destination address mismatch in response");
            }
            // Rejects a response that belongs to a different request.
            if (TransactionId != transactionId)
            {
                throw new InvalidDataException("Transaction ID mismatch in response");
            }

            // Casting through sbyte maps 0xFF to -1 (SlaveNotReady), 0xFE to -2 and 0xFD to -3.
            ResponseStatus responseStatus = (ResponseStatus)(sbyte)status;
            // The body is parsed only for Ok. Every other status, including OkChunksToFollow,
            // returns null responseData.
            if (responseStatus == ResponseStatus.Ok)
            {
                Int32 code = stream.ReadByte();
                Int32 data = stream.ReadByte();
                if (code == -1 || data == -1)
                {
                    throw new InvalidDataException("Response too short");
                }
                // For example, a FileRead request (0x21) must be answered with code 0xA1 (161).
                if (code - ResponseCodeOffset != (Int32)Code)
                {
                    throw new InvalidDataException("Unexpected response code for transaction");
                }

                // If no Create...Request was called on this instance, Code is still Identify,
                // which CreateResponseObject rejects.
                responseData = CreateResponseObject(stream, Code);
            }
            else
            {
                responseData = null;
            }
            return responseStatus;
        }

        /// <summary>
        /// Maps the stored request code to its response parser. FileOpen returns 16-bit data,
        /// FileRead returns a byte array, and write, close, delete and state return status only.
        /// Any other code throws InvalidOperationException.
        /// </summary>
        private static ECmpFileStatusResponse CreateResponseObject(Stream stream, RequestCode code)
        {
            switch (code)
            {
            case RequestCode.FileOpen:
                return ECmpFileResponseWith16BitData.CreateFromStream(stream);
            case RequestCode.FileRead:
                return ECmpFileResponseWithDataArray.CreateFromStream(stream);
            case RequestCode.FileWrite:
            case RequestCode.FileClose:
            case RequestCode.FileDelete:
            case RequestCode.FileState:
                return ECmpFileStatusResponse.CreateFromStream(stream);
            default:
                throw new InvalidOperationException(String.Format("Response for request code {0} not implemented yet", code));
            }
        }
    }
}
