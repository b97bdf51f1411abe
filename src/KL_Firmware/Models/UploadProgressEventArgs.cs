/*
 * Carries one progress report of a firmware upload: send state, percentage, KL address, firmware
 * kind and details. A count of packets left can be set afterwards.
 */
using System;
using Common;
using KL_Firmware.Common;
using KL_Firmware.Enums;

namespace KL_Firmware.Models
{
    public class UploadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Аргументы события с прогрессом прошивки
        /// </summary>
        /// <param name="state">Состояние прошивки</param>
        /// <param name="percent">Процент выполнения</param>
        /// <param name="klAddress">Сетевой адрес КЛ</param>
        /// <param name="firmwareType">Тип прошивки (КЛ, БКУ, иначе - МА)</param>
        /// <param name="details">Дополнительная информация</param>
        /// <param name="isPacket">Это пакет?</param>
        public UploadProgressEventArgs(SendState state, float percent, byte klAddress, byte firmwareType, string details, bool isPacket = false)
        {
            // KlAiType maps to Kl and BkuType to Bku; every other code is treated as an MA.
            Type = firmwareType == Constants.KlAiType
                ? UpdateProgressEventType.Kl
                : firmwareType == Constants.BkuType
                    ? UpdateProgressEventType.Bku
                    : UpdateProgressEventType.Ma;
            Percent = percent;
            State = state;
            KlAddress = klAddress;
            // Only the KL code gets a fixed name; every other code, the BKU one included, is named
            // through CommonTypes.GetMaType.
            FirmwareType = firmwareType == Constants.KlAiType ? "КЛ" : CommonTypes.GetMaType(firmwareType);
            Details = details;
            IsPacket = isPacket;
        }

        /// <summary>
        /// Returns the same instance so the call can be chained after construction; PacketsLeft
        /// stays 0 until it is called.
        /// </summary>
        public UploadProgressEventArgs SetPacketsLeft(int packetsLeft)
        {
            PacketsLeft = packetsLeft;
            return this;
        }

        public bool IsPacket { get; }
        public int PacketsLeft { get; private set; }
        public UpdateProgressEventType Type { get; }

        public SendState State { get; }

        public float Percent { get; }

        public string Details { get; }

        public byte KlAddress { get; }

        public string FirmwareType { get; }
    }
}
