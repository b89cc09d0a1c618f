/*
 * Runs the configuration window's message loop on an STA thread, with visual styles turned on
 * before the window is created.
 */
using System;
using System.Windows.Forms;

namespace P3SS.ConfigUtil
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
