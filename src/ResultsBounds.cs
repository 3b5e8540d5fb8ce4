using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Pure vertical contract for the result-screen overlay. Every bound derives
/// from the strongest valid anchor and clears it by a fixed physical distance.
/// No UnityEngine types.
/// </summary>
public static class ResultsBounds
{
    /// <summary>
    /// The layout constants (8px margin, 16px clearance) are authored at a 1080
    /// design height; the clearance scales with the display height.
    /// </summary>
    public const float ReferenceHeight = 1080f;

    /// <summary>
    /// Gap between a measured anchor and the band at 1080 pixels. Clearance scales it linearly, so
    /// it is 32 at 2160 and about 10.7 at 720.
    /// </summary>
    public const float ClearanceDesign = 16f;

    /// <summary>
    /// Kept at both screen edges and not scaled. The foot never sits below height minus 8, and the
    /// expansion never moves the top above 8.
    /// </summary>
    public const float ScreenMargin = 8f;

    /// <summary>
    /// Smallest band height; a narrower band has its top lifted to this height
    /// above the foot.
    /// </summary>
    public const float MinimumBand = 48f;

    /// <summary>
    /// With no usable upper anchor the upper bound is a fixed 10% of the screen height.
    /// </summary>
    public const float UnmeasuredTopFraction = 0.1f;

    /// <summary>
    /// The fixed physical gap between a measured anchor and the panel edge.
    /// </summary>
    public static float Clearance(float screenHeight)
    {
        // Non-finite or tiny heights keep the design value. Above that there is no floor, so small
        // screens get a proportionally smaller gap.
        if (!float.IsFinite(screenHeight) || screenHeight <= 10.8f)
            return ClearanceDesign;
        return ClearanceDesign * (screenHeight / ReferenceHeight);
    }

    /// <summary>
    /// Resolves the row band. <paramref name="upperAnchor"/> is the measured
    /// upper anchor and <paramref name="upperSource"/> its provenance;
    /// <paramref name="footerControlTop"/> and <paramref name="footerTextTop"/>
    /// are the footer control and its text, and
    /// <paramref name="measuredControlTop"/> is the overlay's own control
    /// measurement. Each finite value that beats the running foot becomes a
    /// clearance-limited cap. A band narrower than <see cref="MinimumBand"/> is
    /// expanded upward from its foot. Returns <c>false</c> when the screen
    /// height is invalid or the resulting band is empty.
    /// </summary>
    public static bool TryResolve(float screenHeight, float upperAnchor,
        ResultBoundSource upperSource, float footerControlTop, float footerTextTop,
        float measuredControlTop, out ResultsBand band)
    {
        // Footer-text caps from this overload always report FooterText.
        return TryResolve(screenHeight, upperAnchor, upperSource, footerControlTop,
            footerTextTop, ResultBoundSource.FooterText, measuredControlTop, out band);
    }

    /// <summary>
    /// As above, with an explicit provenance for the footer-text cap.
    /// </summary>
    public static bool TryResolve(float screenHeight, float upperAnchor,
        ResultBoundSource upperSource, float footerControlTop, float footerTextTop,
        ResultBoundSource footerTextSource, float measuredControlTop,
        out ResultsBand band)
    {
        // Every false return leaves band as None.
        band = ResultsBand.None;
        if (!float.IsFinite(screenHeight) || screenHeight <= ClearanceDesign)
            return false;
        // Y grows downward here. The top is pushed down past the anchor, and each foot candidate
        // is pulled up by the same clearance.
        float clearance = Clearance(screenHeight);
        float cap = screenHeight - ScreenMargin;
        if (cap <= ScreenMargin)
            return false;
        // A caller passing None is reported as the safe-area source even when its anchor is used.
        ResultBoundSource topSource = upperSource == ResultBoundSource.None
            ? ResultBoundSource.ScreenSafeArea : upperSource;
        float top;
        // An anchor at or below the screen bottom counts as unmeasured, and a negative one is
        // taken as 0. Example at 1080: anchor 200 gives top 216.
        if (float.IsFinite(upperAnchor) && upperAnchor < screenHeight)
        {
            top = Math.Max(0f, upperAnchor) + clearance;
        }
        else
        {
            // 108 at a 1080 height.
            top = screenHeight * UnmeasuredTopFraction;
            topSource = ResultBoundSource.ScreenSafeArea;
        }
        if (!float.IsFinite(top))
        {
            top = ScreenMargin;
            topSource = ResultBoundSource.ScreenSafeArea;
        }
        if (top < 0f)
            top = 0f;
        // An anchor near the bottom can push the top past the cap. The expansion below then
        // rebuilds the band upward from the foot.
        if (top > cap)
            top = cap;
        // Foot candidates only ever lower the foot, so the highest of them wins. On a tie the
        // earlier check keeps its source: measured control, then footer control, then footer text.
        float foot = cap;
        ResultBoundSource footSource = ResultBoundSource.ScreenFoot;
        if (float.IsFinite(measuredControlTop))
        {
            float measuredClear = measuredControlTop - clearance;
            if (measuredClear < foot)
            {
                foot = measuredClear;
                footSource = ResultBoundSource.MeasuredControl;
            }
        }

        if (float.IsFinite(footerControlTop))
        {
            float footerClear = footerControlTop - clearance;
            if (footerClear < foot)
            {
                foot = footerClear;
                footSource = ResultBoundSource.FooterControl;
            }
        }

        if (float.IsFinite(footerTextTop))
        {
            float footerTextClear = footerTextTop - clearance;
            if (footerTextClear < foot)
            {
                foot = footerTextClear;
                // None is reported as FooterText.
                footSource = footerTextSource == ResultBoundSource.None
                    ? ResultBoundSource.FooterText : footerTextSource;
            }
        }

        if (!float.IsFinite(foot))
        {
            foot = cap;
            footSource = ResultBoundSource.ScreenFoot;
        }

        if (foot > cap)
            foot = cap;
        // A footer near the screen top still leaves the foot at the margin.
        if (foot < ScreenMargin)
            foot = ScreenMargin;

        bool expanded = false;
        // This also covers a top that lands below the foot. Example: foot 200 and top 216 give top
        // 152, a 48-pixel band. The lifted top may overlap the anchor's clearance, and near the
        // screen top it stops at the margin, so the band can end up shorter than 48.
        if (foot - top < MinimumBand)
        {
            top = Math.Max(ScreenMargin, foot - MinimumBand);
            expanded = true;
        }

        band = new ResultsBand(top, foot, topSource, footSource, expanded);
        // A foot pinned at the margin pins the top there as well, leaving no height, so this
        // returns false.
        return band.Height > 0f;
    }

    /// <summary>Diagnostic name; "none" for <see cref="ResultBoundSource.None"/>.</summary>
    public static string Name(ResultBoundSource source)
    {
        // Values not listed also read "none".
        switch (source)
        {
            case ResultBoundSource.IconRow:
                return "icon-row";
            case ResultBoundSource.LastTrustedIconRow:
                return "icon-row-last-trusted";
            case ResultBoundSource.TitleAnchor:
                return "title-anchor";
            case ResultBoundSource.ScreenSafeArea:
                return "screen-safe-area";
            case ResultBoundSource.FooterControl:
                return "footer-control";
            case ResultBoundSource.FooterText:
                return "footer-text";
            case ResultBoundSource.FooterTextControl:
                return "footer-text-control";
            case ResultBoundSource.ScreenTopMargin:
                return "screen-top-margin";
            case ResultBoundSource.MeasuredControl:
                return "measured-control";
            case ResultBoundSource.ScreenFoot:
                return "screen-foot";
            default:
                return "none";
        }
    }
}

/// <summary>
/// Density and font choice for a list: the rows are budgeted across the
/// resolved band, and font and row height follow the PanelDensity preset.
/// </summary>
public static class ResultsBandFit
{
    /// <summary>
    /// Hard pixel floor: a field glyph is never sized below this.
    /// </summary>
    public const int AbsoluteMinimumPixels = 3;

    /// <summary>The vertical budget of one row given the band height and row count.</summary>
    public static float RowBudget(float bandHeight, int rows)
    {
        if (!float.IsFinite(bandHeight) || bandHeight <= 0f)
            return 0f;
        // A zero or negative count budgets the band as one row.
        if (rows < 1)
            rows = 1;
        return bandHeight / rows;
    }

    /// <summary>
    /// Row height in pixels for a list body of <paramref name="fontPixels"/>:
    /// 1.45 em scaled by the preset density, floored at
    /// <paramref name="rowEm"/> em.
    /// </summary>
    public static float RowHeight(float fontPixels, PanelDensity density, float rowEm = PanelGeometry.MinimumRowEm)
    {
        if (!float.IsFinite(fontPixels) || fontPixels <= 0f)
            return 0f;
        // A non-finite or non-positive row factor falls back to the Compact preset.
        float rowFactor = float.IsFinite(density.Row) && density.Row > 0f
            ? density.Row : PanelDensity.Compact.Row;
        // A rowEm that is NaN or 1 or less is replaced by 1.5.
        float em = float.IsFinite(rowEm) && rowEm > 1f ? rowEm : PanelGeometry.MinimumRowEm;
        // Example: 12 px at row factor 1 gives max(17.4, 18) = 18.
        return Math.Max(fontPixels * PanelGeometry.RowFactor * rowFactor, fontPixels * em);
    }

    /// <summary>
    /// The factor that converts a glyph height to its row height, using the
    /// same rule as <see cref="RowHeight"/>.
    /// </summary>
    public static float EmPerGlyphPixel(PanelDensity density, float rowEm = PanelGeometry.MinimumRowEm)
    {
        // This must stay the same rule as RowHeight, so that RowHeight(f) equals f times this
        // factor for any positive f. FontForBand relies on that to invert it.
        float rowFactor = float.IsFinite(density.Row) && density.Row > 0f
            ? density.Row : PanelDensity.Compact.Row;
        float em = float.IsFinite(rowEm) && rowEm > 1f ? rowEm : PanelGeometry.MinimumRowEm;
        return Math.Max(PanelGeometry.RowFactor * rowFactor, em);
    }

    /// <summary>
    /// The largest per-field glyph height whose rows hold every one of
    /// <paramref name="rows"/> inside the band. Clamped to
    /// <paramref name="ceiling"/> when positive and never below
    /// <see cref="AbsoluteMinimumPixels"/>.
    /// </summary>
    public static int FontForBand(float bandHeight, int rows, PanelDensity density,
        int ceiling, float rowEm = PanelGeometry.MinimumRowEm)
    {
        float per = RowBudget(bandHeight, rows);
        // This also catches a NaN budget.
        if (!(per > 0f))
            return AbsoluteMinimumPixels;
        // Rounded down so the rows fit the band. Example: band 400, 10 rows and factor 1.5 give 40
        // / 1.5 = 26.67, so 26. The 3-pixel floor below can still overflow the band.
        int byBand = (int)Math.Floor(per / EmPerGlyphPixel(density, rowEm));
        if (byBand < AbsoluteMinimumPixels)
            byBand = AbsoluteMinimumPixels;
        // A ceiling of 0 or less means no ceiling.
        if (ceiling > 0 && byBand > ceiling)
            byBand = ceiling;
        return byBand;
    }

    /// <summary>
    /// The readable floor, or the largest glyph that fits the band when the
    /// floor does not fit (<paramref name="squeezed"/>); never below the
    /// absolute pixel floor.
    /// </summary>
    public static int FloorForBand(float bandHeight, int rows, PanelDensity density,
        int readableFloor, out bool squeezed, float rowEm = PanelGeometry.MinimumRowEm)
    {
        int floor = readableFloor < AbsoluteMinimumPixels ? AbsoluteMinimumPixels : readableFloor;
        // The fit is uncapped, so squeezed compares the true fit with the floor.
        int byBand = FontForBand(bandHeight, rows, density, 0, rowEm);
        squeezed = byBand < floor;
        // When the floor fits, the floor itself is returned, not the larger fit. Example: floor 10
        // with fit 26 gives 10, and fit 7 gives 7 with squeezed set.
        int size = squeezed ? byBand : floor;
        if (size < AbsoluteMinimumPixels)
            size = AbsoluteMinimumPixels;
        return size;
    }

    /// <summary>
    /// The smallest band that still draws every row at
    /// <see cref="AbsoluteMinimumPixels"/>.
    /// </summary>
    public static float MinimumDrawableHeight(int rows, PanelDensity density)
    {
        // Rows below 1 count as one. Example: factor 1.5 gives 4.5-pixel rows, so 10 rows need 45.
        return Math.Max(1, rows) * RowHeight(AbsoluteMinimumPixels, density);
    }
}
