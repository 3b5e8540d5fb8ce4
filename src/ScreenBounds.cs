namespace SelroTra.GTFOCombatPanel;

// Converts the projected world-space corners of one control into a screen rectangle. The math is
// pure so its degenerate cases can be covered offline. A control that does not project only
// finite corners yields none.
//
// A control whose projected extent is degenerate has NO screen bounds, never the whole screen:
// corners that collapse to a point or a line have no area to report. A control covering the whole
// screen in both axes is rejected as well, and so is a fully offscreen control whose extent does
// not even intersect the screen.
public static class ScreenBounds
{
    // One pixel of projected extent in either axis: a narrower extent is projection collapse,
    // never a real plate.
    const float MinimumProjectedExtent = 1f;

    public static bool TryFromCorners(
        System.Collections.Generic.IReadOnlyList<float> xs,
        System.Collections.Generic.IReadOnlyList<float> ys,
        float screenWidth,
        float screenHeight,
        out LayoutRect rect)
    {
        rect = default;

        // Corners must pair one x with one y; mismatched or empty lists cannot form a rectangle.
        if (xs is null || ys is null || xs.Count == 0 || xs.Count != ys.Count) return false;
        if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight)
            || screenWidth <= 0f || screenHeight <= 0f) return false;

        // Seeds start at the opposite extremes so the first corner sets all four edges.
        float left = float.MaxValue;
        float bottom = float.MaxValue;
        float right = float.MinValue;
        float top = float.MinValue;

        for (int index = 0; index < xs.Count; index++)
        {
            float x = xs[index];
            float y = ys[index];
            // One non-finite corner voids the whole control rather than shrinking its extent.
            if (!float.IsFinite(x) || !float.IsFinite(y)) return false;

            left = System.Math.Min(left, x);
            right = System.Math.Max(right, x);
            bottom = System.Math.Min(bottom, y);
            top = System.Math.Max(top, y);
        }

        float width = right - left;
        float height = top - bottom;
        // Written as !(a > b) so a NaN extent also fails. For example, corners spanning 0.6px wide
        // collapse and are refused.
        if (!(width > MinimumProjectedExtent) || !(height > MinimumProjectedExtent)) return false;
        // Edges touching the screen border count as outside, so a control ending exactly at x = 0
        // is rejected.
        if (right <= 0f || left >= screenWidth || top <= 0f || bottom >= screenHeight) return false;
        // Only covering both axes rejects; a full-width banner of partial height still passes.
        if (width >= screenWidth && height >= screenHeight) return false;

        rect = new LayoutRect(left, bottom, width, height);
        return true;
    }
}
