/*
 * Maps a numeric device state and a type name to a label and a colour. MKV and MKR types give
 * state 4 their own meaning. Every other state and type falls back to the common table. Codes
 * missing from both tables get a fixed unknown label in DarkRed.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Common
{
    public static class StateDictionary
    {
        public const string Normal = "Норма";
        public const string ConnectionLoss = "Потеря связи";
        public const string Fault = "Неисправность";
        public const string WrongType = "Неверный тип";
        public const string Fire = "Пожар";
        public const string Open = "Вскрытие";
        public const string Blocked = "Блокировка";
        public const string Jumper = "Джампер";
        public const string AddressNotConfigured = "Адр. не скофигурирован";
        public const string DoubleAddress = "Двойной адрес";
        public const string ContactShorted = "Контакт замкнут";
        public const string OptoRelay = "Включение оптореле";

        /// <summary>
        /// Shared states 0 to 9, used when no type-specific entry matches.
        /// </summary>
        private static IDictionary<int, (string, Color)> _commonStates = new Dictionary<int, (string, Color)>
        {
            { 0, (Normal, Color.Green) },
            { 1, (ConnectionLoss, Color.DarkOrange) },
            { 2, (Fault, Color.Yellow) },
            { 3, (WrongType, Color.MediumPurple) },
            { 4, (Fire, Color.Red) },
            { 5, (Open, Color.Cyan) },
            { 6, (Blocked, Color.Brown) },
            { 7, (Jumper, Color.OrangeRed) },
            { 8, (AddressNotConfigured, Color.Blue) },
            { 9, (DoubleAddress, Color.MediumVioletRed) }
        };

        private static IDictionary<int, (string, Color)> _mkvStates = new Dictionary<int, (string, Color)>
        {
            { 4, (ContactShorted, Color.Red) }
        };

        private static IDictionary<int, (string, Color)> _mkrStates = new Dictionary<int, (string, Color)>
        {
            { 4, (OptoRelay, Color.Red) }
        };


        public static (string, Color) GetState(int state, string type)
        {
            (string, Color) res = default;
            // Only the four MKV and MKR type names consult an override table. All other types
            // yield false here.
            var isFound = type switch
            {
                CommonTypes.Mkv2Type => _mkvStates.TryGetValue(state, out res),
                CommonTypes.Mkv4Type => _mkvStates.TryGetValue(state, out res),
                CommonTypes.Mkr2Type => _mkrStates.TryGetValue(state, out res),
                CommonTypes.Mkr4Type => _mkrStates.TryGetValue(state, out res),
                _ => false
            };

            if (isFound)
            {
                return res;
            }

            // Worked cases: (4, Mkv2Type) gives ContactShorted in Red, (4, IprType) gives Fire in
            // Red, (2, Mkr4Type) falls through to Fault in Yellow, and 12 with any type gives the
            // unknown label.
            return _commonStates.TryGetValue(state, out res) ? res : ("Неизвестное состояние", Color.DarkRed);
        }
    }
}
