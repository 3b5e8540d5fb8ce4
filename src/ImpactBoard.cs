/*
 * Turns an ImpactReport into a settlement scoreboard: jagged arrays of text fields and tones, with
 * row labels in column 0 and one column per report entry. Build fills 14 fixed rows of per-player
 * facts, then a labelled separator, then metric rows in ImpactScoring.Order. In split mode, Kills
 * expands into three tier rows followed by the melee and scout rows. Every write goes through Put,
 * which checks bounds and stores a cell's fields together with its tone. SplitKillTiersFor chooses
 * between the split and merged row counts from the available height. Build sums squad damage once
 * and passes it down, so every share cell divides by the same total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// The fixed guest board. Rows are the final scorecard kinds plus one labelled separator; columns are player slots.
/// </summary>
public static class ImpactBoard
{
    /// <summary>
    /// Rows 0 through 13 hold the per-player fixed cells. Because indexes start at zero, this count
    /// is also the index of the separator row.
    /// </summary>
    public const int FixedRows = 14;
    public const int SeparatorRows = 1;
    /// <summary>Separator between the scan part and the tool part of the tool cell.</summary>
    public const string ValueSeparator = " / ";
    /// <summary>
    /// The separator sits directly after the fixed rows, and the first metric row is at FixedRows +
    /// SeparatorRows (15).
    /// </summary>
    private const int MetricHeaderRow = FixedRows; // Separator: 14.

    /// <summary>
    /// Split mode writes five rows for Kills (minor, elite, boss, melee, scout) and none for
    /// MeleeKills or ScoutKills on their own. Merged mode writes three rows for those same metrics,
    /// so split mode has two more rows. These counts must match the rows Build actually emits;
    /// MetricRow silently drops rows past the array end.
    /// </summary>
    public static int MetricRowCount(bool splitKillTiers) => splitKillTiers ? 15 : 13;

    /// <summary>
    /// Worked example: split gives 14 + 1 + 15 = 30 rows, and merged gives 14 + 1 + 13 = 28 rows.
    /// </summary>
    public static int RowCount(bool splitKillTiers) => FixedRows + SeparatorRows + MetricRowCount(splitKillTiers);

    /// <summary>
    /// Whether the vertical room keeps the split kill tier rows.
    /// Rooms where the split layout still reaches the glyph cap keep them; otherwise the layout with the larger glyph wins.
    /// </summary>
    public static bool SplitKillTiersFor(float room, float emPerGlyph)
    {
        // Inputs that are unusable, being non-finite or non-positive, fall back to the split
        // layout.
        if (!float.IsFinite(room) || room <= 0f) return true;
        if (!float.IsFinite(emPerGlyph) || emPerGlyph <= 0f) return true;
        int split = RowCount(true);
        int merged = RowCount(false);
        int splitGlyph = GlyphFor(room, split, emPerGlyph);
        int mergedGlyph = GlyphFor(room, merged, emPerGlyph);
        // Worked example: with room 210 and emPerGlyph 1, split gives 210/30 = 7, which is at
        // least 6, so split is kept. With room 168, split gives 5 and merged gives 168/28 = 6, so
        // merged wins. With room 150, both give 5, so split is kept.
        if (splitGlyph >= 6) return true;
        // Merging rows is chosen only when it strictly enlarges the whole-number glyph size.
        return mergedGlyph <= splitGlyph;
    }

    private static int GlyphFor(float room, int rows, float emPerGlyph)
    {
        // Returns 0 for any invalid input, so a broken measurement compares as the smallest
        // possible glyph.
        if (rows < 1 || !float.IsFinite(room) || room <= 0f) return 0;
        if (!float.IsFinite(emPerGlyph) || emPerGlyph <= 0f) return 0;
        float cell = room / rows;
        if (!(cell > 0f)) return 0;
        // The per-row height is divided by the em size and floored; for example, 168 over 30 rows
        // at 1 em gives 5.6, which becomes 5.
        return (int)Math.Floor(cell / emPerGlyph);
    }

    /// <summary>
    /// Ranks 1 to 3 get medal tones. Every other rank, including 0 or a negative number, is
    /// Neutral.
    /// </summary>
    public static ImpactTone RankTone(int rank) => rank switch
    {
        1 => ImpactTone.Gold,
        2 => ImpactTone.Silver,
        3 => ImpactTone.Copper,
        _ => ImpactTone.Neutral,
    };

    /// <summary>
    /// Null becomes an empty string, so a cell never holds a null field.
    /// </summary>
    public static string[] Single(string text) => new[] { text ?? string.Empty };

    /// <summary>
    /// Null stats give one placeholder field. DamageAndShare gives two fields (damage, then share).
    /// Projectiles returns whatever field array the formatter produces. Any other column gives one
    /// placeholder.
    /// </summary>
    public static string[] WeaponFields(PlayerCombatStats? stats, PanelColumn column, double squadDamage)
    {
        if (stats is null) return new[] { CombatStrings.Placeholder };
        switch (column)
        {
            case PanelColumn.DamageAndShare: return new[]
            {
                CombatStatsFormatter.FormatDamage(stats.EnemyDamage),
                CombatStatsFormatter.FormatShare(stats, squadDamage),
            };
            case PanelColumn.Accuracy: return new[] { CombatStatsFormatter.AccuracyText(stats) };
            case PanelColumn.WeakspotAccuracy: return new[] { CombatStatsFormatter.WeakspotText(stats) };
            case PanelColumn.Projectiles: return CombatStatsFormatter.ProjectileFields(stats);
            default: return new[] { CombatStrings.Placeholder };
        }
    }

    /// <summary>
    /// The first column's fields come first, then the second's. For Accuracy plus WeakspotAccuracy
    /// this gives two fields in one cell, or two placeholders when stats is null.
    /// </summary>
    public static string[] WeaponFields(PlayerCombatStats? stats, PanelColumn first, PanelColumn second, double squadDamage)
    {
        var firstFields = WeaponFields(stats, first, squadDamage);
        var secondFields = WeaponFields(stats, second, squadDamage);
        var fields = new string[firstFields.Length + secondFields.Length];
        Array.Copy(firstFields, fields, firstFields.Length);
        Array.Copy(secondFields, 0, fields, firstFields.Length, secondFields.Length);
        return fields;
    }

    /// <summary>Build the board from player entities at settlement.</summary>
    public static ImpactBoardLayout Build(ImpactReport? report, bool splitKillTiers, bool expeditionSucceeded)
    {
        // A null report is replaced by an evaluation of nulls, so the rest of the method always
        // has an Entries list and Spawns to read.
        report ??= ImpactScoring.Evaluate(null, null);
        var entries = report.Entries;
        int count = entries.Count;
        // Column i + 1 shows entries[i]. With no entries, only the label column exists.
        int columns = 1 + count;
        int rows = RowCount(splitKillTiers);
        var columnKinds = new PanelColumn[columns];
        columnKinds[0] = PanelColumn.ImpactLabel;
        for (int i = 1; i < columns; i++) columnKinds[i] = PanelColumn.ImpactValue;
        var text = new string[rows][][];
        var tones = new ImpactTone[rows][];
        var kinds = new ImpactRowKind[rows];
        // Every cell starts as one empty field with a Neutral tone, so any cell that is never
        // written still renders as blank rather than null.
        for (int r = 0; r < rows; r++)
        {
            text[r] = new string[columns][];
            tones[r] = new ImpactTone[columns];
            for (int c = 0; c < columns; c++) { text[r][c] = Single(string.Empty); tones[r][c] = ImpactTone.Neutral; }
        }

        // The label list is indexed from 0 to FixedRows - 1, so it must hold at least 14 labels in
        // row order.
        var rowLabels = CombatStrings.ImpactRowLabels();
        // Damage shares use only the squad guests listed here.
        double squadDamage = 0;
        // Negative damage counts as 0, so it cannot shrink the denominator used by every share
        // cell.
        for (int i = 0; i < count; i++) squadDamage += Math.Max(0, entries[i].Input.EnemyDamage);

        for (int row = 0; row < FixedRows; row++)
        {
            Put(text, tones, row, 0, Single(rowLabels[row]));
            // The row index is cast straight to the row kind, so the first 14 ImpactRowKind values
            // must follow the fixed row order.
            kinds[row] = (ImpactRowKind)row;
        }

        Put(text, tones, MetricHeaderRow, 0, Single(CombatStrings.ImpactMetricHeader));
        kinds[MetricHeaderRow] = ImpactRowKind.Separator;

        for (int i = 0; i < count; i++)
        {
            int column = i + 1;
            var entry = entries[i];
            var input = entry.Input;
            // Row 0 shows rank and name, for example "#2 Name", in the player-colour tone. Row 1
            // shows the score with a medal tone taken from the rank.
            Put(text, tones, 0, column, Single($"#{entry.Rank.ToString(CultureInfo.InvariantCulture)} {input.Name}"), ImpactTone.PlayerColor);
            Put(text, tones, 1, column, Single(ImpactScoring.ScoreText(entry.Score)), RankTone(entry.Rank));
            Put(text, tones, 2, column, Single(CombatStrings.Title(entry.Rating)));
            Put(text, tones, 3, column, Single(ReasonText(entry, squadDamage)));
            Put(text, tones, 4, column, Single(SlotWeaponName(input.PrimaryName, input.PrimaryOthers)));
            Put(text, tones, 5, column, Single(SlotWeaponName(input.SecondaryName, input.SecondaryOthers)));
            Put(text, tones, 6, column, Single(Name(input.MeleeName)));
            Put(text, tones, 7, column, Single(input.SupportRole ? Name(input.ToolName) + CombatStrings.SupportMark : Name(input.ToolName)));

            // Rows 8 to 10 describe the primary weapon: damage and share, accuracy and weakspot,
            // then projectiles. Rows 11 to 13 repeat this for the secondary weapon.
            Put(text, tones, 8, column, WeaponFields(input.Primary, PanelColumn.DamageAndShare, squadDamage));
            Put(text, tones, 9, column, WeaponFields(input.Primary, PanelColumn.Accuracy, PanelColumn.WeakspotAccuracy, squadDamage));
            Put(text, tones, 10, column, WeaponFields(input.Primary, PanelColumn.Projectiles, squadDamage));
            Put(text, tones, 11, column, WeaponFields(input.Secondary, PanelColumn.DamageAndShare, squadDamage));
            Put(text, tones, 12, column, WeaponFields(input.Secondary, PanelColumn.Accuracy, PanelColumn.WeakspotAccuracy, squadDamage));
            Put(text, tones, 13, column, WeaponFields(input.Secondary, PanelColumn.Projectiles, squadDamage));
        }

        int metricRow = FixedRows + SeparatorRows;
        foreach (var metric in ImpactScoring.Order)
        {
            // In split mode the three tier rows come first, followed directly by melee and scout,
            // wherever those two sit in Order.
            if (metric == ImpactMetric.Kills && splitKillTiers)
            {
                metricRow = MetricRow(report, text, tones, kinds, metricRow, entries, ImpactMetric.Kills, KillTier.Minor, true, expeditionSucceeded, squadDamage);
                metricRow = MetricRow(report, text, tones, kinds, metricRow, entries, ImpactMetric.Kills, KillTier.Elite, true, expeditionSucceeded, squadDamage);
                metricRow = MetricRow(report, text, tones, kinds, metricRow, entries, ImpactMetric.Kills, KillTier.Boss, true, expeditionSucceeded, squadDamage);
                metricRow = MetricRow(report, text, tones, kinds, metricRow, entries, ImpactMetric.MeleeKills, KillTier.Minor, false, expeditionSucceeded, squadDamage);
                metricRow = MetricRow(report, text, tones, kinds, metricRow, entries, ImpactMetric.ScoutKills, KillTier.Minor, false, expeditionSucceeded, squadDamage);
            }
            else if (!((metric == ImpactMetric.MeleeKills || metric == ImpactMetric.ScoutKills) && splitKillTiers))
            {
                // In split mode, MeleeKills and ScoutKills are skipped here because the Kills
                // branch has already written them. With split false, the Minor tier argument is
                // ignored by both MetricFields and MetricTone.
                metricRow = MetricRow(report, text, tones, kinds, metricRow, entries, metric, KillTier.Minor, false, expeditionSucceeded, squadDamage);
            }
        }

        return new ImpactBoardLayout { Columns = columnKinds, Text = text, Tones = tones, Kinds = kinds, Figure = SettlementSpawns.Figure(report.Spawns) };
    }

    /// <summary>The human-readable reason shown beside the fixed rating (empty when the rating suppresses its reason).</summary>
    public static string ReasonText(ImpactEntry entry, double squadDamage)
    {
        // Checks run in a fixed order. Missing data gives a placeholder, unavailable or
        // non-comparable stats give the unavailable reason, and a suppressed rating then gives an
        // empty string before any per-rating text.
        if (entry is null || entry.Input is null) return CombatStrings.Placeholder;
        var input = entry.Input;
        if (!input.StatisticsAvailable || !input.ScoreComparable) return CombatStrings.ReasonUnavailable;
        // A fresh counters object replaces null, so the per-rating reads below cannot throw.
        var counters = input.Counters ?? new ImpactCounters();
        if (CombatStrings.ReasonOverrideSuppressed(entry.Rating)) return string.Empty;

        switch (entry.Rating)
        {
            case ImpactRating.ZeroScore: return CombatStrings.ReasonNoScore;
            case ImpactRating.Unavailable: return CombatStrings.ReasonUnavailable;
            case ImpactRating.Damage:
                return DamageReason(input, squadDamage);
            case ImpactRating.TeamPillar:
                // TeamPillar falls back step by step: damage with kills, then minor kills, then
                // stagger, then a placeholder.
                if (input.EnemyDamage > 0) return DamageReason(input, squadDamage, true, counters.Kills);
                if (counters.MinorKills > 0) return CombatStrings.ReasonKills(KillTier.Minor, counters.MinorKills);
                if (counters.Stagger > 0) return CombatStrings.ReasonStagger(counters.Stagger);
                return CombatStrings.Placeholder;
            case ImpactRating.Stagger: return counters.Stagger > 0 ? CombatStrings.ReasonStagger(counters.Stagger) : CombatStrings.Placeholder;
            case ImpactRating.MinorKills: return counters.MinorKills > 0 ? CombatStrings.ReasonKills(KillTier.Minor, counters.MinorKills) : CombatStrings.Placeholder;
            case ImpactRating.EliteKills: return counters.EliteKills > 0 ? CombatStrings.ReasonKills(KillTier.Elite, counters.EliteKills) : CombatStrings.Placeholder;
            case ImpactRating.BossKills: return counters.BossKills > 0 ? CombatStrings.ReasonKills(KillTier.Boss, counters.BossKills) : CombatStrings.Placeholder;
            case ImpactRating.Revives: return counters.Revives > 0 ? CombatStrings.ReasonRevives(counters.Revives) : CombatStrings.Placeholder;
            case ImpactRating.Weakspot: return input.Hits > 0 ? CombatStrings.ReasonWeakspot(input.WeakspotHits, input.Hits) : CombatStrings.Placeholder;
            case ImpactRating.Accuracy: return input.ShotsFired > 0 ? CombatStrings.ReasonAccuracy(input.Hits, input.ShotsFired) : CombatStrings.Placeholder;
            case ImpactRating.Supply:
                return counters.SupplyUses > 0 ? CombatStrings.ReasonSupply(counters.SupplyUses, Percent(counters.SupplyEfficiency, 1)) : CombatStrings.Placeholder;
            case ImpactRating.Scan:
                // A placeholder is returned only when uses, first marks and marks are all
                // non-positive. Positive uses select the uses text; otherwise the marks-only text
                // is used. An estimate adds a "~" prefix.
                if (counters.ScanUses <= 0 && counters.ScanFirstMarks <= 0 && counters.ScanMarks <= 0)
                    return CombatStrings.Placeholder;
                string scanText = counters.ScanUses > 0
                    ? CombatStrings.ReasonScan(counters.ScanUses, counters.ScanFirstMarks)
                    : CombatStrings.ReasonScanMarks(counters.ScanFirstMarks);
                return (counters.ScanEstimated ? "~" : string.Empty) + scanText;
            case ImpactRating.LoneSurvivor:
                return counters.LoneSurvivor > 0 ? CombatStrings.ReasonLoneSurvivor(counters.LoneSurvivor) : CombatStrings.Placeholder;
            case ImpactRating.Downs:
                return counters.Downs > 0 ? CombatStrings.ReasonDowns(counters.Downs) : CombatStrings.Placeholder;
            case ImpactRating.FriendlyFire:
                // Friendly-fire damage appears only when it was observed, otherwise a placeholder.
                // The death count is always passed through.
                return CombatStrings.ReasonFriendlyFire(
                    input.FriendlyFireObserved
                        ? (input.FriendlyFireEstimated ? "~" : string.Empty)
                            + CombatStatsFormatter.FormatDamage(input.FriendlyFireDamage)
                        : CombatStrings.Placeholder,
                    counters.FriendlyFireDeaths);
            case ImpactRating.MeleeKills:
                return CombatStrings.ReasonMeleeKills(counters.MeleeKills, MeleeDamageText(input));
            case ImpactRating.ScoutKills:
                return CombatStrings.ReasonScoutKills(counters.ScoutKills);
            case ImpactRating.AllRound: return CombatStrings.ReasonAllRound;
            default: return CombatStrings.Placeholder;
        }
    }

    private static string MeleeDamageText(ImpactInput? input)
    {
        PlayerCombatStats? melee = input?.Melee;
        // Melee damage shows only when the melee stats exist and damage was observed. An estimated
        // value gets a "~" prefix.
        if (melee is null || !melee.EnemyDamageObserved) return CombatStrings.Placeholder;
        return (melee.EnemyDamageEstimated ? "~" : string.Empty)
            + CombatStatsFormatter.FormatDamage(melee.EnemyDamage);
    }

    public static string ScoutDamageText(ImpactCounters? counters)
    {
        // A count that was not observed, is non-finite or is negative shows as a placeholder
        // instead of a number.
        if (counters is null || !counters.ScoutDamageObserved) return CombatStrings.Placeholder;
        if (!double.IsFinite(counters.ScoutDamage) || counters.ScoutDamage < 0) return CombatStrings.Placeholder;
        return (counters.ScoutDamageEstimated ? "~" : string.Empty)
            + CombatStatsFormatter.FormatDamage(counters.ScoutDamage);
    }

    private static string DamageReason(ImpactInput input, double squadDamage, bool team = false, long kills = 0)
    {
        // With no positive finite damage there is no reason text at all.
        if (!double.IsFinite(input.EnemyDamage) || input.EnemyDamage <= 0) return CombatStrings.Placeholder;
        string damage = (input.EnemyDamageEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(input.EnemyDamage);
        // The team variant pairs damage with the kill count and skips the share. The plain variant
        // needs a share, so when the squad total is 0 the whole reason becomes a placeholder.
        if (team) return CombatStrings.ReasonTeam(damage, kills);
        string share = Share(input.EnemyDamage, squadDamage, input.EnemyDamageEstimated);
        return share == CombatStrings.Placeholder ? CombatStrings.Placeholder : CombatStrings.ReasonDamage(damage, share);
    }

    private static string Share(double damage, double squadDamage, bool estimated)
    {
        if (!double.IsFinite(damage) || damage < 0 || !double.IsFinite(squadDamage) || squadDamage <= 0) return CombatStrings.Placeholder;
        // Worked example: damage 2500 out of a squad total of 10000 gives "25.0%", or "~25.0%"
        // when estimated.
        double value = damage / squadDamage * 100d;
        if (!double.IsFinite(value) || value < 0) return CombatStrings.Placeholder;
        return (estimated ? "~" : string.Empty) + value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    private static int MetricRow(ImpactReport report, string[][][] text, ImpactTone[][] tones, ImpactRowKind[] kinds, int row, List<ImpactEntry> entries, ImpactMetric metric, KillTier tier, bool split, bool expeditionSucceeded, double squadDamage)
    {
        // An out-of-range row writes nothing and returns the same row, so later calls also do
        // nothing instead of throwing.
        if (row < 0 || row >= text.Length) return Math.Max(0, row);
        kinds[row] = ImpactRowKind.Metric;
        string label = CombatStrings.MetricLabel(metric);
        // Split kill rows use the tier label instead of the metric label.
        if (split) label = CombatStrings.KillRowLabel(tier);
        Put(text, tones, row, 0, Single(label));
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Cell column i + 1 and tone index i both refer to entries[i], which keeps the text
            // and its highlight aligned.
            Put(text, tones, row, i + 1, MetricFields(entry, metric, tier, split, expeditionSucceeded, squadDamage),
                MetricTone(report, entry, i, metric, tier, split, expeditionSucceeded));
        }
        return row + 1;
    }

    /// <summary>The metric cell fields (damage before share). The per-tier kills rows read the tiers separately.</summary>
    public static string[] MetricFields(ImpactEntry? entry, ImpactMetric metric, KillTier tier, bool split, bool expeditionSucceeded, double squadDamage = 0)
    {
        if (entry is null) return Single(CombatStrings.Placeholder);
        var counters = entry.Counters ?? new ImpactCounters();
        switch (metric)
        {
            case ImpactMetric.TotalDamage:
                // The placeholder appears only when damage was neither observed nor positive, so
                // observed zero damage still shows a number. Without a usable share, the cell has
                // only the damage field.
                if (!entry.Input.EnemyDamageObserved && entry.Input.EnemyDamage <= 0) return Single(CombatStrings.Placeholder);
                string damage = (entry.Input.EnemyDamageEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(entry.Input.EnemyDamage);
                string share = Share(entry.Input.EnemyDamage, squadDamage, entry.Input.EnemyDamageEstimated);
                return share == CombatStrings.Placeholder
                    ? Single(damage)
                    : new[] { damage, share };
            case ImpactMetric.Stagger: return Single(Count(counters.Stagger));
            case ImpactMetric.Kills:
                // The merged row puts three labelled fields in one cell, always in minor, elite,
                // boss order. A split row shows only the requested tier's bare count.
                return split
                    ? Single(TierKillText(counters, tier))
                    : new[]
                    {
                        MergedKillText(counters, KillTier.Minor),
                        MergedKillText(counters, KillTier.Elite),
                        MergedKillText(counters, KillTier.Boss),
                    };
            case ImpactMetric.Revives: return Single(Count(counters.Revives));
            case ImpactMetric.WeakspotRate: return Single(RateText(entry.Input, true));
            case ImpactMetric.Accuracy: return Single(RateText(entry.Input, false));
            case ImpactMetric.SupplyEfficiency:
                // The cell appears if any supply, self-supply, self-tool or self-medical use is
                // positive. The efficiency percent needs SupplyUses > 0. Percent(x, 1) scales by
                // 100, so 0.753 becomes "75.3%".
                return Single(counters.SupplyUses > 0
                    || counters.SelfSupplyUses > 0 || counters.SelfToolUses > 0 || counters.SelfMedicalUses > 0
                    ? CombatStrings.SupplyCell(
                        counters.SupplyUses > 0 ? Percent(counters.SupplyEfficiency, 1) : CombatStrings.Placeholder,
                        counters.SelfSupplyUses, counters.SelfAmmoUses, counters.SelfToolUses, counters.SelfMedicalUses,
                        counters.SelfSupplyKindsKnown, counters.SelfMedicalKnown)
                    : CombatStrings.Placeholder);
            case ImpactMetric.ToolEfficiency: return Single(ToolEfficiencyText(entry));
            // When the expedition failed, lone-survivor shows a placeholder, and MetricTone also
            // keeps that cell Neutral.
            case ImpactMetric.LoneSurvivor: return Single(expeditionSucceeded ? Count(counters.LoneSurvivor) : CombatStrings.Placeholder);
            case ImpactMetric.Downs: return Single(CombatStrings.DownsCell(Count(counters.Downs), counters.HealthLost));
            case ImpactMetric.FriendlyFire:
                return Single(CombatStrings.FriendlyFireCell(
                    entry.Input.FriendlyFireObserved
                        ? (entry.Input.FriendlyFireEstimated ? "~" : string.Empty)
                            + CombatStatsFormatter.FormatDamage(entry.Input.FriendlyFireDamage)
                        : CombatStrings.Placeholder,
                    Count(counters.FriendlyFireDeaths)));
            case ImpactMetric.MeleeKills:
                // A positive count or the observed flag counts as observed. If neither holds and
                // there is no damage text, the cell is a single placeholder. Otherwise it always
                // has three fields: kills, the asleep part, and damage.
                bool meleeObserved = counters.MeleeKills > 0 || counters.MeleeKillsObserved;
                string meleeDamage = MeleeDamageText(entry.Input);
                if (!meleeObserved && meleeDamage == CombatStrings.Placeholder) return Single(CombatStrings.Placeholder);
                return new[]
                {
                    meleeObserved ? Count(counters.MeleeKills) : CombatStrings.Placeholder,
                    meleeObserved ? Count(ImpactCounters.AsleepPart(counters.MeleeKills, counters.SleepingMeleeKills)) : CombatStrings.Placeholder,
                    meleeDamage,
                };
            case ImpactMetric.ScoutKills:
                // Scout kills follow the same three-field rule as melee, with the damage text
                // taken from the counters.
                bool scoutObserved = counters.ScoutKills > 0 || counters.ScoutKillsObserved;
                string scoutDamage = ScoutDamageText(counters);
                if (!scoutObserved && scoutDamage == CombatStrings.Placeholder) return Single(CombatStrings.Placeholder);
                return new[]
                {
                    scoutObserved ? Count(counters.ScoutKills) : CombatStrings.Placeholder,
                    scoutObserved ? Count(ImpactCounters.AsleepPart(counters.ScoutKills, counters.SleepingScoutKills)) : CombatStrings.Placeholder,
                    scoutDamage,
                };
            default: return Single(CombatStrings.Placeholder);
        }
    }

    /// <summary>One kill tier for the split rows. Each tier is its own number.</summary>
    public static string TierKillText(ImpactCounters? counters, KillTier tier)
    {
        if (counters is null) return CombatStrings.Placeholder;
        // A split-row cell holds only the bare tier count, with negative counts shown as "0".
        return Count(counters.KillCount(tier));
    }

    /// <summary>Count with its tier label for the merged kills row.</summary>
    public static string MergedKillText(ImpactCounters? counters, KillTier tier)
    {
        if (counters is null) return CombatStrings.Placeholder;
        // The count is followed directly by the tier's label, so the three merged fields can be
        // told apart within one cell.
        return Count(counters.KillCount(tier)) + CombatStrings.KillTierLabel(tier);
    }

    public enum ToolDetailKind { None, Sentry, Mine, Glue }

    public static ToolDetailKind ToolDetailOf(ImpactCounters? counters, string name)
    {
        // Any positive activity counter counts as evidence for that tool family.
        bool hasSentry = counters is not null && (counters.SentryShots > 0 || counters.SentryHits > 0 || counters.SentryDamage > 0);
        bool hasMine = counters is not null && (counters.MineDeployments > 0 || counters.MinePickups > 0 || counters.MineTriggers > 0 || counters.MineDamage > 0);
        bool hasGlue = counters is not null && (counters.GlueShots > 0 || counters.GlueHits > 0 || counters.GluedEnemies > 0);
        int evidence = (hasSentry ? 1 : 0) + (hasMine ? 1 : 0) + (hasGlue ? 1 : 0);
        // Exactly one family with evidence wins outright, whatever the name says.
        if (evidence == 1) return hasSentry ? ToolDetailKind.Sentry : hasMine ? ToolDetailKind.Mine : ToolDetailKind.Glue;
        ToolDetailKind fallback = NamedDetail(name);
        if (fallback != ToolDetailKind.None) return fallback;
        // With no evidence or several, a name match decides. If the name matches nothing, several
        // families resolve in the order sentry, mine, glue. For example, sentry and mine evidence
        // with the name "Mine" gives Mine.
        return evidence == 0 ? ToolDetailKind.None : hasSentry ? ToolDetailKind.Sentry : hasMine ? ToolDetailKind.Mine : ToolDetailKind.Glue;
    }

    private static ToolDetailKind NamedDetail(string? name)
    {
        // Checks run sentry, then mine, then glue, so a name containing both "Turret" and "Mine"
        // counts as Sentry.
        if (Contains(name, "Sentry") || Contains(name, "哨戒") || Contains(name, "炮台") || Contains(name, "Turret")) return ToolDetailKind.Sentry;
        if (Contains(name, "Tripmine") || Contains(name, "Mine") || Contains(name, "绊雷") || Contains(name, "地雷")) return ToolDetailKind.Mine;
        return Contains(name, "Glue") || Contains(name, "C-Foam") || Contains(name, "胶") || Contains(name, "泡沫") ? ToolDetailKind.Glue : ToolDetailKind.None;
    }

    public static string ToolEfficiencyText(ImpactEntry? entry)
    {
        if (entry is null || entry.Input is null) return CombatStrings.Placeholder;
        var counters = entry.Counters ?? new ImpactCounters();
        string toolName = entry.Input.ToolName ?? string.Empty;
        // The scan part appears only for tools whose name matches a scanner; any other tool leaves
        // it empty.
        string scan = IsScannerTool(toolName) ? ScanCell(counters, entry) : string.Empty;
        string tool = string.Empty;
        switch (ToolDetailOf(counters, toolName))
        {
            case ToolDetailKind.Sentry:
                tool = CombatStrings.ToolSentry(Count(counters.SentryShots), Count(counters.SentryHits), CombatStatsFormatter.FormatDamage(counters.SentryDamage));
                break;
            case ToolDetailKind.Mine:
                // Shown mines equal deployments minus pickups, floored at 0. For example, 5
                // deployed and 2 picked up shows 3.
                tool = CombatStrings.ToolMine(Count(Math.Max(0, counters.MineDeployments - counters.MinePickups)), Count(counters.MineTriggers), CombatStatsFormatter.FormatDamage(counters.MineDamage));
                break;
            case ToolDetailKind.Glue:
                tool = CombatStrings.ToolGlue(Count(counters.GlueShots), Count(counters.GlueHits), Count(counters.GluedEnemies));
                break;
        }
        // With neither part the cell is a placeholder. A single part stands alone, and both parts
        // are joined as scan, then separator, then tool.
        if (scan.Length == 0) return tool.Length == 0 ? CombatStrings.Placeholder : tool;
        return tool.Length == 0 ? scan : scan + ValueSeparator + tool;
    }

    public static bool IsScannerTool(string? name) =>
        Contains(name, "Bio Tracker") || Contains(name, "Biotracker") || Contains(name, "Enemy Scanner") || Contains(name, "Scanner")
        || Contains(name, "生物追踪") || Contains(name, "追踪仪") || Contains(name, "扫描仪");

    /// <summary>
    /// Null or empty values never match, and matching is ordinal and case-insensitive on
    /// substrings.
    /// </summary>
    private static bool Contains(string? value, string part) =>
        !string.IsNullOrEmpty(value) && value!.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    private static string ScanCell(ImpactCounters counters, ImpactEntry entry)
    {
        // When the use count is neither positive nor known, positive estimated rounds from the
        // input fill the uses slot. Failing that, existing marks show with a placeholder for uses.
        // With no marks either, the unavailable text is used.
        if (counters.ScanUses <= 0 && !counters.ScanUsesKnown)
        {
            if (entry.Input.ScanRoundsEstimated > 0)
                return CombatStrings.ToolScan(false, Count(entry.Input.ScanRoundsEstimated), Count(counters.ScanFirstMarks), Count(counters.ScanMarks));
            if (counters.ScanFirstMarks <= 0 && counters.ScanMarks <= 0) return CombatStrings.ToolScanUnavailable;
            return CombatStrings.ToolScan(counters.ScanEstimated, CombatStrings.Placeholder, Count(counters.ScanFirstMarks), Count(counters.ScanMarks));
        }
        return CombatStrings.ToolScan(counters.ScanEstimated, Count(counters.ScanUses), Count(counters.ScanFirstMarks), Count(counters.ScanMarks));
    }

    /// <summary>Whether a metric row cell is the highest of that metric. The split kills rows compare per player per tier.</summary>
    public static ImpactTone MetricTone(ImpactReport report, ImpactEntry entry, int index, ImpactMetric metric, KillTier tier, bool split, bool expeditionSucceeded)
    {
        // The split kill tiers and Revives are judged with their own counter selectors, counting
        // missing counters as 0. Every other metric uses the report's own gold test.
        if (report is null || entry is null) return ImpactTone.Neutral;
        if (metric == ImpactMetric.LoneSurvivor && !expeditionSucceeded) return ImpactTone.Neutral;
        if (metric == ImpactMetric.Kills && split)
        {
            if (tier == KillTier.Minor) return report.IsGoldBy(index, e => e.Counters is not null ? e.Counters.MinorKills : 0) ? ImpactTone.Gold : ImpactTone.Neutral;
            if (tier == KillTier.Elite) return report.IsGoldBy(index, e => e.Counters is not null ? e.Counters.EliteKills : 0) ? ImpactTone.Gold : ImpactTone.Neutral;
            return report.IsGoldBy(index, e => e.Counters is not null ? e.Counters.BossKills : 0) ? ImpactTone.Gold : ImpactTone.Neutral;
        }
        if (metric == ImpactMetric.Revives) return report.IsGoldBy(index, e => e.Counters is not null ? e.Counters.Revives : 0) ? ImpactTone.Gold : ImpactTone.Neutral;
        return report.IsGold(index, metric) ? ImpactTone.Gold : ImpactTone.Neutral;
    }

    private static void Put(string[][][] text, ImpactTone[][] tones, int row, int column, string[] fields)
        => Put(text, tones, row, column, fields, ImpactTone.Neutral);

    private static void Put(string[][][] text, ImpactTone[][] tones, int row, int column, string[] fields, ImpactTone tone)
    {
        // Out-of-range rows or columns are ignored silently. Null or empty fields become one empty
        // field, so every cell keeps at least one field.
        if (text is null || row < 0 || row >= text.Length) return;
        var rowCells = text[row];
        if (rowCells is null || column < 0 || column >= rowCells.Length) return;
        rowCells[column] = fields is null || fields.Length == 0 ? Single(string.Empty) : fields;
        // The tone is written only when the tone row exists and the column is in range for it.
        if (tones is not null && tones[row] is not null && column >= 0 && column < tones[row].Length) tones[row][column] = tone;
    }

    private static string Name(string? name)
    {
        string visible = CombatStatsFormatter.VisibleName(name);
        // An empty visible name shows the placeholder instead of blank text.
        return string.IsNullOrEmpty(visible) ? CombatStrings.Placeholder : visible;
    }

    public static string SlotWeaponName(string? name, int others)
        => Name(name) + (others > 0 ? CombatStrings.SlotOthers(others) : string.Empty);

    /// <summary>
    /// Zero and negative counts both display as "0", and all numbers use invariant culture.
    /// </summary>
    private static string Count(long value) => value <= 0 ? "0" : value.ToString(CultureInfo.InvariantCulture);
    private static string Percent(double numerator, double denominator)
    {
        // The denominator must be strictly positive, which also rejects NaN, and the numerator
        // must be finite and non-negative.
        if (!(denominator > 0) || !double.IsFinite(numerator) || numerator < 0) return CombatStrings.Placeholder;
        return (numerator * 100d / denominator).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    public static string RateText(ImpactInput? input, bool weakspot)
    {
        if (input is null) return CombatStrings.Placeholder;
        // Weakspot rate is weakspot hits over hits, and accuracy is hits over shots. For example,
        // 30 hits from 120 shots gives "25.0%". The single estimate flag adds "~" to both.
        long numerator = weakspot ? input.WeakspotHits : input.Hits;
        long denominator = weakspot ? input.Hits : input.ShotsFired;
        if (denominator <= 0 || numerator < 0) return CombatStrings.Placeholder;
        return (input.AccuracyEstimated ? "~" : string.Empty) + Percent(numerator, denominator);
    }
}
