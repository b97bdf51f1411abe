using static Common.Logger;
using Enums;
using KL_Firmware.Enums;
using Modbus.Device;

namespace KL_Firmware.Common
{
    public static class KlModbusExtensions
    {
        /// <summary>
        /// Reads three registers starting at PatchingDataStart: a raw value, then two second counts returned as
        /// TimeSpans. All three are null on any error.
        /// </summary>
        public static (ModbusError, int?, System.TimeSpan?, System.TimeSpan?) ReadPatchingTimeRemaining(this IModbusSerialMaster modbusMaster, byte klAddress)
        {
            var (registers, error) = modbusMaster.ReadRegisters(klAddress, (ushort) FirmwareRegs.PatchingDataStart, 3);

            return (error,
                error == ModbusError.None ? registers[0] : (int?) null,
                error == ModbusError.None ? System.TimeSpan.FromSeconds(registers[1]) : (System.TimeSpan?) null,
                error == ModbusError.None ? System.TimeSpan.FromSeconds(registers[2]) : (System.TimeSpan?) null);
        }

        /// <summary>
        /// Writes 0x0001, 0x0000 to the command register. A failure is only logged and returned; the caller
        /// decides what to do next.
        /// </summary>
        public static ModbusError ResetKl(this IModbusSerialMaster modbusSerialMaster, byte klAddress)
        {
            var error = modbusSerialMaster.WriteRegisters(klAddress, (ushort) MaRegs.COMMANDS, new ushort[] {0x0001, 0x0000});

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
