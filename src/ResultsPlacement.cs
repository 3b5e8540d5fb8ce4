namespace SelroTra.GTFOCombatPanel;

// Where a post-mission Results panel is placed on screen.
public static class ResultsPlacement
{
    // The panel's top: a gap below the heading, pushed further down by a positive offset only.
    public static float Top(float headingBottom, float offsetY, float gap = 16f) =>
        System.Math.Max(0f, headingBottom + gap) + System.Math.Max(0f, float.IsFinite(offsetY) ? offsetY : 0f);

    // Centres the window horizontally (plus the offset, kept on screen) at `top`; fails when it does not fit above
    // an 8 px bottom margin. A non-finite value is treated as unmeasurable rather than as a fit.
    public static bool TryFit(float screenWidth, float screenHeight, float top, float width, float height, float offsetX,
        out LayoutRect rect)
    {
        rect = default;
        // The window must end 8 px above the bottom. On a 1080 px screen, a top of 900 with a
        // height of 180 fails, since 1080 exceeds 1072.
        if (!float.IsFinite(top) || !float.IsFinite(width) || !float.IsFinite(height) ||
            top < 0f || width <= 0f || height <= 0f || width > screenWidth || top + height > screenHeight - 8f)
        {
            return false;
        }
        var left = (screenWidth - width) * 0.5f +
            (float.IsFinite(offsetX) ? offsetX : 0f);
        // The offset may slide the window but never push it past either screen edge.
        left = System.Math.Max(0f, System.Math.Min(left, screenWidth - width));
        rect = new LayoutRect(left, top, width, height);
        return true;
    }

    // Places the window at the top of the strip, which ends no lower than 8 px above the screen bottom, plus
    // `slack`; fails when the window does not fit in it.
    public static bool TryFitBetween(float screenWidth, float screenHeight, float stripTop, float stripBottom,
        float width, float height, float offsetX, out LayoutRect rect, float slack = 0f)
    {
        rect = default;
        if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight) || !float.IsFinite(width) ||
            !float.IsFinite(height) || width <= 0f || height <= 0f || width > screenWidth || screenHeight <= 0f)
        {
            return false;
        }
        // Either strip edge may be NaN while the other stays finite, so both must clear IsFinite before any
        // arithmetic touches them.
        if (!float.IsFinite(stripTop) || !float.IsFinite(stripBottom))
        {
            return false;
        }
        if (!float.IsFinite(slack) || slack < 0f)
        {
            slack = 0f;
        }
        // A strip top above the screen is raised to 0.
        var areaTop = System.Math.Max(0f, stripTop);
        // The slack is added after the 8 px clamp, so it can extend into that margin. With a strip
        // bottom of 1200, a 1080 px screen and a slack of 10, the area bottom is 1082.
        var areaBottom = System.Math.Min(stripBottom, screenHeight - 8f) + slack;
        if (areaBottom <= areaTop || areaTop + height > areaBottom)
        {
            return false;
        }
        var left = (screenWidth - width) * 0.5f +
            (float.IsFinite(offsetX) ? offsetX : 0f);
        rect = new LayoutRect(left, areaTop, width, height);
        return true;
    }
}
