using System;
using System.Windows.Forms;

namespace TerminalInstallClient
{
    static class Program
    {
        /// <summary>
        /// The optional first argument is the profile name, which picks the data folder.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                AppCore.SetProfileName(args[0]);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
