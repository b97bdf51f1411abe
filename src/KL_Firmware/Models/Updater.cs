/*
 * Drives a firmware update of one device over Modbus. It reads the version table and state
 * registers with retries, builds the table of parts to patch from the device's checked items minus
 * those with reported errors, writes it, and issues start and stop commands. Run chains these in
 * order: ParseWhatToUpdate, WriteFirmwareToUpdate, StartUpdateCommand, then repeated
 * ReadFirmwareStates polling until patching ends. The static overloads let callers read or stop a
 * device by address without an Updater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using Enums;
using KL;
using KL_Firmware.Common;
using static Common.Logger;
using KL_Firmware.Enums;
using Modbus.Device;

namespace KL_Firmware.Models
{
    public class Updater
    {
        public Updater(IModbusSerialMaster modbus, IDevice device, FirmwareMode mode)
        {
            Mode = mode;
            _modbus = modbus;
            Device = device;
        }

        public FirmwareMode Mode;
        private IModbusSerialMaster _modbus;
        public IDevice Device { get; }
        /// <summary>
        /// Instance overload that uses this updater's Modbus master, device address and Mode.
        /// </summary>
        public FirmwareVersions ReadFirmwareVersions()
        {
            return ReadFirmwareVersions(_modbus, Device.Address, Mode);
        }

        /// <summary>
        /// Чтение таблицы версий
        /// </summary>
        /// <param name="modbus"></param>
        /// <param name="address"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static FirmwareVersions ReadFirmwareVersions(IModbusSerialMaster modbus, byte address, FirmwareMode mode)
        {
            // KL mode reads 21 registers from the KL version table and BKU mode reads 2 from the
            // BKU one; the count has to supply enough bytes for the indexes that
            // FirmwareVersions.Parse reads in that mode.
            ushort start = (ushort) (mode == FirmwareMode.KL
                ? FirmwareRegs.VersionTableStart
                : FirmwareRegs.VersionTableStartBku);
            ushort count = (ushort) (mode == FirmwareMode.KL ? 21 : 2);
            // Up to 15 attempts with a 300 ms pause after each failure, about 4.5 seconds of
            // waiting, before logging an error and returning null.
            var attempts = 0;
            do
            {
                (ushort[] regs, ModbusError error) = ModbusHelper.ReadRegisters(
                    modbus,
                    address,
                    start,
                    count,
                    false);
                if (error == ModbusError.None)
                {
                    return new FirmwareVersions(mode).Parse(regs);
                }

                attempts++;
                Thread.Sleep(300);
            } while (attempts < 15);

            MainLogger.Error("Ошибка чтения имеющихся прошивок");
            return null;
        }

        public FirmwareState ReadFirmwareStates(CancellationToken ct)
        {
            return ReadFirmwareStates(ct, _modbus, Device.Address, Mode);
        }

        /// <summary>
        /// Чтение регистров состояния прошивки
        /// </summary>
        /// <param name="ct"></param>
        /// <param name="modbus"></param>
        /// <param name="klAddress"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public static FirmwareState ReadFirmwareStates(CancellationToken ct, IModbusSerialMaster modbus, byte klAddress,
            FirmwareMode mode)
        {
            // Same retry pattern, but cancellation is checked before each attempt and after each
            // pause and returns null at once, so a null result alone does not tell cancellation
            // from read failure.
            var attempts = 0;
            do
            {
                if (ct.IsCancellationRequested) return null;
                if (mode == FirmwareMode.BKU)
                {
                    (ushort[] regs, ModbusError error) = ModbusHelper.ReadRegisters(
                        modbus,
                        klAddress,
                        (ushort) FirmwareRegs.StateTableBku,
                        1,
                        false);
                    if (error == ModbusError.None)
                    {
                        return new FirmwareState(mode).Parse(regs);
                    }
                }
                else
                {
                    // KL mode needs two reads, 64 registers from the state table and 62 from a
                    // second block, and both must succeed in the same attempt. They are joined in
                    // that order before parsing; if either fails, the whole attempt repeats.
                    var (regs1, error1) = ModbusHelper.ReadRegisters(
                        modbus,
                        klAddress,
                        (ushort) FirmwareRegs.StateTable,
                        64,
                        false);
                    var (regs2, error2) = ModbusHelper.ReadRegisters(
                        modbus,
                        klAddress,
                        31164,
                        62,
                        false);
                    if (error1 == ModbusError.None && error2 == ModbusError.None)
                    {
                        return new FirmwareState(mode).Parse(Bytes.Combine(regs1, regs2));
                    }
                }

                attempts++;
                Thread.Sleep(300);
                if (ct.IsCancellationRequested) return null;
            } while (attempts < 15);

            MainLogger.Error("Ошибка чтения состояний для процесса прошивки");
            return null;
        }

        /// <summary>
        /// Создание таблицы, содержащей все адреса, подлежащие прошивке
        /// </summary>
        /// <param name="errors">Словарь с адресами и списками типов МА, в адресах которых указаны ошибки
        /// при чтении таблицы версий.</param>
        /// <param name="errorsCrc">Словарь с адресами и списками типов МА, в адресах которых указаны ошибки чтения
        /// контрольной суммы.</param>
        /// <returns></returns>
        public FirmwareToUpdate ParseWhatToUpdate(Dictionary<byte, IList<string>> errors,
            Dictionary<byte, IList<string>> errorsCrc)
        {
            // Null error tables are treated as empty, so every checked item is selected.
            errors ??= new Dictionary<byte, IList<string>>();
            errorsCrc ??= new Dictionary<byte, IList<string>>();
            if (Mode == FirmwareMode.BKU)
            {
                throw new NotImplementedException("Запуск прошивки не поддерживается для режима БКУ");
            }

            var klAddress = Device.Address;
            // Device must be a Kl, otherwise this cast throws InvalidCastException.
            var source = (Kl) Device;
            var ftu = new FirmwareToUpdate(Mode);

            // An item is selected only if it is checked and its name is absent from both error
            // lists for this KL address. The KL is looked up as "КЛ-И", the loader as "Загрузчик
            // КЛ", and each MA by its type name, so one listed MA type excludes every checked MA
            // of that type.
            if (source.IsChecked)
            {
                if (!errors.ContainsKey(klAddress) || !errors[klAddress].Contains("КЛ-И"))
                {
                    if (!errorsCrc.ContainsKey(klAddress) || !errorsCrc[klAddress].Contains("КЛ-И"))
                    {
                        ftu.KlUpdate = true;
                    }
                }
            }

            if (source.IsLoaderChecked)
            {
                if (!errors.ContainsKey(klAddress) || !errors[klAddress].Contains("Загрузчик КЛ"))
                {
                    if (!errorsCrc.ContainsKey(klAddress) || !errorsCrc[klAddress].Contains("Загрузчик КЛ"))
                    {
                        ftu.KlLoaderUpdate = true;
                    }
                }
            }

            foreach (var addr in source.CheckedMas)
            {
                if (!errors.ContainsKey(klAddress) || !errors[klAddress].Contains(source.GetMaType(addr)))
                {
                    if (!errorsCrc.ContainsKey(klAddress) || !errorsCrc[klAddress].Contains(source.GetMaType(addr)))
                    {
                        ftu.MaUpdate[addr] = true;
                    }
                }
            }

            return ftu;
        }

        public void StartUpdateCommand(bool isParallel)
        {
            MainLogger.Information("Команда старта прошивки");
            // The command register takes 1 to start a sequential update, 2 a parallel
            // one, and 3 stops.
            ModbusHelper.WriteRegister(_modbus, Device.Address, (ushort) FirmwareRegs.Command,
                (ushort) (isParallel ? 2 : 1));
        }

        /// <summary>
        /// Запись таблицы адресов, подлежащих прошивке
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool WriteFirmwareToUpdate(FirmwareToUpdate data)
        {
            if (ModbusHelper.WriteRegisters(_modbus, Device.Address, (ushort) FirmwareRegs.PatchTable,
                data.ToRaw()) == ModbusError.None)
            {
                return true;
            }

            MainLogger.Error("Ошибка записи таблицы адресов подлежащих прошивке");
            return false;
        }

        /// <summary>
        /// Запуск прошивки и чтение состояний раз в секунду, пока есть блоки в очереди или в процессе;
        /// после отмены читаются последние состояния, без отмены КЛ сбрасывается, если так настроено
        /// </summary>
        public FirmwareState Run(Dictionary<byte, IList<string>> errors, Dictionary<byte, IList<string>> errorsCrc,
            bool isParallel, CancellationToken ct, Action<FirmwareState, TimeSpan?> onState)
        {
            // If the table write fails, returns null before the start command is sent.
            if (!WriteFirmwareToUpdate(ParseWhatToUpdate(errors, errorsCrc))) return null;
            StartUpdateCommand(isParallel);

            FirmwareState state;
            // Runs until a read returns null, on cancellation or after 15 failed attempts, or
            // until the break below; onState gets each state along with the fourth item of the
            // remaining-time read.
            while ((state = ReadFirmwareStates(ct)) != null)
            {
                onState(state, _modbus.ReadPatchingTimeRemaining(Device.Address).Item4);
                // Parts still queued keep the loop running even when nothing is in progress; it
                // ends only when nothing runs and neither the KL, its loader nor any MA is queued.
                if (!state.IsPatchingInProgress() && state.KlState != FirmwareStateEnum.NotYetPatched &&
                    state.KlLoaderState.State != FirmwareStateEnum.NotYetPatched &&
                    state.MaStates.Values.All(ma => ma.State != FirmwareStateEnum.NotYetPatched)) break;
                // Waits one second between polls but wakes as soon as ct is cancelled.
                ct.WaitHandle.WaitOne(1000);
            }

            if (ct.IsCancellationRequested)
            {
                // After cancellation the last state is read with a token that cannot be cancelled,
                // so callers still receive the final status, reported with no remaining time.
                state = ReadFirmwareStates(CancellationToken.None);
                if (state != null) onState(state, null);
            }
            else if (Configuration.ResetKlAfterPatching)
            {
                // Reached whenever the token was not cancelled, including when the loop ended
                // after failed reads and state is null.
                _modbus.ResetKl(Device.Address);
            }

            MainLogger.Information($"Прошивка КЛ {Device.Address} завершена");
            return state;
        }

        /// <summary>
        /// Static so a device can be stopped by address without an Updater instance.
        /// </summary>
        public static void StopUpdateCommand(IModbusSerialMaster modbus, byte klAddress)
        {
            MainLogger.Information("Команда остановки прошивки");
            ModbusHelper.WriteRegister(modbus, klAddress, (ushort) FirmwareRegs.Command, 3);
        }
    }
}
