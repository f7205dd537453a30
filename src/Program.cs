/*
 * Entry point that starts the main window on a single-threaded apartment UI thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AlvaBex
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the UI thread are shown in a message box instead of ending the
            // process, and the application keeps running.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                MessageBox.Show(e.Exception.Message, "SYRENIX Tools - error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainForm());
        }
    }
}
