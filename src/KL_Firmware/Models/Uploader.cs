/*
 * Uploads firmware images from a Zip archive to each КЛ over Modbus. For every КЛ it gathers the
 * checked types the archive holds and skips each one whose version already reads back equal to the
 * archive's with a valid checksum. It sends the rest one after another, then reads the versions
 * again to sort failures into the two error dictionaries. Sending a type writes a preamble, then
 * 128-byte packets, each followed by reading which packet the КЛ asks for next. On a failed write
 * ErrorChoice picks retry, skip or cancel, and cancel stops the whole upload at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common;
using Enums;
using KL;
using KL_Firmware.Common;
using KL_Firmware.Enums;
using Modbus.Device;
using NullFX.CRC;
using static Common.Logger;

namespace KL_Firmware.Models
{
    /// <summary>
    /// Загрузка прошивок из архива в КЛ
    /// </summary>
    public class Uploader
    {
        private const int PacketSize = 128;

        private readonly IModbusSerialMaster _modbus;
        private readonly Zip _zip;

        /// <summary>
        /// Прогресс загрузки
        /// </summary>
        public event EventHandler<UploadProgressEventArgs> Progress;

        /// <summary>
        /// Выбор пользователя при ошибке: повторить, пропустить тип или отменить загрузку
        /// </summary>
        public Func<MaSendState, string, SendDialogResult> ErrorChoice;

        public Uploader(IModbusSerialMaster modbus, Zip zip)
        {
            _modbus = modbus;
            _zip = zip;
        }

        /// <summary>
        /// Загрузка в каждый КЛ прошивок, нужных его отмеченным блокам
        /// </summary>
        /// <param name="errors">Типы, которые не загрузились или загрузились с другой версией</param>
        /// <param name="errorsCrc">Типы, чья прошивка в КЛ не прошла проверку контрольной суммы</param>
        public SendDialogResult Upload(IEnumerable<Kl> kls, Dictionary<byte, IList<string>> errors,
            Dictionary<byte, IList<string>> errorsCrc)
        {
            // Starts as NoErrors and becomes Ignore once any type is skipped; a later success
            // never resets it.
            var result = SendDialogResult.NoErrors;
            foreach (var kl in kls)
            {
                var types = new List<string>();
                if (kl.IsChecked) types.Add(CommonTypes.KlCommonType);
                if (kl.IsLoaderChecked) types.Add(CommonTypes.LoaderCommonType);
                types.AddRange(kl.CheckedMas.Select(kl.GetMaType));
                // Distinct drops a type named by several МА; types missing from the archive are
                // dropped silently and never reach the error dictionaries.
                var states = types.Distinct().Where(_zip.ContainsFirmware)
                    .Select(type => new MaSendState(kl.Address, type)).ToList();

                // Read before sending so types already in place can be skipped; a null result
                // means every selected type is sent.
                var versions = Updater.ReadFirmwareVersions(_modbus, kl.Address, FirmwareMode.KL);
                foreach (var state in states)
                {
                    // Both the version and the validity flag must match, so a type at the archive
                    // version whose checksum failed is sent again.
                    if (versions != null && GetVersion(versions, state.MaType) == (_zip.GetVersion(state.MaType), true))
                    {
                        state.State = SendState.AlreadySent;
                        MainLogger.Information($"КЛ {kl.Address}: прошивка {state.MaType} версии {_zip.GetVersion(state.MaType)} уже загружена");
                        OnProgress(state, 100, "уже загружена");
                        continue;
                    }

                    // Send returns false only when the user cancels; the upload then ends without
                    // the final version check for this КЛ.
                    if (!Send(state))
                    {
                        return SendDialogResult.Cancel;
                    }

                    if (state.State == SendState.Ignored) result = SendDialogResult.Ignore;
                }

                // Read again after all types of this КЛ, so every type, the already loaded ones
                // too, is checked against what the device now reports.
                versions = Updater.ReadFirmwareVersions(_modbus, kl.Address, FirmwareMode.KL);
                foreach (var state in states)
                {
                    // A failed read counts as version -1 with an invalid checksum.
                    var (version, isValid) = versions == null ? (-1, false) : GetVersion(versions, state.MaType);
                    // Skipped or mismatching types go to errors; only a type with the right
                    // version but an invalid checksum goes to errorsCrc, so a type lands in at
                    // most one of them.
                    if (state.State == SendState.Ignored || version != _zip.GetVersion(state.MaType))
                    {
                        AddError(errors, kl.Address, state.MaType);
                    }
                    else if (!isValid)
                    {
                        AddError(errorsCrc, kl.Address, state.MaType);
                    }
                }
            }

            return result;
        }

        private static (int Version, bool IsValid) GetVersion(FirmwareVersions versions, string type)
        {
            // The КЛ's own type is read from KlVersion; every other type, the loader included, is
            // looked up in MaVersions by its name.
            return type == CommonTypes.KlCommonType ? versions.KlVersion : versions.MaVersions[type];
        }

        private static void AddError(Dictionary<byte, IList<string>> errors, byte klAddress, string type)
        {
            // The list for a КЛ is created on its first error, so only a КЛ with failures appears
            // as a key.
            if (!errors.ContainsKey(klAddress)) errors[klAddress] = new List<string>();
            errors[klAddress].Add(type);
            MainLogger.Error($"КЛ {klAddress}: прошивка {type} не загружена или не прошла проверку");
        }

        private static byte GetRawType(string type)
        {
            // Raw type byte for the preamble and progress events; the КЛ's own type maps to
            // Constants.KlAiType, the rest go through CommonTypes.GetRawMaType.
            return type == CommonTypes.KlCommonType ? Constants.KlAiType : CommonTypes.GetRawMaType(type);
        }

        /// <summary>
        /// Отправка одного типа: преамбула, затем пакеты. Ложь, если пользователь отменил загрузку.
        /// </summary>
        private bool Send(MaSendState state)
        {
            var image = _zip.GetFirmware(state.MaType);
            var version = _zip.GetVersion(state.MaType);
            // Rounds up: a 300-byte image gives (300 + 127) / 128 = 3 packets of 128, 128 and 44
            // bytes.
            var packets = (image.Length + PacketSize - 1) / PacketSize;

            state.State = SendState.SendingPreamble;
            OnProgress(state, 0, "отправка преамбулы");
            // Raw type and version packed into one register, then the image length split by
            // IntToUshorts, then the standard CRC-16 of the whole image.
            var preamble = Bytes.TwoBytesToUshort(GetRawType(state.MaType), version)
                .Combine(Bytes.IntToUshorts((uint) image.Length))
                .Combine(Crc16.ComputeChecksum(Crc16Algorithm.Standard, image));
            while (_modbus.WriteRegisters(state.KlAddress, (ushort) FirmwareRegs.Preamble1, preamble) != ModbusError.None)
            {
                var choice = OnError(state, "Ошибка отправки преамбулы");
                // A skip returns true so Upload goes on with the next type; only Cancel returns
                // false.
                if (choice != SendDialogResult.Retry) return choice != SendDialogResult.Cancel;
            }

            state.State = SendState.InProgress;
            var packet = 0;
            // The packet index does not only increase: the КЛ may move it to any packet it
            // requests.
            while (packet < packets)
            {
                var data = image.Skip(packet * PacketSize).Take(PacketSize).ToArray();
                var (packetState, requested) = SendPacket(state.KlAddress, packet, data);
                switch (packetState)
                {
                    case PacketState.Success:
                        packet++;
                        // After the first of 3 packets this reports 33.3 percent and 2 packets
                        // left.
                        OnProgress(state, 100f * packet / packets, $"пакет {packet} из {packets}", true, packets - packet);
                        break;
                    case PacketState.WrongPacketNumber:
                        MainLogger.Warning($"КЛ {state.KlAddress}: после пакета {packet} запрошен пакет {requested}");
                        packet = requested;
                        break;
                    case PacketState.SlaveBusy:
                        // A busy КЛ gets the same packet again after 300 ms, with no prompt and no
                        // limit on attempts.
                        Thread.Sleep(300);
                        break;
                    default:
                        // State is Error while the user decides; Retry restores InProgress and
                        // resends the same packet.
                        state.State = SendState.Error;
                        var choice = OnError(state, $"Ошибка отправки пакета {packet}");
                        if (choice != SendDialogResult.Retry) return choice != SendDialogResult.Cancel;
                        state.State = SendState.InProgress;
                        break;
                }
            }

            state.State = SendState.Success;
            MainLogger.Information($"КЛ {state.KlAddress}: прошивка {state.MaType} версии {version} загружена");
            OnProgress(state, 100, "загружена");
            return true;
        }

        private (PacketState, int) SendPacket(byte klAddress, int packet, byte[] data)
        {
            // Packet number first, then the data as registers, in one write starting at
            // PacketHeader; the next packet wanted is then read from RequestedPacketNumber.
            var error = _modbus.WriteRegisters(klAddress, (ushort) FirmwareRegs.PacketHeader,
                ((ushort) packet).Combine(Bytes.BytesToUshorts(data)));
            var requested = (ushort) 0;
            if (error == ModbusError.None)
            {
                (requested, error) = _modbus.ReadRegister(klAddress, (ushort) FirmwareRegs.RequestedPacketNumber);
            }

            // Busy from either the write or the read is kept apart from other errors so Send can
            // wait instead of prompting.
            if (error == ModbusError.SlaveBusy) return (PacketState.SlaveBusy, packet);
            if (error != ModbusError.None) return (PacketState.Error, packet);
            // Success only when the КЛ asks for packet + 1, so after packet 4 it must request 5;
            // any other number is returned for Send to jump to.
            return (requested == packet + 1 ? PacketState.Success : PacketState.WrongPacketNumber, requested);
        }

        private SendDialogResult OnError(MaSendState state, string message)
        {
            // With no handler attached the answer is Cancel.
            var choice = ErrorChoice?.Invoke(state, $"КЛ {state.KlAddress}, {state.MaType}: {message}") ?? SendDialogResult.Cancel;
            // Any answer other than Retry or Cancel is handled as a skip.
            if (choice != SendDialogResult.Retry)
            {
                var canceled = choice == SendDialogResult.Cancel;
                state.State = canceled ? SendState.Canceled : SendState.Ignored;
                MainLogger.Warning($"КЛ {state.KlAddress}: загрузка {state.MaType} {(canceled ? "отменена" : "пропущена")}");
                OnProgress(state, 0, canceled ? "отменено" : "пропущено");
            }

            return choice;
        }

        private void OnProgress(MaSendState state, float percent, string details, bool isPacket = false, int packetsLeft = 0)
        {
            // Each event carries the current state, raw type and a message prefixed with the КЛ
            // address and type; packetsLeft stays 0 unless a packet was just accepted.
            Progress?.Invoke(this, new UploadProgressEventArgs(state.State, percent, state.KlAddress, GetRawType(state.MaType),
                $"КЛ {state.KlAddress}, {state.MaType}: {details}", isPacket).SetPacketsLeft(packetsLeft));
        }
    }
}
