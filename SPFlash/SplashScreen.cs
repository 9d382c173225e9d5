using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using SPFlash.Properties;

namespace SPFlash
{
    /// <summary>
    /// Splash screen shown while SPFlash loads its targets
    /// </summary>
    public class SplashScreen : Form
    {
        /// <summary>
        /// Only one splash screen is tracked, and CloseForm acts on whatever this field holds.
        /// </summary>
        private static SplashScreen _splashScreen;

        /// <summary>
        /// Private, so instances come only from ShowSplashScreen.
        /// </summary>
        private SplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Size = new Size(320, 120);
            // Version.ToString(2) gives major.minor only, for example "1.4".
            Controls.Add(new Label
                             {
                                 Dock = DockStyle.Fill,
                                 TextAlign = ContentAlignment.MiddleCenter,
                                 Font = new Font(FontFamily.GenericSansSerif, 14F),
                                 Text = Resources.ApplicationName + " " +
                                        Assembly.GetExecutingAssembly().GetName().Version.ToString(2) +
                                        "\nLoading targets..."
                             });
        }

        /// <summary>
        /// Show the splash screen on the calling (user interface) thread
        /// </summary>
        public static void ShowSplashScreen()
        {
            _splashScreen = new SplashScreen();
            _splashScreen.Show();
            // The message loop is not running yet at this point, so DoEvents lets the form paint
            // before the caller goes on creating the main window.
            Application.DoEvents();
        }

        /// <summary>
        /// Close the splash screen if it is open
        /// </summary>
        public static void CloseForm()
        {
            if (_splashScreen == null) return;
            _splashScreen.Close();
            // Cleared so that a repeated call returns early instead of closing the same form
            // again.
            _splashScreen = null;
        }
    }
}
