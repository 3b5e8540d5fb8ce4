using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Pure result-screen geometry: glyph size, strip, width fit and upper anchors.
/// Nothing here uses Unity types.
/// </summary>
public static class ResultAutoBoardContract
{
    public const float BaselineScreenHeight = 1080f;
    public const int BaselineGlyphPixels = 12;
    public const int MaximumGlyphPixels = 48;
    public const float TopMarginDesign = 8f;

    /// <summary>Glyph height is a linear physical target; it never carries a multiplier.</summary>
    public static int TargetGlyphPixels(float screenHeight)
    {
        if (!float.IsFinite(screenHeight) || screenHeight <= 10.8f)
            return BaselineGlyphPixels;
        // Math.Round rounds halves to even. 1440 gives 16, and 1125 gives 12.5, which becomes 12.
        // The 48 cap is reached at 4320.
        int pixels = (int)Math.Round(BaselineGlyphPixels * (screenHeight / (double)BaselineScreenHeight));
        if (pixels < ResultsBandFit.AbsoluteMinimumPixels)
            pixels = ResultsBandFit.AbsoluteMinimumPixels;
        if (pixels > MaximumGlyphPixels)
            pixels = MaximumGlyphPixels;
        return pixels;
    }

    /// <summary>Resolution strip: below the first 25%, above the last 20%.</summary>
    public static bool TryResolutionStrip(int width, int height, out BoardStrip strip)
    {
        strip = default;
        if (width <= 16f || height <= 16f)
            return false;
        // Example at 1080: top 270, foot 864.
        float top = Math.Max(8f, height * 0.25f);
        float foot = Math.Min(height - 8f, height * 0.8f);
        if (!(foot > top))
            return false;
        strip = new BoardStrip(top, foot, false, float.NaN, float.NaN, true,
            ResultFooterSource.None, 0.96f);
        return true;
    }

    /// <summary>
    /// Proportional width fit: scales every column, field, separator and gap
    /// by the same ratio so the grid fits <paramref name="width"/>.
    /// </summary>
    public static PanelGrid ConstrainWidth(PanelGrid grid, float width)
    {
        // This only shrinks. A null grid, a grid that already fits, or a NaN or non-positive width
        // comes back as the same instance.
        if (grid == null || !(width > 0f) || grid.Width <= width)
            return grid;
        float ratio = width / grid.Width;
        // Arrays are cloned so the input grid keeps its widths. Row height and font size are not
        // scaled; only horizontal sizes change. Example: a grid 1200 wide fit to 900 scales
        // everything by 0.75.
        float[] cells = (float[])grid.CellWidths.Clone();
        float[][] fields = new float[grid.FieldWidths.Length][];
        for (int i = 0; i < cells.Length; i++)
            cells[i] *= ratio;
        for (int r = 0; r < fields.Length; r++)
        {
            fields[r] = (float[])grid.FieldWidths[r].Clone();
            for (int c = 0; c < fields[r].Length; c++)
                fields[r][c] *= ratio;
        }
        return new PanelGrid(cells, fields, grid.SeparatorWidth * ratio, grid.Gap * ratio,
            grid.RowHeight, grid.FontPixels, grid.Rows, grid.Density, grid.RightAligned);
    }

    public static float TopMargin(float screenHeight)
    {
        if (!float.IsFinite(screenHeight) || screenHeight <= 10.8f)
            return TopMarginDesign;
        float margin = TopMarginDesign * (screenHeight / BaselineScreenHeight);
        // Scales up with height but, unlike Clearance, never goes below the design 8: 16 at 2160,
        // and 8 at 720.
        return margin < TopMarginDesign ? TopMarginDesign : margin;
    }

    /// <summary>
    /// Success callers must prove the native bottom edge of the completion icons.
    /// The screen-top fallback is confined to the failure route.
    /// </summary>
    public static bool TryUpperAnchor(bool successPage, float screenHeight, float completionBottom,
        out float anchor, out ResultBoundSource source)
    {
        anchor = float.NaN;
        source = ResultBoundSource.None;
        if (!float.IsFinite(screenHeight) || screenHeight <= 16f)
            return false;
        // An icon bottom that is NaN, negative or inside the bottom margin fails the success page
        // rather than falling back.
        if (successPage)
        {
            if (!float.IsFinite(completionBottom) || completionBottom < 0f ||
                completionBottom >= screenHeight - ResultsBounds.ScreenMargin)
            {
                return false;
            }
            anchor = completionBottom;
            source = ResultBoundSource.IconRow;
            return true;
        }
        // Failure pages ignore completionBottom.
        anchor = TopMargin(screenHeight);
        source = ResultBoundSource.ScreenTopMargin;
        return true;
    }

    /// <summary>
    /// Failure anchor ranking: starts at the top margin; a title bottom beyond
    /// it wins, and a measured control top more than half a pixel beyond the
    /// current anchor wins over both.
    /// </summary>
    public static bool TryFailureAnchor(float screenHeight, float titleBottom,
        float measuredControlTop, out float anchor, out ResultBoundSource source)
    {
        anchor = float.NaN;
        source = ResultBoundSource.None;
        if (!float.IsFinite(screenHeight) || screenHeight <= 16f)
            return false;
        float cap = screenHeight - ResultsBounds.ScreenMargin;
        if (!(cap > ResultsBounds.ScreenMargin))
            return false;
        anchor = TopMargin(screenHeight);
        source = ResultBoundSource.ScreenTopMargin;
        // The title must lie below the margin and above the cap to win.
        if (float.IsFinite(titleBottom) && titleBottom > anchor && titleBottom < cap)
        {
            anchor = titleBottom;
            source = ResultBoundSource.TitleAnchor;
        }
        // Compared with the current anchor, which may be the title. The half-pixel slack keeps a
        // control level with the title from taking over. Example: title 120 and control 120.4 keep
        // the title.
        if (float.IsFinite(measuredControlTop) && measuredControlTop > anchor + 0.5f &&
            measuredControlTop < cap)
        {
            anchor = measuredControlTop;
            source = ResultBoundSource.MeasuredControl;
        }
        return true;
    }
}
