/*
 * Draws a progress bar itself using the system progress-bar visuals and centres a caption over it.
 * The caption is either text given to the constructor or SetText, or the integer percentage of
 * Value against Maximum.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KL_Firmware.Controls
{
    public class InfoProgressBar : ProgressBar
    {
        private string _text;
        /// <summary>
        /// ProgressBar с выводом текста о состоянии
        /// </summary>
        /// <param name="text"></param>
        public InfoProgressBar(string text = null)
        {
            _text = text;
            // UserPaint hands all drawing to OnPaint, and double buffering with painting inside
            // WM_PAINT keeps caption redraws from flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        public void SetText(string text)
        {
            _text = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var rec = ClientRectangle;
            var g = e.Graphics;
            ProgressBarRenderer.DrawHorizontalBar(g, rec);
            rec.Inflate(-3, -3);
            if (Value > 0)
            {
                // Fill width is the inset width scaled by Value / Maximum: Value 25 of Maximum 100
                // over a 200-pixel interior gives 50 pixels.
                var clip = new Rectangle(rec.X, rec.Y, (int) (Math.Round((float) Value / Maximum * rec.Width)),
                    rec.Height);
                ProgressBarRenderer.DrawHorizontalChunks(g, clip);
            }

            // Truncated, not rounded: 2 of 3 gives 66; a null caption shows this, so SetText(null)
            // switches back to the percentage.
            var percent = (int) ((double) Value / Maximum * 100);
            var str = _text ?? percent + "%";
            var f = g.MeasureString(str, SystemFonts.MessageBoxFont);
            var point = new Point(Convert.ToInt32((Width / 2) - f.Width / 2),
                Convert.ToInt32((Height / 2) - f.Height / 2));

            g.DrawString(str, SystemFonts.MessageBoxFont, Brushes.Black, point);
        }
    }
}
