/*
 * Carries out file transfers to and from a device over a serial port, wrapping each file request
 * in a Modbus-style frame with function code 0x42. Every operation builds a frame with
 * CreateModbusFrame and lets ECmpRequest append the request body. CloseModbusFrameAndSend then
 * appends a CRC, exchanges the frame through SendData and returns the reply payload, which
 * ECmpRequest.ProcessResponse parses into a status response. Transfers open a file to get a
 * handle, move data in fixed-size chunks while accumulating a CRC-32 of the unmasked bytes, and
 * close the handle with the byte count and final CRC. Static helpers detect and strip the XOR
 * masks that image files can carry.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.ComponentModel;

namespace Code_Tables.ECMP
{
    public class ECmpFunctions : IDisposable
    {
        #region Modbus Specific
        /// <summary>
        /// Written after the slave address in every request; a reply is accepted only when its
        /// first payload byte equals it.
        /// </summary>
        private const int ECmpModbusFunctionCode = 0x42;
        /// <summary>
        /// Size of the one buffer that holds both the outgoing frame and the reply, and the cap on
        /// how many reply bytes SendData waits for.
        /// </summary>
        private enum BufferData : int
        {
            Size = 1024,
        }

        /// <summary>
        /// Milliseconds SendData waits for the first reply byte.
        /// </summary>
        private int _timeoutTime = 5000;
        public int TimeoutTime { get { return _timeoutTime; } set { _timeoutTime = value; } }

        private int _baudRate = 19200;
        public int BaudRate { get { return _baudRate; } set { _baudRate = value; } }

        /// <summary>
        /// PortName and BaudRate take effect only in the first constructor, which opens the port;
        /// changing them afterwards does not reconfigure the open port.
        /// </summary>
        private string _portName = "COM1";
        public string PortName { get { return _portName; } set { _portName = value; } }
        /// <summary>
        /// Owned by this instance whichever constructor set it: Dispose closes and disposes it,
        /// including a port that was passed in.
        /// </summary>
        private readonly SerialPort _port;

        private byte _slaveAddress;

        /// <summary>
        /// Starts a request with the address byte and function code; the caller appends the body
        /// and passes the stream to CloseModbusFrameAndSend, which closes it.
        /// </summary>
        private static MemoryStream CreateModbusFrame(byte slaveAddress, byte functionCode)
        {
            var outputStream = new MemoryStream();
            outputStream.WriteByte(slaveAddress);
            outputStream.WriteByte(functionCode);

            return outputStream;
        }

        /// <summary>
        /// GetBuffer is paired with the stream's Length so only written bytes enter the CRC. One
        /// array carries the request out and the reply back, because SendData reads into it. The
        /// returned stream skips the reply's address byte and its two CRC bytes, so it begins at
        /// the function code: a 9-byte reply yields a 6-byte stream from offset 1. Null means a
        /// timeout, a CRC mismatch or a reply with nothing beyond address and CRC.
        /// </summary>
        private MemoryStream CloseModbusFrameAndSend(MemoryStream stream)
        {
            var data = new byte[(int)BufferData.Size];

            var crc = CrcGenerator.ModbusRtuCRC(stream.GetBuffer(), (int)stream.Length);
            // High byte first, the same order SendData uses when it checks the CRC of a reply.
            stream.WriteByte((byte)(crc >> 8));
            stream.WriteByte((byte)crc);

            // Rewinds so the whole frame, CRC included, is copied into data.
            stream.Seek(0, SeekOrigin.Begin);
            var numberOfBytes = stream.Read(data, 0, (int)BufferData.Size);
            stream.Close();

            var bytesReceived = SendData(data, numberOfBytes);

            if (bytesReceived <= 3)
                return null;

            return new MemoryStream(data, 1, bytesReceived - 3);
        }
        #endregion

        /// <summary>
        /// Opens the port at once with 8 data bits, no parity and two stop bits, so construction
        /// fails if the port cannot be opened.
        /// </summary>
        public ECmpFunctions(string portName, int baudRate, int timeout)
        {
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.TimeoutTime = timeout;

            _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.Two);
            _port.Open();
        }

        /// <summary>
        /// Adopts an existing port; an infinite ReadTimeout becomes int.MaxValue so the wait loop
        /// in SendData still has a finite bound.
        /// </summary>
        public ECmpFunctions(System.IO.Ports.SerialPort port)
        {
            if (port == null)
            {
                throw new ArgumentNullException("port");
            }

            this.PortName = port.PortName;
            this.BaudRate = port.BaudRate;
            this.TimeoutTime = port.ReadTimeout == SerialPort.InfiniteTimeout ? int.MaxValue : port.ReadTimeout;
            _port = port;
            if (!_port.IsOpen)
            {
                _port.Open();
            }
        }
        /// <summary>
        /// Sends bytesToSend bytes from data and reuses data for the reply, returning the number of
        /// reply bytes (address through CRC), or 0 on timeout or CRC mismatch. All waits are busy
        /// loops on DateTime.Now, so the calling thread is held for the whole exchange.
        /// </summary>
        private int SendData(byte[] data, int bytesToSend)
        {
            var time = DateTime.Now;
            // Keeps the line idle for 10 ms before each frame.
            do {} while ((DateTime.Now - time).TotalMilliseconds < 10);

            // Drops stale bytes so the count taken below belongs only to this reply.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();

            _port.Handshake = Handshake.None;
            _port.RtsEnable = true;

            _port.Write(data, 0, bytesToSend);
            var bytesSentStr = new StringBuilder("\r\nOut:\t", (int)BufferData.Size);

            for (int i = 0; i < bytesToSend; i++)
            {
                bytesSentStr.Append(data[i].ToString("X2")).Append(" ");
                if ((i + 1) % 16 == 0)
                    bytesSentStr.AppendLine().Append("\t");
            }
            time = DateTime.Now;
            // Waits until the first reply byte arrives or TimeoutTime milliseconds pass.
            do {} while (_port.BytesToRead <= 0 && (DateTime.Now - time).TotalMilliseconds < TimeoutTime);

            if (_port.BytesToRead > 0)
            {
                // Unequal starting values force at least one pass. Each pass samples BytesToRead
                // 140 ms apart, and the loop ends when the count stops growing or reaches Size.
                // Example: samples of 5 then 12, followed by 12 then 12, end the loop with
                // currBytes 12.
                int prevBytes = 0;
                int currBytes = 1;
                while ((prevBytes != currBytes) && (currBytes < (int)BufferData.Size))
                {
                    prevBytes = _port.BytesToRead;
                    time = DateTime.Now;
                    do {} while ((DateTime.Now - time).TotalMilliseconds < 140);
                    currBytes = _port.BytesToRead;
                }

                // Reads into the array that held the request; the returned count is currBytes, not
                // the result of Read.
                _port.Read(data, 0, (int)BufferData.Size);

                bytesSentStr.Remove(0, bytesSentStr.Length);
                bytesSentStr.Append("\r\nIn:\t");

                for (int i = 0; i < currBytes; i++)
                {
                    bytesSentStr.Append(data[i].ToString("X2")).Append(" ");
                    if (i > 0 && i % 16 == 0)
                        bytesSentStr.AppendLine().Append("\t");
                }
                // The last two bytes are the CRC, high byte first, checked against the CRC of
                // everything before them. A mismatch reports 0 bytes, which
                // CloseModbusFrameAndSend turns into null; replies of two bytes or fewer are
                // returned unchecked.
                if (currBytes > 2)
                {
                    var crc = CrcGenerator.ModbusRtuCRC(data, currBytes - 2);
                    var packetCrc = (data[currBytes - 2] << 8) + data[currBytes - 1];

                    if (crc != packetCrc)
                    {
                        bytesSentStr.Append(" [CRC fail]");
                        currBytes = 0;
                    }
                }

                return currBytes;
            }
            return 0;
        }

        public enum Obfuscation
        {
            None,
            Upload,
            Download
        }

        public enum ImageType
        {
            Derivative,
            UserProgram
        }
        /// <summary>
        /// First byte of every frame built by the instance methods; defaults to 0.
        /// </summary>
        public byte SlaveAddress
        {
            get { return _slaveAddress; }
            set { _slaveAddress = value; }
        }
        /// <summary>
        /// Sends a close for fileHandle with the byte count and CRC the device is to check, and
        /// returns the device's file status. It throws when no valid reply comes back or
        /// ProcessResponse does not report Ok, so callers only ever see statuses from a well-formed
        /// reply.
        /// </summary>
        public ECmpRequest.FileStatus CloseFile(ushort fileHandle, uint dataLength, uint crc)
        {
            var stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode);
            var ecmpRequest = ECmpRequest.Create(stream,
                ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
            ecmpRequest.CreateFileCloseRequest(stream, fileHandle, dataLength, crc);

            stream = CloseModbusFrameAndSend(stream);
            if (stream != null && stream.ReadByte() == ECmpModbusFunctionCode)
            {
                ECmpFileStatusResponse fileStatusResponse;
                if (ecmpRequest.ProcessResponse(stream, out fileStatusResponse) == ECmpRequest.ResponseStatus.Ok)
                {
                    stream.Close();
                    return fileStatusResponse.Status;
                }

                stream.Close();

                throw new InvalidOperationException("File close command failed");
            }

            throw new InvalidOperationException("Invalid response to close command");
        }
        /// <summary>
        /// Returns the device's status for the open and, through fileHandle, the 16-bit handle that
        /// later requests must carry. The cast assumes ProcessResponse produces an
        /// ECmpFileResponseWith16BitData for an open request.
        /// </summary>
        public ECmpRequest.FileStatus OpenFile(string filePath, ECmpRequest.FileAccessMode mode, out ushort fileHandle)
        {
            using (var stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode))
            {
                var ecmpRequest = ECmpRequest.Create(stream,
                    ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
                ecmpRequest.CreateFileOpenRequest(stream, filePath, mode);

                using (var responseStream = CloseModbusFrameAndSend(stream))
                {
                    stream.Close();

                    if ((responseStream == null) || (responseStream.ReadByte() != ECmpModbusFunctionCode))
                    {
                        throw new InvalidOperationException("Invalid repsonse when opening file on drive");
                    }

                    ECmpFileStatusResponse response;
                    if (ecmpRequest.ProcessResponse(responseStream, out response) != ECmpRequest.ResponseStatus.Ok)
                    {
                        throw new InvalidOperationException("Invalid repsonse when opening file on drive");
                    }

                    var fileResponse = (ECmpFileResponseWith16BitData)response;
                    responseStream.Close();
                    fileHandle = fileResponse.Data;

                    return fileResponse.Status;
                }
            }
        }

        /// <summary>
        /// Writes a local file to eCmpFilePath in 1000-byte write requests and returns false if the
        /// worker cancelled, true otherwise. The device file is opened in Create mode, and every
        /// chunk must come back with status Ok. The close carries the total byte count and the
        /// complemented CRC-32 of the unmasked bytes. Any failure throws, and a cancellation closes
        /// the handle and deletes the partial file on the device.
        /// </summary>
        public bool DownloadFileToTarget(BackgroundWorker worker, string fileName, string eCmpFilePath, bool obfuscateImage)
        {
            MemoryStream stream = null;
            bool operationCanceled = false;

            try
            {
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException(string.Format("File not found - {0}", fileName));
                }

                ECmpRequest.FileStatus status;
                ushort fileHandle;
                if ((status = OpenFile(eCmpFilePath, ECmpRequest.FileAccessMode.Create, out fileHandle)) != ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidOperationException(string.Format("Failed to open (create) file on drive : {0}", status));
                }

                uint byteWrittenTotal = 0;
                // CRC-32 starts at all ones and is complemented when sent with the close.
                uint crc = 0xFFFFFFFF;

                using (var fileStream = File.OpenRead(fileName))
                {
                    var data = new byte[1000];// max data size, 250 int, 1000 bytes
                    int bytesToWrite;

                    do
                    {
                        bytesToWrite = fileStream.Read(data, 0, 1000);

                        if (bytesToWrite > 0)
                        {
                            // The CRC is taken before the mask is applied, so it covers the file's
                            // own bytes.
                            for (int i = 0; i < bytesToWrite; i++)
                            {
                                CrcGenerator.CRC32Byte(ref crc, data[i]);
                            }

                            stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode);
                            var ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
                            byte obfuscationByte = obfuscateImage ? (byte)0xAA : (byte)0x00;

                            for (int i = 0; i < bytesToWrite; i++)
                            {
                                data[i] = (byte)(data[i] ^ obfuscationByte);
                            }

                            ecmpRequest.CreateFileWriteRequest(stream, fileHandle, (ushort)bytesToWrite, data);

                            // stream now refers to the reply; if an exception leaves it open, the
                            // finally block closes it.
                            stream = CloseModbusFrameAndSend(stream);
                            if ((stream == null) || (stream.ReadByte() != ECmpModbusFunctionCode))
                            {
                                if (stream != null)
                                    stream.Close();
                                throw new InvalidOperationException("Write to file failed - no response from target");
                            }

                            ECmpFileStatusResponse response;
                            if ((ecmpRequest.ProcessResponse(stream, out response) != ECmpRequest.ResponseStatus.Ok) || (response == null))
                            {
                                throw new InvalidOperationException("Write to file failed - invalid response from drive");
                            }

                            stream.Close();
                            if (response.Status != ECmpRequest.FileStatus.Ok)
                            {
                                throw new InvalidOperationException(string.Format("Write to file failed after {1} bytes written: {0}", response.Status, byteWrittenTotal));
                            }

                            // Counted only after the device accepts the chunk, so the error
                            // message above reports bytes confirmed as written.
                            byteWrittenTotal += (uint)bytesToWrite;
                        }

                        // Progress and cancellation are checked after every pass, including the
                        // last one, where Read returned 0.
                        if (worker != null)
                        {
                            if (worker.WorkerReportsProgress)
                            {
                                // Widened to ulong so large files cannot overflow the product: 500
                                // of 2000 bytes gives 25, and an empty file reports 100.
                                worker.ReportProgress(
                                    fileStream.Length == 0 ? 100 : (int)((((ulong)byteWrittenTotal*100)/(ulong)fileStream.Length)));
                            }

                            if (worker.WorkerSupportsCancellation && worker.CancellationPending)
                            {
                                operationCanceled = true;
                            }
                        }
                    } while (bytesToWrite != 0 && !operationCanceled);

                    fileStream.Close();
                }

                // On cancel the close sends CRC 0, and DeleteFile removes the partly written file;
                // their statuses are not checked here, though either call can throw.
                if (operationCanceled)
                {
                    CloseFile(fileHandle, byteWrittenTotal, 0);
                    DeleteFile(SlaveAddress, eCmpFilePath);
                }
                else
                {
                    // A finished download accepts Ok or OkEof from the close.
                    switch (status = CloseFile(fileHandle, byteWrittenTotal, ~crc))
                    {
                        case ECmpRequest.FileStatus.Ok:
                        case ECmpRequest.FileStatus.OkEof:
                            break;

                        default:
                            throw new InvalidDataException(string.Format("There was an error with the file download {0}", status));
                    }
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return !operationCanceled;
        }

        /// <summary>
        /// True unless a Read-mode open reports FileNotFound, so other failure statuses also count
        /// as existing. A nonzero handle is closed in finally, and a handle of 0 is taken as never
        /// opened; exceptions from OpenFile propagate.
        /// </summary>
        public bool EcmpFileExists(string filePath)
        {
            ushort fileHandle = 0;
            try
            {
                return (OpenFile(filePath, ECmpRequest.FileAccessMode.Read, out fileHandle) != ECmpRequest.FileStatus.FileNotFound);
            }
            finally
            {
                // Make sure it's closed - if we don't expect it to be going to be opened again so it's safe to close it now
                if (fileHandle != 0)
                {
                    CloseFile(fileHandle, 0, 0);
                }
            }
        }

        public void UploadFileFromTarget(string fileName, string eCmpFilePath, bool useObfuscation)
        {
            MemoryStream stream = null;

            try 
	        {	        
		        // The existence check opens and closes the file once before the real open below.
		        if (!EcmpFileExists(eCmpFilePath))
                {
                    throw new InvalidOperationException("File not found on drive");                
                }

                ECmpRequest.FileStatus status;
                ushort fileHandle;

                if ((status = OpenFile(eCmpFilePath, ECmpRequest.FileAccessMode.Read, out fileHandle)) != ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidOperationException(string.Format("Failed to open file on drive : {0}", status));
                }

                uint byteReadTotal = 0;
                uint crc = 0xFFFFFFFF;

                using (var fileStream = File.Create(fileName))
                {
                    var obfuscationByte = useObfuscation ? (byte)0x55 : (byte)0x00;

                    ECmpFileResponseWithDataArray fileResponseWithData;
                    do
                    {
                        stream = CreateModbusFrame(SlaveAddress, ECmpModbusFunctionCode);
                        var ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
                        ecmpRequest.CreateFileReadRequest(stream, fileHandle, 256);

                        stream = CloseModbusFrameAndSend(stream);
                        if ((stream == null) || (stream.ReadByte() != ECmpModbusFunctionCode))
                        {
                            throw new InvalidOperationException("Read file failed - no repsonse from target");
                        }

                        ECmpFileStatusResponse response;
                        if ((ecmpRequest.ProcessResponse(stream, out response) != ECmpRequest.ResponseStatus.Ok) || (response == null))
                        {
                            throw new InvalidOperationException("Read file failed - invalid respose from drive");
                        }

                        stream.Close();

                        // The cast assumes ProcessResponse returns an
                        // ECmpFileResponseWithDataArray for a read request.
                        fileResponseWithData = (ECmpFileResponseWithDataArray)response;
                        // Ok and OkMoreData continue the loop, and OkEof ends it after this chunk
                        // is written; any other status aborts.
                        if ((fileResponseWithData.Status != ECmpRequest.FileStatus.Ok) && (fileResponseWithData.Status != ECmpRequest.FileStatus.OkMoreData) && (fileResponseWithData.Status != ECmpRequest.FileStatus.OkEof))
                        {
                            throw new InvalidOperationException(string.Format("Read file failed after {1} bytes read: {0}", fileResponseWithData.Status, byteReadTotal));
                        }

                        byteReadTotal += fileResponseWithData.Length;

                        var data = new byte[fileResponseWithData.Length];
                        for (int i = 0; i < fileResponseWithData.Length; i++)
                        {
                            // The CRC is taken after unmasking, so it covers the bytes written to
                            // the local file.
                            data[i] = (byte)(fileResponseWithData.Data[i] ^ obfuscationByte);
                            CrcGenerator.CRC32Byte(ref crc, data[i]);
                        }

                        fileStream.Write(data, 0, fileResponseWithData.Length);
                    } while (fileResponseWithData.Status != ECmpRequest.FileStatus.OkEof);

                    fileStream.Close();
                }

                if ((status = CloseFile(fileHandle, byteReadTotal, ~crc)) != ECmpRequest.FileStatus.Ok)
                {
                    throw new InvalidDataException(string.Format("There was an error with the file upload {0}", status));
                }
	        }
	        finally
	        {
                if (stream != null)
                    stream.Close();
	        }
        }

        /// <summary>
        /// Reads the first two bytes as a big-endian length and compares it with the file size.
        /// Equal means no mask; equal after XOR with 0xAAAA means Download, and after XOR with
        /// 0x5555 means Upload; anything else stays None. Example: a 256-byte file starting 0xAB
        /// 0xAA gives 0xABAA, and 0xABAA ^ 0xAAAA = 0x0100 = 256, so Download. A file over 65535
        /// bytes can never match and gets None.
        /// </summary>
        public static Obfuscation FileObfuscation(string fileName)
        {
            var obfuscation = Obfuscation.None;

            using (var stream = File.OpenRead(fileName))
            {
                if (stream.Length < 2)
                {
                    throw new InvalidDataException("Image file is too short");
                }

                var data = new byte[4];
                stream.Read(data, 0, 2);
                var fileLength = (data[0] << 8) | data[1];

                if (fileLength != stream.Length)
                {
                    if ((fileLength ^ 0xAAAA) == stream.Length)
                    {
                        obfuscation = Obfuscation.Download;
                    }
                    else if ((fileLength ^ 0x5555) == stream.Length)
                    {
                        obfuscation = Obfuscation.Upload;
                    }
                }

                stream.Close();
            }

            return obfuscation;
        }

        /// <summary>
        /// Does nothing for None. Otherwise it loads the whole file, XORs every byte with 0xAA for
        /// Download or 0x55 for Upload, and overwrites the file. The header bytes are unmasked too,
        /// so afterwards they hold the plain length and the file reads as None.
        /// </summary>
        public static void RemoveImageFileObfuscation(string fileName)
        {
            var obfuscation = FileObfuscation(fileName);

            if (obfuscation == Obfuscation.None)
            {
                return;
            }

            byte[] content;
            using (var stream = File.OpenRead(fileName))
            {
                content = new byte[stream.Length];
                stream.Read(content, 0, content.Length);
                stream.Close();
            }

            var obfuscationByte = (obfuscation == Obfuscation.Download) ? (byte)0xAA : (byte)0x55;

            for (int i = 0; i < content.Length; i++)
            {
                content[i] ^= obfuscationByte;
            }

            using (var fileStream = File.Create(fileName))
            {
                fileStream.Write(content, 0, content.Length);
                fileStream.Close();
            }
        }
        /// <summary>
        /// Returns -1, 0 or 1 like a comparer: the shorter file is less, otherwise the first
        /// differing byte decides, and equal content gives 0. The drive copy is fetched unmasked
        /// into a temporary file, which the finally block deletes on every path. The using blocks
        /// sit inside the try, so both streams are closed before the delete runs.
        /// </summary>
        public int CompareFileWithDrive(string fileName, string eCmpFilePath)
        {
            if (!EcmpFileExists(eCmpFilePath))
            {
                throw new InvalidOperationException("There is no file on the drive to compare with");
            }

            var temporaryFile = Path.GetTempFileName();
            try
            {
                UploadFileFromTarget(temporaryFile, eCmpFilePath, false);

                using (var fileStream = File.OpenRead(fileName))
                {
                    using (var temporaryFileStream = File.OpenRead(temporaryFile))
                    {
                        if (fileStream.Length != temporaryFileStream.Length)
                        {
                            return (fileStream.Length < temporaryFileStream.Length) ? -1 : 1;
                        }

                        int currentByte;
                        while ((currentByte = fileStream.ReadByte()) != -1)
                        {
                            int temporaryByte = temporaryFileStream.ReadByte();
                            if (currentByte != temporaryByte)
                            {
                                return (currentByte < temporaryByte) ? -1 : 1;
                            }
                        }

                        temporaryFileStream.Close();
                    }

                    fileStream.Close();
                }
            }
            finally
            {
                File.Delete(temporaryFile);
            }

            return 0;
        }

        /// <summary>
        /// Checks existence, reopens the file in Read mode to get a handle, and sends a delete for
        /// that handle. The open goes to the SlaveAddress property, while the delete frame uses the
        /// slaveAddress argument. If the open does not return Ok, nothing is sent and no error is
        /// raised; a delete status other than Ok throws.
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
                using (var stream = CreateModbusFrame(slaveAddress, ECmpModbusFunctionCode))
                {
                    var ecmpRequest = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
                    ecmpRequest.CreateFileDeleteRequest(stream, fileHandle);

                    using (var responseStream = CloseModbusFrameAndSend(stream))
                    {
                        stream.Close();
                        if ((responseStream == null) || (responseStream.ReadByte() != ECmpModbusFunctionCode))
                        {
                            throw new InvalidOperationException("Invalid repsonse when deleting file on drive");
                        }

                        ECmpFileStatusResponse fileStatusResponse;
                        if (ecmpRequest.ProcessResponse(responseStream, out fileStatusResponse) != ECmpRequest.ResponseStatus.Ok)
                        {
                            throw new InvalidOperationException("Invalid response when deleting file on drive");
                        }

                        if (fileStatusResponse.Status != ECmpRequest.FileStatus.Ok)
                        {
                            throw new InvalidOperationException(string.Format("Failed to delete file : {0}", fileStatusResponse.Status));
                        }

                        responseStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Closes and disposes the port, whichever constructor supplied it.
        /// </summary>
        public void Dispose()
        {
            if (_port != null)
            {
                _port.Close();
                _port.Dispose();
            }
        }
    }
}
