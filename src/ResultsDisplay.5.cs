/*
 * Decides on each repaint whether the results board already placed on an expedition success or
 * failure page may keep standing. It also runs the fixed-layout mode, which draws the board at a
 * configured glyph size and anchor. BoardStillSafe rebuilds the board rectangle from the shared
 * origin, grid and scroll plate, then measures the page's footer strip and controls. It refuses,
 * with a diagnostic, whenever the board would leave that strip or reach a button; on guest clients
 * MoveStandingFailureBoard may instead slide a held failure board up. DeferBoardForInteraction and
 * AbandonFixedLayout clear the shared placement fields so the next pass measures afresh, while
 * PlaceFixedLayout validates, sizes, resolves and commits a fixed rectangle and logs its draw
 * decision.
 */
using System;
using CellMenu;
using TMPro;
using UnityEngine;
#nullable enable

namespace SelroTra.GTFOCombatPanel {
    internal static partial class ResultsDisplay {
        /// <summary>
        /// Returns true only when every check for the current outcome passes, and false at once
        /// without a page, grid or content. Most refusals go through ReportHeldBack,
        /// ReportBoardOverlap or ReportIncompleteScan first. The six-pixel clearance plus two
        /// pixels of tolerance means that, against a button top of 900, a board bottom of 896
        /// passes and 897 fails.
        /// </summary>
        private static bool BoardStillSafe() {
            const float buttonClearance = 6f;
            if (_page == null || _grid == null || _content == null) {
                return false;
            }
            // The scrolled plate height wins when set; when it is zero, negative or NaN (the
            // negated comparison also catches NaN), the origin's own height is used.
            float plateHeight = _scrollPlate > 0f ? _scrollPlate : _origin.Height;
            if (!(plateHeight > 0f)) {
                plateHeight = _origin.Height;
            }
            // The board is the visible part inside the chrome, built from the origin position, the
            // full grid width and the plate height chosen above.
            LayoutRect board = ResultChromeLayout.BoardOf(new LayoutRect(_origin.X, _origin.Y, _grid.Width, plateHeight), ChromeMetrics());
            // A held strip counts only when its bottom lies below its top; a default strip fails
            // this, so the freshly measured band is used instead.
            bool heldStrip = _holdStrip.Bottom > _holdStrip.Top;
            if (_succeeded) {
                CompletionReady(_page);
                // SuccessRegion fills the region, button measurements, footer controls, native
                // visibility, footer source and band in one pass; when it cannot, the board is
                // refused without a diagnostic here.
                if (!SuccessRegion(_page, out ResultsSafeArea region, out bool buttonMeasured, out float buttonTop, out float buttonBottom, out FooterControls controls, out bool nativeVisible, out ResultFooterSource source, out ResultsBand band, board, true)) {
                    return false;
                }
                if (controls.OverlapsBoard) {
                    ReportBoardOverlap("success", controls, region.Top, region.Height, source);
                    return false;
                }
                // Host pages need a complete scan with full parent coverage; guest clients skip
                // this check.
                if (!GuestClient() && (!controls.Complete || !controls.ParentCoverageComplete)) {
                    ReportIncompleteScan("success", controls, region.Top, region.Height, source);
                    return false;
                }
                Completion.Observe(Time.frameCount, true, region.Top);
                // Unless the board was placed early, its top must sit at least MessageGap below a
                // finite drawn completion floor, with half a pixel of slack.
                if (!_earlyBoard && float.IsFinite(_drawnFloorCompletion) && board.Y < _drawnFloorCompletion + MessageGap - 0.5f) {
                    ReportHeldBack("success-strip", "board-above-drawn-section",
                        "plateY=" + board.Y.ToString("0") +
                        ",drawnFloor=" + _drawnFloorCompletion.ToString("0") +
                        ",gap=" + MessageGap.ToString("0") +
                        ",bandTop=" + _holdStrip.Top.ToString("0") +
                        ",boardBottom=" + board.Bottom.ToString("0"), null);
                    return false;
                }
                bool belowActions = source == ResultFooterSource.BelowActions;
                // A held strip fixes the band; otherwise it is the region's top, floored at zero,
                // plus OffsetY. The bottom is capped eight pixels above the window edge, so in a
                // 1080-pixel window the band ends no lower than 1072.
                float top = heldStrip ? Math.Max(0f, _holdStrip.Top) : Math.Max(0f, region.Top) + OffsetY();
                float bottom = heldStrip ? Math.Min(_holdStrip.Bottom, Screen.height - 8f) : Math.Min(region.Bottom, Screen.height - 8f);
                // The negated comparison also rejects a NaN top or bottom.
                if (!float.IsFinite(top) || !float.IsFinite(bottom) || !(bottom >= top)) {
                    ReportHeldBack("success-strip", "strip-unusable",
                        "safeTop=" + top.ToString("0") +
                        ",stripBottom=" + bottom.ToString("0") +
                        ",source=" + (_holdValid ? _holdStrip.FooterSource : source).ToString(), null);
                    return false;
                }
                // The board may overhang the band by up to two pixels at either end.
                if (board.Y < top - 2f || board.Bottom > bottom + 2f) {
                    ReportHeldBack("success-strip", "board-outside-strip",
                        "boardY=" + board.Y.ToString("0") +
                        ",boardBottom=" + board.Bottom.ToString("0") +
                        ",bandTop=" + top.ToString("0") +
                        ",bandBottom=" + bottom.ToString("0") +
                        ",source=" + (_holdValid ? _holdStrip.FooterSource : source).ToString(), null);
                    return false;
                }
                // Button clearance applies only when a button was measured and the footer source
                // is not BelowActions.
                if (!belowActions && buttonMeasured && board.Bottom > buttonTop - buttonClearance + 2f) {
                    ReportHeldBack("success-strip", "board-reaches-button",
                        "boardBottom=" + board.Bottom.ToString("0") +
                        "," + ResultFooterProvenance.LobbyWall(source, buttonTop, buttonMeasured) +
                        ",clearance=" + buttonClearance.ToString("0"), null);
                    return false;
                }
                // On a host page with no measured button and no early board, the absence of a
                // footer must be proven. The controls must read as proven empty and the proof
                // policy must return its default state. A passing proof relabels the source as
                // InteractiveBand for the strip built below.
                if (!GuestClient() && !buttonMeasured && !_earlyBoard) {
                    bool provenEmpty = controls.ProvenEmpty;
                    SuccessBandProofState successProof = ResultSuccessBandProofPolicy.Decide(Role(), controls.Complete, controls.ParentCoverageComplete, controls.Count, controls.Unmeasurable, nativeVisible, buttonMeasured, controls.OverlapsBoard, band);
                    if (!provenEmpty || successProof != default(SuccessBandProofState)) {
                        ReportHeldBack("success-strip", "no-footer-unproofed",
                            "buttonMeasured=" + buttonMeasured.ToString() +
                            ",noFooterReady=" + SuccessNoFooter.Ready.ToString() +
                            ",nativeVisible=" + nativeVisible.ToString() +
                            ",active=" + controls.Count.ToString() +
                            ",unmeasurable=" + controls.Unmeasurable.ToString() +
                            ",scanComplete=" + controls.Complete.ToString() +
                            ",parentCoverageComplete=" + controls.ParentCoverageComplete.ToString() +
                            "," + ResultSuccessBandProofPolicy.Describe(successProof, band), null);
                        return false;
                    }
                    source = ResultFooterSource.InteractiveBand;
                }
                // The strip's anchor counts as measured on the same terms as the clearance check
                // above; 0.96 sits where MoveStandingFailureBoard passes the held strip's
                // FillCeiling.
                BoardStrip successStrip = new BoardStrip(top, top + (bottom - top), !belowActions && buttonMeasured, buttonTop, buttonBottom, true, source, 0.96f);
                // The last check weighs the held strip and this strip against the board height and
                // window height, with two pixels of tolerance.
                if (!ResultBoardHold.HeldGridFits(_holdStrip, successStrip, board, board.Height, Screen.height, 2f)) {
                    ReportHeldBack("success-strip", "grid-would-reach-edge",
                        "boardBottom=" + board.Bottom.ToString("0") +
                        ",visibleHeight=" + board.Height.ToString("0") +
                        ",fullGrid=" + _grid.Height.ToString("0") +
                        ",heldStripBottom=" + (float.IsFinite(_holdStrip.Bottom) ? _holdStrip.Bottom.ToString("0") : "unmeasured") +
                        ",source=" + source.ToString(), null);
                    return false;
                }
                return true;
            }
            // Failure branch: FailureStrip measures the band and footer; if it cannot, the board
            // is refused without a diagnostic here.
            if (!FailureStrip(_page, out float stripTop, out float stripBottom, out _, out bool footerMeasured, out float footerTop, out float footerBottom, out _, out FooterControls failureControls, out bool failureNativeVisible, out ResultFooterSource failureSource, out _, out ResultsBand failureBand, board, true)) {
                return false;
            }
            // Unlike the success branch, only scan completeness is required here, and it is
            // checked before overlap.
            if (!GuestClient() && !failureControls.Complete) {
                ReportIncompleteScan("failure", failureControls, stripTop, Math.Min(stripBottom, Screen.height - 8f) - stripTop, failureSource);
                return false;
            }
            if (failureControls.OverlapsBoard) {
                ReportBoardOverlap("failure", failureControls, stripTop, Math.Min(stripBottom, Screen.height - 8f) - stripTop, failureSource);
                return false;
            }
            // Same choice as the success branch: the held strip wins when present, and the bottom
            // is capped eight pixels above the window edge.
            float bandTop = heldStrip ? _holdStrip.Top : stripTop;
            float bandBottom = heldStrip ? Math.Min(_holdStrip.Bottom, Screen.height - 8f) : Math.Min(stripBottom, Screen.height - 8f);
            // Guest clients only. When the standing-band policy yields a bottom more than half a
            // pixel above the current one, the band shrinks to it. If the policy also reports a
            // standing board and MoveStandingFailureBoard relocates it, true is returned at once
            // and the remaining failure checks are skipped for this repaint.
            if (GuestClient() && ResultClientStandingBand.TryTighten(new ResultsSafeArea(bandTop, bandBottom), stripBottom, board.Height, 2f, out ResultsSafeArea tightened, out bool standing) && tightened.Bottom < bandBottom - 0.5f) {
                bandBottom = tightened.Bottom;
                if (standing && MoveStandingFailureBoard(tightened, footerTop, failureSource)) {
                    return true;
                }
            }
            if (board.Y < bandTop - 2f || board.Bottom > bandBottom + 2f) {
                ReportHeldBack("failure-strip", "board-outside-strip",
                    "boardY=" + board.Y.ToString("0") +
                    ",boardBottom=" + board.Bottom.ToString("0") +
                    ",bandTop=" + bandTop.ToString("0") +
                    ",bandBottom=" + bandBottom.ToString("0") +
                    ",source=" + (_holdValid ? _holdStrip.FooterSource : failureSource).ToString(), null);
                return false;
            }
            // Unlike the success branch, clearance applies whenever the footer was measured,
            // whatever the footer source.
            if (footerMeasured && board.Bottom > footerTop - buttonClearance + 2f) {
                ReportHeldBack("failure-strip", "board-reaches-button",
                    "boardBottom=" + board.Bottom.ToString("0") +
                    ",footerTop=" + (float.IsFinite(footerTop) ? footerTop.ToString("0") : "unmeasurable") +
                    ",clearance=" + buttonClearance.ToString("0"), null);
                return false;
            }
            // The proof is computed on every failure pass but refuses the board only on a host
            // page without a measured footer; a default state counts as proven.
            FailureBandProofState failureProof = ResultFailureBandProofPolicy.Decide(Role(), failureControls.Complete, failureControls.ParentCoverageComplete, failureControls.Count, failureControls.Unmeasurable, failureNativeVisible, footerMeasured, failureControls.OverlapsBoard, failureBand);
            if (!GuestClient() && !footerMeasured && failureProof != default(FailureBandProofState)) {
                ReportHeldBack("failure-strip", "no-footer-unproofed",
                    "buttonMeasured=false,noFooterReady=" + FailureNoFooter.Ready.ToString() +
                    ",nativeVisible=" + failureNativeVisible.ToString() +
                    ",count=" + failureControls.Count.ToString() +
                    ",complete=" + failureControls.Complete.ToString() +
                    "," + ResultFailureBandProofPolicy.Describe(failureProof, failureBand), null);
                return false;
            }
            BoardStrip failureStrip = new BoardStrip(bandTop, bandBottom, footerMeasured, footerTop, footerBottom, true, failureSource, 0.96f);
            if (!ResultBoardHold.HeldGridFits(_holdStrip, failureStrip, board, board.Height, Screen.height, 2f)) {
                ReportHeldBack("failure-strip", "grid-would-reach-edge",
                    "boardBottom=" + board.Bottom.ToString("0") +
                    ",visibleHeight=" + board.Height.ToString("0") +
                    ",fullGrid=" + _grid.Height.ToString("0") +
                    ",heldStripBottom=" + (float.IsFinite(_holdStrip.Bottom) ? _holdStrip.Bottom.ToString("0") : "unmeasured"), null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Slides the held failure board vertically into a tightened band instead of withdrawing
        /// it. It needs a fitting band, a valid hold, a held board with positive size, and a
        /// placement that lands inside the band. The origin moves by the same shift as the board,
        /// so the next BoardStillSafe rebuilds the moved board. For example, a held board at Y 500
        /// placed at 460 gives a shift of -40, and the origin Y drops by 40.
        /// </summary>
        private static bool MoveStandingFailureBoard(ResultsSafeArea band, float footerTop, ResultFooterSource source) {
            if (!band.Fits || !_holdValid) {
                return false;
            }
            if (!(_holdBoard.Width > 0f) || !(_holdBoard.Height > 0f)) {
                return false;
            }
            // The footer counts as measured only when footerTop is finite, and its bottom stays
            // NaN; the anchor flag and fill ceiling carry over from the held strip.
            BoardStrip strip = new BoardStrip(band.Top, band.Bottom, float.IsFinite(footerTop), footerTop, float.NaN, _holdStrip.AnchorMeasured, source, _holdStrip.FillCeiling);
            if (!ResultBoardHold.TryPlace(Screen.width, Screen.height, strip, _holdBoard.Width, _holdBoard.Height, Plugin.ResultsOffsetX.Value, out LayoutRect placed, 2f, true, false)) {
                return false;
            }
            if (!ResultChromeLayout.PlateInsideBand(placed, band.Top, band.Bottom, Screen.height, 2f)) {
                return false;
            }
            float shift = placed.Y - _holdBoard.Y;
            // Captured before the held strip is replaced, so the log can still report the old
            // bottom.
            float previousBottom = _holdStrip.Bottom;
            // A shift under half a pixel counts as success and leaves every field unchanged.
            if (Math.Abs(shift) < 0.5f) {
                return true;
            }
            _holdBoard = new LayoutRect(placed.X, placed.Y, _holdBoard.Width, _holdBoard.Height);
            _origin = new LayoutRect(_origin.X, _origin.Y + shift, _origin.Width, _origin.Height);
            _holdStrip = strip;
            // Logged only the first time this key is added to HeadingReports.
            if (HeadingReports.Add("failure-foot-rose")) {
                Plugin.Logger?.LogInfo($"[DIAG] failure board tightened on the frame the footer rose: the band this page now offers ends at {band.Bottom:0} (the band the plate was fitted into ended at {(float.IsFinite(previousBottom) ? previousBottom.ToString("0") : "unmeasured")}, footerTop={(float.IsFinite(footerTop) ? footerTop.ToString("0") : "unmeasurable")}), so the same plate (bottom={_holdBoard.Bottom:0}, {_holdBoard.Width:0}x{_holdBoard.Height:0}) moved up {Math.Abs(shift):0}px on this repaint instead of being withdrawn for a re-fit - the boundary the fit and the per-repaint check read is the same one, and it only ever tightens. role={ResultPageRolePolicy.Name(Role())}.");
            }
            return true;
        }

        /// <summary>
        /// Counts consecutive frames on which the plate stays within 1.5 pixels in X, Y, width and
        /// height; a skipped frame or a larger change restarts the count at 1. Same plate on frames
        /// 100 and 101 makes the count 2 and returns true; a next call on frame 103 resets it to 1.
        /// </summary>
        private static bool BoardSettled(LayoutRect plate) {
            int frame = Time.frameCount;
            bool unchanged = frame == _safeFrame + 1
                && Math.Abs(plate.X - _safePlate.X) <= 1.5f
                && Math.Abs(plate.Y - _safePlate.Y) <= 1.5f
                && Math.Abs(plate.Width - _safePlate.Width) <= 1.5f
                && Math.Abs(plate.Height - _safePlate.Height) <= 1.5f;
            _safeFrames = unchanged ? _safeFrames + 1 : 1;
            _safeFrame = frame;
            _safePlate = plate;
            return _safeFrames >= 2;
        }

        /// <summary>
        /// Withdraws the board after placement when the page shows an unreadable or overlapping
        /// control. It clears placement, hold, opacity, fallback, drift, retry and hit state so the
        /// next pass must measure the strip again. The diagnostic is logged once per page, and when
        /// a forced request is pending that line answers it and clears the pending flag.
        /// </summary>
        private static void DeferBoardForInteraction() {
            ResetPlacement();
            _holdValid = false;
            _holdBoard = default(LayoutRect);
            _holdStrip = default(BoardStrip);
            _holdOpacity = 0f;
            _placedOnFallback = false;
            Drift.Clear();
            Retry.Forget();
            ClearHit();
            if (ResultReportPolicy.OncePerPage(HeadingReports, "board-interaction-changed", Forced, _forcedOutcomePending)) {
                Plugin.Logger?.LogInfo("[DIAG] result board deferred: the page exposed an unreadable or overlapping native/UI control after placement; the strip is measured again before the overlay may return, and the page's own blocks stay where this mod put them until a board really stands here again (no frame-by-frame restore - that is what made them blink)." + (Forced ? " forcedByF8=true - this press is answered by this deferral line, never silence." : string.Empty));
                if (Forced) {
                    _forcedOutcomePending = false;
                }
            }
        }

        /// <summary>
        /// A missing config entry reads as off.
        /// </summary>
        internal static bool FixedLayoutActive() {
            return Plugin.FixedLayoutConfig != null && Plugin.FixedLayoutConfig.Value;
        }

        /// <summary>
        /// When config entries are absent the defaults apply: an 18-pixel glyph, anchor 0.5 across
        /// and 0.8 down.
        /// </summary>
        private static float FixedFontPixels() {
            if (Plugin.FixedFontPixelsConfig == null) {
                return 18f;
            }
            return Plugin.FixedFontPixelsConfig.Value;
        }

        private static float FixedAnchorX() {
            if (Plugin.FixedAnchorXConfig == null) {
                return 0.5f;
            }
            return Plugin.FixedAnchorXConfig.Value;
        }

        private static float FixedAnchorY() {
            if (Plugin.FixedAnchorYConfig == null) {
                return 0.8f;
            }
            return Plugin.FixedAnchorYConfig.Value;
        }

        /// <summary>
        /// Validates the window and settings, builds the grid at the rounded glyph, sizes the plate
        /// from the room above the anchor, then resolves the rectangle. Every step sets refusal on
        /// failure, and any failure abandons the fixed layout and returns false.
        /// </summary>
        private static bool PlaceFixedLayout(TableContent content, ImpactBoardLayout board, ImpactReport report, bool succeeded, out string refusal) {
            // Reset first so an early refusal leaves no stale fixed plan behind.
            _fixedPlaced = false;
            _fixedPlan = ResultFixedDrawPlan.None;
            float font = FixedFontPixels();
            float anchorX = FixedAnchorX();
            float anchorY = FixedAnchorY();
            if (!ResultFixedLayout.Valid(Screen.width, Screen.height, font, anchorX, anchorY, out refusal)) {
                AbandonFixedLayout();
                return false;
            }
            int pixels = ResultFixedLayout.RoundFontPixels(font);
            PanelGrid? grid = FixedGrid(content, pixels, out refusal);
            if (grid == null) {
                AbandonFixedLayout();
                return false;
            }
            if (!TryFixedPlate(grid, anchorY, out int rows, out float plateHeight, out string plateRefusal)) {
                refusal = plateRefusal;
                AbandonFixedLayout();
                return false;
            }
            if (!ResultFixedLayout.TryResolve(Screen.width, Screen.height, anchorX, anchorY, font, grid.Width, plateHeight, out ResultFixedLayoutPlan plan, out refusal)) {
                AbandonFixedLayout();
                return false;
            }
            // Commits the origin, grid, content and plate height that BoardStillSafe later reads
            // back.
            _origin = plan.Rect;
            _grid = grid;
            _content = content;
            // Visible rows are capped at the grid's rows, and the existing first row is clamped
            // into the new grid rather than reset.
            _scrollVisible = Mathf.Min(rows, grid.Rows);
            _scrollFirst = ResultsScroll.Clamp(_scrollFirst, grid.Rows, 1, Math.Max(1, _scrollVisible - 1));
            _scrollPlate = plateHeight;
            _fixedPlaced = true;
            _placed = true;
            _placedSucceeded = succeeded;
            // The fixed layout uses no strip hold, so hold and fallback state are cleared.
            _holdValid = false;
            _holdBoard = default(LayoutRect);
            _holdStrip = default(BoardStrip);
            _holdOpacity = 0f;
            _fallbackPlaced = false;
            // The footer scan decides whether and how to draw; opacity is then forced to 1
            // whatever the decision.
            _fixedPlan = FixedLayoutDecision(plan.Rect, out string evidence);
            _fixedPlan = FullOpacity(_fixedPlan);
            ReportFixedPlacement(plan, _fixedPlan, evidence, " rows=" + board.Rows.ToString() + ",columns=" + board.ColumnCount.ToString() + ",players=" + report.Entries.Count.ToString() + ",density=" + Plugin.Density.Name);
            return true;
        }

        /// <summary>
        /// Builds the grid with unbounded width and height so nothing constrains its size. It
        /// refuses when no grid is measurable, or when the returned glyph differs from the
        /// requested pixels by more than half a pixel.
        /// </summary>
        private static PanelGrid? FixedGrid(TableContent content, int pixels, out string why) {
            why = string.Empty;
            PanelGrid? grid = HudTable.BuildGrid(content, pixels, Plugin.Density, float.PositiveInfinity, float.PositiveInfinity, pixels);
            if (grid == null) {
                why = "fixed-layout-grid-unmeasurable: the table could not be measured at a " + pixels.ToString() + "px glyph (no rows or no columns to measure)";
                return null;
            }
            if (Math.Abs(grid.FontPixels - pixels) > 0.5f) {
                why = "fixed-layout-font-not-honoured: the grid came back at " + grid.FontPixels.ToString("0.#") + "px for the configured " + pixels.ToString() + "px glyph (nothing here shrinks the table, so this build refuses rather than draw a size the player did not ask for)";
                return null;
            }
            return grid;
        }

        /// <summary>
        /// A null grid yields 2 rows, the minimum TryFixedPlate demands.
        /// </summary>
        private static int FixedPlateRows(PanelGrid grid, float anchorY) {
            if (grid == null) {
                return 2;
            }
            return ResultsScroll.VisibleRows(ResultsScroll.RowRoom(anchorY * Screen.height - 8f, ChromeHeader()), grid.RowHeight);
        }

        /// <summary>
        /// Room is the anchor's share of the window height less an eight-pixel margin, never below
        /// 1; a 1080-pixel window at anchorY 0.8 gives 856. It must hold the header plus two rows,
        /// and the plate height is then the visible rows' height capped at the full grid height.
        /// </summary>
        private static bool TryFixedPlate(PanelGrid grid, float anchorY, out int rows, out float plateHeight, out string why) {
            rows = 2;
            plateHeight = 0f;
            why = string.Empty;
            float room = Mathf.Max(1f, anchorY * Screen.height - 8f);
            float header = ChromeHeader();
            float rowHeight = grid != null ? grid.RowHeight : 0f;
            if (!ResultsScroll.PlateFits(room, rowHeight, header, 2)) {
                why = "fixed-layout-vertical-room: room=" + room.ToString("0") + "px at anchorY=" + anchorY.ToString("0.###") + " of a " + Screen.height.ToString() + "px window cannot hold the " + header.ToString("0") + "px header plus 2 rows at " + (float.IsFinite(rowHeight) && rowHeight > 0f ? rowHeight.ToString("0.#") : "unmeasurable") + "px (nothing is clamped, shrunk or moved: lower the glyph, move the anchor, or turn FixedLayout off)";
                return false;
            }
            rows = FixedPlateRows(grid!, anchorY);
            plateHeight = Mathf.Min(grid!.Height, ResultsScroll.PlateHeight(rows, grid.RowHeight, ResultsScroll.RowRoom(room, header)));
            return true;
        }

        /// <summary>
        /// Clearing grid and content makes BoardStillSafe refuse until a new placement. Hidden
        /// vanilla blocks are restored only while a page is known.
        /// </summary>
        private static void AbandonFixedLayout() {
            _fixedPlaced = false;
            _fixedPlan = ResultFixedDrawPlan.None;
            _grid = null!;
            _content = null!;
            _widthProbe = float.NaN;
            _columnProbes = 0;
            _placed = false;
            Retry.Forget();
            if (_page != null) {
                RestoreHidden();
            }
        }

        /// <summary>
        /// Scans footer controls against the fixed rectangle. The scan counts as proven only when
        /// it is complete, has full parent coverage and has no unmeasurable controls; the evidence
        /// string feeds the placement log. An exception yields an unproven decision with no overlap
        /// and no blocker, with the exception message as evidence.
        /// </summary>
        private static ResultFixedDrawPlan FixedLayoutDecision(LayoutRect rect, out string evidence) {
            evidence = string.Empty;
            try {
                Component? footerText = FixedFooterText(_page);
                FooterControls controls = ScanFooterControls(_page, rect.Y, MessageGap, footerText, rect, true, default(LayoutColumn));
                bool proven = controls.Complete && controls.ParentCoverageComplete && controls.Unmeasurable == 0;
                evidence = "complete=" + controls.Complete.ToString().ToLowerInvariant() +
                    ",parentCoverage=" + controls.ParentCoverageComplete.ToString().ToLowerInvariant() +
                    ",unmeasurableControls=" + controls.Unmeasurable.ToString() +
                    ",scanReason=" + (controls.Reason.Length > 0 ? controls.Reason : "none") +
                    ",pressableTop=" + (float.IsFinite(controls.PressableTop) ? controls.PressableTop.ToString("0") : "unmeasurable") +
                    ",footerTop=" + (float.IsFinite(controls.FooterTop) ? controls.FooterTop.ToString("0") : "unmeasurable") +
                    ",intersectingControls=" + controls.Blockers.ToString();
                return ResultFixedOverlayPolicy.Decide(proven, controls.OverlapsBoard, controls.Blocker, evidence, out _);
            } catch (Exception ex) {
                evidence = "scanError=" + ex.Message;
                return ResultFixedOverlayPolicy.Decide(false, false, ResultFixedBlocker.None, evidence, out _);
            }
        }

        /// <summary>
        /// Copies the plan with opacity set to 1 and every other field unchanged.
        /// </summary>
        private static ResultFixedDrawPlan FullOpacity(ResultFixedDrawPlan plan) {
            return new ResultFixedDrawPlan(plan.Draws, plan.Overlap, plan.Proven, 1f, plan.Reason, plan.Blocker, plan.Evidence);
        }

        private static string FixedSignature(float screenWidth, float screenHeight, float font, float anchorX, float anchorY, float rectWidth, float rectHeight) {
            return ResultFixedLayout.Attempt(font, anchorX, anchorY, screenWidth, screenHeight, rectWidth, rectHeight);
        }

        /// <summary>
        /// The key combines window size, glyph, anchors, rectangle size and draw signature. A
        /// repeated key makes HeadingReports.Add return false, so each distinct placement is logged
        /// once.
        /// </summary>
        private static void ReportFixedPlacement(ResultFixedLayoutPlan plan, ResultFixedDrawPlan draw, string evidence, string extras) {
            string key = "fixed-layout|" + FixedSignature(Screen.width, Screen.height, FixedFontPixels(), FixedAnchorX(), FixedAnchorY(), plan.Rect.Width, plan.Rect.Height) + "|" + draw.Signature;
            if (!HeadingReports.Add(key)) {
                return;
            }
            Plugin.Logger?.LogInfo("[DIAG] " + draw.Describe(plan, Screen.width, Screen.height, ResultPageRolePolicy.Name(Role()), _succeeded ? "success" : "failure") +
                " fixedrect=(" + plan.Rect.X.ToString("0") + "," + plan.Rect.Y.ToString("0") + "," + plan.Rect.Width.ToString("0") + "x" + plan.Rect.Height.ToString("0") + ")" +
                ",actualglyph=" + plan.FontPixels.ToString() + "px" +
                ",anchor=(" + plan.AnchorX.ToString("0.###") + "," + plan.AnchorY.ToString("0.###") + ")" +
                ",window=" + Screen.width.ToString() + "x" + Screen.height.ToString() +
                ",opacity=" + draw.Opacity.ToString("0.##") +
                ",evidence=" + evidence + (extras ?? string.Empty) +
                "; the configured glyph and the bottom-edge midpoint are the ones drawn, nothing was clamped, shrunk or moved, and the vanilla blocks only make way on a frame this board really replaces them.");
        }

        /// <summary>
        /// A failure page yields its return-to-lobby text directly. For a success page, the search
        /// covers TextMeshPro texts under the leave-expedition button, inactive ones included. It
        /// picks the counted text with the smallest screen Y, and ties keep the earlier text. Texts
        /// whose activity cannot be read are skipped, and any exception returns null.
        /// </summary>
        private static Component? FixedFooterText(Component page) {
            try {
                CM_PageExpeditionFail? failPage = page != null ? page.TryCast<CM_PageExpeditionFail>() : null;
                if (failPage != null) {
                    return failPage.m_returnToLobby_text;
                }
                CM_PageExpeditionSuccess? successPage = page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
                if (successPage == null || successPage.m_btnLeaveExpedition == null) {
                    return null;
                }
                Component? topmost = null;
                float topmostY = float.NaN;
                foreach (TextMeshPro text in successPage.m_btnLeaveExpedition.GetComponentsInChildren<TextMeshPro>(true)) {
                    if (text == null) {
                        continue;
                    }
                    bool active;
                    try {
                        active = text.gameObject.activeInHierarchy;
                    } catch {
                        continue;
                    }
                    if (ResultFooterTextPolicy.Counts(active, HeadingAlpha(text)) && TryScreenRect(text, out LayoutRect textRect)) {
                        if (!float.IsFinite(topmostY) || !(textRect.Y >= topmostY)) {
                            topmostY = textRect.Y;
                            topmost = text;
                        }
                    }
                }
                return topmost;
            } catch {
                return null;
            }
        }
    }
}
