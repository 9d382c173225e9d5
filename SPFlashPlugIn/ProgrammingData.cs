using System.IO.Ports;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Describes the programming settings
    /// </summary>
    public class ProgrammingData
    {
        /// <summary>
        /// Gets or sets the serial port object
        /// </summary>
        public SerialPort SerialPort { get; set; }
        /// <summary>
        /// Gets or sets the programming data baud rate
        /// </summary>
        public int ProgrammingBaudRate { get; set; }
        /// <summary>
        /// Gets the file to be used in the programming process
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Gets the duration in seconds between connection attempts
        /// </summary>
        public int ConnectionTimeOut { get; set; }
        /// <summary>
        /// Indicates if program data messages will be visible in the terminal window
        /// </summary>
        public bool UseVerboseMessaging { get; set; }
        /// <summary>
        /// Gets the target name
        /// </summary>
        public string TargetName { get; set; }
        /// <summary>
        /// Indicates if a full erase is to be performed
        /// </summary>
        public bool PerformFullErase { get; set; }
        /// <summary>
        /// Indicates that the programming should continue indefinitely for multiple target devices until stopped
        /// </summary>
        public bool CyclicProgramming { get; set; }
        /// <summary>
        /// Indicates that a range is defined within the programming data and forms the only segment of data for programming 
        /// </summary>
        public bool ProgramRangeDefined { get; set; }
        /// <summary>
        /// Gets the program data start address
        /// </summary>
        public int ProgramStartAddress { get; set; }
        /// <summary>
        /// Gets the program data end address
        /// </summary>
        public int ProgramEndAddress { get; set; }
    }
}
