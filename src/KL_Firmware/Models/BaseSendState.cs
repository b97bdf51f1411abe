/*
 * Holds the send state of a firmware upload; derived classes may use the protected _state field
 * directly.
 */
using KL_Firmware.Enums;

namespace KL_Firmware.Models
{
    public class BaseSendState
    {
        protected SendState _state;

        /// <summary>
        /// Состояние отправки прошивки
        /// </summary>
        public SendState State
        {
            get => _state;
            set => _state = value;
        }
    }
}
