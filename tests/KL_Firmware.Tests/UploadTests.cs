/*
 * Exercises the uploader against a `Line`, which provides the Modbus master used to reach the
 * device at address 1. Each test builds the same four-image archive with `MakeZip` and locates the
 * device with `FindKl`, marking the modules to flash. It then runs one upload through the `Upload`
 * helper and checks the result and both error dictionaries. Fault cases wrap the real master in
 * `FaultyMaster`, which leaves reads unchanged and routes every register write through a callback
 * that can alter the data or throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using KL;
using KL_Firmware.Enums;
using KL_Firmware.Models;
using Modbus.Device;
using Xunit;

namespace KL_Firmware.Tests
{
    public class UploadTests
    {
        /// <summary>
        /// Each firmware image is paired with a `_WORD_` text entry carrying the same version
        /// suffix; `Decompress` runs before returning, so callers receive an archive that is ready
        /// to read.
        /// </summary>
        internal static Zip MakeZip()
        {
            var zip = new Zip(Archive.Make(
                ("ИПР-И-А_5", Archive.Image(301, 1)), ("ИПР-И-А_WORD_5", Archive.Text("ИПР")),
                ("МКВ2-И_9", Archive.Image(256, 2)), ("МКВ2-И_WORD_9", Archive.Text("МКВ2")),
                ("КЛ-И_14", Archive.Image(200, 3)), ("КЛ-И_WORD_14", Archive.Text("КЛ")),
                ("Загрузчик КЛ_4", Archive.Image(130, 4)), ("Загрузчик КЛ_WORD_4", Archive.Text("Загрузчик"))));
            zip.Decompress();
            return zip;
        }

        /// <summary>
        /// The found device is cast straight to `Kl`, and `ReadMas` runs before the module numbers
        /// are added to `CheckedMas`.
        /// </summary>
        internal static Kl FindKl(IModbusSerialMaster modbus, byte address, params int[] checkedMas)
        {
            var kl = (Kl) CommonFunctions.FindDevice(modbus, address);
            kl.ReadMas(modbus);
            foreach (var ma in checkedMas) kl.CheckedMas.Add(ma);
            return kl;
        }

        /// <summary>
        /// Fresh error dictionaries are created on each call, so a second upload never sees entries
        /// from the first.
        /// </summary>
        private static (SendDialogResult, Dictionary<byte, IList<string>>, Dictionary<byte, IList<string>>) Upload(
            Uploader uploader, Kl kl)
        {
            var errors = new Dictionary<byte, IList<string>>();
            var errorsCrc = new Dictionary<byte, IList<string>>();
            return (uploader.Upload(new[] {kl}, errors, errorsCrc), errors, errorsCrc);
        }

        [Fact]
        public void UploadMakesVersionsValidAndIsNotRepeated()
        {
            using (var line = new Line())
            {
                // Address 1, with modules 1 and 3 checked for upload.
                var kl = FindKl(line.Modbus, 1, 1, 3);
                var uploader = new Uploader(line.Modbus, MakeZip());
                var events = new List<UploadProgressEventArgs>();
                uploader.Progress += (sender, e) => events.Add(e);

                var (result, errors, errorsCrc) = Upload(uploader, kl);

                Assert.Equal(SendDialogResult.NoErrors, result);
                Assert.Empty(errors);
                Assert.Empty(errorsCrc);
                // Five packet events are expected in total across the upload, written as a sum of
                // two parts.
                Assert.Equal(3 + 2, events.Count(e => e.IsPacket));
                var versions = Updater.ReadFirmwareVersions(line.Modbus, 1, FirmwareMode.KL);
                Assert.Equal((5, true), versions.MaVersions[CommonTypes.IprType]);
                Assert.Equal((9, true), versions.MaVersions[CommonTypes.Mkv2Type]);

                // On the second pass, each of the two checked modules must report `AlreadySent`,
                // with no packets sent.
                events.Clear();
                Upload(uploader, kl);

                Assert.Equal(new[] {SendState.AlreadySent, SendState.AlreadySent}, events.Select(e => e.State).ToArray());
            }
        }

        [Fact]
        public void ImageWithBadCrcGoesToErrorsCrc()
        {
            using (var line = new Line())
            {
                // Line noise that the frame's CRC let through: one bit of the first packet flips.
                var master = new FaultyMaster(line.Modbus, (start, data) =>
                {
                    // Only a write to the packet header whose first word is zero is changed; bit 0
                    // of its second word is flipped.
                    if (start == (ushort) FirmwareRegs.PacketHeader && data[0] == 0) data[1] ^= 1;
                    return data;
                });

                var (result, errors, errorsCrc) = Upload(new Uploader(master, MakeZip()), FindKl(line.Modbus, 1, 1));

                // A CRC mismatch does not fail the upload: the result stays `NoErrors`, and the
                // type is listed under address 1 in `errorsCrc` only.
                Assert.Equal(SendDialogResult.NoErrors, result);
                Assert.Empty(errors);
                Assert.Equal(new[] {CommonTypes.IprType}, errorsCrc[1]);
            }
        }

        [Fact]
        public void IgnoredTypeGoesToErrors()
        {
            using (var line = new Line())
            {
                // Every 65-word write to the packet header times out.
                var master = new FaultyMaster(line.Modbus, (start, data) =>
                    start == (ushort) FirmwareRegs.PacketHeader && data.Length == 65 ? throw new TimeoutException() : data);
                var choices = new List<string>();
                var uploader = new Uploader(master, MakeZip())
                {
                    ErrorChoice = (state, message) =>
                    {
                        choices.Add(state.MaType);
                        // The first failure answers `Retry` and any later one answers `Ignore`, so
                        // the module's type is recorded twice before it is given up.
                        return choices.Count < 2 ? SendDialogResult.Retry : SendDialogResult.Ignore;
                    }
                };

                var (result, errors, _) = Upload(uploader, FindKl(line.Modbus, 1, 3));

                Assert.Equal(SendDialogResult.Ignore, result);
                Assert.Equal(new[] {CommonTypes.Mkv2Type, CommonTypes.Mkv2Type}, choices);
                // The ignored module's type is recorded under its device address in `errors`, and
                // `Ignore` becomes the overall result.
                Assert.Equal(new[] {CommonTypes.Mkv2Type}, errors[1]);
            }
        }

        /// <summary>
        /// The real master with the writes passed through a change or a failure.
        /// </summary>
        private class FaultyMaster : IModbusSerialMaster
        {
            private readonly IModbusSerialMaster _master;
            private readonly Func<ushort, ushort[], ushort[]> _write;

            public FaultyMaster(IModbusSerialMaster master, Func<ushort, ushort[], ushort[]> write)
            {
                _master = master;
                _write = write;
            }

            public ModbusSerialTransport Transport => _master.Transport;

            public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
                _master.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints);

            /// <summary>
            /// Only writes pass through `_write`; whatever array it returns is what reaches the
            /// device, and an exception it throws surfaces as a failed write.
            /// </summary>
            public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
                _master.WriteMultipleRegisters(slaveAddress, startAddress, _write(startAddress, data));
        }
    }
}
