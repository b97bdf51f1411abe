/*
 * Tests firmware updating against the device program and the pure parts that updating relies on.
 * Prepare uploads an archive to the KL at address 1 and returns an Updater with the upload's error
 * tables, which Run consults; the end-to-end tests check final unit states, time-left reports and
 * whether the KL is reset, and the stop test cancels a running update from another thread. The
 * other tests need no line: they check how update flags become sixteen registers, how upload
 * errors prune what gets updated, how state and version registers decode in KL and BKU modes, and
 * the list sorter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common;
using KL;
using KL_Firmware.Common;
using KL_Firmware.Enums;
using KL_Firmware.Models;
using Xunit;

namespace KL_Firmware.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Marks the KL and its loader for patching and uploads the archive first, because Run
        /// takes what to update from the same error tables the upload fills.
        /// </summary>
        private static (Updater, Dictionary<byte, IList<string>>, Dictionary<byte, IList<string>>) Prepare(Line line)
        {
            var kl = UploadTests.FindKl(line.Modbus, 1, 1, 4);
            kl.IsChecked = kl.IsLoaderChecked = true;
            var errors = new Dictionary<byte, IList<string>>();
            var errorsCrc = new Dictionary<byte, IList<string>>();
            new Uploader(line.Modbus, UploadTests.MakeZip()).Upload(new[] {kl}, errors, errorsCrc);
            return (new Updater(line.Modbus, kl, FirmwareMode.KL), errors, errorsCrc);
        }

        [Fact]
        public void UpdateRunsToTheEndAndResetsKl()
        {
            // Each update test builds its own Line instead of a class fixture, so the device
            // program starts fresh and its log holds only this test's output.
            using (var line = new Line())
            {
                var (updater, errors, errorsCrc) = Prepare(line);
                var timesLeft = new List<TimeSpan?>();
                // ResetKlAfterPatching is static configuration, so finally sets it back to false
                // for later tests.
                Configuration.ResetKlAfterPatching = true;
                try
                {
                    // Run blocks here until the update ends; the callback records every time-left
                    // estimate, of which the first must be positive.
                    var state = updater.Run(errors, errorsCrc, false, CancellationToken.None, (s, timeLeft) => timesLeft.Add(timeLeft));

                    Assert.Equal(FirmwareStateEnum.PatchingSuccessful, state.KlState);
                    // The loader and each MA carry a progress value beside their state, 10 at the
                    // end of a successful patch.
                    Assert.Equal((FirmwareStateEnum.PatchingSuccessful, 10), state.KlLoaderState);
                    Assert.Equal((FirmwareStateEnum.PatchingSuccessful, 10), state.MaStates[1]);
                    // МКР2-И has no image in the archive.
                    Assert.Equal(FirmwareStateEnum.UnableToPatchOrNoFirmware, state.MaStates[4].State);
                    // MA 2 is left out of this update, so it never changes from NotToBePatched.
                    Assert.Equal(FirmwareStateEnum.NotToBePatched, state.MaStates[2].State);
                    Assert.True(timesLeft.First() > TimeSpan.Zero);
                    Assert.Contains("КЛ сброшен", line.Log);
                }
                finally
                {
                    Configuration.ResetKlAfterPatching = false;
                }
            }
        }

        [Fact]
        public void StopEndsRunningUnitsWithError()
        {
            using (var line = new Line())
            {
                var (updater, errors, errorsCrc) = Prepare(line);
                var cts = new CancellationTokenSource();
                var running = new ManualResetEventSlim();
                // Run goes on a worker task so the test can stop it midway; running is set once
                // any unit reports patching in progress.
                var run = Task.Run(() => updater.Run(errors, errorsCrc, true, cts.Token, (s, timeLeft) =>
                {
                    if (s.IsPatchingInProgress()) running.Set();
                }));

                // If patching never starts within 5 s the test fails here instead of hanging.
                Assert.True(running.Wait(5000));
                // The stop command goes to the device before the token is cancelled; run.Result
                // then waits for Run to return, and the units that were running end as
                // PatchingErrored with no KL reset.
                Updater.StopUpdateCommand(line.Modbus, 1);
                cts.Cancel();
                var state = run.Result;

                Assert.Equal(FirmwareStateEnum.PatchingErrored, state.KlLoaderState.State);
                Assert.Equal(FirmwareStateEnum.PatchingErrored, state.MaStates[1].State);
                Assert.DoesNotContain("КЛ сброшен", line.Log);
            }
        }

        [Fact]
        public void ToRawPlacesEveryBitInSixteenRegisters()
        {
            // As these assertions lay out, bit n of the map is bit n mod 16 of register n / 16:
            // the KL is bit 0 and MA n is bit n, so MA 250 lands in register 15 at bit 10 and the
            // KL loader at bit 251, bit 11; in BKU mode the two flags take bits 251 and 252. All
            // 16 registers are always produced.
            var onlyKl = new FirmwareToUpdate(FirmwareMode.KL) {KlUpdate = true}.ToRaw();
            var all = new FirmwareToUpdate(FirmwareMode.KL) {KlUpdate = true, KlLoaderUpdate = true};
            all.MaUpdate[1] = all.MaUpdate[250] = true;
            var bku = new FirmwareToUpdate(FirmwareMode.BKU) {BkuUpdate = true, BkuLoaderUpdate = true}.ToRaw();

            Assert.Equal(new ushort[] {1}.Concat(new ushort[15]), onlyKl);
            Assert.Equal(new ushort[] {0b11}.Concat(new ushort[14]).Concat(new ushort[] {0b1100_0000_0000}), all.ToRaw());
            Assert.Equal(new ushort[15].Concat(new ushort[] {0b1_1000_0000_0000}), bku);
        }

        [Fact]
        public void ParseWhatToUpdateLeavesOutErrorsAndUncheckedUnits()
        {
            var kl = new Kl(3, 1, 100, 12) {IsChecked = true, IsLoaderChecked = true};
            kl.MaTypes[1] = 1;
            kl.MaTypes[2] = 8;
            kl.MaTypes[3] = 8;
            kl.MaTypes[4] = 10;
            kl.CheckedMas.UnionWith(new[] {1, 2, 3});
            var updater = new Updater(null, kl, FirmwareMode.KL);

            // The errors name Mkv2Type, raw type 8, so MA 2 and 3 drop out; the CRC errors name
            // the common loader, so KlLoaderUpdate stays false; MA 4 is not in CheckedMas; only MA
            // 1 remains, and the KL itself is still updated.
            var ftu = updater.ParseWhatToUpdate(
                new Dictionary<byte, IList<string>> {[1] = new List<string> {CommonTypes.Mkv2Type}},
                new Dictionary<byte, IList<string>> {[1] = new List<string> {CommonTypes.LoaderCommonType}});

            Assert.True(ftu.KlUpdate);
            Assert.False(ftu.KlLoaderUpdate);
            Assert.Equal(new[] {1}, ftu.MaUpdate.Where(pair => pair.Value).Select(pair => pair.Key));
            // BKU mode is not handled and throws even before it looks at its null arguments.
            Assert.Throws<NotImplementedException>(() =>
                new Updater(null, new Bku(2, 5, 60, 5), FirmwareMode.BKU).ParseWhatToUpdate(null, null));
        }

        [Fact]
        public void FirmwareStateParsesBothModesAndCounts()
        {
            // KL: byte 0 КЛ-И, bytes 1..250 МА (progress high nibble), byte 251 the loader.
            var data = new ushort[126];
            data[0] = 0x0103; // КЛ-И in progress, МА 1 queued
            data[1] = 0x3305; // МА 2 successful, МА 3 in progress at 3
            data[2] = 0x0004; // МА 4 errored
            data[125] = 0x5300; // loader in progress at 5
            // Each register holds two units, low byte first; in each byte the low nibble is the
            // state and the high nibble the progress, so 0x33 is in progress at 3.
            var state = new FirmwareState(FirmwareMode.KL).Parse(data);
            // The single BKU register splits the same way: low byte 0x05 for the BKU, high byte
            // 0x73 for its loader, in progress at 7.
            var bku = new FirmwareState(FirmwareMode.BKU).Parse(new ushort[] {0x7305});
            var ui = new FirmwareStateUi(state);

            Assert.Equal(FirmwareStateEnum.PatchingInProgress, state.KlState);
            Assert.Equal((FirmwareStateEnum.PatchingInProgress, 5), state.KlLoaderState);
            Assert.Equal(250, state.MaStates.Count);
            Assert.Equal((FirmwareStateEnum.PatchingInProgress, 3), state.MaStates[3]);
            Assert.Equal(10 + 7, state.GetRemainingSteps());
            // Only MA units are counted, one each: MA 2 successful, MA 4 errored, MA 3 in progress
            // and MA 1 queued; the KL and its loader are not.
            Assert.Equal((1, 1, 1, 1), (ui.PatchedSuccessfully, ui.PatchedWithError, ui.PatchingInProgress, ui.NotYetPatched));
            Assert.Equal("КЛ: Прошивка в процессе", ui.KlState);
            Assert.Equal(FirmwareStateEnum.PatchingSuccessful, bku.BkuState);
            Assert.Equal((FirmwareStateEnum.PatchingInProgress, 7), bku.BkuLoaderState);
        }

        [Fact]
        public void FirmwareVersionsParseEntriesInOrder()
        {
            var data = new ushort[21];
            data[0] = 0x0E01;
            data[1] = 0x0600;
            data[18] = 0x0701;
            data[20] = 0x0401;

            // Each register is one entry with the version in its high byte and the flag in its low
            // byte, so 0x0E01 gives (14, true); register 18 belongs to IpdTType, the type that
            // GetMaType(18) names in RulesTests.
            var versions = new FirmwareVersions(FirmwareMode.KL).Parse(data);
            var bku = new FirmwareVersions(FirmwareMode.BKU).Parse(new ushort[] {0x0501, 0x0200});

            Assert.Equal((14, true), versions.KlVersion);
            Assert.Equal((6, false), versions.MaVersions[CommonTypes.IprType]);
            Assert.Equal((7, true), versions.MaVersions[CommonTypes.IpdTType]);
            Assert.Equal((4, true), versions.MaVersions[CommonTypes.LoaderCommonType]);
            Assert.Equal(((5, true), (2, false)), (bku.BkuVersion, bku.BkuLoaderVersion));
        }

        [Fact]
        public void SorterOrdersNumbersAsNumbersAndTextAsText()
        {
            var sorter = new ListViewColumnSorter {SortColumn = 0, Order = SortOrder.Ascending};
            var nine = new ListViewItem("9");
            var ten = new ListViewItem("10");

            // An ordinal string comparison would put "10" first, so sorting by number here is the
            // point; "абв" before "АБГ" likewise shows that text is not compared by character
            // code, since lowercase Cyrillic codes are higher.
            Assert.True(sorter.Compare(nine, ten) < 0);
            Assert.True(sorter.Compare(new ListViewItem("абв"), new ListViewItem("АБГ")) < 0);
            sorter.Order = SortOrder.Descending;
            Assert.True(sorter.Compare(nine, ten) > 0);
        }
    }
}
