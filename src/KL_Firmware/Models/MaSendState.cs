using KL_Firmware.Enums;

namespace KL_Firmware.Models
{
    public class MaSendState : BaseSendState
    {
        /// <summary>
        /// Состояние отправки прошивки для МА
        /// </summary>
        /// <param name="klAddress">Адрес контроллера КЛ</param>
        /// <param name="maType">Тип МА</param>
        public MaSendState(byte klAddress, string maType)
        {
            KlAddress = klAddress;
            MaType = maType;
            // The base state field starts at Ready, so a new send is never treated as already
            // running or finished.
            _state = SendState.Ready;
        }

        public byte KlAddress { get; }

        public string MaType { get; }
    }
}
