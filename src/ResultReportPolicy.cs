using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

// What was changed on one vanilla result element, so it can be put back: its
// position and active state, and its group, renderer and canvas visibility.
public sealed class ResultVanillaHold
{
    /// <summary>
    /// Shared empty arrays, so a hold with no visual state still has non-null arrays.
    /// </summary>
    private static readonly object[] NoObjects = new object[0];
    private static readonly bool[] NoFlags = new bool[0];
    private static readonly float[] NoAlphas = new float[0];

    internal ResultVanillaHold(nint key)
    {
        Key = key;
        Renderers = NoObjects;
        RendererEnabled = NoFlags;
        Canvas = NoObjects;
        CanvasAlpha = NoAlphas;
    }

    public nint Key { get; }
    public bool MoveHeld { get; internal set; }
    public object? Target { get; internal set; }
    public object? Host { get; internal set; }
    public float X { get; internal set; }
    public float Y { get; internal set; }
    public float Z { get; internal set; }
    public bool ActiveSelf { get; internal set; }
    public bool VisualHeld { get; internal set; }
    public object? Group { get; internal set; }
    /// <summary>
    /// Stays at 1 until a visual hold sets it.
    /// </summary>
    public float GroupAlpha { get; internal set; } = 1f;
    public object[] Renderers { get; internal set; }
    public bool[] RendererEnabled { get; internal set; }
    public object[] Canvas { get; internal set; }
    public float[] CanvasAlpha { get; internal set; }

    public bool Any => MoveHeld || VisualHeld;

    public bool TryRestorePosition(out float x, out float y, out float z)
    {
        x = X;
        y = Y;
        z = Z;
        // The out values mean something only when a move was held. Otherwise they are the
        // defaults.
        return MoveHeld;
    }

    public bool TryRestoreActive(out bool active)
    {
        active = ActiveSelf;
        // The active state is captured together with the move, so it can be restored only when a
        // move was held.
        return MoveHeld;
    }

    public bool TryRestoreGroup(out float alpha)
    {
        alpha = GroupAlpha;
        // This is also false when the group that was held was null.
        return VisualHeld && Group != null;
    }
}

// The holds by element key. The first hold of each kind keeps the original
// state; later holds of that kind leave it as it is.
public sealed class ResultVanillaHoldLedger
{
    private readonly Dictionary<nint, ResultVanillaHold> _holds = new Dictionary<nint, ResultVanillaHold>();

    public int Count => _holds.Count;

    public IEnumerable<ResultVanillaHold> Holds => _holds.Values;

    public bool TryGetValue(nint key, out ResultVanillaHold hold) =>
        _holds.TryGetValue(key, out hold!);

    /// <summary>
    /// Only the first call keeps the captured state, and later calls return the hold unchanged.
    /// Restoring therefore puts back the state from before any change.
    /// </summary>
    public ResultVanillaHold HoldMove(nint key, object? target, object? host, float x, float y, float z, bool activeSelf)
    {
        ResultVanillaHold hold = For(key);
        if (hold.MoveHeld)
            return hold;
        hold.Target = target;
        hold.Host = host;
        hold.X = x;
        hold.Y = y;
        hold.Z = z;
        hold.ActiveSelf = activeSelf;
        hold.MoveHeld = true;
        return hold;
    }

    public ResultVanillaHold HoldVisual(
        nint key, object? group, float groupAlpha, object[]? renderers, bool[]? rendererEnabled,
        object[]? canvas, float[]? canvasAlpha)
    {
        ResultVanillaHold hold = For(key);
        if (hold.VisualHeld)
            return hold;
        hold.Group = group;
        hold.GroupAlpha = groupAlpha;
        // Null arrays are stored as empty ones, never as null.
        hold.Renderers = renderers ?? new object[0];
        hold.RendererEnabled = rendererEnabled ?? new bool[0];
        hold.Canvas = canvas ?? new object[0];
        hold.CanvasAlpha = canvasAlpha ?? new float[0];
        hold.VisualHeld = true;
        return hold;
    }

    /// <summary>
    /// Removes both the move hold and the visual hold for the key.
    /// </summary>
    public bool Drop(nint key) => _holds.Remove(key);

    public void Clear()
    {
        _holds.Clear();
    }

    /// <summary>
    /// There is one hold per key, shared by both kinds of hold, and it is created on first use.
    /// </summary>
    private ResultVanillaHold For(nint key)
    {
        if (_holds.TryGetValue(key, out ResultVanillaHold? hold))
            return hold;
        hold = new ResultVanillaHold(key);
        _holds[key] = hold;
        return hold;
    }
}

public static class ResultVisibility
{
    // The board shows only when every switch is on.
    public static bool Shows(bool masterSwitch, bool overlaySwitch, bool boardSwitch, bool toggled) =>
        masterSwitch && overlaySwitch && boardSwitch && toggled;
}

// The report log is a per-page memo: one report is written when a page is
// first shown.
public static class ResultReportPolicy
{
    // A key already reported is skipped, unless the report is forced and a
    // forced press is pending. A key that passes is remembered.
    public static bool OncePerPage(
        HashSet<string>? reports, string key, bool forced, bool forcedPressPending)
    {
        // A null set remembers nothing, so every call passes. A forced report with a pending press
        // passes even for a key already seen.
        if (reports != null && reports.Contains(key) && !(forced && forcedPressPending))
            return false;
        if (reports != null)
            reports.Add(key);
        return true;
    }
}

// The once-per-key memo without the forced rerun.
public static class ResultReportPolicyStrict
{
    public static bool OncePerPage(HashSet<string>? reports, string key) =>
        ResultReportPolicy.OncePerPage(reports, key, false, false);
}

// The result page's role: host or client. An unreadable role reads as host.
public static class ResultPageRolePolicy
{
    public static ResultPageRole Of(bool isMaster) =>
        isMaster ? ResultPageRole.Host : ResultPageRole.Client;

    public static ResultPageRole Unreadable => ResultPageRole.Host;

    public static bool IsClient(ResultPageRole role) =>
        role == ResultPageRole.Client;

    public static string Name(ResultPageRole role) =>
        role == ResultPageRole.Client ? "client" : "host";

    public static bool UsesNoFooterSafeArea(ResultPageRole role) =>
        role == ResultPageRole.Client;

    // True when the action strip ends above the floor and the band below it
    // reaches the floor.
    public static bool UsesBandBelowActions(
        ResultPageRole role, float stripHeight, float floorHeight, float bandHeight) =>
        role == default(ResultPageRole) &&
        float.IsFinite(stripHeight) &&
        float.IsFinite(floorHeight) &&
        float.IsFinite(bandHeight) &&
        floorHeight > 0f &&
        stripHeight + 0.5f < floorHeight &&
        bandHeight + 0.5f >= floorHeight;
}

// The board-piece latch: the board counts as placed only when its fit, grid and
// content are all ready, and only a placed board hides the vanilla screen.
public static class ResultBoardLatch
{
    public static bool Placed(bool fitConfirmed, bool gridReady, bool contentReady) =>
        fitConfirmed && gridReady && contentReady;

    public static bool HidesVanilla(bool placed) => placed;

    // A board that is not placed, or placed for the other outcome, is attached again.
    public static bool NeedsAttach(bool placed, bool succeededMatches) =>
        !placed || !succeededMatches;
}
