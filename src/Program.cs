/*
 * Starts the desktop app: configures Windows Forms, then runs MainForm until its window closes.
 */
using System;
using System.Windows.Forms;

namespace StepGeomChecker
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
