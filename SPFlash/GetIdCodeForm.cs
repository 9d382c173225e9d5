using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace SPFlash
{
    /// <summary>
    /// Asks the user for the security (ID) code a target needs, as hexadecimal bytes
    /// </summary>
    public class GetIdCodeForm : Form
    {
        /// <summary>
        /// Both are fields because the TextChanged handler and CodeBytes read them after
        /// construction.
        /// </summary>
        private readonly TextBox _codeTextBox;
        private readonly Button _okButton;

        /// <summary>
        /// Create the form for a code of the specified number of bytes
        /// </summary>
        /// <param name="maximumLength">The number of bytes in the code</param>
        public GetIdCodeForm(int maximumLength)
        {
            Text = "Security Code Required";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(330, 110);
            // Each byte takes two hex digits, so MaxLength is exactly the length CodeBytes
            // requires. Upper casing lets the user type either case.
            _codeTextBox = new TextBox
                               {
                                   Location = new Point(12, 35),
                                   Width = 306,
                                   MaxLength = maximumLength * 2,
                                   CharacterCasing = CharacterCasing.Upper,
                                   Font = new Font(FontFamily.GenericMonospace, 10F)
                               };
            // It starts disabled and is enabled only while CodeBytes parses, so OK can close the
            // dialog only with a complete code.
            _okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(162, 75), Enabled = false };
            var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(243, 75) };
            // This runs on every edit. For example, a 4-byte code needs 8 digits, so OK stays
            // disabled at 7.
            _codeTextBox.TextChanged += delegate { _okButton.Enabled = CodeBytes != null; };
            Controls.Add(new Label
                             {
                                 Location = new Point(12, 12),
                                 AutoSize = true,
                                 Text = String.Format("Enter the target's security code ({0} bytes, hexadecimal):", maximumLength)
                             });
            Controls.Add(_codeTextBox);
            Controls.Add(_okButton);
            Controls.Add(cancelButton);
            AcceptButton = _okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Gets the code entered, or null while the text is not the full number of hexadecimal bytes
        /// </summary>
        public byte[] CodeBytes
        {
            get
            {
                var text = _codeTextBox.Text;
                // A partly typed code returns null, not a shorter array. For example,
                // maximumLength 2 needs "1A2B", which gives {0x1A, 0x2B}.
                if (text.Length != _codeTextBox.MaxLength) return null;
                var code = new byte[text.Length / 2];
                // AllowHexSpecifier accepts no sign, prefix or whitespace, so any pair that is not
                // hex, such as "G1", gives null.
                for (int i = 0; i < code.Length; i++)
                    if (!Byte.TryParse(text.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code[i]))
                        return null;
                return code;
            }
        }
    }
}
