using static Common.Logger;
using Enums;
using Modbus.Device;

namespace KL_Firmware.Common
{
    public static class KlModbusExtensions
    {
        /// <summary>
        /// Reads three registers starting at 31227: a raw value, then two second counts returned as
        /// TimeSpans. All three are null on any error.
        /// </summary>
        public static (ModbusError, int?, System.TimeSpan?, System.TimeSpan?) ReadPatchingTimeRemaining(this IModbusSerialMaster modbusMaster, byte klAddress)
        {
            const ushort addressLast = 31227;
            
            var (registers, error) = modbusMaster.ReadRegisters(klAddress, addressLast, 3);

            return (error,
                error == ModbusError.None ? registers[0] : (int?) null,
                error == ModbusError.None ? System.TimeSpan.FromSeconds(registers[1]) : (System.TimeSpan?) null,
                error == ModbusError.None ? System.TimeSpan.FromSeconds(registers[2]) : (System.TimeSpan?) null);
        }

        /// <summary>
        /// Writes 0x0001, 0x0000 to 0x1466. A failure is only logged and returned; the caller
        /// decides what to do next.
        /// </summary>
        public static ModbusError ResetKl(this IModbusSerialMaster modbusSerialMaster, byte klAddress)
        {
            var error = modbusSerialMaster.WriteRegisters(klAddress, 0x1466, new ushort[] {0x0001, 0x0000});

            if (error != ModbusError.None)
            {
                MainLogger.Error($"Не удалось сбросить КЛ {klAddress}! Необходимо сбросить КЛ нажатием кнопки или вручную");
            }

            return error;
        }
        
        /// <summary>
        /// Does nothing on the device and always reports success, so callers cannot detect that no
        /// BKU reset took place.
        /// </summary>
        public static ModbusError ResetBku(this IModbusSerialMaster modbusSerialMaster, byte address)
        {
            MainLogger.Warning("Попытка сбросить БКУ - мы так пока не умеем");
            return ModbusError.None;
        }
    }
}
