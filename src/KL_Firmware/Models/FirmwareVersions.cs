/*
 * Decodes a firmware version table read from a device into pairs of version number and validity
 * flag. In BKU mode these are the BKU and its loader; in KL mode they are the KL and a fixed list
 * of named MA types. Parse fills the instance and returns it, and ToString formats the KL and MA
 * entries.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using KL_Firmware.Enums;

namespace KL_Firmware.Models
{
    public class FirmwareVersions
    {
        public FirmwareMode Mode;
        /// <summary>
        /// Версия прошивки КЛ
        /// </summary>
        public (int Version, bool IsValid) KlVersion;
        /// <summary>
        /// Версия прошивки БКУ
        /// </summary>
        public (int Version, bool IsValid) BkuVersion;
        /// <summary>
        /// Версия прошивки загрузчика БКУ
        /// </summary>
        public (int Version, bool IsValid) BkuLoaderVersion;
        /// <summary>
        /// Таблица версий МА, в которой ключ - тип МА, параметры - версия и валидность прошивки
        /// </summary>
        public IDictionary<string, (int Version, bool IsValid)> MaVersions;

        public FirmwareVersions(FirmwareMode mode)
        {
            Mode = mode;
            MaVersions = new Dictionary<string, (int Version, bool IsValid)>();
        }

        /// <summary>
        /// Парсинг таблицы версий
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public FirmwareVersions Parse(ushort[] data)
        {
            if (Mode == FirmwareMode.BKU)
            {
                var rawBku = data.GetBytes(false);
                // Each entry uses two consecutive bytes: the version, then a flag that counts as
                // valid only when it is exactly 1, so 0 or 2 both read as invalid.
                BkuVersion = (rawBku[0], rawBku[1] == 1);
                BkuLoaderVersion = (rawBku[2], rawBku[3] == 1);
                return this;
            }

            // KL mode reads bytes 0 through 41 in pairs; the first pair is the KL, and the others
            // map in fixed order onto the names below, so reordering these lines changes which
            // version each name gets.
            var raw = data.GetBytes(false);
            KlVersion = (raw[0], raw[1] == 1);
            MaVersions["ИПР-И-А"] = (raw[2], raw[3] == 1);
            MaVersions["ИПТ-И"] = (raw[4], raw[5] == 1);
            MaVersions["ИПТ-СИ"] = (raw[6], raw[7] == 1);
            MaVersions["ИПД-И"] = (raw[8], raw[9] == 1);
            MaVersions["ИПП-И"] = (raw[10], raw[11] == 1);
            MaVersions["ИПП-СИ"] = (raw[12], raw[13] == 1);
            MaVersions["УДП-И"] = (raw[14], raw[15] == 1);
            MaVersions["МКВ2-И"] = (raw[16], raw[17] == 1);
            MaVersions["МКВ4-И"] = (raw[18], raw[19] == 1);
            MaVersions["МКР2-И"] = (raw[20], raw[21] == 1);
            MaVersions["МКР4-И"] = (raw[22], raw[23] == 1);
            MaVersions["ИПР-И-В"] = (raw[24], raw[25] == 1);
            MaVersions["МКВ2Р2-И"] = (raw[26], raw[27] == 1);
            MaVersions["МКВ2А-И"] = (raw[28], raw[29] == 1);
            MaVersions["МКО(В)-И"] = (raw[30], raw[31] == 1);
            MaVersions["МКО(С)-И"] = (raw[32], raw[33] == 1);
            MaVersions["МКС-И"] = (raw[34], raw[35] == 1);
            MaVersions["ИПД/Т-И"] = (raw[36], raw[37] == 1);
            MaVersions["ИПД/Т-СИ"] = (raw[38], raw[39] == 1);
            // The KL loader is stored in MaVersions under its own name, so ToString lists it among
            // the MA entries.
            MaVersions["Загрузчик КЛ"] = (raw[40], raw[41] == 1);

            return this;
        }
        /// <summary>
        /// Formats KlVersion and then each MaVersions entry in dictionary enumeration order.
        /// </summary>
        public override string ToString()
        {
            var mas = new StringBuilder();
            foreach (var pair in MaVersions)
            {
                mas.AppendLine($"[{pair.Key}] : {pair.Value}");
            }

            return $"КЛ-И: {KlVersion},\r\n" +
                   $"Версии МА: [\r\n{mas}]";
        }
    }
}
