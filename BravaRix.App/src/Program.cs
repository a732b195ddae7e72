/*
 * Runs MainForm in a Windows Forms message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace BravaRix.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
