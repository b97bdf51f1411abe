/*
 * Checks the rectangles DrawHelper computes for a panel of a given width and height: how many
 * tiles each layout makes, their size and spacing, where the inner rectangles and buttons sit, and
 * that a second call with a smaller height shrinks the tiles. The arrays start empty and are
 * filled through ref by each call.
 */
using System.Drawing;
using KL_Firmware.Common;
using Xunit;

namespace KL_Firmware.Tests
{
    public class DrawHelperTests
    {
        [Fact]
        public void UaTilesTakeTheirSizeFromWidthOrHeight()
        {
            Rectangle[] rects = new Rectangle[0], inner = new Rectangle[0];

            DrawHelper.RecalculateRectangles(ref rects, ref inner, 1058, 1000);

            Assert.Equal(250, rects.Length);
            Assert.Equal(40, rects[0].Width);
            Assert.Equal(new Rectangle(rects[26].X, 42, 34, 34), inner[26]);
            // Tiles are 40 wide and neighbours start 42 apart, so a 2-pixel gap separates them.
            Assert.Equal(rects[0].X + 42, rects[1].X);

            DrawHelper.RecalculateRectangles(ref rects, ref inner, 1058, 318);

            Assert.Equal(30, rects[0].Height);
        }

        [Fact]
        public void KlLayoutPlacesTwoButtonsPerTileAndBkuFollowsIt()
        {
            Rectangle[] rects = new Rectangle[0], inner = new Rectangle[0], buttons = new Rectangle[0];
            Rectangle[] bkuRects = new Rectangle[0], bkuInner = new Rectangle[0], bkuButtons = new Rectangle[0];
            // NeedRedrawButtons is static and shared, so it is cleared first; the assertion below
            // then shows that these calls set it.
            DrawHelper.NeedRedrawButtons = false;

            DrawHelper.RecalculateRectanglesKl(ref rects, ref inner, ref buttons, 1052, 2000);
            DrawHelper.RecalculateRectanglesBku(ref bkuRects, ref bkuInner, ref bkuButtons, 414, 2000);

            Assert.True(DrawHelper.NeedRedrawButtons);
            Assert.Equal((8, 16), (rects.Length, buttons.Length));
            Assert.Equal(260, rects[0].Width);
            // Tile 4 starts a new row at X 0, so four 260-wide tiles fit in 1052, and its Y of 264
            // leaves a 4-pixel gap under the first row.
            Assert.Equal(new Rectangle(0, 264, 260, 260), rects[4]);
            Assert.Equal(inner[5].X + 3, buttons[10].X);
            // Button 11 starts one button height above button 10, stacked in the same tile 5.
            Assert.Equal(buttons[10].Y - buttons[10].Height, buttons[11].Y);
            Assert.True(buttons[10].Bottom < inner[5].Bottom);
            Assert.Equal((40, 50), (bkuRects.Length, bkuRects[0].Width));
            Assert.Equal(bkuInner[9].X + 3, bkuButtons[9].X);

            DrawHelper.RecalculateRectanglesBku(ref bkuRects, ref bkuInner, ref bkuButtons, 414, 300);

            Assert.Equal(50, bkuRects[0].Width);

            DrawHelper.RecalculateRectanglesKl(ref rects, ref inner, ref buttons, 1052, 364);

            Assert.Equal(180, rects[0].Height);
        }
    }
}
