using System.Windows.Forms;

namespace RatingTableUpdater
{
    /// <summary>
    /// Dialog asking for the drive's serial slave address and whether a KI-485 adapter is used.
    /// </summary>
    public partial class DriveAddressForm : Form
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DriveAddressForm"/> class.
        /// </summary>
        public DriveAddressForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the drive's slave address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public int Address
        {
            // The designer limits the value to 1..247 in whole steps, so this cast never drops a
            // fraction.
            get { return (int) addressUpDown.Value; }
            // Values outside 1..247 make NumericUpDown throw ArgumentOutOfRangeException instead
            // of being clamped.
            set { addressUpDown.Value = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a KI-485 adapter is used.
        /// </summary>
        /// <value>
        /// <c>true</c> if a KI-485 adapter is used; otherwise, <c>false</c>.
        /// </value>
        public bool UsingKi485Adapter
        {
            get { return ki485CheckBox.Checked; }
            set { ki485CheckBox.Checked = value; }
        }
    }
}
