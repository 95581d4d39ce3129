using System;
using System.Windows.Forms;

namespace FnTransfer
{
    internal static class Program
    {
        /// <summary>
        /// Точка входа: создает журнал и окружение приложения и запускает мастер выгрузки.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Logger is created first. If the log file cannot be opened, its constructor
            // throws before any window appears.
            Application.Run(new MainForm(new AppEnvironment(new Logger())));
        }
    }
}
