/*
 * Writes rating tables to a drive over a serial link as a flashing plug-in. Program runs on a
 * BackgroundWorker as a small state machine. It reopens the port at the requested baud rate,
 * settles the drive address and checks product type and power-module count through ECmpFunctions.
 * It then extracts the matching control and power tables from a rating archive into temporary
 * files and downloads both to fixed paths on the drive. The slave address and adapter choice
 * persist between runs, and once the argument checks pass the port is closed however Program ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using Code_Tables.ECMP;
namespace RatingTableUpdater
{
    public class RatingTableUpdater : SPFlashPlugIn.SpFlashPlugin
    {
        #region Constant member declarations

        /// <summary>
        /// Shared by the second target's name and the check in Program that chooses the
        /// model-selection dialog over automatic matching, so both places stay in step.
        /// </summary>
        private const string SelectableRatingTargetName = "Unidrive M600-M800 Rating Data (Selectable)";

        #endregion

        #region Private class constants

        /// <summary>
        /// Values compared against the number read from parameter 11.63; any other value rejects
        /// the drive.
        /// </summary>
        private enum ProductType
        {
            GT8 = 0,
            Exxx = 2,
        }

        /// <summary>
        /// Used as indexes into _eCmpFilePaths, so the numbering must match that array's order.
        /// </summary>
        private enum RatingTablePath
        {
            Control = 0,
            Power = 1
        }

        /// <summary>
        /// Drives the loop in Program: Idle opens the port, Processing does all drive work, Done
        /// ends the loop.
        /// </summary>
        public enum ProgrammingStates
        {
            Idle = 0,
            Processing = 1,
            Done = 2,
        }

        #endregion

        #region Private class data

        /// <summary>
        /// The two targets share everything except the name and the final flag; only the second
        /// name sends Program down the dialog-based selection path.
        /// </summary>
        private readonly List<SPFlashPlugIn.ProgrammableTarget> _supportedTargets =
            new List<SPFlashPlugIn.ProgrammableTarget>
            {
                new SPFlashPlugIn.ProgrammableTarget("Unidrive M600-M800 Rating Data",
                    "Rating Table",
                    Resources.RatingTable,
                    AvailableBaudRates,
                    SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,
                    SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,
                    false),
                new SPFlashPlugIn.ProgrammableTarget(SelectableRatingTargetName,
                    "Rating Table",
                    Resources.RatingTable,
                    AvailableBaudRates,
                    SPFlashPlugIn.ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,
                    SPFlashPlugIn.ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,
                    true),
            };

        /// <summary>
        /// Offered to the host as the baud rates each target supports; the chosen one arrives as
        /// ProgrammingBaudRate.
        /// </summary>
        private static readonly int[] AvailableBaudRates =
        {
            115200,
            57600,
            38400,
            19200,
            9600
        };

        /// <summary>
        /// Kept across Program calls so the address dialog opens with the last value; a nonzero
        /// ProgramStartAddress overwrites it.
        /// </summary>
        private int _slaveAddress = 1;
        /// <summary>
        /// Set only from the address dialog; when ProgramStartAddress is nonzero the value from an
        /// earlier run stays in force.
        /// </summary>
        private bool _usingKi485Adapter;

        /// <summary>
        /// Each entry is a format string completed with a suffix; with "01" they become
        /// "/power/101" and "/power/001".
        /// </summary>
        private readonly string[] _eCmpFilePaths =
        {
            "/power/1{0}", // Primary rating data download path
            "/power/0{0}", // Secondary rating data download path
        };

        #endregion

        #region Public RatingTableUpdater class implementation

        public override List<SPFlashPlugIn.ProgrammableTarget> ProgrammableTargets
        {
            get { return _supportedTargets; }
        }

        /// <summary>
        /// Expects a BackgroundWorker as sender and ProgrammingData as the argument; any failure
        /// surfaces as an exception carrying a user-readable message.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            if (!(sender is BackgroundWorker worker))
            {
                throw new ArgumentNullException(nameof(sender));
            }

            if (!(e.Argument is SPFlashPlugIn.ProgrammingData data))
            {
                throw new InvalidDataException("Invalid programming data provided");
            }

            // Program must pass through Idle first, because Processing assumes the port is already
            // open at the programming baud rate.
            var nextState = ProgrammingStates.Idle;
            try
            {
                while (nextState != ProgrammingStates.Done)
                {
                    switch (nextState)
                    {
                        case ProgrammingStates.Idle:
                            worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                SPFlashPlugIn.PluginEventMessage.EventTypes.Start, ""));

                            // Closing first lets BaudRate be changed and gives a fresh open even
                            // if the host left the port open.
                            if (data.SerialPort.IsOpen)
                            {
                                data.SerialPort.Close();
                            }

                            data.SerialPort.BaudRate = data.ProgrammingBaudRate;
                            data.SerialPort.Open();
                            // Clears stale bytes so the first reply is not mixed with earlier
                            // traffic.
                            data.SerialPort.DiscardInBuffer();
                            nextState = ProgrammingStates.Processing;
                            break;

                        case ProgrammingStates.Processing:
                            worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                SPFlashPlugIn.PluginEventMessage.EventTypes.Note, "Connecting to drive"));

                            // Ten seconds gives a slow drive time to answer; a TimeoutException
                            // from the reads is turned into the connection error below.
                            data.SerialPort.ReadTimeout = 10000;
                            // Both temp files are created up front so the finally block can delete
                            // them whichever step fails.
                            var controlTableFile = Path.GetTempFileName();
                            var powerTableFile = Path.GetTempFileName();

                            try
                            {
                                // Zero means the host supplied no address, so the user is asked;
                                // cancelling aborts the whole run.
                                if (data.ProgramStartAddress == 0)
                                {
                                    var form = new DriveAddressForm
                                    {
                                        Address = _slaveAddress,
                                        StartPosition = FormStartPosition.CenterScreen,
                                        UsingKi485Adapter = _usingKi485Adapter
                                    };

                                    if (form.ShowDialog() == DialogResult.Cancel)
                                    {
                                        throw new Exception("Rating data download cancelled by user");
                                    }

                                    _slaveAddress = form.Address;
                                    _usingKi485Adapter = form.UsingKi485Adapter;
                                }
                                else
                                {
                                    _slaveAddress = data.ProgramStartAddress;
                                }

                                // With the adapter, the port is reopened at 115200, one stop bit,
                                // no parity, overriding the baud rate chosen by the host.
                                if (_usingKi485Adapter)
                                {
                                    data.SerialPort.Close();
                                    data.SerialPort.BaudRate = 115200;
                                    data.SerialPort.StopBits = StopBits.One;
                                    data.SerialPort.Parity = Parity.None;
                                    data.SerialPort.Open();
                                }

                                ECmpFunctions eCmp = new ECmpFunctions(data.SerialPort) {SlaveAddress = (byte) _slaveAddress};
                                eCmp.ReadParameter(11, 63, out var value);
                                // Checks the product type before any rating data is touched, so an
                                // unsupported drive is rejected early.
                                if ((int) value != (int) ProductType.GT8 && (int) value != (int) ProductType.Exxx)
                                {
                                    throw new Exception("The drive found is not a supported by this target type");
                                }

                                worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                    SPFlashPlugIn.PluginEventMessage.EventTypes.Note,
                                    "Determining number of power modules on drive"));

                                // The value read here is taken as the module count; zero stops the
                                // run before the archive is opened.
                                eCmp.ReadParameter(11, 71, out value);
                                var noOfModules = (int) value;
                                if (noOfModules == 0)
                                {
                                    throw new Exception("The drive appears to have no power modules fitted");
                                }

                                worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                    SPFlashPlugIn.PluginEventMessage.EventTypes.Information,
                                    $"{noOfModules} power modules were found on the drive"));

                                // Inside this block every exception except
                                // OperationCanceledException is rewrapped as an archive error, so
                                // a timeout raised here is reported that way rather than as a
                                // connection failure; a user cancel passes through unchanged.
                                try
                                {
                                    var archive = new RatingTableArchive(data.FileName, "CTRatingData");
                                    archive.Open();
                                    DriveModelEntry driveModel = new DriveModelEntry();
                                    decimal parameterValue;
                                    // The selectable target lets the user choose the model from
                                    // the archive index, seeded with the value of parameter 98.61.
                                    if (data.TargetName == SelectableRatingTargetName)
                                    {
                                        eCmp.ReadParameter(98, 61, out parameterValue);
                                        var form =
                                            new DriveModelSelectionForm(archive.Index, (int) parameterValue);
                                        if (form.ShowDialog() == DialogResult.Cancel)
                                        {
                                            throw new OperationCanceledException("Update process terminated by user");
                                        }

                                        driveModel = form.SelectedEntry;
                                    }
                                    else
                                    {
                                        // Otherwise the model is built from the drive's own values
                                        // for every parameter listed in the archive's map.
                                        foreach (var parameter in archive.Index.ParameterMap)
                                        {
                                            if (eCmp.ReadParameter((ushort) parameter.Menu,
                                                    (ushort) parameter.Parameter, out parameterValue) ==
                                                ECmpRequest.ParameterAccessStatuses.DoesNotExist)
                                            {
                                                // A parameter the drive lacks is recorded as 0 so
                                                // the model still has an entry for every mapped
                                                // name.
                                                parameterValue = 0;
                                            }

                                            driveModel.SetParameterValue(parameter.Name, (int) parameterValue, true);
                                        }

                                        eCmp.ReadParameter((ushort) archive.Index.VersionNumberParameter.Menu,
                                            (ushort) archive.Index.VersionNumberParameter.Parameter,
                                            out parameterValue);
                                        // The packed version read from the drive is turned into a
                                        // Version so it can be matched against archive entries.
                                        driveModel.VersionNumber = ConvertDriveVersionNumber((uint) parameterValue);
                                    }

                                    // Writes the chosen control and power tables into the two temp
                                    // files used for the downloads below.
                                    archive.GetRatingTableFiles(driveModel, controlTableFile, powerTableFile);
                                }
                                catch (Exception ex) when (!(ex is OperationCanceledException))
                                {
                                    throw new Exception(
                                        "An error occurred locating the new rating data in the archive provided", ex);
                                }

                                // Cancelling here aborts before anything is written, so the drive
                                // is left untouched.
                                if (MessageBox.Show(null,
                                        "Please connect a user 24V supply to the drive before clicking OK.\n\nContinuing without 24V present will result in the drive restarting\nwithout updating the rating information.",
                                        "Action Required", MessageBoxButtons.OKCancel,
                                        MessageBoxIcon.Asterisk) == DialogResult.Cancel)
                                {
                                    throw new Exception("Rating table download aborted");
                                }

                                // Control table goes to "/power/101" first; the power table
                                // follows only if that download succeeds.
                                var downloadPath = string.Format(_eCmpFilePaths[(int) RatingTablePath.Control],
                                    "01");

                                worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                    SPFlashPlugIn.PluginEventMessage.EventTypes.Note,
                                    "Downloading rating data"));

                                if (!eCmp.DownloadFileToTarget(worker, controlTableFile, downloadPath, false))
                                {
                                    throw new Exception("Rating data update failed");
                                }

                                worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                    SPFlashPlugIn.PluginEventMessage.EventTypes.Note,
                                    "Downloading secondary rating data"));

                                // Pauses one second between the two downloads.
                                Thread.Sleep(1000);
                                downloadPath = string.Format(_eCmpFilePaths[(int) RatingTablePath.Power],
                                    "01");

                                if (!eCmp.DownloadFileToTarget(worker, powerTableFile, downloadPath, false))
                                {
                                    throw new Exception("Secondary rating data update failed");
                                }

                                worker.ReportProgress(-1, new SPFlashPlugIn.PluginEventMessage(
                                    SPFlashPlugIn.PluginEventMessage.EventTypes.Note,
                                    "Rating data update completed successfully"));

                                nextState = ProgrammingStates.Done;
                            }
                            catch (TimeoutException)
                            {
                                // Only a timeout is translated here; other exceptions propagate
                                // with their own messages.
                                throw new Exception("Unable to connect to drive");
                            }
                            finally
                            {
                                // Runs on success and failure alike, so temp files never outlive
                                // the run.
                                if (File.Exists(controlTableFile)) File.Delete(controlTableFile);
                                if (File.Exists(powerTableFile)) File.Delete(powerTableFile);
                            }

                            break;

                        case ProgrammingStates.Done:
                            break;
                    }
                }
            }
            finally
            {
                // Closes the port whether Program finishes, is cancelled or throws.
                data.SerialPort.Close();
            }
        }

        /// <summary>
        /// Splits a decimal-packed number into four two-digit groups, most significant first.
        /// Example: 1020304 gives oem 4, minor 3, major 2 and product 1, so the result is 1.2.3.4.
        /// </summary>
        public static Version ConvertDriveVersionNumber(uint version)
        {
            var oemVersion = version % 100; // oem part of the version
            // Each group is subtracted after extraction so the next modulo sees only the remaining
            // higher digits.
            version -= oemVersion;
            var minorVersion = version % 10000 / 100; // minor part of the version
            version -= minorVersion * 100;
            var majorVersion = version % 1000000 / 10000; // major part of the version
            version -= majorVersion * 10000;
            // Unlike the other groups, the product part keeps every digit above the sixth, so it
            // is not limited to two digits.
            var firmwareProduct = version / 1000000; // identifier for the variant of firmware

            return new Version((int) firmwareProduct, (int) majorVersion, (int) minorVersion, (int) oemVersion);
        }
        #endregion

        #region Private class member functions

        /// <summary>
        /// Reads one parameter as a 32-bit Modbus holding-register pair and returns it as a signed
        /// int, throwing when the reply has the wrong length or function code.
        /// </summary>
        private static int ReadParameter(SerialPort port, int slaveAddress, int menu, int parameter,
            bool useModifiedAddressing)
        {
            var buffer = new byte[32]; // arbitrarily large enough to accommodate any response
            buffer[0] = (byte) slaveAddress;
            buffer[1] = 3; // Function Code 03 - read parameter
            // Standard mapping: menu 11, parameter 63 gives register 1162.
            var parameterAddress = menu * 100 + parameter - 1;
            if (useModifiedAddressing && menu < 64)
            {
                // The modified scheme puts the menu in the high byte: menu 11, parameter 63 gives
                // 2816 + 62 = 2878; menus 64 and above keep the standard mapping.
                parameterAddress = (menu << 8) + parameter - 1;
            }

            // Bit 14 asks the drive for a 32-bit value, so two registers are read.
            parameterAddress |= 0x4000; // force 32-bit
            buffer[2] = (byte) (parameterAddress >> 8);
            buffer[3] = (byte) parameterAddress;
            buffer[4] = 0;
            // Register count of 2, big-endian, matching the 32-bit value requested.
            buffer[5] = 2;
            // The CRC covers the first six bytes and is appended high byte first, the same order
            // SendData uses to check replies.
            var crc = CrcGenerator.ModbusRtuCRC(buffer, 6);
            buffer[6] = (byte) (crc >> 8);
            buffer[7] = (byte) crc;

            // SendData reuses the request buffer for the reply, which is why it is 32 bytes long.
            var count = SendData(port, buffer, 8);
            // A valid reply is 9 bytes: address, function, byte count, four data bytes and two CRC
            // bytes; a function code other than 3 rejects the reply.
            if (count != 9 || buffer[1] != 3)
            {
                throw new Exception("Invalid response from drive");
            }

            // Data bytes 3 to 6 are assembled big-endian into the returned value.
            return (buffer[3] << 24) + (buffer[4] << 16) + (buffer[5] << 8) + buffer[6];
        }

        /// <summary>
        /// Sends a request and waits for the reply, returning the number of bytes received, or 0
        /// when nothing arrives or the CRC check fails.
        /// </summary>
        private static int SendData(SerialPort port, byte[] data, int bytesToSend)
        {
            // The pause is a busy wait on the wall clock, so the calling thread stays occupied for
            // its whole length.
            var timeoutStart = DateTime.Now;

            // A wait of at least 3 character times should always be included here
            // as described in the Modbus specification
            while ((DateTime.Now - timeoutStart).TotalMilliseconds < 10)
            {
            }

            // Emptying both buffers ensures the bytes counted afterwards belong only to this
            // reply.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            port.Handshake = Handshake.None;
            port.RtsEnable = true;
            port.Write(data, 0, bytesToSend);

            // Starting at 1 with lastReceived at 0 forces the settling loop to run at least once.
            var bytesRead = 1;
            timeoutStart = DateTime.Now;
            // Waits up to two seconds for the first reply byte before treating the drive as
            // silent.
            while ((DateTime.Now - timeoutStart).TotalMilliseconds < 2000)
            {
                if (port.BytesToRead != 0)
                {
                    break;
                }
            }

            if (port.BytesToRead != 0)
            {
                // Wait for the whole message to be received
                // This requires a second character timeout
                var lastReceived = 0;
                // Samples the byte count every 140 ms and stops once two samples match or 32 bytes
                // are buffered.
                while (lastReceived != bytesRead && bytesRead < 32)
                {
                    // Record what was received so far
                    lastReceived = port.BytesToRead;

                    // Wait a bit more and then check how many characters were received
                    timeoutStart = DateTime.Now;
                    while ((DateTime.Now - timeoutStart).TotalMilliseconds < 140)
                    {
                    }

                    // Old slaves need 3, normal is 1.5
                    bytesRead = port.BytesToRead;
                }

                // Reads into the caller's buffer, so it must hold at least 32 bytes; it overwrites
                // the request.
                port.Read(data, 0, 32);

                // Replies of two bytes or fewer skip the CRC check and their length is returned as
                // is.
                if (bytesRead > 2)
                {
                    var crcCalculated = CrcGenerator.ModbusRtuCRC(data, bytesRead - 2);
                    // The last two received bytes hold the CRC, high byte first.
                    var crcReceived = (data[bytesRead - 2] << 8) + data[bytesRead - 1];
                    if (crcCalculated != crcReceived)
                    {
                        // A CRC mismatch reports zero bytes, so callers treat a corrupt reply like
                        // no reply.
                        bytesRead = 0;
                    }
                }

                return bytesRead;
            }

            // Reached when no byte arrived within the two-second wait.
            return 0;
        }

        #endregion
    }
}
