/*
 * Tracks the results board's lifecycle on the expedition success and failure pages, and logs why
 * the board is held back, deferred or released. BeginSuccessPage and BeginFailurePage reset the
 * shared static state (forced flags, placement, remembered page, report keys, settlement
 * generation) before the new page is recorded. The failure-sequence hooks tie the game's coroutine
 * pointer to that page. Each report method logs only the first time its key enters HeadingReports,
 * and both Begin methods clear that set, so each message appears at most once per page and place.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using BepInEx.Logging;

namespace SelroTra.GTFOCombatPanel
{
    internal static partial class ResultsDisplay
    {
        /// <summary>
        /// Whether the footer gate has watched the strip above the board go still.
        /// The watch lives in <see cref="ResultEdgeGate"/>.
        /// </summary>
        private static bool ButtonSettled(bool measured, float top)
        {
            // The current frame number goes to the gate with each sample, so it can tell repeated
            // calls in one frame apart from successive frames.
            return Footer.Observe(Time.frameCount, measured, top);
        }

        // One report per page and place: the same answer lands on every board-less frame.
        private static void ReportIncompleteScan(string where, FooterControls controls, float top, float room, ResultFooterSource source)
        {
            // HeadingReports is cleared by both Begin methods, so this key blocks repeats only
            // until the next page begins.
            if (!HeadingReports.Add("scan-incomplete-" + where))
                return;

            Plugin.Logger?.LogInfo($"[DIAG] {where} board held back: the interaction scan could not finish (scanComplete={controls.Complete.ToString().ToLowerInvariant()},parentCoverage={controls.ParentCoverageComplete.ToString().ToLowerInvariant()},reason={(string.IsNullOrEmpty(controls.Reason) ? "none" : controls.Reason)},count={controls.Count},hidden={controls.Hidden},hiddenPageActions={controls.HiddenPageActions},unmeasurable={controls.Unmeasurable},scanned={controls.ScannedCount},footerSource={source},{DescribeStrip(top, room)}); vanilla is retained and the page is measured again.");
        }

        private static void ReportDowngradedControls(string where, FooterControls controls, float top, float room, ResultFooterSource source)
        {
            // This check runs before the key is added, so a call that the policy does not blame on
            // the downgrade leaves the key unused and a later qualifying call can still log.
            if (!ResultInteractionScanPolicy.DowngradeIsWhy(controls.Complete, controls.ParentCoverageComplete, controls.Tally))
                return;
            if (!HeadingReports.Add("control-downgraded-" + where))
                return;

            Plugin.Logger?.LogInfo($"[DIAG] {where} board allowed past an unmeasurable interaction: count={controls.Count},unmeasurable={controls.Unmeasurable},hidden={controls.Hidden},scanned={controls.ScannedCount},footerSource={source},{DescribeStrip(top, room)}; the control is active but its geometry could not be read, so its collision was ignored and this page is not deferred on account of it. Whether the table is drawn is the fit's own answer - it reports its line when it refuses - and the per-repaint scan re-reads the control and takes the vanilla page back the moment it has a rectangle that reaches the board.");
        }

        private static void ReportBoardOverlap(string where, FooterControls controls, float top, float room, ResultFooterSource source)
        {
            if (!HeadingReports.Add("board-overlap-" + where))
                return;

            Plugin.Logger?.LogInfo($"[DIAG] {where} board deferred: an interaction the scan can see now reaches the placed board (count={controls.Count},hidden={controls.Hidden},scanned={controls.ScannedCount},footerSource={source},{DescribeStrip(top, room)}); vanilla is restored and the board is measured again before it may return.");
        }

        private static void ClearTransientForced()
        {
            // A frame and safe-frame value of -1 means none has been recorded yet. The plate is
            // reset to an empty rectangle, so no safe-frame count or geometry carries over to the
            // next page.
            Forced = false;
            _forcedOutcomePending = false;
            _boardDrawnFrame = -1;
            _safeFrames = 0;
            _safeFrame = -1;
            _safePlate = default(LayoutRect);
        }

        internal static void BeginSuccessPage(CellMenu.CM_PageExpeditionSuccess page)
        {
            // A null page starts the sequence with a zero pointer, which matches no real page.
            FailureSequence.BeginPage(page != null ? page.Pointer : IntPtr.Zero);
            _settlementGeneration++;
            ClearTransientForced();
            ResetPlacement();
            ForgetPage();
            HeadingReports.Clear();
            // Clearing the cached state string makes the first CompletionReady on this page log
            // its summary, even when it matches the last page's text.
            _completionState = null;
            Success = page;
            CompletionTargets.BeginPage();
        }

        internal static void BeginFailurePage(CellMenu.CM_PageExpeditionFail page)
        {
            // On the failure path, hidden objects are restored before the placement and forced
            // state are reset.
            RestoreHidden();
            _settlementGeneration++;
            ResetPlacement();
            ClearTransientForced();
            ForgetPage();
            HeadingReports.Clear();
            Fail = page;
            FailureSequence.BeginPage(page != null ? page.Pointer : IntPtr.Zero);
        }

        internal static void FailureSequenceStarted(CellMenu.CM_PageExpeditionFail page, Il2CppSystem.Collections.IEnumerator sequence)
        {
            // Without both the page and the coroutine there is nothing to bind, so the call is
            // ignored.
            if (page == null || sequence == null)
                return;
            FailureSequence.BindSequence(page.Pointer, sequence.Pointer);
        }

        internal static void FailureSequenceFinished(CellMenu.CM_PageExpeditionFail page, nint sequence)
        {
            if (page == null)
                return;
            FailureSequence.MarkFinished(page.Pointer, sequence);
        }

        // The success board is released only once the game's own reveal routines have completed.
        private static bool CompletionReady(Component page)
        {
            if (page == null)
                return false;

            // Readiness is rebound to this page first. Once it reports Ready, the call returns
            // early without building evidence or logging.
            Readiness.Bind(page.Pointer);
            if (Readiness.Ready)
                return true;

            BlinkCompletionLedger ledger = CompletionTargets.Ledger;
            // Three of the five evidence flags come from Artwork > 0. For example, with Artwork =
            // 0 they are all false, and only NamesReady and ArtworkReady come from the ledger
            // itself.
            CompletionEvidence evidence = new CompletionEvidence(ledger.Artwork > 0, ledger.NamesReady, ledger.Artwork > 0, ledger.ArtworkReady, ledger.Artwork > 0);
            bool ready = Readiness.Observe(evidence);
            string state = $"completed={ledger.Completed}/{ledger.Count}, names={ledger.Names}, artwork={ledger.Artwork}, required={ledger.Required}, unscheduled={ledger.Unscheduled}, aborted={ledger.Aborted}, ready={ready}";
            // A summary is logged only when its text changes, so repeated polls with the same
            // counts add nothing to the log.
            if (state != _completionState)
            {
                _completionState = state;
                Plugin.Logger?.LogInfo((object)("[DIAG] success native reveal: " + state));
            }
            // The release line is keyed per page, so it is logged only once even though later
            // calls keep returning true.
            if (ready && HeadingReports.Add("success-board-released"))
                Plugin.Logger?.LogInfo((object)"[DIAG] success board released after the game's sector BlinkIn routines completed; no timeout or alpha threshold bypass.");
            return ready;
        }
    }
}
