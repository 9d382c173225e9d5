using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RatingTableUpdater.ECMP
{
    /// <summary>
    /// Builds ECMP request bodies into a stream and checks the reply. Each instance keeps the
    /// addresses, transaction ID and last request code, which ProcessResponse checks the reply
    /// against.
    /// </summary>
    public class ECmpRequest
    {
        /// <summary>
        /// Command length used when the response is a variable length response
        /// </summary>
        public const int VariableDataLength = -1;

        /// <summary>
        /// Offset used to test for response status within response command code
        /// </summary>
        public const byte ResponseCodeOffset = 128;

        /// <summary>
        /// Shared by every instance and advanced once per Create, so IDs are unique only within one
        /// run of 255 requests.
        /// </summary>
        private static byte _lastTransactionId;

        /// <summary>
        /// Gets the current request scheme used for destination address.
        /// </summary>
        public AddressingScheme RequestDestAddrScheme { get; protected set; }

        /// <summary>
        /// Gets the current request destination address being used.
        /// </summary>
        public byte RequestDestAddress { get; protected set; }

        /// <summary>
        /// Gets the current request scheme used for source address.
        /// </summary>
        public AddressingScheme RequestSrcAddrScheme { get; protected set; }

        /// <summary>
        /// Gets the current request source address.
        /// </summary>
        public byte RequestSrcAddress { get; protected set; }

        /// <summary>
        /// The commands being requested.
        /// </summary>
        public RequestCode Code { get; protected set; }

        /// <summary>
        /// The transaction ID of the ECmp request.
        /// </summary>
        public byte TransactionId { get; protected set; }

        /// <summary>
        /// This method creates an ECMP message body as data to the specified
        /// memory stream for retrieving the specified menu and parameter
        /// accessed with the specified data type, using the IO Mapping
        /// addressing scheme.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="menu">
        /// The menu that will be accessed.
        /// </param>
        /// <param name="parameter">
        /// The parameter in the menu that will be accessed.
        /// </param>
        public void CreateReadRequest(Stream stream, ushort menu, ushort parameter)
        {
            // Every Create method records its code here, and ProcessResponse uses the most recent
            // one to check and parse the reply.
            Code = RequestCode.Read;

            stream.WriteByte((byte)RequestCode.Read);
            stream.WriteByte(0);

            stream.WriteByte(0);
            stream.WriteByte(1);
            // Example: menu 98, parameter 61 are written as 00 62 00 3D after the four leading
            // bytes.
            stream.WriteByte((byte)(menu >> 8)); // forced truncation of 00
            stream.WriteByte((byte)(menu));      // forced truncation of 00
            stream.WriteByte((byte)(parameter >> 8));
            stream.WriteByte((byte)(parameter));
        }

        /// <summary>
        /// This method is used to create the filenames of special filenames
        /// that contain an parameterized or indexed filename.  It checks the
        /// specified path and number to see whether it is in standard form
        /// with the _nn_ syntax that is used to indicate a filename that takes
        /// an parameter as part of its name.
        /// </summary>
        /// <param name="path">The path of the filename with the _nn_.</param>
        /// <param name="number">The number.</param>
        /// <returns>The file path which has been modified to include the correct string.</returns>
        public static string CreateEcmpFilePath(string path, int number)
        {
            // Only a path ending in "_nn_" is rewritten. Example: "/scope/_nn_" with 3 gives
            // "/scope/3". "/fs/" is returned unchanged. A null path throws NullReferenceException.
            if (path.EndsWith("_nn_"))
            {
                return path.Replace("_nn_", number.ToString(CultureInfo.InvariantCulture));
            }

            return path;
        }

        /// <summary>
        /// Body layout: request code, 0, then the reset type byte.
        /// </summary>
        public void CreateResetRequest(Stream stream, byte resetType)
        {
            Code = RequestCode.Reset;

            stream.WriteByte((byte)RequestCode.Reset);
            stream.WriteByte(0x00);
            stream.WriteByte(resetType);
        }

        /// <summary>
        /// This method creates an ECMP message body as data to the specified
        /// memory stream for opening a file on the slave with the specified
        /// file path and access mode.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="filePath">
        /// The path and name of the file to access.
        /// </param>
        /// <param name="accessMode">
        /// The access mode being requested (read/write etc).
        /// </param>
        public void CreateFileOpenRequest(Stream stream, string filePath,
            FileAccessMode accessMode)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Code = RequestCode.FileOpen;

            stream.WriteByte((byte)RequestCode.FileOpen);
            stream.WriteByte(0);
            stream.WriteByte((byte)accessMode);
            stream.WriteByte(0);

            // A null filePath throws NullReferenceException here. Each character is then written
            // as its low 8 bits, one byte per character, so this count equals the bytes sent.
            // Example: "/fw/app" gives length bytes 00 07.
            var filePathLength = (short)filePath.Length;

            // MSB first
            stream.WriteByte((byte)(filePathLength >> 8));
            stream.WriteByte((byte)(filePathLength & 0xFF));

            // write the file path
            foreach (var c in filePath)
            {
                stream.WriteByte((byte)c);
            }
        }

        /// <summary>
        /// This method creates an ECMP message body as data to the specified
        /// memory stream for closing a file on the slave with the specified
        /// file handle and parameters.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="fileHandle">
        /// The handle of the open file.
        /// </param>
        /// <param name="dataLength">
        /// The length of the data in the file.
        /// </param>
        /// <param name="crc">
        /// The CRC of the file data.
        /// </param>
        public void CreateFileCloseRequest(Stream stream, ushort fileHandle, uint dataLength, uint crc)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Code = RequestCode.FileClose;

            stream.WriteByte((byte)RequestCode.FileClose);
            stream.WriteByte(0);

            // MSB first
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)(fileHandle & 0xFF));

            // write the data length in 4 bytes MSB first
            for (int i = 0; i < 4; i++)
            {
                // Taking BitConverter bytes 3 down to 0 gives most significant first on a
                // little-endian host. Example: 0x00001234 is written as 00 00 12 34.
                stream.WriteByte(BitConverter.GetBytes(dataLength)[3 - i]);
            }

            // write the CRC in 4 bytes MSB first
            for (int i = 0; i < 4; i++)
            {
                stream.WriteByte(BitConverter.GetBytes(crc)[3 - i]);
            }
        }

        /// <summary>
        /// This method creates an ECMP message body as data to the specified
        /// memory stream for reading a file on the slave with the specified
        /// file handle and parameters.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="fileHandle">
        /// The handle of the open file.
        /// </param>
        /// <param name="bytesToRead">
        /// The number of bytes to read from the file.
        /// </param>
        public void CreateFileReadRequest(Stream stream, ushort fileHandle, ushort bytesToRead)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Code = RequestCode.FileRead;

            stream.WriteByte((byte)RequestCode.FileRead);
            stream.WriteByte(0);

            // MSB first
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)(fileHandle & 0xFF));

            // MSB first
            stream.WriteByte((byte)(bytesToRead >> 8));
            // bytesToRead is the count requested. The reply data comes back as an array read by
            // ECmpFileResponseWithDataArray.
            stream.WriteByte((byte)(bytesToRead & 0xFF));
        }

        /// <summary>
        /// This method creates an ECMP message body as data to the specified
        /// memory stream for writing a file on the slave with the specified
        /// file handle and parameters.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="fileHandle">
        /// The handle of the open file.
        /// </param>
        /// <param name="dataLength">
        /// The number of bytes to write to the file.
        /// </param>
        /// <param name="data">
        /// The data to write.
        /// </param>
        public void CreateFileWriteRequest(Stream stream, ushort fileHandle,
            ushort dataLength, byte[] data)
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

            stream.WriteByte((byte)RequestCode.FileWrite);
            stream.WriteByte(0);

            // MSB first
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)(fileHandle & 0xFF));

            // MSB first
            stream.WriteByte((byte)(dataLength >> 8));
            stream.WriteByte((byte)(dataLength & 0xFF));

            // write the data
            for (int i = 0; i < dataLength; i++)
            {
                // Exactly dataLength bytes are sent. Extra bytes in data are ignored. If data is
                // shorter, IndexOutOfRangeException is thrown after part of the request is already
                // in the stream.
                stream.WriteByte(data[i]);
            }
        }

        /// <summary>
        /// Body layout: code, 0, handle MSB and LSB, attribute count, then one byte per attribute.
        /// </summary>
        public void CreateFileInfoRequest(Stream stream, ushort fileHandle,
            FileInfoAttributes[] attributes)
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

            stream.WriteByte((byte)RequestCode.FileInfo);
            stream.WriteByte(0);

            // MSB first
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)(fileHandle & 0xFF));

            // The count takes one byte, so it only matches the list for up to 255 attributes.
            stream.WriteByte((byte)attributes.Length);

            foreach (var attribute in attributes)
            {
                stream.WriteByte((byte)attribute);
            }
        }

        /// <summary>
        /// Body layout: code, 0, handle MSB and LSB. The reply is parsed as a file status.
        /// </summary>
        public void CreateFileDeleteRequest(Stream stream, ushort fileHandle)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Code = RequestCode.FileDelete;

            stream.WriteByte((byte)RequestCode.FileDelete);
            stream.WriteByte(0);

            //MSB first
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)(fileHandle & 0xFF));
        }

        /// <summary>
        /// Same layout as the delete request, differing only in the code byte.
        /// </summary>
        public void CreateFileStateRequest(Stream stream, ushort fileHandle)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Code = RequestCode.FileState;

            stream.WriteByte((byte)RequestCode.FileState);
            stream.WriteByte(0);

            //MSB first
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)(fileHandle & 0xFF));
        }

        /// <summary>
        /// This method creates an ECMP message body as data to the specified
        /// memory stream for performing an identify operation on the slave device.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="attribiute">
        /// The attribiute to get detail for from the target device.
        /// </param>
        public void CreateIdentifyRequest(Stream stream, IdentifyAttributes attribiute)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            Code = RequestCode.Identify;

            stream.WriteByte((byte)RequestCode.Identify);
            stream.WriteByte(0);
            // Layout is code, 0, 1, attribute, so exactly one attribute is asked per request.
            stream.WriteByte(1);
            stream.WriteByte((byte)attribiute);
        }
        #region Request methods

        /// <summary>
        /// Private so requests only come from Create, which writes the header and assigns the
        /// transaction ID together.
        /// </summary>
        private ECmpRequest(byte transactionId)
        {
            TransactionId = transactionId;
        }

        /// <summary>
        /// This method creates an ECMP header 4 bytes wide with the next
        /// transaction Id for the stream.  It increments the transaction Id
        /// so that its value is unique.
        /// </summary>
        /// <param name="stream">
        /// The stream where the request data will be added.
        /// </param>
        /// <param name="destAddrScheme">
        /// The addressing scheme to use for the destination address.
        /// </param>
        /// <param name="destAddress">
        /// The destination address to send the request to.
        /// </param>
        /// <param name="srcAddrScheme">
        /// The addressing scheme to use for the source address.
        /// </param>
        /// <param name="srcAddress">
        /// The source address.
        /// </param>
        /// <returns>
        /// An ECmpRequest represting this request.
        /// </returns>
        public static ECmpRequest Create(Stream stream, AddressingScheme destAddrScheme,
            byte destAddress, AddressingScheme srcAddrScheme, byte srcAddress)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Header layout: destination scheme, optional destination address, source scheme,
            // optional source address, transaction ID, then maximum response length MSB first.
            // Example: DefaultRoute to 1 from NoRoute gives 02 01 00 id 01 80, since 384 is
            // 0x0180.
            stream.WriteByte((byte)destAddrScheme);

            if (destAddrScheme == AddressingScheme.DefaultRoute
                || destAddrScheme == AddressingScheme.Diagnostics)
            {
                stream.WriteByte(destAddress);
            }

            stream.WriteByte((byte)srcAddrScheme);

            if (srcAddrScheme == AddressingScheme.DefaultRoute
                || srcAddrScheme == AddressingScheme.Diagnostics)
            {
                stream.WriteByte(srcAddress);
            }

            // After 255 the byte wraps to 0 and is forced to 1, so IDs cycle 1..255 and 0 is never
            // sent.
            if (++_lastTransactionId == 0)
            {
                _lastTransactionId = 1;
            }

            stream.WriteByte(_lastTransactionId);
            stream.WriteByte((byte)(MaximumResponseLength >> 8));
            stream.WriteByte((byte)(MaximumResponseLength & 0xFF));

            // Addresses are stored even when the scheme did not write them. The reply reads such
            // an address as 0, so pass 0 for schemes without an address byte or the reply check
            // fails.
            var request = new ECmpRequest(_lastTransactionId);
            request.RequestDestAddress = destAddress;
            request.RequestDestAddrScheme = destAddrScheme;
            request.RequestSrcAddress = srcAddress;
            request.RequestSrcAddrScheme = srcAddrScheme;

            return request;
        }
        #endregion

        /// <summary>
        /// Processes the response from the ECMP slave device.
        /// </summary>
        /// <param name="stream">
        /// The stream containing the response from the slave.
        /// </param>
        /// <param name="responseData">
        /// When the method returns, contains the response data.
        /// </param>
        /// <returns>
        /// The response status from the slave.
        /// </returns>
        public ResponseStatus ProcessResponse(Stream stream, out object responseData)
        {
            // The reply swaps the roles: its destination must be our source and its source our
            // destination.
            int destAddrScheme =  stream.ReadByte();
            int destAddr = destAddrScheme == (int)AddressingScheme.DefaultRoute
                || destAddrScheme == (int)AddressingScheme.Diagnostics 
                ? stream.ReadByte() : 0;

            int srcAddrScheme = stream.ReadByte();
            int srcAddr = srcAddrScheme == (int)AddressingScheme.DefaultRoute
                || srcAddrScheme == (int)AddressingScheme.Diagnostics
                ? stream.ReadByte() : 0;

            int transactionId = stream.ReadByte();
            int statusCode = stream.ReadByte();
            int responseLength = stream.ReadByte();

            // ReadByte returns -1 at end of stream. All header bytes are read first and checked
            // together, so a truncated reply throws before any address check.
            if (transactionId == -1 || destAddr == -1 || destAddrScheme == -1
                || srcAddr == -1 || srcAddrScheme == -1 || statusCode == -1
                || responseLength == -1)
            {
                throw new InvalidDataException("Response too short");
            }

            if (RequestDestAddress != srcAddr)
            {
                throw new InvalidDataException("Source address mismatch in response");
            }

            if ((int)RequestDestAddrScheme != srcAddrScheme)
            {
                throw new InvalidDataException("Source address scheme mismatch in response");
            }

            if ((int)RequestSrcAddrScheme != destAddrScheme)
            {
                throw new InvalidDataException("Destination address scheme mismatch in response");
            }

            if (RequestSrcAddress != destAddr)
            {
                throw new InvalidDataException("Destination address mismatch in response");
            }

            if (TransactionId != transactionId)
            {
                throw new InvalidDataException("Transaction ID mismatch in response");
            }

            // The status is a signed byte, so 0xFF becomes -1 (SlaveNotReady) rather than 255.
            var responseStatus = (ResponseStatus)(sbyte)statusCode;

            // If status otherwise ok, need to process authored response
            if (responseStatus == ResponseStatus.Ok)
            {
                // The reply code is the request code plus 128. Example: FileOpen 0x20 answers
                // 0xA0.
                var responseCode = stream.ReadByte();
                var responseDataLength = stream.ReadByte();
                if (responseCode == -1 || responseDataLength == -1)
                {
                    throw new InvalidDataException("Response too short");
                }

                // If the parsed response doesn't match the original, throw exception
                if (responseCode - ResponseCodeOffset != (int)Code)
                {
                    throw new InvalidDataException(
                        "Unexpected response code for transaction");
                }

                // Parsing follows the last Create method called on this instance, so one instance
                // should carry one request at a time.
                responseData = CreateResponseObject(stream, Code);
            }
            else
            {
                // Every status other than Ok, including OkChunksToFollow and ProcessingRequest,
                // reads nothing past the header and gives null data.
                responseData = null;
            }

            return responseStatus;
        }

        /// <summary>
        /// Creates the response object based on the request previously made.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="code">The request code.</param>
        /// <returns></returns>
        private static object CreateResponseObject(Stream stream, RequestCode code)
        {
            switch (code)
            {
                case RequestCode.Read:
                    return ECmpReadResponse.CreateFromStream(stream);

                case RequestCode.FileOpen:
                    return ECmpFileResponseWith16BitData.CreateFromStream(stream);

                case RequestCode.FileRead:
                    return ECmpFileResponseWithDataArray.CreateFromStream(stream);

                case RequestCode.FileWrite:
                // These four requests share the same status-only reply layout.
                case RequestCode.FileClose:
                case RequestCode.FileDelete:
                case RequestCode.FileState:
                    return ECmpFileStatusResponse.CreateFromStream(stream);

                case RequestCode.Reset:
                    return ECmpResetResponse.CreateFromStream(stream);

                case RequestCode.Identify:
                    return ECmpIdentifyResponse.CreateFromStream(stream);

                default:
                    throw new InvalidOperationException(
                        string.Format("Response for request code {0} not implemented yet", code));
            }
        }
        #region Properties

        #endregion

        #region Enums

        /// <summary>
        /// Defines the big list of parameter status codes.
        /// </summary>
        public enum ParameterAccessStatuses : int
        {
            /// <summary>
            /// Zero and positive values mean success; negative values are failures.
            /// </summary>
            Ok = 0,

            OkConverted = 1,

            OkClamped = 2,

            AddressType = -1,

            Timeout = -2,

            AccessDenied = -3,

            DoesNotExist = -4,

            DataType = -5,

            FailedRead = -6,

            FailedWrite = -7,

            NotReadable = -8,

            NotWritable = -9,

            OverRange = -10,

            RequestInvalid = -11,

            ResponseTooBig = -12,

            DecimalPlace = -13
        }

        /// <summary>
        /// Addressing schemes to be used for accessing the ECMP data.
        /// </summary>
        public enum AddressingScheme
        {
            /// <summary>
            /// Only DefaultRoute and Diagnostics carry an address byte after the scheme byte, both
            /// in requests and in replies.
            /// </summary>
            NoRoute = 0,
            Intercept = 1,
            DefaultRoute = 2,
            Diagnostics = 3,
            Named = 4
        }

        /// <summary>
        /// List of ECMP request codes.
        /// </summary>
        public enum RequestCode : int
        {
            // Compliant
            Identify = 0x00,
            /// <summary>
            /// Codes are sent as one byte and replies add 128, so every code must stay at or below
            /// 0x7F.
            /// </summary>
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
            Error = 0x7D,
            Diagnostics = 0x7E,
            Reserved = 0x7F
        }

        /// <summary>
        /// All the data types of parameters that can be passed through the
        /// ECMP protocol.
        /// </summary>
        public enum ParameterAccessDataTypes : int
        {
            /// <summary>
            /// Sizes in bytes are in DataTypeSizes. String has no fixed size and maps to
            /// VariableDataLength (-1).
            /// </summary>
            Boolean = 0,
            Int8 = 1,
            UInt8 = 2,
            Int16 = 3,
            UInt16 = 4,
            Int32 = 5,
            UInt32 = 6,
            Int64 = 7,
            UInt64 = 8,
            Int128 = 9,
            UInt128 = 10,
            Single = 20,
            Double = 21,
            StringId = 30,
            String = 31
        }

        /// <summary>
        /// All the addressing schemes available for the parameter level
        /// request of the ECMP protocol.
        /// </summary>
        public enum ParameterAddressingSchemes : int
        {
            Standard = 0x00,
            SlotSpecific = 0x01,
            Reserved_1 = 0x2,
            Variable = 0x3,
            NullData = 0x04,
            CANOpenObjectDictionary = 0x05,
            CANOpenPDO = 0x06,
            ParameterBlock = 0x07,
            ParameterBlockElement = 0x08
        }

        /// <summary>
        /// Response status raised in an ECMP response.
        /// </summary>
        public enum ResponseStatus : int
        {
            /// <summary>
            /// Sent as a signed byte. Negative values are errors, and ProcessResponse parses a body
            /// only for Ok.
            /// </summary>
            Ok = 0,

            OkChunksToFollow = 1,

            ProcessingRequest = 2,

            SlaveNotReady = -1,

            RequestTooLong = -2,

            ChunkingError = -3
        }

        /// <summary>
        /// Modes to open a file on the remote slave device.
        /// </summary>
        public enum FileAccessMode : int
        {
            /// <summary>
            /// Written as a single byte in CreateFileOpenRequest, so values must stay below 256.
            /// </summary>
            Information = 0x00,

            Read = 0x01,

            Create = 0x02,

            Append = 0x03,

            NonBlockingRead = 0x80,

            NonBlockingCreate = 0x81,

            NonBlockingAppend = 0x82
        }

        /// <summary>
        /// Zero means in progress, positive values mean success, and negative values are failures.
        /// </summary>
        public enum FileStatus : int
        {
            /// <summary>
            /// Operation has been requested and is in progress.
            /// </summary>
            Processing = 0,

            /// <summary>
            /// Operation was successful.
            /// </summary>
            Ok = 1,

            /// <summary>
            /// Operation was successful, more data to follow.
            /// </summary>
            OkMoreData = 2,

            /// <summary>
            /// Operation was successful, end-of-file reached.
            /// </summary>
            OkEof = 3,

            /// <summary>
            /// Invalid file handle.
            /// </summary>
            InvalidFileHandle = -1,

            /// <summary>
            /// Operation blocked, try later.
            /// </summary>
            OperationBlocked = -2,

            /// <summary>
            /// Requested blocking mode not supported.
            /// </summary>
            UnsupportedBlockingMode = -3,

            /// <summary>
            /// No operations pending for this handle.
            /// </summary>
            NoOperationInProgress = -4,

            /// <summary>
            /// Could not find target file.
            /// </summary>
            FileNotFound = -5,

            /// <summary>
            /// Open for read only.
            /// </summary>
            ReadOnly = -6,

            /// <summary>
            /// Open for write only.
            /// </summary>
            WriteOnly = -7,

            /// <summary>
            /// Create failed, eg. no space left on device.
            /// </summary>
            CreateFailed = -8,

            /// <summary>
            /// Cannot read no more data remaining in file.
            /// </summary>
            NoMoreData = -9,

            /// <summary>
            /// Mode not supported.
            /// </summary>
            WrongMode = -10,

            /// <summary>
            /// Create failed (too big for partition or media).
            /// </summary>
            TooBig = -11,

            /// <summary>
            /// File is write protected.
            /// </summary>
            Protected = -12,

            /// <summary>
            /// File CRC does not match.
            /// </summary>
            CrcError = -13,

            /// <summary>
            /// File length does not match.
            /// </summary>
            InvalidLength = -14,

            /// <summary>
            /// Cannot create more open files.
            /// </summary>
            TooManyOpenFilesError = -15,

            /// <summary>
            /// File not executable, corrupt or not suitable.
            /// </summary>
            InvalidFile = -16,

            /// <summary>
            /// Request already complete (i.e. data acknowledged or file cancelled).
            /// </summary>
            InvalidRequest = -17
        }

        /// <summary>
        /// File metadata that can be retrieved from a file.
        /// </summary>
        public enum FileInfoAttributes
        {
            /// <summary>
            /// Each value is written as one byte in CreateFileInfoRequest.
            /// </summary>
            FileLength  = 0,

            Integrity = 1,

            Crc32 = 2
        }

        /// <summary>
        /// Keys of SpecialFilePaths. Names ending in Nn map to paths ending in "_nn_", which
        /// CreateEcmpFilePath fills in.
        /// </summary>
        public enum SpecialFile : int
        {
            ParamDbCustomisationTable = 0,

            ParamDb = 1,

            VariableMaximums = 2,

            VariableMinimums = 3,

            ApplicationFirmware = 4,

            Bootloader = 5,

            FileSystem = 6,

            ScopeNn = 7,

            OptionAppsMenuCustomisationTableNn = 8,

            MenuCustomisationNn = 9,

            DerivativeProgramImage = 10,

            UserProgramImage = 11,

            OptionSetupMenuCustomisationNn = 12,

            VirtualFileSystem = 13
        }

        /// <summary>
        /// Paths ending in "_nn_" need CreateEcmpFilePath before use. Folder paths ending in "/"
        /// pass through unchanged.
        /// </summary>
        public readonly static Dictionary<SpecialFile, string> SpecialFilePaths = new Dictionary<SpecialFile, string>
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
        /// Sent as the single attribute byte of CreateIdentifyRequest.
        /// </summary>
        public enum IdentifyAttributes
        {
            ManufacturerName = 0x00,
            ProductFamily = 0x01,
            ProductModel = 0x02,
            SerialNumber = 0x03,
            OrderNumber = 0x04,
            DateCode = 0x05,
            DeviceName = 0x06,
            VersionSummary = 0x07,
            ColourCodes = 0x08,
            ShortName = 0x09,
            ShortStatus = 0x0A
        }
        #endregion 

        /// <summary>
        /// Maximum response length.
        /// </summary>
        public static ushort MaximumResponseLength = 384;

        /// <summary>
        /// Lookup dictionary for all the data type sizes. Variable length
        /// data types return VariableDataLength.
        /// </summary>
        public readonly static Dictionary<ParameterAccessDataTypes, int>
            DataTypeSizes = new Dictionary<ParameterAccessDataTypes, int>
            {
                { ParameterAccessDataTypes.Boolean, 1 },
                { ParameterAccessDataTypes.Int8, 1 },
                { ParameterAccessDataTypes.UInt8, 1 },
                { ParameterAccessDataTypes.Int16, 2 },
                { ParameterAccessDataTypes.UInt16, 2 },
                { ParameterAccessDataTypes.Int32, 4 },
                { ParameterAccessDataTypes.UInt32, 4 },
                { ParameterAccessDataTypes.Int64, 8 },
                { ParameterAccessDataTypes.UInt64, 8 },
                { ParameterAccessDataTypes.Int128, 16 },
                { ParameterAccessDataTypes.UInt128, 16 },
                { ParameterAccessDataTypes.Single, 4 },
                { ParameterAccessDataTypes.Double, 8 },
                { ParameterAccessDataTypes.StringId, 2 },
                { ParameterAccessDataTypes.String, VariableDataLength }
            };
    } 
}
