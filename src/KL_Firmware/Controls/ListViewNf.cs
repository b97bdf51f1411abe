using System.Windows.Forms;

namespace KL_Firmware.Controls
{
    /// <summary>
    /// ListView с двойной буферизацией и без стирания фона (WM_ERASEBKGND)
    /// </summary>
    internal class ListViewNf : ListView
    {
        public ListViewNf()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.EnableNotifyMessage, true);
        }

        protected override void OnNotifyMessage(Message m)
        {
            // Message 0x14 is WM_ERASEBKGND; dropping it stops the background erase and cuts
            // flicker.
            if (m.Msg != 0x14)
                base.OnNotifyMessage(m);
        }
    }
}
