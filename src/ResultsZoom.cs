using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// The Results title scale, the page it acts on, and the limits it is clamped to.
/// </summary>
public static class ResultsZoom
{
    public const string Section = "Results";
    public const string SuccessKey = "SuccessFontScale";
    public const string FailureKey = "FailureFontScale";

    public const float Default = 1.0f;
    public const float Minimum = 0.5f;
    public const float Maximum = 2.0f;

    /// <summary>
    /// The step grid starts at Minimum. The range spans exactly 15 steps (0.5 to 2.0), so both ends
    /// lie on the grid.
    /// </summary>
    public const float Step = 0.1f;

    /// <summary>Names the page a title belongs to.</summary>
    public static ResultPageKind Page(bool succeeded)
        => succeeded ? ResultPageKind.Success : ResultPageKind.Failure;

    /// <summary>The config key a settlement's title scale is read from.</summary>
    public static string KeyFor(ResultPageKind page)
        => page != ResultPageKind.Success ? FailureKey : SuccessKey;

    /// <summary>Fits a title scale into the supported range.</summary>
    public static float Clamp(float scale)
    {
        // A non-finite scale falls back to Default rather than to either end of the range.
        if (!float.IsFinite(scale))
            return Default;
        if (scale < Minimum)
            return Minimum;
        if (scale > Maximum)
            return Maximum;
        return scale;
    }

    /// <summary>
    /// Snaps a title scale to its configured step.
    ///
    /// A configuration file edited by hand is not passed through the setting's
    /// accept filter: without this a scale of 1.57 is applied as 1.57. Snapping
    /// keeps every path on the same grid, and never leaves the range.
    /// </summary>
    public static float Snap(float scale)
    {
        // Non-finite values clamp first, then snap, so the result stays in the
        // range as well as on the step.
        float clamped = Clamp(scale);
        // Worked example: 1.57 gives (1.57 - 0.5) / 0.1 = 10.7 steps, rounded to 11, so 0.5 + 1.1
        // = 1.6.
        double steps = Math.Round((clamped - Minimum) / (double)Step, MidpointRounding.AwayFromZero);
        // Rounding to three decimals removes binary noise such as 1.6000000000000001, and the
        // second Clamp keeps the result inside the range.
        return Clamp((float)Math.Round(Minimum + steps * Step, 3));
    }
}
