/*
 * Draws the combat board on the expedition result screen in one of two ways: a fixed layout placed
 * from the configured glyph size and anchor, or a fail-open fallback that measures the page's own
 * title or icon row and its footer controls to find a free vertical band. FixedLayoutDraw
 * validates its inputs, reuses or rebuilds the grid, sizes the plate, resolves a screen rect and
 * only then commits it into the shared static state (_grid, _origin, scroll and hit fields) before
 * drawing through HudTable. FallbackPlacement turns one page measurement into a band, and
 * RefreshFallbackSafety runs it again so an already placed board is moved, refitted smaller or
 * faded. The toggle path flips the forced state, persists it and, on hide, resets the fallback
 * counters that later placements read. NeedsAttach tells the frame loop when a placement attempt
 * is due.
 */
using System;
using BepInEx.Logging;
using Player;
using UnityEngine;
using CellMenu;
using SNetwork;
using TMPro;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Settlement (result-screen) drawing.
/// </summary>
internal static partial class ResultsDisplay
{
    /// <summary>
    /// Every refusal below goes through AbandonFixedLayout plus a ReportHeldBack reason, and
    /// returns before any shared state is touched, so a refused frame leaves the previously
    /// committed grid and rect in place.
    /// </summary>
    private static void FixedLayoutDraw()
    {
        float fontPixels = FixedFontPixels();
        float anchorX = FixedAnchorX();
        float anchorY = FixedAnchorY();
        // Grid width and plate height are not known yet, so the signature carries zeros for them;
        // the off-screen refusal further down rebuilds it with the real sizes.
        string signature = FixedSignature(Screen.width, Screen.height, fontPixels, anchorX, anchorY, 0f, 0f);
        if (!ResultFixedLayout.Valid(Screen.width, Screen.height, fontPixels, anchorX, anchorY, out var problem))
        {
            AbandonFixedLayout();
            ReportHeldBack("fixed", "fixed-layout-input-invalid", problem, signature);
            return;
        }
        int roundedPixels = ResultFixedLayout.RoundFontPixels(fontPixels);
        var grid = _grid;
        string gridWhy = string.Empty;
        // The cached grid is reused unless its glyph size differs from the rounded size by more
        // than half a pixel, e.g. a cached 14px grid against a rounded 15 is rebuilt; when reused,
        // gridWhy stays empty.
        if (grid == null || Math.Abs(grid.FontPixels - roundedPixels) > 0.5f)
            grid = FixedGrid(_content, roundedPixels, out gridWhy);
        if (grid == null)
        {
            AbandonFixedLayout();
            ReportHeldBack("fixed", "fixed-layout-grid", gridWhy, signature);
            return;
        }
        // TryFixedPlate yields both how many rows fit below anchorY and the plate height those
        // rows need; both feed the scroll state committed below.
        if (!TryFixedPlate(grid, anchorY, out int visible, out float plate, out var plateWhy))
        {
            AbandonFixedLayout();
            ReportHeldBack("fixed", "fixed-layout-vertical-room", plateWhy, signature);
            return;
        }
        if (!ResultFixedLayout.TryResolve(Screen.width, Screen.height, anchorX, anchorY, fontPixels,
                grid.Width, plate, out var plan, out problem))
        {
            AbandonFixedLayout();
            ReportHeldBack("fixed", "fixed-layout-offscreen", problem,
                FixedSignature(Screen.width, Screen.height, fontPixels, anchorX, anchorY, grid.Width, plate));
            return;
        }
        // Visible rows never exceed the grid's rows, and the last clamp argument is at least 1
        // even when no row fits (visible 0 gives Math.Max(1, -1) = 1).
        _scrollVisible = Mathf.Min(visible, grid.Rows);
        _scrollFirst = ResultsScroll.Clamp(_scrollFirst, grid.Rows, 1, Math.Max(1, _scrollVisible - 1));
        _scrollPlate = plate;
        var rect = plan.Rect;
        var drawPlan = FixedLayoutDecision(rect, out var decision);
        drawPlan = FullOpacity(drawPlan);
        try
        {
            // A plan that keeps the vanilla page first puts back any blocks hidden earlier; if the
            // page has been torn down meanwhile, the throw drops _page and the fixed board is
            // abandoned for this frame.
            if (!drawPlan.HidesVanilla) RestoreHidden();
        }
        catch (Exception e)
        {
            // _loggedMeasure is shared by both catch blocks in this method, so only the first such
            // failure is logged.
            if (!_loggedMeasure)
            {
                _loggedMeasure = true;
                Plugin.Logger?.LogWarning("[DIAG] the result page went away while its blocks were being put back, so the fixed board stops touching it: " + e.Message);
            }
            _page = null;
            AbandonFixedLayout();
            return;
        }
        // Nothing is drawn or committed without a page to attach to.
        if (_page == null)
        {
            AbandonFixedLayout();
            return;
        }
        // Committed only after every check has passed, so hit testing, scrolling and later
        // refreshes all read the same rect the table is drawn at.
        _grid = grid;
        _origin = rect;
        _fixedPlan = drawPlan;
        HudTable.Draw(grid, rect.X, rect.Y, _content, drawPlan.Opacity, _scrollFirst, _scrollVisible, _scrollPlate);
        // BoardOnScreen compares this frame number with the current one to tell whether the board
        // was painted.
        _boardDrawnFrame = Time.frameCount;
        ReportFixedPlacement(plan, drawPlan, decision, string.Empty);
        ReportForcedDraw(rect);
        _hitRect = rect;
        _hitSucceeded = _succeeded;
        _hitValid = true;
        _scrollValid = true;
        // The vanilla blocks are put away only after the board has been drawn; if that fails, the
        // board stays on screen and the failure is only logged.
        if (drawPlan.HidesVanilla)
        {
            try
            {
                var livePage = LivePage(out bool liveSucceeded);
                if (livePage != null) ApplyVanillaBlocks(livePage, liveSucceeded, false);
            }
            catch (Exception e)
            {
                if (!_loggedMeasure)
                {
                    _loggedMeasure = true;
                    Plugin.Logger?.LogWarning("[DIAG] the fixed board is on the screen but the page's own blocks could not be put away: " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Returns false when PlaceFixedLayout refuses, reporting the reason with a signature whose
    /// grid width and plate height are zero.
    /// </summary>
    private static bool FixedLayoutRefresh(TableContent content, ImpactBoardLayout board, ImpactReport report, bool succeeded)
    {
        if (!PlaceFixedLayout(content, board, report, succeeded, out var why))
        {
            ReportHeldBack("prepare", "fixed-layout-refused", why, FixedSignature(Screen.width, Screen.height,
                FixedFontPixels(), FixedAnchorX(), FixedAnchorY(), 0f, 0f));
            return false;
        }
        return true;
    }

    /// <summary>
    /// The floor combines _boardFloor with the minimum drawable height for the symbolic row count
    /// at the current density, scaled by _fallbackFloorScale, which is reset to 1 when the board is
    /// hidden.
    /// </summary>
    private static float FallbackFloor()
    {
        return ResultFallbackLadder.Floor(_boardFloor,
            ResultsBandFit.MinimumDrawableHeight(ImpactBoard.RowCount(symbolic: true), Plugin.Density), _fallbackFloorScale);
    }

    /// <summary>
    /// Every out value starts empty and why starts as "no-page"; top, room and strip are written
    /// only on the success path at the end. The steps run in a fixed order: read the anchor, scan
    /// the footer, gate on readability, resolve the lower wall, wait on failure pages, resolve the
    /// band, then reject a guest band that crosses its wall.
    /// </summary>
    private static bool FallbackPlacement(Component page, bool succeeded,
        out float top, out float room, out BoardStrip strip, out string why)
    {
        top = 0f;
        room = 0f;
        strip = default;
        why = "no-page";
        if (page == null) return false;

        float anchorBottom = float.NaN;
        var anchorSource = ResultBoundSource.ScreenSafeArea;
        float buttonTop = float.NaN;
        // On a failed page seen by a guest client, the first unforced placement waits until
        // ClientWall reports settled.
        if (GuestClient() && !succeeded && !Forced && !_fallbackPlaced && !ClientWall.Settled)
        {
            why = "wall-not-observed: client-wall-not-settled; the first adaptive board waits for two trustworthy " +
                "lower-bound readings, even after the refusal budget";
            return false;
        }
        var footerSource = ResultBoundSource.None;
        Component? lobbyControl = null;
        try
        {
            // On the failure page the title's bottom is the anchor, and the lobby text's top is
            // the button edge, except for a guest on a failed page, where the client slot's top is
            // used instead.
            var summary = page.TryCast<CM_PageExpeditionFail>();
            if (summary != null)
            {
                if (summary.m_missionFailed_text != null
                    && TryScreenRect(summary.m_missionFailed_text, out var title))
                { anchorBottom = title.Bottom; anchorSource = ResultBoundSource.TitleAnchor; }

                var lobby = summary.m_returnToLobby_text;
                lobbyControl = lobby;
                if (GuestClient() && !succeeded) buttonTop = ClientSlot(page).Top;
                else if (lobby != null && TryScreenRect(lobby, out var lobbyRect))
                    buttonTop = lobbyRect.Y;
            }
            else
            {
                // Elsewhere the icon row is the anchor; a finite reading is cached in
                // _iconRowBottom so a later unreadable frame can fall back to the last trusted
                // value.
                var prompt = IconRowBottom(page, RevealFinished, ContentSettled);
                if (float.IsFinite(prompt))
                { _iconRowBottom = prompt; anchorBottom = prompt; anchorSource = ResultBoundSource.IconRow; }
                else if (float.IsFinite(_iconRowBottom))
                { anchorBottom = _iconRowBottom; anchorSource = ResultBoundSource.LastTrustedIconRow; }

                buttonTop = FooterTextTop(page, out footerSource);
            }
        }
        catch (Exception e)
        {
            // A read failure does not abort: whatever was read stays, and unread anchors stay NaN
            // so the screen safe top is used below.
            why = "page-unreadable: " + e.Message;
        }

        // An anchor measured at, say, 300 gives a top of 300 plus the screen-height clearance; an
        // unmeasured anchor uses the layout's safe top.
        float anchorTop = float.IsFinite(anchorBottom)
            ? anchorBottom + ResultsBounds.Clearance(Screen.height)
            : ResultFallbackLayout.SafeTop(Screen.height);

        var footerControls = default(FooterControls);
        var succeededColumn = succeeded ? BoardColumn() : LayoutColumn.None;
        try { footerControls = ScanFooterControls(page, anchorTop, MessageGap, lobbyControl, default, false, succeededColumn); }
        catch (Exception e) { if (why == "no-page") why = "scan-failed: " + e.Message; }
        var readable = ResultFallbackPolicy.PageReadable(footerControls.Complete,
            footerControls.ParentCoverageComplete, footerControls.Unmeasurable);
        // MayAnswer weighs the readability verdict against _strictMisses and Forced; the message
        // reports misses out of 60.
        if (!ResultFallbackPolicy.MayAnswer(_strictMisses, Forced, readable))
        {
            why = "page-unreadable: complete=" + footerControls.Complete.ToString().ToLowerInvariant() +
                ",parentCoverage=" + footerControls.ParentCoverageComplete.ToString().ToLowerInvariant() +
                ",unmeasurable=" + footerControls.Unmeasurable + ",controls=" + footerControls.Count +
                ",misses=" + _strictMisses + " of " + 60 +
                ",forcedByF8=" + Forced.ToString().ToLowerInvariant() +
                "; the panel band would be invented from the window, and a control this scan could not read may stand " +
                "exactly there - so the refusal budget does not buy a board and the vanilla page is kept";
            return false;
        }
        // Only the button rect top from the out parameter is used; the return value is ignored.
        LobbyButtonTop(page, out var buttonRectTop);

        var clientFooter = GuestClient() && !succeeded;
        var wall = ResultPageLowerBoundPolicy.Resolve(clientFooter, Screen.height, buttonRectTop,
            footerControls.PressableTop, buttonTop, footerSource);
        // Both failure branches compute whether a wall was measured and how many frames have been
        // waited; success pages skip the wait entirely.
        var pendingFailureWall = false; var failureWaitFrames = 0;
        if (!succeeded)
        {
            // For a guest failure the footer text top is the native return slot; if it is not
            // finite the placement is refused outright, whatever the wait count.
            if (wall.GuestFailure)
            {
                pendingFailureWall = float.IsFinite(wall.FooterTextTop);
                failureWaitFrames = FailureWallWaitFrames(pendingFailureWall);
                if (!pendingFailureWall)
                { why = "wall-not-observed: no-slot-evidence; hostSlot/hintGlyph unmeasurable, pressable=" +
                    WallText(wall.PressableTop) + ", pageFloor=" + WallText(wall.PageFloor) +
                    " (cap only, never a wall),wallPending=" +
                    ResultClientPageActionPolicy.Pending(float.NaN, float.NaN).ToString().ToLowerInvariant() +
                    ", forcedByF8=" + Forced.ToString().ToLowerInvariant() + ", controls=" + footerControls.Count +
                    ", hidden=" + footerControls.Hidden + "; a forced press authorises a board, never an invented bound, " +
                    "so the vanilla page is kept and measured again at the existing cadence until this page's own return " +
                    "slot or waiting glyphs read."; return false; }
            }
            else
            {
                // For the host failure page a wall can come from the button, the pressable top or
                // the scanned footer; Waits decides whether to hold off for more frames (the
                // message counts up to 180).
                pendingFailureWall = ResultFailureWallPolicy.WallMeasured(wall, buttonRectTop,
                    footerControls.PressableTop, footerControls.FooterTop);
                failureWaitFrames = FailureWallWaitFrames(pendingFailureWall);
                if (ResultFailureWallPolicy.Waits(pendingFailureWall, failureWaitFrames, wall.GuestFailure))
                { why = "wall-not-observed: pressable=" + WallText(wall.PressableTop) + ",footerText=" +
                    WallText(wall.FooterTextTop) + " (" + ResultsBounds.Name(wall.FooterTextSource) +
                    "),pageFloor=" + WallText(wall.PageFloor) +
                    " (this page's own screen-derived foot: the band's cap, never a wall),button=" +
                    WallText(buttonRectTop) + ",scanFooter=" + WallText(footerControls.FooterTop) + ",controls=" +
                    footerControls.Count + ",hidden=" + footerControls.Hidden + ",waited=" + failureWaitFrames +
                    " of " + 180 + " frames; this page has shown no lower bound at all, " +
                    "and two complete scans that found nothing are not a page with no wall, so the fail-open band is " +
                    "not invented from the window"; return false; }
            }
        }
        // The footer air is a floor only when this is still this page's own footer layout and
        // this failure scan actually found nothing under the hints - a wall is a wall.
        var footerFloorTruth = wall.GuestFailure ? float.NaN : footerControls.FooterTop;
        // The host's failure page uses its own band resolver, which takes the host action button
        // top only when the page scan was readable; every other page uses the general band policy
        // with the below-actions span and the board floor.
        var hostFailureBand = !succeeded && !clientFooter;
        if (!(hostFailureBand
            ? ResultHostFailureBand.TryResolve(Screen.height, anchorBottom, anchorSource, wall,
                readable ? HostFailureButtonTop(page) : float.NaN, footerFloorTruth, out var band)
            : ResultFallbackBandPolicy.TryResolve(Screen.height, anchorBottom, anchorSource, wall,
                footerFloorTruth, footerControls.BelowActions.Top, footerControls.BelowActions.Bottom,
                FallbackFloor(), out band)))
        { why = "no-safe-area: anchorBottom=" + (float.IsFinite(anchorBottom) ? anchorBottom.ToString("0") : "unmeasurable") +
                ",footerTop=" + WallText(wall.PressableTop) +
                ",footerText=" + WallText(wall.FooterTextTop) + " (" + (wall.GuestFailure
                    ? "the native return slot, a wall"
                    : ResultsBounds.Name(wall.FooterTextSource)) + ")" +
                ",screen=" + Screen.height + ",boardFloor=" + FallbackFloor().ToString("0"); return false; }
        // An extended band on a guest failure page would reach past the slot wall, so it is
        // refused even though a band was found.
        if (wall.GuestFailure && band.Extended)
        {
            why = "no-slot-band: the board floor does not fit above this page's slot wall (top=" +
                WallText(band.Top) + ", wall=" + WallText(wall.FooterTextTop) + ", room=" +
                band.Height.ToString("0") + "px), and a band that crosses the wall to reach the window's foot " +
                "is not a placement this page offers - vanilla page kept, measured again " +
                "(forcedByF8=" + Forced.ToString().ToLowerInvariant() +
                " authorises a board, never an overlap).";
            return false;
        }
        // The outputs are written only here; the band's opacity becomes the fallback opacity that
        // RefreshFallbackSafety starts from.
        top = band.Top;
        room = band.Height;
        _fallbackOpacity = band.Opacity;
        strip = new BoardStrip(band.Top, band.Bottom, false, float.NaN, float.NaN,
            float.IsFinite(anchorBottom),
            band.BelowControls ? ResultFooterSource.BelowControls : ResultFooterSource.ControlFloor, 0.96f);
        // The band report is written only for a band measured from the page.
        if (band.PageBand)
            ReportBand("fail-open", band.Band, anchorBottom, wall.FooterTextTop, FallbackFloor());
        // On success why carries a description of the chosen band and its inputs for the callers'
        // diagnostics.
        why = (band.PageBand
                ? "band top=" + band.Top.ToString("0") +
                    " (" + ResultsBounds.Name(band.Band.TopSource) + "), bottom=" +
                    band.Bottom.ToString("0") + " (" + ResultsBounds.Name(band.Band.BottomSource) +
                    "), room=" + band.Height.ToString("0") + "px, clamped=" +
                    band.Band.Clamped.ToString().ToLowerInvariant() +
                    ", boardFloor=" + FallbackFloor().ToString("0")
                : ResultFallbackLayout.Describe(band, Screen.height, FallbackFloor())) +
            ", anchorBottom=" + (float.IsFinite(anchorBottom)
                ? anchorBottom.ToString("0") : "unmeasurable") +
            ", footerText=" + WallText(wall.FooterTextTop) + " (" + (wall.GuestFailure
                ? "the waiting-status line, a wall"
                : ResultsBounds.Name(wall.FooterTextSource)) + ")" +
            ", footerTop=" + WallText(wall.PressableTop) +
            ", pageFloor=" + WallText(wall.PageFloor) + " (cap only)" +
            ", controls=" + footerControls.Count +
            ", hidden=" + footerControls.Hidden +
            ", unmeasurable=" + footerControls.Unmeasurable +
            (hostFailureBand ? ", host-action-wall=required" : string.Empty) +
            ResultFailureWallPolicy.AnswerNote(pendingFailureWall, failureWaitFrames, wall.GuestFailure);
        // A band can resolve with zero height, so success also needs positive room.
        return room > 0f;
    }

    /// <summary>
    /// Non-finite edges print as "unmeasurable"; others are rounded to whole pixels, e.g. 812.6
    /// becomes "813".
    /// </summary>
    private static string WallText(float edge)
    {
        return float.IsFinite(edge) ? edge.ToString("0") : "unmeasurable";
    }

    /// <summary>
    /// Re-measures the band on a repaint and keeps the already placed fallback board inside it by
    /// moving it, refitting a smaller grid or fading it; a refused measurement leaves the board
    /// untouched.
    /// </summary>
    private static void RefreshFallbackSafety()
    {
        // On the host's failure visual the hold is invalidated first, so every early return below
        // leaves it invalid until this method validates it again.
        bool failVisual = !_succeeded && !GuestClient(); if (failVisual) _holdValid = false;
        if (_page == null || _grid == null || _content == null) return;
        if (!FallbackPlacement(_page, _succeeded, out float top, out float room, out var strip, out var reason) || room <= 0f) return;
        float header = ChromeHeader();
        var grid = _grid;
        // PlateFor sizes the plate for the measured room and yields visible and first rows; the
        // chrome header is added on top to get the full height needed.
        float plate = PlateFor(grid, room, header, out int visible, out int first);
        float total = plate + header;
        bool refit = false;
        // When the current grid no longer fits, a smaller one is tried; if none fits the board is
        // faded where it stands.
        if (!FitsBand(total, strip))
        {
            // A board that was drawn for the window and stays could close out the prompt or the
            // wall - a figure the panel draws is never something it may be asked to hide away,
            // so a band too narrow for this contract stays behind instead: the smaller fits are
            // tried, and if none fits the page keeps its own place.
            if (!TrySmallerGrid(room, header, out grid, out plate, out visible, out first, out total))
            {
                FadeInPlace("no-grid-fits", strip, room, total); return;
            }
            refit = true;
        }
        // The configured horizontal offset is applied while placing inside the strip; a refusal
        // fades the board instead of moving it.
        if (!ResultFallbackLayout.TryPlaceInBand(Screen.width, Screen.height, strip.Top,
                strip.Bottom, grid.Width, total, Plugin.ResultsOffsetX.Value, out var origin))
        { FadeInPlace("band-refused", strip, room, total); return; }
        var plateRect = new LayoutRect(origin.X, origin.Y + header, grid.Width, plate);
        float opacity = ResultFallbackOpacity.Resolve(_fallbackOpacity, plateRect.Bottom, strip.Top, strip.Bottom);
        // Opacity changes under 0.001 do not count as a fade.
        bool changedFade = System.Math.Abs(opacity - _fallbackOpacity) > 0.001f;
        float oldTop = _origin.Y;
        // Moves and height changes under 12px are ignored, e.g. a plate going from y=600 to y=610
        // is not a vertical move; width changes count above half a pixel.
        bool moved = System.Math.Abs(plateRect.X - _origin.X) > 12f;
        bool vertical = System.Math.Abs(plateRect.Y - _origin.Y) > 12f;
        bool sized = System.Math.Abs(plateRect.Height - _origin.Height) > 12f || System.Math.Abs(grid.Width - _grid.Width) > 0.5f;
        // The committed band and plate are replaced as stored facts. That keeps layout, hit and
        // input protection consistent and leaves no stale HUD record behind a changed page wall.
        bool repositioned = ResultLateControlPolicy.MustMove(_origin.Y, _origin.Bottom,
            strip.Top, strip.Bottom) || (failVisual && !ResultChromeLayout.PlateInsideBand(_holdBoard, strip.Top, strip.Bottom, Screen.height));
        // The non-short-circuit | evaluates every flag; a vertical shift alone repaints only when
        // the late-control policy or the host-failure plate check demands a move.
        bool repainted = refit | sized | moved | (repositioned && vertical);
        if (repainted)
        {
            _origin = plateRect; _holdBoard = origin; _holdStrip = strip; _grid = grid;
            _scrollVisible = visible; _scrollFirst = first; _scrollPlate = plate;
        }
        // A still-valid matching page repaint keeps its previous cover until a later measurement supersedes it.
        _holdValid = !failVisual || ResultChromeLayout.PlateInsideBand(_holdBoard, strip.Top, strip.Bottom, Screen.height);
        // The page pointer ties the hold record to this page; with no page it is IntPtr.Zero.
        _holdPage = _page != null ? _page.Pointer : IntPtr.Zero;
        _fallbackOpacity = opacity;
        _holdOpacity = opacity;
        // Nothing is logged unless the board was refitted, moved or faded.
        if (!refit && !repainted && !changedFade) return;
        // A log line is written only when HeadingReports.Add accepts the key, with one key per
        // kind of change.
        if (HeadingReports.Add(refit ? "fallback-refit" : repainted ? "fallback-moved" : "fallback-fade"))
            Plugin.Logger?.LogInfo($"[DIAG] the fail-open settlement board {(refit ? "re-fitted" : repainted ? "moved" : "faded")} " +
                $"inside the band this repaint measured; band=({strip.Top:0}..{strip.Bottom:0}), source={strip.FooterSource}, " +
                $"boardTop={oldTop:0}->{_origin.Y:0}, plate={origin.Width:0}x{origin.Height:0} at ({origin.X:0},{origin.Y:0}), " +
                $"plateBottom={origin.Bottom:0}, grid={grid.Width:0}x{grid.Height:0} glyph={grid.FontPixels:0}px, " +
                $"room={room:0}px need={total:0}px, opacity={opacity:0.00}, refitted={refit.ToString().ToLowerInvariant()}, " +
                $"role={ResultPageRolePolicy.Name(Role())}. The place and the strip are committed together, the band's foot is read, " +
                "and a board that no longer fits is fitted smaller inside the same band instead of being drawn past it.");
    }

    /// <summary>Whether a strip is a real band this plate can sit inside, not a stand-in.</summary>
    private static bool FitsBand(float total, BoardStrip strip)
    {
        // The strip must have positive height and the full height must fit with half a pixel of
        // slack, e.g. in a 400..700 strip a 300.4px board fits and a 300.6px one does not.
        return float.IsFinite(total) && total > 0f && strip.Bottom > strip.Top
               && total <= strip.Bottom - strip.Top + 0.5f;
    }

    /// <summary>
    /// On failure every out value stays at its neutral default (no grid, zero sizes, first row 1).
    /// </summary>
    private static bool TrySmallerGrid(float room, float header, out PanelGrid grid,
        out float plateHeight, out int scrollVisible, out int scrollFirst, out float total)
    {
        grid = null!;
        plateHeight = 0f;
        total = 0f;
        scrollVisible = 0;
        scrollFirst = 1;
        // Width is capped at the screen width less 48 and at the current grid's width, never below
        // 1, e.g. a 2000px grid on a 1920 screen is limited to 1872.
        float width = Math.Max(1f, Math.Min(_grid != null ? _grid.Width : Screen.width - 48f, Screen.width - 48f));
        float available = room;
        // On a succeeded page the header is taken out of the fitting height first, but only when
        // room exceeds it.
        if (_succeeded && available - header > 0f) available -= header;
        var refit = FitBoard(_content, available, width, _succeeded, float.NaN, 0.96f);
        if (refit == null) return false;
        // The refit grid is then sized against the full room, and rejected if plate plus header
        // exceeds the room by more than half a pixel.
        float fit = PlateFor(refit, room, header, out int visible, out int first);
        float impact = fit + header;
        if (!(impact > 0f) || impact > room + 0.5f) return false;
        grid = refit; plateHeight = fit; scrollVisible = visible; scrollFirst = first; total = impact;
        return true;
    }

    private static void FadeInPlace(string why, BoardStrip strip, float room, float total)
    {
        // Opacity is capped at 0.55 and never raised, and the board keeps its position; hold
        // opacity follows so the repaint uses the same value.
        _fallbackOpacity = Math.Min(_fallbackOpacity, 0.55f);
        _holdOpacity = _fallbackOpacity;
        if (!HeadingReports.Add("fallback-fade-" + why)) return;
        Plugin.Logger?.LogInfo($"[DIAG] the fail-open settlement board keeps the place it has and goes fainter: {why}, " +
            $"band=({strip.Top:0}..{strip.Bottom:0}) room={room:0}px need={total:0}px, board=({_holdBoard.X:0},{_holdBoard.Y:0},{_holdBoard.Width:0}x{_holdBoard.Height:0}), opacity={_fallbackOpacity:0.00}, role={ResultPageRolePolicy.Name(Role())}; " +
            "the band this repaint measured cannot hold a board at any grid this build can draw, and a board is never taken away for it.");
    }

    internal static bool BoardOnScreen => ResultTogglePolicy.BoardUp(_boardDrawnFrame, Time.frameCount);

    /// <summary>
    /// The requested state comes from the config switches, the session's press-hidden flag and
    /// Forced; the toggle policy turns that into show or hide, which is applied and logged once per
    /// press.
    /// </summary>
    internal static bool ToggleForcedFallback()
    {
        var requested = ResultTogglePolicy.RequestedShown(SwitchesWantBoard(), Session.HiddenByPress, Forced);
        var show = ResultTogglePolicy.Press(requested) == ResultBoardToggle.Show;
        ApplyBoardVisibility(show);
        Plugin.Logger?.LogInfo($"[DIAG] settlement board {(show ? "show" : "hide")} requested: requestedShown={requested}, " +
            $"painted={BoardOnScreen}, forced={Forced}, hiddenByPress={Session.HiddenByPress}, switchesShown={SwitchesWantBoard()}, " +
            $"role={ResultPageRolePolicy.Name(Role())}, screen={Screen.width}x{Screen.height}; " +
            "one line per press - the request flips with each press and is not read back from the last repaint, the request is not the presentation, and a hide restores the game's own page on the frame it is answered.");
        return show;
    }

    private static bool SwitchesWantBoard()
    {
        // A config entry that is null counts as enabled.
        return ResultVisibility.Shows(Plugin.ShowResults == null || Plugin.ShowResults.Value,
            Plugin.ShowResultOverlay == null || Plugin.ShowResultOverlay.Value,
            Plugin.ShowImpactBoard == null || Plugin.ShowImpactBoard.Value, PanelBehaviour.ToggleState);
    }

    /// <summary>
    /// Sets Forced, records the choice in the session and persists it. A show marks the outcome as
    /// pending so the next draw reports it; a hide invalidates the board and resets the miss
    /// counters, floor scale, placed flag and opacity so the next fallback attempt starts fresh.
    /// </summary>
    private static bool ApplyBoardVisibility(bool show)
    {
        Forced = show;
        if (show) Session.MarkShown(); else Session.MarkHidden();
        Plugin.PersistToggle(show);
        if (show)
            _forcedOutcomePending = true;
        else
        {
            Invalidate();
            _strictMisses = 0; _fallbackMisses = 0; _fallbackFloorScale = 1f;
            _fallbackPlaced = false; _fallbackOpacity = 1f; _forcedOutcomePending = false;
        }
        ClearHit();
        return show;
    }

    /// <summary>
    /// Reports the first draw after a forced show once, then clears the pending flag; the fixed and
    /// fallback boards get different lines.
    /// </summary>
    private static void ReportForcedDraw(LayoutRect origin)
    {
        if (!Forced || !_forcedOutcomePending) return;
        _forcedOutcomePending = false;
        if (_fixedPlaced)
        {
            Plugin.Logger?.LogInfo($"[DIAG] F8 forced frame: fixed board draw issued, " +
                $"{_grid!.Width:0}x{_grid.Height:0}px at ({origin.X:0},{origin.Y:0}), " +
                $"glyph={_grid.FontPixels:0}px, anchor=({FixedAnchorX():0.###},{FixedAnchorY():0.###}), " +
                $"opacity={_fixedPlan.Opacity:0.##}, overlay={_fixedPlan.Reason}, " +
                $"vanillaBlocks={(_fixedPlan.HidesVanilla ? "put away" : "kept")}, forcedByF8=true; " +
                "configured bottom-edge midpoint, no adaptive band, nothing clamped or shrunk; " +
                "draw-call receipt, not pixel readback.");
            return;
        }
        Plugin.Logger?.LogInfo($"[DIAG] F8 forced frame: board draw issued, " +
            $"{_grid!.Width:0}x{_grid.Height:0}px at ({origin.X:0},{origin.Y:0}) of a " +
            $"{Screen.width}x{Screen.height} window, band=({_holdStrip.Top:0}..{_holdStrip.Bottom:0}), " +
            $"bandSource={_holdStrip.FooterSource}, forcedByF8=true; the press is answered on " +
            "the repaint that issued the board's draw calls (this line reports that call, not " +
            "a pixel readback of the page).");
    }

    /// <summary>Whether the frame loop should try to place the plate now.</summary>
    internal static bool NeedsAttach()
    {
        // Checked in order: results disabled, a retry delay that applies only while the fixed
        // layout is inactive, and a game state that is neither success nor fail each mean no
        // attach; a change in screen size since the recorded resolution always means attach.
        if (!Plugin.ShowResults.Value) return false;
        if (!FixedLayoutActive() && Time.unscaledTime < _resolutionRetryAt) return false;
        var state = GameStateManager.CurrentStateName;
        if (state != eGameStateName.ExpeditionSuccess && state != eGameStateName.ExpeditionFail) return false;
        bool succeeded = state == eGameStateName.ExpeditionSuccess;
        if (_resolutionWidth != 0 && (_resolutionWidth != Screen.width || _resolutionHeight != Screen.height)) return true;
        // Otherwise attach when the page or grid is missing, or when the latch asks for it given
        // whether the placed outcome still matches this state.
        return _page == null || _grid == null
               || ResultBoardLatch.NeedsAttach(_placed, _placedSucceeded == succeeded);
    }
}
