/*
 * Turns a FirmwareState into display values: a caption and colour for the KL state, plus counts of
 * MA modules grouped by outcome. The constructor does all the work, so the fields are fixed once
 * the object is built.
 */
using System;
using System.Drawing;
using System.Linq;
using KL_Firmware.Common;

namespace KL_Firmware.Models
{
    public class FirmwareStateUi
    {
        public string KlState;
        public Color KlStateColor;
        public string Errors;
        public int PatchedSuccessfully;
        public int PatchedWithError;
        public int PatchingInProgress;
        public int NotYetPatched;

        public FirmwareStateUi(FirmwareState state)
        {
            // Red marks undefined or failed states, black marks no patching needed, and dark blue
            // marks queued, running or successful.
            switch (state.KlState)
            {
                case FirmwareStateEnum.Undefined:
                    KlState = "КЛ: Состояние не определено";
                    KlStateColor = Color.Red;
                    break;
                case FirmwareStateEnum.NotToBePatched:
                    KlState = "КЛ: Прошивка не требуется";
                    KlStateColor = Color.Black;
                    break;
                case FirmwareStateEnum.NotYetPatched:
                    KlState = "КЛ: Прошивка в очереди";
                    KlStateColor = Color.DarkBlue;
                    break;
                case FirmwareStateEnum.PatchingInProgress:
                    KlState = "КЛ: Прошивка в процессе";
                    KlStateColor = Color.DarkBlue;
                    break;
                case FirmwareStateEnum.PatchingErrored:
                    KlState = "КЛ: Ошибка прошивки";
                    KlStateColor = Color.Red;
                    break;
                case FirmwareStateEnum.ParchingCrcError:
                    KlState = "КЛ: Ошибка контрольной суммы";
                    KlStateColor = Color.Red;
                    break;
                case FirmwareStateEnum.PatchingSuccessful:
                    KlState = "КЛ: Прошито успешно";
                    KlStateColor = Color.DarkBlue;
                    break;
                case FirmwareStateEnum.UnableToPatchOrNoFirmware:
                    KlState = "КЛ: Невозможно прошить или нет прошивки";
                    KlStateColor = Color.Red;
                    break;
                default:
                    // Any FirmwareStateEnum value without a case here makes construction throw, so
                    // a new enum member needs a case.
                    throw new ArgumentOutOfRangeException();
            }

            // Each count scans MaStates separately; modules that are Undefined or NotToBePatched
            // fall into none of the four counts, so the counts need not add up to the number of
            // modules.
            PatchedSuccessfully = state.MaStates.Values
                .Count(pair => pair.State == FirmwareStateEnum.PatchingSuccessful);
            // Generic patching errors, checksum errors and unable-to-patch all go into this one
            // bucket.
            PatchedWithError = state.MaStates.Values
                .Count(pair => pair.State == FirmwareStateEnum.PatchingErrored ||
                               pair.State == FirmwareStateEnum.ParchingCrcError ||
                               pair.State == FirmwareStateEnum.UnableToPatchOrNoFirmware);
            PatchingInProgress = state.MaStates.Values
                .Count(pair => pair.State == FirmwareStateEnum.PatchingInProgress);
            NotYetPatched = state.MaStates.Values
                .Count(pair => pair.State == FirmwareStateEnum.NotYetPatched);
        }
    }
}
