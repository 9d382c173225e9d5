using System;

namespace SPFlash
{
    /// <summary>
    /// Event arguments for the main window's TargetChanged event
    /// </summary>
    public class TargetChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Create the event arguments for a change to the specified target
        /// </summary>
        /// <param name="targetName">The name of the newly selected target</param>
        public TargetChangedEventArgs(string targetName)
        {
            // The setter is private, so the name is fixed at construction and is stored exactly as
            // given, null included.
            TargetName = targetName;
        }

        /// <summary>
        /// Gets the name of the newly selected target
        /// </summary>
        public string TargetName { get; private set; }
    }
}
