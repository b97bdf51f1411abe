/*
 * Maps numeric device type codes to display names and back. Forward lookups fall back to the
 * code's decimal text. Reverse lookups give 0 for a name that is not in the table, because
 * FirstOrDefault returns a default pair. "Загрузчик БКУ" is handled only in GetRawMaType as 59, so
 * GetMaType(59) returns "59" and the two do not round-trip.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class CommonTypes
    {
        public const string KlCommonType = "КЛ-И";
        public const string BkuCommonType = "БКУ";
        public const string BkuLoaderType = "Загрузчик БКУ";
        public const string LoaderCommonType = "Загрузчик КЛ";
        public const string IprType = "ИПР-И-А";
        public const string IptType = "ИПТ-И";
        public const string IptSiType = "ИПТ-СИ";
        public const string IpdType = "ИПД-И";
        public const string IppType = "ИПП-И";
        public const string IppSiType = "ИПП-СИ";
        public const string UdpType = "УДП-И";
        public const string Mkv2Type = "МКВ2-И";
        public const string Mkr2Type = "МКР2-И";
        public const string Mkv4Type = "МКВ4-И";
        public const string Mkr4Type = "МКР4-И";
        public const string IprVType = "ИПР-И-В";
        public const string Mkv2R2Type = "МКВ2Р2-И";
        public const string Mkv2AType = "МКВ2А-И";
        public const string MkoVType = "МКО(В)-И";
        public const string MkoSType = "МКО(С)-И";
        public const string MksType = "МКС-И";
        public const string IpdTType = "ИПД/Т-И";
        public const string IpdIType = "ИПД/Т-СИ";

        /// <summary>
        /// Codes 1 to 19 are control device types, and 99 is the KL loader.
        /// </summary>
        private static IDictionary<byte, string> _controlTypes = new Dictionary<byte, string>
        {
            { 1, IprType },
            { 2, IptType },
            { 3, IptSiType },
            { 4, IpdType },
            { 5, IppType },
            { 6, IppSiType },
            { 7, UdpType },
            { 8, Mkv2Type },
            { 9, Mkv4Type },
            { 10, Mkr2Type },
            { 11, Mkr4Type },
            { 12, IprVType },
            { 13, Mkv2R2Type },
            { 14, Mkv2AType },
            { 15, MkoVType },
            { 16, MkoSType },
            { 17, MksType },
            { 18, IpdTType },
            { 19, IpdIType },
            { 99, LoaderCommonType }
        };

        private static IDictionary<byte, string> _klTypes = new Dictionary<byte, string>
        {
            { KL_Firmware.Common.Constants.KlAiType, "АИ" }
        };

        public static string GetMaType(byte type)
        {
            // For example, 8 gives Mkv2Type and 42 gives "42".
            return _controlTypes.TryGetValue(type, out var text) ? text : type.ToString();
        }


        public static string GetKlType(byte type)
        {
            return _klTypes.TryGetValue(type, out var text) ? text : type.ToString();
        }


        public static byte GetRawMaType(string type)
        {
            // Returns the same 99 the table holds, without scanning it.
            if (type == LoaderCommonType)
            {
                return 99;
            }

            if (type == BkuLoaderType)
            {
                return 59;
            }

            // Scans the values linearly. An unknown name, such as "X", returns 0.
            return _controlTypes.FirstOrDefault(pair => string.Equals(pair.Value, type)).Key;
        }


        public static byte GetRawKlType(string type)
        {
            // Holds the only entry, so any other name returns 0.
            return _klTypes.FirstOrDefault(pair => string.Equals(pair.Value, type)).Key;
        }
    }
}
