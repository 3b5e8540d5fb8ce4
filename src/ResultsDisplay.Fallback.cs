using System;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    // Mutation-only layout check. Existing restore paths keep their authority to
    // put vanilla's DIRECTIVE_BACK prompt back; this check only decides whether
    // public result-geometry setters may touch the page.
    private static bool BoardStillSafe()
    {
        // Returns false whenever any piece of the built board or its page is gone, so a partly
        // torn-down board never authorizes a layout change.
        if (_page == null || _grid == null || _content == null)
            return false;

        // The board rectangle is rebuilt from the current origin and grid size each call, so every
        // check below sees the same geometry.
        LayoutRect board = new LayoutRect(_origin.X, _origin.Y,
            _grid.Width, _grid.Height);

        if (_succeeded)
        {
            // Both the page readiness and the measured success region must hold; a region that
            // cannot be measured refuses rather than guessing an edge.
            if (!CompletionReady(_page)
                || !SuccessRegion(_page, out ResultsSafeArea area, out bool footerMeasured,
                    out float footerTop, out float lobbyButtonClearance,
                    out FooterControls footerControls, out bool footerVisible,
                    out ResultFooterSource footerSource, board, inspectBoard: true))
                return false;
            // A guest client skips the complete-scan requirement; elsewhere an incomplete control
            // scan means an unseen control could sit under the board.
            if (!GuestClient() && !footerControls.Complete)
            {
                ReportIncompleteScan("success", footerControls, area.Top, area.Height,
                    footerSource);
                return false;
            }
            // The completion edge must report settled at this frame and top before the strip is
            // trusted; a still-moving edge holds the board back.
            if (!Completion.Observe(Time.frameCount, true, area.Top))
            {
                ReportHeldBack("success-edge", "completion-edge-unsettled",
                    "completionTop=" + area.Top.ToString("0") + ",completionSettled=false");
                return false;
            }
            // Any scanned control overlapping the board refuses outright, before the strip
            // arithmetic is even considered.
            if (footerControls.OverlapsBoard)
            {
                ReportBoardOverlap("success", footerControls, area.Top, area.Height,
                    footerSource);
                return false;
            }
            // Below-action controls retain the stricter message strip. The
            // last common edge (Leave / Lobby) requires separately proved
            // no-footer clearance and a separate screen-height strip.
            bool belowActions = footerSource == ResultFooterSource.BelowActions;
            // The top is clamped at zero before the user offset is added, so a negative region top
            // cannot pull the board above the screen.
            float safeTop = Math.Max(0f, area.Top) + OffsetY();
            // The strip bottom is capped 8px above the screen edge; for example a 1080px screen
            // caps it at 1072 even if the region reaches lower.
            float stripBottom = Math.Min(area.Bottom, Screen.height - ResultsBounds.ScreenMargin);
            // NaN or infinite edges, or an inverted strip, leave no usable space, so the check
            // refuses instead of comparing against them.
            if (!float.IsFinite(safeTop)
                || !float.IsFinite(stripBottom)
                || stripBottom < safeTop)
            {
                ReportHeldBack("success-strip", "strip-unusable",
                    "safeTop=" + safeTop.ToString("0")
                    + ",stripBottom=" + stripBottom.ToString("0")
                    + ",source=" + footerSource.ToString());
                return false;
            }
            // A 2px tolerance on both edges absorbs rounding; a board at Y 98 still passes a safe
            // top of 100, but Y 97 does not.
            if (board.Y < safeTop - 2f || board.Bottom > stripBottom + 2f)
            {
                ReportHeldBack("success-strip", "board-outside-strip",
                    "boardY=" + board.Y.ToString("0")
                    + ",boardBottom=" + board.Bottom.ToString("0")
                    + ",safeTop=" + safeTop.ToString("0")
                    + ",stripBottom=" + stripBottom.ToString("0")
                    + ",source=" + footerSource.ToString());
                return false;
            }
            // BelowActions clearance is measured from control rectangles
            // themselves. When the controls are NOT measured, the only
            // safe authorizer is the common Leave/Exit geometry: the
            // board must stay above that common edge with clearance, not
            // merely inside another height fallback.
            if (!belowActions && footerMeasured
                && board.Bottom > footerTop - ResultBoardHold.ButtonClearance + 2f)
            {
                // The board must end at least 6px above the footer, less the 2px tolerance: a
                // footer top of 500 allows a board bottom up to 496.
                ReportHeldBack("success-strip", "board-reaches-button",
                    "boardBottom=" + board.Bottom.ToString("0")
                    + "," + ResultFooterProvenance.LobbyWall(
                        footerSource, footerTop, footerMeasured)
                    + ",clearance=" + ResultBoardHold.ButtonClearance.ToString("0"));
                return false;
            }
            // Without a measured footer, a non-guest board is allowed only when the no-footer
            // state is ready, the scan proved no controls, and the native footer is hidden.
            if (!GuestClient() && !footerMeasured
                && (!SuccessNoFooter.Ready || !footerControls.ProvenEmpty || footerVisible))
            {
                ReportHeldBack("success-strip", "no-footer-unproofed",
                    "buttonMeasured=false"
                    + ",noFooterReady=" + SuccessNoFooter.Ready.ToString()
                    + ",nativeVisible=" + footerVisible.ToString()
                    + ",count=" + footerControls.Count.ToString()
                    + ",complete=" + footerControls.Complete.ToString());
                return false;
            }
            // The strip handed to the hold check spans exactly the validated safe top to strip
            // bottom.
            float stripH = stripBottom - safeTop;
            // Below-action sources never pass the footer as measured, so the hold check does not
            // apply the lobby-button wall to them.
            var strip = new BoardStrip(safeTop, safeTop + stripH,
                belowActions ? false : footerMeasured,
                footerTop, lobbyButtonClearance, true, footerSource);
            // The full grid height is checked against the strip the board was held in, so a grid
            // that would cross the held edge is refused even if the board rectangle fits.
            if (!ResultBoardHold.HeldGridFits(_holdStrip, strip,
                    new LayoutRect(_origin.X, _origin.Y, _grid.Width, _grid.Height),
                    _grid.Height, Screen.height, BoardSlack))
            {
                ReportHeldBack("success-strip", "grid-would-reach-edge",
                    "boardBottom=" + (board.Y + _grid.Height).ToString("0")
                    + ",heldStripBottom="
                    + (float.IsFinite(_holdStrip.Bottom)
                        ? _holdStrip.Bottom.ToString("0")
                        : "unmeasured")
                    + ",source=" + footerSource.ToString());
                return false;
            }
            return true;
        }

        // The failure page runs the same sequence against its own strip, with the title edge in
        // place of the completion edge.
        if (!FailureStrip(_page, out float failTop, out float failBottom,
                out float screenBottom, out bool failFooterMeasured,
                out float failFooterTop, out float failClearance,
                out bool failTitleSettled, out FooterControls failControls,
                out bool failFooterVisible, out ResultFooterSource failFooterSource,
                board, inspectBoard: true))
            return false;
        // The scan height is capped at the same 8px screen margin the strip uses below, so the
        // report matches the checked strip.
        if (!GuestClient() && !failControls.Complete)
        {
            ReportIncompleteScan("failure", failControls, failTop,
                Math.Min(failBottom, Screen.height - ResultsBounds.ScreenMargin) - failTop, failFooterSource);
            return false;
        }
        // An unsettled title edge means the strip top could still move, so the board is held back
        // until it settles.
        if (!failTitleSettled)
        {
            ReportHeldBack("failure-strip", "title-edge-unsettled",
                "titleEdge=" + (float.IsFinite(Title.Edge)
                    ? Title.Edge.ToString("0")
                    : "unmeasurable"));
            return false;
        }
        if (failControls.OverlapsBoard)
        {
            ReportBoardOverlap("failure", failControls, failTop,
                Math.Min(failBottom, Screen.height - ResultsBounds.ScreenMargin) - failTop, failFooterSource);
            return false;
        }
        // Every accepted mutation must restate the same strip before public
        // result setters touch the page; the strip is capped at the
        // screen-height edge.
        float effectiveBottom = Math.Min(failBottom, Screen.height - ResultsBounds.ScreenMargin);
        // The same 2px tolerance as the success strip, measured against the capped bottom rather
        // than the raw failure bottom.
        if (board.Y < failTop - 2f || board.Bottom > effectiveBottom + 2f)
        {
            ReportHeldBack("failure-strip", "board-outside-strip",
                "boardY=" + board.Y.ToString("0")
                + ",boardBottom=" + board.Bottom.ToString("0")
                + ",stripTop=" + failTop.ToString("0")
                + ",stripBottom=" + effectiveBottom.ToString("0")
                + ",source=" + failFooterSource.ToString());
            return false;
        }
        // Same 6px footer clearance with 2px tolerance as the success page, applied only when the
        // footer was measured.
        if (failFooterMeasured && board.Bottom > failFooterTop - ResultBoardHold.ButtonClearance + 2f)
        {
            ReportHeldBack("failure-strip", "board-reaches-button",
                "boardBottom=" + board.Bottom.ToString("0")
                + ",footerTop=" + (float.IsFinite(failFooterTop)
                    ? failFooterTop.ToString("0")
                    : "unmeasurable")
                + ",clearance=" + ResultBoardHold.ButtonClearance.ToString("0"));
            return false;
        }
        // A non-guest failure page without a measured footer needs the same three proofs as the
        // success page before it counts as clear.
        if (!GuestClient() && !failFooterMeasured
            && (!FailureNoFooter.Ready || !failControls.ProvenEmpty || failFooterVisible))
        {
            ReportHeldBack("failure-strip", "no-footer-unproofed",
                "buttonMeasured=false"
                + ",noFooterReady=" + FailureNoFooter.Ready.ToString()
                + ",nativeVisible=" + failFooterVisible.ToString()
                + ",count=" + failControls.Count.ToString()
                + ",complete=" + failControls.Complete.ToString());
            return false;
        }
        // The strip keeps the uncapped failure bottom; the capped edge only served the bounds
        // check above.
        var failStrip = new BoardStrip(failTop, failBottom,
            failFooterMeasured, failFooterTop, failClearance,
            failTitleSettled,
            failFooterSource);

        // The held strip is checked against the full grid height; when
        // HeldGridFits disagrees, report and refuse.
        if (!ResultBoardHold.HeldGridFits(_holdStrip, failStrip,
                new LayoutRect(_origin.X, _origin.Y, _grid.Width, _grid.Height),
                _grid.Height, Screen.height, BoardSlack))
        {
            // The reported bottom uses the origin plus the full grid height, the same value the
            // hold check tested.
            ReportHeldBack("failure-strip", "grid-would-reach-edge",
                "boardBottom="
                + (_origin.Y + _grid.Height).ToString("0")
                + ",heldStripBottom="
                + (float.IsFinite(_holdStrip.Bottom)
                    ? _holdStrip.Bottom.ToString("0")
                    : "unmeasured"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Takes the board down and clears every held and fallback value, so the next placement starts
    /// from a fresh measurement rather than a stale hold.
    /// </summary>
    private static void DeferBoardForInteraction()
    {
        // Vanilla's own elements are put back only while a page is still held.
        if (_page != null)
            RestoreHidden();
        ResetPlacement();
        _holdValid = false;
        _holdBoard = default;
        _holdStrip = default;
        _holdOpacity = 0f;
        _placedOnFallback = false;
        _fallbackRecoveries = 0;
        // Both the drift and retry trackers are forgotten, so neither can fire against the
        // abandoned placement.
        Drift.Forget();
        Retry.Forget();
        ClearHit();
        // The diagnostic is logged once per key, not on every deferral.
        if (HeadingReports.Add("board-interaction-changed"))
            Plugin.Logger?.LogInfo(
                "[DIAG] result board deferred: the page "
                + "exposed an unreadable or overlapping native/UI control after "
                + "placement; vanilla is restored and the strip is measured again "
                + "before the overlay may return.");
    }

    // --- The fail-open ladder (ResultFallbackLadder) ---------------------
    // The board's own floor for the fail-open placement.
    private static float FallbackFloor()
    {
        // The floor is the larger-of style result of the board floor, the minimum drawable height
        // for the current row count and density, and the configured scale.
        return ResultFallbackLadder.Floor(_boardFloor,
            ResultsBandFit.MinimumDrawableHeight(ImpactBoard.RowCount(true), Plugin.Density),
            _fallbackFloorScale);
    }

    // The fail-open band measured off the page's own buttons, for a page whose
    // STRICT gate refused. The success page's own icon row is the top edge;
    // the failure page's title is. Page kept as a plain Component so the
    // caller can pass either result page.
    private static bool FallbackPlacement(UnityEngine.Component page, bool succeeded,
        out float top, out float room, out BoardStrip strip, out string why)
    {
        // Every out value is set first, so each early return leaves a defined empty placement and
        // a reason.
        top = 0f;
        room = 0f;
        strip = default;
        why = "no-page";
        if (page == null)
            return false;

        // NaN marks an unmeasured anchor; later code tests it with IsFinite, never against zero.
        var anchor = float.NaN;
        var anchorSource = ResultBoundSource.ScreenSafeArea;
        var footerText = float.NaN;
        var footerTextSource = ResultBoundSource.None;
        UnityEngine.Component lobbyButton = null;
        try
        {
            // The page is tried as the failure page first; any other page is treated as the
            // success page.
            var fail = page.TryCast<CM_PageExpeditionFail>();
            if (fail != null)
            {
                var title = fail.m_missionFailed_text;
                if (title != null && TryScreenRect(title, out LayoutRect titleRect))
                {
                    anchor = titleRect.Bottom;
                    anchorSource = ResultBoundSource.TitleAnchor;
                }
                // The failure page's own lobby exit, so the failure fallback
                // has one more wall to clear than its own title, exactly like
                // the strict gate.
                var lobbyText = fail.m_returnToLobby_text;
                // The lobby text counts as a wall only while active and showing non-blank text; a
                // hidden or empty label adds no edge.
                if (lobbyText != null && lobbyText.gameObject.activeInHierarchy
                    && !string.IsNullOrWhiteSpace(lobbyText.text))
                {
                    lobbyButton = lobbyText;
                    if (TryScreenRect(lobbyText, out LayoutRect lobbyRect))
                        footerText = lobbyRect.Y;
                }
            }
            else
            {
                // On the success page its own icon row is the hand-over edge.
                // Measured, not assumed: only a measurement may replace the last
                // remembered row.
                float iconBottom = IconRowBottom(page);
                // A fresh icon-row measurement replaces the remembered one; when none is readable,
                // the last remembered row is reused and tagged as such.
                if (float.IsFinite(iconBottom))
                {
                    _iconRowBottom = iconBottom;
                    anchor = iconBottom;
                    anchorSource = ResultBoundSource.IconRow;
                }
                else if (float.IsFinite(_iconRowBottom))
                {
                    anchor = _iconRowBottom;
                    anchorSource = ResultBoundSource.LastTrustedIconRow;
                }
                footerText = FooterTextTop(page, out footerTextSource);
            }
        }
        catch (Exception e)
        {
            // A read failure is recorded but does not return, so the scan below can still try to
            // find a band.
            why = "page-unreadable: " + e.Message;
        }

        // No readable icon-row / title anchor is NOT proof the page has no
        // top-level buttons. The control scan below checks its measured
        // rectangles; only a completely unmeasurable page falls back to the
        // SafeTop floor.
        var anchorY = float.IsFinite(anchor)
            ? anchor + ResultsBounds.Clearance(Screen.height)
            : ResultFallbackLayout.SafeTop(Screen.height);

        var controls = default(FooterControls);
        try
        {
            // The scan runs even with no anchor, starting from the safe-top floor, because an
            // unreadable anchor does not prove the page has no buttons.
            controls = ScanFooterControls(page, anchorY, MessageGap,
                lobbyButton, default, inspectBoard: false);
        }
        catch (Exception e)
        {
            // A scan failure only becomes the reason when the page read gave none, so the first
            // failure is the one reported.
            if (why == "no-page")
                why = "scan-failed: " + e.Message;
        }

        LobbyButtonTop(page, out float lobbyButtonTop);
        // The strict page band is preferred: it must resolve, fit, and clear the fallback floor
        // before the looser fallback layout is tried.
        if (ResultsBounds.TryResolve(Screen.height, anchor, anchorSource,
                float.IsFinite(lobbyButtonTop) ? lobbyButtonTop : float.NaN,
                footerText, footerTextSource,
                controls.FooterTop, out ResultsBand bounded) && bounded.Fits
            && ResultFallbackTier.AcceptsPageBand(bounded.Height, FallbackFloor()))
        {
            top = bounded.Top;
            room = bounded.Height;
            // A band off the page's own edges is drawn at full opacity.
            _fallbackOpacity = 1f;
            strip = new BoardStrip(bounded.Top, bounded.Bottom, false,
                float.NaN, float.NaN, float.IsFinite(anchor),
                ResultFooterSource.ScreenSafeArea);
            ReportBand("fail-open", bounded, anchor, footerText, FallbackFloor());
            why = "band top=" + bounded.Top.ToString("0")
                + " (" + ResultsBounds.Name(bounded.TopSource) + ")"
                + ", bottom=" + bounded.Bottom.ToString("0")
                + " (" + ResultsBounds.Name(bounded.BottomSource) + ")"
                + ", room=" + bounded.Height.ToString("0")
                + "px, clamped=" + (bounded.Clamped ? "true" : "false")
                + ", boardFloor=" + FallbackFloor().ToString("0")
                + ", anchorBottom=" + (float.IsFinite(anchor)
                    ? anchor.ToString("0") : "unmeasurable")
                + ", footerText=" + (float.IsFinite(footerText)
                    ? footerText.ToString("0") : "unmeasurable")
                + " (" + ResultsBounds.Name(footerTextSource) + ")"
                + ", footerTop=" + (float.IsFinite(controls.FooterTop)
                    ? controls.FooterTop.ToString("0") : "unmeasurable")
                + ", controls=" + controls.Count.ToString()
                + ", hidden=" + controls.Hidden.ToString()
                + ", unmeasurable=" + controls.Unmeasurable.ToString()
                + ", scanComplete=" + (controls.Complete ? "true" : "false");
            // A resolved band with zero height still reports failure.
            return bounded.Height > 0f;
        }

        // The looser layout may place the board below the action controls, and it chooses its own
        // opacity.
        if (!ResultFallbackLayout.TryResolve(
                Screen.height, anchor,
                controls.FooterTop, footerText,
                controls.BelowActions.Top, controls.BelowActions.Bottom,
                FallbackFloor(), out ResultFallbackPlan plan))
        {
            why = "no-safe-area: anchorBottom=" + (float.IsFinite(anchor)
                    ? anchor.ToString("0") : "unmeasurable")
                + ",footerTop=" + (float.IsFinite(controls.FooterTop)
                    ? controls.FooterTop.ToString("0") : "unmeasurable")
                + ",footerText=" + (float.IsFinite(footerText)
                    ? footerText.ToString("0") : "unmeasurable")
                + " (" + ResultsBounds.Name(footerTextSource) + ")"
                + ",screen=" + Screen.height.ToString()
                + ",boardFloor=" + FallbackFloor().ToString("0");
            return false;
        }

        top = plan.Top;
        room = plan.Height;
        _fallbackOpacity = plan.Opacity;
        // The strip source records whether the plan sits below the controls, which later selects
        // the stricter below-actions handling.
        strip = new BoardStrip(plan.Top, plan.Bottom, false,
            float.NaN, float.NaN, float.IsFinite(anchor),
            plan.BelowControls
                ? ResultFooterSource.BelowActions
                : ResultFooterSource.ScreenSafeArea);
        why = ResultFallbackLayout.Describe(plan, Screen.height, FallbackFloor())
            + ", anchorBottom=" + (float.IsFinite(anchor)
                    ? anchor.ToString("0") : "unmeasurable")
                + ", footerText=" + (float.IsFinite(footerText)
                    ? footerText.ToString("0") : "unmeasurable")
                + " (" + ResultsBounds.Name(footerTextSource) + ")"
                + ", footerTop=" + (float.IsFinite(controls.FooterTop)
                    ? controls.FooterTop.ToString("0") : "unmeasurable")
                + ", controls=" + controls.Count.ToString()
                + ", hidden=" + controls.Hidden.ToString()
                + ", unmeasurable=" + controls.Unmeasurable.ToString()
                + ", scanComplete=" + (controls.Complete ? "true" : "false");
        // As with the strict band, success requires room greater than zero.
        return room > 0f;
    }

    // A fail-open board that has already been standing is re-measured against
    // ITS OWN page's controls — a drifted board still overlapping a button is
    // strictly worse than a faded one in a clear band. It is moved when the
    // new placement differs by more than 12px, and its opacity follows the
    // band it now sits in.
    private static void RefreshFallbackSafety()
    {
        if (_page == null || _grid == null)
            return;
        if (!FallbackPlacement(_page, _succeeded, out float top, out float room,
                out BoardStrip strip, out string why))
            return;
        // A band with no room leaves the standing board as it is; it is never removed here.
        if (room <= 0f)
            return;
        if (!ResultFallbackLayout.TryPlaceInBand(Screen.width, Screen.height,
                top, top + room, _grid.Width, _grid.Height,
                Plugin.ResultsOffsetX.Value, out LayoutRect placed))
            return;

        // Over its band means the placed board ends more than 0.5px past a finite, non-inverted
        // strip bottom.
        bool overBand = float.IsFinite(strip.Bottom)
            && placed.Bottom > strip.Bottom + 0.5f
            && strip.Bottom > strip.Top;
        float opacity = ResultFallbackOpacity.Resolve(_fallbackOpacity, placed.Bottom,
            strip.Top, strip.Bottom);
        // Changes of 0.001 or less count as no fade, so float noise does not trigger a redraw or a
        // log.
        bool faded = Math.Abs(opacity - _fallbackOpacity) > 0.001f;
        _fallbackOpacity = opacity;
        _holdOpacity = opacity;

        // Moves of 12px or less on both axes keep the current origin, which stops small
        // measurement jitter from shaking the board.
        bool moved = Math.Abs(placed.Y - _origin.Y) > 12f
            || Math.Abs(placed.X - _origin.X) > 12f;
        if (moved)
        {
            _origin = placed;
            _holdBoard = placed;
        }
        // Nothing is logged when neither the position nor the opacity changed.
        if (!moved && !faded)
            return;
        if (HeadingReports.Add(moved ? "fallback-moved" : "fallback-fade"))
        {
            Plugin.Logger?.LogInfo(
                $"[DIAG] the fail-open settlement board {(moved ? $"moved to ({placed.X:0},{placed.Y:0})" : "stayed where it was")} "
                + $"because the page's own controls changed under it; band=({top:0}..{strip.Bottom:0}), "
                + $"boardBottom={placed.Bottom:0}, "
                + $"opacity={_fallbackOpacity:0.00}"
                + (overBand ? " (over its band, drawn faint)" : string.Empty)
                + $", role={ResultPageRolePolicy.Name(Role())}. "
                + "It is moved out of their way and drawn fainter when nothing clear is left, "
                + "and it is never taken away. The next measurement that proves the "
                + "page's own anchors places it strictly again.");
        }
    }

    // Toggles the forced fallback placement. Returns the new mode
    // (true = forced simplified placement showing, false = normal gate).
    internal static bool ToggleForcedFallback()
    {
        // Invalidating forces the next refresh to rebuild under the new mode.
        Forced = !Forced;
        Invalidate();
        // A fresh diagnosis: a Forced page claims NO strict miss, and the next
        // plain (non-forced) call re-earns the ladder by missing again.
        _strictMisses = 0;
        _fallbackPlaced = false;
        _fallbackOpacity = 1f;
        return Forced;
    }

    // True when the board needs a fresh attach on a result page: the grid was
    // never built, the page object was released, or the placement latch says
    // the board is not placed for this result.
    internal static bool NeedsAttach()
    {
        // Only the success and failure result states can need an attach; any other state
        // returns false.
        if (!Plugin.ShowResults.Value)
            return false;
        eGameStateName state = GameStateManager.CurrentStateName;
        if (state != eGameStateName.ExpeditionSuccess
            && state != eGameStateName.ExpeditionFail)
            return false;
        bool succeeded = state == eGameStateName.ExpeditionSuccess;
        // A placement made for the other outcome counts as mismatched, which the latch may treat
        // as needing a fresh attach.
        return _page == null || _grid == null
            || ResultBoardLatch.NeedsAttach(_placed, _placedSucceeded == succeeded);
    }

    // A board placed on the fail-open ladder before the page's own anchor was
    // readable is re-measured once as soon as that anchor becomes readable.
    // Otherwise the page is checked for anchors that have moved since the
    // placement.
    private static bool FallbackRecoveryDue(bool succeeded, UnityEngine.Component page)
    {
        // Nothing that is not placed can be due for recovery.
        if (page == null || !_placed)
            return false;
        // Recovery applies only to a fallback placement whose own anchor is now readable, and only
        // while the recovery budget allows another retry.
        if (_placedOnFallback && AnchorReadable(page, succeeded)
            && ResultAnchorRecovery.ShouldRetry(_fallbackRecoveries, true, true))
        {
            // Counted the moment the recovery is spent, so a settled page whose
            // anchor never arrives is measured exactly once.
            _fallbackRecoveries = ResultAnchorRecovery.Record(_fallbackRecoveries);
            // Clearing the flag stops this branch from firing again for the same placement.
            _placedOnFallback = false;
            if (HeadingReports.Add(succeeded
                ? "success-region-recovered" : "failure-region-recovered"))
                Plugin.Logger?.LogInfo(
                    $"[DIAG] {(succeeded ? "success" : "failure")} region re-measured: "
                    + "both of this page's own edges - the anchor the board hangs "
                    + "from and the button it has to clear - are readable now, and "
                    + "the board standing here was laid out before one of them was, "
                    + "so this page is measured again once - and only once - and the "
                    + "board is re-placed against the real strip instead of the guess.");
            // All settle trackers restart, so the re-measure waits for fresh settled edges rather
            // than reusing old ones.
            RearmSettle();
            return true;
        }
        // Otherwise the drift check decides whether the page has moved.
        return AnchorDriftDue(page, succeeded);
    }

    // Whether the edges of the active result page are readable this frame.
    private static bool AnchorReadable(UnityEngine.Component page, bool succeeded)
    {
        // The failure page needs its title and an exit row; the success page needs only its leave
        // button.
        if (!succeeded)
            return FailureEdgesReadable(page);
        return SuccessButtonReadable(page);
    }

    // Whether the page's FAILURE edges — the title and one of its exit
    // buttons — are readable this frame.
    private static bool FailureEdgesReadable(UnityEngine.Component page)
    {
        try
        {
            var fail = page != null ? page.TryCast<CM_PageExpeditionFail>() : null;
            if (fail == null)
                return false;
            var title = fail.m_missionFailed_text;
            if (title == null || !title.gameObject.activeInHierarchy)
                return false;
            if (!TryScreenRect(title, out LayoutRect titleRect) || !float.IsFinite(titleRect.Bottom))
                return false;
            // Either exit row must have a visible, measurable top.
            return float.IsFinite(VisibleTop(fail.m_btnRestartCheckpoint))
                || float.IsFinite(VisibleTop(fail.m_btnGoToLobby));
        }
        catch
        {
            // Any read failure counts as unreadable rather than propagating.
            return false;
        }
    }

    // Whether the anchors the fail-open placement was measured from have moved
    // since it was placed. When the drift gate fires, one re-measure of the
    // page is spent and the settle is re-armed.
    private static bool AnchorDriftDue(UnityEngine.Component page, bool succeeded)
    {
        // An unarmed drift tracker never fires, so no re-measure happens before a placement has
        // armed it.
        if (!Drift.Armed)
            return false;
        if (!AnchorSample(page, succeeded, out float top, out float bottom))
            return false;
        // The sample is passed as top and height; for example a strip of 120..520 is given as 120
        // with a height of 400.
        if (!Drift.Due(Time.frameCount, top, bottom - top))
            return false;
        // The re-measure is spent before logging, so the count shown in the message already
        // includes it.
        Drift.Spent();
        if (HeadingReports.Add(succeeded ? "success-region-moved" : "failure-region-moved"))
            Plugin.Logger?.LogInfo(
                $"[DIAG] result board re-measured: the {(succeeded ? "success" : "failure")}"
                + $" page's own edges have moved since this board was placed - the strip it was measured into was "
                + $"({_holdStrip.Top:0}..{_holdStrip.Bottom:0}) and it is ({top:0}..{bottom:0}) now - "
                + "so the board is fitted again against what the page really offers, once, instead of staying at "
                + $"the size of a page that is no longer there. {Drift.Recoveries}/{ResultAnchorDrift.MaximumRecoveries} "
                + "re-measures of this page have been spent; no F8 toggle is needed for this.");
        RearmSettle();
        return true;
    }

    // A finite top and bottom for the active pick result: the success board's
    // message strip, or the failure page's screen-height overlay strip — the
    // same two quantities the placement derives position and height from.
    // False on any page that is not the expected result, or that cannot be
    // read this frame, rather than inventing an edge.
    private static bool AnchorSample(UnityEngine.Component page, bool succeeded,
        out float top, out float bottom)
    {
        // NaN outputs on every false path keep a failed sample from looking like a real edge.
        top = float.NaN;
        bottom = float.NaN;
        try
        {
            if (page == null)
                return false;
            if (succeeded)
            {
                // No board rectangle is passed, so the sample measures the page itself,
                // independent of where the board sits.
                if (!SuccessRegion(page, out ResultsSafeArea area, out bool footer,
                        out float footerTop, out float clearance,
                        out FooterControls footerControls, out bool nativeVisible,
                        out ResultFooterSource footerSource, default, inspectBoard: false))
                    return false;
                // Without a measured footer, a non-guest success page must prove an empty footer
                // and resolve a no-footer area before it gives a sample.
                if (!footer && !GuestClient())
                {
                    if (!SuccessNoFooter.Ready
                        || !footerControls.ProvenEmpty
                        || nativeVisible
                        || !ResultNoFooterSafeArea.TryResolve(area.Top, Screen.height,
                            out area, footerControls.FooterTop, MessageGap))
                        return false;
                }
                if (!area.Fits)
                    return false;
                // Same top and bottom formulas the strict check uses, so drift is judged in the
                // same terms as placement.
                top = Math.Max(0f, area.Top) + OffsetY();
                bottom = Math.Min(area.Bottom, Screen.height - ResultsBounds.ScreenMargin);
                return float.IsFinite(top) && float.IsFinite(bottom) && bottom > top;
            }
            if (!FailureStrip(page, out float stripTop, out float stripBottom,
                    out float screenBottom, out bool footerMeasured,
                    out float failFooterTop, out float failClearance,
                    out bool titleSettled, out FooterControls failControls,
                    out bool failVisible, out ResultFooterSource failSource,
                    default, inspectBoard: false)
                || !titleSettled
                || (!GuestClient() && !failControls.Complete))
                return false;
            if (!footerMeasured && !GuestClient())
            {
                if (!FailureNoFooter.Ready
                    || !failControls.ProvenEmpty
                    || failVisible)
                    return false;
            }
            top = stripTop;
            // The bottom is capped at the same 8px screen margin as the strict failure check.
            bottom = Math.Min(stripBottom, Screen.height - ResultsBounds.ScreenMargin);
            return float.IsFinite(top) && float.IsFinite(bottom) && bottom > top;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resets every settle tracker, so each edge has to settle again before a strict placement can
    /// pass.
    /// </summary>
    private static void RearmSettle()
    {
        Footer.Forget();
        Title.Forget();
        Completion.Forget();
        Retry.Forget();
        SuccessNoFooter.Forget();
        FailureNoFooter.Forget();
    }

    // The success page's own exit button — the edge a fail-open success
    // placement hangs its bottom from. Active and measurable, either as a
    // screen rectangle or as a visible one.
    private static bool SuccessButtonReadable(UnityEngine.Component page)
    {
        try
        {
            var success = page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
            if (success == null || !ButtonActive(success.m_btnLeaveExpedition))
                return false;
            var buttonRect = default(LayoutRect);
            // A screen rectangle is tried first; the visible-rectangle measurement is the second
            // route to readability.
            if (TryScreenRect(success.m_btnLeaveExpedition, out buttonRect))
                return true;
            return VisibleRect(success.m_btnLeaveExpedition, out buttonRect);
        }
        catch
        {
            return false;
        }
    }

    private static bool ButtonActive(UnityEngine.Component element)
    {
        if (element == null)
            return false;
        try
        {
            // Destroyed or unreadable elements count as inactive instead of throwing.
            return element.gameObject.activeInHierarchy;
        }
        catch
        {
            return false;
        }
    }

    internal static bool ZoomAt(Vector2 point, bool succeeded, int frame)
    {
        // F8 forced mode is deliberately allowed to click when the normal
        // PanelBehaviour gate is false. Otherwise ShowResults,
        // ShowResultOverlay and ShowImpactBoard each disable the click.
        if (!Forced)
        {
            if (!PanelBehaviour.ToggleState)
                return false;
            if (Plugin.ShowResults != null && !Plugin.ShowResults.Value)
                return false;
            if (Plugin.ShowResultOverlay != null && !Plugin.ShowResultOverlay.Value)
                return false;
            // The current summary draws inside the impact board.
            if (Plugin.ShowImpactBoard != null && !Plugin.ShowImpactBoard.Value)
                return false;
        }

        // A hit already accepted this frame is reused for every later caller
        // in the same frame.
        if (_hitFrame == frame)
            return true;
        // Until the refresh has measured the current result page, there is no
        // rectangle this function is allowed to consume.
        if (!_hitValid || _hitSucceeded != succeeded)
            return false;
        if (!float.IsFinite(point.x) || !float.IsFinite(point.y))
            return false;
        // The negated comparisons also reject NaN width or height, which a plain less-or-equal
        // test would let through.
        if (!float.IsFinite(_hitRect.X) || !float.IsFinite(_hitRect.Y)
            || !(_hitRect.Width > 0f) || !(_hitRect.Height > 0f))
            return false;
        // The edges are inclusive: a point exactly on the right or bottom border still counts as a
        // hit.
        if (point.x < _hitRect.X || point.x > _hitRect.X + _hitRect.Width)
            return false;
        if (point.y < _hitRect.Y || point.y > _hitRect.Y + _hitRect.Height)
            return false;
        // Recording the frame makes later calls in the same frame return true immediately.
        _hitFrame = frame;
        return true;
    }
}
