using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Draws the result board in the band the game's result screens leave empty, sized from
/// the live screen.
/// </summary>
internal static partial class ResultsDisplay
{
    /// <summary>
    /// Places the grid in the vanilla strip, holding on disagreement.
    ///
    /// When the strip refuses the grid and the board was placed by the fallback band, the
    /// bounded below-panel band is tried next. Otherwise a board already held on the same
    /// page keeps its place while it still fits the newly measured strip.
    /// </summary>
    /// <returns>False when nothing was drawn because the viewport cannot hold the board.</returns>
    private static bool Fit(BoardStrip strip, PanelGrid grid, TableContent content, ImpactBoardLayout board, ImpactReport report, bool succeeded)
    {
        float spanWidth = UnityEngine.Screen.width;
        float spanHeight = UnityEngine.Screen.height;
        // Below-panel failure placement is a fallback, tried only after the strip refuses.
        bool placed = ResultBoardHold.TryPlace(spanWidth, spanHeight, strip, grid.Width, grid.Height, Plugin.ResultsOffsetX.Value, out LayoutRect fresh, BoardSlack, false);
        // The band fallback is tried only when the board was already placed by the fallback path;
        // any other refused placement falls through to the held board or to drawing nothing.
        if (!placed && _fallbackPlaced)
            placed = ResultFallbackLayout.TryPlaceInBand(spanWidth, spanHeight,
                       strip.Top, strip.Bottom, grid.Width, grid.Height,
                       Plugin.ResultsOffsetX.Value, out fresh);

        if (placed)
        {
            _origin = fresh;
            _content = content;
            _grid = grid;
            // Cap a fallback board's opacity so it cannot read as fully opaque while it
            // runs past the band below the receipt.
            if (_fallbackPlaced && float.IsFinite(strip.Bottom) && fresh.Bottom > strip.Bottom + 0.5f && !(strip.Bottom <= strip.Top))
            {
                // Math.Min only ever lowers the opacity, so once it is capped it stays at 0.55 or
                // below for as long as _fallbackOpacity is not reset.
                _fallbackOpacity = Math.Min(_fallbackOpacity, ResultFallbackLayout.OverlapOpacity);
                // Each HeadingReports key logs once per set, which keeps these per-frame paths
                // from filling the log.
                if (HeadingReports.Add("fallback-over-band"))
                    Plugin.Logger?.LogInfo($"[DIAG] fail-open board taller than its band: overBand=({strip.Top:0}..{strip.Bottom:0}) is {strip.Bottom - strip.Top:0}px and the grid is {grid.Height:0}px, so the board keeps the band's top edge ({fresh.Y:0}) and is drawn at opacity {_fallbackOpacity:0.00} instead of sliding up over the page above it. role={ResultPageRolePolicy.Name(Role())}, screen={UnityEngine.Screen.width}x{UnityEngine.Screen.height}.");
            }

            _holdValid = true;
            _holdBoard = fresh;
            // A board placed in the strip itself records opacity 0 here; only a fallback board
            // carries its opacity into the hold.
            _holdOpacity = _fallbackPlaced ? _fallbackOpacity : 0f;
            _holdStrip = strip;
            // Drift is fed only on successful placement, so frames served by the held board leave
            // no samples.
            Drift.Record(UnityEngine.Time.frameCount, strip.Top, strip.Bottom - strip.Top);
            float px = fresh.X, py = fresh.Y;
            if (!_loggedDraw)
            {
                _loggedDraw = true;
                // The vertical space the board was fitted into and what the grid occupies in it.
                float stripHeight = Math.Max(1f, strip.Bottom - strip.Top);
                // A negative strip top is clamped to 0 so the gap above is measured from the
                // window edge.
                float blankAbove = Math.Max(0f, py - Math.Max(0f, strip.Top));
                float blankBelow = Math.Max(0f, strip.Bottom - fresh.Bottom);
                Plugin.Logger!.LogInfo(
                    $"[DIAG] influence board {board.ColumnCount} columns x {board.Rows} rows ({report.Entries.Count} players), {grid.Width:0}x{grid.Height:0} px" +
                    $" at ({px:0},{py:0}) of a {UnityEngine.Screen.width}x{UnityEngine.Screen.height} window, {(succeeded ? "success" : "failure")} screen," +
                    $" anchorSource={(succeeded ? "completion-section" : "failure-strip")}, blankAbove={blankAbove:0}px, blankBelow={blankBelow:0}px," +
                    $" glyph {grid.FontPixels:0}px filling {grid.Height * 100f / stripHeight:0}% of the {stripHeight:0}px strip between the completion section and the lobby button ({grid.Width * 100f / Math.Max(1f, UnityEngine.Screen.width - 48f):0}% of the {UnityEngine.Screen.width - 48}x width it was fitted to); drawn by IMGUI, no vanilla report card was modified.");
            }

            return true;
        }

        // The held board is reused only on the page it was measured on, compared by native
        // pointer; a new page with a refused strip draws nothing.
        if (_holdValid && _page != null && ResultVisibility.SamePage(_holdPage, _page.Pointer))
        {
            // A held grid keeps its place only while it still fits the newly measured strip.
            if (!ResultBoardHold.HeldGridFits(_holdStrip, strip, _holdBoard,
                    grid.Height, UnityEngine.Screen.height,
                    BoardSlack))
            {
                if (HeadingReports.Add("board-growth-refused"))
                    Plugin.Logger?.LogInfo($"[DIAG] result board kept at its measured size: a refreshed {grid.Width:0}x{grid.Height:0} board would cross the wall the held grid has to stay above (wall={(float.IsFinite(strip.ButtonTop) ? strip.ButtonTop.ToString("0") : "unmeasurable")}, source={DescribeBand(strip.FooterSource)}) or run past the strip it was measured into ({_holdStrip.Top:0}..{_holdStrip.Bottom:0}), so the grid already on the page is kept and the next snapshot asks again.");
                // Returning true here keeps the board from the previous frame on screen unchanged,
                // since _origin, _content and _grid are left as they were; the next call measures
                // again.
                return true;
            }

            // The held rectangle is reused as it stands, so a refreshed grid of the same height is
            // drawn at the earlier position rather than at one derived from the new strip.
            _origin = _holdBoard;
            _content = content;
            _grid = grid;
            if (HeadingReports.Add("board-held"))
                Plugin.Logger?.LogInfo($"[DIAG] result board kept: the strip measured {strip.Top:0}..{strip.Bottom:0} cannot hold the {grid.Width:0}x{grid.Height:0} board that is already up, so it keeps the place it was measured into at ({_holdBoard.X:0},{_holdBoard.Y:0}), and only the lobby button is read from here on.");
            return true;
        }

        if (HeadingReports.Add("fit-failed"))
            Plugin.Logger?.LogWarning($"[DIAG] result board cannot fit: role={ResultPageRolePolicy.Name(Role())}, page={(succeeded ? "success" : "failure")}, " +
                $"top={strip.Top:0}, bottom={strip.Bottom:0}, strip={strip.Bottom - strip.Top:0}px, grid={grid.Width:0}x{grid.Height:0}, " +
                $"need={grid.Height:0}px at the {grid.FontPixels:0}px glyph it was built with (floor={_boardFloor:0}px for {grid.Rows} rows), " +
                $"have={strip.Bottom - strip.Top:0}px, footerSource={strip.FooterSource}, buttonTop={(float.IsFinite(strip.ButtonTop) ? strip.ButtonTop.ToString("0") : "unmeasurable")}, " +
                $"screen={UnityEngine.Screen.width}x{UnityEngine.Screen.height}; nothing is drawn over the page - the vanilla result screen is kept and the strip is measured again.");
        // False means nothing was drawn this call and no hold state was touched.
        return false;
    }
}
