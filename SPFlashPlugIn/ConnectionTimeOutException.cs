using System;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Summary description for ConnectionTimeOutException.
    /// </summary>
    public class ConnectionTimeOutException : Exception
    {
        /// <summary>
        /// Passes the message straight to Exception; no inner exception is kept.
        /// </summary>
        public ConnectionTimeOutException(string message)
            : base(message)
        {
        }
    }
}
