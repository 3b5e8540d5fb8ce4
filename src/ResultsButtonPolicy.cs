namespace SelroTra.GTFOCombatPanel;

// Shared semantic for game-owned results action buttons. A component that is still alive while its
// row has fallen off the screen must not reserve the whole height, and alpha-zero/empty corners
// must not reach Apply.
public static class ResultsButtonPolicy
{
    public const float VisibleAlpha = 0.02f;

    /// <summary>
    /// Vertical visibility only; screenWidth is accepted but not consulted here.
    /// </summary>
    public static bool Visible(
        bool activeInHierarchy,
        float alpha,
        float top,
        float bottom,
        float screenWidth,
        float screenHeight)
    {
        if (!activeInHierarchy) return false;
        // Requires bottom > top, so these coordinates grow downward with top as the upper edge; an
        // empty or inverted row is invisible.
        if (!float.IsFinite(top) || !float.IsFinite(bottom) || bottom <= top) return false;
        // A NaN alpha does not hide the button; only a finite near-zero alpha does.
        if (float.IsFinite(alpha) && alpha <= VisibleAlpha) return false;
        if (!float.IsFinite(screenHeight) || screenHeight <= 0f) return false;

        // ScreenBounds already rejects fully offscreen bounds; this keeps the vertical check local.
        if (top >= screenHeight || bottom <= 0f) return false;
        return true;
    }

    /// <summary>
    /// Folds one button into a running minimum: best is replaced only by a visible button whose top
    /// is higher. Start with NaN to accept the first visible button.
    /// </summary>
    public static float HighestTop(
        bool activeInHierarchy,
        float alpha,
        float top,
        float bottom,
        float screenWidth,
        float screenHeight,
        float best)
    {
        return Visible(activeInHierarchy, alpha, top, bottom, screenWidth, screenHeight)
            && (!float.IsFinite(best) || top < best)
            ? top
            : best;
    }
}
