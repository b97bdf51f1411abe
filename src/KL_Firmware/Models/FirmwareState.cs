/*
 * Holds the firmware patching status decoded from a device's state registers, either for a BKU or
 * for a KL with its MA modules, depending on Mode. Parse fills the fields and returns the same
 * instance, and IsPatchingInProgress, GetRemainingSteps and ToString then read them. Only the
 * fields belonging to the current Mode are populated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Enums;
using KL_Firmware.Common;
using KL_Firmware.Enums;

namespace KL_Firmware.Models
{
    public class FirmwareState
    { 
        /// <summary>
        /// Selects which fields Parse fills and which ones the other methods read.
        /// </summary>
        public FirmwareMode Mode;
        /// <summary>
        /// Состояние прошивки модуля КЛ
        /// </summary>
        public FirmwareStateEnum KlState;
        /// <summary>
        /// Состояние прошивки загрузчика КЛ и прогресс прошивки
        /// </summary>
        public (FirmwareStateEnum State, int PatchProgress) KlLoaderState;
        /// <summary>
        /// Состояние прошивки БКУ
        /// </summary>
        public FirmwareStateEnum BkuState;
        /// <summary>
        /// Состояние прошивки загрузчика БКУ и прогресс прошивки
        /// </summary>
        public (FirmwareStateEnum State, int PatchProgress) BkuLoaderState;
        /// <summary>
        /// Состояние прошивки модулей МА
        /// </summary>
        public IDictionary<int, (FirmwareStateEnum State, int PatchProgress)> MaStates;

        public FirmwareState(FirmwareMode mode)
        {
            Mode = mode;
            MaStates = new Dictionary<int, (FirmwareStateEnum State, int PatchProgress)>();
        }

        /// <summary>
        /// Парсинг регистров состояний прошивки
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public FirmwareState Parse(ushort[] data)
        {
            var raw = data.GetBytes(true);
            if (Mode == FirmwareMode.BKU)
            {
                // In BKU mode only bytes 0 and 1 are used; any further bytes are ignored.
                BkuState = (FirmwareStateEnum) raw[0];
                // One byte packs two values: the half picked by Bit.HIGH is the progress, the
                // other half the loader state.
                var bkuProgress = raw[1].GetHalfByte(Bit.HIGH);
                var bkuLoaderState = raw[1].GetHalfByte(Bit.LOW);
                BkuLoaderState = ((FirmwareStateEnum) bkuLoaderState, bkuProgress);
                return this;
            }

            // KL layout: the first byte is the KL state, the last byte is the KL loader state and
            // progress, and each byte in between is one MA keyed by its byte index, so MA keys
            // start at 1. With 5 bytes, keys 1 to 3 are MAs; a single byte sets only KlState.
            for (int i = 0; i < raw.Count; i++)
            {
                if (i == 0)
                {
                    KlState = (FirmwareStateEnum) raw[i];
                }
                else if (i == raw.Count - 1)
                {
                    var progress = raw[i].GetHalfByte(Bit.HIGH);
                    var state = raw[i].GetHalfByte(Bit.LOW);
                    KlLoaderState = ((FirmwareStateEnum) state, progress);
                }
                else
                {
                    var progress = raw[i].GetHalfByte(Bit.HIGH);
                    var state = raw[i].GetHalfByte(Bit.LOW);
                    // Assigned by key, so parsing again into the same instance overwrites existing
                    // entries instead of adding duplicates.
                    MaStates[i] = ((FirmwareStateEnum) state, progress);
                }
            }

            return this;
        }

        /// <summary>
        /// True if any component tracked for the current mode reports PatchingInProgress; queued
        /// components do not count.
        /// </summary>
        public bool IsPatchingInProgress()
        {
            if (Mode == FirmwareMode.BKU)
            {
                return BkuState == FirmwareStateEnum.PatchingInProgress ||
                       BkuLoaderState.State == FirmwareStateEnum.PatchingInProgress;
            }

            return KlState == FirmwareStateEnum.PatchingInProgress ||
                   KlLoaderState.State == FirmwareStateEnum.PatchingInProgress ||
                   MaStates.Values.Any(pair => pair.State == FirmwareStateEnum.PatchingInProgress);
        }

        public override string ToString()
        {
            if (Mode == FirmwareMode.BKU)
            {
                return $"БКУ: {BkuState},\r\n" +
                       $"Загрузчик БКУ: {BkuLoaderState.State} {BkuLoaderState.PatchProgress}";
            }
            
            var mas = new StringBuilder();
            foreach (var pair in MaStates)
            {
                mas.AppendLine($"[{pair.Key}] : Progress={pair.Value.PatchProgress} State={pair.Value.State}");
            }

            return $"КЛ-И: {KlState},\r\n" +
                   $"Загрузчик КЛ: {KlLoaderState.State} {KlLoaderState.PatchProgress},\r\n" +
                   $"Состояния МА: [\r\n{mas}]";
        }

        /// <summary>
        /// Estimates the remaining work over MA modules only: each queued module adds 10, each
        /// in-progress one adds 10 minus its progress, and the rest add nothing. Two queued modules
        /// plus one at progress 4 give 26; with no MAs the result is 0.
        /// </summary>
        public int GetRemainingSteps()
        {
            var totalSteps = 0;
            foreach (var value in MaStates.Values)
            {
                FirmwareStateEnum state = value.State;
                int progress = value.PatchProgress;
                if (state == FirmwareStateEnum.NotYetPatched)
                {
                    totalSteps += 10;
                }

                if (state == FirmwareStateEnum.PatchingInProgress)
                {
                    totalSteps += 10 - progress;
                }
            }

            return totalSteps;
        }
    }
}
