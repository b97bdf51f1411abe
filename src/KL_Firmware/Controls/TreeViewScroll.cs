/*
 * Extends a tree view with a Scrolled event, raised on thumb-track or end-scroll vertical scroll
 * messages when the top visible node has changed. It also adds one-line scroll methods that feed
 * WM_VSCROLL into the control's own message handler.
 */
using System;
using System.Windows.Forms;

namespace KL_Firmware.Controls
{

    public class TreeViewScroll : TreeView
    {
        /// <summary>
        /// Top node passed with the last Scrolled event; a new event fires only when TopNode
        /// differs from it.
        /// </summary>
        private TreeNode mLastTop;

        public class ScrollEventArgs
        {
            private TreeNode mTop;
            private bool mTracking;
            public ScrollEventArgs(TreeNode top, bool tracking)
            {
                mTop = top;
                mTracking = tracking;
            }
            public TreeNode Top
            {
                get { return mTop; }
            }
            public bool Tracking
            {
                get { return mTracking; }
            }
        }
        public delegate void ScrollEventHandler(object sender, ScrollEventArgs e);
        public event ScrollEventHandler Scrolled;
        private const int WM_VSCROLL = 0x115;
        private const int SB_THUMBTRACK = 5;
        private const int SB_ENDSCROLL = 8;
        private const int SB_LINEUP = 0;
        private const int SB_LINEDOWN = 1;

        public void ScrollDown()
        {
            if (IsDisposed) return;
            // Handled synchronously through WndProc; a line-down or line-up code by itself never
            // raises Scrolled, as only thumb-track and end-scroll codes do.
            var msg = Message.Create(Handle, WM_VSCROLL, new IntPtr(SB_LINEDOWN), IntPtr.Zero);
            this.WndProc(ref msg);
        }
        public void ScrollUp()
        {
            if (IsDisposed) return;
            var msg = Message.Create(Handle, WM_VSCROLL, new IntPtr(SB_LINEUP), IntPtr.Zero);
            this.WndProc(ref msg);
        }
        protected override void WndProc(ref Message m)
        {
            if (IsDisposed) return;
            base.WndProc(ref m);
            if (Scrolled != null && m.Msg == WM_VSCROLL && TopNode != mLastTop)
            {
                // Base handling has already run, so TopNode reflects the scroll; only the low word
                // holds the code, so 0x00320005 gives 5, thumb-track, and Tracking is true.
                int sbevt = m.WParam.ToInt32() & 0xffff;
                if (sbevt == SB_THUMBTRACK || sbevt == SB_ENDSCROLL)
                {
                    Scrolled(this, new ScrollEventArgs(this.TopNode, sbevt == SB_THUMBTRACK));
                    mLastTop = TopNode;
                }
            }
        }
    }
}
