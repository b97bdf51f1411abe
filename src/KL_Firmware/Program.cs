using System;
using System.Text;
using System.Windows.Forms;
using Common;
using Serilog.Events;

namespace KL_Firmware
{
    internal static class Program
    {
        public const string Version = "0.6.006";       // Версия программы

        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Logger.MainLogger = Logger.InitializeSerilog(LogEventLevel.Verbose);
            Logger.MainLogger.Information("Application started");
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#if NETCOREAPP
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainWindow());
            }
            catch (Exception e)
            {
                MessageBox.Show("Информация для отладки:\r\n" + e.Message + "\r\n\r\n" + e.StackTrace, "Ошибка",
                    MessageBoxButtons.OK);
                Logger.MainLogger.Fatal("Program closed unexpectedly");
                Logger.MainLogger.Fatal(e.Message);
                Logger.MainLogger.Fatal(e.StackTrace);
            }
        }
    }
}
