/*
 * Flashes a program from a Motorola hex file into a drive's power stage processor over a serial
 * port, as a plug-in that offers one programmable target and a Program method run on a
 * BackgroundWorker. Program is a state machine. It first sends a fixed frame to the control board
 * at the user's baud rate and asks the user to swap cables. It then polls for the processor at
 * 9600 baud, downloads and echo-checks a boot loader taken from embedded resources, and streams
 * the application in checksummed 256-byte blocks. Progress and messages go through the worker, and
 * the serial port is closed in a finally block however the run ends.
 */
using System.ComponentModel;
using System.IO;
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using SPFlashPlugIn;

namespace MentorMPPower_Flash
{
    public class MentorMpPowerFlash : SpFlashPlugin
    {
        /// <summary>
        /// Baud rate used while connecting to the power stage processor and again when the port is
        /// reopened after the boot loader's rate-change command, whatever rate the user picked.
        /// </summary>
        private const int FixedProgrammingBaudRate = 9600;
        /// <summary>
        /// Eight-byte frame written once per cycle at the user's chosen baud rate, right before the
        /// user is asked to change cables.
        /// </summary>
        private readonly byte[] _accessFrame = new byte[]
            { 0x01, 0x06, 0x26, 0x55, 0x00, 0x01, 0x53, 0x52 };

        /// <summary>
        /// Single supported target with the baud rates the user may choose from, and the
        /// programming and erase methods that describe it.
        /// </summary>
        readonly List<ProgrammableTarget> _supportedTargets = new List<ProgrammableTarget>
            {
                new(
                "Mentor MP Power",
                "Drive",
                Resources.image,
                new[] { 115200, 57600, 38400, 19200, 9600, 4800, 2400 },
                ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,
                true)
            };

        /// <summary>
        /// Returns the same list instance on every call, so changes made by a caller are seen by
        /// later callers.
        /// </summary>
        public override List<ProgrammableTarget> ProgrammableTargets => _supportedTargets;

        /// <summary>
        /// Runs on a BackgroundWorker. It needs sender to be the worker and e.Argument to be a
        /// ProgrammingData, and throws before touching the port if either is not. Failures,
        /// timeouts and cancellation all end the run by throwing an exception whose message
        /// describes the cause. ReportProgress with -1 carries a PluginEventMessage, while a
        /// non-negative value with null state is a percentage.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            // Wait in milliseconds used only in cyclic mode, after the first zero reply while
            // connecting.
            const int delayLength = 1000;
            // Read timeout in milliseconds for most single-byte polls. A poll that gets no reply
            // throws TimeoutException after this long.
            const int connectionDelayLength = 200;
            byte[] connectionBuffer;
            byte[] flash_buffer;

            // Check background worker and associated data
            if (sender is not BackgroundWorker worker)
                throw new ArgumentNullException(nameof(sender));
            // The argument must carry the port, both baud rates, the file name, the connection
            // timeout and the cyclic flag used below.
            if (e.Argument is not ProgrammingData programmingData)
            {
                throw new InvalidDataException("Invalid programming data provided");
            }

            var serialPort = programmingData.SerialPort;
            var programmingBaudRate = programmingData.ProgrammingBaudRate;
            // Every run starts at Idle. In cyclic mode the machine also returns here after each
            // completed unit.
            var programmingState = ProgrammingStates.Idle;

            // Reset when the connection succeeds, so the reported duration leaves out the time
            // spent waiting for the target.
            var startProgrammingTime = DateTime.Now;
            try
            {
                while (programmingState != ProgrammingStates.Done)
                {
                    switch (programmingState)
                    {
                        case ProgrammingStates.Idle:
                            // Announces the start of a cycle. In cyclic mode this is sent again
                            // for each unit.
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Start, ""));
                            // Next step talks to the control board before the power stage
                            // processor is reached.
                            programmingState = ProgrammingStates.ActiveControlProcessorBridgeMode;
                            break;
                        case ProgrammingStates.ActiveControlProcessorBridgeMode:
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Configuring control board processor bridge"));

                            // Change baud rate
                            if (serialPort.IsOpen) serialPort.Close();
                            // The port is closed first because it is reopened at the user's rate
                            // before the access frame is sent.
                            serialPort.BaudRate = programmingBaudRate;
                            serialPort.Open();

                            // Send activation command
                            serialPort.DiscardInBuffer();
                            serialPort.Write(_accessFrame, 0, _accessFrame.Length);
                            // MessageBox.Show is modal, so the worker thread waits here until the
                            // user confirms the cable change.
                            MessageBox.Show(@"Please change to the programming cable", @"Action required", MessageBoxButtons.OK, MessageBoxIcon.Question);
                            programmingState = ProgrammingStates.Connecting;
                            break;
                        case ProgrammingStates.Connecting:
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Connecting to power stage processor"));

                            // Change baud rate
                            if (serialPort.IsOpen) serialPort.Close();
                            // Connection is always made at the fixed rate. Any higher rate is only
                            // negotiated later with the boot loader.
                            serialPort.BaudRate = FixedProgrammingBaudRate;
                            serialPort.Open();

                            // Connect to boot loader
                            serialPort.DiscardInBuffer();
                            // Start of the connection timeout window. It is reset for each later
                            // stage that reuses startTime.
                            var startTime = DateTime.Now;

                            // Set timeout for connecting
                            serialPort.ReadTimeout = connectionDelayLength;

                            // In cyclic mode the first zero reply is ignored and the loop waits
                            // one second. A second zero reply is then needed before the connection
                            // counts.
                            var skipFirstReply = true;
                            do
                            {
                                // One zero byte is sent per attempt. With the 200 ms read timeout
                                // this polls about five times a second while the target is silent.
                                serialPort.Write(new byte[] { 0 }, 0, 1);
                                try
                                {
                                    connectionBuffer = new byte[1];
                                    serialPort.Read(connectionBuffer, 0, 1);
                                    var connectionByte = connectionBuffer[0];

                                    // A zero echo means the processor is answering. Any other byte
                                    // leaves the loop with the state still Connecting, so the
                                    // check after the loop throws the timeout exception even if
                                    // time remains.
                                    if (connectionByte == 0x00)
                                    {
                                        if (skipFirstReply && programmingData.CyclicProgramming)
                                        {
                                            Thread.Sleep(delayLength);
                                            skipFirstReply = false;
                                            // In a do-while, continue jumps to the loop condition.
                                            // That condition is always true in cyclic mode, so
                                            // polling resumes.
                                            continue;
                                        }
                                        startProgrammingTime = DateTime.Now;
                                        programmingState = ProgrammingStates.VerifyConnection;
                                        // This break leaves the do-while, not the switch. The
                                        // state is now VerifyConnection, so the timeout check
                                        // after the loop passes.
                                        break;
                                    }
                                    else
                                    {
                                        break;
                                    }

                                }
                                catch
                                {
                                    if (!programmingData.CyclicProgramming)
                                    {
                                        // Shows the connection time still left as a falling
                                        // percentage. For example, with a 10-second timeout and
                                        // 2.5 seconds gone, (1 − 0.25) × 100 reports 75. Cyclic
                                        // mode waits without limit, so nothing is reported there.
                                        worker.ReportProgress((int)((1 - (DateTime.Now.Subtract(startTime).TotalSeconds / programmingData.ConnectionTimeOut)) * 100), null);
                                    }
                                    // Cancellation is only seen here, after a read times out, so a
                                    // target that keeps replying with zero is not interrupted by
                                    // Cancel.
                                    if (worker.CancellationPending) throw new Exception(@"Cancelled by user");
                                }
                            }
                            while (DateTime.Now.Subtract(startTime).TotalSeconds < programmingData.ConnectionTimeOut || programmingData.CyclicProgramming);
                            // Reached by running out of time or by a non-zero reply. The state is
                            // left unchanged in both cases.
                            if (programmingState == ProgrammingStates.Connecting)
                            {
                                throw new ConnectionTimeOutException(@"Couldn't connect to target");
                            }
                            break;
                        case ProgrammingStates.VerifyConnection:
                            {
                                // Verification sends 0x55 and expects 0xAA back. A reply of 0xFF
                                // is reported as an erase failure, and any other byte as a wrong
                                // response.
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Verifying connection"));

                                // Set response timeout for verification
                                serialPort.ReadTimeout = 1000;

                                serialPort.Write(new byte[] { 0x55 }, 0, 1);

                                try
                                {
                                    var connectionByte = serialPort.ReadByte();
                                    // Cancellation is checked only after a byte has arrived. A
                                    // silent target instead ends in the timeout branch below.
                                    if (worker.CancellationPending) throw new Exception(@"Cancelled by user");
                                    switch (connectionByte)
                                    {
                                        case 0xAA:
                                            programmingState = ProgrammingStates.DownloadingBootLoader;
                                            break;
                                        case 0xFF:
                                            throw new Exception(@"Failed to erase the power stage processor flash memory");
                                        default:
                                            throw new Exception(@"Incorrect response from power stage processor encountered");
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    // Only TimeoutException is turned into this message. The
                                    // exceptions thrown by the switch above pass through
                                    // unchanged.
                                    throw new Exception(@"Connection couldn't be verified - timeout occurred");
                                }
                                break;
                            }
                        case ProgrammingStates.DownloadingBootLoader:
                            {
                                // Boot Loader download
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Downloading boot loader program"));

                                // Download boot loader
                                MotorolaHexFile bootLoader = new MotorolaHexFile();

                                // The boot loader is stored as S-record text in a resource, so it
                                // is decoded as ASCII before parsing.
                                bootLoader.Parse(System.Text.Encoding.ASCII.GetString(Resources.bootloader));
                                var bootLoaderSize = (int)bootLoader.DataLength();
                                // Size is sent big-endian in two bytes. For example, 1000 (0x03E8)
                                // is sent as 0x03 then 0xE8. A size above 65535 loses its upper
                                // bits here, so the echo check below would then throw.
                                var lengthData = new byte[] { (byte)((bootLoaderSize>>8)&0xFF), (byte)(bootLoaderSize&0xFF) };

                                // One slot for each echoed boot loader byte plus one trailing
                                // status byte. The same buffer first holds the two-byte length
                                // echo.
                                var responseBuffer = new byte[bootLoaderSize + 1];
                                for (var index = 0; index < responseBuffer.Length; index++)
                                {
                                    responseBuffer[index] = 0x00;
                                }

                                serialPort.ReadTimeout = connectionDelayLength;
                                serialPort.Write(lengthData, 0, 2);
                                var receivedBytes = 0;
                                startTime = DateTime.Now;
                                // Collects at most two bytes within one second. Read timeouts are
                                // swallowed so the loop keeps polling until the time runs out.
                                do
                                {
                                    if (worker.CancellationPending) throw new Exception(@"Cancelled by user");
                                    try
                                    {
                                        var responseByte = serialPort.ReadByte();
                                        if (responseByte != -1)
                                        {
                                            responseBuffer[receivedBytes++] = (byte)responseByte;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                while (DateTime.Now.Subtract(startTime).TotalSeconds < 1 && receivedBytes < 2);
                                if (receivedBytes != 2)
                                {
                                    throw new Exception(@"Timeout waiting for boot loader length response from power stage processor");
                                }
                                // The echoed length is rebuilt big-endian and must equal the size
                                // that was sent.
                                if ((responseBuffer[1] + (responseBuffer[0] << 8)) != bootLoaderSize)
                                {
                                    throw new Exception(@"Boot loader length not correctly verified by power stage processor");
                                }

                                // The write buffer is grown so the whole boot loader fits in one
                                // Write call. SerialPort only allows WriteBufferSize to change
                                // while the port is closed.
                                if (serialPort.WriteBufferSize < bootLoaderSize)
                                {
                                    serialPort.Close();
                                    serialPort.WriteBufferSize = bootLoaderSize;
                                    serialPort.Open();
                                }
                                serialPort.DiscardOutBuffer();
                                for (var index = 0; index < responseBuffer.Length; index++)
                                {
                                    responseBuffer[index] = 0xFF;
                                }

                                // Takes exactly bootLoaderSize bytes from the parsed start
                                // address, with gaps filled with 0xFF, into flash_buffer. The echo
                                // check later compares against this buffer.
                                bootLoader.GetDataBlock(bootLoader.StartAddress, bootLoaderSize, 0xff, out flash_buffer, false);
                                serialPort.Write(flash_buffer, 0, bootLoaderSize);
                                // Spins while the output buffer drains, reporting the share
                                // already sent. For example, with 2000 bytes and 500 still queued
                                // it reports (1500 × 100) / 2000 = 75.
                                while (serialPort.BytesToWrite > 0 && !worker.CancellationPending)
                                {
                                    worker.ReportProgress(((bootLoaderSize - serialPort.BytesToWrite) * 100) / bootLoaderSize, null);
                                }
                                // Bytes still queued at this point can only mean the loop stopped
                                // for cancellation.
                                if (serialPort.BytesToWrite > 0) throw new Exception(@"Cancelled by user");

                                serialPort.ReadTimeout = connectionDelayLength;

                                // Allowed time in milliseconds is roughly twice the time on the
                                // line, taking ten bits per byte. For example, 2000 bytes at 9600
                                // baud gives 2000 × 20000 / 9600 = 4166 ms.
                                var timeout = bootLoaderSize * 20000 / serialPort.BaudRate;
                                receivedBytes = 0;
                                startTime = DateTime.Now;
                                do
                                {
                                    try
                                    {
                                        var responseByte = serialPort.ReadByte();
                                        if (responseByte != -1)
                                        {
                                            responseBuffer[receivedBytes++] = (byte)responseByte;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                while (DateTime.Now.Subtract(startTime).TotalMilliseconds < timeout && receivedBytes < (bootLoaderSize + 1));
                                // Needs every byte echoed back followed by the status byte 0xAA at
                                // index bootLoaderSize. Anything shorter or a different status
                                // fails the download.
                                if (receivedBytes < (bootLoaderSize + 1) || responseBuffer[bootLoaderSize] != 0xAA)
                                {
                                    throw new Exception(@"Failed to download the boot loader to the power stage processor");
                                }
                                // receivedBytes equals bootLoaderSize + 1 here, so subtracting 2
                                // points at the last echoed data byte. With 1000 bytes the
                                // comparison starts at index 999 and walks down to 0.
                                receivedBytes -= 2;
                                for (; receivedBytes >= 0; receivedBytes--)
                                {
                                    if (flash_buffer[receivedBytes] != responseBuffer[receivedBytes])
                                        break;
                                }
                                // The loop only ends at -1 when every byte matched. Otherwise
                                // receivedBytes holds the highest mismatching index.
                                if (receivedBytes >= 0)
                                {
                                    throw new Exception($"Boot loader verification failed at byte {receivedBytes}");
                                }

                                // Check, if boot loader is running
                                programmingState = ProgrammingStates.VerifyBootLoaderRunning;
                                break;
                            }
                        case ProgrammingStates.VerifyBootLoaderRunning:
                            {
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Checking boot loader is running"));

                                serialPort.ReadTimeout = connectionDelayLength;
                                // The running boot loader must answer a zero byte with zero.
                                // Silence and any other reply are both reported as not running.
                                serialPort.Write(new byte[] { 0 }, 0, 1);
                                int response;
                                try
                                {
                                    response = serialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception(@"Boot loader not running");
                                }
                                if (response != 0) throw new Exception(@"Boot loader not running");
                                programmingState = ProgrammingStates.ChangeBaudRate;
                                break;
                            }
                        case ProgrammingStates.ChangeBaudRate:
                            {
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Changing baud rate"));

                                serialPort.ReadTimeout = connectionDelayLength;
                                // Command 0x04 asks the boot loader for a one-byte value. When
                                // that value is not 0x40, the commands below are sent and the link
                                // is checked again.
                                serialPort.Write(new byte[] { 0x04 }, 0, 1);
                                int connectionByte;
                                try
                                {
                                    connectionByte = serialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception(@"Boot loader failed to provide baud rate");
                                }
                                // When the reply is already 0x40, no commands are sent and the
                                // port stays as it is.
                                if (0x40 != connectionByte)
                                {
                                    // Sends command 0x05 with 0x40. The busy loop then waits until
                                    // both bytes have left the port before it is reopened.
                                    serialPort.Write(new byte[] { 0x05, 0x40 }, 0, 2);
                                    do { } while (serialPort.BytesToWrite > 0 && !worker.CancellationPending);
                                    if (serialPort.BytesToWrite > 0) throw new Exception(@"Cancelled by user");
                                    serialPort.Close();
                                    // The port is reopened at the same fixed rate it already used.
                                    serialPort.BaudRate = FixedProgrammingBaudRate;
                                    serialPort.Open();
                                    // A zero byte must come back as zero at the reopened port.
                                    // Silence is mapped to its own message, and a wrong byte
                                    // throws the message inside the try unchanged.
                                    serialPort.Write(new byte[] { 0 }, 0, 1);
                                    try
                                    {
                                        connectionByte = serialPort.ReadByte();
                                        if (connectionByte != 0)
                                        {
                                            throw new Exception(@"Boot loader responded incorrectly at new baud rate");
                                        }
                                    }
                                    catch (TimeoutException)
                                    {
                                        throw new Exception(@"Boot loader failed to respond at new baudrate");
                                    }
                                }

                                programmingState = ProgrammingStates.DownloadingProgram;
                                break;
                            }
                        case ProgrammingStates.DownloadingProgram:
                            {
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Downloading program to power stage processor"));

                                // Download application to power stage processor
                                var hexFile = new MotorolaHexFile();
                                try
                                {
                                    hexFile.Load(programmingData.FileName);
                                }
                                catch (Exception innerException)
                                {
                                    // The load error is rethrown as a plain Exception carrying
                                    // only the original message, so its type and stack are not
                                    // kept.
                                    throw new Exception(innerException.Message);
                                }
                                // Blocks are sent from the 256-byte page that holds the start
                                // address, so that address's offset within its page is added to
                                // the length. For example, a start of 0x1234 adds 0x34 (52) bytes
                                // and sending begins at 0x1200.
                                var dataLength = hexFile.DataLength() + hexFile.StartAddress % 256;

                                long bytesSent = 0;
                                // Overall timeout in milliseconds is ten times the per-byte
                                // allowance used for the boot loader. For example, 25600 bytes at
                                // 9600 baud allows about 533 seconds.
                                var timeout = dataLength * 200000.0 / serialPort.BaudRate;
                                serialPort.Close();
                                // Each frame is 259 bytes (two header bytes, 256 data bytes and a
                                // checksum), so 260 is enough. The port must be closed to change
                                // this size.
                                serialPort.WriteBufferSize = 260;
                                serialPort.Open();

                                // Send programming mode command
                                serialPort.Write(new byte[] { 3 }, 0, 1);

                                // Check response
                                serialPort.ReadTimeout = connectionDelayLength;
                                try
                                {
                                    // Any reply byte is accepted as the go-ahead. Its value is
                                    // ignored, and only silence fails here.
                                    serialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception(@"Unable to start programming power stage processor");
                                }

                                // Start address rounded down to its 256-byte page boundary. Every
                                // block is addressed from here on by page.
                                var addr = hexFile.StartAddress - hexFile.StartAddress % 256;
                                // Sized from the 260-byte write buffer set above, which is enough
                                // for the 259-byte frame.
                                var bytesBuffer = new byte[serialPort.WriteBufferSize];
                                startTime = DateTime.Now;
                                // The loop runs while time remains or all data has been sent, and
                                // stops once bytesSent reaches dataLength + 256. This sends
                                // exactly one terminator frame after the data. For example, with
                                // dataLength 600, data frames go out at 0, 256 and 512, the
                                // terminator at 768, and the loop stops at 1024.
                                do
                                {
                                    if (worker.CancellationPending) throw new Exception(@"Cancelled by user");

                                    // The checksum starts at zero and every header and data byte
                                    // is subtracted, so all 259 bytes of a frame sum to zero
                                    // modulo 256.
                                    byte transmissionChecksum = 0;

                                    bool validData;
                                    if (bytesSent < dataLength)
                                    {
                                        // Asks for one 256-byte page padded with 0xFF. When it
                                        // returns false no frame is sent for that page, but
                                        // bytesSent and addr still advance below.
                                        validData = hexFile.GetDataBlock(addr, 256, 0xff, out flash_buffer, true);

                                        if (validData)
                                        {
                                            // The page number is split into two bytes, block / 64
                                            // and the low six bits. For example, page 100 is sent
                                            // as 1 and 36, and page 0x12 as 0 and 18.
                                            var block = addr / 256;
                                            bytesBuffer[0] = (byte)(block / 64);
                                            transmissionChecksum -= bytesBuffer[0];
                                            bytesBuffer[1] = (byte)(block & 0x3F);
                                            transmissionChecksum -= bytesBuffer[1];

                                            // flash_buffer is expected to hold the 256 requested
                                            // bytes so the data fills indices 2 to 257 and the
                                            // checksum lands at 258.
                                            for (var i = 0; i < flash_buffer.Length; i++)
                                            {
                                                bytesBuffer[i + 2] = flash_buffer[i];
                                                transmissionChecksum -= flash_buffer[i];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Terminator frame with header 0xFF, 0x00 and 256 bytes of
                                        // 0xFF. Its bytes sum to 255 + 256 × 255, which is 255
                                        // modulo 256, so its checksum is 1.
                                        bytesBuffer[0] = 0xFF;
                                        transmissionChecksum -= bytesBuffer[0];
                                        bytesBuffer[1] = 0x00;
                                        transmissionChecksum -= bytesBuffer[1];

                                        for (var i = 0; i < 256; i++)
                                        {
                                            bytesBuffer[i + 2] = 0xFF;
                                            transmissionChecksum -= 0xFF;
                                        }
                                        validData = true;
                                    }

                                    if (validData)
                                    {
                                        // Each block gets up to ten seconds for its status reply,
                                        // likely to cover programming time on the target.
                                        serialPort.ReadTimeout = 10000;

                                        bytesBuffer[258] = transmissionChecksum;
                                        serialPort.Write(bytesBuffer, 0, 259);

                                        int response;
                                        try
                                        {
                                            response = serialPort.ReadByte();
                                        }
                                        catch
                                        {
                                            throw new Exception($"Timeout occurred waiting for programming complete confirmation from target at address {addr:X8}");
                                        }

                                        // A reply of 1 accepts the block. Codes 3 to 6 map to the
                                        // specific failures below, and any other value is treated
                                        // as invalid.
                                        switch (response)
                                        {
                                            case 1:
                                                break;
                                            case 3:
                                                throw new Exception($"Programming failed at address {addr:X8} - programming voltage not present");
                                            case 4:
                                                throw new Exception($"Programming failed at address {addr:X8} - erase failed");
                                            case 5:
                                                throw new Exception($"Programming failed at address {addr:X8}");
                                            case 6:
                                                throw new Exception($"Programming failed at address {addr:X8} - Checksum error");
                                            default:
                                                throw new Exception($"Programming failed at address {addr:X8} - invalid response");
                                        }
                                    }
                                    // Both counters advance by a whole page even for skipped
                                    // pages, so progress and the end test count pages rather than
                                    // bytes actually sent.
                                    bytesSent += 256;

                                    addr += 256;

                                    // Percentage of the padded length sent so far. For example,
                                    // 512 of 1024 reports 50.
                                    worker.ReportProgress((int)((bytesSent * 100) / dataLength), null);
                                }
                                while ((DateTime.Now.Subtract(startTime).TotalMilliseconds < timeout || bytesSent >= dataLength) && bytesSent < (dataLength + 256));
                                // Only reached early when time ran out before all data was sent. A
                                // finished run always leaves bytesSent at dataLength or more.
                                if (bytesSent < dataLength)
                                {
                                    throw new Exception($"Programming failed at address {addr:X8} - timeout");
                                }

                                programmingState = ProgrammingStates.ProgrammingComplete;
                                break;
                            }
                        case ProgrammingStates.ProgrammingComplete:

                            // Elapsed time since the connection was made, shown to three decimal
                            // places.
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Complete, $"Completed successfully in {DateTime.Now.Subtract(startProgrammingTime).TotalSeconds:N3} seconds"));

                            // Jump to application
                            if (programmingData.CyclicProgramming)
                            {
                                // In cyclic mode a zero byte is sent every poll. The loop waits
                                // while the target keeps echoing zero and moves on once it stops
                                // replying or sends anything else.
                                serialPort.ReadTimeout = connectionDelayLength;
                                do
                                {
                                    if (worker.CancellationPending) throw new Exception(@"Cancelled by user");
                                    serialPort.Write(new byte[] { 0 }, 0, 1);
                                    try
                                    {
                                        if (serialPort.ReadByte() != 0)
                                        {
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                        break;
                                    }
                                }
                                while (true);
                                // Returning to Idle repeats the whole cycle for the next unit,
                                // including the access frame and the cable-change prompt.
                                programmingState = ProgrammingStates.Idle;
                            }
                            else
                            {
                                // Only non-cyclic runs reach Done, which ends the outer loop.
                                programmingState = ProgrammingStates.Done;
                            }

                            break;
                    }
                }
            }
            finally
            {
                // Runs after success, failure or cancellation, so the port is always closed when
                // Program returns or throws.
                serialPort.Close();
            }
        }

        /// <summary>
        /// States are listed in the order Program visits them. Done is only reached in non-cyclic
        /// mode, and cyclic mode loops from ProgrammingComplete back to Idle.
        /// </summary>
        public enum ProgrammingStates
        {
            Idle = 0,
            ActiveControlProcessorBridgeMode = 1,
            Connecting = 2,
            VerifyConnection = 3,
            DownloadingBootLoader = 4,
            VerifyBootLoaderRunning = 5,
            ChangeBaudRate = 6,
            DownloadingProgram = 7,
            ProgrammingComplete = 8,
            Done = 9
        }
    }
}
