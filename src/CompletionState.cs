using System;
using Il2CppInterop.Runtime;

namespace SelroTra.GTFOCombatPanel;

// Pure contract layer for result rows in sector order. A sector is ready only
// after the native game has supplied a non-blank visible name and a drawn icon
// with unwrapped coordinates inside that icon's atlas slice.
public readonly struct CompletionEvidence
{
    public readonly bool NamePresent;
    public readonly bool NameDrawn;
    public readonly bool IconPresent;
    public readonly bool IconDrawn;
    public readonly bool IconReadable;

    public CompletionEvidence(bool namePresent, bool nameDrawn, bool iconPresent, bool iconDrawn, bool iconReadable)
    {
        NamePresent = namePresent;
        NameDrawn = nameDrawn;
        IconPresent = iconPresent;
        IconDrawn = iconDrawn;
        IconReadable = iconReadable;
    }

    /// <summary>
    /// All five facts are needed; a sector with a drawn name but an unreadable icon stays not
    /// ready.
    /// </summary>
    public bool Complete
        => NamePresent && NameDrawn && IconPresent && IconDrawn && IconReadable;
}

// Per-page latch. A rebuild of the same page cannot relatch; leaving Complete
// retires the page so a later result can take a fresh failure/deadline path.
public sealed class CompletionReadiness
{
    private IntPtr _page;
    private bool _ready;

    public IntPtr Page => _page;
    public bool Ready => _ready;

    /// <summary>
    /// Returns true only when the page handle changes; binding the same page again leaves the latch
    /// and its ready state as they are.
    /// </summary>
    public bool Bind(IntPtr page)
    {
        if (page == _page) return false;
        _page = page;
        _ready = false;
        return true;
    }

    public bool Observe(CompletionEvidence evidence)
    {
        // One-way latch: once ready, later incomplete evidence never clears it. Only Bind to
        // another page or Forget resets it.
        if (!_ready && evidence.Complete) _ready = true;
        return _ready;
    }

    /// <summary>
    /// Clearing the handle to zero lets the next Bind of any nonzero page count as new, even the
    /// page that was just retired.
    /// </summary>
    public void Forget()
    {
        _page = IntPtr.Zero;
        _ready = false;
    }
}

public static class CompletionDrawing
{
    // Minimum rendered opacity at which text counts as drawn.
    public const float TextAlpha = 0.99f;

    // Exactly 0.5 remains drawn; 0.49 has vanished. The caller supplies the
    // icon's own alpha target, so dimmed rows set 0.25 instead of using a
    // universal threshold that would reject them.
    public static bool Text(float renderedAlpha)
        => float.IsFinite(renderedAlpha) && renderedAlpha >= TextAlpha;

    /// <summary>
    /// The threshold is the target scaled by 0.99. A target of 0.5 needs at least 0.495, and a
    /// target of 0.25 needs 0.2475. A non-finite or non-positive target never counts as drawn.
    /// </summary>
    public static bool Icon(float renderedAlpha, float targetAlpha = 0.5f)
        => float.IsFinite(renderedAlpha) && float.IsFinite(targetAlpha) && targetAlpha > 0f
           && renderedAlpha >= targetAlpha * TextAlpha;

    /// <summary>
    /// Zero expected sectors is never complete. The counts must equal the expected count exactly,
    /// so a surplus fails as well as a shortfall.
    /// </summary>
    public static bool AllSectors(
        bool headerDrawn,
        int expected,
        int namesDrawn,
        int iconsDrawn)
        => headerDrawn && expected > 0 && namesDrawn == expected && iconsDrawn == expected;
}

// Vertical strip between two named controls. FooterSource records what established
// the lower wall so callers and the drawn footer can agree on whether gameplay owns
// the footer band or only a scene edge was available.
public readonly struct BoardStrip
{
    public readonly float Top;
    public readonly float Bottom;
    public readonly bool ButtonMeasured;
    public readonly float ButtonTop;
    public readonly float ButtonHeight;
    public readonly bool AnchorMeasured;
    public readonly ResultFooterSource FooterSource;
    public readonly float FillCeiling;

    public BoardStrip(float top, float bottom, bool buttonMeasured, float buttonTop,
        float buttonHeight = float.NaN, bool anchorMeasured = true,
        ResultFooterSource footerSource = ResultFooterSource.None,
        float fillCeiling = 0.96f)
    {
        Top = top;
        Bottom = bottom;
        ButtonMeasured = buttonMeasured;
        ButtonTop = buttonTop;
        ButtonHeight = buttonHeight;
        AnchorMeasured = anchorMeasured;
        FooterSource = footerSource;
        // Reject invalid/non-positive values; cap at 1 so over-drawing is impossible.
        // Fail open to 0.96 rather than a risky height.
        FillCeiling = float.IsFinite(fillCeiling) && fillCeiling > 0f
            ? (fillCeiling > 1f ? 1f : fillCeiling)
            : 0.96f;
    }
}

// Host-board placement and lower-hold policy for the result page.
public static class ResultBoardHold
{
    // Minimum clear air kept above the lower lobby wall so the hold gap
    // sits visibly above the Lobby button rather than against its top edge.
    public const float ButtonClearance = 6f;

    // A submitted host failure may overlap the complete gameplay action footer. The controlled gap above
    // the button remains the hard floor.
    public static float PlacementSlack(bool hostFailure, float slack)
    {
        // A host failure always gets zero slack. Otherwise a non-finite or negative slack also
        // becomes zero.
        if (!hostFailure) return float.IsFinite(slack) && slack > 0f ? slack : 0f;
        return 0f;
    }

    public static bool TryPlace(float screenWidth, float screenHeight, BoardStrip strip,
        float width, float height, float offsetX, out LayoutRect rect, float slack = 0f,
        bool bottomAligned = false, bool screenEdgeCeiling = false)
    {
        rect = default;
        if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight) || screenHeight <= 0f) return false;
        if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0f || height <= 0f) return false;
        if (!float.IsFinite(strip.Top) || !float.IsFinite(strip.Bottom)) return false;
        // A bad slack is treated as no slack rather than failing the placement.
        if (!float.IsFinite(slack) || slack < 0f) slack = 0f;

        // Keep the top margin and stay above the lower wall (never below the screen's bottom margin
        // before slack). bottomAligned places the board against the lower bound instead of the top.
        float top = Math.Max(0f, strip.Top);
        // 8 units are kept clear of the screen bottom; on a 1080-high screen the ceiling is 1072.
        float screenCeiling = screenHeight - 8f;
        // Example: wall 1000, slack 20 gives a lower bound of 1020. A wall below the ceiling is
        // first clamped to 1072, and the slack still adds on top unless screenEdgeCeiling caps it.
        float lowerBound = Math.Min(strip.Bottom, screenCeiling) + slack;
        // With a screen-edge ceiling the slack may not carry the board past the screen's bottom margin.
        if (screenEdgeCeiling) lowerBound = Math.Min(lowerBound, screenCeiling);
        // Fails when there is no room or the board is taller than the room. With top 100 and lower
        // bound 1020, a 950-high board ends at 1050 and is rejected.
        if (!(lowerBound > top) || top + height > lowerBound) return false;

        // Centered horizontally: width 800 on a 1920 screen gives left 560, plus the offset. A
        // non-finite offset is ignored.
        float left = (screenWidth - width) * 0.5f + (float.IsFinite(offsetX) ? offsetX : 0f);
        // Bottom alignment puts the board's bottom on the lower bound but never moves its top
        // above the strip top.
        rect = bottomAligned
            ? new LayoutRect(left, Math.Max(top, lowerBound - height), width, height)
            : new LayoutRect(left, top, width, height);
        return true;
    }

    // Move a board placed over its strip into the open gap above the footer button.
    // Returns false when the gap is shorter than the board — callers keep no
    // compensating offset in that case.
    public static bool TryHold(BoardStrip strip, LayoutRect placed,
        float screenHeight, out LayoutRect rect, float topBound = float.NaN)
    {
        // On every failure the caller gets the original placement back in rect.
        rect = placed;
        if (!(placed.Width > 0f) || !(placed.Height > 0f)) return false;
        if (!float.IsFinite(screenHeight) || screenHeight <= 0f) return false;
        // Without a measured button there is nothing to hold against, so the placement is accepted
        // unchanged.
        if (!strip.ButtonMeasured || !float.IsFinite(strip.ButtonTop)) return true;

        // Example: ButtonTop 1000 gives a hold bottom of 994 on a 1080 screen, and 1072 caps it
        // otherwise.
        float holdBottom = Math.Min(strip.ButtonTop - ButtonClearance, screenHeight - 8f);
        if (!float.IsFinite(holdBottom)) return true;
        // A board that already ends above the hold line is not moved.
        if (placed.Bottom <= holdBottom) return true;
        // A 300-high board against a hold bottom of 994 moves up to Y 694.
        float holdTop = Math.Max(0f, holdBottom - placed.Height);
        // The top bound can push the board back down. If that makes it cross the hold line it is
        // rejected, with half a unit of tolerance for float rounding.
        if (float.IsFinite(topBound)) holdTop = Math.Max(holdTop, Math.Max(0f, topBound));
        if (holdTop + placed.Height > holdBottom + 0.5f) return false;

        rect = new LayoutRect(placed.X, holdTop, placed.Width, placed.Height);
        return true;
    }

    // Test a held grid against the measured lower wall and the re-measured footer button,
    // so a grid that reaches the control is rejected before first presentation.
    public static bool HeldGridFits(BoardStrip measured, BoardStrip current, LayoutRect held,
        float height, float screenHeight, float slack = 0f)
    {
        if (!float.IsFinite(held.Y) || !float.IsFinite(height) || height <= 0f) return false;
        if (!float.IsFinite(screenHeight) || screenHeight <= 0f) return false;
        if (!float.IsFinite(slack) || slack < 0f) slack = 0f;

        float bottom = held.Y + height;
        float bound = screenHeight - 8f;
        // Take the lowest available bound so the grid never crosses a line still visible.
        if (float.IsFinite(measured.Bottom) && measured.Bottom > 0f) bound = Math.Min(bound, measured.Bottom + slack);
        if (current.ButtonMeasured && float.IsFinite(current.ButtonTop))
            bound = Math.Min(bound, current.ButtonTop - ButtonClearance + slack);
        return bottom <= bound;
    }
}

// Attribute where a measured lower wall was read so the board header and the footer can share it.
public static class ResultFooterProvenance
{
    public static ResultFooterSource Of(ResultsRegion.LobbyEdgeReading wall)
    {
        // A named button wins even when the band reading is also measured.
        if (wall.FromButton) return ResultFooterSource.NamedControl;
        return wall.Measured ? ResultFooterSource.InteractiveBand : ResultFooterSource.None;
    }

    // Named control and interactive band may both be trusted; every other
    // source is a fallback.
    public static bool MeasuredLowerWall(ResultFooterSource source)
        => source == ResultFooterSource.NamedControl || source == ResultFooterSource.InteractiveBand;

    // Lobby wall text for diagnostics.
    public static string LobbyWall(ResultsRegion.LobbyEdgeReading wall)
        => LobbyWall(Of(wall), wall.Top, wall.Measured);

    // A named footer control reports as lobbyButton; any other source reports
    // lobbyEdgeValue together with where the value came from.
    public static string LobbyWall(ResultFooterSource source, float top, bool measured)
    {
        if (source == ResultFooterSource.NamedControl)
            return "lobbyButton=" + top.ToString("0");
        // Non-finite or missing coordinates are unmeasurable.
        return "lobbyEdgeValue=" + (measured && float.IsFinite(top) ? top.ToString("0") : "unmeasurable")
            + ",source=" + WallSource(source);
    }

    // Fallbacks (band value, no-footer page, scene edge) are distinguished from a proven
    // lobby button.
    private static string WallSource(ResultFooterSource source) => source switch
    {
        ResultFooterSource.InteractiveBand => "band",
        ResultFooterSource.BelowActions => "below-actions-band",
        ResultFooterSource.ClientNoFooterSafeArea => "client-fixed-page-geometry",
        ResultFooterSource.ScreenSafeArea => "fail-open-screen-safe-area",
        _ => "none",
    };
}

// Pure policy for the early result board. Callers keep persistence, graph construction and
// local-clock accounting; this type only decides whether presentation may move to the
// earlier band and whether host-approved vanilla statuses are withheld.
public static class ResultEarlyBoardPolicy
{
    public static bool Allows(bool localData, bool completionMeasured, bool scanComplete,
        bool overlapsControl, float room, float floor, bool hostProven, bool boundsFinal)
    {
        if (!localData || !completionMeasured || !scanComplete || overlapsControl) return false;
        if (!float.IsFinite(room) || !float.IsFinite(floor) || floor <= 0f) return false;
        // Half a unit of tolerance: room 99.6 passes a floor of 100, but 99.4 does not.
        if (room + 0.5f < floor) return false;

        // Local facts remain necessary; then either host proof or final bounds suffice.
        return hostProven || boundsFinal;
    }

    // Interactive controls stay off the early frame. Standing is kept early only
    // when every page, grid and content condition holds.
    public static bool Interactive(bool early) => !early;
    /// <summary>
    /// Hiding follows placement alone; an early and a normal board hide the same way.
    /// </summary>
    public static bool HidesVanilla(bool early, bool placed) => placed;
    public static bool KeepsStanding(bool early, bool placed, bool samePage,
        bool flavourMatches, bool pageLive, bool gridReady, bool contentReady)
        => early && placed && samePage && flavourMatches && pageLive && gridReady && contentReady;
}

// Host-approved vanilla statuses may be hidden as a whole top-level container only when
// no live action can be removed by that act; otherwise only branches without an action
// are hidden, or nothing.
public static class ResultVanillaHidePolicy
{
    // activeSelf was zero for a surviving WeeklyRunBtn while named-scene
    // registration remained; treating that combination as removed hid the only
    // remaining vanilla footer buttons behind the replacement board.
    public static bool IsLiveAction(bool activeInHierarchy, bool registered) => activeInHierarchy || registered;

    public static VanillaHidePlan Plan(int controls, int liveActions, int branchesWithAction)
    {
        // With no controls or no live action at all the whole status container is purely cosmetic.
        if (controls <= 0) return VanillaHidePlan.WholeBlock;
        if (liveActions <= 0) return VanillaHidePlan.WholeBlock;
        // With live actions present, only branches known to hold an action allow a partial hide;
        // otherwise nothing is hidden.
        return branchesWithAction > 0 ? VanillaHidePlan.SafeBranches : VanillaHidePlan.Nothing;
    }
}

// Structural evidence for one vanilla status node.
public readonly struct VanillaNodeFacts
{
    public readonly bool InsideDecorationBlock;
    public readonly bool ContainerRoot;
    public readonly bool Registered;
    public readonly bool Active;
    public readonly bool HasButton;
    public readonly bool VisualOnly;

    public VanillaNodeFacts(bool insideDecorationBlock, bool containerRoot,
        bool registered, bool active, bool hasButton, bool visualOnly)
    {
        InsideDecorationBlock = insideDecorationBlock;
        ContainerRoot = containerRoot;
        Registered = registered;
        Active = active;
        HasButton = hasButton;
        VisualOnly = visualOnly;
    }
}

// Decides what a result node is from fields alone, no scene. A button is decisive and is
// checked first, so these rules form an ordering instead of a guess.
public static class ResultVanillaClassify
{
    public static VanillaNodeKind Of(VanillaNodeFacts facts)
    {
        if (facts.HasButton) return VanillaNodeKind.Action;

        // A container root stays an action while it is registered.
        if (facts.ContainerRoot) return facts.Registered ? VanillaNodeKind.Action : VanillaNodeKind.Visual;

        // Inside a decoration block, a visual-only or registered node is decoration.
        if (facts.InsideDecorationBlock && (facts.VisualOnly || facts.Registered))
            return VanillaNodeKind.Visual;

        // Outside the blocks a registered or active node is an action; otherwise nothing is known.
        if (!facts.InsideDecorationBlock && facts.Registered) return VanillaNodeKind.Action;
        if (!facts.InsideDecorationBlock && facts.Active) return VanillaNodeKind.Action;

        return VanillaNodeKind.Unknown;
    }

    // Anything that is not proven visual is a wall.
    public static bool IsWall(VanillaNodeKind kind) => kind != VanillaNodeKind.Visual;

    // Only visual nodes may be hidden.
    public static bool Hideable(VanillaNodeKind kind) => kind == VanillaNodeKind.Visual;

    public static VanillaHidePlan PlanForBlock(VanillaNodeKind rootKind, int actionNodes,
        int visualNodes, int branchesWithAction, bool hasButton = false)
    {
        // Any root not proven visual blocks every hide, whatever its children are.
        if (rootKind == VanillaNodeKind.Unknown) return VanillaHidePlan.Nothing;
        if (rootKind == VanillaNodeKind.Action) return VanillaHidePlan.Nothing;
        // A visual root with no action nodes below it can go whole.
        if (actionNodes <= 0) return VanillaHidePlan.WholeBlock;
        if (branchesWithAction > 0 && visualNodes > 0) return VanillaHidePlan.SafeBranches;
        // The action nodes cannot be split off by branch. Visual-only hiding is allowed only when
        // the block carries no button.
        if (!hasButton) return VanillaHidePlan.VisualOnly;

        return VanillaHidePlan.Nothing;
    }
}

// Which vanilla blocks count as decoration for the run's outcome and the hide settings.
public static class ResultVanillaBlockPolicy
{
    public static bool IsDecoration(bool succeeded, bool hideArtifacts,
        bool hideReports, bool hideFailBlocks, VanillaBlockKind block)
    {
        // On success, fail blocks and artifacts follow hideArtifacts and user and host reports
        // follow hideReports. On failure only the fail blocks can be decoration.
        if (succeeded)
        {
            return block switch
            {
                VanillaBlockKind.FailUser or VanillaBlockKind.FailHost or VanillaBlockKind.Artifact => hideArtifacts,
                VanillaBlockKind.User or VanillaBlockKind.Host => hideReports,
                _ => false,
            };
        }

        return (block == VanillaBlockKind.FailUser || block == VanillaBlockKind.FailHost) && hideFailBlocks;
    }
}

// Wheel support for large full-page result grids. A native reading is used when it
// changed since the previous sample, else the physical device pulse, so a native value
// that stays put across frames is not counted again.
public sealed class ResultWheelRouter
{
    public const float RowsPerNotch = 3f;
    public const float MaxNotches = 5f;

    private float _previous;

    public ResultWheelSource Source { get; private set; }
    public float ObservedNative { get; private set; }
    public float ObservedPhysical { get; private set; }
    public float PreviousNative => _previous;

    public void Reset() { _previous = 0f; Source = ResultWheelSource.None; ObservedNative = 0f; ObservedPhysical = 0f; }

    /// <summary>
    /// Unlike Reset, this keeps the last native reading. A value still held after the pause is then
    /// not taken as a fresh notch.
    /// </summary>
    public void Suspend()
    {
        Source = ResultWheelSource.None;
        ObservedNative = 0f;
        ObservedPhysical = 0f;
    }

    // One sample per frame; Pixels spends three rows per notch.
    public float Sample(float native, float physical, float rowHeight, float maxPixels)
    {
        if (!float.IsFinite(native)) native = 0f;
        if (!float.IsFinite(physical)) physical = 0f;
        ObservedNative = native;
        ObservedPhysical = physical;

        // Fresh means nonzero and different from the last sample. A native value that returns to
        // its old level after a zero sample counts again, because zero is stored too.
        bool freshNative = native != 0f && !(native == _previous);
        _previous = native;
        Source = ResultWheelSource.None;

        if (freshNative)
        {
            Source = ResultWheelSource.Native;
            return Pixels(native, rowHeight, maxPixels);
        }

        // The native holds its nonzero value at unchanged trailing frames; a
        // physical pulse arriving meanwhile is still taken.
        if (physical != 0f)
        {
            Source = ResultWheelSource.Physical;
            return Pixels(physical, rowHeight, maxPixels);
        }

        return 0f;
    }

    public static float Pixels(float raw, float rowHeight, float maxPixels)
    {
        if (!float.IsFinite(raw) || raw == 0f) return 0f;
        if (!float.IsFinite(rowHeight) || rowHeight <= 0f) return 0f;

        // Fractional readings are scaled up to notches; any large or noisy
        // reading stays bounded by the notch maximum.
        float magnitude = MathF.Abs(raw);
        // Fractional readings are read as tenths of a notch: 0.1 becomes 1 and 0.35 becomes 3.5.
        // The magnitude is capped at 5 notches.
        if (magnitude < 1f) magnitude *= 10f;
        magnitude = MathF.Min(magnitude, 5f);

        // Example: 1 notch at row height 20 gives 60 pixels, further capped by maxPixels. A
        // negative maxPixels allows no movement.
        float pixels = MathF.Min(
            magnitude * rowHeight * RowsPerNotch,
            MathF.Max(0f, maxPixels));

        // Content follows the wheel: a downward reading moves the activity graph
        // up beneath the fixed box, and vice versa.
        return raw < 0f ? pixels : -pixels;
    }

    public static float Rows(float raw, float rowHeight, float maxPixels)
        => rowHeight > 0f ? Pixels(raw, rowHeight, maxPixels) / rowHeight : 0f;
}

// Converts a continuously accumulating wheel measurement into whole row steps
// while retaining the fractional remainder.
public sealed class ResultWheelSteps
{
    private float _remainder;
    private float _pitch;

    public float Remainder => _remainder;

    public void Reset()
    {
        _remainder = 0f;
        _pitch = 0f;
    }

    public int Rows(float pixels, float rowHeight, bool mayMove)
    {
        // A blocked frame drops the remainder, so motion received while scrolling is not allowed
        // never arrives later.
        if (!mayMove || !float.IsFinite(rowHeight) || rowHeight <= 0f)
        {
            _remainder = 0f;
            return 0;
        }

        // The old remainder belongs to the old pitch and must never become rows
        // at a new row height.
        if (!float.IsFinite(_pitch) || _pitch != rowHeight)
        {
            _pitch = rowHeight;
            _remainder = 0f;
        }

        // The finite guard protects the long-lived accumulator.
        if (!float.IsFinite(pixels))
        {
            _remainder = 0f;
            return 0;
        }
        _remainder += pixels;
        float rows = _remainder / rowHeight;
        // Truncation toward zero keeps the remainder's sign. At pitch 20, a remainder of -45 gives
        // -2 rows and leaves -5.
        int whole = (int)(rows >= 0f ? MathF.Floor(rows) : MathF.Ceiling(rows));
        _remainder -= whole * rowHeight;

        // A frame delta such as 2x pitch - 1e-6 should be exactly two rows.
        if (MathF.Abs(_remainder) < 0.1f) _remainder = 0f;
        return whole;
    }
}
