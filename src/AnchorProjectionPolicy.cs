/*
 * Turns measured geometry into rectangles for the anchor readout. AnchorScreenRect holds a
 * bounding box plus a finiteness flag and formats it for logs. AnchorRectProjection builds a local
 * rectangle from a pivot and size, and pairs the raw corner bounding box with the rectangle
 * ScreenBounds returns.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public readonly struct AnchorScreenRect
{
    public readonly float Left;
    public readonly float Top;
    public readonly float Width;
    public readonly float Height;
    public readonly bool Finite;

    public AnchorScreenRect(float left, float top, float width, float height, bool finite)
    {
        Left = left; Top = top; Width = width; Height = height; Finite = finite;
    }

    // The unstamped `(0,0,0,0)` case means no corner measurement at all.
    public string Describe()
    {
        // Raw's refusals carry NaN fields, so they print as (NaN,NaN,NaN,NaN) rather than "none".
        if (!Finite && Left == 0 && Top == 0 && Width == 0 && Height == 0) return "none";
        return "(" + Number(Left) + "," + Number(Top) + "," + Number(Width) + "," + Number(Height) + ")";
    }

    private static string Number(float value)
    {
        if (float.IsNaN(value)) return "NaN";
        if (!float.IsFinite(value)) return value > 0 ? "+inf" : "-inf";
        return value.ToString("0.##");
    }
}

public static class AnchorRectProjection
{
    // Unity's documented RectTransform frame is explicit: left = -pivotX * width, right = width -
    // pivotX * width, bottom = -pivotY * height, top = height - pivotY * height. Abs(width) is
    // measurement normalization.
    public static bool TryRectFromPivot(float pivotX, float pivotY, float width, float height,
        out float minX, out float maxX, out float minY, out float maxY)
    {
        minX = maxX = minY = maxY = 0;
        if (!float.IsFinite(pivotX) || !float.IsFinite(pivotY)
            || !float.IsFinite(width) || !float.IsFinite(height)) return false;
        var spanX = Math.Abs(width);
        var spanY = Math.Abs(height);
        // A zero size is refused, and negative sizes were already folded to their absolute value.
        if (spanX <= 0 || spanY <= 0) return false;
        // Example: pivot (0.5, 0) and size 100x40 give x from -50 to 50 and y from 0 to 40.
        minX = -pivotX * spanX;
        maxX = (1 - pivotX) * spanX;
        minY = -pivotY * spanY;
        maxY = (1 - pivotY) * spanY;
        return true;
    }

    public static AnchorScreenRect Raw(IReadOnlyList<float>? xs, IReadOnlyList<float>? ys)
    {
        if (xs == null || ys == null || xs.Count == 0 || xs.Count != ys.Count)
            return new AnchorScreenRect(float.NaN, float.NaN, float.NaN, float.NaN, false);
        // Starting at the float extremes lets the first finite corner set every bound.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;
        var finite = true;
        for (var index = 0; index < xs.Count; index++)
        {
            var x = xs[index]; var y = ys[index];
            // One non-finite corner refuses the whole set below.
            if (!float.IsFinite(x) || !float.IsFinite(y)) { finite = false; continue; }
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }
        if (!finite) return new AnchorScreenRect(float.NaN, float.NaN, float.NaN, float.NaN, false);
        // Example: xs {10, 30} and ys {5, 25} give left 10, top 5, width 20, height 20.
        return new AnchorScreenRect(minX, minY, maxX - minX, maxY - minY, true);
    }

    // Empty, unequal, or nonfinite corner sets describe no projection and are refused whole.
    public static bool TryFromCorners(IReadOnlyList<float>? xs, IReadOnlyList<float>? ys,
        float screenWidth, float screenHeight, out LayoutRect rect, out AnchorScreenRect raw)
    {
        // Raw is kept only for reporting; success and the rect come from ScreenBounds.
        raw = Raw(xs, ys);
        return ScreenBounds.TryFromCorners(xs, ys, screenWidth, screenHeight, out rect);
    }
}
