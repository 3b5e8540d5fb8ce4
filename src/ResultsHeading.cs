namespace SelroTra.GTFOCombatPanel;

// The one place a results heading's safety and placement are decided. A heading is shown only
// when its source is present, enabled and painted at a finite alpha at or above the opaque
// threshold, and only when its measured bottom lies on screen clear of the lower margin; it is
// then placed above that bottom with a fixed gap.
public static class ResultsHeading
{
    // A heading at this opacity is fully readable.
    public const float OpaqueAlpha = 0.99f;

    const float ScreenMargin = 8f;

    public static bool Resolve(bool present, bool active, float alpha, bool measured, float bottom, float screenHeight, float offsetY, out float top, out float opacity)
    {
        top = 0f;
        opacity = 0f;
        // Unlike completion parts, a NaN alpha rejects a heading: readability needs a known
        // near-opaque alpha.
        if (!present || !active || !float.IsFinite(alpha) || alpha < OpaqueAlpha ||
            !float.IsFinite(screenHeight) || screenHeight <= 0f || !measured ||
            !float.IsFinite(bottom) || bottom < 0f || bottom >= screenHeight - ScreenMargin) return false;

        // The clamp only caps alphas above 1; the guard already ensures alpha >= 0.99.
        opacity = System.Math.Min(1f, System.Math.Max(0f, alpha));
        // The 16px gap is fixed for headings, unlike the tier gap passed in failure alignment.
        top = ResultsPlacement.Top(bottom, offsetY, 16f);
        return true;
    }
}
