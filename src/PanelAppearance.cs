namespace SelroTra.GTFOCombatPanel;

// The panel backdrop: on the settlement screen the plate has a fixed opacity; in level the
// configured opacity stands, clamped to [0, 1], with the in-level default as the fallback for a
// non-finite configured value.
public static class PanelAppearance
{
    public const float InLevelOpacity = 0.28f;

    // The plate the panel sits on over the settlement screen.
    public static float SettlementPlate => 0.5f;

    // Frame tone for a plate: the plate's opacity scaled by this ratio.
    public const float FrameRatio = 0.46f;

    public static float Plate(float configured, bool settlement)
    {
        // The settlement plate ignores configuration entirely.
        if (settlement) return SettlementPlate;
        if (!float.IsFinite(configured)) return InLevelOpacity;
        return System.Math.Min(1f, System.Math.Max(0f, configured));
    }

    /// <summary>
    /// A plate of 0.5 gives a frame of 0.23; a NaN plate uses 0.28 x 0.46 = 0.1288.
    /// </summary>
    public static float Frame(float plate) =>
        (float.IsFinite(plate) ? System.Math.Min(1f, System.Math.Max(0f, plate)) : InLevelOpacity) * FrameRatio;
}
