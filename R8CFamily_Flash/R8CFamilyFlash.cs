/*
 * Programs the flash of an R8C-family target over a serial port from a Motorola S-record file, as
 * a plug-in run on a BackgroundWorker. Program drives a state machine that resets the link and
 * autobauds at 9600. It then optionally switches to the requested rate, sends the ID code, erases
 * if a non-default code was needed, downloads 256-byte pages and sends a terminate command. The ID
 * check, erase and download steps share WaitForOperationToComplete as their status poll between
 * commands. The ID code is kept in an instance field that is reset on each connection and replaced
 * from the security-code event when the check fails. Errors and cancellation end the run by
 * throwing out of the worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.IO.Ports;
using System.IO;
using SPFlashPlugIn;

namespace R8CFamily_Flash
{
    /// <summary>
    /// Offers three targets, but Program treats them all the same; nothing in the download depends
    /// on which target was chosen.
    /// </summary>
    public class R8CFamilyFlash : SpFlashPlugin
    {
        #region Device/Target Definitions

        /// <summary>
        /// Each entry has the same baud list, cyclic programming and erase-on-programming
        /// behaviour; only the name, category, image and final flag differ.
        /// </summary>
        private readonly List<ProgrammableTarget> _supportedTargets = new List<ProgrammableTarget>
        {
            new ProgrammableTarget("Unidrive M600-M800 Standard Keypad", "Keypad", Resources.Keypad, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false),
            new ProgrammableTarget("Renesas R8C Series", "Microcontroller", Resources.Micro, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, true),
            new ProgrammableTarget("Unidrive M400 Keypad", "Keypad", Resources.M400_Keypad, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, false)
        };

        /// <summary>
        /// The currently supported programmable targets supported by this plugin
        /// </summary>
        public override List<ProgrammableTarget> ProgrammableTargets { get { return _supportedTargets; } }

        /// <summary>
        /// Seven-byte ID code sent in the ID check packet, where all 0xFF counts as the default
        /// code. It is overwritten by the user's entry after a failed check and reset to 0xFF after
        /// each successful connection, so a code entered for one cycle is not reused on the next.
        /// </summary>
        private readonly byte[] _idCodeBytes = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        #endregion
        #region Programming

        /// <summary>
        /// Static, so it is set before the instance target list reads it. Every value here has a
        /// matching select-rate command in Program; any other rate falls back to 9600.
        /// </summary>
        private static readonly int[] AvailableBaudRates = {115200, 57600, 38400, 19200, 9600};

        /// <summary>
        /// R8C programming states
        /// </summary>
        public enum ProgrammingStates
        {
            /// <summary>
            /// Idle state
            /// </summary>
            Idle = 0,

            /// <summary>
            /// Connecting to R8C device
            /// </summary>
            Connecting = 1,

            /// <summary>
            /// Perform id code checking
            /// </summary>
            PerformIdCheck = 2,

            /// <summary>
            /// Change the baud rate
            /// </summary>
            ChangeBaudRate = 3,

            /// <summary>
            /// Erase the microcontroller flash memory
            /// </summary>
            EraseDevice = 4,

            /// <summary>
            /// Download motorola S-Records to the device
            /// </summary>
            DownloadingProgram = 5,

            /// <summary>
            /// Programming is complete, waiting for flash operation to complete
            /// </summary>
            ProgrammingComplete = 6,

            /// <summary>
            /// Programming has completed/terminated
            /// </summary>
            Done = 7
        }

        /// <summary>
        /// Runs as a DoWork handler. Messages go out as ReportProgress(-1, PluginEventMessage) and
        /// progress-bar percentages as ReportProgress(n). The loop ends only through Done or by
        /// throwing, so callers see failures and cancellation as exceptions from the worker.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            var workerThread = sender as BackgroundWorker;
            if(workerThread == null)
            {
                throw new ArgumentNullException("sender");
            }

            // The argument must be ProgrammingData carrying the serial port, file name, requested
            // baud rate and option flags.
            var data = e.Argument as ProgrammingData;
            if(data == null)
            {
                throw new InvalidDataException("Invalid programming data provided");
            }
            var state = ProgrammingStates.Idle;
            // Captured once, so in cyclic mode the reported completion time keeps counting from
            // the first cycle.
            var startTime = DateTime.Now;
            // Set when any ID byte sent differs from 0xFF, and used to decide whether a passed
            // check must be followed by an erase.
            var nonDefaultIdCodeUsed = false;

            while(state != ProgrammingStates.Done)
            {
                switch(state)
                {
                    // Each cycle starts at 9600 because the autobaud and rate-change handshake
                    // happen at that speed; the port is opened only if it is not already open.
                    case ProgrammingStates.Idle:
                        
                        // Let the host application know we've started.
                        workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Start, ""));

                        // Initialise communication port and open it
                        data.SerialPort.BaudRate = 9600;
                        if (!data.SerialPort.IsOpen)
                        {
                            data.SerialPort.Open();
                        }
                        // Drops any bytes left from an earlier cycle so that the autobaud reply
                        // read next is fresh.
                        data.SerialPort.DiscardInBuffer();

                        state = ProgrammingStates.Connecting;
                        break;

                    case ProgrammingStates.Connecting:
                        workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Connecting to target"));

                        // Send control characters to reset serial state
                        data.SerialPort.ReadTimeout = 200;
                        // Sixteen zero bytes 20 ms apart, about 320 ms in total, go out before the
                        // 0xB0 byte.
                        for (var i = 0; i < 16; i++)        // send 16 zeros to the target
                        {
                            data.SerialPort.Write(new byte[] {0x00}, 0, 1);
                            Thread.Sleep(20);
                        }
                        // Send AutoBaud character
                        data.SerialPort.Write(new byte[] {0xB0}, 0, 1);
                        
                        byte[] rxData;
                        int rxPacket;
                        // A single-byte read within the 200 ms timeout; a timeout or any other
                        // read failure becomes a connection error.
                        try
                        {
                            rxData = new byte[1];
                            data.SerialPort.Read(rxData, 0, 1);
                            rxPacket = rxData[0];
                        }
                        catch
                        {
                            throw new Exception("Couldn't connect to target - timed out");
                        }

                        // The target must echo the autobaud byte 0xB0; anything else ends the run.
                        if(rxPacket == 0xB0)
                        {
                            state = ProgrammingStates.ChangeBaudRate;
                        }
                        else
                        {
                            throw new Exception("Couldn't connect to target - invalid response");
                        }

                        // Resets the ID code to the default after each new connection.
                        for(var i = 0; i < 7; i++)
                        {
                            _idCodeBytes[i] = 0xFF;
                        }

                        break;

                    case ProgrammingStates.ChangeBaudRate:

                        // At 9600 the link already runs at the right speed, so the rate-change
                        // exchange is skipped.
                        if(data.ProgrammingBaudRate == 9600)
                        {
                            state = ProgrammingStates.PerformIdCheck;
                            break;
                        }

                        workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Changing baud rate"));

                        byte baudRateCommand;
                        // Maps the requested rate to its select command, e.g. 57600 gives 0xB3. An
                        // unlisted rate is rewritten to 9600 in the shared data and still goes
                        // through the exchange below with 0xB0.
                        switch(data.ProgrammingBaudRate)
                        {
                            case 9600:
                                baudRateCommand = 0xB0;
                                break;
                            case 19200:
                                baudRateCommand = 0xB1;
                                break;
                            case 38400:
                                baudRateCommand = 0xB2;
                                break;
                            case 57600:
                                baudRateCommand = 0xB3;
                                break;
                            case 115200:
                                baudRateCommand = 0xB4;
                                break;
                            default:
                                data.ProgrammingBaudRate = 9600;
                                baudRateCommand = 0xB0;
                                break;
                        }

                        // Sent at 9600; the target must echo the same byte before the host changes
                        // speed.
                        data.SerialPort.Write(new[] {baudRateCommand}, 0, 1);

                        // wait for device to acknowledge
                        data.SerialPort.ReadTimeout = 200;
                        int rx;
                        try
                        {
                            rx = data.SerialPort.ReadByte();
                        }
                        catch
                        {
                            throw new Exception("Timeout occurred whilst setting the bit rate of target");
                        }

                        if(rx != baudRateCommand)
                        {
                            throw new Exception("Select bit rate command not acknowledged");
                        }

                        // After the host switches, the command byte is sent again and must be
                        // echoed at the new speed, which proves the link works there. Both buffers
                        // are cleared first so that no byte from the old speed is taken as the
                        // reply.
                        data.SerialPort.BaudRate = data.ProgrammingBaudRate;
                        data.SerialPort.DiscardInBuffer();
                        data.SerialPort.DiscardOutBuffer();
                        data.SerialPort.Write(new[] {baudRateCommand}, 0, 1);
                        try
                        {
                            rx = data.SerialPort.ReadByte();
                        }
                        catch
                        {
                            throw new Exception("Timeout occurred whilst verifying the bit rate of target");
                        }
                        if(rx != baudRateCommand)
                        {
                            throw new Exception("Communications with target failed at new baudrate");
                        }
                        state = ProgrammingStates.PerformIdCheck;
                        break;

                    case ProgrammingStates.PerformIdCheck:
                        // Verbose mode shows the code both as characters and as 14 hex digits,
                        // e.g. FFFFFFFFFFFFFF for the default code.
                        if(data.UseVerboseMessaging)
                        {
                            var text = new System.Text.StringBuilder();
                            for(var i = 0; i < 7; i++)
                            {
                                text.Append((char) _idCodeBytes[i]);
                            }
                            workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, string.Format("Performing ID check - {0} ({1}{2}{3}{4}{5}{6}{7})", text, _idCodeBytes[0].ToString("X2"), _idCodeBytes[1].ToString("X2"), _idCodeBytes[2].ToString("X2"), _idCodeBytes[3].ToString("X2"), _idCodeBytes[4].ToString("X2"), _idCodeBytes[5].ToString("X2"), _idCodeBytes[6].ToString("X2"))));
                        }
                        else
                        {
                            workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Performing ID check"));
                        }

                        // Construct id code check packet
                        var tmpBuffer = new byte[12];
                        // The packet holds three command bytes, a length of 7 split over two
                        // bytes, then the seven ID bytes, 12 bytes in all.
                        tmpBuffer[0] = 0xF5;   // ID code check command byte
                        tmpBuffer[1] = 0xDF;   // ID code check command byte
                        tmpBuffer[2] = 0xFF;   // ID code check command byte
                        tmpBuffer[3] = 0x00;   // no of bytes 1/2
                        tmpBuffer[4] = 0x07;   // no of bytes 2/2

                        for(var i = 0; i < 7; i++)
                        {
                            tmpBuffer[i + 5] = _idCodeBytes[i];
                            // Only cleared when a check passes, so after a retry with a
                            // non-default code it stays set.
                            nonDefaultIdCodeUsed |= (_idCodeBytes[i] != 0xFF);
                        }

                        data.SerialPort.Write(tmpBuffer, 0, 12);
                        ushort result;
                        // Only the status bits decide the outcome. If polling runs out of time,
                        // status holds the last bytes read, or zero if none arrived.
                        WaitForOperationToComplete(1000, data.SerialPort, workerThread, out result);   // check that id code was valid
                        // Both 0x800 and 0x400 must be set, e.g. status 0x0C80 passes while 0x0880
                        // fails.
                        if((result & 0xC00) != 0xC00)    // id code failed for some reason
                        {
                            workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Error, "ID check failed, device not blank"));
                            // Asks the host for a new code of up to seven bytes. The state stays
                            // PerformIdCheck, so the loop resends the packet with the entered
                            // code.
                            var e2 = new SecurityCodeEventArgs { MaximumLength = _idCodeBytes.Length, SecurityCode = new byte[_idCodeBytes.Length] };
                            OnSecurityCodeRequired(e2);

                            if(e2.Cancel)
                            {
                                throw new Exception("Operation cancelled - invalid ID code");
                            }

                            e2.SecurityCode.CopyTo(_idCodeBytes, 0);
                            // Clears the status flag left by the failed check before the retry.
                            data.SerialPort.Write(new byte[] {0x50}, 0, 1);    // send clear status command to reset NSD status flag
                        }
                        else
                        {
                            // if the default ID code has been used and the check passes
                            // then there is no need to erase the device, so jump straight to programming
                            // otherwise force a erase/program cycle 
                            state = nonDefaultIdCodeUsed ? ProgrammingStates.EraseDevice : ProgrammingStates.DownloadingProgram;
                            // Cleared once used so that the erase decision does not carry into the
                            // next cycle.
                            nonDefaultIdCodeUsed = false;
                        }
                        break;

                    case ProgrammingStates.EraseDevice:
                        workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Erasing target flash memory"));
                        // Erase is started and then given a fixed 2 s before the status is polled.
                        // Progress climbs from 0 toward 100 over that time, with a cancellation
                        // check about every 100 ms.
                        data.SerialPort.Write(new byte[] { 0xA7, 0xD0 }, 0, 2);    // send block erase command

                        var t = DateTime.Now;
                        // wait for 2 seconds for erase operation to complete
                        while(DateTime.Now.Subtract(t).TotalMilliseconds < 2000)
                        {
                            // update the status of the progress bar
                            workerThread.ReportProgress((int) (DateTime.Now.Subtract(t).TotalMilliseconds/2000*100));

                            // Check for cancellation
                            if(workerThread.CancellationPending)
                            {
                                throw new Exception("Cancelled by user");
                            }
                            Thread.Sleep(100);      // this causes the thread to use less cpu time at the expense of
                            // accuracy in this measurement
                        }

                        // device is finished, poll to check for operation status
                        WaitForOperationToComplete(1000, data.SerialPort, workerThread, out result);

                        // Bit 0x80 means ready. A ready status with 0x20 set means the erase
                        // failed, and no ready bit means a timeout; e.g. 0x80 passes and 0xA0
                        // fails.
                        if((result & 0x80) == 0x80)
                        {
                            if((result & 0x20) == 0x20)
                            {
                                throw new Exception("The target flash memory failed to erase");
                            }
                        }
                        else
                        {
                            throw new Exception("The target flash memory failed to erase - timeout");
                        }

                        state = ProgrammingStates.DownloadingProgram;
                        break;

                    case ProgrammingStates.DownloadingProgram:
                        workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Downloading program to target"));
                        
                        // Send clear status command
                        data.SerialPort.Write(new byte[] { 0x50 }, 0, 1);

                        MotorolaHexFile theFile;
                        try
                        {
                            theFile = new MotorolaHexFile();
                            // Any load error is rethrown as a plain Exception that keeps only its
                            // message.
                            theFile.Load(data.FileName);
                        }
                        catch(Exception exc)
                        {
                            throw new Exception(exc.Message);
                        }
                        var size = theFile.DataLength();
                        if(data.UseVerboseMessaging)
                        {
                            workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, string.Format("About to program 0x{0:X8} bytes of data", size)));
                        }
                        long length = 0;
                        // Time budget in milliseconds, ten times what 10-bit serial frames need.
                        // For example, 4096 bytes at 115200 gives about 3556 ms. It uses size
                        // before the alignment adjustment below.
                        var maxTime = (double)(size*100000)/data.SerialPort.BaudRate;     // time required to transfer the data at the current baudrate
                        var address = theFile.StartAddress;
                        // Pages are written on 256-byte boundaries, so the start address is
                        // rounded down and the skipped bytes are added to size. For example, a
                        // start of 0x4010 becomes 0x4000 and size grows by 0x10.
                        if((address % 256) != 0)
                        {
                            address = (address/256)*256;
                            size += theFile.StartAddress - address;
                        }
                        // One command byte, two address bytes and 256 data bytes.
                        var txBuffer = new byte[259];    // outgoing data buffer
                        byte[] dataBlock = null;
                        data.SerialPort.ReadTimeout = 200;
                        t = DateTime.Now;
                        // send data while there is data remaining and we have not exceeded the timeout period
                        while((DateTime.Now.Subtract(t).TotalMilliseconds < maxTime) && (length < size))
                        {
                            // Before each page, the previous write must report ready within 1 s
                            // with bit 16 clear; either failure ends the run with the current page
                            // address.
                            if(workerThread.CancellationPending)
                            {
                                throw new Exception("Cancelled by user");
                            }

                            // if the device's nsd flag is set then we have an error during flash writing
                            if(!WaitForOperationToComplete(1000, data.SerialPort, workerThread, out result) || ((result & 16) == 16))
                            {
                                throw new Exception(string.Format("Programming failed at address {0:X8}", address));
                            }

                            // When no block is returned for this address nothing is sent, but
                            // length and address still advance by one page.
                            if(theFile.GetDataBlock(address, 256, 255, out dataBlock, true))
                            {
                                txBuffer[0] = 0X41;     // program flash command
                                // Only address bits 8 to 23 are sent; bits 0 to 7 are zero because
                                // the address stays 256-aligned.
                                txBuffer[1] = (byte) ((address >> 8) & 0xFF);
                                txBuffer[2] = (byte) ((address >> 16) & 0xFF);
                                for(var i = 0; i < dataBlock.Length; i++)
                                {
                                    txBuffer[i + 3] = dataBlock[i];
                                }
                                if(data.UseVerboseMessaging)
                                {
                                    workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, string.Format("Programming block starting at address 0x{0:X8}", address)));
                                }
                                data.SerialPort.Write(txBuffer, 0, txBuffer.Length);

                            }
                            // The loop stops once length reaches size, e.g. size 0x310 takes four
                            // pages.
                            length += 256;
                            address += 256;
                            workerThread.ReportProgress((int) ((length*100)/(size)));
                        }

                        //  if we terminate the loop with data left to send and exceeded the timeout period then report error
                        if(length < size)
                        {
                            throw new Exception(string.Format("Programming failed at address {0:X8} - timeout", address));
                        }

                        // Waits for the last page to finish before termination, with the same
                        // ready and bit-16 checks as before each page.
                        if(!WaitForOperationToComplete(1000, data.SerialPort, workerThread, out result) || ((result & 16) == 16))
                        {
                            throw new Exception(string.Format("Programming failed at address {0:X8} - timeout", address));
                        }
                        // complete 
                        state = ProgrammingStates.ProgrammingComplete;
                        break;

                    case ProgrammingStates.ProgrammingComplete:
                        if(data.UseVerboseMessaging)
                        {
                            workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Completing programming"));
                        }

                        data.SerialPort.ReadTimeout = 1000;
                        // The target must reply 0x01 within the 1 s timeout.
                        data.SerialPort.Write(new byte[] { 0x01, 0xD0 }, 0, 2);     // send terminate command
                        int response;
                        try
                        {
                            response = data.SerialPort.ReadByte();
                        }
                        catch
                        {
                            throw new Exception("Timeout occurred waiting for programming termination confirmation from target");
                        }

                        if(response != 0x01)
                        {
                            throw new Exception("Programming termination failed");
                        }
                        workerThread.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Complete, string.Format("Completed successfully in {0:N3} seconds", DateTime.Now.Subtract(startTime).TotalSeconds)));

                        // In cyclic mode a status request is sent and up to two reply bytes are
                        // read with a 200 ms timeout. Any read failure is ignored, and the machine
                        // returns to Idle to start another connection cycle.
                        if(data.CyclicProgramming)
                        {
                            data.SerialPort.ReadTimeout = 200;
                            if(workerThread.CancellationPending)
                            {
                                throw new Exception("Cancelled by user");
                            }
                            data.SerialPort.Write(new byte[] { 0x70 }, 0, 1);
                            try
                            {
                                var bytesRead = 0;
                                var temp = new byte[2];
                                while(bytesRead < 2 && !workerThread.CancellationPending)
                                {
                                    temp[bytesRead++] = (byte)data.SerialPort.ReadByte();
                                }
                            }
                            catch
                            {
                            }
                            state = ProgrammingStates.Idle;
                        }
                        else
                        {
                            // Ends the loop for a single programming run.
                            state = ProgrammingStates.Done;
                        }
                        break;

                    // Not reached, because the loop condition excludes Done.
                    case ProgrammingStates.Done:
                        break;
                }
            }
        }
        #region Support Methods

        /// <summary>
        /// This method checks the FST register to see if a flash operation has completed
        /// </summary>
        /// <param name="timeOut">The maximum amount of time to wait for a response</param>
        /// <param name="port">The communication port to be used for communications</param>
        /// <param name="status">User supplied uShort variable which will contain the contents of the device's relevant special function registers after execution</param>
        /// <param name="workerThread">The background worker object for the thread that the method is being run on.  This is used for checking for cancellation</param>
        /// <returns>True if the flash controller reported ready before the timeout expired</returns>
        private static bool WaitForOperationToComplete(int timeOut, SerialPort port, BackgroundWorker workerThread, out ushort status)
        {
            var t = DateTime.Now;
            var low = 0;
            var high = 0;
            status = 0;

            // Each pass sends a read-status command and reads two bytes, low then high.
            while((DateTime.Now.Subtract(t).TotalMilliseconds < timeOut))
            {
                if(workerThread.CancellationPending)
                {
                    throw new Exception("Cancelled by user");
                }

                port.Write(new byte[] { 0x70}, 0, 1);       // send read status register command
                // The read timeout is at least 200 ms; with the usual 1000 ms, a single silent
                // read can use the whole budget.
                port.ReadTimeout = timeOut < 200 ? 200 : timeOut;
                try
                {
                    low = port.ReadByte();
                    high = port.ReadByte();
                }
                catch
                {
                    // A failed read is retried until the overall time runs out.
                    continue;
                }

                // something has been received, check the top bit of the low byte to see if the flash controller is ready
                if((low & 0x80) != 0)
                {
                    // The high byte fills bits 8 to 15, e.g. low 0x80 and high 0x0C give 0x0C80.
                    status = (ushort) (((high & 0xFF) << 8) |
                                       (low & 0xFF));
                    return true;
                }
            }

            // On timeout the last values read are still returned, or zero if no read succeeded, so
            // callers can inspect them.
            status = (ushort) (((high & 0xFF) << 8) |
                                       (low & 0xFF));
            // we got to the end without a response
            return false;
        }

        #endregion

        #endregion
    }
}
