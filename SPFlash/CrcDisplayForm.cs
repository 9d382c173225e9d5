using System.Drawing;
using System.Windows.Forms;

namespace SPFlash
{
    /// <summary>
    /// Shows the CRC of the current firmware file in a large, copyable font
    /// </summary>
    public class CrcDisplayForm : Form
    {
        private readonly TextBox _crcTextBox;

        /// <summary>
        /// Create the form showing the specified CRC
        /// </summary>
        /// <param name="crc">The CRC text to show</param>
        public CrcDisplayForm(string crc)
        {
            Text = "Firmware file CRC";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 100);
            // A read-only text box lets the CRC be selected and copied. Width 236 leaves 12-pixel
            // margins in the 260-wide client area.
            _crcTextBox = new TextBox
                              {
                                  ReadOnly = true,
                                  Location = new Point(12, 12),
                                  Width = 236,
                                  TextAlign = HorizontalAlignment.Center,
                                  Font = new Font(FontFamily.GenericMonospace, 20F)
                              };
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(173, 65) };
            Controls.Add(_crcTextBox);
            Controls.Add(okButton);
            // Enter and Escape both close the dialog through the OK button, so it always returns
            // DialogResult.OK.
            AcceptButton = CancelButton = okButton;
            // Must come after the text box is created, since the setter writes into it.
            CRC = crc;
        }

        /// <summary>
        /// Gets or sets the CRC shown
        /// </summary>
        public string CRC
        {
            get { return _crcTextBox.Text; }
            set { _crcTextBox.Text = value; }
        }
    }
}
