/*
 * Decides whether the combat board may be drawn on the results page and, if so, where. It measures
 * the strip between the page's completion section and its action controls, and returns the strip's
 * top, its usable height and a BoardStrip recording which lower wall bounded it. A failed run
 * follows a path built on FailureStrip. A success is first gated on the completion reveal ledger,
 * which may allow an early noninteractive board. Each path then needs one proof of the lower edge:
 * a measured leave button, a page band proven by policy, or a no-footer safe area sampled across
 * frames. Otherwise it returns false so vanilla stays and a later call retries.
 */
using System;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SNetwork;
using Il2CppInterop.Runtime.Injection;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel
{
    internal static partial class ResultsDisplay
    {
        // ---- placement: the game's free strip between its completion
        //      section and its own action rows ----
        private static bool Placement(Component page, bool succeeded,
            out float top, out float room, out BoardStrip strip)
        {
            // All outs are reset first. Callers should read top, room and strip only on a true
            // return, because some false returns leave top or room partly filled while strip stays
            // default.
            top = 0f; room = 0f; strip = default(BoardStrip);
            // A failed run takes its strip from FailureStrip's measurement. The reveal ledger, the
            // reveal gate and OffsetY used on the success path below are never consulted here.
            if (!succeeded)
            {
                // These receive FailureStrip's measurements: strip bottom, leave button, native
                // footer scan, footer source and the page's band. They feed both the proof
                // decisions and the final BoardStrip.
                float failureBottom;
                float failureLayoutBottom;
                float failureLeaveTop; bool failureButtonMeasured;
                float failureMeasuredBottom;
                bool failureVisualSectionAttached;
                FooterControls failureFooter;
                bool failureNativeFooterVisible;
                ResultFooterSource failureFooterSource;
                bool failureFootIsTheWall;
                ResultsBand failureBand; // 1.19.37: the page's own measured boundary for this section
                // FailureStrip is called with an empty LayoutRect and false. If it cannot measure
                // a strip there is nothing to place this frame.
                if (!FailureStrip(page, out top, out failureBottom,
                        out failureLayoutBottom, out failureButtonMeasured,
                        out failureLeaveTop, out failureMeasuredBottom,
                        out failureVisualSectionAttached, out failureFooter,
                        out failureNativeFooterVisible,
                        out failureFooterSource,
                        out failureFootIsTheWall, out failureBand, default(LayoutRect), false))
                    return false;
                // Reports the walls seen this frame to the wait counter. The leave top is passed
                // as NaN when the button was not measured, so an unmeasured button is never read
                // as an edge at zero.
                FailureWallWaitFrames(FailureWallObserved(
                    failureButtonMeasured ? failureLeaveTop : float.NaN,
                    failureFooter.PressableTop, failureFooter.FooterTop));
                // Only a non-guest needs a complete footer scan here. A guest continues even when
                // the scan is incomplete.
                if (!GuestClient() && !failureFooter.Complete)
                {
                    // The reported height uses the same 8 px bottom margin as the final room: top
                    // 600 and bottom 1100 on a 1080 window report min(1100, 1072) - 600 = 472.
                    ReportIncompleteScan("failure", failureFooter, top,
                        Math.Min(failureBottom, Screen.height - 8f) - top,
                        failureFooterSource);
                    return false;
                }
                // There are three lower-edge cases. A guest never counts as having a settled
                // button, a measured leave button becomes the wall, and anything else must earn a
                // proof below before the board is drawn.
                if (GuestClient())
                    ButtonSettled(false, float.NaN);
                else if (failureButtonMeasured)
                {
                    ButtonSettled(true, failureLeaveTop);
                }
                else
                {
                    ButtonSettled(false, float.NaN);
                    // Feeds this frame's no-footer evidence to FailureNoFooter: the frame number,
                    // role permission, attached section, live page, native footer visibility, scan
                    // completeness and counts. Its answer decides whether a screen-based safe area
                    // may stand in for the missing footer edge.
                    bool failureClientNoFooterSafeArea = FailureNoFooter.Observe(
                        Time.frameCount,
                        ResultPageRolePolicy.UsesNoFooterSafeArea(Role()),
                        failureVisualSectionAttached, page != null,
                        failureNativeFooterVisible, failureFooter.Complete,
                        failureFooter.Count, failureFooter.Unmeasurable);
                    // Separately asks the band policy whether the page's own measured band bounds
                    // the strip, passing the same scan facts plus overlap and the band itself.
                    // Only the Proven state counts below.
                    FailureBandProofState failureBandProof =
                        ResultFailureBandProofPolicy.Decide(
                            Role(), failureFooter.Complete,
                            failureFooter.ParentCoverageComplete,
                            failureFooter.Count,
                            failureFooter.Unmeasurable,
                            failureNativeFooterVisible,
                            failureButtonMeasured,
                            failureFooter.OverlapsBoard,
                            failureBand);
                    bool failureBandProven =
                        failureBandProof == FailureBandProofState.Proven;
                    // When neither proof holds, the board is withheld and vanilla stays until a
                    // later call. When both hold, the safe-area branch below takes precedence over
                    // the band.
                    if (!failureClientNoFooterSafeArea && !failureBandProven)
                    {
                        // Written only when HeadingReports.Add accepts the key, so retrying every
                        // frame does not repeat the line.
                        if (HeadingReports.Add("failure-band-proof-state"))
                            Plugin.Logger?.LogInfo(
                                $"[DIAG] failure band proof refused: nativeFooterVisible={failureNativeFooterVisible},buttonMeasured={failureButtonMeasured},active={failureFooter.Count},unmeasurable={failureFooter.Unmeasurable},scanComplete={failureFooter.Complete},parentCoverageComplete={failureFooter.ParentCoverageComplete},{ResultFailureBandProofPolicy.Describe(failureBandProof, failureBand)}; vanilla is kept and placement is retried.");
                        // The longer held-back line also waits for Footer.Exhausted, so it is not
                        // written on every unproven frame.
                        if (Footer.Exhausted && HeadingReports.Add("failure-footer-unsettled"))
                            Plugin.Logger?.LogInfo(
                                $"[DIAG] failure board held back: role={ResultPageRolePolicy.Name(Role())}, no stable native footer edge was measured; noFooterProof={(ResultPageRolePolicy.UsesNoFooterSafeArea(Role()) ? "available" : "not-this-role")} (ready={FailureNoFooter.Ready}, samples={FailureNoFooter.Samples}), count={failureFooter.Count},unmeasurable={failureFooter.Unmeasurable},complete={failureFooter.Complete},nativeVisible={failureNativeFooterVisible},footerTop={(float.IsFinite(failureFooter.FooterTop) ? failureFooter.FooterTop.ToString("0") : "unmeasurable")} {ResultFailureBandProofPolicy.Describe(failureBandProof, failureBand)}, need={_boardFloor:0}px; vanilla is kept and placement is retried.");
                        return false;
                    }
                    if (failureClientNoFooterSafeArea)
                    {
                        ResultsSafeArea safe;
                        // Derives a strip from the anchor top and the window height, using the
                        // footer top and MessageGap. On failure, top and failureBottom keep their
                        // measured values and the frame is refused.
                        if (!ResultNoFooterSafeArea.TryResolve(top, Screen.height,
                            out safe, failureFooter.FooterTop, MessageGap))
                        {
                            ReportHeldBack("failure-client-safe-area", "safe-area-unusable",
                                "anchorTop=" + top.ToString("0") +
                                ",footerTop=" + (float.IsFinite(failureFooter.FooterTop) ? failureFooter.FooterTop.ToString("0") : "unmeasurable") +
                                ",gap=" + MessageGap.ToString("0"));
                            return false;
                        }
                        // The safe area replaces both edges and the footer source, so the
                        // BoardStrip below records a screen safe area, not a measured control, as
                        // its wall.
                        top = safe.Top;
                        failureBottom = safe.Bottom;
                        failureFooterSource = ResultFooterSource.ClientNoFooterSafeArea;
                        if (HeadingReports.Add("failure-client-safe-area"))
                            Plugin.Logger?.LogInfo(
                                $"[DIAG] failure footerSource=client-no-native-footer-safe-area: native lobbyVisible=false, complete interaction scan empty for {FailureNoFooter.Samples} distinct frames, title layout edge read; safe strip=({top:0}..{failureBottom:0}).");
                    }
                    else if (HeadingReports.Add("failure-page-band-released"))
                        Plugin.Logger?.LogInfo(
                            $"[DIAG] failure board released by the page's own band: role={ResultPageRolePolicy.Name(Role())}, {ResultFailureBandProofPolicy.Describe(failureBandProof, failureBand)}, strip=({top:0}..{failureBottom:0}) of a {Screen.height} window, " +
                            $"count={failureFooter.Count},hidden={failureFooter.Hidden},unmeasurable={failureFooter.Unmeasurable},complete={failureFooter.Complete},nativeVisible={failureNativeFooterVisible}; " +
                            "the leave button was not measurable this frame, and a control the page has switched off is not evidence that the board stands over something the player can press - the page's own measured band is. An active control that reaches the board still defers the frame.");
                }
                // A guest always gets false for the button flag, matching its ButtonSettled(false)
                // above. The fill ceiling is chosen from the footer source and whether the strip's
                // foot is the wall.
                strip = new BoardStrip(top, failureBottom,
                    GuestClient() ? false : failureButtonMeasured,
                    failureLeaveTop, failureMeasuredBottom,
                    failureVisualSectionAttached,
                    failureFooterSource,
                    ResultsFontGrowth.FillCeiling(failureFooterSource,
                        failureFootIsTheWall));
                // Room keeps an 8 px margin above the window bottom. A NaN edge makes room NaN,
                // which fails every > 0 test that follows.
                room = Math.Min(failureBottom, Screen.height - 8f) - top;
                // Geometry counts as final only with positive room and finite edges; _finalUndrawn
                // is cleared on every failure strip that gets this far.
                NoteFinalGeometry(room > 0f && float.IsFinite(top) && float.IsFinite(failureBottom));
                _finalUndrawn = 0;
                // FinalLayout only sees this strip while _finalMeasurable is set.
                if (_finalMeasurable)
                    FinalLayout.Observe(strip.Top, strip.Bottom);
                // True only when the room is positive and not NaN.
                return room > 0f;
            }
            // Success path. CompletionReady feeds the reveal state, the reveal gate and the
            // release warning below, not the geometry measurement.
            bool success = CompletionReady(page);
            ResultsSafeArea completionStrip;
            bool successButtonMeasured; float successLeaveTop; float successMeasuredBottom; FooterControls successFooter;
            bool successNativeFooterVisible;
            ResultFooterSource successFooterSource; ResultsBand successBand;
            // SuccessRegion measures the strip under the completion section in one call. It also
            // fills the button, footer, native-visibility, source and band values that every later
            // check reads.
            bool completionGeometry = SuccessRegion(page, out completionStrip,
                out successButtonMeasured, out successLeaveTop, out successMeasuredBottom,
                out successFooter, out successNativeFooterVisible,
                out successFooterSource, out successBand, default(LayoutRect), false);
            // Geometry is noted and handed to FinalLayout before the completion check. FinalLayout
            // therefore sees a fitting strip even on frames that return false further down.
            NoteFinalGeometry(completionGeometry && completionStrip.Fits);
            if (completionStrip.Fits)
                FinalLayout.Observe(completionStrip.Top, completionStrip.Bottom);
            // Without a measured completion section there is no top edge. Completion.Edge is
            // logged as unmeasured when it is not finite.
            if (!completionGeometry)
            {
                ReportHeldBack("success-anchor", "completion-unmeasurable",
                    "completionEdge=" + (float.IsFinite(Completion.Edge) ? Completion.Edge.ToString("0") : "unmeasured") +
                    ",boardFloor=" + _boardFloor.ToString("0"));
                return false;
            }
            // Marks a board allowed before the page proves its footer. It relaxes the band refusal
            // further down and is stored in _earlyBoard at the end of this path.
            bool earlyBoard = false;
            int revealRequired = CompletionTargets.Ledger.Required;
            // Counts calls that found no required reveal targets, capped at 40. The log prints it
            // as "n of 40", the bounded retry for a page whose native callback never came.
            if (revealRequired <= 0 && _revealObservations < 40)
                _revealObservations++;
            // Reduces the ledger to one RevealObservation. Its inputs are the completion flag,
            // required and counted targets, completed and in-flight work, whether more may
            // complete, settlement and the no-target count.
            RevealObservation revealState = ResultRevealStatePolicy.Observe(
                success, revealRequired, CompletionTargets.Ledger.Count,
                CompletionTargets.Ledger.Completed,
                CompletionTargets.Ledger.InFlight,
                CompletionTargets.Ledger.MayStillComplete,
                CompletionTargets.Ledger.Settled, _revealObservations);
            // No-footer evidence for a success page. Either the reveal has answered, or it is
            // unobservable while FinalLayout is ready, and in both cases the footer source must be
            // a measured lower wall. The early-board policy and the guest hold below both read it.
            bool successNoFooter = (ResultRevealStatePolicy.Answered(revealState)
                || (revealState == RevealObservation.Unobservable
                    && FinalLayout.Ready))
                && ResultFooterProvenance.MeasuredLowerWall(successFooterSource);
            // Any state short of Finished is logged once, together with the ledger counts.
            if (revealState != RevealObservation.Finished
                && HeadingReports.Add("success-reveal-state"))
                Plugin.Logger?.LogInfo(
                    "[DIAG] success reveal state: " +
                    ResultRevealStatePolicy.Name(revealState) +
                    " (required=" + revealRequired +
                    ",counted=" + CompletionTargets.Ledger.Count +
                    ",completed=" + CompletionTargets.Ledger.Completed +
                    ",inFlight=" + CompletionTargets.Ledger.InFlight +
                    ",unscheduled=" + CompletionTargets.Ledger.Unscheduled +
                    ",observationsWithoutTargets=" + _revealObservations +
                    " of " + 40 +
                    ",pageGeometryReady=" + FinalLayout.Ready.ToString().ToLowerInvariant() +
                    ",revealFinished=" + RevealFinished.ToString().ToLowerInvariant() +
                    ",role=" + ResultPageRolePolicy.Name(Role()) +
                    ",lowerWall=" + successFooterSource +
                    "); this names what the page's own ledger has answered so far - `unobservable` is the bounded retry for a page whose native callback never came, and it still requires the page's geometry to read the same twice.");
            // The gate weighs completion, whether more targets may complete, in-flight work and
            // Forced. When it blocks, the board is held unless the early-board policy allows a
            // noninteractive one.
            if (ResultRevealGate.BlocksPlacement(success,
                    CompletionTargets.Ledger.MayStillComplete,
                    CompletionTargets.Ledger.InFlight, Forced))
            {
                // 1.19.50: the hold is no longer unconditional - see
                // ResultEarlyBoardPolicy.
                ImpactReport earlyReport = BuildReport(succeeded);
                // An early board needs at least one report row from this machine, plus measured
                // geometry, a complete footer scan, no overlap, strip height against _boardFloor,
                // host proof and successNoFooter. A null report counts as zero rows.
                if (!ResultEarlyBoardPolicy.Allows(
                        earlyReport != null && earlyReport.Entries.Count > 0,
                        completionGeometry, successFooter.Complete,
                        successFooter.OverlapsBoard,
                        completionStrip.Height, _boardFloor,
                        HostProven(), successNoFooter))
                {
                    if (HeadingReports.Add("success-reveal-pending"))
                        Plugin.Logger?.LogInfo(
                            "[DIAG] success board held back: " +
                            ResultRevealGate.Why(
                                CompletionTargets.Ledger.Completed,
                                CompletionTargets.Ledger.Count,
                                CompletionTargets.Ledger.Names,
                                CompletionTargets.Ledger.Artwork,
                                CompletionTargets.Ledger.InFlight) +
                            ", completion=" + WallText(Completion.Edge) +
                            ", boardTop=" + (completionStrip.Fits
                                ? completionStrip.Top.ToString("0") : "unmeasurable") +
                            ", role=" + ResultPageRolePolicy.Name(Role()) +
                            ", early=" + (earlyReport != null ? earlyReport.Entries.Count.ToString() : "0") + "rows,room=" +
                            (float.IsFinite(completionStrip.Height)
                                ? completionStrip.Height.ToString("0") : "unmeasurable") +
                            ", floor=" + _boardFloor.ToString("0") +
                            ",wallPending=" +
                            ResultClientPageActionPolicy.Pending(float.NaN, float.NaN)
                                .ToString().ToLowerInvariant() +
                            ", forcedByF8=" + Forced.ToString().ToLowerInvariant() +
                            "; vanilla is retained, and the section is measured again on the frame the ledger completes.");
                    // Held this frame: vanilla stays and the section is measured again on a later
                    // call.
                    return false;
                }
                // From here the board is early, and the band-proof refusals further down are
                // skipped while this flag is set.
                earlyBoard = true;
                if (HeadingReports.Add("success-early-entry"))
                    Plugin.Logger?.LogInfo(
                        "[DIAG] success board entered early (noninteractive): the page is live and this machine holds its own settlement rows, so the table is drawn from the completion section's laid-out edge while the page's native reveal is still running (completed=" +
                        CompletionTargets.Ledger.Completed +
                        "/" + CompletionTargets.Ledger.Count +
                        ", revealFinished=" + RevealFinished.ToString().ToLowerInvariant() +
                        "), strip=(" + completionStrip.Top.ToString("0") +
                        ".." + completionStrip.Bottom.ToString("0") +
                        ") role=" + ResultPageRolePolicy.Name(Role()) +
                        ", floor=" + _boardFloor.ToString("0") +
                        "px; this is not a claim that the page settled - Ready/Proven stay the strict path's own words - the wheel stays the page's, a press belongs to whatever the game drew, and none of the game's own blocks is put away. The mature board replaces it on the frame its own boundary is proven.");
            }
            // A reveal that can no longer complete and has settled does not block placement. This
            // warning only records why the board goes ahead from the layout edge alone.
            if (!success && CompletionTargets.Ledger.RevealImpossible
                && CompletionTargets.Ledger.Settled
                && HeadingReports.Add("success-reveal-released"))
                Plugin.Logger?.LogWarning(
                    "[DIAG] success board released while the page's own reveal can no longer complete: " +
                    ResultRevealGate.WhyReleased(CompletionTargets.Ledger.Completed,
                        CompletionTargets.Ledger.Count,
                        CompletionTargets.Ledger.Aborted,
                        CompletionTargets.Ledger.Unscheduled,
                        CompletionTargets.Ledger.InFlight) +
                    ", completion=" + WallText(Completion.Edge) +
                    ", boardTop=" + (completionStrip.Fits
                        ? completionStrip.Top.ToString("0") : "unmeasurable") +
                    ", role=" + ResultPageRolePolicy.Name(Role()) +
                    ",wallPending=" +
                    ResultClientPageActionPolicy.Pending(float.NaN, float.NaN)
                        .ToString().ToLowerInvariant() +
                    ", forcedByF8=" + Forced.ToString().ToLowerInvariant() +
                    "; vanilla was retained for the frames the reveal was still legible, and the board is placed from the layout edge alone.");
            // Records this frame's completion top in Completion, whose Edge the held-back logs
            // print. It runs only after the reveal gate has let the frame through.
            Completion.Observe(Time.frameCount, true, completionStrip.Top);
            // A footer control reaching into the strip defers the frame even for an early board,
            // because the overlap test comes after the early decision.
            if (successFooter.OverlapsBoard)
            {
                ReportBoardOverlap("success", successFooter,
                    completionStrip.Top,
                    completionStrip.Height, successFooterSource);
                return false;
            }
            // A host needs both a complete scan and full parent coverage here, while the failure
            // path checks completeness only. A guest skips both checks.
            if (!GuestClient())
            {
                if (!successFooter.Complete || !successFooter.ParentCoverageComplete)
                {
                    ReportIncompleteScan("success", successFooter,
                        completionStrip.Top, completionStrip.Height,
                        successFooterSource);
                    return false;
                }
            }
            // This is the same three-way lower-edge choice as on the failure path: guest, measured
            // leave button, or a proof still to be found.
            if (GuestClient())
                ButtonSettled(false, float.NaN);
            else if (successButtonMeasured)
            {
                ButtonSettled(true, successLeaveTop);
            }
            else
            {
                ButtonSettled(false, float.NaN);
                // Samples SuccessNoFooter with completionGeometry where the failure path passes
                // its attached-section flag.
                bool successClientNoFooterSafeArea = SuccessNoFooter.Observe(
                    Time.frameCount,
                    ResultPageRolePolicy.UsesNoFooterSafeArea(Role()),
                    completionGeometry, page != null,
                    successNativeFooterVisible, successFooter.Complete,
                    successFooter.Count, successFooter.Unmeasurable);
                // Holds the board when there is no safe area, GuestClient() reports true and the
                // reveal has given no no-footer evidence.
                if (!successClientNoFooterSafeArea && GuestClient() && !successNoFooter)
                {
                    if (Footer.Exhausted && HeadingReports.Add("success-footer-unsettled"))
                        Plugin.Logger?.LogInfo(
                            $"[DIAG] success board held back: role={ResultPageRolePolicy.Name(Role())}, no stable native footer edge was measured; noFooterProof=available (ready={SuccessNoFooter.Ready}, samples={SuccessNoFooter.Samples}), count={successFooter.Count},unmeasurable={successFooter.Unmeasurable},complete={successFooter.Complete},nativeVisible={successNativeFooterVisible},footerTop={(float.IsFinite(successFooter.FooterTop) ? successFooter.FooterTop.ToString("0") : "unmeasurable")} need={_boardFloor:0}px; boundsFinal=false (revealFinished={RevealFinished.ToString().ToLowerInvariant()},mayStillComplete={CompletionTargets.Ledger.MayStillComplete.ToString().ToLowerInvariant()},inFlight={CompletionTargets.Ledger.InFlight},footerSource={successFooterSource}); vanilla is kept and the page is measured again at the bounded cadence.");
                    return false;
                }
                // Without a safe area, the page band must prove the lower edge unless an early
                // board already stands.
                if (!successClientNoFooterSafeArea)
                {
                    SuccessBandProofState successBandProof =
                        ResultSuccessBandProofPolicy.Decide(
                            Role(), successFooter.Complete,
                            successFooter.ParentCoverageComplete,
                            successFooter.Count,
                            successFooter.Unmeasurable,
                            successNativeFooterVisible,
                            successButtonMeasured,
                            successFooter.OverlapsBoard,
                            successBand);
                    if (successBandProof != SuccessBandProofState.Proven
                        && !earlyBoard)
                    {
                        // A second chance at an early board for a page with no provable footer. It
                        // uses the same policy and inputs as the reveal-gate case, with a freshly
                        // built report.
                        ImpactReport noFooterReport = BuildReport(succeeded);
                        if (ResultEarlyBoardPolicy.Allows(
                                noFooterReport != null && noFooterReport.Entries.Count > 0,
                                completionGeometry,
                                successFooter.Complete,
                                successFooter.OverlapsBoard,
                                completionStrip.Height,
                                _boardFloor,
                                HostProven(),
                                successNoFooter))
                        {
                            earlyBoard = true;
                            if (HeadingReports.Add("success-early-entry-nofooter"))
                                Plugin.Logger?.LogInfo(
                                    "[DIAG] success board entered early (noninteractive) because this page has no provable footer: " +
                                    "revealFinished=" + RevealFinished.ToString().ToLowerInvariant() +
                                    ", completed=" + CompletionTargets.Ledger.Completed +
                                    "/" + CompletionTargets.Ledger.Count +
                                    ", nativeFooterVisible=" + successNativeFooterVisible.ToString().ToLowerInvariant() +
                                    ", buttonMeasured=" + successButtonMeasured.ToString().ToLowerInvariant() +
                                    ", strip=(" + completionStrip.Top.ToString("0") +
                                    ".." + completionStrip.Bottom.ToString("0") +
                                    "), room=" + completionStrip.Height.ToString("0") +
                                    "px, floor=" + _boardFloor.ToString("0") +
                                    "px, role=" + ResultPageRolePolicy.Name(Role()) +
                                    "; every row this machine holds is drawn, the wheel and every press stay the page's, and no vanilla block is put away. The mature board replaces it the frame the page proves its own footer - this is not a claim that the page settled (1.19.56).");
                        }
                    }
                    // Still unproven and not early means nothing bounds the strip from below, so
                    // vanilla stays and placement is retried.
                    if (successBandProof != SuccessBandProofState.Proven
                        && !earlyBoard)
                    {
                        if (HeadingReports.Add("success-band-proof-state"))
                            Plugin.Logger?.LogInfo(
                                $"[DIAG] success band proof refused: nativeFooterVisible={successNativeFooterVisible},buttonMeasured={successButtonMeasured},active={successFooter.Count},unmeasurable={successFooter.Unmeasurable},scanComplete={successFooter.Complete},parentCoverageComplete={successFooter.ParentCoverageComplete},{ResultSuccessBandProofPolicy.Describe(successBandProof, successBand)}; vanilla is kept and placement is retried.");
                        if (Footer.Exhausted && HeadingReports.Add("success-footer-unsettled"))
                            Plugin.Logger?.LogInfo(
                                $"[DIAG] success board held back: role={ResultPageRolePolicy.Name(Role())}, no stable native footer edge was measured; noFooterProof=not-this-role (ready={SuccessNoFooter.Ready}, samples={SuccessNoFooter.Samples}), count={successFooter.Count},unmeasurable={successFooter.Unmeasurable},complete={successFooter.Complete},nativeVisible={successNativeFooterVisible},footerTop={(float.IsFinite(successFooter.FooterTop) ? successFooter.FooterTop.ToString("0") : "unmeasurable")} need={_boardFloor:0}px; vanilla is kept and the page is measured again at the bounded cadence.");
                        return false;
                    }
                    // Reached when the band is proven or an early board was allowed. Either way
                    // the source becomes InteractiveBand, which FillCeiling and the below-actions
                    // check read.
                    successFooterSource = ResultFooterSource.InteractiveBand;
                    if (HeadingReports.Add("success-page-band-released"))
                        Plugin.Logger?.LogInfo($"[DIAG] success board released by the page's measured band: {ResultSuccessBandProofPolicy.Describe(successBandProof, successBand)}, active={successFooter.Count},unmeasurable={successFooter.Unmeasurable},scanComplete={successFooter.Complete},parentCoverageComplete={successFooter.ParentCoverageComplete},nativeFooterVisible={successNativeFooterVisible}; footerSource=band.");
                }
                else
                {
                    // completionStrip is overwritten by the resolved safe area. The upper-bound
                    // check and the final top and room therefore use the safe strip, not the
                    // measured one.
                    if (!ResultNoFooterSafeArea.TryResolve(completionStrip.Top, Screen.height,
                        out completionStrip, successFooter.FooterTop, MessageGap))
                    {
                        ReportHeldBack("success-client-safe-area", "safe-area-unusable",
                            "completionTop=" + completionStrip.Top.ToString("0") +
                            ",footerTop=" + (float.IsFinite(successFooter.FooterTop) ? successFooter.FooterTop.ToString("0") : "unmeasurable") +
                            ",gap=" + MessageGap.ToString("0"));
                        return false;
                    }
                    // Records the safe area as the footer source for FillCeiling and the
                    // below-actions test.
                    successFooterSource = ResultFooterSource.ClientNoFooterSafeArea;
                    if (HeadingReports.Add("success-client-safe-area"))
                        Plugin.Logger?.LogInfo(
                            $"[DIAG] success footerSource=client-no-native-footer-safe-area: native lobbyVisible=false, complete interaction scan empty for {SuccessNoFooter.Samples} distinct frames, completion layout edge read; safe strip=({completionStrip.Top:0}..{completionStrip.Bottom:0}).");
                }
            }
            // The one upper bound every placement decision is made against.
            if (ResultsUpperBound.Decide(completionGeometry,
                    completionStrip.Fits) != ResultsUpperBound.Decision.Placed)
            {
                // Any decision other than Placed ends the frame and is logged once as a warning.
                if (HeadingReports.Add("success-strip-unusable"))
                    Plugin.Logger?.LogWarning(
                        $"[DIAG] success board deferred: the measured completion section leaves no usable strip ({completionStrip.Top:0}..{completionStrip.Bottom:0} of {Screen.height}); vanilla is retained.");
                return false;
            }
            // Negative tops are clamped to 0 before OffsetY moves the edge down. For example, Top
            // -5, offset 20 and Bottom 900 on a 1080 window give top 20 and room min(900, 1072) -
            // 20 = 880.
            top = Math.Max(0f, completionStrip.Top) + OffsetY();
            room = Math.Min(completionStrip.Bottom, Screen.height - 8f) - top;
            // 1.19.13: the page's configured minimum room is a host fact. The
            // guest has no host, no ready, and no lobby text, so its only wall
            // is the same geometric floor the host uses — after the configured
            // offset has moved the top edge down. A shorter strip is retained
            // vanilla, not squeezed into rows the player cannot read.
            if (GuestClient() && room < MinimumGuestStripHeight)
            {
                if (HeadingReports.Add("success-guest-strip-too-short"))
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] success board held back: the client page's fixed strip is shorter than the minimum board height after the configured offset ({room:0}px < {MinimumGuestStripHeight:0}px) on a {Screen.height} window; vanilla is retained.");
                return false;
            }
            // 1.19.27: the safe-area decision follows the source this release
            // named, not the role; the old terminal row is its own source.
            bool belowActions = successFooterSource
                == ResultFooterSource.BelowActions;
            // A BelowActions source forces the strip's button flag to false, as for a guest.
            // FootIsTheWall compares the strip bottom with the footer top and MessageGap, and its
            // answer sets the font fill ceiling.
            bool footIsTheWall = ResultsFontGrowth.FootIsTheWall(
                completionStrip.Bottom, successFooter.FooterTop,
                MessageGap);
            // The strip bottom is top + room, i.e. the bottom clamped 8 px above the window edge,
            // not completionStrip.Bottom as measured.
            strip = new BoardStrip(
                top, top + room,
                GuestClient() || belowActions
                    ? false : successButtonMeasured,
                successLeaveTop, successMeasuredBottom,
                completionGeometry, successFooterSource,
                ResultsFontGrowth.FillCeiling(
                    successFooterSource, footIsTheWall));
            // _earlyBoard is written only when the success path reaches placement; every false
            // return above leaves it as it was.
            _earlyBoard = earlyBoard;
            // OffsetY can push top to or past the bottom, so a true return still requires positive
            // room.
            return room > 0f;
        }
    }
}
