/*
 * Maps UI switches to actions. A toggle shows or hides the panel and the result overlay together
 * and always asks to save. The overlay draws only when all four flags are true.
 */
namespace SelroTra.GTFOCombatPanel;

public static class TogglePolicy
{
    public static ToggleAction Apply(bool visible) => new(visible, visible, true);
}

public readonly struct ToggleAction(bool showPanel, bool showResultOverlay, bool save)
{
    public readonly bool ShowPanel = showPanel;
    public readonly bool ShowResultOverlay = showResultOverlay;
    public readonly bool Save = save;
}

public static class OverlayPolicy
{
    public static bool Draws(bool showResults, bool showOverlay, bool showBoard, bool toggled)
        => showResults && showOverlay && showBoard && toggled;

    public static bool HidesArtifacts(bool showArtifacts) => !showArtifacts;
    public static bool HidesReports(bool showReports) => !showReports;
}
