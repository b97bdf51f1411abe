/*
 * Helpers for Modbus RTU work over serial ports. GetPorts lists COM ports and marks each one busy
 * when it cannot be opened. OpenPort opens a port with fixed line settings, and CreateModbusMaster
 * wraps that port in a master. FindDevice uses the master to read an address's type registers and
 * builds a Kl or Bku device from them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using Modbus.Device;
using KL_Firmware.Common;
using KL_Firmware.Enums;
using KL_Firmware.Models;

namespace Common
{
    public static class CommonFunctions
    {
        public static string GetCurrentTime()
        {
            return DateTime.Now.ToString("HH:mm:ss");
        }


        public static IEnumerable<Port> GetPorts()
        {
            IList<Port> ports = new List<Port>();
            // Entry 0 is a non-busy placeholder that names no real port. Later Ids equal list
            // position, so the first real port gets Id 1.
            ports.Add(new Port(0, "Не подключен", false));
            foreach (var portName in SerialPort.GetPortNames())
            {
                // Pumps the UI message queue between probes, because opening ports can be slow.
                Application.DoEvents();
                SerialPort port = null;
                try
                {
                    port = new SerialPort(portName);
                    // A successful open is the only test of availability. Any exception falls to
                    // the catch and marks the port busy.
                    port.Open();
                    ports.Add(new Port(ports.Count, portName, false));
                }
                catch
                {
                    ports.Add(new Port(ports.Count, portName, true));
                }
                finally
                {
                    // Closes the probe so the port stays free. The port is null if the constructor
                    // threw.
                    port?.Close();
                }
            }

            return ports;
        }


        public static SerialPort OpenPort(string portName)
        {
            // Uses 19200 baud, no parity, 8 data bits and two stop bits. The device must use the
            // same settings.
            var port = new SerialPort(portName, 19200, Parity.None, 8, StopBits.Two);
            port.Open();
            return port;
        }


        public static ModbusSerialMaster CreateModbusMaster(SerialPort port)
        {
            var master = ModbusSerialMaster.CreateRtu(port);
            // With zero retries a failed request is reported once, after the 150 ms read timeout,
            // instead of being repeated.
            master.Transport.Retries = 0;
            master.Transport.WaitToRetryMilliseconds = 300;
            master.Transport.ReadTimeout = 150;
            master.Transport.WriteTimeout = 150;
            master.Transport.SlaveBusyUsesRetryCount = false;
            return master;
        }


        public static IDevice FindDevice(IModbusSerialMaster mb, byte address)
        {
            var typeResult = ModbusHelper.ReadRegisters(mb, address, (ushort)Enums.KlRegs.TYPE, 2, true);
            // The loader version is read before the type check; if it fails, 255 is passed to the
            // device constructors instead.
            var loaderResult = ModbusHelper.ReadRegisters(mb, address, (ushort)FirmwareRegs.LoaderVersion, 1, true);
            // Any error on the type read means no device is created.
            if (typeResult.Item2 != Enums.ModbusError.None) return null;

            // The low byte of the first TYPE register is the type, and the low byte of the second
            // is the version. For example, 0x0105 gives 5.
            var type = (byte)(typeResult.Item1[0] & 0xff);
            var version = (byte)(typeResult.Item1[1] & 0xff);

            if (type == Constants.KlAiType)
            {
                return new KL.Kl(loaderResult.Item1 == null ? (byte)255 : (byte)(loaderResult.Item1[0] & 0xff), address, type, version);
            }

            if (type == Constants.BkuType)
            {
                return new Bku(loaderResult.Item1 == null ? (byte)255 : (byte)(loaderResult.Item1[0] & 0xff), address, type, version);
            }

            // An unsupported type is reported to the user and yields null, the same as a read
            // failure.
            MessageBox.Show($"Устройство с типом {type} не поддерживается и не будет добавлено", "Неподдерживаемое устройство");
            return null;
        }
    }
}
