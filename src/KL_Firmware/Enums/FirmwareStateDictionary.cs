/*
 * Translates a firmware state into a description, a text colour and a graphic colour, using three
 * lookup tables keyed by the same ten states. Each lookup falls back to a default instead of
 * throwing, so a state missing from a table still gets a value. Failure states map to reds,
 * oranges or pale violet-red, success to green shades, and undefined or excluded addresses to
 * black or grey.
 */
using System.Collections.Generic;
using System.Drawing;
using KL_Firmware.Common;

namespace KL_Firmware.Enums
{
    public static class FirmwareStateDictionary
    {
        /// <summary>
        /// Keys should match the two colour tables; a state added to this table alone gets its text
        /// but falls back to red in both colour lookups.
        /// </summary>
        private static IDictionary<FirmwareStateEnum, string> StateDictionary =
            new Dictionary<FirmwareStateEnum, string>
            {
                [FirmwareStateEnum.Undefined] = "Состояние не определено",
                [FirmwareStateEnum.NotToBePatched] = "Адрес не подлежит прошивке",
                [FirmwareStateEnum.NotYetPatched] = "Адрес подлежит прошивке, но ещё не прошивался",
                [FirmwareStateEnum.PatchingInProgress] = "Идёт процесс прошивки",
                [FirmwareStateEnum.PatchingErrored] = "Прошилось с ошибкой",
                [FirmwareStateEnum.ParchingCrcError] = "Ошибка СRC прошивки",
                [FirmwareStateEnum.PatchingSuccessful] = "Прошивка прошла успешно",
                [FirmwareStateEnum.UnableToPatchOrNoFirmware] = "Невозможно прошить или прошивка отсутствует",
                [FirmwareStateEnum.UnableToPatchTypes] = "Конфликт типов прошивки и устройства",
                [FirmwareStateEnum.UnableToPatchLostConnection] = "Потеря связи с устройством"
            };

        private static IDictionary<FirmwareStateEnum, Color> StateColorDictionary =
            new Dictionary<FirmwareStateEnum, Color>
            {
                [FirmwareStateEnum.Undefined] = Color.Black,
                [FirmwareStateEnum.NotToBePatched] = Color.Black,
                [FirmwareStateEnum.NotYetPatched] = Color.DarkBlue,
                [FirmwareStateEnum.PatchingInProgress] = Color.DarkBlue,
                [FirmwareStateEnum.PatchingErrored] = Color.Red,
                [FirmwareStateEnum.ParchingCrcError] = Color.Red,
                [FirmwareStateEnum.PatchingSuccessful] = Color.Green,
                [FirmwareStateEnum.UnableToPatchOrNoFirmware] = Color.DarkOrange,
                [FirmwareStateEnum.UnableToPatchTypes] = Color.DarkOrange,
                [FirmwareStateEnum.UnableToPatchLostConnection] = Color.DarkOrange
            };

        /// <summary>
        /// Second colour for each state, returned by GetGraphicColor; for every state it differs
        /// from the text colour.
        /// </summary>
        private static IDictionary<FirmwareStateEnum, Color> StateGraphicColorDictionary =
            new Dictionary<FirmwareStateEnum, Color>
            {
                [FirmwareStateEnum.Undefined] = Color.DarkGray,
                [FirmwareStateEnum.NotToBePatched] = Color.DarkGray,
                [FirmwareStateEnum.NotYetPatched] = Color.LightBlue,
                [FirmwareStateEnum.PatchingInProgress] = Color.LightSeaGreen,
                [FirmwareStateEnum.PatchingErrored] = Color.Tomato,
                [FirmwareStateEnum.ParchingCrcError] = Color.OrangeRed,
                [FirmwareStateEnum.PatchingSuccessful] = Color.LightGreen,
                [FirmwareStateEnum.UnableToPatchOrNoFirmware] = Color.PaleVioletRed,
                [FirmwareStateEnum.UnableToPatchTypes] = Color.PaleVioletRed,
                [FirmwareStateEnum.UnableToPatchLostConnection] = Color.Orange
            };

        public static string GetState(FirmwareStateEnum state)
        {
            // A state missing from the table is described by its enum value, so an undefined value
            // such as 42 appears as its number.
            return StateDictionary.TryGetValue(state, out var result)
                ? result
                : $"Неизвестное состояние прошивки с кодом {state}";
        }

        public static Color GetStateColor(FirmwareStateEnum state)
        {
            // Both colour lookups fall back to red, so an unknown state looks like an error.
            return StateColorDictionary.TryGetValue(state, out var result)
                ? result
                : Color.Red;
        }

        public static Color GetGraphicColor(FirmwareStateEnum state)
        {
            return StateGraphicColorDictionary.TryGetValue(state, out var result)
                ? result
                : Color.Red;
        }
    }
}
