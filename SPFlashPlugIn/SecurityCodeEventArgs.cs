using System.Collections;
using System.ComponentModel;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Event arguments for the PlugInProgrammingEvent SecurityCodeRequired event
    /// </summary>
    public class SecurityCodeEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Gets or sets the security code; set by the event handler (external to the plugin dll)
        /// </summary>
        public byte[] SecurityCode { get; set; }

        /// <summary>
        /// Gets or sets the maximum size of the security code; set by the event raising (internally )
        /// </summary>
        public int MaximumLength { get; set; }

        /// <summary>
        /// SecurityCode is compared element by element, and two nulls count as equal. Cancel is not
        /// compared.
        /// </summary>
        public bool Equals(SecurityCodeEventArgs other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return StructuralComparisons.StructuralEqualityComparer.Equals(other.SecurityCode, SecurityCode) && other.MaximumLength == MaximumLength;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact type, so a derived instance never equals this one.
            if (obj.GetType() != typeof (SecurityCodeEventArgs)) return false;
            return Equals((SecurityCodeEventArgs) obj);
        }

        public override int GetHashCode()
        {
            // Both inputs are settable, so the hash changes if either is changed while the
            // instance sits in a hashed collection.
            return (StructuralComparisons.StructuralEqualityComparer.GetHashCode(SecurityCode) * 397) ^ MaximumLength;
        }
    }
}
