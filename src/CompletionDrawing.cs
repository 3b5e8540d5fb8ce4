namespace SelroTra.GTFOCombatPanel;

// Decide from rendered alpha whether the completion table is actually drawn.
// Callers must pass the alpha they actually applied.
public static class CompletionDrawing
{
    public const float TextAlpha = 0.99f;

    /// <summary>
    /// Requires at least 0.99 so a table still fading in does not count as drawn; NaN or infinity
    /// is never drawn.
    /// </summary>
    public static bool Text(float renderedAlpha)
    {
        return float.IsFinite(renderedAlpha) && renderedAlpha >= TextAlpha;
    }

    /// <summary>
    /// An icon meant to show at half alpha counts once it reaches 0.5 × 0.99 = 0.495.
    /// </summary>
    public static bool Icon(float renderedAlpha, float targetAlpha = 0.5f)
    {
        return float.IsFinite(renderedAlpha)
               && float.IsFinite(targetAlpha)
               && targetAlpha > 0f
               && renderedAlpha >= targetAlpha * TextAlpha;
    }

    /// <summary>
    /// Zero expected sectors is never complete, even if nothing was missed.
    /// </summary>
    public static bool AllSectors(
        bool headerDrawn,
        int expected,
        int namesDrawn,
        int iconsDrawn)
    {
        return headerDrawn
               && expected > 0
               && namesDrawn == expected
               && iconsDrawn == expected;
    }
}
