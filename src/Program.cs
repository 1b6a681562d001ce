/*
 * Starts the Windows Forms application once per named mutex: a second launch shows a warning and
 * exits, otherwise logging is configured and FormMain runs until closed.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

namespace LanmeDex.SuperbotMini.BiSaiBan
{
    static class Program
    {
        private static Mutex _mutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [STAThread]
        static void Main()
        {
            // Requests initial ownership of the named mutex; createdNew is false when the name
            // already exists, as when another running instance holds it.
            _mutex = new Mutex(true, "{AF8F4FC1-C947-4D03-A940-1E10F6890A99}", out bool createdNew);
            if (!createdNew)
            {
                // Exit the program if it is already running.
                ShowAlert("A instance is already running!");
                return;
            }

            // Configured before FormMain is created so logging works from startup.
            Logger.SetLog4NetConfiguration();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
            // Keeps the mutex reachable until Run returns, so the name stays claimed for the whole
            // session.
            GC.KeepAlive(_mutex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowAlert(string message)
        {
            MessageBox.Show(message, "Program Already Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

    }
}
