using System;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>The legibility rule for a vertically constrained text stack: never snap back to the nominal
    /// scale and overflow a known band, but never shrink below a documented readable floor either. An unknown
    /// band is a no-op (the caller keeps its configured clamp and its original fallback line).</summary>
    public static class ResultsBandFit
    {
        /// <summary>Below this a glyph is not legible at all; a narrow band below it keeps its seat regardless.</summary>
        public const int AbsoluteMinimumPixels = 3;

        /// <summary>Pixels available to each of <paramref name="rows"/> when <paramref name="bandHeight"/> is
        /// divided evenly — the budget the panel's line slots are stretched to by <c>flexibleHeight</c>.</summary>
        public static float RowBudget(float bandHeight, int rows)
        {
            if (!float.IsFinite(bandHeight) || bandHeight <= 0f)
            {
                return 0f;
            }
            // Zero or negative rows are treated as one, so the whole band is the budget.
            if (rows < 1)
            {
                rows = 1;
            }
            return bandHeight / rows;
        }

        /// <summary>Pixels one text row of a TextMeshPro font near <paramref name="fontPixels"/> occupies on
        /// screen, for the panel's design density. Line spacing and the row's own em gap scale together, so
        /// the larger of the two governs.</summary>
        public static float RowHeight(float fontPixels, PanelDensity density, float rowEm = 1.5f)
        {
            if (!float.IsFinite(fontPixels) || fontPixels <= 0f)
            {
                return 0f;
            }
            // A non-positive or non-finite density falls back to the compact row scale.
            float scale = (float.IsFinite(density.Row) && density.Row > 0f) ? density.Row : PanelDensity.Compact.Row;
            // Row em at or below 1 is replaced by 1.5.
            float em = float.IsFinite(rowEm) && rowEm > 1f ? rowEm : 1.5f;
            // Example: 20-pixel font, scale 1.0, em 1.5 gives max(29, 30) = 30 pixels.
            return Math.Max(fontPixels * 1.45f * scale, fontPixels * em);
        }

        /// <summary>Row pixels per font pixel for a density: <see cref="RowHeight"/> for a one-pixel font.</summary>
        public static float EmPerGlyphPixel(PanelDensity density, float rowEm = 1.5f)
        {
            float scale = (float.IsFinite(density.Row) && density.Row > 0f) ? density.Row : PanelDensity.Compact.Row;
            float em = float.IsFinite(rowEm) && rowEm > 1f ? rowEm : 1.5f;
            return Math.Max(1.45f * scale, em);
        }

        /// <summary>The font size, in that font's own pixels, whose text row fits in
        /// <paramref name="bandHeight"/> split <paramref name="rows"/> ways — the inverse of
        /// <see cref="RowHeight"/>. A positive <paramref name="ceiling"/> never lets the panel grow past its
        /// configured scale.</summary>
        public static int FontForBand(float bandHeight, int rows, PanelDensity density, int ceiling,
                                      float rowEm = 1.5f)
        {
            float budget = RowBudget(bandHeight, rows);
            if (!(budget > 0f))
            {
                // An empty or unknown band keeps the configured ceiling; with no ceiling it yields the absolute minimum.
                return ceiling > 0 ? ceiling : AbsoluteMinimumPixels;
            }

            float emPerPixel = EmPerGlyphPixel(density, rowEm);
            // Flooring keeps the chosen size from overflowing its budget.
            int fit = (int)Math.Floor(budget / emPerPixel);
            if (fit < AbsoluteMinimumPixels)
            {
                fit = AbsoluteMinimumPixels;
            }
            // A ceiling of 0 or less means no cap.
            if (ceiling > 0 && fit > ceiling)
            {
                fit = ceiling;
            }
            return fit;
        }

        /// <summary>The typography floor for a stack that, at full size, does not fit its band.
        /// If the <paramref name="readableFloor"/> already fits, that floor is used untouched; otherwise the
        /// floor drops to the size that fits, never below <see cref="AbsoluteMinimumPixels"/>.
        /// <paramref name="squeezed"/> reports that degraded case so the caller can record it.</summary>
        public static int FloorForBand(float bandHeight, int rows, PanelDensity density,
                                       int readableFloor, out bool squeezed, float rowEm = 1.5f)
        {
            int wanted = readableFloor < AbsoluteMinimumPixels ? AbsoluteMinimumPixels : readableFloor;
            if (!(RowBudget(bandHeight, rows) > 0f))
            {
                squeezed = false;
                return wanted;
            }
            // Passing no ceiling measures the true fit before comparing it with the wanted floor.
            int fit = FontForBand(bandHeight, rows, density, 0, rowEm);
            squeezed = fit < wanted;
            int floor = squeezed ? fit : wanted;
            return floor < AbsoluteMinimumPixels ? AbsoluteMinimumPixels : floor;
        }

        /// <summary>The band height a stack of <paramref name="rows"/> rows needs at the absolute-minimum
        /// font for a density — below this no band, however clamped, can hold the stack, and the panel
        /// overlaps on purpose.</summary>
        public static float MinimumDrawableHeight(int rows, PanelDensity density)
        {
            // At least one row is counted, so zero rows still give one row's height.
            return Math.Max(1, rows) * RowHeight(AbsoluteMinimumPixels, density);
        }
    }
}
