/*
 * Builds the end-of-run combat table from the players' tracked counters, fits it into the results
 * page, and latches it there. Prepare builds the report and layout, tries a strict fit, and lets
 * ResultPlacementPolicy choose between placing, holding back for another frame, or falling back to
 * the screen's own geometry. When a fallback fit fails, ResultFallbackLadder lowers its height
 * floor one step. FitBoard sets the font size and stores it in _fontFloor, which RefreshBoardData
 * reuses later. Static fields (_strictMisses, _fallbackMisses, _fallbackFloorScale,
 * _fallbackOpacity, _grid, _content, _fontFloor) carry state from one call to the next.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Puts the table where the game shows its results.
/// </summary>
internal static partial class ResultsDisplay
{
    static void Prepare(Component page, bool succeeded)
    {
        // Set before any fit is tried, so TryFit's refusal text can report the minimum board
        // height for the full row count at six row ems.
        _boardFloor = ResultsFontGrowth.MinimumBoardHeight(
            ImpactBoard.RowCount(true), HudTable.RowEm(6), Plugin.Density);

        // When placeable is false, the && below skips TryFit, so missWhy keeps its preset
        // placement-refused text.
        bool placeable = Placement(page, succeeded, out float boardTop, out float room, out BoardStrip strip);

        var report = BuildReport(succeeded);
        // An empty roster returns before either miss counter is spent, so waiting for player
        // counters does not use up the strict budget.
        if (report.Entries.Count == 0)
        {
            if (HeadingReports.Add("empty-roster"))
                Plugin.Logger?.LogWarning("[DIAG] result board waiting: no retained player counters.");
            return;
        }

        var layout = ImpactBoard.Build(report, splitKillTiers: true, expeditionSucceeded: succeeded);
        // Saved before the placement outcome is known, so the report is stored even when the board
        // is held back this call.
        ResultsSaver.Save(page, succeeded, layout, report, CombatSync.Generation);
        var content = new TableContent
        {
            Columns = layout.Columns,
            Text = layout.Text,
            Colors = Colors(layout, report),
            FieldSeparator = " / ",
            Dividers = Dividers(layout),
            Kinds = layout.Kinds,
        };

        // Cleared for the strict attempt; it is set true only around the fallback TryFit and
        // cleared again if that fit fails.
        _fallbackPlaced = false;

        string missWhy = "reason=placement-refused,room=unmeasurable,source=" + strip.FooterSource;
        bool strictPlaced = placeable && TryFit(content, layout, report, strip, room, succeeded, out missWhy);
        var outcome = ResultPlacementPolicy.Decide(strictPlaced, _strictMisses, Forced);
        if (outcome == ResultPlacementOutcome.PlacedStrict)
        {
            // A strict placement resets both miss counters and returns the fallback floor scale
            // and opacity to 1, so a later page starts from the full floor.
            _strictMisses = 0;
            _fallbackMisses = 0;
            _fallbackFloorScale = 1f;
            _fallbackOpacity = 1f;
            FinishPlacement(succeeded, strip);
            return;
        }

        // One strict miss is spent, then the policy is asked again with the new count; Deferred
        // means the budget still has room and the board waits for a later call.
        _strictMisses = ResultPlacementPolicy.Spend(_strictMisses);
        if (ResultPlacementPolicy.Decide(false, _strictMisses, Forced) == ResultPlacementOutcome.Deferred)
        {
            ReportHeldBack("prepare", placeable ? "fit-refused" : "strip-refused", missWhy);
            return;
        }

        // The strict measure spent its budget: place on the screen's own geometry and report how
        // well it fit.
        if (!FallbackPlacement(page, succeeded, out boardTop, out room, out strip, out string fallbackWhy))
        {
            // Only the fallback counter is spent here; the floor is not lowered, because no fit
            // was attempted.
            _fallbackMisses = ResultPlacementPolicy.Spend(_fallbackMisses);
            ReportHeldBack("prepare", "fallback-unavailable", fallbackWhy + ", misses=" + _fallbackMisses
                + ",floor=" + FallbackFloor().ToString("0") + "px");
            return;
        }

        _fallbackPlaced = true;
        if (!TryFit(content, layout, report, strip, room, succeeded, out string refusal))
        {
            _fallbackPlaced = false;
            _fallbackMisses = ResultPlacementPolicy.Spend(_fallbackMisses);
            // Read before the ladder steps, so the report can show both the floor that failed and
            // the next one.
            float placedFloor = FallbackFloor();
            _fallbackFloorScale = ResultFallbackLadder.Next(_fallbackFloorScale);
            // Exhausted when the next floor is no more than 0.01px lower than the one that failed,
            // or that floor is already at the smallest drawable height for the full row count.
            bool exhausted = FallbackFloor() <= placedFloor + 0.01f
                || placedFloor <= ResultsBandFit.MinimumDrawableHeight(ImpactBoard.RowCount(true),
                    Plugin.Density) + 0.01f;
            ReportHeldBack("prepare", exhausted ? "fallback-floor-exhausted" : "fallback-fit-refused",
                refusal + ", " + fallbackWhy + ", misses=" + _fallbackMisses
                + ",floor=" + placedFloor.ToString("0") + "px"
                + ",next=" + FallbackFloor().ToString("0") + "px"
                + ",opacity=" + _fallbackOpacity.ToString("0.00")
                + (exhausted ? ", the page has no room for even the shortest board this build can draw" : ""));
            return;
        }

        // The message is written only when HeadingReports.Add accepts the key, which has one form
        // for success and one for failure.
        if (HeadingReports.Add("fallback-" + (succeeded ? "success" : "failure")))
            Plugin.Logger?.LogInfo((succeeded ? "[DIAG] success" : "[DIAG] failure")
                + " board placed from the fail-open safe area: " + fallbackWhy
                + ", strictRefusals=" + _strictMisses + " of 60 frames before the budget is spent"
                + ", forcedByF8=" + Forced
                + ", role=" + ResultPageRolePolicy.Name(Role())
                + "; the page's own anchors could not be proven, so the screen's "
                + "own geometry is used and the page's controls are stepped around instead of the board being dropped.");
        FinishPlacement(succeeded, strip);
    }

    /// <summary>
    /// Fits one candidate board into one <see cref="BoardStrip"/> and latches it, or says why it
    /// would not: the measured room, the board's floor, the grid and the geometry source.
    /// </summary>
    private static bool TryFit(TableContent content, ImpactBoardLayout board, ImpactReport report,
        BoardStrip strip, float room, bool succeeded, out string refusal)
    {
        // Built first so that each failing branch below only has to put its own reason= field in
        // front; non-finite values are printed as words rather than numbers.
        refusal = "room=" + (float.IsFinite(room) ? room.ToString("0") + "px" : "unmeasurable")
            + ",boardFloor=" + (float.IsFinite(_boardFloor) ? _boardFloor.ToString("0") : "unmeasured")
            + ",source=" + strip.FooterSource;
        // Written as !(room > 0) so that a NaN room is refused along with zero and negative room.
        if (!(room > 0))
        {
            refusal = "reason=strip-empty," + refusal;
            return false;
        }

        // A 48px margin off the screen width with a 320px minimum: on a 1920px screen the board
        // may be 1872px wide.
        float boardWidth = Mathf.Max(320f, Screen.width - 48f);
        PanelGrid grid = FitBoard(content, room, boardWidth, succeeded, strip.ButtonHeight);
        if (grid == null)
        {
            refusal = "reason=grid-unmeasurable,rows=" + content.Rows + ",columns=" + content.ColumnCount + ","
                + refusal;
            return false;
        }

        // Fit's result is combined with whether _grid and _content are both set, so a placement
        // counts only when the board's state is in place.
        if (!ResultBoardLatch.Placed(Fit(strip, grid, content, board, report, succeeded),
            gridReady: _grid != null, contentReady: _content != null))
        {
            refusal = "reason=fit-refused,grid=" + grid.Width.ToString("0") + "x" + grid.Height.ToString("0")
                + ",strip=(" + strip.Top.ToString("0") + ".." + strip.Bottom.ToString("0") + "),"
                + refusal;
            return false;
        }

        return true;
    }

    private static void FinishPlacement(bool succeeded, BoardStrip strip)
    {
        _placed = true;
        _placedSucceeded = succeeded;
        // The && chain calls LatchFallback only for footer sources other than the two named here,
        // passing whether the button, the anchor and a finite button height were all measured.
        _placedOnFallback = strip.FooterSource != ResultFooterSource.ClientNoFooterSafeArea
            && strip.FooterSource != ResultFooterSource.BelowActions
            && ResultAnchorRecovery.LatchFallback(_fallbackRecoveries,
                strip.ButtonMeasured && strip.AnchorMeasured && float.IsFinite(strip.ButtonHeight));
    }

    /// <summary>
    /// Sizes the table to its room, between the band's floor and the shared font cap, and returns
    /// the grid.
    /// </summary>
    private static PanelGrid FitBoard(TableContent content, float room, float boardWidth, bool succeeded,
        float buttonHeight = float.NaN)
    {
        // The shared font size is the upper bound, kept at 1 or more.
        int cap = Mathf.Max(1, PanelBehaviour.FontSizeForSharing);

        // buttonHeight defaults to NaN when the caller has no button measurement.
        int floor = ResultsFontGrowth.ReadabilityFloor(buttonHeight);

        // bandFloor can come out below the readability floor; bandSqueezed says that this
        // happened.
        int bandFloor = ResultsBandFit.FloorForBand(room, content.Rows, Plugin.Density,
            floor, out bool bandSqueezed, rowEm: 1.5f);
        if (bandSqueezed && HeadingReports.Add("band-squeezed"))
            Plugin.Logger?.LogInfo("[DIAG] settlement board squeezed by its band: room=" + room.ToString("0")
                + "px for " + content.Rows + " rows allows a " + bandFloor + "px glyph, "
                + "below the " + floor + "px this page would have liked; the glyph and the row shrink "
                + "together so nothing is drawn outside [top, bottom], and the page is not left without "
                + "a table. role="
                + ResultPageRolePolicy.Name(Role()) + ".");

        // FitBoardIntoStrip searches sizes between the cap and bandFloor, measuring each with
        // NaturalSize; ScaleSize then applies the user's result font scale against the same room
        // and width.
        int fontSize = ResultsZoom.ScaleSize(
            ResultsFontGrowth.FitBoardIntoStrip(cap, bandFloor, int.MaxValue, room, boardWidth,
                size => NaturalSize(content, size, bandFloor), out int fitFloor),
            Plugin.ResultFontScale(succeeded), room, boardWidth, size => NaturalSize(content, size, bandFloor));

        // Clamps fitFloor to no more than fontSize and no less than bandFloor: with fitFloor 14,
        // fontSize 10 and bandFloor 8 it becomes 10; with fontSize 6 it becomes 8.
        fitFloor = Mathf.Max(bandFloor, Mathf.Min(fitFloor, fontSize));

        if (bandSqueezed)
            fitFloor = Mathf.Min(fitFloor, Mathf.Max(3, fontSize));

        PanelGrid grid = BoardGrid(content, fontSize, fitFloor, room, boardWidth);

        // The band floor brings the table back when the grid would exceed the strip.
        if (!InStrip(grid, room, boardWidth) && fitFloor > bandFloor)
        {
            fitFloor = bandFloor;
            grid = BoardGrid(content, fontSize, fitFloor, room, boardWidth);
        }

        // Kept so RefreshBoardData can rebuild at the same floor without fitting again.
        _fontFloor = fitFloor;

        return grid;
    }

    private static PanelGrid BoardGrid(TableContent content, int fontSize, int floor, float room,
        float boardWidth)
    {
        return HudTable.BuildGrid(content, fontSize, Plugin.Density, boardWidth, room, floor);
    }

    private static bool InStrip(PanelGrid grid, float room, float boardWidth)
    {
        // Half a pixel of tolerance on each axis allows for rounding in the measured grid.
        return grid != null && grid.Height <= room + 0.5f && grid.Width <= boardWidth + 0.5f;
    }

    private static ResultTableSize NaturalSize(TableContent content, int fontSize, int minimumPixels = 6)
    {
        // Infinite width and room leave the grid unconstrained, so the returned size is what the
        // content needs at this font size.
        var baseline = HudTable.BuildGrid(content, fontSize, Plugin.Density, float.PositiveInfinity,
            float.PositiveInfinity, minimumPixels);
        return baseline == null ? ResultTableSize.None : new ResultTableSize(baseline.Width, baseline.Height);
    }

    /// <summary>Whether the roster the result drew is the roster there is now.</summary>
    private static bool RefreshBoardData(Component page, bool succeeded)
    {
        // False tells the caller that the board must be filled again; it is also returned when the
        // roster's shape changed.
        if (page == null || _grid == null || _content == null)
            return false;
        var report = BuildReport(succeeded);
        if (report.Entries.Count == 0)
            return true;

        var layout = ImpactBoard.Build(report, splitKillTiers: true, expeditionSucceeded: succeeded);
        ResultsSaver.Save(page, succeeded, layout, report, CombatSync.Generation);
        if (layout.Rows != _grid.Rows || layout.ColumnCount != _grid.Columns)
        {
            // The roster changed shape: refill rather than patch this table.
            return false;
        }
        var content = new TableContent
        {
            Columns = layout.Columns,
            Text = layout.Text,
            Colors = Colors(layout, report),
            FieldSeparator = " / ",
            Dividers = Dividers(layout),
            Kinds = layout.Kinds,
        };

        float boardWidth = Mathf.Max(320f, Screen.width - 48f);
        // Rebuilt at the drawn grid's rounded font size, height and _fontFloor, so it can be
        // checked against the space the current table takes.
        PanelGrid refreshedGrid = HudTable.BuildGrid(content, Mathf.Max(1, Mathf.RoundToInt(_grid.FontPixels)),
            Plugin.Density, boardWidth, _grid.Height, _fontFloor);

        // Only a grid that needs more than the current fields leads to a strict re-fit; in the
        // branch that returns here, _content is not replaced.
        if (refreshedGrid != null && !GridCovers(_grid, refreshedGrid)
            && Placement(page, succeeded, out float boardTop, out float room, out BoardStrip strip) && room > 0)
        {
            PanelGrid strictFit = FitBoard(content, room, boardWidth, succeeded, strip.ButtonHeight);
            if (strictFit != null
                && (!Fit(strip, strictFit, content, layout, report, succeeded) || !ReferenceEquals(_grid, strictFit)))
                return true;
        }

        _content = content;
        return true;
    }

    /// <summary>
    /// Whether the fitted grid needs no more than the existing one, column field by column field,
    /// so applying a re-fit cannot widen past a container sized for it.
    /// </summary>
    private static bool GridCovers(PanelGrid current, PanelGrid required)
    {
        if (current == null || required == null || current.Rows != required.Rows
            || current.Columns != required.Columns)
            return false;
        // A required font more than 0.5px smaller than the current one counts as not covered.
        if (required.FontPixels < current.FontPixels - 0.5f)
            return false;
        if (current.FieldWidths == null || required.FieldWidths == null)
            return false;

        for (int c = 0; c < current.Columns; c++)
        {
            float[] have = current.FieldWidths[c];
            float[] need = required.FieldWidths[c];
            if (have == null || need == null || have.Length != need.Length)
                return false;
            for (int f = 0; f < have.Length; f++)
                if (need[f] > have[f] + 0.5f)
                    return false;
        }
        return true;
    }

    /// <summary>
    /// One impact input per player in the settlement view, in display order, scored with the
    /// configured support-role bonuses.
    /// </summary>
    private static ImpactReport BuildReport(bool countLoneSurvivor)
    {
        var inputs = new List<ImpactInput>();
        // Ordering by DisplaySlot makes entry i of the report the player in board column i+1,
        // which ToneColor relies on.
        foreach (CombatPlayer player in CombatTracker.SettlementView().OrderBy(entry => entry.DisplaySlot))
        {
            WeaponCombatStats primary = WeaponOf(player, Player.InventorySlot.GearStandard);
            WeaponCombatStats secondary = WeaponOf(player, Player.InventorySlot.GearSpecial);
            WeaponCombatStats melee = WeaponOf(player, Player.InventorySlot.GearMelee);
            WeaponCombatStats tool = WeaponOf(player, Player.InventorySlot.GearClass);
            // The three weapon slots pass only their counters, while the tool slot passes its
            // whole stats object; a missing weapon passes null.
            ImpactInput input = ImpactInput.From(player.Name, player.Total, player.Impact, player.SupportRole,
                primary?.Counters, secondary?.Counters, melee?.Counters, tool);
            input.Lookup = player.Lookup;
            input.PrimaryName = Name(primary);
            input.SecondaryName = Name(secondary);
            input.MeleeName = Name(melee);
            inputs.Add(input);
        }

        // The scoring file's bonuses win; a missing bonus setting scores as 1, meaning no bonus.
        double firepowerBonus = Plugin.Scoring != null ? Plugin.Scoring.SupportRoleFirepowerBonus : Plugin.SupportRoleFirepowerBonus != null ? Plugin.SupportRoleFirepowerBonus.Value : 1d;
        double utilityBonus = Plugin.Scoring != null ? Plugin.Scoring.SupportRoleUtilityBonus : Plugin.SupportRoleUtilityBonus != null ? Plugin.SupportRoleUtilityBonus.Value : 1d;
        // The caller passes the expedition's success flag as countLoneSurvivor.
        ImpactReport report = ImpactScoring.Evaluate(inputs, Plugin.ScoringWeights(), firepowerBonus, utilityBonus, countLoneSurvivor);
        report.Spawns = CombatTracker.SpawnTotal;
        return report;
    }

    private static WeaponCombatStats WeaponOf(CombatPlayer player, Player.InventorySlot slot)
    {
        // The slot enum is cast to a byte to look up the player's weapon rows.
        return player != null ? WeaponRows.For(player.Weapons, (byte)slot) : null;
    }

    private static string Name(WeaponCombatStats weapon)
    {
        // A missing weapon or an empty name both come out as an empty string.
        return weapon != null && !string.IsNullOrEmpty(weapon.Name) ? weapon.Name : string.Empty;
    }

    private static UnityEngine.Color[,] Colors(ImpactBoardLayout board, ImpactReport report)
    {
        int rows = board.Rows, columns = board.ColumnCount;
        var colors = new Color[rows, columns];
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                colors[row, column] = ToneColor(board.Tone(row, column), column, report);
        return colors;
    }

    /// <summary>This cell's paint by its tone; a player column takes that player's colour.</summary>
    private static Color ToneColor(ImpactTone tone, int column, ImpactReport report)
    {
        switch (tone)
        {
            case ImpactTone.PlayerColor:
                // Column 0 is not a player column; column 1 maps to report entry 0. Any column
                // outside the entries, or a null report, is painted white.
                int entry = column - 1;
                return report != null && entry >= 0 && entry < report.Entries.Count
                    ? CombatTracker.PlayerColor(report.Entries[entry].Input.Lookup)
                    : Color.white;
            case ImpactTone.Gold:
                // Fixed RGB values in the 0 to 1 range for the gold, silver and copper tones.
                return new Color(1f, 0.84f, 0f);
            case ImpactTone.Silver:
                return new Color(0.75f, 0.75f, 0.75f);
            case ImpactTone.Copper:
                return new Color(0.80f, 0.50f, 0.20f);
            default:
                return Color.white;
        }
    }
}
