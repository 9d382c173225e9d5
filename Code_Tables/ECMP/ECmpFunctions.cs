/*
 * Drives file, parameter, reset and identify operations on a target over Modbus RTU. Each request
 * goes through the same pipeline: CreateModbusFrame writes the slave address and function code 66,
 * an ECmpRequest appends the command body, and CloseModbusFrameAndSend appends the CRC and calls
 * SendData. SendData writes the frame to the serial port and collects the reply into the same
 * buffer. The trimmed reply must start with function code 66 before ECmpRequest.ProcessResponse
 * turns it into a typed response object. File transfers combine these calls: open a handle, move
 * 256-byte chunks while accumulating a CRC32, then close the handle with the complemented CRC so
 * the target can check the data. All requests share one SerialPort and the SlaveAddress property,
 * and they block the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.ComponentModel;

namespace Code_Tables.ECMP
{
    /// <summary>
    /// Owns the serial port it is given or creates, and Dispose closes it in both cases.
    /// </summary>
    public class ECmpFunctions : IDisposable
    {
        /// <summary>
        /// Size of the buffer used to send a frame and receive its response
        /// </summary>
        private enum BufferData : int
        {
            /// <summary>
            /// Caps both the outgoing frame copy and the number of reply bytes collected in
            /// SendData.
            /// </summary>
            Size = 2000
        };

        /// <summary>
        /// Every request frame carries this function code, and every reply is checked to start with
        /// it.
        /// </summary>
        private const int ECmpModbusFunctionCode = 66;

        /// <summary>
        /// Milliseconds SendData waits for the first reply byte before giving up.
        /// </summary>
        private int _timeoutTime = 10000;
        private int _baudRate = 19200;
        private string _portName = "COM1";

        public int TimeoutTime { get { return _timeoutTime; } set { _timeoutTime = value; } }
        public int BaudRate { get { return _baudRate; } set { _baudRate = value; } }
        public string PortName { get { return _portName; } set { _portName = value; } }

        private readonly SerialPort _port;

        /// <summary>
        /// Address written as the first byte of every frame built from the SlaveAddress property.
        /// </summary>
        private byte _slaveAddress;

        /// <summary>
        /// Opens the port immediately with no parity, 8 data bits and two stop bits, so
        /// construction throws if the port cannot be opened.
        /// </summary>
        public ECmpFunctions(string portName, int baudRate, int timeout)
        {
            PortName = portName;
            BaudRate = baudRate;
            TimeoutTime = timeout;
            _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.Two);

            _port.Open();
        }

        /// <summary>
        /// Copies the settings of an existing port rather than applying new ones, and opens it only
        /// if it is not already open.
        /// </summary>
        public ECmpFunctions(SerialPort port)
        {
            if (port == null)
                throw new ArgumentNullException("port");

            PortName = port.PortName;
            BaudRate = port.BaudRate;
            // An infinite read timeout becomes int.MaxValue, so the millisecond polling loop in
            // SendData still has a finite bound to compare against.
            TimeoutTime = port.ReadTimeout == SerialPort.InfiniteTimeout ? int.MaxValue : port.ReadTimeout;
            _port = port;

            if (!_port.IsOpen)
                _port.Open();
        }

        /// <summary>
        /// Create a stream holding the start of a request frame
        /// </summary>
        private static MemoryStream CreateModbusFrame(byte slaveAddress, byte functionCode)
        {
            // The stream's position is left at the end, so the request builders append the command
            // after these two bytes.
            MemoryStream retVal = new MemoryStream();

            // write the slave address - only really used if speaking with
            // a serial device
            retVal.WriteByte(slaveAddress);
            retVal.WriteByte(functionCode);

            return retVal;
        }

        /// <summary>
        /// Takes ownership of the request stream and closes it. It returns a new stream over the
        /// reply bytes, or null when no valid reply arrived.
        /// </summary>
        private MemoryStream CloseModbusFrameAndSend(System.IO.MemoryStream stream)
        {
            // This buffer first holds the outgoing frame, and SendData then overwrites it with the
            // reply.
            byte[] rxBuf = new byte[(int)BufferData.Size];

            // The CRC covers the address, function code and command bytes. It must be computed
            // before the two CRC bytes are written.
            int crc = CrcGenerator.ModbusRtuCRC(stream.GetBuffer(), (int)stream.Length);

            // The high byte of the CRC value is sent first, followed by the low byte.
            stream.WriteByte((byte)(crc >> 8));
            stream.WriteByte((byte)crc);
            // The stream is rewound so the whole frame, including the CRC, is copied into the send
            // buffer.
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            int requestLength = stream.Read(rxBuf, 0, (int)BufferData.Size);
            stream.Close();

            int responseLength = SendData(rxBuf, requestLength);

            // A usable reply needs at least the address byte, one more byte and two CRC bytes. A
            // result of 0 from a timeout or CRC failure falls through to null.
            if (responseLength > 3)
            {
                // Skips the address byte and drops the two CRC bytes, so the returned stream
                // starts at the function code. For example, an 8-byte reply yields bytes 1 to 5.
                return new MemoryStream(rxBuf, 1, responseLength - 3);
            }

            return null;
        }

        /// <summary>
        /// Blocks while sending one frame and receiving its reply into the same array. It returns
        /// the reply length when the CRC matches, or 0 on timeout or CRC mismatch.
        /// </summary>
        private int SendData(byte[] data, int bytesToSend)
        {
            // give the bus some quiet time (10ms) - ideally you'll use a rolling
            // timer and add a random quiet time to that
            DateTime start = DateTime.Now;
            // Busy-waits about 10 ms so the bus is quiet before the next frame.
            do
            {
            } while ((DateTime.Now - start).TotalMilliseconds < 10);

            // Stale bytes from an earlier exchange are dropped so they cannot be mistaken for this
            // reply.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();

            _port.Handshake = Handshake.None;
            _port.RtsEnable = true;

            // The complete frame, CRC included, goes out in one write.
            _port.Write(data, 0, bytesToSend);

            StringBuilder sb = new StringBuilder("\r\nOut:\t", 1024);
            for (int i = 0; i < bytesToSend; i++)
            {
                sb.Append(data[i].ToString("X2")).Append(" ");
                if ((i + 1) % 16 == 0) sb.AppendLine().Append("\t");
            }

            // Polls until the first reply byte arrives or TimeoutTime milliseconds pass.
            start = DateTime.Now;
            do
            {
                if (_port.BytesToRead != 0) break;

            }
            while ((DateTime.Now - start).TotalMilliseconds < TimeoutTime);

            if (_port.BytesToRead != 0)
            {
                // break only when we have got a defined time between bytes 
                // polling with a ReadByte() is very inefficient - less so with a call
                // to get the number of bytes waiting first
                //
                // this needs to be generous to allow for checksum enqueueing
                int prevBytes = 0;
                // Starting at 1 makes the first comparison with prevBytes (0) unequal, so the loop
                // runs at least once.
                int currBytes = 1;
                // The reply is treated as complete once the waiting byte count stays the same
                // across a 140 ms gap, or reaches the buffer size. For example, counts of 3 then 9
                // then 9 stop the loop with 9.
                while ((prevBytes != currBytes) && (currBytes < (int)BufferData.Size))
                {
                    prevBytes = _port.BytesToRead;

                    start = DateTime.Now;
                    do
                    {

                    } while ((DateTime.Now - start).TotalMilliseconds < 140);

                    currBytes = _port.BytesToRead;
                }

                // Reads into the caller's array from offset 0, overwriting the request bytes that
                // were sent.
                _port.Read(data, 0, (int)BufferData.Size);


                sb.Remove(0, sb.Length);
                sb.Append("\r\nIn:\t");

                for (int i = 0; i < currBytes; i++)
                {
                    sb.Append(data[i].ToString("X2")).Append(" ");
                    if ((i > 0) && ((i % 16) == 0))
                        sb.AppendLine().Append("\t");
                }

                // The last two reply bytes are the CRC, high byte first, and are checked against a
                // CRC of everything before them.
                if (currBytes > 2)
                {
                    int crc = CrcGenerator.ModbusRtuCRC(data, currBytes - 2);
                    int receivedCrc =
                        (data[currBytes - 2] << 8) + data[currBytes - 1];
                    if (crc != receivedCrc)
                    {
                        sb.Append(" [CRC fail]");
                        // A CRC mismatch is reported as no reply, so CloseModbusFrameAndSend
                        // returns null.
                        currBytes = 0;
                    }
                }

                return currBytes;
            }

            return 0;
        }

        public byte SlaveAddress
        {
            get { return _slaveAddress; }
            set { _slaveAddress = value; }
        }


        /// <summary>
        /// Closes a handle opened by OpenFile. It passes the total byte count and a CRC for the
        /// target to check, and returns the file status from the reply.
        /// </summary>
        public ECmpRequest.FileStatus CloseFile(ushort fileHandle, uint dataLength, uint crc)
        {
            MemoryStream stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode);

            // Both addressing schemes are Intercept with address 0, which every request in this
            // class uses.
            ECmpRequest ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0,
                ECmpRequest.AddressingScheme.Intercept, 0);

            ecmpRequest.CreateFileCloseRequest(stream, fileHandle, dataLength, crc);

            stream = CloseModbusFrameAndSend(stream);

            // ReadByte consumes the function code so ProcessResponse starts at the
            // command-specific bytes.
            if (stream != null && stream.ReadByte() == ECmpModbusFunctionCode)
            {
                object processResult;
                // ProcessResponse parses against the request that produced the reply and hands
                // back the typed result through processResult.
                if (ECmpRequest.ResponseStatus.Ok != ecmpRequest.ProcessResponse(stream, out processResult))
                {
                    stream.Close();
                    throw new InvalidOperationException("File close command failed");
                }
                
                ECmpFileStatusResponse result = (ECmpFileStatusResponse)processResult;

                stream.Close();

                return result.Status;
            }

            throw new InvalidOperationException("Invalid response to close command");
        }

        /// <summary>
        /// Reads one parameter identified by menu and parameter number. The access status is
        /// returned, and value is only meaningful when that status is Ok.
        /// </summary>
        public ECmpRequest.ParameterAccessStatuses ReadParameter(ushort menu, ushort parameter, out decimal value)
        {
            using (MemoryStream stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode))
            {
                ECmpRequest ecmpRequest = ECmpRequest.Create(stream,
                                                             ECmpRequest.AddressingScheme.Intercept,
                                                             0,
                                                             ECmpRequest.AddressingScheme.Intercept,
                                                             0);

                ecmpRequest.CreateReadRequest(stream, menu, parameter);

                using (MemoryStream response = CloseModbusFrameAndSend(stream))
                {
                    stream.Close();
                    if (response == null) throw new InvalidOperationException("Invalid repsonse when reading parameter");

                    // Any reply that does not start with function code 66 is rejected before
                    // parsing.
                    if (response.ReadByte() != ECmpModbusFunctionCode)
                        throw new InvalidOperationException(
                            "Invalid repsonse when reading parameter - unexpected function code");

                    object processResult;
                    ECmpRequest.ResponseStatus result = ecmpRequest.ProcessResponse(response, out processResult);

                    if (result != ECmpRequest.ResponseStatus.Ok)
                        throw new InvalidOperationException("Invalid repsonse when reading parameter");

                    // Read requests produce an ECmpReadResponse, so the untyped result is cast
                    // back to that type.
                    ECmpReadResponse rResult = (ECmpReadResponse)processResult;
                    
                    value = rResult.Value;

                    return rResult.Status;
                }
            }
        }

        public enum ImageType
        {
            Derivative,
            UserProgram
        }

        /// <summary>
        /// Opens a file on the target in the given mode and returns its status. The 16-bit value in
        /// the reply is passed out as the handle used by later write, read, close and delete
        /// requests.
        /// </summary>
        public ECmpRequest.FileStatus OpenFile(string filePath, ECmpRequest.FileAccessMode mode, out ushort fileHandle)
        {
            using (MemoryStream stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode))
            {
                ECmpRequest ecmpRequest = ECmpRequest.Create(stream,
                                                             ECmpRequest.AddressingScheme.Intercept,
                                                             0,
                                                             ECmpRequest.AddressingScheme.Intercept,
                                                             0);

                ecmpRequest.CreateFileOpenRequest(stream, filePath, mode);

                using (MemoryStream response = CloseModbusFrameAndSend(stream))
                {
                    stream.Close();

                    if (response == null) throw new InvalidOperationException("Invalid repsonse when opening file on drive");

                    if (response.ReadByte() != ECmpModbusFunctionCode)
                        throw new InvalidOperationException(
                            "Invalid repsonse when opening file on drive - unexpected function code");

                    object processResult;
                    ECmpRequest.ResponseStatus result = ecmpRequest.ProcessResponse(response, out processResult);

                    if (result != ECmpRequest.ResponseStatus.Ok)
                        throw new InvalidOperationException("Invalid repsonse when opening file on drive");

                    ECmpFileResponseWith16BitData openResponse = (ECmpFileResponseWith16BitData)processResult;
                    response.Close();

                    // The handle is only valid when the returned status is Ok.
                    fileHandle = openResponse.Data;

                    return openResponse.Status;
                }
            }
        }

        public enum Obfuscation
        {
            None,
            Upload,
            Download
        }

        /// <summary>
        /// Copies a local file to the target in 256-byte write requests. It returns false if the
        /// worker cancelled the transfer, in which case the partial file is closed and deleted. It
        /// returns true on success, and throws on any failed step.
        /// </summary>
        public bool DownloadFileToTarget(BackgroundWorker worker, string fileName, string eCmpFilePath, bool obfuscateImage)
        {
            // this code is using a standard ModbusRTU implementation to test the ECMP core library
            // if the hardware supports the ECMP generic modbus interface it should work
            // however do not assume this code runs against all drives, since it is just a test

            // for TCP/IP or ModbusASCII the checksum calculations are different

            // build up image download operation
            MemoryStream stream = null;

            bool cancelled = false;

            try
            {
                // The local file is checked before anything is created on the target.
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException(string.Format("File not found - {0}", fileName));
                }

                ECmpRequest.FileStatus result;
                

                ushort fileHandle;
                // Create mode makes a new file on the target, and its handle is used for every
                // chunk below.
                if ((result = OpenFile(eCmpFilePath, ECmpRequest.FileAccessMode.Create, out fileHandle)) != ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidOperationException(string.Format("Failed to open (create) file on drive : {0}", result.ToString()));
                }

                // dataLength counts only bytes the target has confirmed, so error messages report
                // how far the transfer got.
                uint dataLength = 0;
                // The CRC32 starts at all ones and is complemented at close, so ~crc is the value
                // sent.
                uint crc = UInt32.MaxValue;
                using (FileStream fStream = File.OpenRead(fileName))
                {
                    byte[] data = new byte[256];

                    int readLength;

                    do
                    {
                        readLength = fStream.Read(data, 0, 256);

                        if (readLength > 0)
                        {
                            for (int i = 0; i < readLength; i++)
                            {
                                CrcGenerator.CRC32Byte(ref crc, data[i]);
                            }

                            // Every chunk uses a fresh frame and request object, because each send
                            // closes and replaces the stream.
                            stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode);

                            ECmpRequest ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0,
                                ECmpRequest.AddressingScheme.Intercept, 0);

                            byte obfuscation = obfuscateImage ? (byte)170 : (byte)0;

                            for (int i = 0; i < readLength; i++)
                            {
                                data[i] ^= obfuscation;
                            }

                            // Only readLength bytes of the buffer are sent, so the last chunk may
                            // be shorter than 256.
                            ecmpRequest.CreateFileWriteRequest(stream, fileHandle, (ushort)readLength, data);

                            stream = CloseModbusFrameAndSend(stream);

                            // A null stream means a timeout or CRC failure in SendData.
                            if ((stream == null) || (stream.ReadByte() != ECmpModbusFunctionCode))
                            {
                                if (stream != null) stream.Close();
                                throw new InvalidOperationException("Write to file failed - no response from target");
                            }

                            object processResult;
                            if ((ECmpRequest.ResponseStatus.Ok != ecmpRequest.ProcessResponse(stream, out processResult))
                                || (processResult == null))
                            {
                                throw new InvalidOperationException("Write to file failed - invalid response from drive");
                            }

                            stream.Close();
                            ECmpFileStatusResponse writeResult = (ECmpFileStatusResponse)processResult;

                            // The target can refuse a chunk with a status other than Ok, for
                            // example when it runs out of space. This stops the transfer.
                            if (writeResult.Status != ECmpRequest.FileStatus.Ok)
                            {
                                throw new InvalidOperationException(string.Format("Write to file failed after {1} bytes written: {0}",
                                    writeResult.Status.ToString(), dataLength));
                            }

                            dataLength += (uint)readLength;
                        }

                        if (worker != null)
                        {
                            // report back the percentage of the file transferred
                            if (worker.WorkerReportsProgress)
                            {
                                // An empty file reports 100 to avoid dividing by zero. Otherwise
                                // 512 confirmed bytes of a 1024-byte file report 50.
                                worker.ReportProgress(fStream.Length == 0 ? 100 : (int)((dataLength * 100L) / fStream.Length), null);
                            }

                            // if the background step has been cancelled then abort
                            if (worker.WorkerSupportsCancellation)
                            {
                                // Cancellation is checked after each chunk, so at most one more
                                // chunk is sent after it is requested.
                                if (worker.CancellationPending) cancelled = true;
                            }
                        }
                    } while ((readLength != 0) && !cancelled);

                    fStream.Close();
                }

                // A cancelled transfer is closed with CRC 0 and then deleted. A finished one is
                // closed with the complemented CRC, and any status other than Ok is reported as a
                // data error.
                if (cancelled)
                {
                    CloseFile(fileHandle, dataLength, 0);
                    DeleteFile(SlaveAddress, eCmpFilePath);
                }
                else if ((result = CloseFile(fileHandle, dataLength, ~crc)) != ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidDataException(string.Format("There was an error with the file download {0}", result.ToString()));
                }
            }
            finally
            {
                // Closes whichever reply stream is still open if an exception left the loop early.
                if (stream != null) stream.Close();
            }

            return !cancelled;
        }

        /// <summary>
        /// Probes for a file by opening it for read. Every status except FileNotFound counts as
        /// existing, and any handle obtained is closed again.
        /// </summary>
        public bool EcmpFileExists(string filePath)
        {
            ushort fileHandle = 0;
            try
            {
                return ECmpRequest.FileStatus.FileNotFound != OpenFile(filePath, ECmpRequest.FileAccessMode.Read, out fileHandle);
            }
            finally
            {
                // Handle 0 is treated as no handle, so nothing is closed when the open failed.
                if (fileHandle != 0) CloseFile(fileHandle, 0, 0);
            }
        }

        /// <summary>
        /// Copies a file from the target to a local file, reading up to 256 bytes per request until
        /// the target reports OkEof. It then closes the handle with the CRC of the received data.
        /// </summary>
        public void UploadFileFromTarget(string fileName, string eCmpFilePath, bool useObfuscation)
        {
            // this code is using a standard ModbusRTU implementation to test the ECMP core library
            // if the hardware supports the ECMP generic modbus interface it should work
            // however do not assume this code runs against all drives, since it is just a test

            // for TCP/IP or ModbusASCII the checksum calculations are different

            // build up image upload operation
            MemoryStream stream = null;


            try
            {
                // The existence probe opens and closes the file once before the real open below.
                if (!EcmpFileExists(eCmpFilePath))
                {
                    throw new InvalidOperationException("File not found on drive");
                }

                ECmpRequest.FileStatus result;
                

                ushort fileHandle;
                if ((result = OpenFile(eCmpFilePath, ECmpRequest.FileAccessMode.Read, out fileHandle)) !=
                    ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidOperationException(string.Format("Failed to open file on drive : {0}", result.ToString()));
                }

                uint dataLength = 0;
                uint crc = UInt32.MaxValue;
                // File.Create replaces any existing local file, so a failed upload can leave a
                // partial or empty file behind.
                using (FileStream fStream = File.Create(fileName))
                {
                    byte useObfuscationByte = useObfuscation ? (byte) 85 : (byte) 0;

                    ECmpFileResponseWithDataArray returnedData;
                    do
                    {
                        stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode);

                        ECmpRequest ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0,
                                                                     ECmpRequest.AddressingScheme.Intercept, 0);

                        // max possible chunks are 256 bytes
                        ecmpRequest.CreateFileReadRequest(stream, fileHandle, 256);

                        // The read request asks for up to 256 bytes. The reply's Length field
                        // tells how many were actually returned.
                        stream = CloseModbusFrameAndSend(stream);

                        if ((stream == null) || (stream.ReadByte() != ECmpModbusFunctionCode))
                        {
                            throw new InvalidOperationException("Read file failed - no repsonse from target");
                        }

                        object processResult;
                        if ((ECmpRequest.ResponseStatus.Ok != ecmpRequest.ProcessResponse(stream, out processResult))
                            || (processResult == null))
                        {
                            throw new InvalidOperationException("Read file failed - invalid respose from drive");
                        }

                        stream.Close();
                        returnedData = (ECmpFileResponseWithDataArray) processResult;

                        // Ok, OkMoreData and OkEof all carry data, and any other status aborts the
                        // upload.
                        if ((returnedData.Status != ECmpRequest.FileStatus.Ok) && (returnedData.Status != ECmpRequest.FileStatus.OkMoreData)
                            && (returnedData.Status != ECmpRequest.FileStatus.OkEof))
                        {
                            throw new InvalidOperationException(string.Format("Read file failed after {1} bytes read: {0}",
                                                                               returnedData.Status.ToString(), dataLength));
                        }

                        dataLength += returnedData.Length;

                        byte[] data = new byte[returnedData.Length];
                        for (int i = 0; i < returnedData.Length; i++)
                        {
                            // The CRC is taken over the bytes after the XOR is removed, matching
                            // what is written locally.
                            data[i] = (byte)(returnedData.Data[i] ^ useObfuscationByte);
                            CrcGenerator.CRC32Byte(ref crc, data[i]);
                        }
                        fStream.Write(data, 0, (int) returnedData.Length);
                    } while (returnedData.Status != ECmpRequest.FileStatus.OkEof);

                    fStream.Close();
                }

                // Closing with the complemented CRC lets the target report a mismatch, which
                // becomes an InvalidDataException.
                if ((result = CloseFile(fileHandle, dataLength, ~crc)) != ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidDataException(
                        string.Format("There was an error with the file upload {0}", result.ToString()));
                }
            }
            finally
            {
                if (stream != null) stream.Close();
            }
        }
        public static Obfuscation FileObfuscation(string fileName)
        {
            Obfuscation result = Obfuscation.None;

            using (FileStream fstream = File.OpenRead(fileName))
            {
                // Two bytes are needed for the length check, so shorter files are rejected.
                if (fstream.Length < 2) throw new InvalidDataException("Image file is too short");
                byte[] data = new byte[4];

                fstream.Read(data, 0, 2);
                int check = (data[0] << 8) | data[1];

                if (check != fstream.Length)
                {
                    if ((check ^ 0xAAAA) == fstream.Length)
                        result = Obfuscation.Download;
                    else if ((check ^ 0x5555) == fstream.Length)
                        result = Obfuscation.Upload;
                }

                fstream.Close();
            }

            return result;
        }

        /// <summary>
        /// Rewrites an image file in place with the detected XOR removed. Files detected as None
        /// are left untouched.
        /// </summary>
        public static void RemoveImageFileObfuscation(string fileName)
        {
            Obfuscation ofuscationNeeded = FileObfuscation(fileName);
            if (ofuscationNeeded == Obfuscation.None) return;

            byte[] data;

            using (FileStream fstream = File.OpenRead(fileName))
            {
                // The whole file is loaded into memory because it is rewritten to the same path.
                data = new byte[fstream.Length];

                fstream.Read(data, 0, data.Length);
                fstream.Close();
            }

            // The XOR value matches the one detected: 0xAA for Download and 0x55 for Upload.
            byte xorValue =
                (ofuscationNeeded == Obfuscation.Download) ? (byte)0xAA : (byte)0x55;

            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(data[i] ^ xorValue);
            }

            using (FileStream fstream = File.Create(fileName))
            {
                fstream.Write(data, 0, data.Length);
                fstream.Close();
            }
        }

        /// <summary>
        /// Compares a local file with a file on the target by uploading the target copy to a
        /// temporary file. Returns -1 or 1 like a comparer on the first difference in length or
        /// content, or 0 when they are identical.
        /// </summary>
        public int CompareFileWithDrive(string fileName, string eCmpFilePath)
        {
            if (!EcmpFileExists(eCmpFilePath))
            {
                throw new InvalidOperationException("There is no file on the drive to compare with");
            }

            // A temporary file is created now and deleted in the finally block, whatever the
            // outcome.
            string tempFile = Path.GetTempFileName();

            try
            {
                // upload the file from the drive to a temp file
                UploadFileFromTarget(tempFile, eCmpFilePath, false);

                // open both files and read byte by byte
                using (FileStream input1 = File.OpenRead(fileName))
                {
                    // Files of different lengths are ordered by length without reading their
                    // contents.
                    using (FileStream input2 = File.OpenRead(tempFile))
                    {
                        // quick check - if the file lengths are different abort straight away
                        if (input1.Length != input2.Length)
                            return
                                (input1.Length < input2.Length) ? -1 : 1;

                        int input1Data;
                        // The lengths are already equal here, so both streams reach their end
                        // together.
                        while ((input1Data = input1.ReadByte()) != -1)
                        {
                            int input2Data = input2.ReadByte();

                            if (input1Data != input2Data)
                                return
                                    (input1Data < input2Data) ? -1 : 1;
                        }

                        input2.Close();
                    }
                    input1.Close();
                }
            }
            finally
            {
                // remove the temporary file
                File.Delete(tempFile);
            }

            // files are the same
            return 0;
        }

        /// <summary>
        /// Deletes a file on the target by opening it for read to get a handle and then sending a
        /// delete request for that handle. If the open does not return Ok, nothing is deleted and
        /// no error is raised.
        /// </summary>
        public void DeleteFile(byte slaveAddress, string eCmpFilePath)
        {
            if (!EcmpFileExists(eCmpFilePath))
            {
                throw new InvalidOperationException("File not on drive to delete");
            }

            ushort fileHandle;
            if (OpenFile(eCmpFilePath, ECmpRequest.FileAccessMode.Read, out fileHandle) == ECmpRequest.FileStatus.Ok)
            {
                // The delete frame uses the slaveAddress argument, while the existence check and
                // open use the SlaveAddress property.
                using (MemoryStream memStream = CreateModbusFrame(slaveAddress, ECmpModbusFunctionCode))
                {
                    ECmpRequest ecmpRequest = ECmpRequest.Create(memStream,
                                                             ECmpRequest.AddressingScheme.Intercept,
                                                             0,
                                                             ECmpRequest.AddressingScheme.Intercept,
                                                             0);

                    ecmpRequest.CreateFileDeleteRequest(memStream, fileHandle);

                    using (MemoryStream response = CloseModbusFrameAndSend(memStream))
                    {
                        memStream.Close();

                        if ((response == null) || (response.ReadByte() != ECmpModbusFunctionCode))
                            throw new InvalidOperationException("Invalid repsonse when deleting file on drive");

                        object processResult;
                        if (ECmpRequest.ResponseStatus.Ok != ecmpRequest.ProcessResponse(response, out processResult))
                            throw new InvalidOperationException("Invalid response when deleting file on drive");

                        ECmpFileStatusResponse fileResponse = (ECmpFileStatusResponse)processResult;

                        // A status other than Ok from the delete reply is thrown with that status
                        // in the message.
                        if (fileResponse.Status != ECmpRequest.FileStatus.Ok)
                        {
                            throw new InvalidOperationException(string.Format("Failed to delete file : {0}", fileResponse.Status.ToString()));
                        }

                        response.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Closes and disposes the port, including one passed to the constructor by the caller.
        /// </summary>
        public void Dispose()
        {
            if (_port != null)
            {
                _port.Close();
                _port.Dispose();
            }
        }

        /// <summary>
        /// Sends a reset request of the given type. Returns true only when a reset response came
        /// back with status 0, and throws if the exchange itself failed.
        /// </summary>
        public bool Reset(byte resetType)
        {
            object resetResult;
            using (MemoryStream stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode))
            {
                ECmpRequest ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0,
                                                             ECmpRequest.AddressingScheme.Intercept, 0);

                ecmpRequest.CreateResetRequest(stream, resetType);

                using (MemoryStream response = CloseModbusFrameAndSend(stream))
                {
                    if ((response == null) || (response.ReadByte() != ECmpModbusFunctionCode)
                                            || (ECmpRequest.ResponseStatus.Ok != ecmpRequest.ProcessResponse(response, out resetResult)))
                    {
                        throw new InvalidOperationException("Invalid repsonse from target");
                    }
                }
            }

            // The as-operator returns null when the parsed result is not an identify response,
            // rather than throwing.
            return (resetResult != null) && (((ECmpResetResponse)resetResult).Status == 0);
        }

        /// <summary>
        /// Asks the target for one identify attribute and returns the parsed response, or null when
        /// the result is not an ECmpIdentifyResponse.
        /// </summary>
        public ECmpIdentifyResponse Identify(ECmpRequest.IdentifyAttributes attribute)
        {
            object identifyResult;
            using (MemoryStream stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode))
            {
                ECmpRequest ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0,
                                                             ECmpRequest.AddressingScheme.Intercept, 0);

                ecmpRequest.CreateIdentifyRequest(stream, attribute);

                using (MemoryStream response = CloseModbusFrameAndSend(stream))
                {
                    if ((response == null) || (response.ReadByte() != ECmpModbusFunctionCode)
                                            || (ECmpRequest.ResponseStatus.Ok != ecmpRequest.ProcessResponse(response, out identifyResult)))
                    {
                        throw new InvalidOperationException("Invalid repsonse from target");
                    }
                }
            }

            return identifyResult as ECmpIdentifyResponse;
        }
    }
}
