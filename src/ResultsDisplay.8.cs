/*
 * Builds the end-of-run combat results board and keeps it placed on the results page. Prepare
 * sizes a readable floor, measures placement room, builds an impact report from the tracked
 * players, saves it, and then tries a strict fit, a settlement gate and a fail-open safe-area
 * placement in that order. FitBoard, BoardGrid and NaturalSize pick a glyph size and build the
 * grid, which TryFit checks against the room before FinishPlacement records the result.
 * RefreshBoardData rebuilds the text of a placed board and re-fits only when the current grid can
 * no longer hold it. Miss counters, the fallback floor scale and frame markers are static and
 * persist between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameData;
using Globals;
using Il2CppInterop.Runtime;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel
{
    internal static partial class ResultsDisplay
    {
        /// <summary>
        /// Makes one attempt to place the board. Any step that cannot finish returns early after
        /// reporting why, leaving the miss counters, fallback scale and frame markers updated so
        /// that a later call continues from where this one stopped.
        /// </summary>
        private static void Prepare(Component page, bool succeeded)
        {
            // Gives _readableFloor and _boardFloor a provisional value before Placement runs,
            // using the split-tier row count. Both are computed again once the split decision is
            // known.
            _readableFloor = ResultsFontGrowth.MinimumBoardHeight(
                ImpactBoard.RowCount(true), HudTable.RowEm(6), Plugin.Density);
            _boardFloor = _readableFloor;
            // In the fixed layout no placement is measured, so placed stays false and room stays
            // 0.
            bool fixedLayout = FixedLayoutActive();
            bool placed = false;
            float room = 0f;
            BoardStrip strip = default;
            if (!fixedLayout)
            {
                placed = Placement(page, succeeded, out _, out room, out strip);
            }
            // Whether the kill columns are split is resolved before the grid exists, against the room
            // the placement measured.
            float fontEm = HudTable.RowEm(6);
            // The fixed layout always splits the kill tiers. Without a measured placement, NaN is
            // passed as the room, so the split decision has no measured room to work from.
            bool splitKillTiers = fixedLayout || ImpactBoard.SplitKillTiersFor(
                placed ? room : float.NaN,
                ResultsBandFit.EmPerGlyphPixel(Plugin.Density, fontEm));
            int boardRows = ImpactBoard.RowCount(splitKillTiers);
            // Both floors are recomputed with the row count that matches the chosen split.
            _readableFloor = ResultsFontGrowth.MinimumBoardHeight(
                boardRows, fontEm, Plugin.Density);
            // The board floor uses the drawable height inside the measured room only when that
            // room is finite and positive. Otherwise it falls back to the readable floor.
            _boardFloor = placed && float.IsFinite(room) && room > 0f
                ? ResultsFontGrowth.DrawableBoardHeight(boardRows, fontEm, Plugin.Density, room)
                : _readableFloor;
            // succeeded is passed through as countLoneSurvivor, so a lone survivor is only counted
            // on a successful run.
            ImpactReport report = BuildReport(succeeded);
            // With no retained player counters there is nothing to draw or save. The warning is
            // written only when ResultReportPolicy.OncePerPage allows it for this page.
            if (report.Entries.Count == 0)
            {
                if (ResultReportPolicy.OncePerPage(
                        HeadingReports, "empty-roster", Forced, _forcedOutcomePending))
                {
                    Plugin.Logger?.LogWarning($"[DIAG] result board waiting: no retained player counters.{(Forced ? " forcedByF8=true - this press is answered by this refusal line, never silence." : string.Empty)}");
                }
                // The refusal above answers a forced request, so the pending outcome is closed.
                if (Forced)
                {
                    _forcedOutcomePending = false;
                }
                return;
            }

            // The layout and report are saved before any placement is tried, so they are saved
            // whether or not the board ends up on screen.
            ImpactBoardLayout layout = ImpactBoard.Build(report, splitKillTiers, succeeded);
            ResultsSaver.Save(page, succeeded, layout, report, CombatSync.Generation, HostProven());

            TableContent content = new TableContent
            {
                Columns = layout.Columns,
                Text = layout.Text,
                Colors = Colors(layout, report),
                FieldSeparator = " / ",
                Dividers = Dividers(layout),
                Kinds = layout.Kinds,
                Figure = layout.Figure
            };
            // Reset here and set to true only on the fail-open path further down.
            _fallbackPlaced = false;

            if (fixedLayout)
            {
                // The fixed layout returns here whether it places or not. A refusal is reported
                // with a signature built from the screen size, font pixels and anchors.
                if (!PlaceFixedLayout(content, layout, report, succeeded, out string fixedReason))
                {
                    ReportHeldBack("prepare", "fixed-layout-refused", fixedReason,
                        FixedSignature(Screen.width, Screen.height, FixedFontPixels(),
                            FixedAnchorX(), FixedAnchorY(), 0f, 0f));
                }
                return;
            }

            // This default stays in refusal when placed is false, because the && short-circuits
            // and TryFit never runs to overwrite it.
            string refusal = $"reason=placement-refused,room=unmeasurable,source={strip.FooterSource}";
            // The decision combines the strict fit result, the misses spent so far and whether the
            // request was forced.
            ResultPlacementOutcome decision = ResultPlacementPolicy.Decide(
                placed && TryFit(content, layout, report, strip, room, succeeded, out refusal),
                _strictMisses,
                Forced);
            // A strict placement clears both miss counters and restores the fallback floor scale
            // and opacity to 1, so the next page starts fresh.
            if (decision == ResultPlacementOutcome.PlacedStrict)
            {
                _strictMisses = 0;
                _fallbackMisses = 0;
                _fallbackFloorScale = 1f;
                _fallbackOpacity = 1f;
                FinishPlacement(succeeded, strip);
                return;
            }
            // A miss is spent first, then the policy is asked again with a failed fit. While it
            // still answers Holding, the strict budget is not exhausted, so the call only reports
            // and waits.
            _strictMisses = ResultPlacementPolicy.Spend(_strictMisses);
            if (ResultPlacementPolicy.Decide(false, _strictMisses, Forced)
                == ResultPlacementOutcome.Holding)
            {
                ReportHeldBack("prepare",
                    placed ? "fit-refused" : "strip-refused",
                    refusal);
                return;
            }
            // Both helpers update shared state (the final-geometry frame marker and the reveal
            // clock), so they are evaluated on every call that reaches this point.
            int finalWaitFrames = FinalWaitFrames();
            bool revealStalled = RevealStalled(out float revealStalledSeconds, out float revealLimitSeconds);
            // The gate decides whether the page may fail open, based on the reveal ledger, the
            // stall state, whether final geometry was ever measurable, and how long it has been
            // waited for.
            ResultSettlementGate.Decision settlement = ResultSettlementGate.Decide(
                Forced,
                succeeded,
                RevealFinished,
                CompletionTargets.Ledger.RevealImpossible,
                CompletionTargets.Ledger.InFlight,
                CompletionTargets.Ledger.Count,
                revealStalled,
                _finalEverMeasurable,
                _finalMeasurable,
                FinalLayout.Ready,
                finalWaitFrames);
            // If failing open is not allowed, the call waits either on the reveal or on final
            // geometry and reports which one, along with the page role.
            if (!settlement.MayFailOpen)
            {
                if (settlement.Why == ResultSettlementGate.Answer.RevealPending)
                {
                    ReportHeldBack("prepare", "reveal-pending",
                        ResultSettlementGate.Why(settlement.Why,
                            CompletionTargets.Ledger.Completed,
                            CompletionTargets.Ledger.Count,
                            CompletionTargets.Ledger.InFlight,
                            revealStalledSeconds,
                            revealLimitSeconds) +
                        $",role={ResultPageRolePolicy.Name(Role())}");
                    return;
                }
                ReportHeldBack("prepare", "final-geometry-pending",
                    ResultFinalPolicy.WhyWaiting(_finalEverMeasurable, _finalMeasurable, FinalLayout.Ready,
                        FinalLayout.Top, FinalLayout.Bottom, _boardFloor, finalWaitFrames) +
                    $",role={ResultPageRolePolicy.Name(Role())}");
                return;
            }
            // The message is written only when HeadingReports.Add accepts the key, so it is keyed
            // once per reason instead of once per frame.
            if (settlement.Unobservable && HeadingReports.Add("fail-open-reveal-unobservable"))
            {
                Plugin.Logger?.LogWarning(
                    $"[DIAG] settlement board: " +
                    $"{ResultSettlementGate.Why(settlement.Why, CompletionTargets.Ledger.Completed, CompletionTargets.Ledger.Count, CompletionTargets.Ledger.InFlight, revealStalledSeconds, revealLimitSeconds)}, " +
                    $"role={ResultPageRolePolicy.Name(Role())}," +
                    $"wallPending={ResultClientPageActionPolicy.Pending(float.NaN, float.NaN).ToString().ToLowerInvariant()}, " +
                    $"forcedByF8={Forced.ToString().ToLowerInvariant()}; this is the only claim made " +
                    $"about this page: it is fail-open because the reveal made no progress for the " +
                    $"whole stall bound (never observed, aborted with routines still running, or " +
                    $"scheduled and simply never finishing), not because anything settled, and the " +
                    $"board is measured again at the bounded cadence while every control the page " +
                    $"measures is still stepped around.");
            }
            // Giving up on final geometry is logged under its own key, separately from the
            // unobservable-reveal case.
            if (settlement.Why == ResultSettlementGate.Answer.GivenUp
                && HeadingReports.Add("final-geometry-given-up"))
            {
                Plugin.Logger?.LogWarning(
                    $"[DIAG] settlement board: " +
                    $"{ResultFinalPolicy.WhyGivenUp(FinalLayout.Top, FinalLayout.Bottom, finalWaitFrames, _finalMeasurable)}; " +
                    $"the page is measured again at the bounded cadence and every control it measures is still stepped around.");
            }

            // The page's own anchors could not be proven: place from the screen's safe area instead.
            if (!FallbackPlacement(page, succeeded, out _, out room, out strip, out string reason))
            {
                // Each unavailable fallback spends a fallback miss. The prefix of reason selects
                // the held-back label, and the current fallback floor is appended to the report.
                _fallbackMisses = ResultPlacementPolicy.Spend(_fallbackMisses);
                bool unreadable = !reason.StartsWith("page-unreadable", StringComparison.Ordinal);
                bool wallMissing = reason.StartsWith("wall-not-observed", StringComparison.Ordinal);
                ReportHeldBack("prepare",
                    wallMissing ? "fail-open-wall-unobserved"
                        : unreadable ? "fallback-unavailable" : "fail-open-page-unreadable",
                    reason + $", misses={_fallbackMisses},floor={FallbackFloor():0}px");
                return;
            }
            // An unforced failure page on a non-guest client refuses a strip whose anchor was not
            // measured, and spends a fallback miss instead of placing.
            if (!Forced && !succeeded && !GuestClient() && !strip.AnchorMeasured)
            {
                _fallbackMisses = ResultPlacementPolicy.Spend(_fallbackMisses);
                ReportHeldBack("prepare", "fail-open-unanchored",
                    $"band=({strip.Top:0}..{strip.Bottom:0}) source={strip.FooterSource}, anchorMeasured=False, misses={_fallbackMisses}, floor={FallbackFloor():0}px");
                return;
            }
            // Set before TryFit and cleared again if the fit is refused, so afterwards it is true
            // only for a board placed on the fallback path.
            _fallbackPlaced = true;
            if (!TryFit(content, layout, report, strip, room, succeeded, out string fallbackRefusal))
            {
                _fallbackPlaced = false;
                _fallbackMisses = ResultPlacementPolicy.Spend(_fallbackMisses);
                // The fallback floor recedes one step on its ladder after each refused fit.
                float formerFloor = FallbackFloor();
                _fallbackFloorScale = ResultFallbackLadder.Next(_fallbackFloorScale);
                // The floor counts as exhausted when the ladder step no longer lowers it by more
                // than 0.01px, or when the old floor was already at the minimum drawable height
                // for the split-tier rows. For example, if Next returns the same scale,
                // FallbackFloor equals formerFloor and the floor is exhausted.
                bool atFloor = FallbackFloor() <= formerFloor + 0.01f
                    || formerFloor <= ResultsBandFit.MinimumDrawableHeight(
                        ImpactBoard.RowCount(true), Plugin.Density) + 0.01f;
                ReportHeldBack("prepare", atFloor ? "fallback-floor-exhausted" : "fallback-fit-refused",
                    fallbackRefusal + $", {reason}, misses={_fallbackMisses},floor={formerFloor:0}px,next={FallbackFloor():0}px,opacity={_fallbackOpacity:0.00}"
                    + (atFloor ? ", the page has no room for even the shortest board this build can draw" : ""));
                return;
            }
            // The placement note is written once per outcome key, one for success and one for
            // failure.
            if (HeadingReports.Add("fallback-" + (succeeded ? "success" : "failure")))
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] {(succeeded ? "success" : "failure")} board placed from the fail-open safe area: {reason}, strictRefusals={_strictMisses} of {60} frames before the budget is spent, " +
                    $"forcedByF8={Forced}, role={ResultPageRolePolicy.Name(Role())}; the page's own anchors could not be proven, so the screen's " +
                    $"own geometry is used and the page's controls are stepped around instead of the board being dropped.");
            }
            // Cleared only on the fail-open path; the strict path returns earlier without touching
            // it.
            _earlyBoard = false;
            FinishPlacement(succeeded, strip);
        }

        /// <summary>
        /// Counts the frames spent waiting for final geometry. It returns 0 and clears the marker
        /// while geometry was never measurable or is already ready. For example, if waiting starts
        /// at frame 500, frame 530 returns 30.
        /// </summary>
        private static int FinalWaitFrames()
        {
            if (!_finalEverMeasurable || FinalLayout.Ready)
            {
                _finalFirstFrame = -1;
                return 0;
            }
            if (_finalFirstFrame < 0)
            {
                _finalFirstFrame = Time.frameCount;
            }
            return Math.Max(0, Time.frameCount - _finalFirstFrame);
        }

        // Counts the frames since the failure wall was last unmeasured.
        private static int FailureWallWaitFrames(bool wallMeasured)
        {
            // A measured wall clears the marker, so the count restarts the next time the wall goes
            // unmeasured.
            if (wallMeasured)
            {
                _failureWallFirstFrame = -1;
                return 0;
            }
            if (_failureWallFirstFrame < 0)
            {
                _failureWallFirstFrame = Time.frameCount;
            }
            return Math.Max(0, Time.frameCount - _failureWallFirstFrame);
        }

        /// <summary>
        /// Each probe is NaN when it found nothing, so the wall counts as observed if any one of
        /// the three is finite.
        /// </summary>
        private static bool FailureWallObserved(
            float namedButton, float scanPressable, float scanFooter)
        {
            return float.IsFinite(namedButton) || float.IsFinite(scanPressable) || float.IsFinite(scanFooter);
        }

        // The reveal counts as stalled once it made no progress for the whole limit derived from the
        // blink duration.
        private static bool RevealStalled(out float stalledSeconds, out float limitSeconds)
        {
            // The clock is fed the ledger on every call, so the stall time is measured from the
            // last observed change in progress.
            BlinkCompletionLedger ledger = CompletionTargets.Ledger;
            float now = Time.realtimeSinceStartup;
            RevealClock.Observe(now, ledger.Completed, ledger.InFlight, ledger.Count);
            // The limit is derived from the blink duration, which is NaN when it cannot be read.
            limitSeconds = RevealProgressClock.LimitFor(BlinkSeconds());
            stalledSeconds = RevealClock.StalledSeconds(now);
            // A finished reveal is never reported as stalled, however long the clock has been
            // idle.
            return !RevealFinished
                && RevealClock.Exhausted(now, limitSeconds);
        }

        /// <summary>
        /// Any exception while reading the blink duration becomes NaN instead of propagating out of
        /// the placement path.
        /// </summary>
        private static float BlinkSeconds()
        {
            try { return CoroutineManager.BlinkDuration; }
            catch { return float.NaN; }
        }

        /// <summary>
        /// The content counts as settled only when the reveal is observed as done and the final
        /// layout is ready. The reveal is done either when targets were required and none remain,
        /// or when nothing may still complete and the ledger reports settled.
        /// </summary>
        private static bool ContentSettled
        {
            get
            {
                BlinkCompletionLedger ledger = CompletionTargets.Ledger;
                bool observedRevealDone = (ledger.Required > 0 && ledger.Count == 0)
                    || (!ledger.MayStillComplete && ledger.Settled);
                return observedRevealDone && FinalLayout.Ready;
            }
        }

        /// <summary>
        /// _finalMeasurable follows each report, while _finalEverMeasurable latches to true and is
        /// never cleared here.
        /// </summary>
        private static void NoteFinalGeometry(bool measurable)
        {
            _finalMeasurable = measurable;
            if (measurable)
            {
                _finalEverMeasurable = true;
            }
        }

        /// <summary>
        /// Checks whether the content fits the measured room, and on success applies the fit
        /// through Fit. Returns false with a refusal string describing the first check that failed.
        /// </summary>
        private static bool TryFit(
            TableContent content,
            ImpactBoardLayout board,
            ImpactReport report,
            BoardStrip strip,
            float room,
            bool succeeded,
            out string refusal)
        {
            // The base refusal is built first, so every early return carries the room, the board
            // floor and the footer source.
            refusal = "room=" + (float.IsFinite(room) ? room.ToString("0") + "px" : "unmeasurable")
                + ",boardFloor=" + (float.IsFinite(_boardFloor)
                    ? _boardFloor.ToString("0")
                    : "unmeasured")
                + ",source=" + strip.FooterSource;
            // Written as a negated comparison so that NaN room is refused along with zero and
            // negative room.
            if (!(room > 0f))
            {
                refusal = "reason=strip-empty," + refusal;
                return false;
            }

            // Two 24px margins are taken from the screen width, with a minimum of 320px. For
            // example, 1920 gives 1872, and a 300px screen still gives 320.
            float boardWidth = Mathf.Max(320f, Screen.width - 48f);
            float header = ChromeHeader();
            // The chrome header is subtracted from the room. If the header would use all of it,
            // the full room is used for the body instead.
            float available = room - header;
            if (!(available > 0f))
            {
                available = room;
            }

            PanelGrid grid = FitBoard(content, available, boardWidth, succeeded, strip.ButtonHeight, strip.FillCeiling);
            if (grid == null)
            {
                refusal = $"reason=grid-unmeasurable,rows={content.Rows},columns={content.ColumnCount},{refusal}";
                return false;
            }
            // The plate must show at least two rows at this row height under the header. Otherwise
            // the fit is refused.
            if (!ResultsScroll.PlateFits(room, grid.RowHeight, header, 2))
            {
                refusal = $"reason=plate-below-{2}-rows,rowHeight={grid.RowHeight:0.##},header={header:0},{refusal}";
                return false;
            }

            // Fit is run first, and its result is passed to the latch together with whether a grid
            // and content are already held. The latch decides whether this counts as placed.
            if (!ResultBoardLatch.Placed(
                    Fit(strip, grid, content, board, report, succeeded, header),
                    _grid != null,
                    _content != null))
            {
                refusal = "reason=fit-refused,grid=" + grid.Width.ToString("0") + "x" + grid.Height.ToString("0")
                    + ",strip=(" + strip.Top.ToString("0") + ".." + strip.Bottom.ToString("0") + "),"
                    + refusal;
                return false;
            }
            return true;
        }

        // Records a completed placement, shared by the strict and fail-open paths above.
        private static void FinishPlacement(bool succeeded, BoardStrip strip)
        {
            // Marks the board as placed and remembers which outcome it was placed for.
            _placed = true;
            _placedSucceeded = succeeded;
            // Pages without buttons report these sources deliberately and are not counted as fallbacks.
            _placedOnFallback = strip.FooterSource != ResultFooterSource.ClientNoFooterSafeArea
                && strip.FooterSource != ResultFooterSource.BelowActions
                && ResultAnchorRecovery.LatchFallback(
                    _fallbackRecoveries,
                    strip.ButtonMeasured && strip.AnchorMeasured && float.IsFinite(strip.ButtonHeight));
        }

        // Builds the grid, growing the glyph until it reaches the room left for the body, then shrinks
        // it again while the grid is wider than the board.
        private static PanelGrid FitBoard(TableContent content, float bodyRoom, float boardWidth, bool succeeded, float buttonHeight = float.NaN, float fillCeiling = 0.96f)
        {
            // Starts from the shared panel font size, never below 1px.
            int startSize = Mathf.Max(1, PanelBehaviour.FontSizeForSharing);
            int readableFloor = ResultsFontGrowth.ReadabilityFloor(buttonHeight);
            // Derives the glyph floor the body room allows for this many rows. squeezed is set
            // when that floor is below the readable floor the button height asks for.
            int bandFloor = ResultsBandFit.FloorForBand(
                bodyRoom,
                content.Rows,
                Plugin.Density,
                readableFloor,
                out bool squeezed,
                1.5f);
            if (squeezed && HeadingReports.Add("band-squeezed"))
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] settlement board wider than its band would like: body={bodyRoom:0}px for " +
                    $"{content.Rows} rows would allow a {bandFloor}px glyph, " +
                    $"below the {readableFloor}px this page would have liked; the table keeps the readable glyph and the rows that no longer fit are " +
                    $"reached with the wheel instead of being squeezed into a size nobody can read. role={ResultPageRolePolicy.Name(Role())}.");
            }
            // A squeezed band may fill all of the room; otherwise growth stops at the fill
            // ceiling.
            float maximumFill = squeezed ? 1f : fillCeiling;
            // Grows the glyph from startSize with no upper bound, measuring each trial size
            // through NaturalSize at the band floor, until the natural size reaches the body room
            // or the width.
            int fontSize = ResultsFontGrowth.FitBoardIntoStrip(
                startSize,
                bandFloor,
                int.MaxValue,
                bodyRoom,
                boardWidth,
                size => NaturalSize(content, size, bandFloor),
                out _,
                maximumFill);
            // The glyph is capped at the automatic mode's target for the window height.
            int targetCap = ResultAutoBoardContract.TargetGlyphPixels(Screen.height);
            // A cap of 0 or less disables it. Otherwise the glyph is clamped to the automatic
            // mode's target, and this is logged once.
            if (targetCap > 0 && fontSize > targetCap)
            {
                if (HeadingReports.Add("auto-target"))
                {
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] settlement board at the automatic mode's target: this " +
                        $"{bodyRoom:0}px of table height would have held a {fontSize}px glyph, " +
                        $"and {targetCap}px is what a {Screen.height}px window aims at " +
                        $"({12}px at " +
                        $"{1080f:0}px, scaled and rounded); the board keeps its " +
                        $"{content.Rows} rows, hangs from the wall below instead of filling the band, and role={ResultPageRolePolicy.Name(Role())} keeps its own walls.");
                }
                fontSize = targetCap;
            }
            // The plate font applies the configured result font scale for the success or failure
            // board.
            int plateFont = ResultsScroll.FontFor(fontSize, Plugin.ResultFontScale(succeeded));
            // The grid floor is the smaller of the band floor and the plate font, but never below
            // 3. For example, a band floor of 8 with a plate font of 14 gives 8, and a band floor
            // of 2 gives 3.
            int gridFloor = Mathf.Max(3, Mathf.Min(bandFloor, plateFont));
            PanelGrid grid = BoardGrid(content, plateFont, gridFloor, boardWidth);
            int shrinks = 0;
            // Shrinks the font by one pixel per rebuild while the grid is wider than the board
            // plus half a pixel. It stops at the floor, at a null grid, or after 64 steps.
            while (grid != null && grid.Width > boardWidth + 0.5f
                && plateFont > Mathf.Max(gridFloor, 3) && shrinks++ < 64)
            {
                plateFont--;
                grid = BoardGrid(content, plateFont, gridFloor, boardWidth);
            }
            // Stored so that RefreshBoardData rebuilds with the same minimum glyph.
            _fontFloor = gridFloor;
            return grid;
        }

        /// <summary>
        /// Builds the grid with its width bounded by the board and its height unbounded.
        /// </summary>
        private static PanelGrid BoardGrid(TableContent content, int fontSize, int floor, float boardWidth)
        {
            return HudTable.BuildGrid(
                content,
                fontSize,
                Plugin.Density,
                boardWidth,
                float.PositiveInfinity,
                floor);
        }

        /// <summary>
        /// Works out the plate height for the rows that can show under the header, starting from
        /// the current scroll row. Returns 0 with one visible row origin of 1 when there is no
        /// grid.
        /// </summary>
        private static float PlateFor(PanelGrid grid, float room, float header, out int visible, out int first)
        {
            visible = 0;
            first = 1;
            if (grid == null)
            {
                return 0f;
            }
            float available = room - header;
            if (!(available > 0f))
            {
                available = room;
            }
            ScrollViewport viewport = ResultsScroll.Viewport(grid.Rows, 1, available, grid.RowHeight, _scrollFirst);
            visible = viewport.Visible;
            first = viewport.First;
            float wanted = ResultsScroll.PlateHeight(viewport.Visible, grid.RowHeight, available);
            // The plate is never taller than the whole grid.
            return Mathf.Min(grid.Height, wanted);
        }

        /// <summary>
        /// Tries to place an already built grid inside the held strip. rect keeps _holdBoard on
        /// every failed return and only takes the new rectangle on success.
        /// </summary>
        private static bool TryFitHeld(
            PanelGrid grid,
            float room,
            float header,
            BoardStrip strip,
            out float plate,
            out int visible,
            out int first,
            out LayoutRect rect)
        {
            plate = 0f;
            visible = 0;
            first = 1;
            rect = _holdBoard;
            if (grid == null)
            {
                return false;
            }
            if (!float.IsFinite(room) || !(room > 0f))
            {
                return false;
            }
            plate = PlateFor(grid, room, header, out visible, out first);
            if (!(plate > 0f) || !float.IsFinite(plate))
            {
                return false;
            }
            // The placed height includes the header as well as the plate.
            float total = plate + header;
            // The placement slack and both flags depend on whether this is a failure or success
            // board on a non-guest client.
            if (!ResultBoardHold.TryPlace(
                    Screen.width,
                    Screen.height,
                    strip,
                    grid.Width,
                    total,
                    Plugin.ResultsOffsetX.Value,
                    out LayoutRect placed,
                    ResultBoardHold.PlacementSlack(!_succeeded && !GuestClient(), 2f),
                    true,
                    _succeeded && !GuestClient()))
            {
                return false;
            }
            // The placed plate must stay within the strip's band, with 2px of tolerance.
            if (!ResultChromeLayout.PlateInsideBand(
                    placed, strip.Top, strip.Bottom, Screen.height, 2f))
            {
                return false;
            }
            // The placement must also agree with the strip that was held earlier.
            if (!ResultBoardHold.HeldGridFits(_holdStrip, strip, placed, total, Screen.height, 2f))
            {
                return false;
            }
            rect = placed;
            return true;
        }

        /// <summary>
        /// With infinite width and height the grid takes its natural size. ResultTableSize.None is
        /// returned when no grid can be built.
        /// </summary>
        private static ResultTableSize NaturalSize(TableContent content, int fontSize, int minimumPixels = 6)
        {
            PanelGrid grid = HudTable.BuildGrid(content, fontSize, Plugin.Density, float.PositiveInfinity, float.PositiveInfinity, minimumPixels);
            if (grid == null)
            {
                return ResultTableSize.None;
            }
            return new ResultTableSize(grid.Width, grid.Height);
        }

        /// <summary>
        /// Rebuilds the text of a board that is already placed. It returns false when nothing is
        /// placed, when a non-fixed grid changes shape, or when a re-fit fails; true means the
        /// current board stays or was updated.
        /// </summary>
        private static bool RefreshBoardData(Component page, bool succeeded)
        {
            if (page == null || _grid == null || _content == null)
            {
                return false;
            }

            ImpactReport report = BuildReport(succeeded);
            // An empty report leaves the current board as it is and counts as handled.
            if (report.Entries.Count == 0)
            {
                return true;
            }

            // The refresh always builds with split kill tiers.
            ImpactBoardLayout board = ImpactBoard.Build(report, true, succeeded);
            ResultsSaver.Save(page, succeeded, board, report, CombatSync.Generation, HostProven());
            if (!_fixedPlaced)
            {
                // A changed grid shape is not refreshed in place.
                if (board.Rows != _grid.Rows
                    || board.ColumnCount != _grid.Columns)
                {
                    return false;
                }
            }
            TableContent refreshed = new TableContent
            {
                Columns = board.Columns,
                Text = board.Text,
                Colors = Colors(board, report),
                FieldSeparator = " / ",
                Dividers = Dividers(board),
                Kinds = board.Kinds,
                Figure = board.Figure
            };

            if (_fixedPlaced)
            {
                return FixedLayoutRefresh(refreshed, board, report, succeeded);
            }
            float boardWidth = Mathf.Max(320f, Screen.width - 48f);
            // Rebuilds at the current grid's font, rounded and at least 1px, with the stored
            // floor, to learn the widths the new text needs.
            PanelGrid desired = HudTable.BuildGrid(
                refreshed,
                Mathf.Max(1, Mathf.RoundToInt(_grid.FontPixels)),
                Plugin.Density,
                boardWidth,
                float.PositiveInfinity,
                _fontFloor);
            // If the text cannot be measured, the current board is kept.
            if (desired == null)
            {
                return true;
            }
            // When the existing fields are wide enough, only the content is swapped and the grid
            // is kept.
            if (GridCovers(_grid, desired))
            {
                _content = refreshed;
                return true;
            }

            // The current grid is too narrow for the new text: measure the room again and re-fit.
            if (!Placement(page, succeeded, out _, out float room, out BoardStrip strip) || !(room > 0f))
            {
                // If the room cannot be measured again, the old board stays and the refresh counts
                // as handled.
                return true;
            }
            float header = ChromeHeader();
            float available = room - header;
            if (!(available > 0f))
            {
                available = room;
            }
            PanelGrid replacement = FitBoard(refreshed, available, boardWidth, succeeded, strip.ButtonHeight, strip.FillCeiling);
            return replacement != null && Fit(strip, replacement, refreshed, board, report, succeeded, header);
        }

        /// <summary>
        /// Covers only when rows and columns match, the required font is not more than 0.5px
        /// smaller, and no required field width exceeds the current one by more than 0.5px. For
        /// example, 40.4 fits in 40, but 40.6 does not.
        /// </summary>
        private static bool GridCovers(PanelGrid current, PanelGrid required)
        {
            if (current == null || required == null
                || current.Rows != required.Rows
                || current.Columns != required.Columns
                || required.FontPixels < current.FontPixels - 0.5f
                || current.FieldWidths == null
                || required.FieldWidths == null)
            {
                return false;
            }
            for (int c = 0; c < current.Columns; c++)
            {
                float[] have = current.FieldWidths[c];
                float[] need = required.FieldWidths[c];
                if (have == null || need == null || have.Length != need.Length)
                {
                    return false;
                }
                for (int f = 0; f < have.Length; f++)
                {
                    if (need[f] > have[f] + 0.5f)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one input per tracked player in display slot order, with the weapons from the
        /// four gear slots. It then scores them, using support bonuses that default to 1.0 when
        /// their configuration entries are null.
        /// </summary>
        private static ImpactReport BuildReport(bool countLoneSurvivor)
        {
            List<ImpactInput> inputs = new List<ImpactInput>();
            foreach (CombatPlayer player in CombatTracker.SettlementView().OrderBy(entry => entry.DisplaySlot))
            {
                WeaponCombatStats primary = WeaponOf(player, InventorySlot.GearStandard);
                WeaponCombatStats secondary = WeaponOf(player, InventorySlot.GearSpecial);
                WeaponCombatStats melee = WeaponOf(player, InventorySlot.GearMelee);
                WeaponCombatStats tool = WeaponOf(player, InventorySlot.GearClass);
                ImpactInput input = ImpactInput.From(
                    player.Name,
                    player.Total,
                    player.Impact,
                    player.SupportRole,
                    primary?.Counters,
                    secondary?.Counters,
                    melee?.Counters,
                    tool);
                input.Lookup = player.Lookup;
                // The scan-round estimate depends on whether the host is proven.
                input.ScanRoundsEstimated = ScanRoundEstimates.Display(player.Impact, player.Lookup, HostProven());
                input.PrimaryName = Name(primary);
                input.SecondaryName = Name(secondary);
                input.MeleeName = Name(melee);
                input.AttachSlotWeapons(player.Weapons, primary, secondary, 1, 2);
                inputs.Add(input);
            }
            double supportFirepowerBonus = Plugin.SupportRoleFirepowerBonus != null
                ? Plugin.SupportRoleFirepowerBonus.Value : 1.0;
            double supportUtilityBonus = Plugin.SupportRoleUtilityBonus != null
                ? Plugin.SupportRoleUtilityBonus.Value : 1.0;
            ImpactReport report = ImpactScoring.Evaluate(inputs, Plugin.ScoringWeights(),
                supportFirepowerBonus, supportUtilityBonus,
                countLoneSurvivor: countLoneSurvivor);
            // The total spawn count is copied onto the report after scoring.
            report.Spawns = CombatTracker.SpawnTotal;
            return report;
        }

        /// <summary>
        /// A null player yields no weapon row.
        /// </summary>
        private static WeaponCombatStats WeaponOf(CombatPlayer player, InventorySlot slot)
        {
            return player == null ? null : WeaponRows.For(player.Weapons, (byte)slot);
        }

        // The weapon's name, or an empty string when the row has none.
        private static string Name(WeaponCombatStats weapon)
        {
            // Null weapons and empty names both give an empty string.
            return weapon != null && !string.IsNullOrEmpty(weapon.Name) ? weapon.Name : string.Empty;
        }

        /// <summary>
        /// Colours each cell from the tone the layout assigns to it.
        /// </summary>
        private static Color[,] Colors(ImpactBoardLayout board, ImpactReport report)
        {
            int rows = board.Rows;
            int columns = board.ColumnCount;
            Color[,] colors = new Color[rows, columns];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    colors[r, c] = ToneColor(board.Tone(r, c), c, report);
                }
            }
            return colors;
        }

        private static Color ToneColor(ImpactTone tone, int column, ImpactReport report)
        {
            switch (tone)
            {
                case ImpactTone.PlayerColor:
                    // Player columns start at 1, so column c maps to report entry c - 1. For
                    // example, column 3 reads entry 2. Out-of-range columns or a null report give
                    // white.
                    int entry = column - 1;
                    if (report != null && entry >= 0 && entry < report.Entries.Count)
                    {
                        return CombatTracker.PlayerColor(report.Entries[entry].Input.Lookup);
                    }
                    return Color.white;
                case ImpactTone.Gold: return new Color(1.00f, 0.84f, 0.00f);
                case ImpactTone.Silver: return new Color(0.75f, 0.75f, 0.75f);
                case ImpactTone.Copper: return new Color(0.80f, 0.50f, 0.20f);
            }
            return Color.white;
        }

    }
}
