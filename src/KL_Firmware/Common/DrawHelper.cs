/*
 * Lays out square cells for three grid views and sizes their fonts to match: 25 by 10 cells, 4 by
 * 2 cells with two buttons each, and 8 by 5 cells with one button each. Each Recalculate method
 * takes the available width and height and picks the largest cell that fits both. It then computes
 * a horizontal offset for the grid and hands new arrays back through the ref parameters. Cell
 * sizes, fonts and the NeedRedrawButtons flag are static and shared by every caller. The 8 by 5
 * layout reads DataFontKl, which only the 4 by 2 layout creates, so that layout must have run at
 * least once first.
 */
using System;
using System.Drawing;

namespace KL_Firmware.Common
{
    public static class DrawHelper
    {
        /// <summary>
        /// Minimum cell sides for the 25 by 10, 4 by 2 and 8 by 5 layouts; _minRectSize is also the
        /// gap the 4 by 2 and 8 by 5 layouts leave below their buttons.
        /// </summary>
        private const int _minRectSize = 20;
        private const int _minRectSizeKl = 180;
        private const int _minRectSizeBku = 25;
        /// <summary>
        /// Gaps between neighbouring cells for the same three layouts, in the same order.
        /// </summary>
        private const int _rectBorderSize = 2;
        private const int _rectBorderSizeKl = 4;
        private const int _rectBorderSizeBku = 2;

        /// <summary>
        /// Last cell sides chosen by each layout; the inner sizes are 12 smaller, which leaves a
        /// 6-unit inset on every side.
        /// </summary>
        public static int CurrentRectSize = 0;
        public static int CurrentRectSizeKl = 0;
        public static int CurrentRectSizeBku = 0;
        public static int CurrentInnerRectSizeKl = 0;
        public static int CurrentInnerRectSizeBku = 0;

        /// <summary>
        /// These fonts are disposed and recreated on each effective resize, so any code holding an
        /// earlier Font reference must not draw with it afterwards.
        /// </summary>
        public static Font AddressFont;
        public static Font MaTypeFont;
        public static Font ProgressFont;
        
        public static Font AddressFontKl;
        public static Font AddressFontBku;
        public static Font DataFontKl;

        /// <summary>
        /// These have fixed sizes; no method in this class recalculates them.
        /// </summary>
        public static Font AddressLoaderFont = new Font(FontFamily.GenericMonospace, 10f);
        public static Font VersionLoaderFont = new Font(FontFamily.GenericMonospace, 8f);
        public static Font ProgressLoaderFont = new Font(FontFamily.GenericMonospace, 9f);

        /// <summary>
        /// Set by the 4 by 2 and 8 by 5 layouts whenever they rebuild their buttons; nothing in
        /// this class clears it.
        /// </summary>
        public static bool NeedRedrawButtons = false;
        

        /// <summary>
        /// The cell side comes from the width spread over 8 columns and then shrinks to fit 5 rows
        /// if needed. With width 1000 and height 400, 986 / 8 rounds to 123; 5 * 123 + 2 = 617 is
        /// taller than 400, so (400 - 2) / 5 rounds to 80, and the offset is (1000 - 640 - 16) / 7
        /// = 49.
        /// </summary>
        public static void RecalculateRectanglesBku(ref Rectangle[] rects, ref Rectangle[] innerRects, ref Rectangle[] buttons, int width, int height)
        {
            var rectSize = (int) Math.Round(Math.Max((width - 14) / 8.0, _minRectSizeBku));

            if (rectSize * 5 + _rectBorderSizeBku > height)
            {
                rectSize = (int) Math.Round(Math.Max((height - _rectBorderSizeBku) / 5.0, _minRectSizeBku));
            }

            var marginBetweenRequestRects = (width - rectSize * 8 - 16) / 7;
            // A negative offset, from a narrow window or from cells held at their minimum size, is
            // clamped to 0 so the grid starts at the left edge.
            if (marginBetweenRequestRects < 0)
            {
                marginBetweenRequestRects = 0;
            }

            // Returns early when the size and margin are unchanged, so fonts are not disposed and
            // recreated on every resize event.
            if (rects.Length != 0 && rects[0].Height == rectSize && rects[0].X == marginBetweenRequestRects)
            {
                return;
            }

            CurrentRectSizeBku = rectSize;
            CurrentInnerRectSizeBku = rectSize - 12;
            RecalculateFontBku(rectSize);

            // Cells are stored row-major at index x + y * 8, so column 3 of row 1 is element 11.
            var rectsNew = new Rectangle[40];
            var rectsButtonsNew = new Rectangle[40];
            var innerRectsNew = new Rectangle[40];

            for (var x = 0; x < 8; x++)
            for (var y = 0; y < 5; y++)
            {
                rectsNew[x + y * 8] = new Rectangle(
                    x * (rectSize + _rectBorderSizeBku) + marginBetweenRequestRects,
                    y * (rectSize + _rectBorderSizeBku),
                    CurrentRectSizeBku,
                    CurrentRectSizeBku);

                innerRectsNew[x + y * 8] = new Rectangle(
                    x * (rectSize + _rectBorderSizeBku) + 6 + marginBetweenRequestRects,
                    y * (rectSize + _rectBorderSizeBku) + 6,
                    CurrentInnerRectSizeBku,
                    CurrentInnerRectSizeBku);
                
                // DataFontKl must already exist, because this layout does not create it. The
                // button's bottom edge lands 14 above the cell's bottom: the inner top (cell top +
                // 6), plus rectSize, minus 20.
                var buttonHeight = DataFontKl.Size + 20;
                    
                rectsButtonsNew[x + y * 8] = new Rectangle(
                    innerRectsNew[x + y * 8].X + 3,
                    (int) (innerRectsNew[x + y * 8].Y + rectSize - _minRectSize - buttonHeight),
                    innerRectsNew[x + y * 8].Width - 6,
                    (int) buttonHeight);
            }

            // The caller's variables change only here, after the new arrays are fully built.
            rects = rectsNew;
            innerRects = innerRectsNew;
            buttons = rectsButtonsNew;

            NeedRedrawButtons = true;
        }

        /// <summary>
        /// With width 1100 and height 500, (1100 - 12) / 4 gives 272. Since 2 * 272 + 4 = 548
        /// exceeds 500, the side becomes (500 - 4) / 2 = 248, and the offset is (1100 - 992 - 12) /
        /// 2 = 48.
        /// </summary>
        public static void RecalculateRectanglesKl(ref Rectangle[] rects, ref Rectangle[] innerRects, ref Rectangle[] buttons, int width,
            int height)
        {
            var rectSize = (int) Math.Round(Math.Max((width - 12) / 4.0, _minRectSizeKl));

            if (rectSize * 2 + _rectBorderSizeKl > height)
            {
                rectSize = (int) Math.Round(Math.Max((height - _rectBorderSizeKl) / 2.0, _minRectSizeKl));
            }

            var marginBetweenRequestRects = (width - rectSize * 4 - 12) / 2;
            if (marginBetweenRequestRects < 0)
            {
                marginBetweenRequestRects = 0;
            }

            // Cell 0 sits in column 0, so its X equals the previous offset; an unchanged size and
            // offset keep the existing arrays and fonts. An empty rects array always forces a
            // rebuild, and rects must not be null.
            if (rects.Length != 0 && rects[0].Height == rectSize && rects[0].X == marginBetweenRequestRects)
            {
                return;
            }

            CurrentRectSizeKl = rectSize;
            CurrentInnerRectSizeKl = rectSize - 12;
            RecalculateFontKl(rectSize);

            var rectsNew = new Rectangle[8];
            // Each cell has two buttons: element 2k is the lower one and element 2k + 1 sits
            // directly above it.
            var rectsButtonsNew = new Rectangle[8 * 2];
            var innerRectsNew = new Rectangle[8];

            for (var x = 0; x < 4; x++)
            for (var y = 0; y < 2; y++)
            {
                rectsNew[x + y * 4] = new Rectangle(
                    x * (rectSize + _rectBorderSizeKl) + marginBetweenRequestRects,
                    y * (rectSize + _rectBorderSizeKl),
                    CurrentRectSizeKl,
                    CurrentRectSizeKl);

                innerRectsNew[x + y * 4] = new Rectangle(
                    x * (rectSize + _rectBorderSizeKl) + 6 + marginBetweenRequestRects,
                    y * (rectSize + _rectBorderSizeKl) + 6,
                    CurrentInnerRectSizeKl,
                    CurrentInnerRectSizeKl);
                    
                
                // Read after RecalculateFontKl, so it reflects the new size. A 260 cell gives a
                // font size of 10, a button height of 30 and a margin of 30, so the lower button
                // sits 180 and the upper 150 below the inner area's top.
                var buttonHeight = DataFontKl.Size + 20;
                var margin = DataFontKl.Size + 12 + 8;
                    
                rectsButtonsNew[(x + y * 4) * 2] = new Rectangle(
                    innerRectsNew[x + y * 4].X + 3,
                    (int) (innerRectsNew[x + y * 4].Y + rectSize - _minRectSize - margin - buttonHeight),
                    innerRectsNew[x + y * 4].Width - 6,
                    (int) buttonHeight);
                    
                rectsButtonsNew[(x + y * 4) * 2 + 1] = new Rectangle(
                    innerRectsNew[x + y * 4].X + 3,
                    (int) (innerRectsNew[x + y * 4].Y + rectSize - _minRectSize - margin - buttonHeight * 2),
                    innerRectsNew[x + y * 4].Width - 6,
                    (int) buttonHeight);
            }

            rects = rectsNew;
            innerRects = innerRectsNew;
            buttons = rectsButtonsNew;

            NeedRedrawButtons = true;
        }

        public static void RecalculateRectangles(ref Rectangle[] rects, ref Rectangle[] innerRects, int width,
            int height)
        {
            // Spreads the width over 25 columns after subtracting the borders. Width 1308 gives
            // (1308 - 40 - 18) / 25 = 50, which needs 10 * 50 + 18 = 518 of height, with an offset
            // of (1308 - 1250 - 36) / 2 = 11.
            var rectSize = (int) Math.Round(Math.Max((width - 20 * _rectBorderSize - 18) / 25.0, _minRectSize));

            if (rectSize * 10 + 9 * _rectBorderSize > height)
            {
                rectSize = (int) Math.Round(Math.Max((height - 9 * _rectBorderSize) / 10.0, _minRectSize));
            }

            var marginBetweenRequestRects = (width - rectSize * 25 - 36) / 2;
            if (marginBetweenRequestRects < 0)
            {
                marginBetweenRequestRects = 0;
            }

            if (rects.Length != 0 && rects[0].Height == rectSize && rects[0].X == marginBetweenRequestRects)
            {
                return;
            }

            CurrentRectSize = rectSize;
            RecalculateFont(rectSize);

            var rectsNew = new Rectangle[250];
            var innerRectsNew = new Rectangle[250];

            for (var x = 0; x < 25; x++)
            for (var y = 0; y < 10; y++)
            {
                rectsNew[x + y * 25] = new Rectangle(
                    x * (rectSize + _rectBorderSize) + marginBetweenRequestRects,
                    y * (rectSize + _rectBorderSize),
                    rectSize,
                    rectSize);

                // Inner rectangles share the outer origin and are 6 smaller, so unlike the other
                // layouts they are not inset. This layout has no buttons and leaves
                // NeedRedrawButtons unchanged.
                innerRectsNew[x + y * 25] = new Rectangle(
                    x * (rectSize + _rectBorderSize) + marginBetweenRequestRects,
                    y * (rectSize + _rectBorderSize),
                    rectSize - _rectBorderSize * 3,
                    rectSize - _rectBorderSize * 3);
            }

            rects = rectsNew;
            innerRects = innerRectsNew;
        }

        /// <summary>
        /// Fonts scale with the cell: a 60 cell gives address and progress fonts of size 10 and a
        /// type font of about 8.6.
        /// </summary>
        private static void RecalculateFont(int rectSize)
        {
            AddressFont?.Dispose();
            MaTypeFont?.Dispose();
            ProgressFont?.Dispose();

            AddressFont = new Font(FontFamily.GenericMonospace, rectSize / 6.0f, FontStyle.Regular);
            MaTypeFont = new Font(FontFamily.GenericMonospace, rectSize / 7.0f, FontStyle.Regular);
            ProgressFont = new Font(FontFamily.GenericMonospace, rectSize / 6.0f, FontStyle.Regular);
        }

        /// <summary>
        /// Only this method creates DataFontKl, and the 8 by 5 layout also relies on it for its
        /// button heights.
        /// </summary>
        private static void RecalculateFontKl(int rectSize)
        {
            AddressFontKl?.Dispose();
            DataFontKl?.Dispose();

            AddressFontKl = new Font(FontFamily.GenericMonospace, rectSize / 12.0f, FontStyle.Regular);
            DataFontKl = new Font(FontFamily.GenericMonospace, rectSize / 26.0f, FontStyle.Regular);
        }
        
        /// <summary>
        /// Only the address font follows this layout's cell size.
        /// </summary>
        private static void RecalculateFontBku(int rectSize)
        {
            AddressFontBku?.Dispose();

            AddressFontBku = new Font(FontFamily.GenericMonospace, rectSize / 12.0f, FontStyle.Regular);
        }
    }
}
