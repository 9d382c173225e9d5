/*
 * Loads a plugin assembly, picks the plugin instance that claims the configured target name,
 * checks the serial port and input file, and runs that plugin's Program method on a
 * BackgroundWorker with a ProgrammingData argument. The built-in progress and completion handlers
 * write into one shared ProgrammingProgressInfo struct that callers poll through GetProgress, and
 * each run resets it first. ProgramCodeTable stores a slave address and module number and sets a
 * flag just before calling the root ProgramTarget overload, which reads and clears that flag on
 * entry. The constructor hooks AssemblyResolve so that a plugin's dependencies can be found next
 * to the plugin or in the current directory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Structure to hold programming progress information
    /// </summary>
    public struct ProgrammingProgressInfo
    {
        /// <summary>
        /// Progress percent
        /// </summary>
        public int ProgressPercent;
        /// <summary>
        /// ErrorOccurred
        /// </summary>
        public bool ErrorOccurred;
        /// <summary>
        /// Programming finished
        /// </summary>
        public bool ProgrammingFinished;
        /// <summary>
        /// Message
        /// </summary>
        public string Message;
    }

    /// <summary>
    /// ISPFlashPluginHost
    /// </summary>
    public interface ISPFlashPluginHost
    {
        /// <summary>
        /// Register
        /// </summary>
        /// <param name="plugin">ISpFlashPlugin plugin</param>
        /// <returns>bool return</returns>
        bool Register(ISpFlashPlugin plugin);
    }

    /// <summary>
    /// The StandAloneProgrammer is intended for use when programming a target directly
    /// by specifying the location of the plug-in, target name, file name of the hex file to program etc
    /// </summary>
    public class StandAloneProgrammer : ISPFlashPluginHost
    {
        /// <summary>
        /// set com port baudrate
        /// </summary>
        private readonly string _baudrate;
        /// <summary>
        /// targettName
        /// </summary>
        private readonly string _targetName;
        /// <summary>
        /// pathToPlugin
        /// </summary>
        private readonly string _pathToPlugin;
        /// <summary>
        /// performFullErase
        /// </summary>
        private readonly bool _performFullErase;
        /// <summary>
        /// startAddress
        /// </summary>
        private readonly int _startAddress;
        /// <summary>
        /// endAddress
        /// </summary>
        private readonly int _endAddress;
        /// <summary>
        /// useVerboseMessaging
        /// </summary>
        private readonly bool _useVerboseMessaging;
        /// <summary>
        /// ComPortName
        /// </summary>
        private readonly string _comPortName;
        /// <summary>
        /// filename
        /// </summary>
        private string _fileName;
        
        /// <summary>
        /// Port built by the latest ProgramTarget call and handed to the plugin through
        /// ProgrammingData; the worker's completion lambda disposes it.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Shared progress state, reset at the start of every run and updated by
        /// ProgressChangedHandler and WorkCompleteHandler; GetProgress hands out a copy.
        /// </summary>
        private ProgrammingProgressInfo _programmingProgressInfo;

        /// <summary>
        /// Set only by ProgramCodeTable, and cleared at the top of the root ProgramTarget before
        /// any check that can throw, so a later plain ProgramTarget call never inherits code table
        /// mode.
        /// </summary>
        private bool _codeTableProgramming;
        /// <summary>
        /// Used only while code table mode is on, when it becomes ProgramEndAddress.
        /// </summary>
        private int _moduleNumber;
        /// <summary>
        /// Used only while code table mode is on, when it becomes ProgramStartAddress.
        /// </summary>
        private int _slaveAddress;
        /// <summary>
        /// Set by the security code overload of ProgramTarget and never cleared;
        /// SecurityCodeRequiredHandler hands it to the plugin.
        /// </summary>
        private byte[] _securityCodeBytes;

        /// <summary>
        /// StandAloneProgrammer
        /// </summary>
        /// <param name="comPortName">comPortName</param>
        /// <param name="baudrate">baudrate</param>
        /// <param name="targetName">targetName</param>
        /// <param name="pathToPlugin">pathToPlugin</param>
        /// <param name="performFullErase">performFullErase</param>
        /// <param name="startAddress">startAddress</param>
        /// <param name="endAddress">endAddress</param>
        /// <param name="useVerboseMessaging">useVerboseMessaging</param>
        public StandAloneProgrammer(string comPortName, string baudrate, string targetName, string pathToPlugin, bool performFullErase,
                                    int startAddress, int endAddress, bool useVerboseMessaging)
        {
            Trace.WriteLine(string.Format("SPFlash : Constructing StandAloneProgrammer Instance, targetName = {0}, pathToPlugin = {1}", targetName, pathToPlugin));
            _comPortName = comPortName;
            _baudrate = baudrate;
            _targetName = targetName;
            _pathToPlugin = pathToPlugin;
            _performFullErase = performFullErase;
            _startAddress = startAddress;
            _endAddress = endAddress;
            _useVerboseMessaging = useVerboseMessaging;

            // Starts at 0 percent, not finished and no error, so GetProgress called before any run
            // reports an idle state.
            _programmingProgressInfo.ProgressPercent = 0;
            _programmingProgressInfo.ErrorOccurred = false;
            _programmingProgressInfo.ProgrammingFinished = false;
            _programmingProgressInfo.Message = string.Empty;

            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Each new instance adds its own resolver to the current AppDomain, and it stays
            // attached for the life of the domain.
            currentDomain.AssemblyResolve += currentDomain_AssemblyResolve;
        }

        /// <summary>
        /// ProgramTarget without variable settings
        /// </summary>
        /// <param name="fileName">Complete filepath of the binary file to program</param>
        public void ProgramTarget(string fileName)
        {
            Trace.WriteLine("SPFlash : ProgramTarget file name only");
            // No security handler is attached, so with a plugin derived from SpFlashPlugin and no
            // other subscriber, a security code request is cancelled.
            ProgramTarget(fileName, ProgressChangedHandler, WorkCompleteHandler, null);
        }

        /// <summary>
        /// ProgramTarget with variable settings
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="securityCodeBytes"></param>
        public void ProgramTarget(string fileName, byte[] securityCodeBytes)
        {
            Trace.WriteLine("SPFlash : ProgramTarget file name and security code");
            // Rejected here because SecurityCodeRequiredHandler would otherwise just cancel the
            // request.
            if (securityCodeBytes == null)
            {
                throw new ArgumentNullException("securityCodeBytes");
            }
            _securityCodeBytes = securityCodeBytes;

            ProgramTarget(fileName, ProgressChangedHandler, WorkCompleteHandler,
                SecurityCodeRequiredHandler);
        }

        /// <summary>
        /// ProgramTarget with progress information
        /// </summary>
        /// <param name="fileName">FileName</param>
        /// <param name="progressChangedEventHandler">Progress changed event handler, may be null</param>
        /// <param name="runWorkerCompletedEventHandler">Work completed event handler, may be null</param>
        /// <param name="securityCodeRequiredHandler">Optional security code required handler</param>
        public void ProgramTarget(string fileName, ProgressChangedEventHandler progressChangedEventHandler,
                                       RunWorkerCompletedEventHandler runWorkerCompletedEventHandler,
                                       EventHandler<SecurityCodeEventArgs> securityCodeRequiredHandler)
        {
            Trace.WriteLine("SPFlash : ProgramTarget root");
            // The flag is copied and then cleared, so the mode applies to this single call only.
            var codeTableProgramming = _codeTableProgramming;
            _codeTableProgramming = false;
            if (!File.Exists(_pathToPlugin))
            {
                Trace.WriteLine("SPFlash : ProgramTarget root - plugin not found");
                throw new FileNotFoundException(string.Format("SPFlash plugin {0} not found", _pathToPlugin));
            }

            // Maps each target name to the first plugin instance that lists it; if types A and B
            // both list "X", the one reached first in GetTypes order keeps "X".
            var targAssys = new Dictionary<string, ISpFlashPlugin>();

            try
            {
                Assembly a = Assembly.LoadFile(_pathToPlugin);
                Type[] types = a.GetTypes();

                foreach (Type t in types)
                {
                    var baseType = typeof(ISpFlashPlugin);
                    // Interfaces count as abstract, so only concrete classes are created; a class
                    // without a public parameterless constructor makes CreateInstance throw, which
                    // the general catch rethrows as InvalidOperationException.
                    if (baseType.IsAssignableFrom(t) && !t.IsAbstract)
                    {
                        //This checks to see if SPFlashPlugin is asssignable from the current Type
                        var p = (ISpFlashPlugin)Activator.CreateInstance(t);

                        // Targets are read before Host is set, so a plugin must be able to list
                        // its targets without a host.
                        foreach (ProgrammableTarget pt in p.ProgrammableTargets)
                        {
                            if (!targAssys.ContainsKey(pt.Name))
                                targAssys.Add(pt.Name, p);
                        }
                       
                        // For SpFlashPlugin subclasses this setter calls Register(this), which
                        // always succeeds here.
                        p.Host = this;
                        p.AssemblyPath = _pathToPlugin;
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - Reflection type load error loading SPFlash plugin file - {0}", ex.Message));
                var msg = new StringBuilder(string.Format("Error loading SPFlash plugin file - {0}", ex.Message));
                msg.AppendLine();
                foreach (Exception loaderEx in ex.LoaderExceptions)
                {
                    msg.AppendLine(loaderEx.Message);
                }
                throw new InvalidOperationException(msg.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - General error loading SPFlash plugin file - {0}", ex.Message));
                throw new InvalidOperationException(string.Format("Error loading SPFlash plugin file - {0}", ex.Message));
            }
            
            // Separates a plugin with no targets at all from one that simply lacks the requested
            // target.
            if (targAssys.Count == 0)
            {
                Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - No programmable targets were found in the plugin"));
                throw new InvalidOperationException("No programmable targets were found in the plugin");
            }

            if (!targAssys.ContainsKey(_targetName))
            {
                Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - The target {0} was not found in the plugin", _targetName));
                throw new InvalidOperationException(string.Format("The target {0} was not found in the plugin", _targetName));
            }

            bool found = false;
            // Port names are compared by exact, case-sensitive string equality, so "com3" does not
            // match "COM3".
            foreach (string portName in SerialPort.GetPortNames())
            {
                if (portName == _comPortName)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - The serial port {0} was not found on the machine", _comPortName));
                throw new InvalidOperationException(string.Format("The serial port {0} was not found on the machine", _comPortName));
            }
            
            // Only the port name is given here and the port is not opened; the baud rate travels
            // separately in ProgrammingData for the plugin to apply.
            var serialPort = _serialPort = new SerialPort(_comPortName);

            // Progress reporting is enabled only when a progress handler exists; with it off, a
            // ReportProgress call from the plugin makes BackgroundWorker throw
            // InvalidOperationException.
            var bw = new BackgroundWorker
                         {
                             WorkerReportsProgress = (progressChangedEventHandler != null),
                             WorkerSupportsCancellation = true
                         };


            if (runWorkerCompletedEventHandler != null)
            {
                bw.RunWorkerCompleted += runWorkerCompletedEventHandler;
            }
            if (progressChangedEventHandler != null)
            {
                bw.ProgressChanged += progressChangedEventHandler;
            }
            // Added after any caller handler, so disposal runs after it; it captures the local
            // port rather than the field, so a later call that replaces _serialPort cannot make
            // this run dispose the wrong port.
            bw.RunWorkerCompleted += (sender, e) => serialPort.Dispose();

            // Int32.Parse throws FormatException for a non-numeric baud rate string, before the
            // worker is started.
            var pd = new ProgrammingData
                         {
                             ProgrammingBaudRate = Int32.Parse(_baudrate),
                             SerialPort = _serialPort,
                             TargetName = _targetName,
                             UseVerboseMessaging = _useVerboseMessaging,
                             PerformFullErase = _performFullErase,
                             CyclicProgramming = false,
                             ProgramRangeDefined = (_startAddress != _endAddress)
                         };

            // Code table mode sends the slave address as the start address and the module number
            // as the end address, with no ordering check.
            if (codeTableProgramming)
            {
                pd.ProgramStartAddress = _slaveAddress;
                pd.ProgramEndAddress = _moduleNumber;
            }
            else
            {
                // A range counts only when start and end differ; equal values such as 0 and 0
                // leave no range defined.
                if (pd.ProgramRangeDefined)
                {
                    pd.ProgramStartAddress = _startAddress;
                    pd.ProgramEndAddress = _endAddress;

                    // For example a start of 0x2000 with an end of 0x1000 throws, while 0x1000 to
                    // 0x2000 passes.
                    if (pd.ProgramStartAddress > pd.ProgramEndAddress)
                    {
                        throw new InvalidOperationException("The end address specified is below the starting address for the specified programming range");
                    }
                }
            }


            //Check file exists
            if (!File.Exists(fileName))
            {
                // The file is checked after the plugin and port checks, so those errors are
                // reported first.
                Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - The file {0} was not found", fileName));
                throw new FileNotFoundException(string.Format("The file {0} was not found", fileName));
            }
            _fileName = fileName;

            if (securityCodeRequiredHandler != null)
            {
                // The handler goes onto the instance created during this call, so it does not
                // carry over to later runs.
                targAssys[_targetName].SecurityCodeRequired += securityCodeRequiredHandler;
            }

            pd.FileName = fileName;
            pd.ConnectionTimeOut = 5;
            // The plugin's Program method becomes the worker's DoWork, and pd arrives as its
            // DoWorkEventArgs.Argument.
            bw.DoWork += targAssys[_targetName].Program;

            // Cleared again so that a poller sees the new run rather than the result of the
            // previous one.
            _programmingProgressInfo.ProgressPercent = 0;
            _programmingProgressInfo.ErrorOccurred = false;
            _programmingProgressInfo.ProgrammingFinished = false;
            _programmingProgressInfo.Message = string.Empty;

            Trace.WriteLine(string.Format("SPFlash : ProgramTarget root - Starting Programming"));
            // Returns at once; the result is only known through the completion handler or
            // GetProgress.
            bw.RunWorkerAsync(pd);
        }

        /// <summary>
        /// Program code table without progress information
        /// </summary>
        /// <param name="fileName">Complete filepath of the binary file to program</param>
        /// <param name="slaveAddress">SlaveAddress</param>
        /// <param name="moduleNumber">ModuleNumber</param>
        public void ProgramCodeTable(string fileName, int slaveAddress, int moduleNumber)
        {
            Trace.WriteLine("SPFlash : ProgramCodeTable");
            // Read and cleared by the root ProgramTarget on entry.
            _codeTableProgramming = true;
            _slaveAddress = slaveAddress;
            _moduleNumber = moduleNumber;
            ProgramTarget(fileName, ProgressChangedHandler, WorkCompleteHandler, null);
        }

        /// <summary>
        /// Program code table with progress information
        /// </summary>
        /// <param name="fileName">Complete filepath of the binary file to program</param>
        /// <param name="slaveAddress">SlaveAddress</param>
        /// <param name="moduleNumber">ModuleNumber</param>
        /// <param name="progressChangedEventHandler">ProgressChanged event handler</param>
        /// <param name="runWorkerCompletedEventHandler">RunWorkerCompleted event handler</param>
        public void ProgramCodeTable(string fileName, int slaveAddress, int moduleNumber,
                                     ProgressChangedEventHandler progressChangedEventHandler,
                                     RunWorkerCompletedEventHandler runWorkerCompletedEventHandler)
        {
            Trace.WriteLine("SPFlash : ProgramCodeTable");
            _codeTableProgramming = true;
            _slaveAddress = slaveAddress;
            _moduleNumber = moduleNumber;
            ProgramTarget(fileName, progressChangedEventHandler, runWorkerCompletedEventHandler, null);
        }

        /// <summary>
        /// Attached only by the security code overload, which rejects null, so the null branch only
        /// cancels when this handler is used some other way.
        /// </summary>
        private void SecurityCodeRequiredHandler(object sender, SecurityCodeEventArgs e)
        {
            if (_securityCodeBytes == null)
            {
                e.Cancel = true;
                return;
            }
            // The code must match the requested length exactly, so 8 bytes against a MaximumLength
            // of 16 throws; raised inside the plugin's Program, the exception reaches
            // RunWorkerCompleted as Error unless the plugin catches it.
            if (_securityCodeBytes.Length != e.MaximumLength)
            {
                throw new InvalidDataException(string.Format("Security code byte array is incorrect length, length is {0} and {1} was expected", _securityCodeBytes.Length, e.MaximumLength));
            }

            // The stored array reference itself is handed over.
            e.SecurityCode = _securityCodeBytes;
        }

        private void ProgressChangedHandler(object sender, ProgressChangedEventArgs e)
        {
            // Values above 100 are clamped, so 150 reads as 100; values below 100, including
            // negatives, pass through unchanged.
            _programmingProgressInfo.ProgressPercent = e.ProgressPercentage < 100 ? e.ProgressPercentage : 100;

            if (e.UserState is PluginEventMessage)
            {
                var message = e.UserState as PluginEventMessage;

                //Set up initial messaging
                if (message.EventType == PluginEventMessage.EventTypes.Start)
                {
                    _programmingProgressInfo.Message = _useVerboseMessaging ? string.Format("Downloading {0} to {1} on {2} at {3} baud", Path.GetFileName(_fileName), _targetName, _comPortName, _baudrate) : "Downloading program to target";
                    return;
                }

                //Update detailed messages if they are supplied
                if (!string.IsNullOrEmpty(message.Description))
                {
                    _programmingProgressInfo.Message = message.Description;
                    return;
                }
            }
                //Sometimes the plug in will just put a string there, display this as a message
            else if (e.UserState is string)
            {
                _programmingProgressInfo.Message = e.UserState.ToString();
            }
        }

        private void WorkCompleteHandler(object sender, RunWorkerCompletedEventArgs e)
        {
            // Marked finished whether the run succeeded or failed; on failure the exception
            // message replaces the progress message.
            _programmingProgressInfo.ProgrammingFinished = true;

            if (e.Error != null)
            {
                _programmingProgressInfo.Message = e.Error.Message;
                _programmingProgressInfo.ErrorOccurred = true;
            }

            // Cleared so the verbose start message of a later run always uses that run's file
            // name.
            _fileName = string.Empty;
        }

        /// <summary>
        /// Provide access to the programming progress information
        /// </summary>
        /// <returns>Programming progress info</returns>
        public ProgrammingProgressInfo GetProgress()
        {
            // The struct is returned by value, so the caller's snapshot does not change as
            // programming continues.
            return _programmingProgressInfo;
        }

        /// <summary>
        /// Returns an already loaded assembly whose full name matches exactly, and otherwise
        /// searches the disk; returning null lets the runtime's load fail as usual.
        /// </summary>
        private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Trace.WriteLine(string.Format("SPFlash : CurrentDomainAssemblyResolve {0}", args.Name));

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            for (int i = 0; i < assemblies.Length; i++)
            {
                if (assemblies[i].FullName == args.Name)
                    return assemblies[i];
            }

            //Try and find the assembly on disk
            return FindAssembliesInDirectory(args.Name, ".");
        }
        /// <summary>
        /// Searches the plugin's own folder first and then the given directory, loading the first
        /// file whose assembly full name equals the requested name.
        /// </summary>
        private Assembly FindAssembliesInDirectory(string assemblyName, string directory)
        {
            Trace.WriteLine(string.Format("SPFlash : FindAssembliesInDirectory assemblyName = {0}, directory = {1}", assemblyName, directory));
            // GetDirectoryName gives an empty string for a bare file name, and such entries are
            // skipped by the emptiness check below.
            string[] folders = new[] { Path.GetDirectoryName(_pathToPlugin), directory };
            foreach (var folder in folders)
            {
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    Trace.WriteLine(string.Format("SPFlash : Checking folder {0} for assembly", folder));
                    foreach (var file in Directory.GetFiles(folder))
                    {
                        Trace.WriteLine(string.Format("SPFlash : Checking file name {0}", file));
                        try
                        {
                            var fileInfo = new FileInfo(file);

                            // Files that are not assemblies make GetAssemblyName throw, and the
                            // empty catch skips them so the search moves on to the next file.
                            if (AssemblyName.GetAssemblyName(fileInfo.FullName).FullName == assemblyName)
                            {
                                Trace.WriteLine("SPFlash : FindAssembliesInDirectory assembly found");
                                return Assembly.LoadFile(fileInfo.FullName);
                            }
                        }
                        catch
                        { }
                    }
                }
            }

            return null;
        }
        #region Implementation of ISPFlashPluginHost

        /// <summary>
        /// Register
        /// </summary>
        /// <param name="plugin"></param>
        /// <returns></returns>
        public bool Register(ISpFlashPlugin plugin)
        {
            // Accepts every plugin; the Host setter in SpFlashPlugin ignores the result.
            return true;
        }

        #endregion
    }
}
