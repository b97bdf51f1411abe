/*
 * Builds a Serilog logger that writes to a timestamped file and the console at one level, and
 * records that level. InitializeSerilog returns the logger but does not assign MainLogger.
 * WriteRegistersToLog and the delete-failure path both write through MainLogger.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Events;

namespace Common
{
    public class Logger
    {
        public static LogEventLevel Level;
        public static ILogger MainLogger;

        public static ILogger InitializeSerilog(LogEventLevel level)
        {
            // The yyyy-dd-M pattern puts the day before an unpadded month.
            var now = DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss");
            var path = $"LOG_{now}.txt";
            Level = level;
            try
            {
                File.Delete(path);
            }
            catch
            {
                MainLogger.Warning("Unable to delete file by path " + path);
            }


            return new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .WriteTo.File(path, level,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollOnFileSizeLimit: true)
                .WriteTo.Console(level, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }


        public static void WriteRegistersToLog(ushort[] regs)
        {
            // Walks registers in pairs and expects an even length. With an odd length, regs[i + 1]
            // would be out of range.
            for (var i = 0; i < regs.Length; i += 2)
            {
                // Splits each register by byte. For example, 0x0305 logs input 3 and value 5.
                MainLogger.Information($"В старшем регистре [{i}] = номер входа {(byte)(regs[i] >> 8)} ма {(byte)(regs[i] & 0x00ff)}");
                MainLogger.Information($"В младшем регистре [{i + 1}] = резерв {(byte)(regs[i + 1] >> 8)} код {(byte)(regs[i + 1] & 0x00ff)}");
            }
        }
    }
}
