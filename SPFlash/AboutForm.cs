/*
 * Builds the about dialog entirely in code as a fixed, centred dialog. It shows the application
 * name from the resources and the executing assembly's version in one label, with a single OK
 * button.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SPFlash.Properties;

namespace SPFlash
{
    /// <summary>
    /// About box: application name and version
    /// </summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// Create the about box
        /// </summary>
        public AboutForm()
        {
            Text = "About " + Resources.ApplicationName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The chained assignment sets all three properties to false.
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 110);
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(213, 75) };
            // The "\n" puts the version text on a second line of the label.
            Controls.Add(new Label
                             {
                                 Location = new Point(12, 12),
                                 Size = new Size(276, 55),
                                 Text = Resources.ApplicationName + "\nVersion " +
                                        Assembly.GetExecutingAssembly().GetName().Version
                             });
            Controls.Add(okButton);
            // The one button serves as both accept and cancel button, so Enter and Escape both
            // close the dialog with DialogResult.OK.
            AcceptButton = CancelButton = okButton;
        }
    }
}
