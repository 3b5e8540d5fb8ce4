/*
 * Lays out a post-expedition impact board as a grid of cells, where each cell is an array of text
 * fields with one tone. Column 0 holds row labels and each report entry gets the next column. The
 * first fourteen rows carry fixed per-player data: name, score, title, reason, equipment and
 * weapon stats. A metric header row follows, then one row per metric in ImpactScoring.Order. Build
 * sums squad damage once and passes it down so share percentages agree across cells. Every write
 * goes through Put, which sets text and tone together and skips out-of-range cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

public static class ImpactBoard
{
    public const int FixedRows = 14;
    public const int SeparatorRows = 1;
    public const string ValueSeparator = " / ";
    /// <summary>
    /// The header sits right after fixed rows 0–13, at index 14, so metric rows start at index 15.
    /// </summary>
    private const int MetricHeaderRow = FixedRows;

    /// <summary>
    /// Split mode writes Kills as three tier rows instead of one, which accounts for the two extra
    /// rows.
    /// </summary>
    public static int MetricRowCount(bool splitKillTiers) => splitKillTiers ? 15 : 13;
    /// <summary>
    /// Totals are 14 + 1 + 13 = 28 rows unsplit and 14 + 1 + 15 = 30 rows split; Build sizes its
    /// arrays from this value.
    /// </summary>
    public static int RowCount(bool splitKillTiers) => FixedRows + SeparatorRows + MetricRowCount(splitKillTiers);
    /// <summary>
    /// Only ranks 1–3 get medal tones; rank 0, negative ranks and ranks above 3 stay Neutral.
    /// </summary>
    public static ImpactTone RankTone(int rank) => rank switch { 1 => ImpactTone.Gold, 2 => ImpactTone.Silver, 3 => ImpactTone.Copper, _ => ImpactTone.Neutral };

    /// <summary>
    /// Null becomes an empty string, so a cell never holds a null field.
    /// </summary>
    public static string[] Single(string text) => new[] { text ?? string.Empty };

    /// <summary>
    /// Returns one field for most columns and two for damage and share. Projectiles returns
    /// whatever ProjectileFields produces. Missing stats give a single placeholder.
    /// </summary>
    public static string[] WeaponFields(PlayerCombatStats stats, PanelColumn column, double squadDamage)
    {
        if (stats == null) return new[] { CombatStrings.Placeholder };
        return column switch
        {
            PanelColumn.DamageAndShare => new[] { CombatStatsFormatter.FormatDamage(stats.EnemyDamage), CombatStatsFormatter.FormatShare(stats, squadDamage) },
            PanelColumn.Accuracy => new[] { CombatStatsFormatter.AccuracyText(stats) },
            PanelColumn.WeakspotAccuracy => new[] { CombatStatsFormatter.WeakspotText(stats) },
            PanelColumn.Projectiles => CombatStatsFormatter.ProjectileFields(stats),
            _ => new[] { CombatStrings.Placeholder }
        };
    }
    /// <summary>
    /// Concatenates the first column's fields before the second column's fields in one cell. For
    /// example, accuracy plus weakspot gives two fields, or two placeholders when stats are null.
    /// </summary>
    public static string[] WeaponFields(PlayerCombatStats stats, PanelColumn first, PanelColumn second, double squadDamage)
    {
        var firstFields = WeaponFields(stats, first, squadDamage);
        var secondFields = WeaponFields(stats, second, squadDamage);
        var result = new string[firstFields.Length + secondFields.Length];
        Array.Copy(firstFields, 0, result, 0, firstFields.Length);
        Array.Copy(secondFields, 0, result, firstFields.Length, secondFields.Length);
        return result;
    }
    public static ImpactBoardLayout Build(ImpactReport report, bool splitKillTiers, bool expeditionSucceeded)
    {
        // A null report is replaced by an evaluation with null inputs, so the code below can read
        // report.Entries without further checks.
        report ??= ImpactScoring.Evaluate(null, null, 1, 1, true);
        var entries = report.Entries;
        var count = entries.Count;
        // One extra column for labels: entry i is drawn in column i + 1.
        var columns = count + 1;
        var rows = RowCount(splitKillTiers);
        var columnKinds = new PanelColumn[columns];
        columnKinds[0] = PanelColumn.ImpactLabel;
        for (var i = 1; i < columns; i++) columnKinds[i] = PanelColumn.ImpactValue;
        var text = new string[rows][][];
        var tones = new ImpactTone[rows][];
        var rowKinds = new ImpactRowKind[rows];
        // Prefills every cell with one empty field and a Neutral tone, so any cell not written
        // later is still readable.
        for (var r = 0; r < rows; r++)
        {
            text[r] = new string[columns][];
            tones[r] = new ImpactTone[columns];
            for (var c = 0; c < columns; c++)
            {
                text[r][c] = Single(string.Empty);
                tones[r][c] = ImpactTone.Neutral;
            }
        }
        // Labels are indexed by row, so the list must hold at least FixedRows entries.
        var labels = CombatStrings.ImpactRowLabels();
        double squadDamage = 0;
        // Negative damage counts as zero in the total. For example, inputs of 300, −5 and 700 give
        // 1000, and the first player's share becomes 30.0%.
        for (var i = 0; i < count; i++) squadDamage += Math.Max(0, entries[i].Input.EnemyDamage);
        for (var r = 0; r < FixedRows; r++)
        {
            Put(text, tones, r, 0, Single(labels[r]));
            // Fixed row kinds are cast straight from the row index, so the first fourteen
            // ImpactRowKind values must follow the fixed row order.
            rowKinds[r] = (ImpactRowKind)r;
        }
        Put(text, tones, MetricHeaderRow, 0, Single(CombatStrings.ImpactMetricHeader));
        rowKinds[MetricHeaderRow] = ImpactRowKind.Separator;
        for (var i = 0; i < count; i++)
        {
            var c = i + 1;
            var entry = entries[i];
            var input = entry.Input;
            // Row 0 shows "#rank name" in the player's colour. Row 1's score takes the medal tone
            // for the entry's rank.
            Put(text, tones, 0, c, Single("#" + entry.Rank.ToString(CultureInfo.InvariantCulture) + " " + input.Name), ImpactTone.PlayerColor);
            Put(text, tones, 1, c, Single(ImpactScoring.ScoreText(entry.Score)), RankTone(entry.Rank));
            Put(text, tones, 2, c, Single(CombatStrings.Title(entry.Rating)));
            Put(text, tones, 3, c, Single(ReasonText(entry, squadDamage)));
            Put(text, tones, 4, c, Single(Name(input.PrimaryName)));
            Put(text, tones, 5, c, Single(Name(input.SecondaryName)));
            Put(text, tones, 6, c, Single(Name(input.MeleeName)));
            // Support players get SupportMark appended after the tool name or the placeholder.
            Put(text, tones, 7, c, Single(input.SupportRole ? Name(input.ToolName) + CombatStrings.SupportMark : Name(input.ToolName)));
            // Rows 8–10 show the primary weapon (damage/share, accuracy with weakspot,
            // projectiles). Rows 11–13 show the same for the secondary.
            Put(text, tones, 8, c, WeaponFields(input.Primary, PanelColumn.DamageAndShare, squadDamage));
            Put(text, tones, 9, c, WeaponFields(input.Primary, PanelColumn.Accuracy, PanelColumn.WeakspotAccuracy, squadDamage));
            Put(text, tones, 10, c, WeaponFields(input.Primary, PanelColumn.Projectiles, squadDamage));
            Put(text, tones, 11, c, WeaponFields(input.Secondary, PanelColumn.DamageAndShare, squadDamage));
            Put(text, tones, 12, c, WeaponFields(input.Secondary, PanelColumn.Accuracy, PanelColumn.WeakspotAccuracy, squadDamage));
            Put(text, tones, 13, c, WeaponFields(input.Secondary, PanelColumn.Projectiles, squadDamage));
        }
        // Metric rows start just past the separator, and each MetricRow call returns the next free
        // row index.
        var row = MetricHeaderRow + SeparatorRows;
        foreach (var metric in ImpactScoring.Order)
        {
            // In split mode Kills expands into Minor, Elite and Boss rows, with the MeleeKills and
            // ScoutKills rows placed directly after them.
            if (metric == ImpactMetric.Kills && splitKillTiers)
            {
                row = MetricRow(report, text, tones, rowKinds, row, entries, metric, KillTier.Minor, true, expeditionSucceeded, squadDamage);
                row = MetricRow(report, text, tones, rowKinds, row, entries, metric, KillTier.Elite, true, expeditionSucceeded, squadDamage);
                row = MetricRow(report, text, tones, rowKinds, row, entries, metric, KillTier.Boss, true, expeditionSucceeded, squadDamage);
                row = MetricRow(report, text, tones, rowKinds, row, entries, ImpactMetric.MeleeKills, KillTier.Minor, false, expeditionSucceeded, squadDamage);
                row = MetricRow(report, text, tones, rowKinds, row, entries, ImpactMetric.ScoutKills, KillTier.Minor, false, expeditionSucceeded, squadDamage);
            }
            else if (!splitKillTiers || (metric != ImpactMetric.MeleeKills && metric != ImpactMetric.ScoutKills))
            {
                row = MetricRow(report, text, tones, rowKinds, row, entries, metric, KillTier.Minor, false, expeditionSucceeded, squadDamage);
            }
        }
        return new ImpactBoardLayout { Columns = columnKinds, Text = text, Tones = tones, Kinds = rowKinds };
    }
    /// <summary>
    /// Checks run in order: a null entry gives the placeholder, then missing or incomparable
    /// statistics give the unavailable text, then a suppressed rating gives an empty reason. Only
    /// after that does the rating pick the text. Null counters are read as an empty counter set.
    /// </summary>
    public static string ReasonText(ImpactEntry entry, double squadDamage)
    {
        if (entry == null || entry.Input == null) return CombatStrings.Placeholder;
        var input = entry.Input;
        if (!input.StatisticsAvailable || !input.ScoreComparable) return CombatStrings.ReasonUnavailable;
        var counters = input.Counters ?? new ImpactCounters();
        if (CombatStrings.ReasonOverrideSuppressed(entry.Rating)) return string.Empty;
        switch (entry.Rating)
        {
            case ImpactRating.ZeroScore: return CombatStrings.ReasonNoScore;
            case ImpactRating.Unavailable: return CombatStrings.ReasonUnavailable;
            case ImpactRating.Damage: return DamageReason(input, squadDamage);
            case ImpactRating.TeamPillar:
                // TeamPillar falls back in turn: damage with kills first, then minor kills, then
                // stagger, then the placeholder.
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
            case ImpactRating.Supply: return counters.SupplyUses > 0 ? CombatStrings.ReasonSupply(counters.SupplyUses, Percent(counters.SupplyEfficiency, 1)) : CombatStrings.Placeholder;
            // An estimated scan count is prefixed with "~", the same marker used for estimated
            // damage.
            case ImpactRating.Scan: return counters.ScanUses > 0 ? (counters.ScanEstimated ? "~" : string.Empty) + CombatStrings.ReasonScan(counters.ScanUses, counters.ScanFirstMarks) : CombatStrings.Placeholder;
            case ImpactRating.LoneSurvivor: return counters.LoneSurvivor > 0 ? CombatStrings.ReasonLoneSurvivor(counters.LoneSurvivor) : CombatStrings.Placeholder;
            case ImpactRating.Downs: return counters.Downs > 0 ? CombatStrings.ReasonDowns(counters.Downs) : CombatStrings.Placeholder;
            case ImpactRating.FriendlyFire:
                // Friendly fire always yields a reason, even with zero deaths. Unobserved damage
                // shows as the placeholder inside that reason.
                return CombatStrings.ReasonFriendlyFire(input.FriendlyFireObserved ? (input.FriendlyFireEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(input.FriendlyFireDamage) : CombatStrings.Placeholder, counters.FriendlyFireDeaths);
            case ImpactRating.MeleeKills:
                return CombatStrings.ReasonMeleeKills(counters.MeleeKills, MeleeDamageText(input));
            case ImpactRating.ScoutKills:
                return CombatStrings.ReasonScoutKills(counters.ScoutKills);
            case ImpactRating.AllRound: return CombatStrings.ReasonAllRound;
            default: return CombatStrings.Placeholder;
        }
    }

    /// <summary>
    /// Melee damage shows only when melee stats exist and damage was observed, prefixed with "~" if
    /// estimated.
    /// </summary>
    private static string MeleeDamageText(ImpactInput input)
    {
        var melee = input?.Melee;
        if (melee == null || !melee.EnemyDamageObserved) return CombatStrings.Placeholder;
        return (melee.EnemyDamageEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(melee.EnemyDamage);
    }

    /// <summary>
    /// Beyond the observed flag, NaN, infinite or negative scout damage also gives the placeholder.
    /// </summary>
    public static string ScoutDamageText(ImpactCounters counters)
    {
        if (counters == null || !counters.ScoutDamageObserved) return CombatStrings.Placeholder;
        if (!double.IsFinite(counters.ScoutDamage) || counters.ScoutDamage < 0) return CombatStrings.Placeholder;
        return (counters.ScoutDamageEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(counters.ScoutDamage);
    }
    /// <summary>
    /// Non-finite or non-positive damage gives the placeholder. The team form shows damage and
    /// kills with no share. The plain form needs a valid share, so a zero squad total turns the
    /// whole reason into the placeholder.
    /// </summary>
    private static string DamageReason(ImpactInput input, double squadDamage, bool team = false, long kills = 0)
    {
        if (!double.IsFinite(input.EnemyDamage) || input.EnemyDamage <= 0) return CombatStrings.Placeholder;
        var damage = (input.EnemyDamageEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(input.EnemyDamage);
        if (team) return CombatStrings.ReasonTeam(damage, kills);
        var share = Share(input.EnemyDamage, squadDamage, input.EnemyDamageEstimated);
        return share == CombatStrings.Placeholder ? CombatStrings.Placeholder : CombatStrings.ReasonDamage(damage, share);
    }
    /// <summary>
    /// Uses the invariant culture so the decimal mark is always a point. For example, 250 of 1000
    /// gives "25.0%", or "~25.0%" when estimated. A zero or invalid squad total gives the
    /// placeholder.
    /// </summary>
    private static string Share(double damage, double squadDamage, bool estimated)
    {
        if (!double.IsFinite(damage) || damage < 0 || !double.IsFinite(squadDamage) || squadDamage <= 0) return CombatStrings.Placeholder;
        var share = damage / squadDamage * 100;
        if (!double.IsFinite(share) || share < 0) return CombatStrings.Placeholder;
        return (estimated ? "~" : string.Empty) + share.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }
    /// <summary>
    /// An out-of-range row writes nothing and returns without advancing, so later calls also do
    /// nothing. Tier labels replace the metric label only for split kill rows.
    /// </summary>
    private static int MetricRow(ImpactReport report, string[][][] text, ImpactTone[][] tones, ImpactRowKind[] kinds, int row, List<ImpactEntry> entries, ImpactMetric metric, KillTier tier, bool split, bool expeditionSucceeded, double squadDamage)
    {
        if (row < 0 || row >= text.Length) return Math.Max(0, row);
        kinds[row] = ImpactRowKind.Metric;
        var label = CombatStrings.MetricLabel(metric);
        if (split) label = CombatStrings.KillRowLabel(tier);
        Put(text, tones, row, 0, Single(label));
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            Put(text, tones, row, i + 1, MetricFields(entry, metric, tier, split, expeditionSucceeded, squadDamage), IsMetricGold(report, entry, i, metric, tier, split, expeditionSucceeded));
        }
        return row + 1;
    }
    /// <summary>
    /// Returns one to three fields per cell. Callers compare against CombatStrings.Placeholder, so
    /// placeholder fields must use that exact string.
    /// </summary>
    public static string[] MetricFields(ImpactEntry entry, ImpactMetric metric, KillTier tier, bool split, bool expeditionSucceeded, double squadDamage = 0)
    {
        if (entry == null) return Single(CombatStrings.Placeholder);
        var counters = entry.Counters ?? new ImpactCounters();
        switch (metric)
        {
            case ImpactMetric.TotalDamage:
                // The damage cell is hidden only when damage was neither observed nor positive.
                // The share field is dropped when no valid share can be computed.
                if (!entry.Input.EnemyDamageObserved && entry.Input.EnemyDamage <= 0) return Single(CombatStrings.Placeholder);
                var damage = (entry.Input.EnemyDamageEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(entry.Input.EnemyDamage);
                var share = Share(entry.Input.EnemyDamage, squadDamage, entry.Input.EnemyDamageEstimated);
                return share == CombatStrings.Placeholder ? Single(damage) : new[] { damage, share };
            case ImpactMetric.Stagger: return Single(Count(counters.Stagger));
            case ImpactMetric.Kills:
                // Unsplit, one cell holds three fields, each a tier count followed by its tier
                // label. Split rows show the bare count for one tier.
                if (!split) return new[] { MergedKillText(counters, KillTier.Minor), MergedKillText(counters, KillTier.Elite), MergedKillText(counters, KillTier.Boss) };
                return Single(TierKillText(counters, tier));
            case ImpactMetric.Revives: return Single(Count(counters.Revives));
            case ImpactMetric.WeakspotRate: return Single(RateText(entry.Input, true));
            case ImpactMetric.Accuracy: return Single(RateText(entry.Input, false));
            // The cell appears if either team or self supply was used. The efficiency percent
            // needs team uses, and Percent(x, 1) scales a fraction, so 0.756 becomes "75.6%".
            case ImpactMetric.SupplyEfficiency: return Single(counters.SupplyUses > 0 || counters.SelfSupplyUses > 0 ? CombatStrings.SupplyCell(counters.SupplyUses > 0 ? Percent(counters.SupplyEfficiency, 1) : CombatStrings.Placeholder, counters.SelfSupplyUses, counters.SelfAmmoUses) : CombatStrings.Placeholder);
            case ImpactMetric.ToolEfficiency: return Single(ToolEfficiencyText(entry));
            // Lone-survivor counts are shown only for a successful expedition; IsMetricGold
            // applies the same rule to the tone.
            case ImpactMetric.LoneSurvivor: return Single(expeditionSucceeded ? Count(counters.LoneSurvivor) : CombatStrings.Placeholder);
            case ImpactMetric.Downs: return Single(CombatStrings.DownsCell(Count(counters.Downs), counters.HealthLost));
            case ImpactMetric.FriendlyFire: return Single(CombatStrings.FriendlyFireCell(entry.Input.FriendlyFireObserved ? (entry.Input.FriendlyFireEstimated ? "~" : string.Empty) + CombatStatsFormatter.FormatDamage(entry.Input.FriendlyFireDamage) : CombatStrings.Placeholder, Count(counters.FriendlyFireDeaths)));
            case ImpactMetric.MeleeKills:
            {
                // A kill counts as observed if any were recorded or the observed flag is set. The
                // cell collapses to one placeholder only when neither kills nor damage are known.
                // Otherwise it shows three fields: kills, the sleeping part and damage.
                var observed = counters.MeleeKills > 0 || counters.MeleeKillsObserved;
                var dmg = MeleeDamageText(entry.Input);
                if (!observed && dmg == CombatStrings.Placeholder) return Single(CombatStrings.Placeholder);
                return new[] { observed ? Count(counters.MeleeKills) : CombatStrings.Placeholder, observed ? Count(ImpactCounters.AsleepPart(counters.MeleeKills, counters.SleepingMeleeKills)) : CombatStrings.Placeholder, dmg };
            }
            case ImpactMetric.ScoutKills:
            {
                var observed = counters.ScoutKills > 0 || counters.ScoutKillsObserved;
                var dmg = ScoutDamageText(counters);
                if (!observed && dmg == CombatStrings.Placeholder) return Single(CombatStrings.Placeholder);
                return new[] { observed ? Count(counters.ScoutKills) : CombatStrings.Placeholder, observed ? Count(ImpactCounters.AsleepPart(counters.ScoutKills, counters.SleepingScoutKills)) : CombatStrings.Placeholder, dmg };
            }
            default: return Single(CombatStrings.Placeholder);
        }
    }
    /// <summary>
    /// Zero and negative counts both print as "0" through Count.
    /// </summary>
    public static string TierKillText(ImpactCounters counters, KillTier tier) => counters == null ? CombatStrings.Placeholder : Count(counters.KillCount(tier));
    public static string MergedKillText(ImpactCounters counters, KillTier tier) => counters == null ? CombatStrings.Placeholder : Count(counters.KillCount(tier)) + CombatStrings.KillTierLabel(tier);

    /// <summary>
    /// Selects which tool statistics ToolEfficiencyText prints.
    /// </summary>
    public enum ToolDetailKind
    {
        None,
        Sentry,
        Mine,
        Glue
    }

    /// <summary>
    /// Counter activity decides when exactly one kind has any. Otherwise the tool name decides. If
    /// the name matches nothing and several kinds are active, the order is sentry, then mine, then
    /// glue. For example, sentry and mine activity with a name containing "Mine" gives Mine.
    /// </summary>
    public static ToolDetailKind ToolDetailOf(ImpactCounters counters, string name)
    {
        var sentry = counters != null && (counters.SentryShots > 0 || counters.SentryHits > 0 || counters.SentryDamage > 0);
        var mine = counters != null && (counters.MineDeployments > 0 || counters.MinePickups > 0 || counters.MineTriggers > 0 || counters.MineDamage > 0);
        var glue = counters != null && (counters.GlueShots > 0 || counters.GlueHits > 0 || counters.GluedEnemies > 0);
        var kinds = (sentry ? 1 : 0) + (mine ? 1 : 0) + (glue ? 1 : 0);
        if (kinds == 1) return sentry ? ToolDetailKind.Sentry : mine ? ToolDetailKind.Mine : ToolDetailKind.Glue;
        var named = NamedDetail(name);
        if (named != ToolDetailKind.None) return named;
        if (kinds == 0) return ToolDetailKind.None;
        return sentry ? ToolDetailKind.Sentry : mine ? ToolDetailKind.Mine : ToolDetailKind.Glue;
    }
    /// <summary>
    /// Case-insensitive keyword matching, checked in sentry, mine, glue order, so a name matching
    /// several groups takes the earliest one.
    /// </summary>
    private static ToolDetailKind NamedDetail(string name)
    {
        if (Contains(name, "Sentry") || Contains(name, "哨戒") || Contains(name, "炮台") || Contains(name, "Turret")) return ToolDetailKind.Sentry;
        if (Contains(name, "Tripmine") || Contains(name, "Mine") || Contains(name, "绊雷") || Contains(name, "地雷")) return ToolDetailKind.Mine;
        if (Contains(name, "Glue") || Contains(name, "C-Foam") || Contains(name, "胶") || Contains(name, "泡沫")) return ToolDetailKind.Glue;
        return ToolDetailKind.None;
    }
    /// <summary>
    /// Joins an optional scan part and an optional tool-detail part with ValueSeparator. If both
    /// are empty, the result is the placeholder.
    /// </summary>
    public static string ToolEfficiencyText(ImpactEntry entry)
    {
        if (entry == null || entry.Input == null) return CombatStrings.Placeholder;
        var counters = entry.Counters ?? new ImpactCounters();
        var name = entry.Input.ToolName ?? string.Empty;
        // The scan part exists only for scanner-named tools. Such a tool with no recorded uses
        // shows ToolScanUnavailable instead of counts.
        var scan = IsScannerTool(name)
            ? (counters.ScanUses > 0 ? CombatStrings.ToolScan(counters.ScanEstimated, Count(counters.ScanUses), Count(counters.ScanFirstMarks), Count(counters.ScanMarks)) : CombatStrings.ToolScanUnavailable)
            : string.Empty;
        var detail = ToolDetailOf(counters, name) switch
        {
            ToolDetailKind.Sentry => CombatStrings.ToolSentry(Count(counters.SentryShots), Count(counters.SentryHits), CombatStatsFormatter.FormatDamage(counters.SentryDamage)),
            ToolDetailKind.Mine => CombatStrings.ToolMine(Count(Math.Max(0, counters.MineDeployments - counters.MinePickups)), Count(counters.MineTriggers), CombatStatsFormatter.FormatDamage(counters.MineDamage)),
            ToolDetailKind.Glue => CombatStrings.ToolGlue(Count(counters.GlueShots), Count(counters.GlueHits), Count(counters.GluedEnemies)),
            _ => string.Empty
        };
        if (scan.Length == 0) return detail.Length == 0 ? CombatStrings.Placeholder : detail;
        return detail.Length == 0 ? scan : scan + ValueSeparator + detail;
    }

    public static bool IsScannerTool(string name) => Contains(name, "Bio Tracker") || Contains(name, "Biotracker") || Contains(name, "Enemy Scanner") || Contains(name, "Scanner") || Contains(name, "生物追踪") || Contains(name, "追踪仪") || Contains(name, "扫描仪");

    /// <summary>
    /// A null or empty value never matches. Matching ignores case using ordinal comparison.
    /// </summary>
    private static bool Contains(string value, string part) => !string.IsNullOrEmpty(value) && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Split kill rows and Revives are compared through IsGoldBy with a counter selector, and null
    /// counters count as zero. Every other metric uses the report's own IsGold.
    /// </summary>
    public static ImpactTone IsMetricGold(ImpactReport report, ImpactEntry entry, int index, ImpactMetric metric, KillTier tier, bool split, bool expeditionSucceeded)
    {
        if (report == null || entry == null) return ImpactTone.Neutral;
        if (metric == ImpactMetric.LoneSurvivor && !expeditionSucceeded) return ImpactTone.Neutral;
        if (metric == ImpactMetric.Kills && split)
        {
            if (tier == KillTier.Minor) return report.IsGoldBy(index, e => e.Counters?.MinorKills ?? 0) ? ImpactTone.Gold : ImpactTone.Neutral;
            if (tier == KillTier.Elite) return report.IsGoldBy(index, e => e.Counters?.EliteKills ?? 0) ? ImpactTone.Gold : ImpactTone.Neutral;
            return report.IsGoldBy(index, e => e.Counters?.BossKills ?? 0) ? ImpactTone.Gold : ImpactTone.Neutral;
        }
        if (metric == ImpactMetric.Revives) return report.IsGoldBy(index, e => e.Counters?.Revives ?? 0) ? ImpactTone.Gold : ImpactTone.Neutral;
        return report.IsGold(index, metric) ? ImpactTone.Gold : ImpactTone.Neutral;
    }

    private static void Put(string[][][] text, ImpactTone[][] tones, int row, int column, string[] fields) => Put(text, tones, row, column, fields, ImpactTone.Neutral);
    /// <summary>
    /// Out-of-range rows or columns are ignored. Null or empty fields become one empty field, and
    /// the tone is written only where the tone row exists.
    /// </summary>
    private static void Put(string[][][] text, ImpactTone[][] tones, int row, int column, string[] fields, ImpactTone tone)
    {
        if (text == null || row < 0 || row >= text.Length) return;
        var rowContent = text[row];
        if (rowContent == null || column < 0 || column >= rowContent.Length) return;
        rowContent[column] = fields == null || fields.Length == 0 ? Single(string.Empty) : fields;
        if (tones != null && tones[row] != null && column >= 0 && column < tones[row].Length) tones[row][column] = tone;
    }
    private static string Name(string name) => string.IsNullOrEmpty(name) ? CombatStrings.Placeholder : name;
    private static string Count(long value) => value <= 0 ? "0" : value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A denominator that is not positive (NaN included), or a negative or non-finite numerator,
    /// gives the placeholder. For example, 3 of 8 gives "37.5%".
    /// </summary>
    private static string Percent(double numerator, double denominator) => !(denominator > 0) || !double.IsFinite(numerator) || numerator < 0 ? CombatStrings.Placeholder : (numerator * 100 / denominator).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// The weakspot rate is weakspot hits over hits, and accuracy is hits over shots fired. Both
    /// use AccuracyEstimated for the "~" prefix. For example, 12 hits from 40 shots gives "30.0%".
    /// </summary>
    public static string RateText(ImpactInput input, bool weakspot)
    {
        if (input == null) return CombatStrings.Placeholder;
        var part = weakspot ? input.WeakspotHits : input.Hits;
        var total = weakspot ? input.Hits : input.ShotsFired;
        if (total <= 0 || part < 0) return CombatStrings.Placeholder;
        return (input.AccuracyEstimated ? "~" : string.Empty) + Percent(part, total);
    }
}
