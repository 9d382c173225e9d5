//-----------------------------------------------------------------------
// Description   : This plugin is designed to support the downloading of 
//                 a program to a memory mapped AMD or Intel flash memory
//                 sub-system using the spz boot loader protocol.
//-----------------------------------------------------------------------

#region Using directives
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;

using SPFlashPlugIn;
#endregion

namespace Family16x_Flash
{
    /// <summary>
    /// Downloads a hex program file, parsed by IntelHexFile, into the external flash of a
    /// serial-connected target. It does this through one state machine inside Program, which runs
    /// on a BackgroundWorker thread and reports notes and percentages through ReportProgress. A run
    /// connects by sending single zero bytes, sends a 704-byte boot loader image, confirms the
    /// loader is running and asks it for a flash type. It then erases blocks and sends the program
    /// as 256-byte checksummed packets. The erase layout comes from FlashBlockSizes, whose row is
    /// picked through _targetToFlashTypeMap at the same index as the chosen target in
    /// _supportedTargets, so those two lists must stay in step. In cyclic mode a finished download
    /// loops back to Idle to wait for the next target.
    /// </summary>
    public class Family16XFlash : SpFlashPlugin
    {
        #region Private fields
        /// <summary>
        /// Each entry's position in this list matters, because EraseRequiredBlocks uses IndexOf of
        /// the matching entry to read _targetToFlashTypeMap; inserting, removing or reordering a
        /// target needs the same change there. This instance initializer can read the static
        /// AvailableBaudRates because static fields are initialized before any instance field
        /// initializer runs. The keypad entries list their own rates, without 57600.
        /// </summary>
        private readonly List<ProgrammableTarget> _supportedTargets = new List<ProgrammableTarget>
        {
            new ProgrammableTarget("SM-Profibus", "Solutions module", Resources.SM_Profibus, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("SM-CAN", "Solutions module", Resources.SM_CAN, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("SM-CANopen", "Solutions module", Resources.SM_CANopen, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("SM-INTERBUS", "Solutions module", Resources.SM_Interbus, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("SM-DeviceNet", "Solutions module", Resources.SM_DeviceNet, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("SM-Keypad+", "Keypad", Resources.SM_Keypad_Plus, new[] { 38400, 19200, 9600, 4800, 2400 }, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("BA-Keypad", "Keypad", Resources.SM_Keypad_Plus, new[] { 38400, 19200, 9600, 4800, 2400 }, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("MP-Keypad", "Keypad", Resources.SM_Keypad_Plus, new[] { 38400, 19200, 9600, 4800, 2400 }, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("M'Ax", "Drive", Resources.Max, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
            new ProgrammableTarget("SM-SLM", "Solutions module", Resources.SM_SLM, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, false),
			new ProgrammableTarget("Siemens C16x 4Mbit External Flash", "Microcontroller", Resources.Micro, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, true),
			new ProgrammableTarget("Siemens C16x 8Mbit External Flash", "Microcontroller", Resources.Micro, AvailableBaudRates, ProgrammableTarget.ProgrammingMethods.CyclicProgramming, ProgrammableTarget.EraseMethods.ProgrammedBlocksErased, true),
        };
        #endregion

        #region Private members
        /// <summary>
        /// Baud rates offered for most targets, fastest first. The chosen value is applied in Idle,
        /// and both the boot loader acknowledge timeout and the download timeout are computed by
        /// dividing by the port's BaudRate, so slower rates give longer waits.
        /// </summary>
        private static readonly int[] AvailableBaudRates = { 57600, 38400, 19200, 9600, 4800, 2400 };
        /// <summary>
        /// Runs parallel to _supportedTargets, with one entry per target and twelve in each list.
        /// The element at a target's index, cast to int, selects the row of FlashBlockSizes used
        /// for erasing. For example "SM-Keypad+" at index 5 maps to Amd8Mbit, which is row 1, and
        /// "SM-SLM" at index 9 maps to Amd4Mbit, which is row 0.
        /// </summary>
        private readonly FlashTypes[] _targetToFlashTypeMap = new[]
        {
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd8Mbit,
            FlashTypes.Amd8Mbit,
            FlashTypes.Amd8Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd4Mbit,
            FlashTypes.Amd8Mbit
        };

        /// <summary>
        /// The numeric value of each member is used directly as a row index into FlashBlockSizes,
        /// so the member order must match the row order there.
        /// </summary>
        private enum FlashTypes
        {
            Amd4Mbit,
            Amd8Mbit
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Returns the private list itself rather than a copy, so the index alignment with
        /// _targetToFlashTypeMap relies on callers not reordering or changing it.
        /// </summary>
        public override List<ProgrammableTarget> ProgrammableTargets { get { return _supportedTargets; } }
        #endregion

        #region Inherited methods
        /// <summary>
        /// Runs as a BackgroundWorker DoWork handler: sender must be that worker and e.Argument a
        /// ProgrammingData. Failures are signalled only by exceptions, including the "Cancelled by
        /// user" ones raised when CancellationPending is seen, and the finally block closes the
        /// serial port on every exit path. Message reports use -1 as the percentage, while plain
        /// percentages are sent with a null or omitted state object.
        /// </summary>
        public override void Program(object sender, DoWorkEventArgs e)
        {
            // Any sender that is not a BackgroundWorker, including null, is rejected here with the
            // same exception.
            if (!(sender is BackgroundWorker worker))
            {
                throw new ArgumentNullException(nameof(sender));
            }

            // The as cast yields null both for a missing argument and for one of another type, so
            // both cases end in InvalidDataException.
            var pd = e.Argument as ProgrammingData;
            if (pd == null)
            {
                throw new InvalidDataException("Invalid programming data provided");
            }

            // These locals survive across passes of the loop: loadIntel stays true after a restart
            // from CheckFlashType, and programFile carries the file parsed during erasing into the
            // download state.
            var state = ProgrammingStates.Idle;
            var loadIntel = false;
            IntelHexFile programFile = null;
            // Reset again when the boot loader prompt arrives, so the completion time excludes
            // waiting for the target to answer.
            var programStart = DateTime.Now;

            try
            {
                // Each pass runs one state case and sets the next state. Only Done ends the loop,
                // and the cyclic path returns to Idle instead, so in cyclic mode the method ends
                // only through an exception such as cancellation.
                while (state != ProgrammingStates.Done)
                {
                    switch (state)
                    {
                        case ProgrammingStates.Idle:
                        {
                            // The Start event is sent on every pass through Idle, including the
                            // restart after a flash type change and each new cycle.
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Start, ""));
                            // Range programming must cover whole 256-byte packets. For example,
                            // start 0x1000 with end 0x1FFF passes, while end 0x2000 fails because
                            // 0x2001 is not a multiple of 256.
                            if (pd.ProgramRangeDefined)
                            {
                                if (pd.ProgramStartAddress%256 != 0)
                                {
                                    throw new Exception("The specified start address is not aligned to a 256 byte block boundary");
                                }
                                if ((pd.ProgramEndAddress + 1) % 256 != 0)
                                {
                                    throw new Exception("The specified end address is not aligned to a 256 byte block boundary");
                                }
                            }
                            // Idle is re-entered after a flash type restart and in cyclic mode, so
                            // the port is reopened at the programming rate each time. Stale input
                            // is dropped so the first read in Connecting sees a fresh reply.
                            if (pd.SerialPort.IsOpen)
                            {
                                pd.SerialPort.Close();
                            }
                            pd.SerialPort.BaudRate = pd.ProgrammingBaudRate;
                            pd.SerialPort.Open();
                            pd.SerialPort.DiscardInBuffer();

                            state = ProgrammingStates.Connecting;
                        }
                        break;
                        case ProgrammingStates.Connecting:
                        {
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Connecting to target"));
                            var enterBootLoader = true;
                            var connectionStart = DateTime.Now;
                            pd.SerialPort.ReadTimeout = 500;
                            var attempt = 1;
                            // Each try sends one zero byte and waits up to 500 ms for a reply; a
                            // read timeout lands in the catch and the loop tries again. The
                            // ConnectionTimeOut limit, in seconds, is ignored in cyclic mode, so
                            // there the loop keeps polling until a reply arrives or a cancel is
                            // seen.
                            while ((DateTime.Now.Subtract(connectionStart).TotalSeconds < pd.ConnectionTimeOut) || pd.CyclicProgramming)
                            {
                                if (pd.UseVerboseMessaging)
                                {
                                    worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Sending at {DateTime.Now}"));
                                }
                                pd.SerialPort.Write(new byte[1], 0, 1);
                                try
                                {
                                    var response = new byte[1];
                                    pd.SerialPort.Read(response, 0, 1);
                                    var result = response[0];
                                    // In cyclic mode the first zero reply means the target is
                                    // still in the boot loader. The code waits one second and
                                    // polls again, but only once, because enterBootLoader is then
                                    // false.
                                    if ((result == 0) && enterBootLoader && pd.CyclicProgramming)
                                    {
                                        // stuck in a loop in the bootloader
                                        Thread.Sleep(1000);
                                        enterBootLoader = false;
                                        continue;
                                    }
                                    // Either byte counts as the boot loader prompt. Any other
                                    // reply, including a second zero in cyclic mode, still breaks
                                    // out with the state unchanged, which ends in the
                                    // ConnectionTimeOutException below.
                                    if ((result == 'U') || (result == 0xD5))
                                    {
                                        // received the boot loader command so exit and re-set the timer
                                        programStart = DateTime.Now;
                                        state = ProgrammingStates.DownloadingBootLoader;
                                    }
                                    break;
                                }
                                catch
                                {
                                    if (pd.UseVerboseMessaging)
                                    {
                                        worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Attempt {attempt++} failed at {DateTime.Now}"));
                                    }
                                    // Reports the time left as a falling percentage. With a 10 s
                                    // timeout and 2.5 s gone, (1 - 0.25) * 100 gives 75.
                                    if (!pd.CyclicProgramming)
                                        worker.ReportProgress((int)((1 - (DateTime.Now.Subtract(connectionStart).TotalSeconds / pd.ConnectionTimeOut)) * 100), null);
                                    // Cancellation is only checked after a failed read, so a
                                    // pending cancel is seen once a 500 ms read has timed out.
                                    if (worker.CancellationPending)
                                    {
                                        throw new Exception("Cancelled by user");
                                    }
                                }
                            }
                            // Reached when the time ran out or when a reply was not a prompt.
                            if (state == ProgrammingStates.Connecting)
                            {
                                throw new ConnectionTimeOutException("Couldn\'t connect to target");
                            }
                        }
                        break;
                        case ProgrammingStates.DownloadingBootLoader:
                        {
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Downloading boot loader program"));

                            // loadIntel picks which embedded boot loader text is parsed. It is
                            // false on the first pass and is set only by CheckFlashType.
                            var bl = new IntelHexFile();
                            bl.Parse(loadIntel ? System.Text.Encoding.ASCII.GetString(Resources.intel_bootloader) : System.Text.Encoding.ASCII.GetString(Resources.amd_bootloader));

                            // The 704-byte image must fit the driver write buffer in a single
                            // Write. WriteBufferSize cannot be changed on an open SerialPort,
                            // which is why the port is closed and reopened around the change.
                            if (pd.SerialPort.WriteBufferSize < 704)
                            {
                                pd.SerialPort.Close();
                                pd.SerialPort.WriteBufferSize = 704;
                                pd.SerialPort.Open();
                            }

                            pd.SerialPort.DiscardOutBuffer();
                            byte[] buffer = null;
                            // Takes exactly 704 bytes from the image's start address, filling any
                            // gaps with 0xFF.
                            bl.GetDataBlock(bl.StartAddress, 704, 0xFF, out buffer, false);
                            pd.SerialPort.Write(buffer, 0, 704);
                            // Busy-waits while the driver drains, reporting progress from the
                            // bytes left: 352 bytes left gives ((704 - 352) * 100) / 704 = 50. It
                            // stops early on cancellation, and the check that follows turns that
                            // into an exception.
                            while ((pd.SerialPort.BytesToWrite > 0) && !worker.CancellationPending)
                            {
                                worker.ReportProgress(((704 - pd.SerialPort.BytesToWrite)*100)/704);
                            }
                            if (pd.SerialPort.BytesToWrite > 0)
                            {
                                throw new Exception("Cancelled by user");
                            }
                            // when the bootloader is downloaded, it will switch baud rate
                            // so we need to calculate a timeout for a confirmation by allowing
                            // twice the time needed to send the boot loader data (704 bytes at 10 bits per byte)
                            pd.SerialPort.ReadTimeout = (14080000 / pd.SerialPort.BaudRate);
                            // The timeout set above is 704 * 10 * 2 * 1000 / baud milliseconds
                            // with integer division, for example 244 ms at 57600 and 5866 ms at
                            // 2400. The target must answer with a zero byte.
                            int val;
                            try
                            {
                                val = pd.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Timeout occurred whist waiting for boot loader acknowledge from target");
                            }
                            if (val != 0)
                            {
                                throw new Exception("Failed to download the boot loader to the target");
                            }
                            state = ProgrammingStates.VerifyBootLoaderRunning;
                        }
                        break;
                        case ProgrammingStates.VerifyBootLoaderRunning:
                        {
                            if (pd.UseVerboseMessaging)
                            {
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Checking boot loader is running"));
                            }
                            // Sends a zero byte and needs a zero reply within 200 ms. No reply and
                            // any other value both fail with the same message.
                            pd.SerialPort.ReadTimeout = 200;
                            pd.SerialPort.Write(new byte[1], 0, 1);
                            int val;
                            try
                            {
                                val = pd.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Boot loader not running");
                            }
                            if (val != 0)
                            {
                                throw new Exception("Boot loader not running");
                            }
                            state = ProgrammingStates.CheckFlashType;
                        }
                        break;
                        case ProgrammingStates.CheckFlashType:
                        {
                            // Command byte 1 asks the running boot loader for its flash type. Only
                            // the reply 0x89 is acted on; any other value goes on to erasing.
                            pd.SerialPort.ReadTimeout = 200;
                            pd.SerialPort.Write(new[] { (byte)1 }, 0, 1);
                            int val;
                            try
                            {
                                val = pd.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Boot loader failed to provide flash type");
                            }
                            // If that reply comes on the first pass, the user must power-cycle the
                            // target. The machine then restarts at Idle with loadIntel set, so the
                            // next pass downloads the other boot loader and this branch cannot
                            // repeat. The reply does not change the erase layout, which comes from
                            // _targetToFlashTypeMap.
                            if (!loadIntel && (val == 0x89))
                            {
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Intel flash memory is used on target, need to restart boot loader load process"));
                                // MessageBox.Show is called from the worker thread and blocks the
                                // run until the user answers; choosing Cancel aborts the run.
                                if (MessageBox.Show("Please power off and on the target then click OK", "Target Reset Required", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                                {
                                    throw new Exception("Cancelled by user");
                                }
                                loadIntel = true;
                                state = ProgrammingStates.Idle;
                            }
                            else
                            {
                                state = ProgrammingStates.EraseRequiredBlocks;
                            }
                        }
                        break;
                        case ProgrammingStates.EraseRequiredBlocks:
                        {
                            worker.ReportProgress(-1, pd.PerformFullErase ?
                                new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Erasing entire target flash memory") :
                                    new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Erasing target flash memory"));
                            try
                            {
                                // The program file is parsed here, before any erase command, so a
                                // missing or malformed file fails before the flash is altered.
                                programFile = new IntelHexFile();
                                programFile.Load(pd.FileName);
                            }
                            catch (Exception ex)
                            {
                                // Rethrows as a plain Exception with the same message, dropping
                                // the original type and stack trace.
                                throw new Exception(ex.Message);
                            }
                            // Find returns the first entry with that name. Its list position then
                            // indexes the flash type map, and the int cast of that FlashTypes
                            // value is the FlashBlockSizes row.
                            var target = _supportedTargets.Find(p => p.Name == pd.TargetName);
                            if (target == null)
                            {
                                throw new Exception("Unsupported target encountered");
                            }
                            var type = (int)_targetToFlashTypeMap[_supportedTargets.IndexOf(target)];
                            var blockAddress = 0;
                            int progress = 0;
                            byte[] blockBuffer = null;
                            // Targets on this list always have block index 7 erased, whether or
                            // not the file holds data there.
                            var flashTypeSMIndex = new List<string>() { "SM-Profibus", "SM-CAN", "SM-CANopen", "SM-INTERBUS", "SM-DeviceNet" };
                            // Walks all 19 columns of the chosen row, keeping blockAddress as the
                            // running start of each block in bytes. Sizes are stored in KB, hence
                            // the * 1024.
                            for (var block = 0; block < FlashBlockSizes.GetLength(1); ++block)
                            {
                                if (worker.CancellationPending)
                                {
                                    throw new Exception("Cancelled by user");
                                }
                                // Zero-size entries pad the shorter row, and adding zero leaves
                                // blockAddress unchanged.
                                if (FlashBlockSizes[type, block] == 0)
                                {
                                    // skip this block
                                    blockAddress += FlashBlockSizes[type, block]*1024;
                                    continue;
                                }
                                // nb need to erase the last block (unused by boot loader) on the Solutions modules with AMD (was Intel) flash memory
                                if (programFile.GetDataBlock(blockAddress, FlashBlockSizes[type, block] * 1024, 0xFF, out blockBuffer, true)  
                                    || pd.PerformFullErase || (flashTypeSMIndex.Contains(pd.TargetName) && (block == 7)))
                                {
                                    // A block is considered for erasing when the boolean
                                    // GetDataBlock result reports file data in it, when a full
                                    // erase is requested, or when it is the forced block 7.
                                    bool doErase;
                                    if (pd.ProgramRangeDefined)
                                    {
                                        // With a range defined, only blocks that overlap it are
                                        // erased. For the range 0x10000..0x1FFFF, block 4 at 65536
                                        // (64 KB) overlaps and is erased. Block 3 at 32768 (32 KB)
                                        // ends at 65536, so 65536 < 65536 fails and it is left
                                        // alone.
                                        doErase = (pd.ProgramStartAddress < blockAddress + FlashBlockSizes[type, block] * 1024) &&
                                                  pd.ProgramEndAddress >= blockAddress;
                                    }
                                    else
                                    {
                                        doErase = true;
                                    }
                                    if (doErase)
                                    {
                                        if (pd.UseVerboseMessaging)
                                        {
                                            worker.ReportProgress(progress, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Erasing block {block} starting at address {blockAddress} with block address {blockAddress >> 14}"));
                                        }
                                        // The erase command is byte 0x06 followed by the block
                                        // start divided by 16384 (>> 14): block 3 at 32768 sends 2
                                        // and block 4 at 65536 sends 4. The target has up to 10 s
                                        // to reply, and only 2 means success.
                                        pd.SerialPort.ReadTimeout = 10000;
                                        var data = new byte[2];
                                        data[0] = 0x06;
                                        data[1] = (byte)(blockAddress >> 14);
                                        pd.SerialPort.Write(data, 0, 2);
                                        int val;
                                        try
                                        {
                                            val = pd.SerialPort.ReadByte();
                                        }
                                        catch
                                        {
                                            throw new Exception($"Timeout occurred erasing block starting at address {blockAddress}");
                                        }
                                        if (val != 2)
                                        {
                                            throw new Exception($"Erasing of target flash failed for block {block} starting at address {blockAddress}");
                                        }
                                    }
                                }
                                // Address and progress advance for every block, erased or not.
                                // Progress is block * 100 / 19 in integer arithmetic, so the last
                                // block reports 94.
                                blockAddress += FlashBlockSizes[type, block]*1024;
                                progress = (block*100)/FlashBlockSizes.GetLength(1);
                                worker.ReportProgress(progress);
                            }
                            state = ProgrammingStates.DownloadingProgram;
                        }
                        break;
                        case ProgrammingStates.DownloadingProgram:
                        {
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, "Downloading program to target"));
                            // programFile is set only in EraseRequiredBlocks, which this machine
                            // always runs before this state.
                            if (programFile == null)
                            {
                                throw new InvalidOperationException("Program file object is null");
                            }
                            programFile.Load(pd.FileName);
                            // The length is counted from the 256-aligned address at or below
                            // StartAddress. A file starting at 0x10080 with 1000 data bytes gives
                            // 1128, which is sent as five packets from 0x10000.
                            var writeLength = programFile.DataLength() + programFile.StartAddress % 256;
                            long bytesWritten = 0;
                            // Allows 20 times the raw transfer time at 10 bits per byte: 1128
                            // bytes at 57600 baud gives 1128 * 200000 / 57600, about 3917 ms. The
                            // timeout is computed from the file length, before any range replaces
                            // writeLength.
                            var timeout = (writeLength*200000d)/pd.SerialPort.BaudRate; // in milliseconds
                            // The buffer is set to 260 so each 259-byte packet fits, and the
                            // packet array below takes its size from this value. The port must be
                            // closed first because the size cannot change on an open port.
                            pd.SerialPort.Close();
                            pd.SerialPort.WriteBufferSize = 260;
                            pd.SerialPort.Open();
                            // Command byte 3 starts programming, and the boot loader must answer 1
                            // within 200 ms.
                            pd.SerialPort.Write(new byte[] { 3 }, 0, 1);
                            pd.SerialPort.ReadTimeout = 200;
                            int val;
                            try
                            {
                                val = pd.SerialPort.ReadByte();
                            }
                            catch
                            {
                                throw new Exception("Unable to start programming target");
                            }
                            if (val != 1)
                            {
                                throw new Exception("Request to program target not acknowledged");
                            }
                            // Without a range, address starts at the 256-byte boundary at or below
                            // the file start. A defined range replaces both the start and the
                            // length; for example 0x1000..0x1FFF gives 4096 bytes, which is 16
                            // packets.
                            long address = programFile.StartAddress - programFile.StartAddress % 256;
                            if (pd.ProgramRangeDefined)
                            {
                                address = pd.ProgramStartAddress;
                                writeLength = (pd.ProgramEndAddress - pd.ProgramStartAddress) + 1;
                                worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Note, $"Range programming {writeLength} bytes starting at address {address}"));
                            }
                            var packet = new byte[pd.SerialPort.WriteBufferSize];
                            byte[] blockData = null;
                            var downloadStart = DateTime.Now;
                            // Data packets go out while the timeout holds. Once bytesWritten
                            // reaches writeLength the timeout is ignored, and the cap of
                            // writeLength + 256 lets exactly one more pass run, because
                            // bytesWritten moves in steps of 256. If time runs out first, the loop
                            // leaves early and the check after it throws.
                            while (((DateTime.Now.Subtract(downloadStart).TotalMilliseconds < timeout) || (bytesWritten >= writeLength)) && (bytesWritten < (writeLength + 256)))
                            {
                                if (worker.CancellationPending)
                                {
                                    throw new Exception("Cancelled by user");
                                }
                                byte checkSum = 0;
                                bool success;
                                // Blocks with no file data, where GetDataBlock returns false, are
                                // not sent, but the counters below still advance past them.
                                if (bytesWritten < writeLength)
                                {
                                    success = programFile.GetDataBlock(address, 256, 0xFF, out blockData, true);
                                    if (success)
                                    {
                                        // The 256-byte block number is split into two bytes, the
                                        // quotient and remainder by 64. Address 0x12300 is block
                                        // 291, which is sent as 4 and 35.
                                        var block = address/256;
                                        packet[0] = (byte)(block/64);
                                        // The checksum starts at 0 and subtracts every header and
                                        // data byte, so the 258 bytes plus the checksum add up to
                                        // 0 modulo 256.
                                        checkSum -= packet[0];
                                        packet[1] = (byte)(block%64);
                                        checkSum -= packet[1];
                                        // copy in the block data
                                        for (var ind = 0; ind < blockData.Length; ++ind)
                                        {
                                            packet[ind + 2] = blockData[ind];
                                            checkSum -= blockData[ind];
                                        }
                                    }
                                }
                                else
                                {
                                    // the Solutions module needs to program a last block with 0xFF's
                                    packet[0] = 0xFF;
                                    checkSum -= packet[0];
                                    packet[1] = 0x00;
                                    checkSum -= packet[1];
                                    // The trailing packet has header bytes 0xFF and 0x00 followed
                                    // by 256 bytes of 0xFF, and its checksum is built the same way
                                    // as for data packets.
                                    for (var ind = 0; ind < 256; ++ind)
                                    {
                                        packet[ind + 2] = 0xFF;
                                        checkSum -= 0xFF;
                                    }
                                    success = true;
                                }
                                if (success)
                                {
                                    pd.SerialPort.ReadTimeout = 500;
                                    // Packet layout is 2 header bytes, 256 data bytes at offsets
                                    // 2..257 and the checksum at 258, which makes 259 bytes in
                                    // all.
                                    packet[256 + 2] = checkSum;
                                    pd.SerialPort.Write(packet, 0, 259);
                                    try
                                    {
                                        val = pd.SerialPort.ReadByte();
                                    }
                                    catch
                                    {
                                        throw new Exception($"Timeout occurred waiting for programming complete confirmation from target at address {address:X8}");
                                    }
                                    // Any reply other than 1 aborts the run; codes 3 to 6 get
                                    // specific messages and every other value is reported as an
                                    // invalid response.
                                    if (val != 1)
                                    {
                                        switch (val)
                                        {
                                            case 3:
                                            {
                                                throw new Exception($"Programming failed at address {address:X8} - programming voltage not present");
                                            }
                                            case 4:
                                            {
                                                throw new Exception($"Programming failed at address {address:X8} - erase failed");
                                            }
                                            case 5:
                                            {
                                                throw new Exception($"Programming failed at address {address:X8}");
                                            }
                                            case 6:
                                            {
                                                throw new Exception($"Programming failed at address {address:X8} - Checksum error");
                                            }
                                            default:
                                            {
                                                throw new Exception($"Programming failed at address {address:X8} - invalid response");
                                            }
                                        }
                                    }
                                }
                                // Moves one packet forward whether or not data was sent. Progress
                                // is computed as bytesWritten * 100 / writeLength in long
                                // arithmetic before the int cast.
                                bytesWritten += 256;
                                address += 256;
                                worker.ReportProgress((int)((bytesWritten*100)/(writeLength)));
                            }
                            // bytesWritten can only be below writeLength here when the timeout
                            // ended the loop.
                            if (bytesWritten < writeLength)
                            {
                                throw new Exception($"Programming failed at address {address:X8} - timeout");
                            }
                            state = ProgrammingStates.ProgrammingComplete;
                        }
                        break;
                        case ProgrammingStates.ProgrammingComplete:
                        {
                            // programStart was reset at the connection prompt, so the time shown
                            // runs from the boot loader download to the end.
                            worker.ReportProgress(-1, new PluginEventMessage(PluginEventMessage.EventTypes.Complete, $"Completed successfully in {DateTime.Now.Subtract(programStart).TotalSeconds:N3} seconds"));
                            if (pd.CyclicProgramming)
                            {
                                pd.SerialPort.ReadTimeout = 200;
                                // Waits for the finished target to leave. A zero byte is sent
                                // after each 200 ms read timeout while the target keeps answering
                                // 0. A non-zero reply or no reply ends the wait, and the machine
                                // returns to Idle to connect the next target.
                                while (true)
                                {
                                    if (worker.CancellationPending)
                                    {
                                        throw new Exception("Cancelled by user");
                                    }
                                    pd.SerialPort.Write(new byte[1], 0, 1);
                                    try
                                    {
                                        var val = pd.SerialPort.ReadByte();
                                        if (val != 0)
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
                                state = ProgrammingStates.Done;
                            }
                        }
                        break;
                        // Setting Done ends the while condition, so this case is never entered
                        // through the loop.
                        case ProgrammingStates.Done:
                        {
                            // finished
                        }
                        break;
                    }
                }
            }
            finally
            {
                // Runs on success, on cancellation and on every exception, so the port is closed
                // on every exit from this method.
                pd.SerialPort.Close();
            }
        }

        /// <summary>
        /// Erase block sizes in KB, with one row per FlashTypes value and 19 columns. Row 0 adds up
        /// to 512 KB over 11 blocks followed by zeros, and row 1 adds up to 1024 KB over 19 blocks.
        /// A block's start address is the sum of the earlier entries times 1024.
        /// </summary>
        private static readonly int[,] FlashBlockSizes = new[,]
        {
            {
                16, 8, 8, 32, 64, 64, 64, 64, 64, 64, 64, 0, 0, 0, 0, 0, 0, 0, 0
            },
            {
                16, 8, 8, 32, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64, 64
            }
        };

        #endregion

        /// <summary>
        /// The states of the loop in Program, listed in the usual run order. The switch there
        /// decides the actual transitions, including CheckFlashType back to Idle and
        /// ProgrammingComplete back to Idle in cyclic mode.
        /// </summary>
        public enum ProgrammingStates
        {
            Idle,
            Connecting,
            DownloadingBootLoader,
            VerifyBootLoaderRunning,
            CheckFlashType,
            EraseRequiredBlocks,
            DownloadingProgram,
            ProgrammingComplete,
            Done
        }
    }
}
