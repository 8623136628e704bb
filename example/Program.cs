using System;
using calvotec;

namespace Example
{
    // Does the host program's part: shows the log file named by the first argument.
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            FrmLogDlg dialog = new FrmLogDlg();
            dialog.LogFileName = args[0];
            dialog.RefreshLog();
            dialog.ShowDialog();
        }
    }
}
