using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Code_Tables.ECMP;
using SPFlashPlugIn;

namespace Lcd_Keypad
{
    /// <summary>
    /// AvailableBaudRates is static, so it is already set when the instance field _supportedTargets
    /// is built, even though it is declared below it.
    /// </summary>
    public class LcdKeypad : SpFlashPlugin, ISPFlashPluginHost
    {
        private const string UnidriveM600M800PowerTargetName = "Unidrive M600-M800 Power";
        private const int UnidriveM600M800PowerTargetExpectedFileLength = 14336;

        /// <summary>
        /// Class to describe the programmable targets that are supported by this plug-in
        /// </summary>
        private readonly List<ProgrammableTarget> _supportedTargets = new List<ProgrammableTarget>
        {
            new ProgrammableTarget("GT8 and Olympian LCD Keypad",
                "Keypad",
                null,
                AvailableBaudRates,
                ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,
                ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,
                true
                )
        };

        /// <summary>
        /// Gets the definition of the programmable targets supported by the plugin
        /// </summary>
        public override List<ProgrammableTarget> ProgrammableTargets
        {
            get { return _supportedTargets; }
        }

        /// <summary>
        /// Target available baud rates
        /// </summary>
        private static readonly int[] AvailableBaudRates = new[]
        {
            115200,
            57600,
            38400,
            19200,
            9600,
        };

        /// <summary>
        /// Never changed in the shown code. It is narrowed to a byte for ECmpFunctions, so values
        /// above 255 would wrap.
        /// </summary>
        int _slaveAddress = 1;

        /// <summary>
        /// Register with the host
        /// </summary>
        /// <param name="plugin">Reference to the host that is loading the plugin</param>
        /// <returns>True if registration is successful</returns>
        public bool Register(ISpFlashPlugin plugin)
        {
            // return true to indicate that registration is successful
            return true;
        }


        /// <summary>
        /// Runs on a BackgroundWorker and expects a ProgrammingData as e.Argument. Commands are
        /// taken line by line from the batch file named in FileName. The serial port is always
        /// closed on exit, even if it was already open on entry.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            if (worker == null)
            {
                throw new ArgumentNullException("sender");
            }

            ProgrammingData programmingData = e.Argument as ProgrammingData;
            if (programmingData == null)
            {
                throw new InvalidDataException("Invalid programming data provided");
            }

            ProgrammingStates pState = ProgrammingStates.Idle;

            try
            {
                // States only move forward, Idle then Processing then Done. Processing runs the
                // whole batch file in one pass.
                while (pState != ProgrammingStates.Done)
                {
                    switch (pState)
                    {
                        case ProgrammingStates.Idle:
                            {
                                // Raise a message event on the background worker that will be forwarded
                                // to the host application informing it that this plugin is going to obtain
                                // exclusive access to the serial port
                                worker.ReportProgress(-1,
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Start, ""));
                                                                
                                // force the port to the correct initial speed

                                programmingData.SerialPort.BaudRate = programmingData.ProgrammingBaudRate;

                                // Ensure that the port is open
                                if (!programmingData.SerialPort.IsOpen)
                                {
                                    programmingData.SerialPort.Open();
                                }

                                // Flush the input buffer
                                programmingData.SerialPort.DiscardInBuffer();

								// Set an appropriate read timeout period
								programmingData.SerialPort.ReadTimeout = 5000;

								// proceed to the next state
								pState = ProgrammingStates.Processing;

                                break;
                            }

                        case ProgrammingStates.Processing:
                            try
                            {
                                
                                // Allow the target 2 seconds to realise something is going on

                                Thread.Sleep(2000);


                                // Commands come in a text file - file name specified in ProgrammingData.Filename

                                // Read this text file line by line, decode the details and download the files

                                // Open the batch file
                                using (var batch = File.OpenText(programmingData.FileName))
                                {
                                    // Read all the lines in the file
                                    string line;
                                    // Lines run in file order, and the port settings each line
                                    // leaves behind apply to the next.
                                    while ((line = batch.ReadLine()) != null)
                                    {
                                        // Lines starting with "$" are skipped. Lines with fewer
                                        // than two comma fields, including empty lines, are
                                        // ignored without a message.
                                        if (!line.StartsWith("$"))
                                        {
                                            // Perform the action specified in the file

                                            string[] subInstructions = line.Split(',');

                                            // The first item is the action
                                            if (subInstructions.Length >= 2)
                                            {

												// Process the specified operation
                                                // Remove white-space from instructions

                                                for (int i = 0; i < subInstructions.Length; i++)
                                                {
                                                    // Trimming lets " /fw/app , file " match and gives
                                                    // clean file names.
                                                    subInstructions[i] = subInstructions[i].Trim();
                                                }

                                                // Firmware line fields are: 1 file name, 2 baud
                                                // rate, 3 programmer identifier, 4 target name, and
                                                // optionally 5 security code. The keyword match is
                                                // case-insensitive.
                                                if (subInstructions[0].ToUpperInvariant() == "/FW/APP")
                                                {
                                                    // programming a memory mapped device

                                                    // Check the number of arguments
                                                    if (subInstructions.Length < 5)
                                                    {
                                                        // This exception is not a TimeoutException, so it
                                                        // leaves Program unchanged. A non-numeric baud in
                                                        // field 2 also throws from int.Parse.
                                                        throw new Exception("Incorrect number of input arguments for firmware programming instruction");
                                                    }

                                                    // Define the programming data that will be used
                                                    ProgrammingData devProgrammingData = new ProgrammingData
                                                    {
                                                        PerformFullErase = true,
                                                        ProgramStartAddress = -1,
                                                        ProgramEndAddress = -1,
                                                        ProgramRangeDefined = false,
                                                        ProgrammingBaudRate = int.Parse(subInstructions[2]),
                                                        CyclicProgramming = false,
                                                        UseVerboseMessaging = programmingData.UseVerboseMessaging,
                                                        SerialPort = programmingData.SerialPort,
                                                        FileName = subInstructions[1],
                                                        ConnectionTimeOut = programmingData.ConnectionTimeOut,
                                                        TargetName = subInstructions[4],
                                                    };

                                                    // Select boot mode
                                                    if (!programmingData.SerialPort.RtsEnable || !programmingData.SerialPort.DtrEnable)
                                                    {
                                                        // Boot mode is entered with RTS low and DTR high, a
                                                        // 100 ms pause, then RTS high and a 2000 ms settle.
                                                        // It is skipped only when RTS and DTR are both
                                                        // already high. RTS is dropped after each firmware
                                                        // line, so every /FW/APP line repeats this sequence.
                                                        programmingData.SerialPort.RtsEnable = false;
                                                        programmingData.SerialPort.DtrEnable = true;

                                                        Thread.Sleep(100);

                                                        programmingData.SerialPort.RtsEnable = true;
                                                        Thread.Sleep(2000);
                                                    }

                                                    // Create reference to the programmer for the memory mapped device
                                                    var memMappedProgrammer = GetProgrammerInstance(this, subInstructions[3], subInstructions[4]);

                                                    // Check for embedded security code
                                                    if (subInstructions.Length > 5)
                                                    {
                                                        // The handler runs only if the programmer raises
                                                        // SecurityCodeRequired. Field 5 is read as hex
                                                        // character pairs, so "0A1B" becomes {0x0A, 0x1B},
                                                        // and an odd character count throws.
                                                        memMappedProgrammer.SecurityCodeRequired +=
                                                            (o, args) =>
                                                            {
                                                                // convert from ascii hex to binary
                                                                if ((subInstructions[5].Length % 2) != 0)
                                                                {
                                                                    throw new InvalidOperationException(
                                                                        "Security code must be an integer multiple of 2 bytes in length");
                                                                }

                                                                var newSecurityCode = new List<byte>(subInstructions[5].Length/2);
                                                                for (var p = 0; p < subInstructions[5].Length; p += 2)
                                                                {
                                                                    newSecurityCode.Add(
                                                                        byte.Parse(subInstructions[5].Substring(p, 2),
                                                                            NumberStyles.HexNumber,
                                                                            CultureInfo.InvariantCulture));
                                                                }

                                                                args.SecurityCode = newSecurityCode.ToArray();
                                                            };
                                                    }


                                                    // The sub-programmer shares this SerialPort, so any
                                                    // baud rate or line state it changes carries over to
                                                    // the following batch lines.
                                                    var @event = new DoWorkEventArgs(devProgrammingData);

                                                    memMappedProgrammer.Program(worker, @event);

                                                    // Deselect boot mode
                                                    programmingData.SerialPort.RtsEnable = false;

                                                }
                                                else
                                                {
                                                    // Perform other communication based actions
                                                    // Deselect boot mode
                                                    if (!programmingData.SerialPort.RtsEnable || programmingData.SerialPort.DtrEnable)
                                                    {
                                                        // The comms sequence leaves DTR low and RTS high. It
                                                        // runs unless the port is already in exactly that
                                                        // state.
                                                        programmingData.SerialPort.RtsEnable = false;
                                                        programmingData.SerialPort.DtrEnable = false;

                                                        Thread.Sleep(100);

                                                        programmingData.SerialPort.RtsEnable = true;
                                                        Thread.Sleep(2000);
                                                    }

                                                    // Configure communcation for COMMS based actions

                                                    // Use the specified comms rate
                                                    if (subInstructions.Length > 2)
                                                    {
                                                        // Without a third field, the port keeps whatever
                                                        // rate the previous line or the sub-programmer left
                                                        // set.
                                                        programmingData.SerialPort.BaudRate = int.Parse(subInstructions[2]);
                                                    }

                                                    // Set an appropriate read timeout period
                                                    programmingData.SerialPort.ReadTimeout = 20000;

                                                    // Create COMMS programming delegates
                                                    var cmpFunctions =
                                                        new ECmpFunctions(programmingData.SerialPort)
                                                        {
                                                            SlaveAddress = (byte)_slaveAddress
                                                        };

                                                    // Program the device

                                                    worker.ReportProgress(-1,
                                                        new PluginEventMessage(PluginEventMessage.EventTypes.Note, string.Format("Downloading file {0} to keypad", subInstructions[1])));

                                                   
                                                    // A failed download only reports an Error event.
                                                    // Processing continues with the next batch line, and
                                                    // Program does not throw.
                                                    if (!cmpFunctions.DownloadFileToTarget(
                                                                worker,
                                                                subInstructions[1],
                                                                subInstructions[0],
                                                                false))
                                                    {
                                                        worker.ReportProgress(-1,
                                                            new PluginEventMessage(PluginEventMessage.EventTypes.Error, string.Format("Downloading file {0} to keypad failed", subInstructions[1])));
                                                    }
                                                    else
                                                    {
                                                        worker.ReportProgress(100,
                                                                new PluginEventMessage(PluginEventMessage.EventTypes.Complete,
                                                                    string.Format("Downloading file {0} to keypad complete", subInstructions[1])));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

								// If we fall out of the loop we are done
								pState = ProgrammingStates.Done;
							}
                            catch (TimeoutException)
                            {
                                // Only a port read timeout is rewrapped here. Other exceptions
                                // propagate as they are, and in both cases the finally block
                                // closes the port.
                                throw new Exception("Failed to complete successfully");
                            }
                            break;

                        case ProgrammingStates.Done:
                            break;
                    }
                }

            }
            finally
            {
                // release the serial port
                programmingData.SerialPort.Close();
            }
        }


        /// <summary>
        /// Reads two registers for menu.parameter and returns them as one 32-bit value. Throws if
        /// the reply has the wrong length or function code.
        /// </summary>
        private static int ReadParameter(System.IO.Ports.SerialPort port, int slaveAddress, int menu, int parameter)
        {
            const byte readRegistersFunctionCode = 0x03;

            byte[] buffer = new byte[32];

            buffer[0] = (byte)slaveAddress;             // drive address
            buffer[1] = readRegistersFunctionCode;      // function code

            /****
             * The NV Media Card: OS Function Module is an extension to the Modbus language.
             * It allows with the help of the ex (external) coil to position external modules
             * on the internal bus IBS of the OS. This makes it possible to address the
             * Unidrive SP independently of the external routing of the Modbus address.
             * For this, Bit E of the Coil address must be set !!!
             * **/

            int bitAddress = (menu * 100) + parameter - 1;   // Remap Parameter No for Coil addressing
            // Parameter numbers are remapped to a register address and bit 14 (0x4000) is set for
            // the EX addressing described above. Example: menu 11, parameter 2 gives 1101 =
            // 0x044D, then 0x444D, so bytes 2 and 3 are 0x44 and 0x4D.
            bitAddress |= 0x4000;                           // EX Addressing Bit
            buffer[2] = (byte)(bitAddress >> 8);            // address of first register to read (high 8 bits)
            buffer[3] = (byte)(bitAddress);                 // address of first register to read (low 8 bits)

            buffer[4] = 0;                                  // Number of registers to read (high 8 bits)
            buffer[5] = 2;                                  // Number of registers to read (low 8 bits)

            int crc = Code_Tables.ECMP.CrcGenerator.ModbusRtuCRC(buffer, 6);
            // The CRC is stored high byte first, and SendData checks replies in the same byte
            // order, so both sides must change together.
            buffer[6] = (byte)(crc >> 8);
            buffer[7] = (byte)(crc);


            int bytesReceived = SendData(port, buffer, 8);


            // Only a 9-byte reply is accepted, which is the size of a two-register read response.
            // A reply with any other function code, including one with the high bit set, is also
            // rejected.
            if ((bytesReceived != 9) || (buffer[1] != readRegistersFunctionCode))
            {
                throw new Exception("Invalid response from drive");
            }

            // A valid reply is address, function code, byte count, four data bytes and two CRC
            // bytes. The two 16-bit registers are joined high register first, so data bytes 0x00
            // 0x01 0x86 0xA0 give 100000.
            return (buffer[3] << 24) + (buffer[4] << 16) + (buffer[5] << 8) + (buffer[6]);
        }

        /// <summary>
        /// Sends the first bytesToSend bytes, then reads the reply back into data. Returns the
        /// number of reply bytes, or 0 if there was no reply or the CRC failed.
        /// </summary>
        private static int SendData(System.IO.Ports.SerialPort port, byte[] data, int bytesToSend)
        {
            /****
                * A delay of at least 3.5 character times is required between byte stream transmissions.
                * 
                * **/

            DateTime start = DateTime.Now;
            TimeSpan delay;

            // Busy-waits 10 ms before sending. At 9600 baud, 3.5 characters of 10 bits take about
            // 3.6 ms, so this covers the slowest rate in AvailableBaudRates.
            do
            {
                delay = DateTime.Now - start;
            }
            while (delay.TotalMilliseconds < 10);


            // Stale bytes are discarded so that only the answer to this request is counted and
            // read.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            // RTS is forced high here, which also drives the line that Program uses for boot mode
            // selection.
            port.Handshake = System.IO.Ports.Handshake.None;
            port.RtsEnable = true;


            port.Write(data, 0, bytesToSend);

            // Wait for start of messages or timeout
            start = DateTime.Now;
            // Polls up to 2000 ms for the first reply byte. If nothing arrives, zero is returned.
            do
            {
                if (port.BytesToRead != 0)
                {
                    break;  // start of message received
                }
                delay = DateTime.Now - start;
            } while (delay.TotalMilliseconds < (2000));     // 2000 ms Modbus timeout


            if (port.BytesToRead != 0)      // start of message received
            {
                int previousBytesReceived = 0;
                // Starting at 1 makes the loop run at least once. It ends when a 140 ms window
                // brings no new bytes or when 32 bytes are waiting.
                int bytesReceived = 1;
                while ((previousBytesReceived != bytesReceived) && (bytesReceived < 32))      // while new data being received & not exceeded expected size
                {

                    // Delay to allow more data to arrive - 140 ms max
                    previousBytesReceived = port.BytesToRead;
                    start = DateTime.Now;
                    do
                    {
                        delay = DateTime.Now - start;
                    }
                    while ( delay.TotalMilliseconds < (140));   // 140ms max - page 24

                    bytesReceived = port.BytesToRead;
                }

                // The reply overwrites the request in the same buffer, so callers must pass a
                // buffer of at least 32 bytes.
                port.Read(data, 0, 32);

                // Replies of one or two bytes are returned without a CRC check. Longer replies are
                // checked over all bytes except the last two.
                if (bytesReceived > 2)
                {
                    int calculatedCRC = Code_Tables.ECMP.CrcGenerator.ModbusRtuCRC(data, bytesReceived - 2);
                    int receivedCRC = (data[bytesReceived - 2] << 8) + data[bytesReceived - 1];

                    if (calculatedCRC != receivedCRC)
                    {
                        // A CRC mismatch is reported as zero bytes, which callers cannot tell
                        // apart from no reply.
                        bytesReceived = 0;
                    }
                }

                return bytesReceived;
            }
            else
            {
                return 0;
            }

        }

        public enum ProgrammingStates
        {
            Idle,
            Processing,
            Done
        }
    }
}
