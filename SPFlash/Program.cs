using System;
using System.Windows.Forms;

namespace SPFlash
{
    /// <summary>
    /// SPFlash start-up
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must come before any window is created, because
            // SetCompatibleTextRenderingDefault throws once one exists. That is why the splash
            // screen is shown after them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateMainForm());
        }

        /// <summary>
        /// Show the splash screen and create the main window, which closes the splash screen once loaded
        /// </summary>
        /// <returns>The main window</returns>
        internal static Form1 CreateMainForm()
        {
            // Shown before Form1 is constructed, so it stays visible while that constructor runs.
            SplashScreen.ShowSplashScreen();
            return new Form1();
        }
    }
}
