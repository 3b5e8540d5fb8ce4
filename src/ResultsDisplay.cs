/*
 * Keeps every piece of static state for placing a settlement board on the retained expedition
 * success and failure pages, and writes the settlement archive for whichever of those pages is
 * live. ResetPlacement drops one placement but keeps the guest-list scroll when the same page is
 * placed again. ForgetPage clears the wider per-page memory, including the scroll owner, so the
 * next reset treats the page as new. Pointer input comes from the page's own cursor, projected
 * through a proven camera into top-down window coordinates, or else from the physical mouse. The
 * pointer is sampled at most once per frame and the button state once per frame, so the press-edge
 * tracking in _pressDown advances only once per frame.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Puts the settlement board on the retained success-completion and
    /// failure pages, and writes the settlement archive for them.
    /// </summary>
    internal static partial class ResultsDisplay
    {
        /// <summary>The successful-extraction screen.</summary>
        internal static CM_PageExpeditionSuccess Success;

        /// <summary>The failure screen.</summary>
        internal static CM_PageExpeditionFail Fail;

        /// <summary>
        /// The current placement's content and grid; ResetPlacement clears both, and _grid.Rows is
        /// read first to carry the scroll over.
        /// </summary>
        private static TableContent _content;
        private static PanelGrid _grid;
        private static LayoutRect _origin;
        /// <summary>
        /// The board's last hit rectangle and whether it and the scroll area may be used; ClearHit
        /// and InvalidateHitForRepaint clear all four.
        /// </summary>
        private static LayoutRect _hitRect;
        private static bool _hitSucceeded;
        private static bool _hitValid;
        private static bool _scrollValid;
        /// <summary>
        /// The page the current placement stands on; ResetPlacement hands it to _scrollOwner before
        /// clearing it.
        /// </summary>
        private static Component _page;
        private static bool _succeeded;
        private static bool _loggedError;
        private static bool _loggedDraw;
        private static bool _loggedHidden;
        private static bool _loggedMeasure;

        /// <summary>
        /// The page and evidence of the client slot; ForgetPage clears both together with
        /// _slotFrame.
        /// </summary>
        private static IntPtr _slotPage;
        private static ResultClientSlotEvidence _slot;
        private const float VanillaHideGrace = 3f;
        private static int _vanillaRefusals;
        private static bool _appliedSuccessBlocks;
        private static bool _appliedPrisonerReports;
        private static bool _appliedFailBlocks;

        /// <summary>Anything at all reached the Success page's own
        /// children this session, whether a fork block OR prisoner rows.</summary>
        private static bool _appliedAny;

        private const float MessageGap = 16f;
        private const float MinimumGuestStripHeight = 96f; // v1.19.181 parity: short, ordinary guest lists are not denied a roomy strip

        /// <summary>Rendered slack between the measured footer and the
        /// waiting line, added to the reservation of a board fitted into
        /// the band this mod measured.</summary>
        internal const float BoardSlack = 2f;

        /// <summary>The settlement archive could not be written for a
        /// result page; the error is logged only once.</summary>
        private static bool _loggedArchiveError;

        /// <summary>How many guest rows the scrolled list showed. Kept
        /// across a placement reset while the page stays the same
        /// (ResetPlacement).</summary>
        private static int _scrollVisible;
        /// <summary>
        /// The scroll plate and the page that owned the scroll at the last reset; both are dropped
        /// when a reset moves to a different page.
        /// </summary>
        private static float _scrollPlate;
        private static Component _scrollOwner;

        /// <summary>Which page node the held opaque plate was measured on
        /// and how opaque it last was.</summary>
        private static IntPtr _holdPage;
        /// <summary>
        /// The held board rectangle and whether it is valid; ForgetPage clears them with _holdPage.
        /// </summary>
        private static bool _holdValid;
        private static LayoutRect _holdBoard;
        private static float _holdOpacity;
        /// <summary>
        /// Cleared to zero by ForgetPage along with the rest of the per-page memory.
        /// </summary>
        private static IntPtr _attachedPage;

        /// <summary>True while the board is standing under the pre-reveal
        /// HOLD rather than a measured success/failure fit.</summary>
        private static bool _earlyBoard;

        /// <summary>True while the completion board is painted on the
        /// fixed-position fallback panel rather than the re-seated one.</summary>
        private static bool _placedOnFallback;

        /// <summary>How many times this page has already been re-seated on
        /// the fixed fallback because its live footer never validated.</summary>
        private static int _fallbackRecoveries;

        /// <summary>Where this page's last measured ink band was fitted
        /// and the icon row it was fitted beneath, so a probe frame can
        /// compare rather than assume.</summary>
        private static BoardStrip _holdStrip;

        /// <summary>True once the completion-board layout needs its
        /// re-seat. _relayoutReason is diagnostic only.</summary>
        private static bool _relayoutPending;

        /// <summary>How many probe frames this placement has spent and how
        /// many it was given.</summary>
        private static int _columnProbes;
        /// <summary>
        /// Upper bound for _columnProbes.
        /// </summary>
        private const int MaximumColumnProbes = 2;

        /// <summary>True once this completion screen's own enumeration has
        /// found a component rectangle with nonzero serialized size, so an
        /// all-zero measurement is classified against real evidence of the
        /// page rather than a first sample.</summary>
        private static bool _finalMeasurable;
        /// <summary>
        /// Reset with _finalMeasurable by ForgetPage; _finalUndrawn is also part of the
        /// completion-part signature and is logged as laidOut.
        /// </summary>
        private static bool _finalEverMeasurable;
        private static int _finalUndrawn;
        /// <summary>
        /// Reset by ForgetPage together with RevealClock.
        /// </summary>
        private static int _revealObservations;

        /// <summary>How many distinct component-rectangle signatures of a
        /// completion page are allowed in the log.</summary>
        internal const int CompletionPartReportLines = 3;

        /// <summary>How many component-rectangle signatures have been
        /// reported this result.</summary>
        private static int _completionPartLines;

        /// <summary>Consecutive final placements whose footer band did not
        /// validate.</summary>
        private static int _strictMisses;

        /// <summary>True when the completion board stands at the hold
        /// spot.</summary>
        private static bool _fallbackPlaced;

        /// <summary>Consecutive ticks the board at the hold spot could find
        /// no footer text. Reset whenever the footer text comes back.</summary>
        private static int _fallbackMisses;

        /// <summary>
        /// Whether a fixed draw plan is in use, and that plan; both ResetPlacement and ForgetPage
        /// set them back to false and None.
        /// </summary>
        private static bool _fixedPlaced;
        private static ResultFixedDrawPlan _fixedPlan;
        /// <summary>
        /// Passed with _forcedOutcomePending to ResultReportPolicy.OncePerPage when ArchiveScreen
        /// decides whether to warn about an empty roster.
        /// </summary>
        internal static bool Forced;
        private static bool _forcedOutcomePending;
        /// <summary>
        /// Rectangles, pending flags and screen size recorded for the chrome toggle and header;
        /// ForgetPage hands their clearing to ForgetChrome.
        /// </summary>
        private static LayoutRect _chromeToggleRect;
        private static LayoutRect _chromeBoardRect;
        private static bool _chromeToggleValid;
        private static int _chromeScreenWidth;
        private static int _chromeScreenHeight;
        private static LayoutRect _chromeHeaderRect;
        private static bool _chromeHeaderPending;
        private static bool _chromeTogglePending;
        private static bool _chromeToggleHides;
        private static ResultChromeVisual _chromeToggleVisual;
        private static ResultChromeAnchor _chromeAnchor;
        /// <summary>
        /// Pointer and press bookkeeping; SamplePressUncached updates _pressDown on each fresh
        /// sample so the next frame can detect an edge.
        /// </summary>
        private static bool _pointerSessionValid;
        private static bool _pressDown;
        private static ResultPressOwnership _pressOwned;
        private static uint _pointerReportGeneration;
        private static int _pointerFailures;
        /// <summary>
        /// Cap on pointer reports.
        /// </summary>
        private const int PointerReportLimit = 6;
        /// <summary>
        /// Lazily built IMGUI styles for the chrome toggle, title and hint text.
        /// </summary>
        private static GUIStyle _toggleStyle;
        private static GUIStyle _titleStyle;
        private static GUIStyle _hintStyle;
        private static bool _loggedChromeDraw;
        private static bool _loggedChromeInput;
        private const int PressProbeReports = 4;
        private static int _chromePressProbes;
        private static int _safeFrames;
        private static LayoutRect _safePlate;
        /// <summary>
        /// Whether a board is placed and for which outcome; EarlyBoardStanding reads both, and
        /// ResetPlacement clears both with the resolution retry state.
        /// </summary>
        private static bool _placed;
        private static int _resolutionWidth;
        private static int _resolutionHeight;
        private static float _resolutionRetryAt;
        private static bool _placedSucceeded;
        private static bool _loggedNativeScroll;
        /// <summary>
        /// Completion state text and settlement generation.
        /// </summary>
        private static string _completionState;
        private static int _settlementGeneration;
        /// <summary>
        /// Five, the same number of header and icon parts that IconRowBottom reads.
        /// </summary>
        private const int CompletionParts = 5;
        private const float AwayY = 6000f;

        /// <summary>
        /// Writes the settlement archive for the result page of the given
        /// outcome, when that page is live and there are player counters
        /// to record.
        /// </summary>
        private static void ArchiveScreen(bool succeeded)
        {
            // Any exception is logged only once through _loggedArchiveError and then swallowed, so
            // a failing save never reaches the caller.
            try
            {
                // A page is used only when it matches the requested outcome and is active in the
                // hierarchy, so an inactive or absent page records nothing.
                Component page = null;
                if (succeeded && Success != null && Success.gameObject.activeInHierarchy)
                    page = Success;
                else if (!succeeded && Fail != null && Fail.gameObject.activeInHierarchy)
                    page = Fail;
                if (page == null)
                    return;
                // The report comes from the player counters retained for this outcome.
                ImpactReport report = BuildReport(succeeded);
                // With no entries nothing is saved, and the warning is rate-limited by OncePerPage
                // on the "archive-empty-roster" key.
                if (report.Entries.Count == 0)
                {
                    if (ResultReportPolicy.OncePerPage(HeadingReports, "archive-empty-roster", Forced, _forcedOutcomePending))
                        Plugin.Logger?.LogWarning("[DIAG] settlement archive held back: no retained player counters for this hidden screen, so nothing is recorded.");
                    return;
                }
                // The board layout is built from the same report that is saved beside it.
                ImpactBoardLayout layout = ImpactBoard.Build(report, true, succeeded);
                // The save is stamped with the current CombatSync generation and the HostProven
                // result.
                ResultsSaver.Save(page, succeeded, layout, report, CombatSync.Generation, HostProven());
            }
            catch (Exception error)
            {
                // Only the first failure is logged; later failures are silent until the flag is
                // cleared.
                if (!_loggedArchiveError)
                {
                    _loggedArchiveError = true;
                    Plugin.Logger?.LogError("[DIAG] the settlement archive could not be written for a hidden result page: " + error);
                }
            }
        }

        /// <summary>
        /// Drops the current placement. The scroll position survives when
        /// the same page is placed again.
        /// </summary>
        private static void ResetPlacement()
        {
            // The page and row count are captured before the fields are cleared, because the
            // scroll offset below is computed from them.
            Component previous = _page;
            // With no grid the row count is zero.
            int rows = _grid != null ? _grid.Rows : 0;
            _resolutionWidth = _resolutionHeight = 0;
            _resolutionRetryAt = 0f;
            _grid = null;
            _content = null;
            _page = null;
            _succeeded = false;
            _placed = false;
            _placedSucceeded = false;
            // NaN marks the drawn floor as unknown.
            _drawnFloorCompletion = float.NaN;
            _fixedPlaced = false;
            _fixedPlan = ResultFixedDrawPlan.None;
            // samePage is true only when the page dropped now is the one recorded as _scrollOwner
            // by the previous reset, that is, the same page is being laid out again.
            bool samePage = _scrollOwner != null && ReferenceEquals(_scrollOwner, previous);
            // The offset is recomputed with a minimum of 1 and a page step of one less than the
            // visible rows: 8 visible rows give a step of 7, and 0 or 1 give a step of 1.
            _scrollFirst = ResultsScroll.OffsetAfterReset(_scrollFirst, samePage, rows, 1, Math.Max(1, _scrollVisible - 1));
            // A different page starts with no remembered visible-row count or plate.
            if (!samePage)
            {
                _scrollVisible = 0;
                _scrollPlate = 0f;
            }
            // Recording the dropped page here is what lets the next reset recognise the same page.
            _scrollOwner = previous;
            // The scroll latch is forgotten on every reset, whether or not the page is the same.
            _scrollLatch.Forget();
        }

        /// <summary>
        /// Whether the early board is still standing on the page it was
        /// held on, for the same outcome.
        /// </summary>
        private static bool EarlyBoardStanding(bool succeeded, out IntPtr pagePointer)
        {
            // The out value is always the held page pointer, even when the board is not standing.
            pagePointer = _holdPage;
            bool active;
            try
            {
                // A throw while reading the page's active state counts as inactive.
                active = _page != null && _page.gameObject.activeInHierarchy;
            }
            catch
            {
                active = false;
            }
            // Zero when there is no page, so it can only match a hold pointer that is also zero.
            IntPtr current = _page != null ? _page.Pointer : IntPtr.Zero;
            // ResultEarlyBoardPolicy decides, given the early flag, whether a board is placed,
            // whether the page is the held one, whether the outcome matches, whether the page is
            // active and whether grid and content exist.
            return ResultEarlyBoardPolicy.KeepsStanding(_earlyBoard, _placed, ResultVisibility.SamePage(_holdPage, current), _placedSucceeded == succeeded, active, _grid != null, _content != null);
        }

        /// <summary>
        /// Full hit reset, including the hit frame.
        /// </summary>
        private static void ClearHit()
        {
            _hitRect = default(LayoutRect);
            _hitValid = false;
            _scrollValid = false;
            _hitSucceeded = false;
            _hitFrame = -1;
        }

        /// <summary>
        /// Same as ClearHit except that _hitFrame is kept, so the frame of the last hit survives a
        /// repaint invalidation.
        /// </summary>
        private static void InvalidateHitForRepaint()
        {
            _hitRect = default(LayoutRect);
            _hitValid = false;
            _scrollValid = false;
            _hitSucceeded = false;
        }

        /// <summary>True once the completion readiness probes report the
        /// reveal finished.</summary>
        private static bool RevealFinished
        {
            get
            {
                // Read fresh on each access; nothing is cached here.
                return Readiness.Ready;
            }
        }

        private static void ForgetPage()
        {
            // Clears memory that ResetPlacement keeps. It does not clear _grid, _content or _page,
            // which belong to the placement.
            _holdPage = IntPtr.Zero;
            _holdValid = false;
            _holdBoard = default(LayoutRect);
            _holdOpacity = 0f;
            // With no scroll owner, the next ResetPlacement sees a different page and clears the
            // scroll row count and plate.
            _scrollOwner = null;
            ResetWheel();
            Footer.Forget();
            Title.Forget();
            FailureLayoutTitle.Forget();
            Completion.Forget();
            FailureSequence.Forget();
            Retry.Forget();
            SuccessNoFooter.Forget();
            FailureNoFooter.Forget();
            ClientWall.Forget();
            _slotFrame = -1;
            _slotPage = IntPtr.Zero;
            _slot = default(ResultClientSlotEvidence);
            _holdStrip = default(BoardStrip);
            Drift.Forget();
            _placedOnFallback = false;
            _fallbackRecoveries = 0;
            // NaN marks the board floor as unmeasured.
            _boardFloor = float.NaN;
            FinalLayout.Forget();
            _finalMeasurable = false;
            _finalEverMeasurable = false;
            _finalUndrawn = 0;
            _finalFirstFrame = -1;
            _revealObservations = 0;
            RevealClock.Forget();
            // The signature is never empty once built, because it always contains '#', so the
            // first report after this always counts as a new step.
            _completionPartSignature = string.Empty;
            // This gives the next page a fresh allowance of CompletionPartReportLines log lines.
            _completionPartLines = 0;
            _widthProbe = float.NaN;
            _columnProbes = 0;
            _attachedPage = IntPtr.Zero;
            _earlyBoard = false;
            _spaceReported = string.Empty;
            _failureWallFirstFrame = -1;
            _strictMisses = 0;
            _fallbackPlaced = false;
            _fallbackOpacity = 1f;
            _fallbackMisses = 0;
            _fallbackFloorScale = 1f;
            _iconRowBottom = float.NaN;
            // ClearHit also sets _hitFrame back to -1.
            ClearHit();
            Readiness.Forget();
            _iconRowBottom = float.NaN;
            _loggedDraw = false;
            _relayoutPending = false;
            _relayoutReason = string.Empty;
            _fixedPlaced = false;
            _fixedPlan = ResultFixedDrawPlan.None;
            // Chrome state is cleared last through ForgetChrome.
            ForgetChrome();
        }

        /// <summary>
        /// The bottom edge of the success page's sector header and icon
        /// rows, or NaN when the page is not a success page or cannot be
        /// measured.
        /// </summary>
        private static float IconRowBottom(Component page, bool revealFinished, bool contentSettled)
        {
            try
            {
                // TryCast yields null on a failure page, so failure pages always get NaN.
                CM_PageExpeditionSuccess success = page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
                if (success == null)
                    return float.NaN;
                // The header and every icon row are measured, so the
                // reserve clears the last of them rather than the first.
                float reserved;
                int deepest;
                // The header and the four icon parts are passed in header-first order with the
                // reveal and settled flags; CompletionFinalBounds.Placed returns the reserved
                // bottom, and the other out value is discarded.
                reserved = CompletionFinalBounds.Placed(new List<CompletionPart>
                {
                    Read(success.m_sectorHeader), Read(success.m_sectorIconMain), Read(success.m_sectorIconSecond), Read(success.m_sectorIconThird), Read(success.m_sectorIconAllCompleted),
                }, revealFinished, contentSettled, out _, out deepest);
                return reserved;
            }
            catch
            {
                // Any exception while reading the parts also gives NaN, so callers must treat NaN
                // as unmeasurable.
                return float.NaN;
            }
        }

        /// <summary>
        /// Logs the measured pieces of a completion page's header stack,
        /// each flagged content-derived or container
        /// (CompletionFinalBounds.Describe). Diagnostic only.
        /// </summary>
        private static void ReportCompletionParts(List<CompletionPart> parts, float completion, int deepest, bool contentSettled)
        {
            // A null or empty part list logs nothing and leaves the signature unchanged.
            if (parts == null || parts.Count == 0)
                return;
            // Only a STEP is reported: the band, the deepest part, the
            // reveal state and the laid-out count.
            string signature = (float.IsFinite(completion) ? completion.ToString("0") : "unmeasured") + "#" + deepest + "#" + RevealFinished + "#" + _finalUndrawn;
            // An unchanged step returns before the counter is touched, so repeated frames do not
            // use up the allowance.
            if (signature == _completionPartSignature)
                return;
            // The signature is stored even when the allowance is spent, so later identical steps
            // stay quiet.
            _completionPartSignature = signature;
            if (_completionPartLines >= CompletionPartReportLines)
                return;
            // The counter rises before the logger check, so a missing logger still uses up a line.
            _completionPartLines++;
            System.Text.StringBuilder line = new System.Text.StringBuilder(256);
            for (int i = 0; i < parts.Count; i++)
            {
                // Parts beyond the known names are labelled part0, part1 and so on by index.
                string name = i < CompletionNames.Length ? CompletionNames[i] : "part" + i;
                if (line.Length > 0)
                    line.Append(" | ");
                line.Append(CompletionFinalBounds.Describe(parts[i], name, RevealFinished, contentSettled));
            }
            ManualLogSource logger = Plugin.Logger;
            if (logger == null)
                return;
            // A deepest index outside CompletionNames is printed as "none".
            logger.LogInfo("[DIAG] success completion parts (" + _completionPartLines + " of at most " + CompletionPartReportLines + " this page): " + line + " ; band=" + (float.IsFinite(completion) ? completion.ToString("0") : "unmeasured") + ", deepest=" + (deepest >= 0 && deepest < CompletionNames.Length ? CompletionNames[deepest] : "none") + ", laidOut=" + _finalUndrawn + ", revealFinished=" + RevealFinished.ToString().ToLowerInvariant() + "; source=content means every child of that part was enumerated, nothing under it is switched off and at least one child really drew, so the band uses the pixels it draws instead of a container rectangle that may reserve blank space.");
        }

        /// <summary>
        /// The top edge on screen of the visible text under the page's
        /// retained `m_btnLeaveExpedition`. When no text under the button
        /// counts, the button's own rectangle is used instead
        /// (ResultBoundSource.FooterTextControl).
        /// </summary>
        private static float FooterTextTop(Component page, out ResultBoundSource source)
        {
            // The source stays None unless a footer text or the button itself is measured.
            source = ResultBoundSource.None;
            try
            {
                // Only success pages have this button; any other page or a missing button gives
                // NaN.
                CM_PageExpeditionSuccess success = page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
                if (success == null || success.m_btnLeaveExpedition == null)
                    return float.NaN;
                float best = float.NaN;
                // Inactive children are included in the search, so each text's activity is checked
                // on its own below.
                foreach (TMPro.TextMeshPro text in success.m_btnLeaveExpedition.GetComponentsInChildren<TMPro.TextMeshPro>(true))
                {
                    if (text == null)
                        continue;
                    bool active;
                    try
                    {
                        // A text whose active state cannot be read is skipped rather than ending
                        // the search.
                        active = text.gameObject.activeInHierarchy;
                    }
                    catch
                    {
                        continue;
                    }
                    LayoutRect footer;
                    // A text counts only when ResultFooterTextPolicy accepts its activity and
                    // alpha and its screen rectangle can be read; ResultsRegion.HighestTop
                    // combines its top with the best so far, starting from NaN.
                    if (ResultFooterTextPolicy.Counts(active, HeadingAlpha(text)) && TryScreenRect(text, out footer))
                        best = ResultsRegion.HighestTop(footer.Y, best);
                }
                // A finite value means at least one footer text counted.
                if (float.IsFinite(best))
                {
                    source = ResultBoundSource.FooterText;
                    return best;
                }
                // With no countable text, the button's own rectangle top is used and the source is
                // marked FooterTextControl.
                if (TryScreenRect(success.m_btnLeaveExpedition, out LayoutRect control))
                {
                    source = ResultBoundSource.FooterTextControl;
                    return control.Y;
                }
                return float.NaN;
            }
            catch
            {
                return float.NaN;
            }
        }

        private static void ReportBand(string where, ResultsBand band, float iconRow, float footerText, float floor)
        {
            // The band is logged only the first time HeadingReports accepts the "band-" key for
            // this place.
            if (!HeadingReports.Add("band-" + where))
                return;
            ManualLogSource logger = Plugin.Logger;
            // When the band does not fit, top, bottom and room are printed as unmeasurable instead
            // of numbers.
            logger?.LogInfo("[DIAG] " + where + " band: top=" + (band.Fits ? band.Top.ToString("0") : "unmeasurable") + " (source=" + ResultsBounds.Name(band.TopSource) + ", iconRow=" + (float.IsFinite(iconRow) ? iconRow.ToString("0") : "unmeasurable") + "), " + "bottom=" + (band.Fits ? band.Bottom.ToString("0") : "unmeasurable") + " (source=" + ResultsBounds.Name(band.BottomSource) + ", waitingText=" + (float.IsFinite(footerText) ? footerText.ToString("0") : "unmeasurable") + "), " + "room=" + (band.Fits ? band.Height.ToString("0") : "unmeasurable") + "px, clearance=" + ResultsBounds.Clearance(Screen.height).ToString("0.#") + "px, clamped=" + band.Clamped.ToString().ToLowerInvariant() + ", " + "boardFloor=" + floor.ToString("0") + "px, screen=" + Screen.width + "x" + Screen.height + ", role=" + ResultPageRolePolicy.Name(Role()) + "; the board hangs from the top edge and is fitted into the room below it.");
        }


        /// <summary>Drops the current placement so the board is laid out
        /// again.</summary>
        internal static void Invalidate()
        {
            // The scroll survives this reset if the same page is placed again; retry state is
            // dropped and the chrome places are laid out again.
            ResetPlacement();
            Retry.Forget();
            ChromePlaces.Relayout();
        }

        private static float ChromeHeader()
        {
            // If the screen size cannot be read, the header height for 1920x1080 is used.
            try
            {
                return ResultChromeMetrics.For(Screen.width, Screen.height).HeaderHeight;
            }
            catch
            {
                return ResultChromeMetrics.For(1920f, 1080f).HeaderHeight;
            }
        }

        private static ResultChromeMetrics ChromeMetrics()
        {
            // Same 1920x1080 fallback as ChromeHeader, but returns the whole metrics.
            try
            {
                return ResultChromeMetrics.For(Screen.width, Screen.height);
            }
            catch
            {
                return ResultChromeMetrics.For(1920f, 1080f);
            }
        }

        private static bool ResultsPage()
        {
            // True only in the two expedition result states.
            eGameStateName state = GameStateManager.CurrentStateName;
            return state == eGameStateName.ExpeditionFail || state == eGameStateName.ExpeditionSuccess;
        }

        /// <summary>The pointer in window coordinates for this frame, when
        /// it is known and inside the window.</summary>
        private static bool ChromePointer(out float x, out float y)
        {
            x = float.NaN;
            y = float.NaN;
            // Makes sure this frame's pointer sample exists before it is read.
            EnsurePointer();
            if (!_pointer.Valid)
                return false;
            x = _pointer.X;
            y = _pointer.Y;
            // The edges count as inside: x may equal Screen.width and y may equal Screen.height.
            return x >= 0f && y >= 0f && x <= Screen.width && y <= Screen.height;
        }

        private static void EnsurePointer()
        {
            int frame;
            try
            {
                // If the frame count cannot be read, no new sample is taken and the last one stays
                // in _pointer.
                frame = Time.frameCount;
            }
            catch
            {
                frame = -1;
            }
            // When PointerFrame.Claim refuses this frame, the sample already taken stays in use,
            // so projection runs at most once per claimed frame.
            if (frame < 0 || !PointerFrame.Claim(frame))
                return;
            try
            {
                _pointer = SamplePagePointer();
            }
            catch
            {
                // On a throw the claim is released so a later call can try again; _pointer keeps
                // its older value.
                PointerFrame.Forget();
            }
        }

        /// <summary>
        /// Projects the page's own cursor through the page's camera into
        /// window coordinates, falling back to the physical mouse when that
        /// cannot be proven.
        /// </summary>
        private static ResultPointerSample SamplePagePointer()
        {
            Component page = ChromePage();
            // Without a live page the sample is invalid outright; the physical mouse is not tried.
            if (page == null)
                return ResultPointerSample.Invalid(ResultPointerSource.PageCursor, "no live result page");
            CM_PageBase menu;
            try
            {
                menu = page.TryCast<CM_PageBase>();
            }
            catch
            {
                menu = null;
            }
            // Likewise for a page that is not a CM_PageBase.
            if (menu == null)
                return ResultPointerSample.Invalid(ResultPointerSource.PageCursor, "the page is not a CM_PageBase");
            Camera camera = PointerCamera(page);
            // From here on, each failure falls back to the physical mouse and records why.
            if (camera == null)
                return FallBackToPhysical("no camera proved for this page");
            Vector3 world;
            string note;
            // The native cursor's world position is preferred; CursorWorldPosition is the second
            // choice.
            if (NativeCursorWorld(menu, out world))
            {
                note = "native-cursor";
            }
            else
            {
                note = "page-cursor";
                try
                {
                    world = menu.CursorWorldPosition;
                }
                catch (Exception error)
                {
                    return FallBackToPhysical("CursorWorldPosition threw: " + error.Message);
                }
            }
            Vector3 projected;
            try
            {
                projected = camera.WorldToScreenPoint(world);
            }
            catch (Exception error)
            {
                return FallBackToPhysical("the projection threw: " + error.Message);
            }
            // wholeWindow is set only when the camera's pixel rectangle covers the window.
            ResultPointerViewport viewport = PointerViewport(camera, out bool wholeWindow);
            // A projection that cannot be mapped into the window falls back with the reason that
            // ResultPointerSpace gives.
            if (!ResultPointerSpace.TryWindow(viewport, projected.x, projected.y, projected.z, out float x, out float y, out string why))
                return FallBackToPhysical(why);
            // Even a mapped point is rejected unless the camera's viewport is the whole window.
            if (!wholeWindow)
                return FallBackToPhysical("the page's camera does not prove this window's raster (" + viewport.Describe() + ")");
            // The note is set here only on success; FallBackToPhysical writes its own note.
            _pointerNote = note;
            return new ResultPointerSample(true, x, y, ResultPointerSource.PageCursor, string.Empty);
        }

        private static bool NativeCursorWorld(CM_PageBase menu, out Vector3 world)
        {
            world = default(Vector3);
            try
            {
                CM_Cursor cursor = menu.m_cursor;
                if (cursor == null)
                    return false;
                try
                {
                    // If IsVisible throws, the check is skipped and the cursor is still used;
                    // IsLocal below is handled the same way.
                    if (!cursor.IsVisible)
                        return false;
                }
                catch
                {
                }
                try
                {
                    if (!cursor.IsLocal)
                        return false;
                }
                catch
                {
                }
                Transform trans;
                try
                {
                    trans = cursor.m_trans;
                }
                catch
                {
                    trans = null;
                }
                // The transform position is tried before WorldPos.
                if (trans != null)
                {
                    Vector3 position = trans.position;
                    // The position must be finite and farther than 0.01 units from the origin
                    // (squared length above 0.0001), so a zeroed position is refused.
                    if (float.IsFinite(position.x) && float.IsFinite(position.y) && float.IsFinite(position.z) && position.sqrMagnitude > 0.0001f)
                    {
                        world = position;
                        return true;
                    }
                }
                Vector3 cursorWorld = cursor.WorldPos;
                if (float.IsFinite(cursorWorld.x) && float.IsFinite(cursorWorld.y) && float.IsFinite(cursorWorld.z) && cursorWorld.sqrMagnitude > 0.0001f)
                {
                    world = cursorWorld;
                    return true;
                }
            }
            catch
            {
            }
            // Any throw, or both positions being unusable, reports no native cursor.
            return false;
        }

        private static ResultPointerViewport PointerViewport(Camera camera, out bool wholeWindow)
        {
            wholeWindow = false;
            try
            {
                // With no camera the window itself is treated as the viewport, and it counts as
                // whole.
                if (camera == null)
                {
                    wholeWindow = true;
                    return new ResultPointerViewport(Screen.width, Screen.height, 0f, 0f, Screen.width, Screen.height, Screen.width, Screen.height);
                }
                // A camera drawing into a texture gets NaN camera dimensions and wholeWindow stays
                // false, so SamplePagePointer falls back to the physical mouse.
                if (camera.targetTexture != null)
                    return new ResultPointerViewport(float.NaN, float.NaN, 0f, 0f, Screen.width, Screen.height, Screen.width, Screen.height);
                Rect pixels = camera.pixelRect;
                ResultPointerViewport viewport = new ResultPointerViewport(camera.pixelWidth, camera.pixelHeight, pixels.x, pixels.y, pixels.width, pixels.height, Screen.width, Screen.height);
                // ResultPointerViewport.Whole decides whether the pixel rectangle covers the
                // window.
                wholeWindow = viewport.Whole;
                return viewport;
            }
            catch
            {
                // On any throw the viewport is built the same way as for a texture target and is
                // not whole.
                return new ResultPointerViewport(float.NaN, float.NaN, 0f, 0f, Screen.width, Screen.height, Screen.width, Screen.height);
            }
        }

        private static Camera PointerCamera(Component page)
        {
            try
            {
                // Cameras are tried in order: the page GUI layer's menu camera, PageCamera, the
                // static CM_PageBase.Camera, then Camera.main; the first active and enabled one
                // wins.
                CM_PageBase menu = page != null ? page.TryCast<CM_PageBase>() : null;
                Camera menuCamera = menu != null && menu.m_guiLayer != null && menu.m_guiLayer.m_menuCamera != null ? menu.m_guiLayer.m_menuCamera.m_camera : null;
                if (Usable(menuCamera))
                    return menuCamera;
            }
            catch
            {
            }
            try
            {
                Camera pageCamera = PageCamera(page, out _);
                if (Usable(pageCamera))
                    return pageCamera;
            }
            catch
            {
            }
            try
            {
                if (Usable(CM_PageBase.Camera))
                    return CM_PageBase.Camera;
            }
            catch
            {
            }
            try
            {
                if (Usable(Camera.main))
                    return Camera.main;
            }
            catch
            {
            }
            // Null only when no candidate is active and enabled.
            return null;
        }

        private static bool Usable(Camera camera)
        {
            try
            {
                // A destroyed or unreadable camera counts as unusable.
                return camera != null && camera.isActiveAndEnabled;
            }
            catch
            {
                return false;
            }
        }

        private static ResultPointerSample FallBackToPhysical(string why)
        {
            // The reason is kept in _pointerNote whether or not the physical sample succeeds.
            _pointerNote = "physical-fallback: " + why;
            try
            {
                Vector3 mouse = Input.mousePosition;
                if (!float.IsFinite(mouse.x) || !float.IsFinite(mouse.y))
                    return ResultPointerSample.Invalid(ResultPointerSource.PhysicalMouse, _pointerNote);
                float x = mouse.x;
                // Input.mousePosition counts y from the bottom, so it is flipped to top-down: with
                // a height of 1080, mouse.y 1000 becomes y 80.
                float y = Screen.height - mouse.y;
                // A mouse outside the window gives an invalid sample.
                if (x < 0f || y < 0f || x > Screen.width || y > Screen.height)
                    return ResultPointerSample.Invalid(ResultPointerSource.PhysicalMouse, _pointerNote + "; outside the window");
                // A valid physical sample still carries the fallback reason.
                return new ResultPointerSample(true, x, y, ResultPointerSource.PhysicalMouse, why);
            }
            catch (Exception error)
            {
                return ResultPointerSample.Invalid(ResultPointerSource.PhysicalMouse, _pointerNote + ": " + error.Message);
            }
        }

        private static ResultPressFrame SamplePress()
        {
            int frame = Time.frameCount;
            // Cached per frame because each fresh sample moves _pressDown forward; sampling twice
            // in one frame would make the second call see no change.
            if (frame == _pressFrame)
                return _pressFrameValue;
            ResultPressFrame press = SamplePressUncached();
            _pressFrame = frame;
            _pressFrameValue = press;
            return press;
        }

        private static ResultPressFrame SamplePressUncached()
        {
            Component page = ChromePage();
            CM_PageBase menu;
            try
            {
                menu = page != null ? page.TryCast<CM_PageBase>() : null;
            }
            catch
            {
                menu = null;
            }
            if (menu != null)
            {
                try
                {
                    // The page's main button state is preferred; the previous state is passed so
                    // ResultPressFrame can tell a new press from a held one.
                    bool down = menu.MainButtonStatus;
                    ResultPressFrame press = ResultPressFrame.Of(true, down, _pressDown, ResultPressSource.Page);
                    _pressDown = down;
                    _pressSource = ResultPressSource.Page;
                    return press;
                }
                catch
                {
                }
            }
            // If the page cannot be read, the physical left mouse button is used instead.
            try
            {
                bool down = Input.GetMouseButton(0);
                ResultPressFrame press = ResultPressFrame.Of(true, down, _pressDown, ResultPressSource.Physical);
                _pressDown = down;
                _pressSource = ResultPressSource.Physical;
                return press;
            }
            catch
            {
                // If both sources fail the frame is Unavailable, and _pressDown keeps its last
                // value.
                _pressSource = ResultPressSource.None;
                return ResultPressFrame.Unavailable;
            }
        }

        private static IntPtr ChromePagePointer()
        {
            try
            {
                Component page = ChromePage();
                // Zero when there is no chrome page or reading it throws.
                return page != null ? page.Pointer : IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private static bool PointerOverNative()
        {
            // An invalid pointer is never over a native control.
            if (!_pointer.Valid)
                return false;
            // True as soon as the pointer falls inside any rectangle in ChromeNative.
            for (int i = 0; i < ChromeNative.Count; i++)
            {
                if (ResultPointerHit.Inside(ChromeNative[i], _pointer.X, _pointer.Y))
                    return true;
            }
            return false;
        }
    }
}
