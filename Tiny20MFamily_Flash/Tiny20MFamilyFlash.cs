/*
 * Flashes a target over a serial port by stepping a state machine inside a BackgroundWorker. The
 * machine handshakes at 9600 baud and sends an embedded S-record boot loader, which the target
 * echoes back for checking. It then switches the port to the requested baud rate and streams the
 * user's S-record file in 256-byte pages, each with a checksum. One serial port is shared across
 * all steps and closed when Program exits. In cyclic mode it waits for the target to go away and
 * then starts again from Idle.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Text;

namespace Tiny20MFamily_Flash
{
    /// <summary>
    /// Flash plug-in that lists its programmable targets and runs the whole programming sequence
    /// from Program, with no state kept between calls except the fixed target list.
    /// </summary>
    public class Tiny20MFamilyFlash : SPFlashPlugIn.SpFlashPlugin
    {
        /// <summary>
        /// Returns the same list instance on every call, so a caller that changes it changes what
        /// later calls see.
        /// </summary>
        public override List<SPFlashPlugIn.ProgrammableTarget> ProgrammableTargets
        {
            get { return _supportedTargets; }
        }

        /// <summary>
        /// DoWork handler that drives the states from Idle to Done, reporting progress as a
        /// percentage with null user state and notes as PluginEventMessage with progress -1.
        /// Failures and cancellation leave by exceptions, and the finally block always closes the
        /// port.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            // Progress reporting and cancellation checks go through the worker, so any other
            // sender is rejected before the port is touched.
            BackgroundWorker backgroundWorker = sender as BackgroundWorker;
            if (backgroundWorker == null)
            {
                throw new ArgumentNullException("sender");
            }

            var programmingData = e.Argument as SPFlashPlugIn.ProgrammingData;
            if (programmingData == null)
            {
                throw new InvalidDataException("Invalid programming data provided");
            }
            // Port and baud rate come from the caller; the port is reopened several times below,
            // so its settings change during the run.
            SerialPort serialPort = programmingData.SerialPort;
            int programmingBaudRate = programmingData.ProgrammingBaudRate;

            // Every pass of the loop runs one state's case, and that case sets the next state or
            // throws.
            ProgrammingStates state = ProgrammingStates.Idle;
            // Reset once the target first answers, so the reported duration leaves out time spent
            // waiting for a connection.
            DateTime programmingStartTime = DateTime.Now;

            try
            {
                while (state != ProgrammingStates.Done)
                {
                    switch (state)
                    {
                        case ProgrammingStates.Idle:
                            backgroundWorker.ReportProgress(
                                -1,
                                new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Start, ""));

                            // The port may still be open at another rate from an earlier
                            // ChangeBaudRate or cycle, so it is closed and reopened at 9600, the
                            // rate used for the handshake and the boot loader download.
                            if (serialPort.IsOpen)
                            {
                                serialPort.Close();
                            }
                            serialPort.BaudRate = 9600;
                            serialPort.Open();
                            // Drops bytes left from an earlier cycle so the first echo read below
                            // belongs to this attempt.
                            serialPort.DiscardInBuffer();
                            state = ProgrammingStates.Connecting;
                            break;

                        case ProgrammingStates.Connecting:
                            //
                            // Attempt to perform basic connection with target
                            //
                            backgroundWorker.ReportProgress(
                                -1,
                                new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Connecting to target"));
                            {
                                // Polls with a 200 ms read timeout until the target echoes a zero
                                // byte. Without cyclic mode this lasts up to ConnectionTimeOut
                                // seconds; in cyclic mode it keeps polling until a reply, an error
                                // or cancellation.
                                DateTime connectionAttemptStartTime = DateTime.Now;
                                serialPort.ReadTimeout = 200;
                                // In cyclic mode the first zero reply is ignored and a second one
                                // is needed a second later.
                                bool skipFirstReply = true;

                                while (DateTime.Now.Subtract(connectionAttemptStartTime).TotalSeconds < programmingData.ConnectionTimeOut || programmingData.CyclicProgramming)
                                {
                                    // One zero byte is sent per pass, and the target is expected
                                    // to answer with zero.
                                    serialPort.Write(new byte[1] { 0 }, 0, 1);

                                    try
                                    {
                                        byte[] data = new byte[1];
                                        // With no reply within 200 ms, Read throws a
                                        // TimeoutException, which the catch below treats as "keep
                                        // trying".
                                        serialPort.Read(data, 0, 1);

                                        // A reply of zero means connected; any other byte leaves
                                        // the loop with state still Connecting, which ends in the
                                        // ConnectionTimeOutException below.
                                        if (data[0] == 0)
                                        {
                                            if (skipFirstReply && programmingData.CyclicProgramming)
                                            {
                                                // The 1 s pause and continue go back to the while
                                                // condition, so the next zero reply is the one
                                                // accepted.
                                                Thread.Sleep(1000);
                                                skipFirstReply = false;
                                                continue;
                                            }
                                            programmingStartTime = DateTime.Now;
                                            state = ProgrammingStates.VerifyConnection;
                                            break;
                                        }
                                        break;
                                    }
                                    catch
                                    {
                                        if (!programmingData.CyclicProgramming)
                                        {
                                            // Reports the share of time remaining. For example,
                                            // with a 10 s timeout and 2.5 s gone, (1 - 0.25) * 100
                                            // gives 75.
                                            backgroundWorker.ReportProgress(
                                                (int)((1.0 - (DateTime.Now.Subtract(connectionAttemptStartTime).TotalSeconds / programmingData.ConnectionTimeOut)) * 100),
                                                null);
                                        }

                                        // Cancellation is only checked after a read timeout, so it
                                        // takes effect within about 200 ms while the target is
                                        // silent.
                                        if (backgroundWorker.CancellationPending)
                                        {
                                            throw new Exception("Cancelled by user");
                                        }
                                    }
                                }

                                // Still Connecting here means the time ran out or a non-zero byte
                                // came back.
                                if (state == ProgrammingStates.Connecting)
                                {
                                    throw new SPFlashPlugIn.ConnectionTimeOutException("Couldn't connect to target");
                                }
                            }
                            break;

                        case ProgrammingStates.VerifyConnection:
                            {
                                //
                                // Check that last byte is anti-code
                                //
                                if (programmingData.UseVerboseMessaging)
                                {
                                    backgroundWorker.ReportProgress(
                                        -1,
                                        new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Verifying connection"));
                                }

                                // Gives the target up to 1 s to answer the 85 probe.
                                serialPort.ReadTimeout = 1000;

                                serialPort.Write(new byte[1] { 85 }, 0, 1);

                                int response;
                                try
                                {
                                    response = serialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception("Connection couldn't be verified - timeout occurred");
                                }

                                if (backgroundWorker.CancellationPending)
                                {
                                    throw new Exception("Cancelled by user");
                                }

                                // 170 means the target is ready for the boot loader. 255 is
                                // reported as an erase failure and any other value as a bad
                                // response; both throw.
                                switch (response)
                                {
                                    case 170:
                                        state = ProgrammingStates.DownloadingBootLoader;
                                        break;

                                    case 255:
                                        throw new Exception("Failed to erase the target flash memory");

                                    default:
                                        throw new Exception("Incorrect response from target encountered");
                                }
                            }
                            break;

                        case ProgrammingStates.DownloadingBootLoader:
                            {
                                backgroundWorker.ReportProgress(
                                    -1,
                                    new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Downloading boot loader program"));

                                byte[] buffer = null;

                                // The boot loader comes from an embedded resource that is decoded
                                // as ASCII and parsed as an S-record image.
                                SPFlashPlugIn.MotorolaHexFile bootLoaderHexFile = new SPFlashPlugIn.MotorolaHexFile();
                                bootLoaderHexFile.Parse(Encoding.ASCII.GetString(Resources.bootloader));

                                // Convert.ToInt32 throws if the image length does not fit in an
                                // int. Only the low 16 bits are sent below, so the target's echo
                                // check fails for images over 65535 bytes.
                                int bootLoaderLength = Convert.ToInt32(bootLoaderHexFile.DataLength());

                                byte[] length = new byte[2];
                                // Length is sent big-endian in two bytes. For example, 1000
                                // (0x03E8) is sent as 0x03 then 0xE8.
                                length[0] = Convert.ToByte((bootLoaderLength >> 8) & 0xFF);
                                length[1] = Convert.ToByte(bootLoaderLength & 0xFF);

                                // One byte larger than the boot loader so it can hold the echoed
                                // image plus a trailing status byte later. For now only its first
                                // two slots take the length echo.
                                byte[] response = new Byte[bootLoaderLength + 1];
                                for (int x = 0; x < response.Length; x++)
                                {
                                    response[x] = 0;
                                }

                                serialPort.ReadTimeout = 200;
                                serialPort.Write(length, 0, 2);

                                int bytesAvailable = 0;

                                DateTime bootLoaderLengthTransmitStartTime = DateTime.Now;
                                // Collects the two echoed length bytes for up to 1 s. Each
                                // ReadByte may time out after 200 ms; that is swallowed and the
                                // loop tries again until the deadline.
                                while (DateTime.Now.Subtract(bootLoaderLengthTransmitStartTime).TotalSeconds < 1.0 && bytesAvailable < 2)
                                {
                                    if (backgroundWorker.CancellationPending)
                                    {
                                        throw new Exception("Cancelled by user");
                                    }

                                    try
                                    {
                                        int readByte = serialPort.ReadByte();
                                        if (readByte != -1)
                                        {
                                            response[bytesAvailable++] = Convert.ToByte(readByte);
                                        }
                                    }
                                    catch
                                    {
                                        //
                                        // Expecting this so ignore it
                                        //
                                    }
                                }

                                if (bytesAvailable != 2)
                                {
                                    throw new Exception("Timeout waiting for boot loader length response from target");
                                }
                                // Rebuilds the echoed length big-endian: response[0] is the high
                                // byte and response[1] the low byte.
                                if ((response[1] + (response[0] << 8)) != bootLoaderLength)
                                {
                                    throw new Exception("Boot loader length not correctly verified by target");
                                }

                                //
                                // Check that output buffer is big enough and if not increase the size
                                //
                                if (serialPort.WriteBufferSize < bootLoaderLength)
                                {
                                    // SerialPort does not let WriteBufferSize change while the
                                    // port is open, so the port is closed, resized and reopened at
                                    // the same 9600 rate.
                                    serialPort.Close();
                                    serialPort.WriteBufferSize = bootLoaderLength;
                                    serialPort.Open();
                                }

                                //
                                // Download the boot loader program
                                //
                                serialPort.DiscardOutBuffer();

                                // Refills with 0xFF so slots the target never writes hold a known
                                // value for the final-byte and echo checks below.
                                for (int x = 0; x < response.Length; x++)
                                {
                                    response[x] = 0xFF;
                                }

                                // Extracts the image from its start address for bootLoaderLength
                                // bytes, with gaps filled with 0xFF. This buffer is what gets sent
                                // and later compared with the echo.
                                bootLoaderHexFile.GetDataBlock(bootLoaderHexFile.StartAddress, bootLoaderLength, 0xFF, out buffer, false);

                                serialPort.Write(buffer, 0, bootLoaderLength);
                                // Busy-waits while the driver drains the buffer, reporting the
                                // share sent. For example, 1000 bytes with 250 still queued gives
                                // (750 * 100) / 1000 = 75.
                                while (serialPort.BytesToWrite > 0 && !backgroundWorker.CancellationPending)
                                {
                                    backgroundWorker.ReportProgress(
                                        ((bootLoaderLength - serialPort.BytesToWrite) * 100) / bootLoaderLength,
                                        null);
                                }
                                // Bytes can only still be queued here if the wait above stopped
                                // for cancellation.
                                if (serialPort.BytesToWrite > 0)
                                {
                                    throw new Exception("Cancelled by user");
                                }

                                serialPort.ReadTimeout = 200;
                                // Response deadline grows with image size and shrinks with baud
                                // rate. For example, 1000 bytes at 9600 gives 20,000,000 / 9600 =
                                // 2083 ms.
                                int timeOutMilliSeconds = (bootLoaderLength * 20000) / serialPort.BaudRate;
                                bytesAvailable = 0;

                                //
                                // Get response back from target to see if code was downloaded successfully
                                //
                                DateTime bootLoaderDownloadResponseStartTime = DateTime.Now;
                                // Reads until the echoed image plus one status byte have arrived
                                // or the deadline passes; read timeouts are ignored as above.
                                while (DateTime.Now.Subtract(bootLoaderDownloadResponseStartTime).TotalMilliseconds < timeOutMilliSeconds && bytesAvailable < (bootLoaderLength + 1))
                                {
                                    try
                                    {
                                        int readByte = serialPort.ReadByte();
                                        if (readByte != -1)
                                        {
                                            response[bytesAvailable++] = Convert.ToByte(readByte);
                                        }
                                    }
                                    catch
                                    {
                                        //
                                        // Expecting this so ignore it
                                        //
                                    }
                                }

                                // Success needs every expected byte, with the byte after the
                                // echoed image equal to 170.
                                if (bytesAvailable < (bootLoaderLength + 1) || response[bootLoaderLength] != 170)
                                {
                                    throw new Exception("Failed to download the boot loader to the target");
                                }

                                //
                                // Verify code
                                //
                                for (bytesAvailable = bytesAvailable - 2; bytesAvailable >= 0; bytesAvailable--)
                                {
                                    if (buffer[bytesAvailable] != response[bytesAvailable])
                                    {
                                        break;
                                    }
                                }
                                if (bytesAvailable >= 0)
                                {
                                    throw new Exception(String.Format("Boot loader verification failed at byte {0}", bytesAvailable));
                                }

                                // The echo matched, so the boot loader is taken as received.
                                state = ProgrammingStates.VerifyBootLoaderRunning;
                                break;
                            }

                        case ProgrammingStates.VerifyBootLoaderRunning:
                            //
                            // Check if boot loader is running
                            //
                            if (programmingData.UseVerboseMessaging)
                            {
                                backgroundWorker.ReportProgress(
                                    -1,
                                    new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Checking boot loader is running"));
                            }
                            // A zero byte answered with zero within 200 ms is taken to mean the
                            // boot loader is running.
                            serialPort.ReadTimeout = 200;
                            serialPort.Write(new byte[1] { 0 }, 0, 1);

                            // Declared in this case but visible to all later cases, because switch
                            // sections share one scope; each case assigns it before reading it.
                            int responseByte;

                            try
                            {
                                responseByte = serialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Boot loader not running");
                            }
                            if (responseByte != 0)
                            {
                                throw new Exception("Boot loader not running");
                            }

                            state = ProgrammingStates.ChangeBaudRate;

                            break;

                        case ProgrammingStates.ChangeBaudRate:
                            //
                            // Make sure the target is running at the correct baud rate, if not change to the correct one
                            //
                            if (programmingData.UseVerboseMessaging)
                            {
                                backgroundWorker.ReportProgress(
                                    -1,
                                    new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Changing baud rate"));
                            }
                            serialPort.ReadTimeout = 200;

                            // Command 4 asks the boot loader for its current rate setting as one
                            // byte, which is compared with the setting wanted.
                            serialPort.Write(new byte[1] { 4 }, 0, 1);

                            try
                            {
                                responseByte = serialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Boot loader failed to provide baud rate");
                            }

                            // Turns the wanted baud rate into the target's rate byte. For example,
                            // 38400 gives 625000 / 38400 - 1 = 15.28, rounded to 15, and 9600
                            // gives 64.1, rounded to 64.
                            byte newBaudRate = (byte)Math.Round((625000.0 / programmingBaudRate) - 1.0);
                            // No change is made when the target already uses the wanted setting,
                            // and the port stays at its current rate.
                            if (newBaudRate != responseByte)
                            {
                                // Command 5 followed by the new setting; the port must not switch
                                // rate until both bytes have left at the old rate.
                                serialPort.Write(new byte[2] { 5, newBaudRate }, 0, 2);
                                do
                                {
                                }
                                #pragma warning disable 0642
                                while (serialPort.BytesToWrite > 0 && !backgroundWorker.CancellationPending);
                                #pragma warning restore 0642
                                if (serialPort.BytesToWrite > 0)
                                {
                                    throw new Exception("Cancelled by user");
                                }

                                // Reopening applies the new rate on the PC side, and a zero-byte
                                // echo then confirms both ends agree.
                                serialPort.Close();
                                serialPort.BaudRate = programmingBaudRate;
                                serialPort.Open();

                                serialPort.Write(new byte[1] { 0 }, 0, 1);
                                try
                                {
                                    responseByte = serialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception("Boot loader failed to respond at new baudrate");
                                }
                                if (responseByte != 0)
                                {
                                    throw new Exception("Boot loader responded incorrectly at new baud rate");
                                }
                            }

                            state = ProgrammingStates.DownloadingProgram;

                            break;

                        case ProgrammingStates.DownloadingProgram:
                            //
                            // Download the program to the target target
                            //
                            backgroundWorker.ReportProgress(
                                -1,
                                new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Downloading program to target"));

                            SPFlashPlugIn.MotorolaHexFile hexFile;
                            try
                            {
                                // Load errors are rethrown with only their message kept, so the
                                // original exception type and stack are lost.
                                hexFile = new SPFlashPlugIn.MotorolaHexFile();
                                hexFile.Load(programmingData.FileName);
                            }
                            catch (Exception exception)
                            {
                                throw new Exception(exception.Message);
                            }

                            // Counts bytes from the start of the first 256-byte page, not from the
                            // start address. For example, start 0x1080 with 0x300 data bytes gives
                            // 0x80 + 0x300 = 0x380 (896).
                            long totalDataLength = hexFile.DataLength() + hexFile.StartAddress % 256;
                            long done = 0;
                            // Overall download deadline in milliseconds. For example, 896 bytes at
                            // 38400 baud gives 179,200,000 / 38400 = 4666.7 ms.
                            double totalTimeOutMilliSeconds = (totalDataLength * 200000.0) / serialPort.BaudRate;

                            serialPort.Close();
                            // The size is set with the port closed, as SerialPort requires. 260
                            // holds one 259-byte page frame, and sendBuffer below takes its length
                            // from it.
                            serialPort.WriteBufferSize = 260;
                            serialPort.Open();

                            //
                            // Put the target into program mode
                            //
                            serialPort.Write(new byte[1] { 3 }, 0, 1);
                            serialPort.ReadTimeout = 200;
                            try
                            {
                                responseByte = serialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Unable to start programming target");
                            }

                            if (responseByte != 1)
                            {
                                throw new Exception("Request to program target not acknowledged");
                            }

                            // Rounds the start address down to a 256-byte page boundary. For
                            // example, 0x1080 becomes 0x1000.
                            long currentPage = hexFile.StartAddress - hexFile.StartAddress % 256;

                            // Reused for every page frame: two page-number bytes, 256 data bytes
                            // and one checksum byte, using 259 of its 260 bytes.
                            byte[] sendBuffer = new byte[serialPort.WriteBufferSize];
                            byte[] pageData = null;

                            //
                            // Start programming process
                            //
                            DateTime downloadStartTime = DateTime.Now;
                            // Loops while the deadline holds or all data is sent, and stops once
                            // done reaches totalDataLength + 256. Because done grows by 256 per
                            // pass, the deadline only applies to data pages. Exactly one extra
                            // pass after the data sends the end page, whatever the elapsed time.
                            while ((DateTime.Now.Subtract(downloadStartTime).TotalMilliseconds < totalTimeOutMilliSeconds || done >= totalDataLength) && done < (totalDataLength + 256))
                            {
                                if (backgroundWorker.CancellationPending)
                                {
                                    throw new Exception("Cancelled by user");
                                }

                                // Counts down from zero by each sent byte, so the byte stored at
                                // index 258 makes the 259 frame bytes sum to zero modulo 256.
                                byte checkSumDownloadTotal = 0;
                                bool sendPage;

                                if (done < totalDataLength)
                                {
                                    // Fetches one 0xFF-padded page. When it returns false the page
                                    // is not sent, but done and currentPage still advance, so that
                                    // page is skipped.
                                    sendPage = hexFile.GetDataBlock(currentPage, 256, 0xFF, out pageData, true);
                                    if (sendPage)
                                    {
                                        // Page number in 256-byte units. For example, address
                                        // 0x1000 gives page 16, sent as 0 and 16, and page 100 is
                                        // sent as 1 and 36.
                                        long pageNumber = currentPage / 256;

                                        sendBuffer[0] = Convert.ToByte(pageNumber / 64);        // MSB of page number
                                        checkSumDownloadTotal -= sendBuffer[0];
                                        sendBuffer[1] = Convert.ToByte(pageNumber & 0x3f);      // LSB of page number
                                        checkSumDownloadTotal -= sendBuffer[1];
                                        for (int x = 0; x < pageData.Length; x++)
                                        {
                                            sendBuffer[x + 2] = pageData[x];
                                            checkSumDownloadTotal -= pageData[x];
                                        }
                                    }
                                }
                                else
                                {
                                    // End-of-data frame: page bytes 0xFF and 0 followed by 256
                                    // bytes of 0xFF, which signals the end of the download to the
                                    // target.
                                    sendBuffer[0] = 0xFF;       // MSB of page number
                                    checkSumDownloadTotal -= sendBuffer[0];
                                    sendBuffer[1] = 0;          // LSB of page number
                                    checkSumDownloadTotal -= sendBuffer[1];
                                    for (int x = 0; x < 256; x++)
                                    {
                                        sendBuffer[x + 2] = 0xFF;
                                        checkSumDownloadTotal -= 0xFF;
                                    }
                                    sendPage = true;
                                }
                                if (sendPage)
                                {
                                    // Allows up to 10 s for the target to program one page and
                                    // answer.
                                    serialPort.ReadTimeout = 10000;
                                    // Example: page bytes 0 and 1 with 256 bytes of 0xFF sum to
                                    // 0xFF01, so the checksum is 0xFF. For the end frame it is 1.
                                    sendBuffer[258] = checkSumDownloadTotal;
                                    serialPort.Write(sendBuffer, 0, 259);

                                    try
                                    {
                                        responseByte = serialPort.ReadByte();
                                    }
                                    catch
                                    {
                                        throw new Exception(String.Format("Timeout occurred waiting for programming complete confirmation from target at address {0:X8}", currentPage));
                                    }

                                    // 1 means the page was accepted; 3, 4, 5 and 6 map to specific
                                    // failure messages and anything else is an invalid response,
                                    // all reported with the page's base address.
                                    switch (responseByte)
                                    {
                                        case 1:
                                            break;

                                        case 3:
                                            throw new Exception(String.Format("Programming failed at address {0:X8} - programming voltage not present", currentPage));

                                        case 4:
                                            throw new Exception(String.Format("Programming failed at address {0:X8} - erase failed", currentPage));

                                        case 5:
                                            throw new Exception(String.Format("Programming failed at address {0:X8}", currentPage));

                                        case 6:
                                            throw new Exception(String.Format("Programming failed at address {0:X8} - Checksum error", currentPage));

                                        default:
                                            throw new Exception(String.Format("Programming failed at address {0:X8} - invalid response", currentPage));
                                    }
                                }

                                done += 256;
                                currentPage += 256;
                                // Percentage of pages handled so far, based on totalDataLength.
                                backgroundWorker.ReportProgress(Convert.ToInt32((done * 100L) / totalDataLength), null);
                            }

                            //
                            // If we didn't complete the whole programming operation then report an error
                            //
                            if (done < totalDataLength)
                            {
                                // Reached only when the deadline ended the loop before every data
                                // page was sent; currentPage is the first page not sent.
                                throw new Exception(String.Format("Programming failed at address {0:X8} - timeout", currentPage));
                            }

                            state = ProgrammingStates.ProgrammingComplete;

                            break;

                        case ProgrammingStates.ProgrammingComplete:
                            // Duration runs from the first accepted connection echo, not from the
                            // start of Program.
                            backgroundWorker.ReportProgress(
                                -1,
                                new SPFlashPlugIn.PluginEventMessage(SPFlashPlugIn.PluginEventMessage.EventTypes.Complete, String.Format("Completed successfully in {0:N3} seconds", DateTime.Now.Subtract(programmingStartTime).TotalSeconds)));

                            // In cyclic mode it keeps sending zero bytes until the target stops
                            // echoing zero, whether by a different byte or a 200 ms timeout. It
                            // then returns to Idle to reconnect at 9600 and program the next
                            // target.
                            if (programmingData.CyclicProgramming)
                            {
                                serialPort.ReadTimeout = 200;
                                while (true)
                                {
                                    if (backgroundWorker.CancellationPending)
                                    {
                                        throw new Exception("Cancelled by user");
                                    }

                                    serialPort.Write(new byte[1] { 0 }, 0, 1);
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
                                state = ProgrammingStates.Idle;
                            }
                            else
                            {
                                // Without cyclic mode the loop ends after one successful run.
                                state = ProgrammingStates.Done;
                            }

                            break;
                    }
                }
            }
            finally
            {
                // Runs on success, exception and cancellation alike, so the port is never left
                // open by this method.
                serialPort.Close();
            }
        }

        #region Private members

        /// <summary>
        /// States in the order a normal run visits them; only ProgrammingComplete can go back to
        /// Idle, and Done ends the loop.
        /// </summary>
        public enum ProgrammingStates
        {
            Idle,
            Connecting,
            VerifyConnection,
            DownloadingBootLoader,
            VerifyBootLoaderRunning,
            ChangeBaudRate,
            DownloadingProgram,
            ProgrammingComplete,
            Done,
        }

        /// <summary>
        /// Baud rate choices offered for every target. The value picked is passed back as
        /// ProgrammingBaudRate and turned into the target's rate byte in ChangeBaudRate.
        /// </summary>
        private static readonly int[] AvailableBaudRates = { 38400, 19200, 9600, 4800, 2400 };

        /// <summary>
        /// Seven entries, each with a name, a category string, an image resource (null for the
        /// first), the shared baud rate list, cyclic programming and full erase on programming.
        /// Only the sixth entry sets the final flag to true.
        /// </summary>
        private readonly List<SPFlashPlugIn.ProgrammableTarget> _supportedTargets = new List<SPFlashPlugIn.ProgrammableTarget>
                                                                                        {
                                                                                            new SPFlashPlugIn.ProgrammableTarget("Affinity BA Module", "Embedded solutions module", null, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
                                                                                            new SPFlashPlugIn.ProgrammableTarget("SM-I/O 32", "Solutions module", Resources.smio32Image, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
                                                                                            new SPFlashPlugIn.ProgrammableTarget("SM-Lon", "Solutions module", Resources.SMLon, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
                                                                                            new SPFlashPlugIn.ProgrammableTarget("FXMP25 Power", "Field Controller", Resources.FXMP25_Power, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
                                                                                            new SPFlashPlugIn.ProgrammableTarget("FXMP25 User", "Field Controller", Resources.FXMP25_User, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
                                                                                            new SPFlashPlugIn.ProgrammableTarget("Renesas H8 Tiny Series (20MHz)", "Microcontroller", Resources.Micro, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, true),
                                                                                            new SPFlashPlugIn.ProgrammableTarget("Mentor MP Power", "Drive", Resources.MentorMP_Power, AvailableBaudRates, SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.CyclicProgramming, SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
                                                                                        };

        #endregion
    }
}
