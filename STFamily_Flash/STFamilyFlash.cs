/*
 * Drives one flash-programming run over a serial bootloader for the drive, microcontroller and
 * option-module targets it lists, running on a BackgroundWorker and reporting each step through
 * ReportProgress. Each target display name keys both the public target list and a private table of
 * map data and verify flag. Program connects twice: the first pass removes readout protection and
 * closes the port so the device can reset, and the second pass erases flash and hands the target's
 * map data to the programmer through a temporary file. It then downloads the user's file,
 * optionally verifies it, and reapplies protection. Cleanup always deletes the temp file and
 * closes the port if the native library reports it open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using STM32Programmer;
using SPFlashPlugIn;
using STFamily_Flash.Properties;
using PluginEventMessage = SPFlashPlugIn.PluginEventMessage;
using MessageEventType = SPFlashPlugIn.PluginEventMessage.EventTypes;

namespace STFamily_Flash
{
    /// <summary>
    /// This SPFlashPlugin uses STMicroelectronics internal binaries to interface with the drive control board and program it
    /// </summary>
    public class STFamilyFlash : SpFlashPlugin
    {
        #region Target types

        /// <summary>
        /// Display names that are also the keys shared by _programmableTargets and _stMapDict, so a
        /// name must stay identical in both places.
        /// </summary>
        private const string UnidriveM100M400 = "Unidrive M100 - M400 User";
        private const string UnidriveMStm32F101xC = "STM32F1 (256Kb High Density)";
        private const string UnidriveMStm32F103xC = "STM32F1 (128Kb Med Density)";
        private const string UnidriveMStm32F101xCVerified =
            "STM32F1 (256Kb High Density) - Verified";
        private const string UnidriveM100M400LargeFrame = "Unidrive M100 - M400 Large Frame Power";
        private const string UnidriveM100M400FrameAtoD = "Unidrive M100 - M400 Frame A - D Power";
        private const string SiIO = "SI I/O";
        #endregion

        #region Available Baud Rates

        /// <summary>
        /// Only one rate is offered, and every target below shares this array.
        /// </summary>
        private static readonly int[] AvailableBaudRates = { 115200 };
        #endregion

        #region Target settings

        /// <summary>
        /// Pairs the memory-map resource for a target with whether Program runs a verify pass after
        /// downloading; both fields are readonly once built.
        /// </summary>
        private struct TargetSettings
        {
            public TargetSettings(byte[] mapData, bool verifyAfterDownload)
            {
                MapData = mapData;
                VerifyAfterDownload = verifyAfterDownload;
            }

            public readonly byte[] MapData;
            public readonly bool VerifyAfterDownload;
        }
        #endregion

        #region Programmable Targets

        /// <summary>
        /// Seven targets, each single-cycle and fully erased on programming. The microcontroller
        /// entries carry the Micro image resource and a true final flag, and the drive and
        /// option-module entries carry null and false.
        /// </summary>
        private readonly List<ProgrammableTarget> _programmableTargets = new List<ProgrammableTarget> {
            new ProgrammableTarget(UnidriveM100M400,"Drive",null,AvailableBaudRates,ProgrammableTarget.ProgrammingMethods.SingleCycleOnly, ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,false),
            new ProgrammableTarget(UnidriveM100M400LargeFrame,"Drive",null,AvailableBaudRates,ProgrammableTarget.ProgrammingMethods.SingleCycleOnly, ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,false),
            new ProgrammableTarget(UnidriveM100M400FrameAtoD, "Drive", null, AvailableBaudRates,ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,false),
            new ProgrammableTarget(UnidriveMStm32F103xC,"Microcontroller",Resources.Micro,AvailableBaudRates,ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,true),
            new ProgrammableTarget(UnidriveMStm32F101xC,"Microcontroller",Resources.Micro,AvailableBaudRates,ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,true),
            new ProgrammableTarget(UnidriveMStm32F101xCVerified,"Microcontroller",Resources.Micro,AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,true),
            new ProgrammableTarget(SiIO,"Option Module",null,AvailableBaudRates,ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,ProgrammableTarget.EraseMethods.FullyErasedOnProgramming,false)
        };

        /// <summary>
        /// Holds one entry for each of the seven names in _programmableTargets. Program indexes it
        /// by TargetName, so a name missing here raises KeyNotFoundException, which the catch
        /// wraps. Only the Verified entry enables verification.
        /// </summary>
        private readonly Dictionary<string, TargetSettings> _stMapDict = new Dictionary<string, TargetSettings>
                                                   {
                                                       {
                                                           UnidriveM100M400,
                                                           new TargetSettings(Resources.STM32_High_density_value_256K, false)
                                                       },
                                                       {
                                                           UnidriveMStm32F101xC,
                                                           new TargetSettings(Resources.STM32_High_density_value_256K, false)
                                                       },
                                                       {
                                                           UnidriveMStm32F101xCVerified,
                                                           new TargetSettings(Resources.STM32_High_density_value_256K, true)
                                                       },
                                                       {
                                                           UnidriveM100M400LargeFrame,
                                                           new TargetSettings(Resources.STM32_Med_density_128K, false)
                                                       },
                                                       {
                                                           UnidriveM100M400FrameAtoD,
                                                           new TargetSettings(Resources.STM32_Med_density_128K, false)
                                                       },
                                                       {
                                                           UnidriveMStm32F103xC,
                                                           new TargetSettings(Resources.STM32_Med_density_128K, false)
                                                       },
                                                       {
                                                           SiIO,
                                                           new TargetSettings(Resources.STM32_High_density_384K, false)
                                                       }
                                                   };
        #endregion

        #region ProgrammabalTargetList

        /// <summary>
        /// Returns the same list instance each time, so a caller that changes it changes the
        /// plugin's targets.
        /// </summary>
        public override List<ProgrammableTarget> ProgrammableTargets
        {
            get { return _programmableTargets; }
        }
        #endregion

        /// <summary>
        /// Expects sender to be a BackgroundWorker with progress reporting enabled and e.Argument
        /// to be ProgrammingData. The two casts sit outside the try, so a wrong type throws without
        /// being wrapped. Failures inside the try surface as an Exception wrapping the cause, and
        /// the Complete message is sent only when no exception escapes.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bwAsync = (BackgroundWorker)sender;
            ProgrammingData progData = (ProgrammingData)e.Argument;

            bwAsync.ReportProgress(-1, new PluginEventMessage(MessageEventType.Start, "Starting"));

            // Stays null until the second pass creates the file, so the finally block skips
            // deletion when an earlier step fails.
            string tempFile = null;
            DateTime startTime = DateTime.Now;
            try
            {
                // The method expects a file path, being a temp name we're actually unable to use this
                // so we allocate the file path, returning a file name and then deleting the allocated
                // file afterwards. 
                var stProg = new ProgWrapper();

                // Set on the port object before StartComm reads these properties back, so the
                // bootloader link opens with even parity and RTS on whatever the caller
                // configured.
                progData.SerialPort.Parity = Parity.Even;
                progData.SerialPort.RtsEnable = true;

                // Keeps only the trailing digits of the port name: for "COM12", TrimEnd leaves
                // "COM" (length 3) and Substring(3) gives "12". A name with no trailing digits
                // yields an empty string, and short.Parse then throws a FormatException that the
                // catch wraps.
                string cleanedComPortStr = progData.SerialPort.PortName.Substring(progData.SerialPort.PortName.TrimEnd("0123456789".ToCharArray()).Length);
                byte binSuccess = STMWrapper.ERRORS.SUCCESS;
                int progPct = 0;
                int stepResult = 0;

                int success = 0;

                // Pass 0 connects and removes readout protection; pass 1 reconnects after the
                // reset and erases. Both passes open the link again through StartComm.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    success = stProg.StartComm(short.Parse(cleanedComPortStr),
                        progData.ProgrammingBaudRate, (short)progData.SerialPort.DataBits,
                        (short)progData.SerialPort.Parity,
                        (int)progData.SerialPort.StopBits,
                        progData.SerialPort.RtsEnable, (uint)progData.ConnectionTimeOut);

                    // StartComm reports success as 1, unlike the library calls that use
                    // ERRORS.SUCCESS (0).
                    if (success != 1)
                    {
                        throw new InvalidOperationException("Communication failed - COM Port not available");
                    }
                    // Reset to 0 so the next check throws exactly when GetTargetInfo returns
                    // nonzero.
                    success = STMWrapper.ERRORS.SUCCESS;

                    // Progress climbs 0→3 on pass 0 and 3→6 on pass 1; pass 1 then adds 5 for the
                    // erase step, giving 11.
                    progPct += 3;
                    bwAsync.ReportProgress(progPct,new PluginEventMessage(MessageEventType.Note, "Connecting to target"));

                    stepResult = stProg.GetTargetInfo();
                    if (success != STMWrapper.ERRORS.SUCCESS + stepResult)
                    {
                        throw new InvalidOperationException("Communication failed - verify target connection");
                    }

                    bwAsync.ReportProgress(progPct, new PluginEventMessage(MessageEventType.Note, "Connected to target"));
                    if (attempt == 0)
                    {
                        bwAsync.ReportProgress(progPct,
                                               new PluginEventMessage(MessageEventType.Note, "Removing protection"));
                        binSuccess = STMWrapper.STBL_READOUT_PERM_UNPROTECT();
                        if (binSuccess != STMWrapper.ERRORS.SUCCESS)
                        {
                            throw new InvalidOperationException("Failed to remove device protection");
                        }

                        // Wait for the drive to reset.
                        bwAsync.ReportProgress(progPct,
                                               new PluginEventMessage(MessageEventType.Note,
                                                                      "Waiting for device reset"));
                        // Polls the clock instead of sleeping, spinning the worker thread for at
                        // least one second.
                        var waitStart = DateTime.Now;
                        do
                        {
                            // Do nnnnnothing!
                        } while ((DateTime.Now - waitStart).TotalSeconds < 1);

                        // Closes the link so that pass 1 starts from a freshly opened port.
                        STMWrapper.COM_Close();
                    }
                    else
                    {
                        progPct += 5;
                        bwAsync.ReportProgress(progPct,
                                               new PluginEventMessage(MessageEventType.Note,
                                                                      "Erasing target flash memory"));
                        // A return of 0 counts as success.
                        binSuccess = stProg.EraseTarget(bwAsync);

                        if (binSuccess != 0)
                        {
                            throw new InvalidOperationException(
                                "Erasing target failed - verify target connection");
                        }

                        // Map data is chosen per target: for example, both Unidrive M100 - M400
                        // power-frame targets use the 128K medium-density map.
                        var thisMapData = _stMapDict[progData.TargetName].MapData;


                        tempFile = TempFileHelper.CreateTempFile(thisMapData);

                        // Progress restarts at 2 and DownloadToTarget then advances it through the
                        // ref parameter.
                        progPct = 2;
                        int mapStatus = stProg.GetFileInfo(tempFile);
                    }
                }

                // Reached only with binSuccess at 0, because every nonzero result above throws
                // first.
                if (binSuccess == 0)
                {
                    bwAsync.ReportProgress(progPct,
                                           new PluginEventMessage(MessageEventType.Note, "Downloading program to target"));
                    // Downloads the user's program file from ProgrammingData, not the temporary
                    // map file.
                    stepResult = stProg.DownloadToTarget(progData.FileName, bwAsync, ref progPct, progData.UseVerboseMessaging);
                    if (stepResult != 0)
                    {
                        throw new InvalidOperationException("Programming flash failed");
                    }
                    
                    // When verification is skipped, stepResult still holds the download's 0, so
                    // the check below passes.
                    if (_stMapDict[progData.TargetName].VerifyAfterDownload)
                    {
                        progPct = 0;
                        bwAsync.ReportProgress(progPct,new PluginEventMessage(MessageEventType.Note, "Verifying downloaded program"));
                        stepResult = stProg.VerifyDownloadCode(bwAsync, ref progPct, progData.UseVerboseMessaging);
                    }

                    if (stepResult != 0)
                    {
                        throw new InvalidOperationException("Downloaded program verification failed");
                    }
                    // Protection is requested first and the progress note follows; the status is
                    // checked only afterwards.
                    stepResult = STMWrapper.STBL_READOUT_PROTECT();

                    bwAsync.ReportProgress(progPct, new PluginEventMessage(MessageEventType.Note, "Applying device protection"));
                    if (stepResult != 0)
                    {
                        throw new InvalidOperationException("Failed to apply device protection");
                    }
                }
            }
            catch (Exception ex)
            {
                // Verbose mode puts the inner message into the text; otherwise only a generic
                // message is shown. Both keep the original exception as InnerException.
                if (progData.UseVerboseMessaging)
                {
                    throw new Exception("An unexpected error occurred " + ex.Message, ex);
                }
                else
                {
                    throw new Exception("Programming failed", ex);
                }
            }
            finally
            {
                // Runs on success and on failure, so a temp map file never outlives the call.
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
                // Asks the native library whether its port is open instead of trusting the managed
                // SerialPort, since the connection is made through STBLLIB.
                if (STMWrapper.COM_is_Open() == 1)
                {
                    bwAsync.ReportProgress(0, new PluginEventMessage(MessageEventType.Note, "Closing serial port"));

                    STMWrapper.COM_Close();
                }
            }

            // Elapsed time is formatted to two decimals; for example, 12.345 seconds prints as
            // "12.35".
            string completeMsg = string.Format("Completed successfully in {0} seconds", (DateTime.Now - startTime).TotalSeconds.ToString("0.00"));
            bwAsync.ReportProgress(100, new PluginEventMessage(MessageEventType.Complete, completeMsg));
        }


    }
}
