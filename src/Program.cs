using System;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    static class Program
    {
        // The licence check comes first: when it says no, the program ends before any window.
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (!License.EnsureActivated()) return;
            Application.Run(new MainForm());
        }
    }
}
