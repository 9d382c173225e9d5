using System;
using System.Drawing;

namespace SPFlashPlugIn
{
    /// <summary>
    /// Describes a programmable SP target
    /// </summary>
    public class ProgrammableTarget
    {
        /// <summary>
        /// Describes the programming method for the target
        /// </summary>
        /// <remarks>
        /// Single cycle
        /// Target receives data and the programs when complete
        ///
        /// Cyclic
        /// Target receives and programs data continuously
        /// </remarks>
        public enum ProgrammingMethods
        {   
            /// <summary>
            /// The explicit zero makes SingleCycleOnly the default whenever ProgrammingMethod is
            /// never set, as with the protected constructor.
            /// </summary>
            SingleCycleOnly = 0, 
            CyclicProgramming
        }

        /// <summary>
        /// Describes the erasure method of the target
        /// </summary>
        /// <remarks>
        /// Fully erased
        /// Target is fully erased when a programming attempt is manafested
        ///
        /// Page erase
        /// The target erases the programmed memory blocks when programming commences
        /// </remarks>
        public enum EraseMethods
        {
            /// <summary>
            /// The explicit zero makes FullyErasedOnProgramming the default whenever EraseMethod is
            /// never set.
            /// </summary>
            FullyErasedOnProgramming = 0,
            ProgrammedBlocksErased
        }

        /// <summary>
        /// Constructor with the target's name and image
        /// </summary>
        /// <param name="name">Target name</param>
        /// <param name="image">Target image</param>
        /// <param name="availableBaudRates">Supported baud rates</param>
        /// <param name="programmingMethod">Programming method</param>
        /// <param name="eraseMethod">Erase method</param>
        /// <param name="internalUseOnly">Indicates if this target is for internal use only</param>
        /// <param name="category">Target category</param>
        public ProgrammableTarget(string name, string category, Image image, int[] availableBaudRates, 
            ProgrammingMethods programmingMethod, EraseMethods eraseMethod, bool internalUseOnly) : this()
        {
            // No argument is checked here; null or empty values are stored as given.
            Name = name;
            Category = category;
            Image = image;
            // The array reference is kept, not copied, so later changes the caller makes to the
            // array show through this property.
            AvailableBaudRates = availableBaudRates;
            ProgrammingMethod = programmingMethod;
            InternalUseOnly = internalUseOnly;
            // Assignment order does not matter, since no property depends on another. eraseMethod
            // comes before internalUseOnly in the parameter list, so positional callers must
            // follow that order.
            EraseMethod = eraseMethod;
        }

        /// <summary>
        /// Creates a target
        /// </summary>
        protected ProgrammableTarget()
        {
        }

        #region Properties

        /// <summary>
        /// Gets an image of this device
        /// </summary>
        public Image Image { get; protected set; }
        /// <summary>
        /// Gets the programmable device name
        /// </summary>
        public string Name { get; protected set; }
        /// <summary>
        /// Gets the category of this plugin
        /// </summary>
        public string Category { get; protected set; }
        /// <summary>
        /// Gets the value that indicates if this plugin is for internal use only
        /// </summary>
        public bool InternalUseOnly { get; protected set; }
        /// <summary>
        /// Gets list of available baud rates 
        /// </summary>
        public int[] AvailableBaudRates { get; protected set; }
        /// <summary>
        /// Gets or sets the programming method
        /// </summary>
        public ProgrammingMethods ProgrammingMethod { get; set; }
        /// <summary>
        /// Gets or sets the erase method for this device
        /// </summary>
        public EraseMethods EraseMethod { get; set; }

        #endregion
    }
}
