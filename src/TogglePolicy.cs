namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// The result of a visibility toggle: whether the panel and the result overlay show, and
/// whether the setting is saved.
/// </summary>
public readonly struct ToggleAction
{
    public readonly bool ShowPanel;
    public readonly bool ShowResultOverlay;
    public readonly bool Save;

    /// <summary>
    /// Three positional bools: keep the argument order panel, overlay, save.
    /// </summary>
    public ToggleAction(bool showPanel, bool showResultOverlay, bool save)
    {
        ShowPanel = showPanel;
        ShowResultOverlay = showResultOverlay;
        Save = save;
    }
}

public static class TogglePolicy
{
    /// <summary>
    /// Panel and overlay always follow the single toggle value, and every toggle is saved, whether
    /// it shows or hides.
    /// </summary>
    public static ToggleAction Apply(bool visible) => new(visible, visible, true);
}

/// <summary>
/// Decisions take plain switch values only, so each can be checked without the game running.
/// </summary>
public static class OverlayPolicy
{
    // The board draws only when every switch is on.
    public static bool Draws(bool showResults, bool showOverlay, bool showBoard, bool toggled) =>
        showResults && showOverlay && showBoard && toggled;

    /// <summary>
    /// A true show setting means nothing is hidden.
    /// </summary>
    public static bool HidesArtifacts(bool showArtifacts) => !showArtifacts;

    public static bool HidesReports(bool showReports) => !showReports;
}

/// <summary>What a press of the toggle key does to the result board.</summary>
public enum ResultBoardToggle
{
    Show,
    Hide,
}

/// <summary>Board toggle decisions, kept free of Unity objects.</summary>
public static class ResultTogglePolicy
{
    /// <summary>
    /// The board counts as up on the frame it was drawn and on the frame after.
    /// </summary>
    public static bool BoardUp(int drawnFrame, int currentFrame) =>
        drawnFrame >= 0 && currentFrame >= drawnFrame && currentFrame - drawnFrame <= 1;

    /// <summary>
    /// Hides a board that is up and shows one that is not.
    /// </summary>
    public static ResultBoardToggle Next(bool boardUp) =>
        boardUp ? ResultBoardToggle.Hide : ResultBoardToggle.Show;

    /// <summary>
    /// A forced show wins; otherwise the switch must be on and not hidden by a press.
    /// </summary>
    public static bool RequestedShown(bool switchesShown, bool hiddenByPress, bool forcedShow) =>
        forcedShow || (switchesShown && !hiddenByPress);

    /// <summary>
    /// Hides what was requested shown and shows what was not.
    /// </summary>
    public static ResultBoardToggle Press(bool requestedShown) =>
        requestedShown ? ResultBoardToggle.Hide : ResultBoardToggle.Show;
}
