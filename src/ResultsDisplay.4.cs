/*
 * Draws the combat result board on each repaint of the game's result page, deciding first whether
 * it may appear at all and then where. DrawBoard works down a fixed ladder: visibility settings
 * and the Forced flag, then a live page with grid and content, then a resolution-pinned or fixed
 * layout. On failure pages it either reuses the held plate (_holdBoard inside _holdStrip) or
 * measures a strip and places a new one, then applies safety, host-button, band and settle checks.
 * Only after every check passes does it paint through HudTable, put away the page's own blocks and
 * record the hit rectangle used for input. Each refusal goes through ReportHeldBack or a
 * once-per-page log and either defers the board or gives the vanilla blocks back.
 */
using System;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    internal static partial class ResultsDisplay
    {
        private static void DrawBoard()
        {
            InvalidateHitForRepaint();
            bool classic = BoardOnScreen;
            // _boardDrawnFrame is reset to -1 on each pass and gets the current frame only after a
            // successful paint further down.
            _boardDrawnFrame = -1;
            DrawChrome(classic);

            // A missing config entry counts as enabled, and the second argument is always true;
            // when this yields false, only Forced lets the draw continue.
            bool shows = ResultVisibility.Shows(
                Plugin.ShowResults == null || Plugin.ShowResults.Value,
                true,
                Plugin.ShowImpactBoard == null || Plugin.ShowImpactBoard.Value,
                PanelBehaviour.ToggleState);
            if (!shows && !Forced)
            {
                // Hidden vanilla blocks are handed back only while a page is still referenced,
                // then every miss counter and fallback value returns to its neutral value (zero,
                // scale 1, opacity 1).
                if (_page != null)
                {
                    RestoreHidden();
                    ResetPlacement();
                }
                _strictMisses = 0;
                _fallbackMisses = 0;
                _fallbackFloorScale = 1f;
                _fallbackPlaced = false;
                _fallbackOpacity = 1f;
                _forcedOutcomePending = false;
                ClearHit();
                return;
            }
            if (_grid == null || _content == null || _page == null
                || !_page.gameObject.activeInHierarchy)
            {
                // Blocks hidden on a page that is gone are given back here. The reason is
                // no-live-page when the page is null or inactive, otherwise grid or content is
                // missing and the reason is no-placement.
                if (_page == null && Hidden.Count > 0) RestoreHidden();
                string source = "draw";
                string why = (_page == null || !PageActive(_page))
                    ? "no-live-page" : "no-placement";
                ReportHeldBack(source, why,
                    "grid=" + (_grid == null ? "none"
                        : _grid.Width.ToString("0") + "x"
                            + _grid.Height.ToString("0"))
                    + ",content=" + (_content != null)
                    + ",boardFloor=" + _boardFloor.ToString("0")
                    + ",pagePresent=" + (_page != null)
                    + ",pageActive=" + PageActive(_page));
                return;
            }
            // A non-zero _resolutionWidth pins the board to one screen size: it paints only while
            // both dimensions match exactly, and at any other size the method still returns, so no
            // other path runs.
            if (_resolutionWidth != 0)
            {
                if (_resolutionWidth == Screen.width
                    && _resolutionHeight == Screen.height)
                    PaintResolutionBoard();
                return;
            }
            // A fixed placement owns the whole draw once it is set.
            if (_fixedPlaced)
            {
                FixedLayoutDraw();
                return;
            }
            // Opacity stays 1 for succeeded pages and pages without Kinds; only the failure block
            // below can lower it.
            float opacity = 1f;
            if (!_succeeded && _content.Kinds != null)
            {
                // A plate placed on an earlier pass is reused. TryHold checks whether it can stay
                // in the remembered strip below the measured lobby button, with the strip top as
                // reserved top; NaN marks a strip whose bottom is not below its top.
                if (_holdValid)
                {
                    _holdOpacity = _fallbackPlaced ? _fallbackOpacity : 1f;
                    opacity = _holdOpacity;
                    bool measured = LobbyButtonTop(_page, out float liveTop);
                    float bandTop = _holdStrip.Bottom > _holdStrip.Top
                        ? _holdStrip.Top : float.NaN;
                    float bandBottom = _holdStrip.Bottom > _holdStrip.Top
                        ? _holdStrip.Bottom : float.NaN;
                    if (!ResultBoardHold.TryHold(new BoardStrip(
                                _holdBoard.Y, _holdBoard.Bottom,
                                measured, liveTop, float.NaN, true),
                            _holdBoard, Screen.height, out LayoutRect heldBoard,
                            reservedTop: bandTop))
                    {
                        // It cannot be lifted into its band, so the held plate
                        // stays exactly where it is laid out and draws faint
                        // only when the wall or the band crossed it.
                        float wall = measured && float.IsFinite(liveTop)
                            ? System.Math.Min(liveTop - 6f, Screen.height - 8f)
                            : float.NaN;
                        // The wall is 6px above the live button top but never lower than 8px above
                        // the screen bottom. For example, buttonTop 900 on a 1080 screen gives
                        // min(894, 1072) = 894, and a board bottom of 900 exceeds 894.5, so the
                        // board turns faint.
                        bool overWall = float.IsFinite(wall)
                            && _holdBoard.Bottom > wall + 0.5f;
                        bool overBand = float.IsFinite(bandBottom)
                            && _holdBoard.Bottom > bandBottom + 0.5f;
                        // Faint caps opacity at 0.55 and never raises a fallback opacity that is
                        // already lower.
                        if (overWall || overBand)
                            _holdOpacity = System.Math.Min(
                                _fallbackPlaced ? _fallbackOpacity : 1f, 0.55f);
                        if (ResultReportPolicy.OncePerPage(HeadingReports,
                                "failure-hold-kept", Forced, _forcedOutcomePending))
                            Plugin.Logger?.LogInfo($"[DIAG] failure board kept where it stands: "
                                + "TryHold refused to lift it into its band, "
                                + "so the board keeps the rectangle it already has and "
                                + "draws " + (overWall || overBand ? "faint" : "as it stands")
                                + " instead of disappearing - boardY=" + _holdBoard.Y.ToString("0")
                                + ",boardBottom=" + _holdBoard.Bottom.ToString("0")
                                + ",bandTop=" + (float.IsFinite(bandTop) ? bandTop.ToString("0") : "unmeasurable")
                                + ",bandBottom=" + (float.IsFinite(bandBottom) ? bandBottom.ToString("0") : "unmeasurable")
                                + ",buttonMeasured=" + measured
                                + ",buttonTop=" + (float.IsFinite(liveTop) ? liveTop.ToString("0") : "unmeasurable")
                                + ",wall=" + (float.IsFinite(wall) ? wall.ToString("0") : "unmeasurable")
                                + ",need=" + _holdBoard.Height.ToString("0") + "px,have="
                                + (float.IsFinite(bandBottom) && float.IsFinite(bandTop)
                                    ? (bandBottom - bandTop).ToString("0") : "unmeasurable")
                                + "px" + (Forced ? ", forcedByF8=true" : string.Empty)
                                + "; nothing here takes a standing board away from a control that moved.");
                        opacity = _holdOpacity;
                    }
                    else if (_fallbackPlaced && measured && float.IsFinite(liveTop)
                        && heldBoard.Bottom > liveTop - 6f + 0.5f)
                        _holdOpacity = System.Math.Min(_holdOpacity, 0.55f);
                    // Both outcomes end here with opacity set to _holdOpacity. After a successful
                    // TryHold, heldBoard served only the 0.55 cap check for fallback plates, and
                    // _holdBoard keeps its rectangle.
                    opacity = _holdOpacity;
                }
                else
                {
                    // With no held plate, the failure strip is measured fresh, and if that fails
                    // nothing draws this pass. FailureStrip also supplies the opacity and the
                    // resubmit button edge that acts as the strip's wall.
                    if (!FailureStrip(_page, out float fTop, out float fBottom,
                            out opacity, out bool resubmitMeasured,
                            out float resubmitTop, out float backBottom,
                            out bool protectOnly, out _,
                            out _, out _, out _,
                            out ResultsBand fStripBand))
                        return;
                    float fChrome = ChromeHeader();
                    // The plate is fitted to the strip height minus the header, together with the
                    // scroll window PlateFor chooses; fNeed adds the header back as the full
                    // height TryPlace must fit.
                    float fPlate = PlateFor(_grid, fBottom - fTop, fChrome,
                        out int fScrollVisible, out int fScrollFirst);
                    float fNeed = fPlate + fChrome;
                    // Inside this branch _succeeded is false, so the slack flag reduces to not
                    // being a guest client.
                    if (!ResultBoardHold.TryPlace(Screen.width, Screen.height,
                            new BoardStrip(fTop, fBottom, resubmitMeasured,
                                resubmitTop, backBottom, true),
                            _grid.Width, fNeed, Plugin.ResultsOffsetX.Value,
                            out LayoutRect fPlacedBoard,
                            ResultBoardHold.PlacementSlack(!_succeeded && !GuestClient(), 2f),
                            true))
                    {
                        if (ResultReportPolicy.OncePerPage(HeadingReports,
                                "fail-no-room", Forced, _forcedOutcomePending))
                            Plugin.Logger?.LogInfo(
                                $"[DIAG] failure board held back: strip=(" + fTop.ToString("0")
                                + ".." + fBottom.ToString("0") + "), have="
                                + (fBottom - fTop).ToString("0") + "px cannot hold a "
                                + _grid.Width.ToString("0") + "x" + _grid.Height.ToString("0")
                                + " (need=" + fNeed.ToString("0") + "px with the "
                                + fChrome.ToString("0") + "px header) board, so the vanilla "
                                + "screen is left alone rather than a button covered."
                                + (Forced ? " forcedByF8=true - this press is answered by "
                                    + "a refusal line, never silence." : string.Empty));
                        // The pending forced press counts as answered here even when OncePerPage
                        // suppressed the line.
                        if (Forced) _forcedOutcomePending = false;
                        return;
                    }
                    // _origin is the plate below the header. A board placed at Y 600 with a 28px
                    // header gives origin Y 628 and height fPlate, while the outer rectangle is
                    // kept in _holdBoard.
                    _origin = new LayoutRect(fPlacedBoard.X,
                        fPlacedBoard.Y + fChrome, fPlacedBoard.Width, fPlate);
                    _scrollVisible = fScrollVisible;
                    _scrollFirst = fScrollFirst;
                    _scrollPlate = fPlate;
                    // These fields send later passes through the held branch above instead of
                    // measuring again; _holdPage records which page the hold was made on.
                    _holdValid = true;
                    _holdPage = _page != null
                        ? _page.Pointer : IntPtr.Zero;
                    _holdBoard = fPlacedBoard;
                }
            }
            // Boards that are not fallback-placed must still pass BoardStillSafe. Fallback boards
            // instead refresh their safety state and take _fallbackOpacity, which overrides any
            // opacity chosen above.
            if (!_fallbackPlaced && !BoardStillSafe())
            {
                DeferBoardForInteraction();
                return;
            }
            if (_fallbackPlaced)
            {
                RefreshFallbackSafety();
                opacity = _fallbackOpacity;
            }
            // On a failure page where the role is not a guest client, the board needs a proven
            // hold and a plate clear of the live host action button. Otherwise it defers and the
            // hidden vanilla blocks come back.
            if (!_succeeded && !GuestClient())
            {
                float liveTop = HostFailureButtonTop(_page);
                if (!_holdValid || !ResultHostFailureBand.Allows(_holdBoard,
                        liveTop, Screen.height))
                {
                    ReportHeldBack("draw", !_holdValid
                            ? "host-failure-strip-unproven"
                            : "host-failure-button-wall",
                        "plateBottom=" + _holdBoard.Bottom.ToString("0")
                        + ", actionTop=" + WallText(liveTop));
                    DeferBoardForInteraction();
                    RestoreHidden();
                    return;
                }
            }
            // The plate is about to be painted into `_holdStrip`; check the
            // exact pair about to be drawn and defer the board when the plate
            // does not sit inside the band it was measured into.
            if (!ResultChromeLayout.PlateInsideBand(_holdBoard,
                    _holdStrip.Top, _holdStrip.Bottom, Screen.height))
            {
                if (ResultReportPolicy.OncePerPage(HeadingReports,
                        "board-outside-band", Forced, _forcedOutcomePending))
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] result board deferred: the plate about to be painted "
                        + $"does not sit inside the band it was measured into - "
                        + $"plate=({_holdBoard.X:0},{_holdBoard.Y:0},"
                        + $"{_holdBoard.Width:0}x{_holdBoard.Height:0}), "
                        + $"plateBottom={_holdBoard.Bottom:0}, "
                        + $"band=({(float.IsFinite(_holdStrip.Top) ? _holdStrip.Top.ToString("0") : "unmeasurable")}.."
                        + $"{(float.IsFinite(_holdStrip.Bottom) ? _holdStrip.Bottom.ToString("0") : "unmeasurable")}), "
                        + $"bandSource={_holdStrip.FooterSource}, "
                        + $"screen={Screen.width}x{Screen.height}, "
                        + $"role={ResultPageRolePolicy.Name(Role())}"
                        + (Forced ? ", forcedByF8=true - this press is answered by this "
                            + "deferral line, never silence." : string.Empty)
                        + "; the vanilla result page is kept exactly as the game drew it "
                        + "and the band is measured again.");
                DeferBoardForInteraction();
                return;
            }
            // Unless a paint happened within the last two frames, BoardSettled must accept the
            // plate first. Until then this pass returns before painting, so the vanilla blocks
            // stay up.
            if (!(_boardDrawnFrame >= 0
                    && Time.frameCount - _boardDrawnFrame <= 2)
                && !BoardSettled(_holdBoard))
            {
                if (Forced && _forcedOutcomePending
                    && HeadingReports.Add("board-settle-frame"))
                    Plugin.Logger?.LogInfo($"[DIAG] result board settling: the placed "
                        + "board is validated on this repaint and is painted on the next "
                        + "one if the band still stands, so the vanilla blocks are not put "
                        + "away for a board that could be deferred a frame later; "
                        + $"plate=({_holdBoard.X:0},{_holdBoard.Y:0},"
                        + $"{_holdBoard.Width:0}x{_holdBoard.Height:0}), band=({_holdStrip.Top:0}.."
                        + $"{_holdStrip.Bottom:0}); "
                        + "forcedByF8=true - this press is answered by this line and by "
                        + "the paint that follows it.");
                return;
            }
            // Paints with _origin and the scroll window stored when the plate was placed, so a
            // held plate reuses its earlier values.
            HudTable.Draw(_grid, _origin.X, _origin.Y, _content, opacity,
                _scrollFirst, _scrollVisible, _scrollPlate);
            DrawOverflowHint();
            _boardDrawnFrame = Time.frameCount;

            try
            {
                // Vanilla blocks are put away only after the board has painted, only when the
                // early-board policy allows it, and only when any active fixed plan also hides
                // vanilla.
                if (ResultEarlyBoardPolicy.HidesVanilla(_earlyBoard, true))
                {
                    if (!FixedLayoutActive() || _fixedPlan.HidesVanilla)
                    {
                        Component livePage = LivePage(out bool isNetResult);
                        if (livePage != null)
                            ApplyVanillaBlocks(livePage, isNetResult, _earlyBoard);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while hiding blocks drops the page reference so later passes stop
                // touching it; the warning is logged only once, on the first such failure.
                _page = null;
                if (!_loggedMeasure)
                {
                    _loggedMeasure = true;
                    Plugin.Logger?.LogWarning(
                        "[DIAG] the result page went away while its blocks were "
                        + "being put away, so the board stops touching it: "
                        + ex.Message);
                }
            }
            ReportForcedDraw(_origin);
            // The hit area wraps the chrome around the plate. It uses the scroll plate height when
            // one was set, otherwise the full grid height.
            _hitRect = ResultChromeLayout.BoardOf(new LayoutRect(_origin.X,
                _origin.Y,
                _grid.Width, _scrollPlate > 0f ? _scrollPlate : _grid.Height),
                ChromeMetrics());
            _hitSucceeded = _succeeded;
            // Input is accepted only when the early-board policy calls the board interactive;
            // scrolling is enabled on every pass that paints.
            _hitValid = ResultEarlyBoardPolicy.Interactive(_earlyBoard);
            _scrollValid = true;
            // Logged once per HeadingReports set. The title edge is taken from Title, then from
            // FailureLayoutTitle, and reads 'unseen' when neither is finite.
            if (!_succeeded
                && HeadingReports.Add("failure-board-placed"))
                Plugin.Logger?.LogInfo($"[DIAG] failure board placed: board=("
                    + _origin.X.ToString("0") + "," + _origin.Y.ToString("0") + ","
                    + _grid.Width.ToString("0") + "x" + _grid.Height.ToString("0")
                    + "), failureTitleEdge="
                    + (float.IsFinite(Title.Edge)
                        ? Title.Edge.ToString("0")
                        : (float.IsFinite(FailureLayoutTitle.Edge)
                            ? FailureLayoutTitle.Edge.ToString("0")
                            : "unseen"))
                    + ", band=(" + _holdStrip.Top.ToString("0") + ".." + _holdStrip.Bottom.ToString("0")
                    + "), bandSource=" + _holdStrip.FooterSource
                    + "; this page's native title layout and interaction lower wall were measured before drawing.");
        }

        private static ResultPageRole Role()
        {
            try
            {
                // The flag is set before SNet.IsMaster is read and cleared only if that read
                // throws.
                _roleReadable = true;
                return ResultPageRolePolicy.Of(SNet.IsMaster);
            }
            catch
            {
                // A role that cannot be read is reported as the unreadable
                // sentinel, never as the absence of a host.
                _roleReadable = false;
                return ResultPageRolePolicy.Unreadable;
            }
        }
        private static bool HostProven()
        {
            // _roleReadable is read before Role() runs, so after a failed read this returns false
            // without reading the role again.
            return _roleReadable && Role() == ResultPageRole.Host;
        }
        private static bool GuestClient()
        {
            return ResultPageRolePolicy.IsClient(Role());
        }
        private static bool PageActive(Component page)
        {
            if (page == null) return false;
            // Any exception while reading the page makes it count as inactive instead of
            // propagating.
            try { return page.gameObject.activeInHierarchy; }
            catch { return false; }
        }
        private static float OffsetY()
        {
            float value = Plugin.ResultsOffsetY.Value;
            // Non-positive, NaN or infinite offsets all become 0: -5 or NaN give 0, while 12 stays
            // 12.
            return float.IsFinite(value) && value > 0f ? value : 0f;
        }

        private static void NoteVanillaRefusal()
        {
            // Refusals count only while vanilla blocks are hidden, and at most once per frame.
            if (Hidden.Count == 0) return;
            int frame = Time.frameCount;
            if (frame == _vanillaRefusalFrame) return;
            _vanillaRefusalFrame = frame;
            _vanillaRefusals++;
            // From the second counted refusal on, the hidden blocks are restored and the give-back
            // is logged once per page.
            if (_vanillaRefusals < 2) return;
            RestoreHidden();
            if (ResultReportPolicyStrict.OncePerPage(HeadingReports,
                    "vanilla-blocks-refused"))
                Plugin.Logger?.LogInfo(
                    "[DIAG] the page's own blocks were given back: this board has "
                    + "been hidden while the page refused two placements in a row, so "
                    + "no board is standing in for them - the vanilla screen is the "
                    + "honest one, and the next placement that really lands puts them "
                    + "away again (1.19.59).");
        }
        private static void ReportHeldBack(string where, string reason, string detail,
            string signature = null)
        {
            // Every call notes a refusal before any log filtering, so duplicate reports that are
            // not logged still count toward giving the blocks back.
            NoteVanillaRefusal();
            // The key joins where, reason and the optional signature, so each combination is
            // reported separately under OncePerPage.
            string signatureKey = "held-back-" + where + "-" + reason;
            if (!string.IsNullOrEmpty(signature)) signatureKey += "|" + signature;
            if (!ResultReportPolicy.OncePerPage(HeadingReports, signatureKey,
                    Forced, _forcedOutcomePending)) return;
            // The need value is _boardFloor, and the strip figures read unmeasurable when the held
            // strip's bottom is not below its top.
            Plugin.Logger?.LogInfo(
                "[DIAG] " + where + " board not drawn: reason=" + reason
                + ", role=" + ResultPageRolePolicy.Name(Role()) + ", " + (_holdStrip.Bottom > _holdStrip.Top
                    ? "heldStrip=" + _holdStrip.Top.ToString("0") + ".." + _holdStrip.Bottom.ToString("0")
                      + " (" + (_holdStrip.Bottom - _holdStrip.Top).ToString("0") + "px), have="
                      + (_holdStrip.Bottom - _holdStrip.Top).ToString("0") + "px, top="
                      + _holdStrip.Top.ToString("0") + ", bottom="
                      + _holdStrip.Bottom.ToString("0") + ","
                    : "heldStrip=none, have=unmeasurable, top=unmeasurable, bottom=unmeasurable,")
                + " need=" + _boardFloor.ToString("0") + "px, "
                + "screen=" + Screen.width + "x" + Screen.height
                + ", detail=" + detail
                + (Forced ? ", forcedByF8=true: the F8 press above will only "
                    + "be answered by a refusal line on the forced frame it "
                    + "owes, never silence" : string.Empty)
                + "; the vanilla result page is left exactly as the game drew it "
                + "and the page is measured again.");
            // The pending forced press is cleared only when the line was actually let through and
            // logged.
            if (Forced) _forcedOutcomePending = false;
        }
    }
}
