using System;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    /// <summary>
    /// Whether this fallback board's grant should be retired for a second look
    /// at the page. Once a frame later the same page's edges DO read, the
    /// fallback grant is returned and the page measured again, exactly once.
    /// Two facts are required: the recovery has not been spent yet, and the
    /// current probe succeeds for this exact page. Otherwise the page's own
    /// edges are checked for drift.
    /// </summary>
    private static bool FallbackRecoveryDue(bool succeeded, Component page)
    {
        if (page == null || !_placed) return false;
        // A fixed placement neither recovers nor checks drift.
        if (_fixedPlaced) return false;
        if (_placedOnFallback
            && ResultAnchorRecovery.ShouldRetry(_fallbackRecoveries, recoveriesSpent: true, pageIsActive: true)
            && AnchorReadable(page, succeeded))
        {
            // The recovery is recorded before the re-measure is requested, so the count that
            // ShouldRetry reads on a later call already includes this one.
            _fallbackRecoveries = ResultAnchorRecovery.Record(_fallbackRecoveries);
            // Clearing the fallback flag stops this branch from firing again for the same
            // placement; later calls go straight to the drift check.
            _placedOnFallback = false;
            if (HeadingReports.Add(succeeded ? "success-region-recovered" : "failure-region-recovered"))
                Plugin.Logger?.LogInfo($"[DIAG] {(succeeded ? "success" : "failure")} region re-measured: the current anchor-readability probe succeeded ({(succeeded ? "the success-page leave button is active and its rectangle is readable" : "the failure-page strip is readable and its footer is measured or proven absent")}); this is a recovery-readability check, not the placement's measured-button result or a claim that both band edges were measured. The board standing here was laid out before this probe succeeded, so the page is measured again once - and only once - and the board is re-placed against its current strip instead of the earlier guess.");
            // All settle trackers are forgotten, so the new measurement waits for fresh readings
            // instead of reusing ones taken before the change.
            RearmSettle();
            _relayoutPending = true;
            _relayoutReason = "second-look";
            return true;
        }
        // Drift is checked only when no fallback recovery is due.
        return AnchorDriftDue(page, succeeded);
    }

    private static bool AnchorReadable(Component page, bool succeeded)
    {
        if (!succeeded) return FailureEdgesReadable(page);
        return SuccessButtonReadable(page);
    }

    /// <summary>
    /// Reads the failure page's own edges through the SAME FailureStrip resolver
    /// the placement uses, paid only for a fallback grant. The edge band must be
    /// a readable (top, bottom) with bottom below top and a known footer source;
    /// the host additionally needs its footer measured, or proven empty from a
    /// settled source. The guest's command strip is optional presentation and
    /// is not required.
    /// </summary>
    private static bool FailureEdgesReadable(Component page)
    {
        try
        {
            if (page == null || page.TryCast<CellMenu.CM_PageExpeditionFail>() == null) return false;
            if (!FailureStrip(page, out float top, out float bottom, out _,
                              out bool footerMeasured, out _, out _, out _, out ResultsDisplay.FooterControls footer,
                              out bool footerSourceFailed, out ResultFooterSource source, out _, out _,
                              default, false))
                return false;
            // The guest's own footer stage is not an anchor, so the rectangle
            // band is the only requirement on the guest path.
            if (!GuestClient() && !footer.Complete) return false;
            // A valid band needs finite edges, a bottom strictly greater than the top, and a known
            // footer source. For example, 120..480 passes, while 300..300 or a NaN edge fails.
            bool bandValid = float.IsFinite(top) && float.IsFinite(bottom)
                             && bottom > top
                             && source != ResultFooterSource.None;
            // A guest never waits for a footer. A host needs its no-footer reading to be ready,
            // the footer proven empty, and no source failure.
            bool footerSettled = GuestClient() || (FailureNoFooter.Ready && footer.ProvenEmpty && !footerSourceFailed);
            // On the guest path the edges count as resolved even when no footer was measured.
            return ResultAnchorRecovery.Recovered(bandValid, edgesResolved: GuestClient() || footerMeasured, footerSettled);
        }
        catch { return false; }
    }

    // Drift asks the same proven-edge question for both pages: whether the
    // page's own edges have moved since this board was placed.
    private static bool AnchorDriftDue(Component page, bool succeeded)
    {
        if (!Drift.Armed) return false;
        // A success page whose own reveal is still running must not win the arming
        // race first. The completion section's edges advance while this board is
        // standing there, and a reading taken in that window names the displacement
        // as movement and re-measures. Compare only once the native BlinkIn
        // routines say the page is actually live.
        if (succeeded && !CompletionReady(page))
        {
            if (HeadingReports.Add("success-drift-during-reveal"))
                Plugin.Logger?.LogInfo("[DIAG] result board kept while the success page's own reveal is still running: the completion section is still being activated, so a changed edge is the native animation and not the page moving away from the board. The strip is compared again as soon as the native BlinkIn routines report completion, and no re-measure is spent on the animation.");
            return false;
        }
        if (!AnchorSample(page, succeeded, out float top, out float bottom)) return false;
        // Drift is given the top edge and the band height, not the bottom. A strip of 100..500 is
        // compared as top 100, height 400.
        if (!Drift.Due(Time.frameCount, top, bottom - top)) return false;
        // The drift is marked spent before the re-layout is requested, so the same movement is not
        // acted on a second time.
        Drift.Spent();
        if (HeadingReports.Add(succeeded ? "success-region-moved" : "failure-region-moved"))
            Plugin.Logger?.LogInfo($"[DIAG] result board re-measured: the {(succeeded ? "success" : "failure")} page's own edges have moved since this board was placed - the strip it was measured into was ({_holdStrip.Top:0}..{_holdStrip.Bottom:0}) and it is ({top:0}..{bottom:0}) now - so the board is fitted again against what the page really offers, once, instead of staying at the size of a page that is no longer there. {Drift.Recoveries}/2 re-measures of this page have been spent; no F8 toggle is needed for this.");
        RearmSettle();
        _relayoutPending = true;
        _relayoutReason = succeeded ? "success-page-moved" : "page-moved";
        return true;
    }

    private static bool AnchorSample(Component page, bool succeeded, out float top, out float bottom)
    {
        // Both outputs start as NaN, so every early false leaves non-finite edges behind.
        top = bottom = float.NaN;
        try
        {
            if (page == null) return false;
            if (succeeded)
            {
                if (!SuccessRegion(page, out ResultsSafeArea extent, out bool successTitleActive,
                        out _, out _, out ResultsDisplay.FooterControls footer,
                        out bool footerSourceFailed, out _, out _,
                        default, false)) return false;
                // Use the SAME fixed edges the placement used. Never widen a success band
                // from the shrinking completion/command seam: that makes drift observe the
                // native animation, then re-fit the board to a larger transient page.
                if (!successTitleActive && !GuestClient()
                    && (!SuccessNoFooter.Ready || !footer.ProvenEmpty || footerSourceFailed
                        || !ResultNoFooterSafeArea.TryResolve(extent.Top, Screen.height, out extent, footer.FooterTop, MessageGap)))
                    return false;
                if (!extent.Fits) return false;
                // The top is clamped at 0 and then shifted by OffsetY. The bottom is kept at least
                // 8px above the screen's bottom edge, so on a 1080px screen an extent bottom of
                // 1100 becomes 1072.
                top = Math.Max(0f, extent.Top) + OffsetY();
                bottom = Math.Min(extent.Bottom, Screen.height - 8f);
                // The offset can push the top past the bottom. A band with zero or negative
                // height, or a non-finite edge, is not a sample.
                return float.IsFinite(top) && float.IsFinite(bottom) && bottom > top;
            }
            if (!FailureStrip(page, out top, out bottom, out _, out bool failureFooterMeasured, out _, out _, out bool failureReferencesValid,
                    out FooterControls failureFooter, out bool failureFooterSourceFailed, out _, out _, out _,
                    default, false)) return false;
            if (!failureReferencesValid || (!GuestClient() && !failureFooter.Complete)) return false;
            // Without a measured footer, only a settled, proven-empty no-footer end
            // is an edge worth comparing.
            if (!GuestClient() && !failureFooterMeasured
                && (!FailureNoFooter.Ready || !failureFooter.ProvenEmpty || failureFooterSourceFailed))
                return false;
            // Only the bottom is capped on the failure page. Its top is compared as FailureStrip
            // reports it, with no offset.
            bottom = Math.Min(bottom, Screen.height - 8f);
            return float.IsFinite(top) && float.IsFinite(bottom) && bottom > top;
        }
        catch { return false; }
    }

    private static void RearmSettle()
    {
        Footer.Forget();
        Title.Forget();
        Completion.Forget();
        Retry.Forget();
        SuccessNoFooter.Forget();
        FailureNoFooter.Forget();
    }

    /// <summary>
    /// Whether the success page's own leave button is active and its screen
    /// rectangle can be read. The placement seats the board against this
    /// button; the button answers the same question every frame at a fraction
    /// of a full measurement's cost.
    /// </summary>
    private static bool SuccessButtonReadable(Component page)
    {
        try
        {
            var typed = page != null ? page.TryCast<CellMenu.CM_PageExpeditionSuccess>() : null;
            if (typed == null || !ButtonActive(typed.m_btnLeaveExpedition)) return false;
            // The button's live screen rectangle first.
            if (TryScreenRect(typed.m_btnLeaveExpedition, out LayoutRect rect)) return true;
            // Then its visible band, which can read even when the direct
            // transform has not yet been placed at the live screen position.
            return VisibleRect(typed.m_btnLeaveExpedition, out rect);
        }
        catch { return false; }
    }

    private static bool ButtonActive(Component element)
    {
        if (element == null) return false;
        // A parent that is inactive makes the button inactive. Any exception also reads as
        // inactive.
        try { return element.gameObject.activeInHierarchy; }
        catch { return false; }
    }

    /// <summary>
    /// Scrolls the settlement table with the mouse wheel for as long as the
    /// pointer is over the board, a whole row at a time. The board stays
    /// undraggable: this never moves or resizes it, and it writes none of the
    /// saved layout keys. One header row stays frozen while the data rows scroll.
    /// </summary>
    internal static void PollWheel()
    {
        int frame = Time.frameCount;
        // Every key in one Unity frame is the same observation; consume it before
        // publishing so a later pass cannot read this frame's mutation.
        if (!_scrollLatch.Claim(frame)) return;
        EnsurePointer();
        bool applies = WheelApplies(out bool succeeded, out ScrollViewport viewport,
            out float pitch, out float maxPixels);
        if (!applies)
        {
            // The router is suspended and partial rows are dropped whenever the wheel is not
            // claimed, so stale motion is not applied when the pointer comes back.
            _wheel.Suspend();
            _wheelSteps.Reset();
            return;
        }
        // A page that cannot be read does not claim the wheel.
        Component page = ChromePage();
        if (page == null) { _wheel.Suspend(); _wheelSteps.Reset(); return; }
        float nativeDelta = ReadNativeScroll(page);
        float physicalDelta = ReadPhysicalWheel();
        // The native and physical readings become one pixel delta, and whole
        // rows are taken from it.
        float pixels = _wheel.Sample(nativeDelta, physicalDelta, pitch, maxPixels);
        int rows = _wheelSteps.Rows(pixels, pitch, true);
        if (rows == 0) return;
        int first = _scrollFirst;
        // The single frozen header row is passed here, so only data rows take part in scrolling.
        int next = ResultsScroll.ByRows(first, _grid.Rows, 1, viewport.ScrollSlots, rows);
        // When the scroll position cannot move at all, the accumulated steps are cleared, so
        // pushing against an end builds up no backlog.
        if (next == first) { _wheelSteps.Reset(); return; }   // at a reachable end already
        _scrollFirst = next;
        // A clamped move drops the remainder.
        if (next - first != rows) _wheelSteps.Reset();
        if (HeadingReports.Add("board-scrolled"))
            Plugin.Logger?.LogInfo($"[DIAG] settlement board scrolled: rows {next}..{next + viewport.ScrollSlots} of {_grid.Rows} are on the page " +
                $"(1 frozen header row with the player names), plate {_scrollPlate:0}px at the {_grid.FontPixels:0}px glyph the page was read at; " +
                $"source={_wheel.Source} (native={nativeDelta:0.###}, physical={physicalDelta:0.###}, {pixels:0.#}px -> {rows} row(s), 3 rows per notch, at most 5 notches per frame), pointer=({_pointer.X:0},{_pointer.Y:0}) inside ({_hitRect.X:0},{_hitRect.Y:0},{_hitRect.Width:0}x{_hitRect.Height:0}); " +
                "the wheel scrolls the table and never changes its size, and nothing here writes the config file.");
    }

    /// <summary>
    /// Whether the wheel is claimed THIS frame: the cached board is up on its
    /// own native page, the pointer is over the board's own rectangle, the
    /// board overflows the plate, and the game is focused. While it does not
    /// apply the page keeps its own wheel.
    /// </summary>
    private static bool WheelApplies(out bool succeeded, out ScrollViewport viewport,
        out float pitch, out float maxPixels)
    {
        succeeded = false;
        viewport = default;
        pitch = maxPixels = 0f;
        // Never claim the wheel while the game is not looking at the board
        // (alt-tabbed).
        if (!InputFocused()) return false;
        eGameStateName state;
        try { state = GameStateManager.CurrentStateName; }
        catch { return false; }
        // Any state other than success or fail refuses the wheel.
        succeeded = state == eGameStateName.ExpeditionSuccess;
        if (!succeeded && state != eGameStateName.ExpeditionFail) return false;
        if (!WheelShown()) return false;
        // The board cached is the one THIS page owns.
        if (!_scrollValid || _hitSucceeded != succeeded) return false;
        if (_grid == null || _content == null) return false;
        // The board hit-tests against its own painted rectangle.
        if (!_pointer.Valid) return false;
        if (!ResultChromeLayout.Inside(_hitRect, _pointer.X, _pointer.Y)) return false;
        viewport = new ScrollViewport(_grid.Rows, 1, _scrollVisible, _scrollFirst);
        if (!viewport.Overflows) return false;
        pitch = _grid.RowHeight;
        // The negated comparison also rejects a NaN pitch.
        if (!(pitch > 0f) || !float.IsFinite(pitch)) return false;
        // At most one plate (or one row, if larger) of movement per frame.
        maxPixels = Mathf.Max(pitch, _scrollPlate);
        return true;
    }

    private static bool WheelShown()
    {
        // A forced page bypasses the F8 toggle and all three config switches.
        if (Forced) return true;    // the hook that forces this page also claims its wheel
        // F8 hides the board and releases the wheel.
        if (!PanelBehaviour.ToggleState) return false;
        // A config entry that is null counts as enabled.
        if (Plugin.ShowResults != null && !Plugin.ShowResults.Value) return false;
        if (Plugin.ShowResultOverlay != null && !Plugin.ShowResultOverlay.Value) return false;
        if (Plugin.ShowImpactBoard != null && !Plugin.ShowImpactBoard.Value) return false;
        return true;
    }

    private static bool InputFocused()
    {
        // If the focus reading throws, the window is treated as focused, so the exception alone
        // does not release the wheel.
        try { return Application.isFocused; }
        catch { return true; }
    }

    /// <summary>
    /// The page's own scroll reading, handed to the wheel router as its native
    /// signal. 0 wherever CM_PageBase refuses a cast, on purpose.
    /// </summary>
    private static float ReadNativeScroll(Component page)
    {
        try
        {
            var typed = page != null ? page.TryCast<CellMenu.CM_PageBase>() : null;
            if (typed == null) return 0f;
            float value = typed.ScrollInput;
            // NaN or infinite readings become 0, so they never reach the router.
            return float.IsFinite(value) ? value : 0f;
        }
        catch (Exception e)
        {
            // This warning is logged once; later failures quietly return 0.
            if (!_loggedNativeScroll)
            {
                _loggedNativeScroll = true;
                Plugin.Logger?.LogWarning("[DIAG] the result page's own scroll reading could not be read, so the physical wheel decides this frame: " + e.Message);
            }
            return 0f;
        }
    }

    /// <summary>
    /// The physical wheel delta this frame, in raw input units (NOT a step).
    /// </summary>
    private static float ReadPhysicalWheel()
    {
        try
        {
            Vector2 delta = Input.mouseScrollDelta;
            return float.IsFinite(delta.y) ? delta.y : 0f;
        }
        catch { return 0f; }
    }

    private static void ResetWheel()
    {
        _wheel.Reset();
        _wheelSteps.Reset();
        _scrollLatch.Forget();
    }

    /// <summary>
    /// Measures the resolution board once against the CURRENT screen and
    /// caches what fits. The glyph follows the screen height, and a roster
    /// taller than the plate is read by scrolling whole rows rather than by
    /// shrinking the table.
    /// A failed measurement caches nothing and retries at a bounded cadence:
    /// the native frame is wall-clock driven, so a page that withholds on its
    /// first looks can only be upgraded by LOOKING AGAIN.
    /// </summary>
    private static void PrepareResolutionBoard(Component page, bool succeeded)
    {
        ImpactReport report = BuildReport(succeeded);
        // An empty roster is refused before anything is built or saved.
        if (report.Entries.Count == 0)
        {
            ResolutionRefused("empty-roster");
            return;
        }
        ImpactBoardLayout layout = ImpactBoard.Build(report, enriched: true, success: succeeded);
        // The save runs before any window check. It therefore happens even on an attempt refused
        // below, and again on every retry.
        ResultsSaver.Save(page, succeeded, layout, report, CombatSync.Generation, HostProven());
        int screenWidth = Screen.width;
        int screenHeight = Screen.height;
        // The roster is measured against the SAME band the board is then placed
        // into, so a wider page band can neither hide rows nor cover the grant.
        if (!ResultAutoBoardContract.TryResolutionStrip(screenWidth, screenHeight, out BoardStrip strip))
        {
            ResolutionRefused("invalid-window");
            return;
        }
        var content = new TableContent
        {
            Columns = layout.Columns,
            Text = layout.Text,
            Colors = Colors(layout, report),
            FieldSeparator = " / ",
            Dividers = Dividers(layout),
            Kinds = layout.Kinds,
            Figure = layout.Figure
        };
        // The header plus two data rows must fit the plate at the screen's
        // target glyph; a longer roster scrolls.
        int glyph = ResultAutoBoardContract.TargetGlyphPixels(screenHeight);
        PanelGrid grid = ResultAutoBoardContract.ConstrainWidth(
            BoardGrid(content, glyph, glyph, maxWidth: float.PositiveInfinity), screenWidth - MessageGap);
        float reservedHeader = ChromeHeader();
        // The plate must hold the reserved header plus two data rows at this glyph; otherwise
        // nothing is cached.
        if (grid == null || !ResultsScroll.PlateFits(strip.Bottom - strip.Top, grid.RowHeight, reservedHeader, 2))
        {
            ResolutionRefused("viewport-too-small");
            return;
        }
        // The plate holds whole rows, never more than the band holds.
        float plate = PlateFor(grid, strip.Bottom - strip.Top, reservedHeader,
            out int visible, out int first);
        // The chrome's header sits inside the grant and fits the plate by
        // construction (PlateFits above).
        float margin = 8f;
        float areaRight = screenWidth - margin;
        // The board is centred, shifted by the configured X offset, and then clamped between 8px
        // and the right margin. With a 1920px screen and an 800px grid, left is 560 and leftMax is
        // 1112. If the grid is wider than 1904px, leftMax falls to 8 and the board pins to the
        // left.
        float left = System.Math.Max(margin, (screenWidth - grid.Width) * 0.5f + Plugin.ResultsOffsetX.Value);
        float leftMax = System.Math.Max(margin, areaRight - grid.Width);
        left = System.Math.Clamp(left, margin, leftMax);
        if (!ResultBoardHold.TryPlace(screenWidth, screenHeight, strip, grid.Width, plate + reservedHeader,
                left - (screenWidth - grid.Width) * 0.5f, out LayoutRect board, 0f, usePrevious: true, advanceHold: false))
        {
            ResolutionRefused("plate-outside-window");
            return;
        }
        _grid = grid;
        _content = content;
        // The painted table starts below the reserved header, and its height is the plate alone.
        _origin = new LayoutRect(board.X, board.Y + reservedHeader, board.Width, plate);
        _scrollPlate = plate;
        _scrollVisible = visible;
        _scrollFirst = first;
        _holdBoard = board;
        _holdStrip = strip;
        _holdValid = true;
        // The page's native pointer records which page this build belongs to.
        _holdPage = page.Pointer;
        // A window-size change re-measures, and that earns the draw diagnostic
        // one fresh report; an unchanged measurement is not reported again.
        if (_resolutionWidth != screenWidth || _resolutionHeight != screenHeight) _loggedDraw = false;
        _resolutionWidth = screenWidth;
        _resolutionHeight = screenHeight;
        // A successful measurement cancels any pending retry time.
        _resolutionRetryAt = 0f;
        _placed = true;
        _placedSucceeded = succeeded;
    }

    /// <summary>
    /// Gives the page a beat, then measures again. A previous build is torn
    /// down when the window has changed size since it was measured.
    /// </summary>
    private static void ResolutionRefused(string reason)
    {
        // The retry uses unscaled time, so a zero time scale does not stall it.
        _resolutionRetryAt = Time.unscaledTime + 0.25f;
        // A previous build is torn down only when the window differs from the size it was measured
        // at. A refusal at the same size keeps the old board.
        if (_resolutionWidth != Screen.width || _resolutionHeight != Screen.height) RestoreHidden();
        // One settle-state diagnostic rather than per-frame.
        ReportHeldBack("prepare", "resolution-" + reason, $"screen={Screen.width}x{Screen.height}");
    }

    /// <summary>
    /// The resolution form of the draw loop: repaint the cached build, keep
    /// it anchored to the page, and do not re-measure while the SCREEN is the
    /// same window it was measured against.
    /// </summary>
    private static void PaintResolutionBoard()
    {
        // Clipped to the SAME rectangle the grid was measured into, so a page
        // band below it stays visible instead of being painted over. The plate
        // is whole rows and the first visible row is the table's scroll position.
        HudTable.Draw(_grid, _origin.X, _origin.Y, _content, 1f, _scrollFirst, _scrollVisible, _scrollPlate);
        // The board's own ends say when the ROSTER is not fully shown - never
        // a resize or a reset of the player's own _scrollFirst.
        DrawOverflowHint();
        _boardDrawnFrame = Time.frameCount;
        // The hit rectangle keys on the painted rectangle, never target intent.
        _hitRect = _holdBoard;
        // The wheel and hit state are set before the optional blocks are applied, so a failure
        // there does not stop scrolling.
        _hitSucceeded = _succeeded;
        _hitValid = true;
        _scrollValid = true;
        // A failure to update the optional blocks is logged once and does not interrupt painting.
        try { ApplyVanillaBlocks(_page, _succeeded, enriched: false); }
        catch (Exception e)
        {
            if (HeadingReports.Add("resolution-board-vanilla"))
                Plugin.Logger?.LogWarning("[DIAG] could not update the settlement page's optional blocks: " + e.Message);
        }
        ReportForcedDraw(_origin);
        if (!_loggedDraw)
        {
            _loggedDraw = true;
            Plugin.Logger?.LogInfo($"[DIAG] resolution settlement board: screen={_resolutionWidth}x{_resolutionHeight}, " +
                $"band=({_holdStrip.Top:0}..{_holdStrip.Bottom:0}), glyph={_grid.FontPixels:0}px, " +
                $"rows shown {_scrollVisible}/{_grid.Rows}, role={ResultPageRolePolicy.Name(Role())}, success={_succeeded}; draw calls issued.");
        }
    }
}
