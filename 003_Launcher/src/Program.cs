using System;
using System.Windows.Forms;
using Library;

namespace Launcher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Relative paths in the settings (ServerListFile) sit beside the program.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Load keeps the defaults of missing entries; Save writes them so the file can be edited.
            ConfigReader.Load();
            ConfigReader.Save();

            Application.Run(new ServerListForm());
        }
    }
}
