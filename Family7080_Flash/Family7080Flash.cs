/*
 * Drives a serial boot-mode programming session for a microcontroller target as one state machine
 * running on a BackgroundWorker thread. Program moves through a fixed sequence of states: it syncs
 * at 9600 baud, verifies the link, selects the device and clock mode the target reports, reads the
 * per-frame programming size, switches both ends to the chosen baud rate and erases flash. It then
 * sends up to two split hex files in fixed-size address frames, closing each file with an exit
 * frame. Every outgoing command frame ends with a byte from SetCheckSum that makes the frame sum
 * to zero modulo 256, and replies are checked with VerifyCheckSum. Progress and notes go out
 * through ReportProgress, failures and cancellation surface as exceptions, and a finally block
 * closes the port and removes leftover temporary files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using PackHexFiles;
using SPFlashPlugIn;

namespace Family7080_Flash
{
    /// <summary>
    /// Subclass of SPFlashPlugin that implements functionality required to
    /// program Microcontroller Boot Mode programmable targets
    /// </summary>
    public class Family7080Flash:SpFlashPlugin
    {
        /// <summary>
        /// Different states that plug-in will go through during a programming operation
        /// </summary>
        public enum ProgrammingStates
        {
            /// <summary>
            /// Starting state: the port is reopened at 9600 baud before any byte is sent to the
            /// target.
            /// </summary>
            Idle,
            Connecting,
            VerifyConnection,
            FindSupportedDevices,
            SetupClockMode,
            /// <summary>
            /// Reads the per-frame data size that DownloadingProgram uses for frame length and
            /// address alignment, so it has to run before any download.
            /// </summary>
            CheckProgrammingSize,
            ChangeBaudRate,
            EraseDevice,
            /// <summary>
            /// Entered once for each non-empty split file; ProgrammingComplete sends the flow back
            /// here while a temporary file is still pending.
            /// </summary>
            DownloadingProgram,
            ProgrammingComplete,
            /// <summary>
            /// Setting this state ends the while loop in Program.
            /// </summary>
            Done,
        }

        /// <summary>
        /// Available serial port baud rates
        /// </summary>
        private static readonly int[] AvailableBaudRates = {115200, 57600, 38400, 19200, 9600, 4800, 2400};

        /// <summary>
        /// Returns the _supportedTargets list itself. Its target names are the keys that
        /// ChangeBaudRate looks up in _targetClockInfo.
        /// </summary>
        public override List<ProgrammableTarget> ProgrammableTargets
        {
            get { return _supportedTargets; }
        }

        /// <summary>
        /// Runs the whole session on the worker thread. e.Argument must be a ProgrammingData
        /// carrying the serial port, target name, file name and rates, and sender must be the
        /// BackgroundWorker used for progress and cancellation. Each loop pass runs one state,
        /// which either throws or sets the next state. A progress value of -1 carries a
        /// PluginEventMessage instead of a percentage.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            // Filled by GetDataBlock for each frame; declared outside the loop so it lives across
            // passes.
            byte[] dataBlock = null;
            var backgroundWorker = sender as BackgroundWorker;
            // A temporary file path stays non-null only while its content is still waiting to be
            // downloaded; the finally block deletes any that remain.
            string pmemTempFileName = null;
            string dataTempFileName = null;

            // These checks run before the try block, so a bad argument throws without the finally
            // block closing the port.
            if (backgroundWorker == null) throw new ArgumentNullException("sender");
            var programmingData = e.Argument as ProgrammingData;
            if (programmingData == null) throw new InvalidDataException("Invalid programming data provided");

            var programmingState = ProgrammingStates.Idle;
            // Reset when the target answers the sync byte, so the completion time reported at the
            // end excludes the wait for the target to appear.
            var startTime = DateTime.Now;
            // Stays zero until CheckProgrammingSize reads it. DownloadingProgram divides by it and
            // sizes frames with it, so that state must come first.
            int maxProgrammingChunkSize = 0;

            try
            {
                // Each pass runs one state; any exception ends the session through the finally
                // block.
                while (programmingState != ProgrammingStates.Done)
                {
                    switch (programmingState)
                    {
                        #region Idle
                        case ProgrammingStates.Idle:

                            // The Start event opens the session for listeners before the port is
                            // touched.
                            backgroundWorker.ReportProgress(-1,
                                new PluginEventMessage(PluginEventMessage.EventTypes.Start, ""));

                            // Set up serial port
                            if (programmingData.SerialPort.IsOpen)
                                programmingData.SerialPort.Close();
                            // The sync, verify and setup commands all run at 9600 baud. The rate
                            // only changes after the target acknowledges the bit rate frame in
                            // ChangeBaudRate.
                            programmingData.SerialPort.BaudRate = 9600;
                            programmingData.SerialPort.Open();
                            // Drops stale bytes so the first byte read is the reply to the sync
                            // byte.
                            programmingData.SerialPort.DiscardInBuffer();

                            programmingState = ProgrammingStates.Connecting;
                            break;

                        #endregion

                        #region Connecting
                        case ProgrammingStates.Connecting:

                            backgroundWorker.ReportProgress(-1,
                                new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Connecting to target"));

                            // Start of the connection window, compared in seconds against
                            // programmingData.ConnectionTimeOut.
                            var connectStartTime = DateTime.Now;

                            // Must have a read timeout here or the read method can hang indefinitely
                            programmingData.SerialPort.ReadTimeout = 500;

                            // Counts sync bytes sent; 30 is the cap used both in the loop test and
                            // in the verbose error message.
                            int retries = 0;

                            // In cyclic mode the first zero reply is ignored after a one-second
                            // pause, and only a later zero counts as a connection.
                            bool skipFirstReply = true;
                            // Because && binds tighter than ||, the time, retry and state limits
                            // apply only when CyclicProgramming is false. In cyclic mode the loop
                            // runs until a reply ends it with break or a pending cancel raises an
                            // exception.
                            while (DateTime.Now.Subtract(connectStartTime).TotalSeconds < programmingData.ConnectionTimeOut && retries < 30 && programmingState == ProgrammingStates.Connecting || programmingData.CyclicProgramming)
                            {
                                retries++;
                                // Send a character to start the connection sequence
                                programmingData.SerialPort.Write(new byte[] { 0 }, 0, 1);

                                // A read that hits the 500 ms timeout lands in the catch, which
                                // reports progress and checks for cancel before the next sync byte
                                // is sent.
                                try
                                {
                                    // Receive the expect character
                                    var readBuffer = new byte[1];
                                    // Blocks for at most the 500 ms ReadTimeout set above.
                                    programmingData.SerialPort.Read(readBuffer, 0, 1);

                                    // A zero echo means the target is in sync. Any other byte
                                    // breaks out with the state still Connecting, which the check
                                    // after the loop turns into a connection error.
                                    if (readBuffer[0] == 0)
                                    {
                                        if (skipFirstReply == true && programmingData.CyclicProgramming == true)
                                        {
                                            //handles a VERIFY error problem in CYCLIC PROGRAMMING
                                            Thread.Sleep(1000);
                                            // The loop then sends another zero byte and waits for
                                            // the next reply.
                                            skipFirstReply = false;
                                        }
                                        else
                                        {
                                            startTime = DateTime.Now;
                                            programmingState = ProgrammingStates.VerifyConnection;
                                            break;
                                        }
                                    }
                                    else
                                        break;

                                }
                                catch
                                {
                                    // Step the progress to indicate how much of the operation has been completed
                                    if( !programmingData.CyclicProgramming)
                                    {
                                        // Remaining-time percentage: with a 10-second timeout and
                                        // 2.5 seconds gone, this gives 75.
                                        int progress = (int)((1.0 - DateTime.Now.Subtract(connectStartTime).TotalSeconds /
                                                              programmingData.ConnectionTimeOut)* 100);
                                        // Remaining-attempts percentage: after 12 retries it is
                                        // 100 - 1200/30 = 60. The smaller value, 60, is reported,
                                        // so the bar follows whichever limit is nearer.
                                        int retryProgress = 100 - retries * 100 / 30;
                                        backgroundWorker.ReportProgress(Math.Min(progress,retryProgress), null);
                                    }
                                    // Allow the user to cancel
                                    if (backgroundWorker.CancellationPending)
                                        throw new Exception("Cancelled by user");
                                }

                            }

                            // Still Connecting means the loop ran out of time or retries, or
                            // received a non-zero reply.
                            if (programmingState == ProgrammingStates.Connecting)
                            {
                                if(programmingData.UseVerboseMessaging)
                                {
                                    // Exactly 30 attempts selects the attempts message. Any other
                                    // failure, including a non-zero reply before the 30th attempt,
                                    // is reported as a time-out.
                                    if(retries == 30)
                                        throw new ConnectionTimeOutException("Couldn't connect to target - maximum number of attempts exceeded");
                                    else
                                        throw new ConnectionTimeOutException("Couldn't connect to target - timed out");

                                }
                                else
                                {
                                    throw new ConnectionTimeOutException("Couldn't connect to target");
                                }
                            }
                            break;

                        #endregion

                        #region Verify connection
                        case ProgrammingStates.VerifyConnection:

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                                           "Verifying connection"));

                            // Must have a read timeout here or the read method can hang indefinitely
                            programmingData.SerialPort.ReadTimeout = 500;
                            // The target must answer 0x55 with 0xE6 before any other command is
                            // sent.
                            var checkCommandFormat = new byte[] { 0x55 };
                            programmingData.SerialPort.Write(checkCommandFormat, 0, 1);
                            int inputCharacter;
                            try
                            {
                                inputCharacter = programmingData.SerialPort.ReadByte();
                            }
                            catch (Exception)
                            {
                                // ReadByte throws on the 500 ms timeout; this replaces that
                                // exception with a clearer message.
                                throw new Exception("Connection couldn't be verified - timeout occurred");
                            }
                            if (backgroundWorker.CancellationPending)
                                throw new Exception("Cancelled by user");
                            // Cancellation is checked before the reply byte is judged, so a cancel
                            // wins over a wrong reply.
                            if (inputCharacter != 0xe6) throw new Exception("Incorrect response from target encountered");
                            // Auto baud rate was sucessful
                            programmingState = ProgrammingStates.FindSupportedDevices;
                            break;
                        #endregion

                        #region Find supported devices
                        // Reads the target's device list and selects one device from it before any
                        // clock or size setting.
                        case ProgrammingStates.FindSupportedDevices:

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                                                new PluginEventMessage(
                                                                    PluginEventMessage.EventTypes.Note,
                                                                    "Finding supported devices"));

                            // Send 'Read supported devices command
                            programmingData.SerialPort.Write(new byte[] { 0x20 }, 0, 1);
                            // The reply is command byte 0x30, a length byte, that many payload
                            // bytes and a checksum, so at most 255 + 3 = 258 bytes. 512 also
                            // leaves room for the checksum scan, which reads two bytes past the
                            // received count.
                            var sdBuffer = new byte[512];

                            programmingData.SerialPort.ReadTimeout = 500;
                            int bytesReceived;

                            try
                            {
                                // Only the two header bytes are read first, so the length byte is
                                // known before the rest is read.
                                bytesReceived = 0;
                                // The cancel test can stop the read between bytes; a short count
                                // then reports cancellation.
                                while (bytesReceived < 2 && !backgroundWorker.CancellationPending)
                                    sdBuffer[bytesReceived++] = (byte)programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout waiting for supported devices from target");
                            }

                            // Check for cancel command
                            if (bytesReceived != 2)
                                throw new Exception("Cancelled by user");

                            if (sdBuffer[0] != 0x30)
                                throw new Exception("Target responded incorrectly to request for supported devices");

                            // The total reply length is payLoadLength + 3. For a length of 6,
                            // bytes 0 to 8 are read and byte 8 is the checksum.
                            var payLoadLength = sdBuffer[1];

                            // Receive rest of response buffer
                            try
                            {
                                // Continues from index 2, so the header bytes already in the
                                // buffer stay in place.
                                while (bytesReceived < payLoadLength + 3 && !backgroundWorker.CancellationPending)
                                    sdBuffer[bytesReceived++] = (byte)programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout waiting for supported devices from target");
                            }


                            // A short count here can only come from the cancel test in the read
                            // loop, because a timeout has already thrown.
                            if (bytesReceived != payLoadLength + 3)
                                throw new Exception("Cancelled by user");

                            // VerifyCheckSum includes its end index, so this sums indices 0 to
                            // bytesReceived + 1. The two bytes past the reply are still zero from
                            // allocation and leave the sum unchanged.
                            if (VerifyCheckSum(sdBuffer, 0, bytesReceived + 1) == false)
                                throw new Exception("Invalid checksum encountered on response from target");

                            // We are just going to just the 1st device in case there is more than one, so just select as normal
                            var selectCommandFormat = new byte[] { 0x10, 0x04, sdBuffer[4], sdBuffer[5], sdBuffer[6], sdBuffer[7], 0x00 };
                            // Sums bytes 0 to 5 and stores the negated sum in byte 6, the trailing
                            // zero placeholder of the select frame. Its payload is the four bytes
                            // at offsets 4 to 7 of the device reply.
                            SetCheckSum(selectCommandFormat, 0, 6);
                            programmingData.SerialPort.Write(selectCommandFormat, 0, selectCommandFormat.Length);
                            // This read is outside a try, so a timeout here surfaces as the serial
                            // port's own timeout exception.
                            var ret = programmingData.SerialPort.ReadByte();
                            // 0x90 is the error reply for this command and is followed by a reason
                            // byte; 0x06 is the acknowledgement.
                            if (ret == 0x90)
                            {
                                try
                                {
                                    ret = programmingData.SerialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception("Timeout occurred reading secondary error code from target");
                                }
                                switch (ret)
                                {
                                    case 0x11: throw new Exception("Device selection command checksum error occurred");
                                    case 0x21: throw new Exception("Device selection command error - no matching device found");
                                    default: throw new Exception("Device selection command unknown error occurred");
                                }
                            }
                            if (ret != 0x06)
                                throw new Exception("Device selection command not acknowledged");
                            
                            backgroundWorker.ReportProgress(-1,
                                                            new PluginEventMessage(
                                                                PluginEventMessage.EventTypes.Note,
                                                                "Connected to target"));
                            programmingState = ProgrammingStates.SetupClockMode;
                            break;

                        #endregion

                        #region Setup clock mode
                        // Asks the target for its clock mode and sends that same mode back to
                        // select it.
                        case ProgrammingStates.SetupClockMode:

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                                                new PluginEventMessage(
                                                                    PluginEventMessage.EventTypes.Note,
                                                                    "Selecting clock mode"));

                            // Must have a read timeout here or the read method can hang indefinitely
                            programmingData.SerialPort.ReadTimeout = 500;


                            // Send 'Read supported clock modes command
                            programmingData.SerialPort.Write(new byte[] { 0x21 }, 0, 1);
                            // Sized to the port's read buffer, though only the four reply bytes
                            // are used. The same array is reused to send the selection.
                            var cmBuffer = new byte[programmingData.SerialPort.ReadBufferSize];

                            try
                            {
                                bytesReceived = 0;
                                // The reply is command 0x31, a length byte, one clock mode byte
                                // and a checksum.
                                while (bytesReceived < 4 && !backgroundWorker.CancellationPending)
                                    cmBuffer[bytesReceived++] = (byte)programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout occurred whilst selecting clock mode on target");
                            }

                            if (bytesReceived != 4)
                                throw new Exception("Cancelled by user");

                            if (cmBuffer[0] != 0x31)
                                throw new Exception("Target responded incorrectly to request for supported clock modes");

                            // End index 3 is inclusive, so all four reply bytes, including the
                            // checksum, must sum to zero.
                            if (VerifyCheckSum(cmBuffer, 0, 3) == false)
                                throw new Exception("Invalid checksum encountered on response from target");

                            // Send the reported clock mode back to the target to select it
                            cmBuffer[0] = 0x11;
                            // Keeps the length and mode bytes from the reply and recomputes byte 3
                            // for the new command byte 0x11, turning the same four bytes into the
                            // select command.
                            SetCheckSum(cmBuffer, 0, 3);
                            programmingData.SerialPort.Write(cmBuffer, 0, 4);

                            // Read without a try, so a timeout surfaces as the serial port's own
                            // exception. 0x90 again marks an error, with a reason byte to follow.
                            var cmReturn = programmingData.SerialPort.ReadByte();
                            if (cmReturn == 0x90)
                            {
                                try
                                {
                                    cmReturn = programmingData.SerialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception("Timeout occurred reading secondary error code from target");
                                }

                                switch (cmReturn)
                                {
                                    case 0x11: throw new Exception("Select clock mode command checksum error occurred");
                                    case 0x21: throw new Exception("Select clock mode command error - no matching clock mode found");
                                    default: throw new Exception("Select clock mode command unknown error occurred");
                                }
                            }
                            if (cmReturn != 0x06)
                                throw new Exception("Select clock mode command not acknowledged");

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        string.Format("Clock mode selected")));

                            programmingState = ProgrammingStates.CheckProgrammingSize;
                            break;

                        #endregion

                        #region Check programming size
                        case ProgrammingStates.CheckProgrammingSize:

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        string.Format("Checking device programming size")));

                            // Must have a read timeout here or the read method can hang indefinitely
                            programmingData.SerialPort.ReadTimeout = 500;


                            // Send 'Read flash memory size command
                            programmingData.SerialPort.Write(new byte[] { 0x27 }, 0, 1);
                            // The reply is command 0x37, a length byte, a two-byte size sent high
                            // byte first, and a checksum: five bytes in all.
                            var fsBuffer = new byte[programmingData.SerialPort.ReadBufferSize];

                            try
                            {
                                bytesReceived = 0;
                                while (bytesReceived < 5 && !backgroundWorker.CancellationPending)
                                    fsBuffer[bytesReceived++] = (byte)programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout occurred whilst checking flash size of target");
                            }

                            // Check for cancel command
                            if (bytesReceived != 5)
                                throw new Exception("Cancelled by user");

                            if (fsBuffer[0] != 0x37)
                                throw new Exception("Target responded incorrectly to request for programming size");

                            // Sums indices 0 to 4, which is the whole reply.
                            if (VerifyCheckSum(fsBuffer, 0, 4) == false)
                                throw new Exception("Invalid checksum encountered on response from target");

                            // Big-endian size: bytes 0x00 and 0x80 give 128, so each data frame
                            // will carry 128 bytes plus six framing bytes.
                            maxProgrammingChunkSize = (fsBuffer[2] * 256) + fsBuffer[3];
                            
                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        string.Format("Device programming size is {0}", maxProgrammingChunkSize)));

                            programmingState = ProgrammingStates.ChangeBaudRate;
                            break;

                        #endregion

                        #region Change baud rate
                        case ProgrammingStates.ChangeBaudRate:

                            // The clock table is keyed by the same names as _supportedTargets. A
                            // name missing there stops the session before any baud change.
                            if (!_targetClockInfo.ContainsKey(programmingData.TargetName))
                            {
                                throw new Exception("Unable to find clock information for the selected target type");
                            }

                            // Only the first ten bytes are used: command, length, two speed bytes,
                            // two frequency bytes, three multiplier bytes and the checksum.
                            var buffer = new byte[programmingData.SerialPort.ReadBufferSize];
                            // The target takes the rate in units of 100 baud: 115200 becomes 1152,
                            // sent as 0x04 and 0x80.
                            var serialSpeed = programmingData.ProgrammingBaudRate / 100;

                            // 0x3F is the bit rate command, and 0x07 is the number of bytes that
                            // follow before the checksum.
                            buffer[0] = 0x3f;
                            buffer[1] = 0x07;
                            buffer[2] = (byte)(serialSpeed / 256);
                            buffer[3] = (byte)(serialSpeed % 256);
                            // Frequency is in 10 kHz units and sent high byte first: 717 goes out
                            // as 0x02 and 0xCD, and 1250 as 0x04 and 0xE2.
                            buffer[4] = (byte)(_targetClockInfo[programmingData.TargetName].Frequency / 256);
                            buffer[5] = (byte)(_targetClockInfo[programmingData.TargetName].Frequency % 256);
                            // The order on the wire is MultiplierCount, Multiplier,
                            // PeripheralMultiplier. This matches the constructor's parameter
                            // order, not the field declaration order.
                            buffer[6] = _targetClockInfo[programmingData.TargetName].MultiplierCount;
                            buffer[7] = _targetClockInfo[programmingData.TargetName].Multiplier;
                            buffer[8] = _targetClockInfo[programmingData.TargetName].PeripheralMultiplier;
                            // Sums bytes 0 to 8 and writes the negation into byte 9.
                            SetCheckSum(buffer,0,9);
                            
                            // Sends exactly ten bytes: indices 0 to 8 plus the checksum at 9.
                            programmingData.SerialPort.Write(buffer,0,10);

                            programmingData.SerialPort.ReadTimeout = 500;
                            try
                            {
                                // ret is reused from device selection. 0xBF is this command's
                                // error reply and is followed by a reason byte.
                                ret = programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout occurred whilst setting the bit rate of target");
                            }
                            if (ret == 0xbf)
                            {
                                try
                                {
                                    ret = programmingData.SerialPort.ReadByte();
                                }
                                catch
                                {
                                    throw new Exception("Timeout occurred reading secondary error code from target");
                                }
                                switch (ret)
                                {
                                    case 0x11: throw new Exception("Select bit rate command checksum error occurred");
                                    case 0x24: throw new Exception("Select bit rate command error - bit rate not selectable");
                                    case 0x25: throw new Exception("Select bit rate command error - invalid input frequency");
                                    case 0x26: throw new Exception("Select bit rate command error - invalid frequency multiplier");
                                    case 0x27: throw new Exception("Select bit rate command error - invalid operating frequency");
                                    default: throw new Exception("Select bit rate command unknown error occurred");
                                }
                            }
                            if (ret != 0x06)
                                throw new Exception("Select bit rate command not acknowledged");

                            // Change the speed
                            programmingData.SerialPort.Close();
                            programmingData.SerialPort.BaudRate = programmingData.ProgrammingBaudRate;
                            programmingData.SerialPort.Open();
                            programmingData.SerialPort.DiscardInBuffer();
                            programmingData.SerialPort.DiscardOutBuffer();

                            // Send an ACK character at new baud rate to confirm communication
                            programmingData.SerialPort.Write(new byte[] { 0x06 }, 0, 1);

                            // Receive an ACK character
                            try
                            {
                                // The target must echo 0x06 at the new rate; any other byte stops
                                // the session.
                                inputCharacter = programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout occurred whilst verifying the bit rate of target");
                            }

                            if (inputCharacter != 0x06)
                                throw new Exception("Communications with target failed at new baudrate");

                            programmingState = ProgrammingStates.EraseDevice;
                            break;

                        #endregion

                        #region Erase Device
                        // Runs once per session, before any data is written. The input file is
                        // split into temporary files only after the erase is acknowledged.
                        case ProgrammingStates.EraseDevice:

                            backgroundWorker.ReportProgress(-1,
                                new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Erasing target flash memory"));

                            // Send erase command
                            programmingData.SerialPort.Write(new byte[] { 0x40 }, 0, 1);

                            // Must have a read timeout here or the read method can hang indefinitely
                            programmingData.SerialPort.ReadTimeout = 500;

                            // Erase can take far longer than one read timeout, so the read is
                            // retried every 500 ms for up to 60 seconds.
                            var eraseStartTime = DateTime.Now;
                            // -1 marks that no reply byte has arrived yet; the first successful
                            // ReadByte replaces it and ends the loop.
                            bytesReceived = -1;
                            do
                            {
                                try
                                {
                                    bytesReceived = programmingData.SerialPort.ReadByte();
                                }
                                catch
                                {
                                    // Counts down over the 60-second window: 15 seconds in, this
                                    // reports 75.
                                    backgroundWorker.ReportProgress((int)((1.0 - DateTime.Now.Subtract(eraseStartTime).TotalSeconds / 60) * 100), null);
                                    if (backgroundWorker.CancellationPending) throw new Exception("Cancelled by user");
                                }
                            } while (DateTime.Now.Subtract(eraseStartTime).TotalSeconds < 60 && bytesReceived == -1);

                            // Still -1 after the loop means the 60-second window passed without a
                            // single byte.
                            if (bytesReceived == -1)
                                throw new Exception("Timeout occurred whilst erasing the flash memory of the target");

                            // 0xC0 is the erase error reply, with a reason byte after it, and 0x06
                            // is the acknowledgement. Any other byte ends the session.
                            switch (bytesReceived)
                            {
                                case 0xC0:
                                    try
                                    {
                                        // Any reason byte other than 0x51 still fails, with a
                                        // generic message.
                                        bytesReceived = programmingData.SerialPort.ReadByte();
                                    }
                                    catch
                                    {
                                        throw new Exception("Timeout occurred reading secondary error code from target");
                                    }
                                    if (bytesReceived == 0x51) throw new Exception("The target flash memory failed to erase");
                                    throw new Exception("An unknown error occurred whilst erasing the flash memory");

                                case 0x06:
                                    // Send separate files for PMEM and data fields to help with byte packing boot modes

                                    pmemTempFileName = Path.GetTempFileName();
                                    // Path.GetTempFileName creates each file empty, and SplitFile
                                    // then fills the two files from programmingData.FileName.
                                    dataTempFileName = Path.GetTempFileName();

                                    PackHexFilesHelper.SplitFile(pmemTempFileName, dataTempFileName, programmingData.FileName);

                                    var pmemTempFileInfo = new FileInfo(pmemTempFileName);
                                    // An empty result is deleted and its name cleared, so
                                    // DownloadingProgram skips it and the finally block does not
                                    // try to delete it again.
                                    if (pmemTempFileInfo.Length == 0) { pmemTempFileInfo.Delete(); pmemTempFileName = null; }
                                    var dataTempFileInfo = new FileInfo(dataTempFileName);
                                    if (dataTempFileInfo.Length == 0) { dataTempFileInfo.Delete(); dataTempFileName = null; }
                            
                                    programmingState = ProgrammingStates.DownloadingProgram;
                                    break;

                                default:
                                    throw new Exception("Erase flash memory command not acknowledged");
                            }

                            break;

                        #endregion

                        #region Downloading program
                        // Entered once for each non-empty temporary file.
                        case ProgrammingStates.DownloadingProgram:

                            // Select MAT characteristics here

                            string programmingHexFileName;

                            // The pmem file, if present, goes first with MAT command 0x42, then
                            // the data file with 0x43. Clearing the chosen name marks it as taken,
                            // so the next pass picks the other file.
                            if (!string.IsNullOrEmpty(pmemTempFileName))
                            {
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        "Downloading boot program to target"));
                                cmBuffer = new byte[] { 0x42 };
                                programmingHexFileName = pmemTempFileName;
                                pmemTempFileName = null;
                            }
                            else if (!string.IsNullOrEmpty(dataTempFileName))
                            {
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        "Downloading program to target"));
                                cmBuffer = new byte[] { 0x43 };
                                programmingHexFileName = dataTempFileName;
                                dataTempFileName = null;
                            }
                            else
                                throw new Exception(
                                    "Nothing remaining to download but an attempt was made to do so");

                            // Sends the one-byte MAT command chosen above; cmBuffer is reassigned
                            // here and no longer holds the clock mode reply.
                            programmingData.SerialPort.Write(cmBuffer, 0, 1);
                            // Must have a read timeout here or the read method can hang indefinitely
                            programmingData.SerialPort.ReadTimeout = 500;
                            int matResponse;
                            try
                            {
                                matResponse = programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout occurred selecting MAT on target");
                            }
                            // Any reply other than 0x06 stops the session before any data frame is
                            // sent.
                            if (matResponse != 0x06)
                                throw new Exception("Unable to select MAT on target");

                            // Use the MotorolaHexFile class to simplify loading a Hex file
                            var hexFile = new MotorolaHexFile();
                            try
                            {
                                hexFile.Load(programmingHexFileName);
                            }
                            catch (Exception ex)
                            {
                                // Only the message is carried into the new exception; the original
                                // type and stack are not kept.
                                throw new Exception(ex.Message);
                            }

                            // Delete the temporary programming file (if we can)
                            try
                            {
                                // The name was already cleared, so a failed delete is ignored and
                                // the finally block will not retry it.
                                File.Delete(programmingHexFileName);
                            }
                            catch (Exception)
                            {
                            }

                            // Byte count reported by the hex file. It becomes the download target
                            // and is widened below if the start address is moved down.
                            var benchMarkLength = hexFile.DataLength();

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        string.Format("About to program 0x{0:X8} bytes of data", benchMarkLength)));

                            var dataMoved = 0L; //added the L to make it an Int64 as opposed to INT32, resolved issue
                            // Time budget in milliseconds: 65536 bytes at 115200 baud gives 65536
                            // * 100000 / 115200, about 56889 ms. It uses the length before
                            // alignment padding is added.
                            var slotDelay =  (double)(benchMarkLength*100000) / programmingData.SerialPort.BaudRate;

                            // Close and re-open serial port so we can set the write buffer size to fit the maximum frame size we have to send
                            programmingData.SerialPort.Close();
                            // The frame is a command byte, four address bytes, the chunk and a
                            // checksum, hence chunk size plus 6.
                            programmingData.SerialPort.WriteBufferSize = maxProgrammingChunkSize + 6;
                            programmingData.SerialPort.Open();

                            // Frames start on chunk boundaries. With a 128-byte chunk, a start of
                            // 0x1234 is moved down to 0x1200, and the 0x34 bytes skipped over are
                            // added to benchMarkLength so the end address is still reached.
                            var startAddress = hexFile.StartAddress;
                            if ( startAddress % maxProgrammingChunkSize != 0)
                            {
                                startAddress = (startAddress / maxProgrammingChunkSize) * maxProgrammingChunkSize;
                                benchMarkLength += hexFile.StartAddress - startAddress;
                            }


                            var writeBuffer = new byte[maxProgrammingChunkSize + 6];

                            // Separate clock for the slotDelay budget, started after the port is
                            // reopened.
                            var downloadStartTime = DateTime.Now;
                            
                            // Ends when all bytes are covered or the time budget runs out; the
                            // check after the loop tells the two cases apart.
                            while (DateTime.Now.Subtract(downloadStartTime).TotalMilliseconds < slotDelay && dataMoved < benchMarkLength)
                            {
                                // Check for cancel request
                                if (backgroundWorker.CancellationPending) throw new Exception("Cancelled by user");

                                // Requests one chunk at startAddress with 0xFF as fill. When this
                                // returns false no frame is sent, yet the address and count still
                                // advance below.
                                if (hexFile.GetDataBlock(startAddress, maxProgrammingChunkSize, 0xFF, out dataBlock, true))
                                {
                                    // Compose raw pack message
                                    writeBuffer[0] = 0x50;
                                    // The address goes out big-endian in bytes 1 to 4: 0x00001200
                                    // is sent as 00 00 12 00.
                                    writeBuffer[1] = (byte)((startAddress >> 24) & 0xFF);
                                    writeBuffer[2] = (byte)((startAddress >> 16) & 0xFF);
                                    writeBuffer[3] = (byte)((startAddress >> 8) & 0xFF);
                                    writeBuffer[4] = (byte)((startAddress >> 0) & 0xFF);
                                    for (var i = 0; i < dataBlock.Length; i++)
                                        writeBuffer[i + 5] = dataBlock[i];
                                    // Only need payload length of 4 bytes + maximum programming chunk size (plus command byte) to be sent
                                    SetCheckSum(writeBuffer, 0, maxProgrammingChunkSize + 5);

                                    // Must have a read timeout here or the read method can hang indefinitely
                                    programmingData.SerialPort.ReadTimeout = 10000;

                                    // Send the packed message
                                    if(programmingData.UseVerboseMessaging)
                                        backgroundWorker.ReportProgress(-1,
                                            new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                                string.Format("Programming block starting at address 0x{0:X8}",
                                                              startAddress)));
                                    // The whole buffer, chunk size plus 6 bytes, is sent for every
                                    // frame, with up to 10 seconds allowed for the reply.
                                    programmingData.SerialPort.Write(writeBuffer, 0, writeBuffer.Length);

                                    // Receive return status
                                    try
                                    {
                                        // bytesReceived holds the one-byte status here; 0x06
                                        // acknowledges the frame.
                                        bytesReceived = programmingData.SerialPort.ReadByte();
                                    }
                                    catch
                                    {
                                        throw new Exception(
                                            string.Format(
                                                "Timeout occurred waiting for programming complete confirmation from target at address {0:X8}",
                                                startAddress));
                                    }
                                    // 0xD0 is the frame error reply and is followed by a reason
                                    // byte; 0x11 means the target found a checksum error.
                                    if (bytesReceived == 0xD0)
                                    {
                                        try
                                        {
                                            bytesReceived = programmingData.SerialPort.ReadByte();
                                        }
                                        catch
                                        {
                                            throw new Exception(
                                                "Timeout occurred reading secondary error code from target");
                                        }
                                        if (bytesReceived == 0x11)
                                            throw new Exception(
                                                string.Format(
                                                    "Programming failed at address {0:X8} - Checksum error",
                                                    startAddress));
                                        if (bytesReceived == 0x53)
                                            throw new Exception(
                                                string.Format("Programming failed at address {0:X8}", startAddress));
                                        throw new Exception(
                                            string.Format("Programming failed at address {0:X8} - unknown error",
                                                          startAddress));
                                    }

                                    if (bytesReceived != 0x06)
                                        throw new Exception(
                                            string.Format("Programming failed at address {0:X8} - frame not acknowledged",
                                                          startAddress));

                                    if(programmingData.UseVerboseMessaging)
                                        backgroundWorker.ReportProgress(-1,
                                            new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                                string.Format("Block starting at address 0x{0:X8} successfully programmed",
                                                              startAddress)));

                                }
                                // Advance the progress
                                dataMoved += maxProgrammingChunkSize;
                                // Advances by a full chunk even for a skipped block, so dataMoved
                                // can end above benchMarkLength. With 300 bytes and 128-byte
                                // chunks, three frames are sent and dataMoved ends at 384.
                                startAddress += maxProgrammingChunkSize;
                                // Percentage of the widened length. The last report can exceed
                                // 100, for example 384 * 100 / 300 = 128.
                                backgroundWorker.ReportProgress((int)((dataMoved * 100) / benchMarkLength), null);
                            }

                            // Only the time budget can leave dataMoved short, so this reports a
                            // timeout at the address reached.
                            if(dataMoved < benchMarkLength)
                                throw new Exception(
                                string.Format("Programming failed at address {0:X8} - timeout",startAddress));

                            programmingState = ProgrammingStates.ProgrammingComplete;

                            break;
                        #endregion

                        #region Programming Complete
                        case ProgrammingStates.ProgrammingComplete:

                            if(programmingData.UseVerboseMessaging)
                                backgroundWorker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note,
                                        "Completing programming"));

                            // Terminate boot mode
                            var packExitCommand = new byte[] { 0x50, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };
                            // An address of 0xFFFFFFFF with no data closes the current file's
                            // download. The checksum over these five bytes is 0xB4, since 0x50 + 4
                            // * 0xFF = 0x44C and 0x4C + 0xB4 = 0x100.
                            SetCheckSum(packExitCommand, 0, 5);
                            // Waits up to one second for the reply to the exit frame.
                            programmingData.SerialPort.ReadTimeout = 1000;
                            programmingData.SerialPort.Write(packExitCommand, 0, packExitCommand.Length);

                            try
                            {
                                bytesReceived = programmingData.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception(
                                    "Timeout occurred waiting for programming termination confirmation from target");
                            }
                            // 0xD0 marks an error. The reason byte here is read without a try, so
                            // its timeout surfaces as the serial port's own exception.
                            if (bytesReceived == 0xD0)
                            {
                                bytesReceived = programmingData.SerialPort.ReadByte();
                                if (bytesReceived == 0x11)
                                    throw new Exception("Programming termination failed - Checksum error");
                                if (bytesReceived == 0x53) throw new Exception("Programming termination failed");
                                throw new Exception("Programming termination failed - unknown error");
                            }

                            if (bytesReceived != 0x06)
                                throw new Exception("Programming termination failed - frame not acknowledged");

                            // A name still set means the second split file has not been sent. The
                            // flow returns to DownloadingProgram, which selects its MAT and
                            // repeats the frame loop without erasing again.
                            if (pmemTempFileName != null || dataTempFileName != null)
                            {
                                // INstead of terminating, start over and finish the remaining area using the checks above
                                programmingState = ProgrammingStates.DownloadingProgram;
                            }
                            else
                            {
                                // Elapsed time is measured from the successful sync, not from the
                                // start of Program.
                                backgroundWorker.ReportProgress(-1,
                                new PluginEventMessage(PluginEventMessage.EventTypes.Complete,
                                        string.Format("Completed successfully in {0:N3} seconds",
                                                DateTime.Now.Subtract(startTime).TotalSeconds)));

                                programmingState = ProgrammingStates.Done;
                            }

                            break;
                        #endregion

                        case ProgrammingStates.Done:

                            break;
                        default:
                            break;
                    }
                }
            }
            finally
            {
                //Make sure to close the port
                programmingData.SerialPort.Close();
                // and delete the temporary files not downloaded
                if (pmemTempFileName != null) File.Delete(pmemTempFileName);
                // Runs on success, failure and cancel alike. Names cleared after loading are
                // skipped, so only files never downloaded are removed here.
                if (dataTempFileName != null) File.Delete(dataTempFileName);
            }
        }

        #region Utility Methods
        /// <summary>
        /// Sums buffer[startIndex] through buffer[startIndex + length] inclusive, length + 1 bytes,
        /// with byte wrap-around, and passes when the total is zero modulo 256. Callers starting at
        /// 0 therefore pass the checksum byte's index as length: a four-byte reply uses length 3.
        /// </summary>
        private static bool VerifyCheckSum(byte[] buffer, int startIndex, int length)
        {
            byte checkSum = 0;
            for (var i = startIndex; i <= length + startIndex; i++ )
                checkSum += buffer[i];
            return (checkSum == 0x00);
        }

        /// <summary>
        /// Sums the length bytes from startIndex up to, but not including, startIndex + length,
        /// wrapping at 256. It stores the two's complement of that sum at startIndex + length so
        /// the whole frame sums to zero. Example: 0x21 and 0x05 sum to 0x26, and 0xDA is written.
        /// The buffer must have room at startIndex + length.
        /// </summary>
        private static void SetCheckSum(byte[] buffer, int startIndex, int length)
        {
           var checkSum = (byte)0x00;
            for (var i = startIndex; i < startIndex + length; i++)
                checkSum += buffer[i];
            if (buffer.Length < startIndex + length)
                throw new Exception("Buffer to short to accept checksum");
            // Casting -checkSum to byte keeps the low eight bits, which is 256 minus the sum, or
            // zero when the sum is zero.
            buffer[startIndex + length] = (byte)-checkSum;
        }

        /// <summary>
        /// Per-target clock settings sent in the bit rate frame. Frequency is in 10 kHz units and
        /// goes out as two bytes, so it must stay below 65536; the other three fields are sent as
        /// single bytes.
        /// </summary>
        public struct TargetClockInfo
        {
            public int Frequency;
            public byte Multiplier;
            public byte PeripheralMultiplier;
            public byte MultiplierCount;

            /// <summary>
            /// Parameters come in wire order (frequency, multiplier count, multiplier, peripheral
            /// multiplier), which differs from the field declaration order, so check the argument
            /// order when adding table entries.
            /// </summary>
            public TargetClockInfo(int frequency, byte multiplierCount, byte multiplier, byte peripheralMultiplier)
            {
                Frequency = frequency;
                MultiplierCount = multiplierCount;
                Multiplier= multiplier;
                PeripheralMultiplier = peripheralMultiplier;
                    
            }
        }
       
        #endregion

        /// <summary>
        /// Eight targets offered to the host, each with the same baud rate list, the cyclic
        /// programming method and the default erase method. The final flag is true only for the
        /// three entries in the Microcontroller category. Each name must match a key in
        /// _targetClockInfo, or ChangeBaudRate throws.
        /// </summary>
        private readonly List<ProgrammableTarget> _supportedTargets = new List<ProgrammableTarget>(new[]
        {
            new ProgrammableTarget("SM-Applications Plus", 
                                    "Solutions module",
                                    Resources.SMApplicationsPlus,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), false),
            new ProgrammableTarget("SM-Applications Lite V2", 
                                    "Solutions module",
                                    Resources.SMApplicationsLiteV2,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), false),
            new ProgrammableTarget("SM-Register", 
                                    "Solutions module",
                                    Resources.SMRegister,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), false),
            new ProgrammableTarget("Mentor MP", 
                                    "Drive",
                                    Resources.MentorMP,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), false),
            new ProgrammableTarget("Unidrive M600-M800", 
                                    "Drive",
                                    Resources.UnidriveM,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), false),
            new ProgrammableTarget("Renesas SH-7211 (10.0MHz)", 
                                    "Microcontroller",
                                    Resources.Micro_User_Boot,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), true),
            new ProgrammableTarget("Renesas SH-7080 (7.17MHz)", 
                                    "Microcontroller",
                                    Resources.Micro_User_Boot,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), true),
            new ProgrammableTarget("Renesas SH-7216 (12.5MHz)", 
                                    "Microcontroller",
                                    Resources.Micro_User_Boot,
                                    AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming,
                                    default(ProgrammableTarget.EraseMethods), true)
        });

        /// <summary>
        /// Looked up by programmingData.TargetName in ChangeBaudRate. An entry of (717,2,2,2) means
        /// a 7.17 MHz input in 10 kHz units, with multiplier count 2, multiplier 2 and peripheral
        /// multiplier 2. Every name in _supportedTargets has an entry here.
        /// </summary>
        private readonly Dictionary<string, TargetClockInfo> _targetClockInfo = new Dictionary<string, TargetClockInfo>
        {
            // Input frequencies are given in units of 10kHz
            {"SM-Applications Plus",                new TargetClockInfo(717,2,2,2) },
            {"SM-Applications Lite V2",             new TargetClockInfo(717,2,2,2) },
            {"SM-Register",                         new TargetClockInfo(717,2,2,2) },
            {"Mentor MP",                           new TargetClockInfo(717,2,2,2) },
            {"Unidrive M600-M800",                  new TargetClockInfo(1000,2,4,4) },
            {"Renesas SH-7080 (7.17MHz)",           new TargetClockInfo(717,2,2,2) },
            {"Renesas SH-7211 (10.0MHz)",           new TargetClockInfo(1000,2,4,4) },
            {"Renesas SH-7216 (12.5MHz)",           new TargetClockInfo(1250,2,16,4) },
        };
    }
}
