/*
 * Test fixture that runs KlDevice.exe under mono behind a pseudo-terminal made by socat, then
 * opens that terminal with the program's own OpenPort and CreateModbusMaster, so tests talk to it
 * as the main window would. The static constructor installs a logger and no-op Modbus callbacks
 * before any Line is made, and the device program's stderr is gathered into Log for tests to
 * search. Dispose closes the port and then kills socat.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Common;
using KL_Firmware.Common;
using Modbus.Device;
using Serilog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KL_Firmware.Tests
{
    /// <summary>
    /// The line with the device stand-in under socat, opened as the main window opens it.
    /// </summary>
    public sealed class Line : IDisposable
    {
        private readonly Process _socat;
        private readonly System.Text.StringBuilder _log = new System.Text.StringBuilder();

        public SerialPort Port { get; }

        public ModbusSerialMaster Modbus { get; }

        static Line()
        {
            // Logger and the ModbusHelper callbacks are static and shared by every test, which is
            // also why parallel test runs are turned off above.
            Logger.MainLogger = new LoggerConfiguration().CreateLogger();
            ModbusHelper.RxCallback = (sender, e) => { };
            ModbusHelper.TxCallback = (sender, e) => { };
            ModbusHelper.ErrorCallback = (sender, e) => { };
        }

        public Line() : this("kl:1:1,1,8,10/4,0,7 kl:2:4,18,7 bku:5")
        {
        }

        internal Line(string devices)
        {
            var link = Path.Combine(Path.GetTempPath(), $"kl_line_{Guid.NewGuid():N}");
            var device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KlDevice.exe");
            // Colons and commas in the device list are escaped with a backslash because socat
            // would otherwise read them as its own address separators inside the EXEC command.
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={link} EXEC:\"mono {device} {devices.Replace(":", "\\:").Replace(",", "\\,")}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // The handler runs on another thread than the readers of Log, so every access to _log
            // takes its lock.
            _socat.ErrorDataReceived += (sender, e) => { lock (_log) _log.AppendLine(e.Data); };
            _socat.BeginErrorReadLine();
            // Waits at most 100 × 50 ms = 5 s for socat to create the link, then goes on whether
            // or not it exists.
            for (var i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
            // The stand-in starts under mono after the link is made.
            Thread.Sleep(1500);

            Port = CommonFunctions.OpenPort(link);
            Modbus = CommonFunctions.CreateModbusMaster(Port);
        }

        /// <summary>
        /// What the stand-in has logged so far.
        /// </summary>
        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public void Dispose()
        {
            Port.Close();
            if (!_socat.HasExited) _socat.Kill();
        }
    }
}
