/*
 * Records which firmware parts of a device should be patched and packs those choices into register
 * words through ToRaw. The bit layout differs between KL and BKU modes.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using KL_Firmware.Common;
using KL_Firmware.Enums;

namespace KL_Firmware.Models
{
    public class FirmwareToUpdate
    {
        public bool KlUpdate;
        public bool KlLoaderUpdate;
        public bool BkuUpdate;
        public bool BkuLoaderUpdate;
        public IDictionary<int, bool> MaUpdate;
        public FirmwareMode Mode;

        /// <summary>
        /// Информация о том какие прошивки нужно обновить
        /// </summary>
        /// <param name="mode"></param>
        public FirmwareToUpdate(FirmwareMode mode)
        {
            Mode = mode;
            MaUpdate = new Dictionary<int, bool>();
        }

        public ushort[] ToRaw()
        {
            // KL layout: bit 0 is KlUpdate, bits 1 to MaCount are the MA flags, and the KL loader
            // flag follows, MaCount + 2 bits in all.
            var bits = new List<bool>(Constants.MaCount + 1) {KlUpdate};
            if (Mode == FirmwareMode.BKU)
            {
                // BKU layout replaces the list: a zero bit and MaCount zero MA bits, then
                // BkuUpdate and BkuLoaderUpdate, so the BKU flags start where the KL loader flag
                // sits.
                bits = new List<bool>(Constants.MaCount + 3) {false};
                for (int i = 1; i <= Constants.MaCount; i++)
                {
                    bits.Add(false);
                }

                bits.Add(BkuUpdate);
                bits.Add(BkuLoaderUpdate);
                return bits.BitsToUshorts();
            }

            for (int i = 1; i <= Constants.MaCount; i++)
            {
                // MA addresses missing from MaUpdate are written as false, and keys outside 1 to
                // MaCount are never written.
                bits.Add(MaUpdate.ContainsKey(i) && MaUpdate[i]);
            }

            bits.Add(KlLoaderUpdate);
            return bits.BitsToUshorts();
        }

        public override string ToString()
        {
            if (Mode == FirmwareMode.BKU)
            {
                return $"БКУ: {BkuUpdate},\r\n" +
                       $"Загрузчик БКУ: {BkuLoaderUpdate},\r\n";
            }
            
            var mas = new StringBuilder();
            foreach (var pair in MaUpdate)
            {
                mas.AppendLine($"[{pair.Key}] : {(pair.Value ? 1 : 0)}");
            }

            return $"КЛ-И: {KlUpdate},\r\n" +
                   $"Загрузчик КЛ: {KlLoaderUpdate},\r\n" +
                   $"Таблица подлежащих прошивке МА: [\r\n{mas}]";
        }
    }
}
