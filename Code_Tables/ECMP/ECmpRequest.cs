/*
 * Builds ECMP request frames byte by byte into a caller-supplied stream, then checks and decodes
 * the matching response. Create must come first: it writes the frame header (destination and
 * source addressing schemes, their optional address bytes, a new transaction ID and the maximum
 * response length) and returns an instance that remembers those values. One Create...Request
 * method then appends the request code and its body and records Code on that instance. After the
 * frame has been sent, ProcessResponse checks the reply header against the stored values and, for
 * an Ok status, picks a parser by Code. All multi-byte fields are written high byte first, and the
 * transaction counter is static, so every instance shares it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Code_Tables.ECMP
{

    /// <summary>
    /// The class is a representation of the data in a request to interrogate a Fast Link Slave
    /// </summary>
    public class ECmpRequest
    {
        /// <summary>
        /// Marks a data type with no fixed size; DataTypeSizes gives it for String, so callers must
        /// check for it before using a size as a byte count.
        /// </summary>
        public const int VariableDataLength = (-1);
        /// <summary>
        /// A response's code byte is the request code plus this value, which ProcessResponse
        /// checks; for example, Read (0x10) is answered with 0x90.
        /// </summary>
        public const byte ResponseCodeOffset = 0x80;

        /// <summary>
        /// Holds the last ID handed out by Create, shared across all instances; Create increments
        /// it before use, so the first request gets 1.
        /// </summary>
        private static byte _lastTransactionId = 0;


        #region Nested Types

        /// <summary>
        /// Each value is written as a full byte in the header; Create writes an address byte and
        /// ProcessResponse reads one only for DefaultRoute (2) and Diagnostics (3).
        /// </summary>
        public enum AddressingScheme
        {
            /// <summary>
            /// Reserved for interrogation requests that are still in the diagnostics master.
            /// </summary>
            NoRoute = 0x00,

            Intercept = 0x01,

            /// <summary>
            /// The Address field contains the address within the current physical route group.
            /// </summary>
            DefaultRoute = 0x02,

            /// <summary>
            /// Used only by hardware tools. The Address field contains the address within the route group.
            /// </summary>
            Diagnostics = 0x03,

            /// <summary>
            /// Referenced by the product name as stored on the Slave.
            /// </summary>
            Named = 0x04,
        }


        /// <summary>
        /// The first byte of every request body; ProcessResponse also uses it to check the response
        /// code. CreateResponseObject can parse replies only to Read, FileOpen, FileRead,
        /// FileWrite, FileClose, FileDelete, FileState, Reset and Identify.
        /// </summary>
        public enum RequestCode
        {
            //status
            Identify = 0x00,
            Info = 0x01,
            Interrogate = 0x02,
            Reset = 0x03,

            //object dictionary
            Read = 0x10,
            ReadWithType = 0x11,
            Write = 0x12,
            ObjectInfo = 0x13,
            GetNextObject = 0x14,

            //data
            FileOpen = 0x20,
            FileRead = 0x21,
            FileWrite = 0x22,
            FileClose = 0x23,
            FileInfo = 0x24,
            FileDelete = 0x25,
            FileState = 0x26,

            //sync
            SyncInfo = 0x30,
            CyclicLink = 0x31,

            // topology
            Discovery = 0x40,
            Topology = 0x41,

            // production
            Socket = 0x50,
            Ethernet = 0x51,

            // run
            RunControl = 0x60,
            RunStatus = 0x61,

            // links
            CyclicFrame = 0x70,
            NestFrame = 0x71,
            RouteFrame = 0x72,
            TunnelFrame = 0x73,

            //misc
            Error = 0x7D,
            Diagnostics = 0x7E,
            Reserved = 0x7F,
        }


        /// <summary>
        /// CreateIdentifyRequest sends exactly one of these as its single data byte.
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
            ShortStatus = 0x0A,
        }

        /// <summary>
        /// CreateFileOpenRequest writes the chosen value as the single byte that follows the
        /// reserved byte.
        /// </summary>
        public enum FileAccessMode
        {
            Information = 0x00,
            Read = 0x01,
            Create = 0x02,
            Append = 0x03,
            NonBlockingRead = 0x80,
            NonBlockingCreate = 0x81,
            NonBlockingAppend = 0x82,
        }

        /// <summary>
        /// Keys into SpecialFilePaths; the names ending in Nn map to paths ending in _nn_, which
        /// CreateEcmpFilePath fills with a number.
        /// </summary>
        public enum SpecialFile
        {
            ParamDbCustomisationTable,
            ParamDb,
            VariableMaximums,
            VariableMinimums,
            ApplicationFirmware,
            Bootloader,
            FileSystem,
            ScopeNn,
            OptionAppsMenuCustomisationTableNn,
            MenuCustomisationNn,
            DerivativeProgramImage,
            UserProgramImage,
            OptionSetupMenuCustomisationNn,
            VirtualFileSystem,
        }

        /// <summary>
        /// ProcessResponse reads the status byte as a signed byte, so 0xFF maps to SlaveNotReady
        /// (-1), 0xFE to RequestTooLong and 0xFD to ChunkingError.
        /// </summary>
        public enum ResponseStatus
        {
            // ok
            Ok = 0x00,
            OkChunksToFollow = 0x01,
            ProcessingRequest = 0x02,

            //error
            SlaveNotReady = -1,
            RequestTooLong = -2,
            ChunkingError = -3,
        }

        public enum ParameterAccessStatuses
        {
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
        /// The keys of DataTypeSizes; the numbering has gaps between the integer, floating-point
        /// and string groups.
        /// </summary>
        public enum ParameterAccessDataTypes
        {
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
        /// Size in bytes of each data type's value, for example 16 for Int128 and 2 for StringId;
        /// String maps to VariableDataLength (-1) rather than a real size.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<ParameterAccessDataTypes, int> DataTypeSizes =
	        new System.Collections.Generic.Dictionary<ParameterAccessDataTypes, int> () 
	        {
                {ParameterAccessDataTypes.Boolean, 1},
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

        public enum ParameterAddressingSchemes
        {
            Standard = 0,
            SlotSpecific,
            Reserved_1,
            Variable,
            NullData,
            CANOpenObjectDictionary,
            CANOpenPDO,
            ParameterBlock,
            ParameterBlockElement,
        }

        /// <summary>
        /// CreateFileInfoRequest writes each requested attribute as one byte.
        /// </summary>
        public enum FileInfoAttributes
        {
            FileLength = 0,
            Integrity = 1,
            Crc32 = 2,
        }

        public enum FileStatus
        {
            Processing = 0,
            Ok = 1,
            OkMoreData = 2,
            OkEof = 3,

            //error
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
            InvalidRequest = -17,
        }

        #endregion


        #region Properties

        ///<summary>
        /// The addressing scheme used when interrogating the destination.
        /// </summary>
        public ECmpRequest.AddressingScheme RequestDestAddrScheme { get; protected set; }

        ///<summary>
        /// Represents the address where the interrogation frame will be send. 
        /// The destination address allows the use of interrogation frame sent by eviewer reaching it's destination.
        /// By default destination point to the Drive itself
        /// </summary>
        public byte RequestDestAddress { get; protected set; }

        public ECmpRequest.AddressingScheme RequestSrcAddrScheme { get; protected set; }

        public byte RequestSrcAddress { get; protected set; }

        /// <summary>
        /// The request command.
        /// </summary>
        public RequestCode Code { get; protected set; }

        /// <summary>
        /// The transaction ID of the request. This is returned in the response frame
        /// from the slave and afterwards can be used to ensure that the slave responded
        /// to the correct, most recent request. If this does not matched then the response
        /// is old and should be ignored.
        /// </summary>
        public byte TransactionId { get; protected set; }


        /// <summary>
        /// Create writes this as the last two header bytes of every request, so 0x0180 goes out as
        /// 0x01 then 0x80; it is static and writable, so a change affects every later request.
        /// </summary>
        public static ushort MaximumResponseLength = 0x0180; //384 this is good for coreM5411 not for commsCAN gateway
        #endregion


        #region Create Interrogation Methods

        /// <summary>
        /// Writes the code, two zero bytes, a data length of 1, then menu and parameter as 16-bit
        /// big-endian values; for example, menu 5 and parameter 300 give 00 05 01 2C.
        /// </summary>
        public void CreateReadRequest(Stream stream, UInt16 menu, UInt16 parameter)
        {
            this.Code = RequestCode.Read;
            stream.WriteByte((byte)RequestCode.Read);
            stream.WriteByte(0x00);         // reserved bits
            stream.WriteByte(0x00);         // protocol bits
            stream.WriteByte(0x01);         // DATA Length
            stream.WriteByte((byte)(menu >> 8));
            stream.WriteByte((byte)menu);
            stream.WriteByte((byte)(parameter >> 8));
            stream.WriteByte((byte)parameter);
        }

        /// <summary>
        /// Only a path ending in _nn_ is changed, and Replace substitutes every occurrence of it.
        /// For example, "/scope/_nn_" with 3 gives "/scope/3", and with 12 gives "/scope/12"
        /// because the number is formatted without padding. Any other path is returned unchanged.
        /// </summary>
        public static string CreateEcmpFilePath(string path, int number)
        {
            if (path.EndsWith("_nn_"))
            {
                return path.Replace("_nn_", number.ToString(CultureInfo.InvariantCulture));
            }
            return path;
        }

        /// <summary>
        /// Writes three bytes with no length field; resetType takes the place of the protocol byte.
        /// </summary>
        public void CreateResetRequest(Stream stream, byte resetType)
        {
            this.Code = RequestCode.Reset;
            stream.WriteByte((byte)RequestCode.Reset);
            stream.WriteByte(0x00);         // reserved bits
            stream.WriteByte(resetType);    // protocol 0x00 = blindly reset, 0x01 = reset if allows, 0x02 = reset only if changes require it
        }

        /// <summary>
        /// Body layout: code, reserved 0, access mode, filler 0, the path length as a 16-bit
        /// big-endian value, then one byte per character. For example, "/dbase/main" gives length
        /// bytes 00 0B followed by 11 character bytes.
        /// </summary>
        public void CreateFileOpenRequest(Stream stream, string filePath, FileAccessMode accessMode)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            this.Code = RequestCode.FileOpen;

            stream.WriteByte((byte)RequestCode.FileOpen);
            stream.WriteByte(0x00);         // reserved bits
            stream.WriteByte((byte)accessMode);
            stream.WriteByte(0x00);  //filler
            // The length counts UTF-16 characters, which matches the byte count below because each
            // character is cast to a single byte.
            var length = (short) filePath.Length;
            stream.WriteByte((byte) (length >> 8));

            // For a non-negative length this is the low byte, the same as the plain byte cast used
            // in the other builders.
            stream.WriteByte((byte) (length%256));

            foreach (var letter in filePath)
                stream.WriteByte((byte) letter);
        }


        /// <summary>
        /// Body: code, reserved 0, the 16-bit handle, then dataLength and crc as 4 bytes each, high
        /// byte first.
        /// </summary>
        public void CreateFileCloseRequest(Stream stream, UInt16 fileHandle, UInt32 dataLength, UInt32 crc)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            this.Code = RequestCode.FileClose;

            stream.WriteByte((byte)RequestCode.FileClose);
            stream.WriteByte(0x00);         // reserved bits
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)fileHandle);
            // BitConverter.GetBytes uses host byte order; on a little-endian host index 3 holds
            // the most significant byte, so reading 3 - i writes 0x00001234 as 00 00 12 34.
            for (int i = 0; i < 4; ++i)
            {
                stream.WriteByte(BitConverter.GetBytes(dataLength)[3 - i]);
            }
            for (int i = 0; i < 4; ++i)
            {
                stream.WriteByte(BitConverter.GetBytes(crc)[3 - i]);
            }
        }

        /// <summary>
        /// Body: code, reserved 0, then the handle and the requested byte count, each high byte
        /// first.
        /// </summary>
        public void CreateFileReadRequest(Stream stream, UInt16 fileHandle, UInt16 bytesToRead)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            this.Code = RequestCode.FileRead;
            stream.WriteByte((byte)RequestCode.FileRead);
            stream.WriteByte(0);           // reserved bits
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)fileHandle);
            stream.WriteByte((byte)(bytesToRead >> 8));
            stream.WriteByte((byte)bytesToRead);
        }

        /// <summary>
        /// Writes dataLength as the length field and then copies exactly that many bytes from data.
        /// If data is shorter, the loop throws IndexOutOfRangeException after part of the frame has
        /// already been written; extra bytes in data are ignored.
        /// </summary>
        public void CreateFileWriteRequest(Stream stream, UInt16 fileHandle, UInt16 dataLength, byte[] data)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (data == null) throw new ArgumentNullException("data");

            this.Code = RequestCode.FileWrite;
            stream.WriteByte((byte)RequestCode.FileWrite);
            stream.WriteByte(0);             // reserved bits
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)fileHandle);
            stream.WriteByte((byte)(dataLength >> 8));
            stream.WriteByte((byte)dataLength);
            for (int i = 0; i < dataLength; ++i)
                stream.WriteByte(data[i]);
        }

        /// <summary>
        /// After the handle, writes a count byte and then one byte per attribute; an empty array
        /// produces a count of 0 and nothing after it.
        /// </summary>
        public void CreateFileInfoRequest(Stream stream, UInt16 fileHandle, FileInfoAttributes[] attributes)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            if (attributes == null) throw new ArgumentNullException("attributes");

            this.Code = RequestCode.FileInfo;
            stream.WriteByte((byte)RequestCode.FileInfo);
            stream.WriteByte(0);                       // reserved bits
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)fileHandle);
            stream.WriteByte((byte)attributes.Length);
            foreach (var attribute in attributes)
                stream.WriteByte((byte)attribute);
        }

        /// <summary>
        /// The body is only the code, a reserved byte and the 16-bit handle.
        /// </summary>
        public void CreateFileDeleteRequest(Stream stream, UInt16 fileHandle)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            this.Code = RequestCode.FileDelete;
            stream.WriteByte((byte)RequestCode.FileDelete);
            stream.WriteByte(0);             // reserved bits
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)fileHandle);
        }

        /// <summary>
        /// Same layout as a delete request: code, reserved byte and 16-bit handle.
        /// </summary>
        public void CreateFileStateRequest(Stream stream, UInt16 fileHandle)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            this.Code = RequestCode.FileState;
            stream.WriteByte((byte)RequestCode.FileState);
            stream.WriteByte(0);             // reserved bits
            stream.WriteByte((byte)(fileHandle >> 8));
            stream.WriteByte((byte)fileHandle);
        }

        /// <summary>
        /// Writes the code, a reserved 0, a data length of 1, and then the attribute byte.
        /// </summary>
        public void CreateIdentifyRequest(Stream stream, IdentifyAttributes attribiute)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            Code = RequestCode.Identify;

            stream.WriteByte((byte)RequestCode.Identify);           // request code
            stream.WriteByte(0x00);                                 // reserved bits
            stream.WriteByte(0x01);                                 // DATA Length
            stream.WriteByte((byte)attribiute);                     // protocol bits
        }

        #endregion



        #region Process Response

        /// <summary>
        /// Private, so Create is the only way to get an instance and every instance's ID has
        /// already been written to a header.
        /// </summary>
        private ECmpRequest(byte transactionId)
        {
            this.TransactionId = transactionId;
        }

        /// <summary>
        /// Header layout: destination scheme, optional destination address, source scheme, optional
        /// source address, transaction ID, and two bytes of MaximumResponseLength. For example,
        /// DefaultRoute to address 5 from NoRoute, with ID 7, gives 02 05 00 07 01 80.
        /// </summary>
        public static ECmpRequest Create(Stream stream,
                                             ECmpRequest.AddressingScheme destAddrScheme, byte destAddress,
                                             ECmpRequest.AddressingScheme srcAddrScheme, byte srcAddress)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            stream.WriteByte((byte)destAddrScheme);
            // Address Field exists only if the addressing scheme withinh the field is defaultRoute or Diagnostics
            if (destAddrScheme == AddressingScheme.DefaultRoute || destAddrScheme == AddressingScheme.Diagnostics)
                stream.WriteByte(destAddress);
            stream.WriteByte((byte)srcAddrScheme);
            // Address Field exists only if the addressing scheme withinh the field is defaultRoute or Diagnostics
            if (srcAddrScheme == AddressingScheme.DefaultRoute || srcAddrScheme == AddressingScheme.Diagnostics)
                stream.WriteByte(srcAddress);
            // Pre-increment: 255 wraps to 0, which is skipped and replaced with 1, so IDs cycle
            // through 1 to 255 and 0 is never sent.
            if (++_lastTransactionId == 0)
                _lastTransactionId = 1;
            stream.WriteByte(_lastTransactionId);
            stream.WriteByte((byte)(MaximumResponseLength >> 8));
            stream.WriteByte((byte)(MaximumResponseLength));

            // Both addresses are stored even when their scheme did not write them. ProcessResponse
            // reads a missing address as 0, so its address comparisons pass only if 0 was passed
            // here in that case.
            return new ECmpRequest(_lastTransactionId)
                { 
                  RequestDestAddress = destAddress,
                  RequestDestAddrScheme = destAddrScheme,
                  RequestSrcAddress = srcAddress,
                  RequestSrcAddrScheme = srcAddrScheme
                 };
        }

        /// <summary>
        /// Process a response to a request for information to the slave.
        /// </summary>
        /// <param name="stream">A Frame that contains the respsonse byte.</param>
        /// <param name="responseData">When this method returns, contains a organiesed response 
        /// frame that fit the response for interrogation from slave. </param>
        /// <returns>The <see cref="ECmpRequest.ResponseStatus"/> of the response.</returns>
        public ECmpRequest.ResponseStatus ProcessResponse(Stream stream, out object responseData)
        {
            // 1st byte respresetn the addressing scheme of the request
            // or the reposne will be 0X00 (nochunked response)
            int destAddrScheme = stream.ReadByte();


            // 2nd Byte represents the request address used in the request if addressing scheme was defaultRoute or diagnostics
            // or the reponse will be 0x00 (no address field)
            int destAddress;
            // The reply swaps the roles: its destination fields are this request's source fields,
            // and an address byte follows only scheme 3 or 2, as in Create.
            if (destAddrScheme == 0x03 || destAddrScheme == 0x02)
                destAddress = stream.ReadByte();
            else
                destAddress = 0x00;

            // 3rd byte respresent the response addressing sscheme 
            // as defined by the response type specification
            int srcAddrScheme = stream.ReadByte();

            // Next byte represent the address used in request if address scheme was defaultRoute or diagnostics
            // as defined by the response type specification
            int srcAddress;
            if (srcAddrScheme == 0x03 || srcAddrScheme == 0x02)
                srcAddress = stream.ReadByte();
            else
                srcAddress = 0x00;
            // ReadByte returns -1 at end of stream; these -1 values are not checked until every
            // header byte has been read.
            int transactionId = stream.ReadByte();
            // and status byte
            int statusByte = stream.ReadByte();
            // The cast through sbyte turns 0xFF into -1 so negative statuses match their enum
            // values; an end-of-stream -1 is still rejected by the check below.
            var status = (ResponseStatus)(sbyte)statusByte;
            int protocolByte = stream.ReadByte();

            // validate incoming data
            if (transactionId == -1
                || destAddress == -1
                || destAddrScheme == -1
                || srcAddress == -1
                || srcAddrScheme == -1
                || statusByte == -1
                || protocolByte == -1
                )
                throw new InvalidDataException("Response too short");

            // The response's source must echo the request's destination and the response's
            // destination must echo the request's source, address and scheme alike; any difference
            // throws.
            if (this.RequestDestAddress != srcAddress)
                throw new InvalidDataException("Source address mismatch in response");

            if ((int)this.RequestDestAddrScheme != srcAddrScheme)
                throw new InvalidDataException("Source address scheme mismatch in response");

            if ((int)this.RequestSrcAddrScheme != destAddrScheme)
                throw new InvalidDataException("Destination address scheme mismatch in response");

            if (this.RequestSrcAddress != destAddress)
                throw new InvalidDataException("Destination address mismatch in response");

            // A reply to an earlier request carries an older ID and is rejected here rather than
            // parsed as this one's result.
            if (this.TransactionId != transactionId)
                throw new InvalidDataException("Transaction ID mismatch in response");

            // Only parse response data if status was ok
            if (status == ResponseStatus.Ok)
            {
                // The response code and data length are read only for an Ok status; on other
                // statuses the stream is left just after the protocol byte.
                int responseCode = stream.ReadByte();
                int dataLength = stream.ReadByte();

                if (responseCode == -1 || dataLength == -1)
                    throw new InvalidDataException("Response too short");

                // For example, a FileRead request (0x21) must be answered with 0xA1.
                if ((responseCode - ResponseCodeOffset) != (int)Code)
                    throw new InvalidDataException("Unexpected response code for transaction");

                // Code comes from the last Create...Request call on this instance; if none was
                // made it stays at its default of 0, which is Identify.
                responseData = CreateResponseObject(stream, this.Code);
            }
            else
            {
                // OkChunksToFollow and ProcessingRequest also end here, so the caller gets a
                // status but no data.
                responseData = null;
            }
            return status;
        }

        /// <summary>
        /// Chooses a parser by request code, reading from the stream's current position just past
        /// the length byte; FileWrite, FileClose, FileDelete and FileState share one status parser.
        /// </summary>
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
                case RequestCode.FileClose:
                case RequestCode.FileDelete:
                case RequestCode.FileState:
                    return ECmpFileStatusResponse.CreateFromStream(stream);
                case RequestCode.Reset:
                    return ECmpResetResponse.CreateFromStream(stream);
                case ECmpRequest.RequestCode.Identify:
                    return ECmpIdentifyResponse.CreateFromStream(stream);
                default:
                    // Any request code without a case here throws, even if the response header
                    // passed every check.
                    throw new InvalidOperationException(string.Format("Response for request code {0} not implemented yet",
                                                                      code));
            }
        }



        /// <summary>
        /// Fixed device paths for each SpecialFile; the four paths ending in _nn_ must go through
        /// CreateEcmpFilePath to get a number.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<SpecialFile, string> SpecialFilePaths =
	        new System.Collections.Generic.Dictionary<SpecialFile, string> () 
	        {
                {SpecialFile.ParamDbCustomisationTable, "/dbase/custom"},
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
        #endregion

    }
}
