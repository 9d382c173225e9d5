using System.Globalization;
using System.Windows.Forms;

namespace RatingTableUpdater
{
    /// <summary>
    /// Dialog for picking the drive model whose rating table is downloaded.
    /// </summary>
    internal partial class DriveModelSelectionForm : Form
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DriveModelSelectionForm"/> class.
        /// </summary>
        /// <param name="index">The rating table index listing the drive models.</param>
        /// <param name="modelCode">The drive's model code (Pr 98.61).</param>
        public DriveModelSelectionForm(RatingTableIndex index, int modelCode)
        {
            InitializeComponent();

            modelLabel.Text = string.Format(CultureInfo.CurrentCulture,
                "The drive reports model code {0} (Pr 98.61). Select the drive model:", modelCode);
            // Each item shows its FileName. nameof keeps this in step if the property is renamed.
            modelListBox.DisplayMember = nameof(DriveModelEntry.FileName);
            foreach (var entry in index.DriveModels.Entries)
            {
                modelListBox.Items.Add(entry);
            }

            // With an empty index nothing is selected, so SelectedEntry stays null even when OK is
            // pressed.
            if (modelListBox.Items.Count > 0)
            {
                modelListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Gets the drive model selected.
        /// </summary>
        /// <value>
        /// The selected entry.
        /// </value>
        public DriveModelEntry SelectedEntry
        {
            // Null when no item is selected.
            get { return modelListBox.SelectedItem as DriveModelEntry; }
        }
    }
}
