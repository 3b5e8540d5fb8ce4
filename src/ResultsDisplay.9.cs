/*
 * Decides on each repaint whether the result board can be placed on the result screen, and where.
 * On a success screen whose column is not yet known, Fit first spends up to two frames recording
 * the grid width and places nothing. Otherwise it sizes the clipped plate, tries the normal
 * placement and then a band fallback, and on success writes the shared layout and hold fields that
 * later frames reuse. If placement fails but a hold exists for the same page, it refits the board
 * into the held or current strip; failing that, it logs a refusal once per page and returns false
 * so nothing is drawn.
 */
using System;
using BepInEx.Logging;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
internal static partial class ResultsDisplay
{
    private static bool Fit(BoardStrip strip, PanelGrid grid, TableContent content, ImpactBoardLayout board, ImpactReport report, bool succeeded, float header = 0f)
    {
        // The negated comparison also catches NaN, because any comparison with NaN is false, so a
        // zero, negative, NaN or infinite header all become zero.
        if (!(header > 0f) || !float.IsFinite(header))
        {
            header = 0f;
        }

        LayoutColumn column = BoardColumn();
        // Probing is capped at two frames: _columnProbes goes 0 to 1, then 1 to 2, and from the
        // third call this branch is skipped even if the column is still unknown.
        if (succeeded && !column.Known && grid != null && grid.Width > 0f && _columnProbes < 2)
        {
            _columnProbes++;
            _widthProbe = grid.Width;
            if (HeadingReports.Add("success-column-probe"))
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] result board measured its own column: {grid.Width:0}x{grid.Height:0} px at the {grid.FontPixels:0}px glyph this page's table really needs, so the band can be resolved against the " +
                    $"column the board will occupy instead of the page's footer control (probe {_columnProbes}/2). " +
                    "Nothing is committed and nothing is painted on this frame - the vanilla page is kept, and the next repaint measures the strip against this width.");
            }
            // Returning false here means this frame places nothing and leaves the page as it is.
            return false;
        }

        // The plate is the clipped height of the table's rows inside the strip height; the visible
        // row count and the first row come back with it, and the header is added on top to get the
        // full height the placement must hold.
        float plate = PlateFor(grid, strip.Bottom - strip.Top, header, out int visibleRows, out int firstRow);
        float needed = plate + header;
        // The slack and the final argument depend on the screen kind and on GuestClient, so
        // success and failure screens are placed with different allowances.
        bool placed = ResultBoardHold.TryPlace(Screen.width, Screen.height, strip, grid.Width, needed, Plugin.ResultsOffsetX.Value, out LayoutRect placement,
            ResultBoardHold.PlacementSlack(!succeeded && !GuestClient(), 2f), true, succeeded && !GuestClient());
        // The band fallback is tried only after an earlier fallback placement and only when the
        // needed height fits the strip within half a pixel. For a 300px strip, 300.4px is accepted
        // and 300.6px is not.
        if (!placed && _fallbackPlaced && needed <= strip.Bottom - strip.Top + 0.5f)
        {
            placed = ResultFallbackLayout.TryPlaceInBand(Screen.width, Screen.height, strip.Top, strip.Bottom, grid.Width, needed, Plugin.ResultsOffsetX.Value, out placement);
        }

        if (placed)
        {
            // The origin is the plate itself, shifted down by the header from the placement's top
            // edge.
            LayoutRect origin = new LayoutRect(placement.X, placement.Y + header, grid.Width, plate);
            _origin = origin;
            _scrollVisible = visibleRows;
            _scrollFirst = firstRow;
            _scrollPlate = plate;
            _content = content;
            _grid = grid;
            // These hold fields record the last good layout, so a later frame whose placement
            // fails can keep the board on the same page.
            _holdValid = true;
            _holdBoard = placement;
            _holdOpacity = _fallbackPlaced ? _fallbackOpacity : 0f;
            // The page pointer, or IntPtr.Zero with no page, is what SamePage compares later to
            // decide whether the hold still applies.
            _holdPage = _page != null ? _page.Pointer : IntPtr.Zero;
            _holdStrip = strip;
            Drift.Record(Time.frameCount, strip.Top, strip.Bottom - strip.Top);

            float boardX = origin.X;
            float boardY = origin.Y;
            // The full draw diagnostic is written once. After that, a successful fit is logged
            // only while a relayout is pending, and only the first time its key is added.
            if (!_loggedDraw)
            {
                _loggedDraw = true;
                // Clamping to at least 1px keeps the fill percentage from dividing by zero when
                // the strip has no height.
                float stripHeight = Math.Max(1f, strip.Bottom - strip.Top);
                float blankAbove = Math.Max(0f, origin.Y - Math.Max(0f, strip.Top));
                float blankBelow = Math.Max(0f, strip.Bottom - origin.Bottom);
                Plugin.Logger.LogInfo(
                    $"[DIAG] influence board {board.ColumnCount} columns x {board.Rows} rows ({report.Entries.Count} players), " +
                    $"{grid.Width:0}x{grid.Height:0} px at ({boardX:0},{boardY:0}) of a {Screen.width}x{Screen.height} window, " +
                    $"{(succeeded ? "success" : "failure")} screen, anchorSource={(succeeded ? "completion-section" : "failure-strip")}, " +
                    $"blankAbove={blankAbove:0}px, blankBelow={blankBelow:0}px, band=({strip.Top:0}..{strip.Bottom:0}), bandSource={strip.FooterSource}, " +
                    $"glyph {grid.FontPixels:0}px filling {grid.Height * 100f / stripHeight:0}% of the {stripHeight:0}px strip between the completion section and the lobby button " +
                    $"({grid.Width * 100f / Math.Max(1f, Screen.width - 48f):0}% of the {Screen.width - 48}x width it was fitted to); " +
                    $"rows shown {Math.Min(visibleRows, grid.Rows):0} of {grid.Rows} in a {plate:0}px plate under the {header:0}px header " +
                    $"(first row {firstRow:0}, {grid.RowHeight:0.##}px row pitch - the plate is the height that clips the table, so this is the count a player really sees); " +
                    $"drawn by IMGUI, no vanilla report card was modified.");
            }
            else if (_relayoutPending && HeadingReports.Add("board-relaid"))
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] result board re-fitted: the page was measured again ({_relayoutReason}) and the board now stands at " +
                    $"{grid.Width:0}x{grid.Height:0} px at ({boardX:0},{boardY:0}) of a {Screen.width}x{Screen.height} window, " +
                    $"band=({strip.Top:0}..{strip.Bottom:0}), bandSource={strip.FooterSource}, glyph {grid.FontPixels:0}px, role={ResultPageRolePolicy.Name(Role())}; " +
                    $"the placement before it was laid out before this page's own wall could be read, so this line is the size and place the player really ends up with " +
                    $"(one line per page - the re-measure itself stays inside `ResultAnchorRecovery` and `ResultAnchorDrift`).");
            }
            // The pending flag is cleared on every successful placement, whether or not a line was
            // logged.
            _relayoutPending = false;
            return true;
        }

        // The hold branch runs only when the stored layout belongs to the page now shown.
        if (_holdValid && _page != null && ResultVisibility.SamePage(_holdPage, _page.Pointer))
        {
            float heldHeader = ChromeHeader();
            // An inverted held strip counts as zero height.
            float heldStrip = _holdStrip.Bottom > _holdStrip.Top ? _holdStrip.Bottom - _holdStrip.Top : 0f;
            float stripNow = strip.Bottom - strip.Top;
            // The larger of the held and current strip heights is tried first, then the current
            // one alone. With a held height of 320 and 280 now, it tries 320 and then 280.
            if (!TryFitHeld(grid, Math.Max(heldStrip, stripNow), heldHeader, strip, out float heldPlate, out int heldVisible, out int heldFirst, out LayoutRect heldBoard)
                && !TryFitHeld(grid, stripNow, heldHeader, strip, out heldPlate, out heldVisible, out heldFirst, out heldBoard))
            {
                if (HeadingReports.Add("board-growth-refused"))
                {
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] result board kept at its measured size: a refreshed {grid.Width:0}x{grid.Height:0} board cannot be placed inside this frame's strip " +
                        $"({strip.Top:0}..{strip.Bottom:0}, source={DescribeBand(strip.FooterSource)}, wall={(float.IsFinite(strip.ButtonTop) ? strip.ButtonTop.ToString("0") : "unmeasurable")}) " +
                        $"nor inside the strip it was measured into ({_holdStrip.Top:0}..{_holdStrip.Top + heldStrip:0}), so the grid already on the page is kept and the next snapshot asks again.");
                }
                _relayoutPending = false;
                // It returns true even though nothing was refitted, so the board already drawn
                // stays on screen.
                return true;
            }

            _content = content;
            _grid = grid;
            _scrollVisible = heldVisible;
            _scrollFirst = heldFirst;
            _scrollPlate = heldPlate;
            _relayoutPending = false;
            _holdBoard = heldBoard;
            // A zero plate falls back to the grid's full height for the origin.
            _origin = new LayoutRect(heldBoard.X, heldBoard.Y + heldHeader, _grid.Width, heldPlate > 0f ? heldPlate : _grid.Height);
            if (HeadingReports.Add("board-kept"))
            {
                Plugin.Logger?.LogInfo(
                    $"[DIAG] result board kept: the strip measured {strip.Top:0}..{strip.Bottom:0} cannot hold the {grid.Width:0}x{grid.Height:0} board whole, so the refreshed rows are drawn into a {heldPlate:0}px plate at ({heldBoard.X:0},{heldBoard.Y:0}) of this page's own strip (rows {heldFirst}..{heldFirst + heldVisible - 1}, {heldVisible} whole rows), " +
                    "and only the lobby button is read from here on - the plate is never grown through a wall the page has drawn.");
            }
            return true;
        }

        // The refusal is logged once per page through the policy, which also takes the forced
        // flags into account.
        if (ResultReportPolicy.OncePerPage(HeadingReports, "fit-failed", Forced, _forcedOutcomePending))
        {
            Plugin.Logger?.LogWarning(
                $"[DIAG] result board cannot fit: role={ResultPageRolePolicy.Name(Role())}, page={(succeeded ? "success" : "failure")}, " +
                $"top={strip.Top:0}, bottom={strip.Bottom:0}, strip={strip.Bottom - strip.Top:0}px, grid={grid.Width:0}x{grid.Height:0}, " +
                $"need={grid.Height:0}px at the {grid.FontPixels:0}px glyph it was built with (floor={_boardFloor:0}px for {grid.Rows} rows), " +
                $"have={strip.Bottom - strip.Top:0}px, footerSource={strip.FooterSource}, buttonTop={(float.IsFinite(strip.ButtonTop) ? strip.ButtonTop.ToString("0") : "unmeasurable")}, " +
                $"screen={Screen.width}x{Screen.height}{(Forced ? ", forcedByF8=true - this press is answered by a refusal line, never silence" : string.Empty)}" +
                $"; nothing is drawn over the page - the vanilla result screen is kept and the strip is measured again.");
        }
        // False tells the caller that nothing is placed this frame.
        return false;
    }
}
}
