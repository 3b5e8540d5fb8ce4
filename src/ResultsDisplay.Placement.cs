/*
 * Decides where the results board may be drawn on a results page and how much vertical room it
 * gets, or returns false so the vanilla page stays and placement is retried. Placement splits on
 * outcome: the failure path is bounded below by the action strip from FailureStrip, the success
 * path by the strip from SuccessRegion. On both paths a local page defers on an incomplete
 * interaction scan, then hands one reading per call to the footer gate through ButtonSettled. When
 * no footer was measured, a no-footer observer must pass and a safe area is resolved instead.
 * Diagnostics go through HeadingReports keys, which keep repeated messages down.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Results board placement, safe-area bounds and client/native footer edge measurements.
/// </summary>
internal static partial class ResultsDisplay
{
    /// <summary>Choose a placement for this page. A failure page is bounded by its measured action strip; a success page by its measured completion section and footer.</summary>
    static bool Placement(Component page, bool succeeded, out float top, out float room, out BoardStrip strip)
    {
        // Every out value is set first, so each early false return leaves top and room at zero and
        // strip at its default.
        top = room = 0f;
        strip = default;

        // Failure path: FailureStrip supplies the top, the action-strip top used as the lower
        // bound, and the footer readings; if it cannot measure, nothing is placed.
        if (!succeeded)
        {
            // Failure has no completion/Blink section, but it does have vanilla Back
            // and Retry rectangles. Use them as the lower bound instead of exposing
            // the whole lobby behind the board.
            if (!FailureStrip(page, out top, out var actionsTop, out _, out var measuredFooter, out var footerTop, out var footerHeight, out var titleSettled, out var failureControls, out var nativeLobbyVisible, out var failureFooterSource, default, false))
                return false;
            // Only a local page defers on an incomplete interaction scan.
            if (!GuestClient() && !failureControls.Complete)
            {
                // The reported room uses the same formula as the final room, for example
                // actionsTop 900, height 1080, margin 20 and top 200 give min(900, 1060) - 200 =
                // 700.
                ReportIncompleteScan("failure", failureControls, top, Math.Min(actionsTop, Screen.height - ResultsBounds.ScreenMargin) - top, failureFooterSource);
                return false;
            }
            if (GuestClient())
            {
                // A guest feeds the footer gate an unmeasured reading.
                ButtonSettled(false, float.NaN);
            }
            else if (measuredFooter)
            {
                // A local page with a measured footer goes on only once the footer gate reports
                // the edge at footerTop as settled.
                if (!ButtonSettled(true, footerTop))
                {
                    // The message is written only after the gate is exhausted, and the
                    // HeadingReports.Add guard limits it to the first time this key is added.
                    if (Footer.Exhausted && HeadingReports.Add("failure-footer-unsettled"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: {Footer.Misses} readings without a stable measured interaction edge; the vanilla failure page is retained and no window-fraction fallback is used.");
                    return false;
                }
            }
            else
            {
                // With no measured footer, FailureNoFooter must confirm over frames, from role,
                // settled title, page presence, native lobby visibility and scan results, that
                // there is none before a safe area is used.
                ButtonSettled(false, float.NaN);
                if (!FailureNoFooter.Observe(Time.frameCount, ResultPageRolePolicy.UsesNoFooterSafeArea(Role()), titleSettled, page != null, nativeLobbyVisible, failureControls.Complete, failureControls.Count, failureControls.Unmeasurable))
                {
                    if (Footer.Exhausted && HeadingReports.Add("failure-footer-unsettled"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: role={ResultPageRolePolicy.Name(Role())}, no stable native footer edge was measured; noFooterProof={(ResultPageRolePolicy.UsesNoFooterSafeArea(Role()) ? "available" : "not-this-role")} (ready={FailureNoFooter.Ready}, samples={FailureNoFooter.Samples}), count={failureControls.Count},unmeasurable={failureControls.Unmeasurable},complete={failureControls.Complete},nativeVisible={nativeLobbyVisible},footerTop={(float.IsFinite(failureControls.FooterTop) ? failureControls.FooterTop.ToString("0") : "unmeasurable")}, need={_boardFloor:0}px; vanilla is kept and placement is retried.");
                    return false;
                }
                // The safe area comes from the anchor top, screen height, the scan's footer top,
                // which may be non-finite, and MessageGap; on success it replaces both top and the
                // lower bound.
                if (!ResultNoFooterSafeArea.TryResolve(top, Screen.height, out var safeArea, failureControls.FooterTop, MessageGap))
                {
                    ReportHeldBack("failure-client-safe-area", "safe-area-unusable", $"anchorTop={top:0},footerTop={(float.IsFinite(failureControls.FooterTop) ? failureControls.FooterTop.ToString("0") : "unmeasurable")},gap={MessageGap:0}");
                    return false;
                }
                top = safeArea.Top;
                actionsTop = safeArea.Bottom;
                // The source is switched so the strip records that its bound is the client safe
                // area, not a measured footer.
                failureFooterSource = ResultFooterSource.ClientNoFooterSafeArea;
                if (HeadingReports.Add("failure-client-safe-area"))
                    Plugin.Logger?.LogInfo($"[DIAG] failure footerSource=client-no-native-footer-safe-area: native lobbyVisible=false, complete interaction scan empty for {FailureNoFooter.Samples} distinct frames, title settled; safe strip=({top:0}..{actionsTop:0}).");
            }
            // Footer gating is set only for a local page with a measured footer, which the
            // safe-area branch never has.
            strip = new BoardStrip(top, actionsTop, !GuestClient() && measuredFooter, footerTop, footerHeight, titleSettled, failureFooterSource);
            room = Math.Min(actionsTop, Screen.height - ResultsBounds.ScreenMargin) - top;
            // Room of zero or less means no board, even when every gate passed.
            return room > 0;
        }
        // Success path: nothing is measured until the completion section is ready.
        if (!CompletionReady(page)) { ReportHeldBack("success-anchor", "completion-not-ready", $"completion={_completionState},boardFloor={_boardFloor:0}"); return false; }

        // SuccessRegion gives the safe strip, footer readings, scan results and native visibility
        // in one call; a false result defers.
        var measured = SuccessRegion(page, out var safe, out var footerMeasured, out var successFooterTop, out var successFooterHeight, out var controls, out var nativeVisible, out var footerSource, default, false);
        if (!measured)
        {
            ReportHeldBack("success-anchor", "completion-unmeasurable", "completionEdge=" + (float.IsFinite(Completion.Edge) ? Completion.Edge.ToString("0") : "unmeasured") + ",boardFloor=" + _boardFloor.ToString("0"));
            return false;
        }
        // The completion gate gets its reading before the scan check, so a call that then defers
        // on an incomplete scan has still fed the gate.
        var observedCompletion = Completion.Observe(Time.frameCount, true, safe.Top);
        if (!GuestClient() && !controls.Complete)
        {
            ReportIncompleteScan("success", controls, safe.Top, safe.Height, footerSource);
            return false;
        }
        // A complete scan is not enough; placement also waits for the completion edge to settle.
        if (!observedCompletion)
        {
            ReportHeldBack("success-edge", "completion-edge-unsettled", "completionTop=" + safe.Top.ToString("0"));
            return false;
        }
        // A guest feeds the footer gate an unmeasured reading.
        if (GuestClient())
        {
            ButtonSettled(false, float.NaN);
        }
        else if (footerMeasured)
        {
            if (!ButtonSettled(true, successFooterTop))
            {
                if (Footer.Exhausted && HeadingReports.Add("success-footer-unsettled"))
                    Plugin.Logger?.LogInfo($"[DIAG] success board held back: {Footer.Misses} readings without a stable measured interaction edge; vanilla is retained and no guessed footer bound is used.");
                return false;
            }
        }
        else
        {
            ButtonSettled(false, float.NaN);
            // The settled completion edge is passed in, so the no-footer proof cannot pass before
            // that edge has settled.
            if (!SuccessNoFooter.Observe(Time.frameCount, ResultPageRolePolicy.UsesNoFooterSafeArea(Role()), observedCompletion, page != null, nativeVisible, controls.Complete, controls.Count, controls.Unmeasurable))
            {
                if (Footer.Exhausted && HeadingReports.Add("success-footer-unsettled"))
                    Plugin.Logger?.LogInfo($"[DIAG] success board held back: role={ResultPageRolePolicy.Name(Role())}, no stable native footer edge was measured; noFooterProof={(ResultPageRolePolicy.UsesNoFooterSafeArea(Role()) ? "available" : "not-this-role")} (ready={SuccessNoFooter.Ready}, samples={SuccessNoFooter.Samples}), count={controls.Count},unmeasurable={controls.Unmeasurable},complete={controls.Complete},nativeVisible={nativeVisible},footerTop={(float.IsFinite(controls.FooterTop) ? controls.FooterTop.ToString("0") : "unmeasurable")}, need={_boardFloor:0}px; vanilla is kept and the page is measured again at the bounded cadence.");
                return false;
            }
            // On success safe is replaced by the resolved safe area, which then sets top and room
            // below.
            if (!ResultNoFooterSafeArea.TryResolve(safe.Top, Screen.height, out safe, controls.FooterTop, MessageGap))
            {
                ReportHeldBack("success-client-safe-area", "safe-area-unusable", $"completionTop={safe.Top:0},footerTop={(float.IsFinite(controls.FooterTop) ? controls.FooterTop.ToString("0") : "unmeasurable")},gap={MessageGap:0}");
                return false;
            }
            footerSource = ResultFooterSource.ClientNoFooterSafeArea;
            if (HeadingReports.Add("success-client-safe-area"))
                Plugin.Logger?.LogInfo($"[DIAG] success footerSource=client-no-native-footer-safe-area: native lobbyVisible=false, complete interaction scan empty for {SuccessNoFooter.Samples} distinct frames, Blink and completion edge settled; safe strip=({safe.Top:0}..{safe.Bottom:0}).");
        }
        // Even a measured region must get a Placed decision from the upper-bound check, fed by
        // safe.Fits, before its strip is used.
        if (ResultsUpperBound.Decide(measured, safe.Fits) != ResultsUpperBound.Decision.Placed)
        {
            if (HeadingReports.Add("success-strip-unusable"))
                Plugin.Logger?.LogWarning($"[DIAG] success board deferred: the measured completion section leaves no usable strip ({safe.Top:0}..{safe.Bottom:0} of {Screen.height}); vanilla is retained.");
            return false;
        }
        // A negative top is clamped to zero before the offset is added, then room is capped by the
        // screen margin; for example safe 150..820, offset 30, height 1080 and margin 20 give top
        // 180 and room min(820, 1060) - 180 = 640.
        top = Math.Max(0f, safe.Top) + OffsetY();
        room = Math.Min(safe.Bottom, Screen.height - ResultsBounds.ScreenMargin) - top;

        // A guest strip shorter than the minimum board height after the offset is not used.
        if (GuestClient() && room < MinimumGuestStripHeight)
        {
            if (HeadingReports.Add("success-guest-strip-too-short"))
                Plugin.Logger?.LogInfo($"[DIAG] success board held back: the client page's fixed strip is shorter than the minimum board height after the configured offset ({room:0}px < {MinimumGuestStripHeight:0}px) on a {Screen.height} window; vanilla is retained.");
            return false;
        }
        // A strip measured below the action row does not gate the native footer.
        var belowActions = footerSource == ResultFooterSource.BelowActions;
        // The footer-gating flag is false for a guest and for a below-actions strip; otherwise it
        // follows whether the footer was measured.
        strip = new BoardStrip(top, top + room, GuestClient() || belowActions ? false : footerMeasured, successFooterTop, successFooterHeight, observedCompletion, footerSource);
        return room > 0;
    }

    // Feeds one reading of the native footer edge to the footer gate.
    static bool ButtonSettled(bool measured, float top) => Footer.Observe(Time.frameCount, measured, top);

    /// <summary>Result-specific framing: the shared scan's cause (count,
    /// unmeasurable, hidden-page-actions etc.) says what was incomplete; the
    /// deferral (vanilla kept, placement retried at the bounded cadence) is ours.</summary>
    static void ReportIncompleteScan(string @where, FooterControls controls, float top, float room, ResultFooterSource source)
    {
        // Only the first report for this page kind is written; later incomplete scans return here
        // while the caller still defers.
        if (!HeadingReports.Add("scan-incomplete-" + @where))
            return;
        // A null or empty reason is shown as none, and the booleans are lowered to match the rest
        // of the line.
        Plugin.Logger?.LogInfo($"[DIAG] {@where} board held back: the interaction scan could not finish (scanComplete={controls.Complete.ToString().ToLowerInvariant()},parentCoverage={controls.ParentCoverageComplete.ToString().ToLowerInvariant()},reason={(string.IsNullOrEmpty(controls.Reason) ? "none" : controls.Reason)},count={controls.Count},hidden={controls.Hidden},hiddenPageActions={controls.HiddenPageActions},unmeasurable={controls.Unmeasurable},scanned={controls.ScannedCount},footerSource={source},{DescribeStrip(top, room)}); vanilla is retained and the page is measured again.");
    }

    /// <summary>Reports, once per page kind, that the board was allowed past an
    /// active control whose geometry could not be read, when the scan policy
    /// says that downgrade is why the page was not deferred.</summary>
    static void ReportDowngradedControls(string @where, FooterControls controls, float top, float room, ResultFooterSource source)
    {
        // Nothing is reported unless the scan policy, given completeness, parent coverage and the
        // tally, says the downgrade is why the page was not deferred.
        if (!ResultInteractionScanPolicy.DowngradeIsWhy(controls.Complete, controls.ParentCoverageComplete, controls.Tally))
            return;
        // The key is per page kind, so the report is written at most once for each.
        if (!HeadingReports.Add("control-downgraded-" + @where))
            return;
        Plugin.Logger?.LogInfo($"[DIAG] {@where} board allowed past an unmeasurable interaction: count={controls.Count},unmeasurable={controls.Unmeasurable},hidden={controls.Hidden},scanned={controls.ScannedCount},footerSource={source},{DescribeStrip(top, room)}; the control is active but its geometry could not be read, so its collision was ignored and this page is not deferred on account of it. Whether the table is drawn is the fit's own answer - it reports its line when it refuses - and the per-repaint scan re-reads the control and takes the vanilla page back the moment it has a rectangle that reaches the board.");
    }
}
