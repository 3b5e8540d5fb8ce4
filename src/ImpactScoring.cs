/*
 * Turns per-player combat counters into a squad-relative score from 0 to 100 and gives each player
 * at most one distinct title. Evaluate first finds the squad-wide friendly-fire maxima. It then
 * builds a raw value per player and metric through RawValue and records each metric's maximum,
 * minimum and tie counts in the report. Each raw value is normalized against that maximum and
 * combined in a weighted average using role-adjusted weights. Entries are then sorted, ranked and
 * passed to AssignRatings, which picks titles from who leads or trails each metric. Thresholds,
 * kill weights and multipliers live in static properties shared by every call, so a setter affects
 * all later evaluations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Utils;
using Player;
using GameData;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using HarmonyX = HarmonyLib;
using Player;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Squad Impact model.
    /// Each metric is squad-relative and scored on a 0..1 scale; weighted total 0..100.
    /// Firepower/utility metrics receive a configurable support-role weight bonus.
    /// </summary>
    public static class ImpactScoring
    {
        /// <summary>
        /// Metric columns in every weight array, raw row and report array are indexed by position
        /// in this array; Enum.GetValues returns the members sorted by their underlying value.
        /// </summary>
        public static readonly ImpactMetric[] Order = (ImpactMetric[])Enum.GetValues(typeof(ImpactMetric));
        /// <summary>
        /// Entry j is the default weight for Order[j]; ParseWeights and the weight Normalize hand
        /// out clones, so edits to a returned array leave these defaults untouched.
        /// </summary>
        public static readonly double[] DefaultWeights = new double[] { 0.95, 1.4, 0.7, 0.28, 0.44, 0.28, 0.78, 0.8, 1.6, 0.55, 0.75, 0.55, 0.6 };

        /// <summary>
        /// The same values as DefaultWeights, in the comma-separated form that ParseWeights reads
        /// and Describe writes.
        /// </summary>
        public const string DefaultWeightsText = "0.95,1.4,0.7,0.28,0.44,0.28,0.78,0.8,1.6,0.55,0.75,0.55,0.6";
        // Preceding thirteen-metric layout.
        public const string PreviousThirteenMetricWeightsText = "0.95,1.4,0.7,0.28,0.44,0.28,0.78,0.8,0.47,0.55,0.75,0.55,0.6";
        // Preceding eleven-metric scale.
        public const string PreviousElevenMetricWeightsText = "1.08,1.62,0.81,0.32,0.5,0.32,0.9,0.99,0.54,0.63,0.84";
        // Preceding ten-metric scale.
        public const string PreviousDefaultWeightsText = "1.2,1.8,0.9,0.35,0.55,0.35,1.0,1.1,0.6,0.7";
        // Original default scale.
        public const string LegacyDefaultWeightsText = "1.1,1.2,0.9,1.0,0.55,0.35,1.3,1.1,0.6,0.7";
        /// <summary>
        /// Shot count at which accuracy earns full credit; below it AccuracyValue scales the hit
        /// ratio down linearly.
        /// </summary>
        public const int AccuracyConfidencePellets = 20;
        /// <summary>
        /// Fewest revives that count at all: below RescueFloor, RawValue returns 0 and HasValue
        /// returns false.
        /// </summary>
        public const int MinimumRescuesForScoring = 2;
        public static int RescueFloor { get; set; } = MinimumRescuesForScoring;
        public static int AccuracyConfidence { get; set; } = AccuracyConfidencePellets;
        /// <summary>
        /// Per-kill tier weights that SetKillWeights falls back to whenever a supplied weight is
        /// rejected.
        /// </summary>
        public const double DefaultMinorKillWeight = 0.5;
        public const double DefaultEliteKillWeight = 1.0;
        public const double DefaultBossKillWeight = 1.5;
        /// <summary>
        /// Sleeping multipliers are kept within 1..MaxSleepingKillMultiplier; anything below 1 or
        /// not finite falls back to this default.
        /// </summary>
        public const double DefaultSleepingKillMultiplier = 2.0;
        public const double MaxSleepingKillMultiplier = 10.0;
        public const double DefaultFriendlyFireGrace = 10.0;
        public const double MaxFriendlyFireGrace = 1000.0;
        public static double MinorKillWeight { get; set; } = DefaultMinorKillWeight;
        public static double EliteKillWeight { get; set; } = DefaultEliteKillWeight;
        public static double BossKillWeight { get; set; } = DefaultBossKillWeight;
        public static double SleepingKillMultiplier { get; set; } = DefaultSleepingKillMultiplier;
        /// <summary>
        /// The melee and scout multipliers change only through SetSleepingKillMultipliers, which
        /// validates them.
        /// </summary>
        public static double SleepingMeleeKillMultiplier { get; private set; } = DefaultSleepingKillMultiplier;
        public static double SleepingScoutKillMultiplier { get; private set; } = DefaultSleepingKillMultiplier;
        public static double FriendlyFireGrace { get; set; } = DefaultFriendlyFireGrace;
        /// <summary>
        /// Upper bound for the firepower and utility role bonuses; ClampBonus keeps each bonus
        /// between 1.0 and this value.
        /// </summary>
        public const double MaxRoleBonus = 1.3;

        /// <summary>
        /// Negative or non-finite weights revert to that tier's default; zero is accepted and makes
        /// TierValue return 0 for the tier.
        /// </summary>
        public static void SetKillWeights(double minor, double elite, double boss)
        {
            MinorKillWeight = double.IsFinite(minor) && minor >= 0.0 ? minor : DefaultMinorKillWeight;
            EliteKillWeight = double.IsFinite(elite) && elite >= 0.0 ? elite : DefaultEliteKillWeight;
            BossKillWeight = double.IsFinite(boss) && boss >= 0.0 ? boss : DefaultBossKillWeight;
        }

        public static void SetSleepingKillMultipliers(double melee, double scout)
        {
            SleepingMeleeKillMultiplier = ValidSleepingMultiplier(melee);
            SleepingScoutKillMultiplier = ValidSleepingMultiplier(scout);
        }

        /// <summary>
        /// Values below 1 or not finite give the default, and the rest are capped: 0.5 gives 2.0
        /// and 25 gives 10.0.
        /// </summary>
        private static double ValidSleepingMultiplier(double value)
        {
            return !double.IsFinite(value) || value < 1.0
                ? DefaultSleepingKillMultiplier
                : Math.Min(value, MaxSleepingKillMultiplier);
        }

        /// <summary>
        /// Applies the same rule as ValidSleepingMultiplier to the general multiplier used by the
        /// two-argument SleepingWeighted.
        /// </summary>
        public static void SetSleepingKillMultiplier(double multiplier)
        {
            SleepingKillMultiplier = double.IsFinite(multiplier) && multiplier >= 1.0
                ? Math.Min(multiplier, MaxSleepingKillMultiplier)
                : DefaultSleepingKillMultiplier;
        }

        public static void SetFriendlyFireGrace(double grace)
        {
            // Negative or non-finite grace reverts to the default; large values are capped at
            // MaxFriendlyFireGrace.
            FriendlyFireGrace = double.IsFinite(grace) && grace >= 0.0
                ? Math.Min(grace, MaxFriendlyFireGrace)
                : DefaultFriendlyFireGrace;
        }

        /// Damage a player inflicted on friendlies that is eligible for
        /// the FF metric (zero up to the configured grace).
        public static double CountedFriendlyFireDamage(ImpactInput player)
        {
            if (player == null || !player.FriendlyFireObserved) return 0.0;
            double raw = Safe(player.FriendlyFireDamage, 0.0);
            // All or nothing: with a grace of 10, raw damage of 10 counts as 0, while 12 counts in
            // full as 12, not as 2.
            return raw > FriendlyFireGrace ? raw : 0.0;
        }
        /// <summary>
        /// Tier kills times tier weight, with no sleeping bonus; at default weights, 10 minor, 2
        /// elite and 1 boss kill give 5 + 2 + 1.5 = 8.5.
        /// </summary>
        public static double WeightedKills(long minor, long elite, long boss)
        {
            return TierValue(MinorKillWeight, minor, 0) + TierValue(EliteKillWeight, elite, 0) + TierValue(BossKillWeight, boss, 0);
        }

        public static double WeightedKillValue(ImpactCounters counters, KillTier tier)
        {
            if (counters == null) return 0.0;
            switch (tier)
            {
                case KillTier.Minor: return TierValue(MinorKillWeight, counters.MinorKills, 0);
                case KillTier.Elite: return TierValue(EliteKillWeight, counters.EliteKills, 0);
                // Any tier other than minor or elite falls through to the boss weight and boss
                // count.
                default: return TierValue(BossKillWeight, counters.BossKills, 0);
            }
        }

        // Sleeping kills are scaled by the sleeping multiplier; melee and
        // scout kills pass their own multipliers.
        public static double SleepingWeighted(long total, long sleeping)
        {
            return SleepingWeighted(total, sleeping, SleepingKillMultiplier);
        }

        public static double SleepingWeighted(long total, long sleeping, double multiplier)
        {
            // Weight 1 makes the result the kill count plus the extra credit from sleeping kills.
            return TierValue(1.0, total, sleeping, multiplier);
        }

        private static double TierValue(double weight, long total, long sleeping)
        {
            return TierValue(weight, total, sleeping, 1.0);
        }

        /// <summary>
        /// Each kill is worth weight, and each sleeping kill is worth weight times multiplier: 10
        /// kills with 4 asleep, multiplier 2 and weight 0.5 give 0.5 * (10 + 1 * 4) = 7.
        /// </summary>
        private static double TierValue(double weight, long total, long sleeping, double configuredMultiplier)
        {
            // No kills, or a zero, negative or non-finite weight, contributes nothing.
            if (total <= 0 || !double.IsFinite(weight) || weight <= 0.0) return 0.0;
            // Sleeping kills are capped at the total, and a negative sleeping count is treated as
            // none.
            long asleep = sleeping <= 0 ? 0 : Math.Min(total, sleeping);
            // A multiplier passed in directly is held to the same 1..10 range and default as the
            // setters use.
            double multiplier = double.IsFinite(configuredMultiplier) && configuredMultiplier >= 1.0
                ? Math.Min(configuredMultiplier, MaxSleepingKillMultiplier)
                : DefaultSleepingKillMultiplier;
            return weight * (total + (multiplier - 1.0) * asleep);
        }

        /// <summary>
        /// Restores every tunable in this class, including both per-kind sleeping multipliers, to
        /// its constant default.
        /// </summary>
        public static void ResetThresholds()
        {
            RescueFloor = MinimumRescuesForScoring;
            AccuracyConfidence = AccuracyConfidencePellets;
            SetKillWeights(DefaultMinorKillWeight, DefaultEliteKillWeight, DefaultBossKillWeight);
            SetSleepingKillMultiplier(DefaultSleepingKillMultiplier);
            SetSleepingKillMultipliers(DefaultSleepingKillMultiplier, DefaultSleepingKillMultiplier);
            SetFriendlyFireGrace(DefaultFriendlyFireGrace);
        }

        public static bool IsLegacyDefaultWeights(string text)
        {
            // Returns true only when the trimmed text exactly equals one of the four earlier
            // default strings; null never matches.
            string t = text == null ? null : text.Trim();
            return string.Equals(t, LegacyDefaultWeightsText, StringComparison.Ordinal)
                || string.Equals(t, PreviousDefaultWeightsText, StringComparison.Ordinal)
                || string.Equals(t, PreviousElevenMetricWeightsText, StringComparison.Ordinal)
                || string.Equals(t, PreviousThirteenMetricWeightsText, StringComparison.Ordinal);
        }

        public static double[] ParseWeights(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                string[] parts = text.Split(',');
                int expectedLength = Order.Length;
                // Lists up to three entries shorter than Order are accepted, and the missing
                // trailing metrics keep their value from the cloned defaults.
                int acceptedLength = expectedLength - 3;
                if (parts.Length >= acceptedLength && parts.Length <= expectedLength)
                {
                    double[] parsed = (double[])DefaultWeights.Clone();
                    bool ok = true;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // TryParse writes straight into the clone; one unparsable, non-finite or
                        // negative entry abandons the whole list.
                        if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed[i])
                            || !double.IsFinite(parsed[i]) || parsed[i] < 0.0)
                        {
                            ok = false; break;
                        }
                    }
                    if (ok) return parsed;
                }
            }
            // Blank, wrong-length or invalid text all end here with a fresh copy of the defaults.
            return (double[])DefaultWeights.Clone();
        }

        public static string Describe(double[] weights)
        {
            // Writes one to three decimals in invariant culture, so 1 becomes 1.0 and 0.275 stays
            // 0.275; null prints the defaults.
            return string.Join(",", Array.ConvertAll(weights ?? DefaultWeights, value => value.ToString("0.0##", CultureInfo.InvariantCulture)));
        }

        public static bool UsesFirepower(ImpactMetric metric)
        {
            return metric == ImpactMetric.TotalDamage || metric == ImpactMetric.Stagger;
        }

        public static bool UsesUtility(ImpactMetric metric)
        {
            // Utility metrics receive the support role's utility bonus in RoleFactor, while
            // firepower metrics receive the firepower bonus.
            return metric == ImpactMetric.ToolEfficiency || metric == ImpactMetric.SupplyEfficiency
                || metric == ImpactMetric.Revives || metric == ImpactMetric.LoneSurvivor;
        }

        public static bool IsRate(ImpactMetric metric)
        {
            // Rate metrics are already ratios, so Normalize clamps them to 0..1 instead of
            // dividing by the squad maximum.
            return metric == ImpactMetric.WeakspotRate || metric == ImpactMetric.Accuracy
                || metric == ImpactMetric.SupplyEfficiency;
        }

        public static bool IsReverse(ImpactMetric metric)
        {
            // Penalty metrics: a higher raw value lowers the normalized score and makes the holder
            // a candidate for the penalty title.
            return metric == ImpactMetric.Downs || metric == ImpactMetric.FriendlyFire;
        }

        public static double RoleFactor(ImpactMetric metric, bool support, double firepowerBonus, double utilityBonus)
        {
            // Non-support players, and metrics outside both groups, use factor 1; a support
            // player's bonus of 1.5 becomes 1.3, and 0.8 becomes 1.0.
            if (!support) return 1.0;
            if (UsesFirepower(metric)) return ClampBonus(firepowerBonus);
            if (UsesUtility(metric)) return ClampBonus(utilityBonus);
            return 1.0;
        }

        private static double ClampBonus(double bonus)
        {
            double value = Safe(bonus, 1.0);
            return value < 1.0 ? 1.0 : (value > MaxRoleBonus ? MaxRoleBonus : value);
        }

        public static double AccuracyValue(ImpactInput player)
        {
            if (player == null || player.ShotsFired <= 0) return 0.0;
            // Ten shots with 8 hits and a confidence of 20 give 0.8 * 0.5 = 0.4; an
            // AccuracyConfidence of zero or less is treated as 1.
            double volume = Math.Min(1.0, player.ShotsFired / (double)Math.Max(1, AccuracyConfidence));
            return Clamp01(DisplayedAccuracy(player) * volume);
        }

        public static double DisplayedAccuracy(ImpactInput player)
        {
            if (player == null || player.ShotsFired <= 0) return 0.0;
            // A plain hit ratio without the volume factor, clamped so that more hits than shots
            // still reads as 1.
            return Clamp01(player.Hits / (double)player.ShotsFired);
        }

        public static double RawValue(ImpactInput player, ImpactMetric metric,
            double maxFriendlyFireDamage = 0.0, long maxFriendlyFireDeaths = 0)
        {
            if (player == null) return 0.0;
            // A missing counter object is replaced by a new ImpactCounters, so each case below
            // reads counters without null checks.
            ImpactCounters c = player.Counters ?? new ImpactCounters();
            switch (metric)
            {
                case ImpactMetric.TotalDamage: return Safe(player.EnemyDamage, 0.0);
                case ImpactMetric.Stagger: return Safe(c.Stagger, 0.0);
                case ImpactMetric.Kills: return Safe(c.WeightedKills, 0.0);
                // With the floor at 2, one revive scores 0 and two revives score 2.
                case ImpactMetric.Revives: return c.Revives >= RescueFloor ? c.Revives : 0;
                case ImpactMetric.WeakspotRate: return player.Hits <= 0 ? 0.0 : Clamp01(player.WeakspotHits / (double)player.Hits);
                case ImpactMetric.Accuracy: return AccuracyValue(player);
                case ImpactMetric.SupplyEfficiency: return c.SupplyEfficiency;
                case ImpactMetric.ToolEfficiency: return Safe(c.ScanFirstMarks, 0.0);
                case ImpactMetric.LoneSurvivor: return c.LoneSurvivor > 0 ? c.LoneSurvivor : 0;
                case ImpactMetric.Downs: return c.Downs > 0 ? c.Downs : 0;
                // Needs the squad maxima that Evaluate computes; with the default zero maxima it
                // returns 0.
                case ImpactMetric.FriendlyFire: return FriendlyFireSeverity(player, maxFriendlyFireDamage, maxFriendlyFireDeaths);
                // Melee and scout kills use their own sleeping multipliers rather than
                // SleepingKillMultiplier.
                case ImpactMetric.MeleeKills: return SleepingWeighted(c.MeleeKills, c.SleepingMeleeKills,
                    SleepingMeleeKillMultiplier);
                case ImpactMetric.ScoutKills: return SleepingWeighted(c.ScoutKills, c.SleepingScoutKills,
                    SleepingScoutKillMultiplier);
                default: return 0.0;
            }
        }

        public static double FriendlyFireSeverity(ImpactInput player, double maxDamage, long maxDeaths)
        {
            if (player == null) return 0.0;
            // Averages only the parts whose squad maximum is positive: damage 30 against a maximum
            // of 60 gives 0.5 and one death against a maximum of one gives 1, for 0.75; with
            // damage alone the result is 0.5.
            double value = 0.0;
            int parts = 0;

            if (double.IsFinite(maxDamage) && maxDamage > 0.0)
            {
                // Uses the grace-filtered damage, matching how Evaluate computed maxDamage.
                double damage = CountedFriendlyFireDamage(player);
                value += Clamp01(damage / maxDamage);
                parts++;
            }
            long deaths = player.Counters == null ? 0 : player.Counters.FriendlyFireDeaths;
            // Normalize by the maximum deaths known in the current squad input.
            if (maxDeaths > 0)
            {
                value += Clamp01(deaths / (double)maxDeaths);
                parts++;
            }
            return parts <= 0 ? 0.0 : value / parts;
        }

        public static bool HasValue(ImpactInput player, ImpactMetric metric)
        {
            if (player == null) return false;
            ImpactCounters c = player.Counters ?? new ImpactCounters();
            // Decides whether a metric can earn a title; unlisted metrics always qualify, while
            // rates and tool metrics need some underlying activity.
            switch (metric)
            {
                case ImpactMetric.Revives: return c.Revives >= RescueFloor;
                case ImpactMetric.WeakspotRate: return player.Hits > 0;
                case ImpactMetric.Accuracy: return player.ShotsFired > 0;
                case ImpactMetric.SupplyEfficiency: return c.SupplyUses > 0;
                case ImpactMetric.ToolEfficiency: return c.ScanUses > 0;
                case ImpactMetric.MeleeKills: return c.MeleeKills > 0;
                case ImpactMetric.ScoutKills: return c.ScoutKills > 0;
                default: return true;
            }
        }

        public static ImpactReport Evaluate(IReadOnlyList<ImpactInput> squad, double[] weights,
            double firepowerBonus = 1.0, double utilityBonus = 1.0, bool loneSurvivorCounts = true)
        {
            // A null weight array, or one of the wrong length, falls back to the defaults;
            // non-finite entries become 0.
            double[] w = Normalize(weights);
            if (squad == null) squad = new List<ImpactInput>();
            // The bonuses are stored with only non-finite values replaced; clamping to
            // 1..MaxRoleBonus happens later in RoleFactor.
            ImpactReport report = new ImpactReport(w, Safe(firepowerBonus, 1.0), Safe(utilityBonus, 1.0));

            int n = squad.Count;
            int m = Order.Length;
            double maxFriendlyFireDamage = 0.0;
            long maxFriendlyFireDeaths = 0;
            // Friendly-fire severity is relative to the worst offender, so these maxima must be
            // known before any raw value is built; null players are skipped.
            for (int i = 0; i < n; i++)
            {
                ImpactInput candidate = squad[i];
                if (candidate == null) continue;
                maxFriendlyFireDamage = Math.Max(maxFriendlyFireDamage,
                    CountedFriendlyFireDamage(candidate));
                maxFriendlyFireDeaths = Math.Max(maxFriendlyFireDeaths,
                    candidate.Counters == null ? 0 : candidate.Counters.FriendlyFireDeaths);
            }
            // raw[i][j] holds player i's value for Order[j], and a null player gets a row of zeros
            // from RawValue.
            double[][] raw = new double[n][];
            for (int i = 0; i < n; i++)
            {
                raw[i] = new double[m];
                for (int j = 0; j < m; j++)
                    raw[i][j] = RawValue(squad[i], Order[j], maxFriendlyFireDamage, maxFriendlyFireDeaths);
            }
            if (!loneSurvivorCounts)
            {
                // LoneSurvivor's value (8) is its enum position; this relies on LoneSurvivor staying at that
                // position in Order.
                int loneIndex = (int)ImpactMetric.LoneSurvivor;
                for (int player = 0; player < n; player++) raw[player][loneIndex] = 0.0;
            }

            for (int j = 0; j < m; j++)
            {
                double max = 0.0;
                // max starts at 0, so a negative value never becomes the maximum; min starts at
                // double.MaxValue so the first value replaces it.
                double min = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    double value = raw[i][j];
                    max = Math.Max(max, value);
                    min = Math.Min(min, value);
                }
                // With no players the loop never runs and min would stay at double.MaxValue, which
                // is finite, so the n == 0 test is what resets it.
                if (n == 0 || !double.IsFinite(min)) min = 0.0;
                report.MaxRaw[j] = max;
                report.MinRaw[j] = min;
                int maxCount = 0, minCount = 0;
                for (int i = 0; i < n; i++)
                {
                    // Ties at the extremes are counted; two players sharing the top value give
                    // CountAtMax 2, which LeadsSquad and WorstInSquad treat as having no sole
                    // holder.
                    if (raw[i][j] >= max) maxCount++;
                    if (raw[i][j] <= min) minCount++;
                }
                // When no one has a positive value, both counts are 0, so no one leads or trails
                // that metric.
                report.CountAtMax[j] = max > 0.0 ? maxCount : 0;
                report.CountAtMin[j] = max > 0.0 ? minCount : 0;
            }

            List<ImpactEntry> rows = new List<ImpactEntry>();
            for (int i = 0; i < n; i++)
            {
                double[] normalized = new double[m];
                double weightedSum = 0.0;
                double activeWeight = 0.0;
                for (int j = 0; j < m; j++)
                {
                    double normalizedMetric = Normalize(Order[j], raw[i][j], report.MaxRaw[j]);
                    normalized[j] = normalizedMetric;
                    double effectiveWeight = w[j] * RoleFactor(Order[j], squad[i] != null && squad[i].SupportRole, report.FirepowerBonus, report.UtilityBonus);
                    weightedSum += effectiveWeight * normalizedMetric;
                    // Every metric's weight enters activeWeight whether or not HasValue accepts it
                    // for that player.
                    activeWeight += effectiveWeight;
                }
                // Weighted mean times 100: weights 1 and 1 with normalized values 1 and 0.5 give
                // 100 * 1.5 / 2 = 75, and zero total weight scores 0.
                double score = activeWeight <= 0.0 ? 0.0 : 100.0 * weightedSum / activeWeight;
                if (!double.IsFinite(score)) score = 0.0;
                score = Clamp(score, 0.0, 100.0);
                // Rank 0, TeamPillar and -1 are placeholders; ranks are set after sorting and
                // ratings by AssignRatings.
                rows.Add(new ImpactEntry(squad[i], raw[i], normalized, score, 0, ImpactRating.TeamPillar, -1));
            }

            // Highest score first, with ordinal name order breaking ties.
            rows.Sort((left, right) =>
            {
                int scoreOrder = right.Score.CompareTo(left.Score);
                return scoreOrder != 0 ? scoreOrder : string.CompareOrdinal(left.Name, right.Name);
            });
            // Rank display is regenerated after sorting so ties sharing one score
            // retain that one rank while subsequent unique scores keep their place.
            List<ImpactEntry> ranked = new List<ImpactEntry>();
            for (int i = 0; i < rows.Count; i++)
            {
                // Rank is one plus the number of rows with a strictly higher score, so scores 80,
                // 80 and 60 get ranks 1, 1 and 3.
                int rank = 1;
                for (int j = 0; j < rows.Count; j++)
                    if (rows[j].Score > rows[i].Score) rank++;
                ranked.Add(new ImpactEntry(rows[i].Input, rows[i].Raw, rows[i].Normalized, rows[i].Score, rank, ImpactRating.TeamPillar, -1));
            }
            report.Entries.AddRange(ranked);
            // Must follow ranking, because ratings depend on Rank and on Entries being in score
            // order.
            AssignRatings(report);
            return report;
        }

        public static string ScoreText(double score)
        {
            return score.ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static bool IsDisplayedZero(double score)
        {
            // True for non-negative scores that print as 0.0, such as 0.04, so a visible zero
            // never earns the AllRound title.
            return double.IsFinite(score) && score >= 0.0 && ScoreText(score) == "0.0";
        }

        private static void AssignRatings(ImpactReport report)
        {
            int count = report.Entries.Count;
            ImpactRating[] ratings = new ImpactRating[count];
            int[] displayMetrics = new int[count];
            // Entries are visited in rank order and each title is held at most once: a
            // higher-ranked player takes their best free title first, and later players fall back
            // to their next candidate.
            HashSet<ImpactRating> assignedTitles = new HashSet<ImpactRating>();

            for (int entry = 0; entry < count; entry++)
            {
                ImpactEntry row = report.Entries[entry];
                ratings[entry] = ImpactRating.TeamPillar;
                displayMetrics[entry] = -1;
                // Entries without an available score keep TeamPillar and no display metric.
                if (!row.ScoreAvailable) continue;

                bool top = row.Rank == 1 && !IsDisplayedZero(row.Score);
                foreach (TitleCandidate candidate in TitleCandidates(report, row, entry))
                {
                    // Add returns false for a title already taken, so the loop moves on to the
                    // next candidate.
                    if (!assignedTitles.Add(candidate.Rating)) continue;
                    ratings[entry] = candidate.Rating;
                    displayMetrics[entry] = candidate.Metric;
                    break;
                }

                // A top-ranked player with a nonzero shown score and no free title is rated
                // AllRound; AllRound is never put in assignedTitles, so tied rank-1 players can
                // share it.
                if (displayMetrics[entry] < 0 && top)
                    ratings[entry] = ImpactRating.AllRound;
            }

            // Entries are rebuilt with the chosen rating and display metric, keeping every other
            // field.
            for (int entry = 0; entry < count; entry++)
            {
                ImpactEntry row = report.Entries[entry];
                report.Entries[entry] = new ImpactEntry(row.Input, row.Raw, row.Normalized,
                    row.Score, row.Rank, ratings[entry], displayMetrics[entry]);
            }
        }

        private static List<TitleCandidate> TitleCandidates(ImpactReport report, ImpactEntry row, int entry)
        {
            List<TitleCandidate> candidates = new List<TitleCandidate>();
            int sequence = 0;
            for (int metric = 0; metric < Order.Length; metric++)
            {
                ImpactMetric metricKind = Order[metric];
                // Metrics with no qualifying value, zero weight or inactive in the report are
                // skipped without using a sequence number.
                if (!HasValue(row.Input, metricKind) || report.Weights[metric] <= 0.0 || !report.MetricActive(metricKind))
                    continue;

                // Kills offer one candidate per tier, numbered with three consecutive sequence
                // values in minor, elite, boss order.
                if (metricKind == ImpactMetric.Kills)
                {
                    AddKillTierCandidate(report, row, entry, candidates, metric, KillTier.Minor, sequence);
                    AddKillTierCandidate(report, row, entry, candidates, metric, KillTier.Elite, sequence + 1);
                    AddKillTierCandidate(report, row, entry, candidates, metric, KillTier.Boss, sequence + 2);
                    sequence += 3;
                    continue;
                }

                // Penalty metrics qualify when the player is the sole worst; other metrics qualify
                // when the player is the sole leader.
                if (IsReverse(metricKind) ? !WorstInSquad(report, entry, metric) : !LeadsSquad(report, entry, metric))
                {
                    sequence++;
                    continue;
                }
                // Penalty titles use PenaltyContribution because the worst offender's normalized
                // penalty value is near 0; other titles use the size of the metric's weighted
                // share of the score.
                candidates.Add(new TitleCandidate
                {
                    Rating = TitleFor(metricKind, row.Input.Counters),
                    Metric = metric,
                    Magnitude = IsReverse(metricKind) ? PenaltyContribution(report, row, metric) : Math.Abs(Contribution(report, row, metric)),
                    Sequence = sequence++
                });
            }

            // Larger magnitude first; equal magnitudes keep metric order through Sequence.
            candidates.Sort((left, right) =>
            {
                int magnitude = right.Magnitude.CompareTo(left.Magnitude);
                return magnitude != 0 ? magnitude : left.Sequence.CompareTo(right.Sequence);
            });
            return candidates;
        }

        private static void AddKillTierCandidate(ImpactReport report, ImpactEntry row, int entry,
            List<TitleCandidate> candidates, int metric, KillTier tier, int sequence)
        {
            ImpactCounters counters = row.Input.Counters;
            if (counters == null || counters.KillCount(tier) <= 0)
                return;
            // The player must also pass the report's IsGoldBy test on that tier's kill count.
            if (!report.IsGoldBy(entry, other => other.Counters == null ? 0 : other.Counters.KillCount(tier)))
                return;

            double weightedKills = WeightedKillValue(counters, KillTier.Minor)
                + WeightedKillValue(counters, KillTier.Elite)
                + WeightedKillValue(counters, KillTier.Boss);
            // Minor 10, elite 2 and boss 1 at default weights give 8.5, so elite's share is 2 /
            // 8.5, and a Kills contribution of 0.8 yields a magnitude of about 0.19.
            double tierShare = weightedKills <= 0.0 ? 0.0 :
                Clamp01(WeightedKillValue(counters, tier) / weightedKills);
            double magnitude = Contribution(report, row, metric) * tierShare;
            candidates.Add(new TitleCandidate
            {
                Rating = TitleForTier(tier),
                Metric = metric,
                Magnitude = double.IsFinite(magnitude) ? magnitude : 0.0,
                Sequence = sequence
            });
        }

        private static bool LeadsSquad(ImpactReport report, int entry, int metric)
        {
            // Out-of-range indexes never lead.
            if (entry < 0 || entry >= report.Entries.Count || metric < 0 || metric >= Order.Length)
                return false;
            // Accuracy uses the report's own IsGold test instead of the sole-maximum rule.
            if (Order[metric] == ImpactMetric.Accuracy) return report.IsGold(entry, ImpactMetric.Accuracy);

            double raw = report.Entries[entry].Raw[metric];
            // For penalty metrics, leading means being the only player at the minimum; the 1e-9
            // tolerances absorb floating-point error.
            if (IsReverse(Order[metric])) return report.CountAtMin[metric] == 1 && raw <= report.MinRaw[metric] + 0.000000001;
            return raw > 0.0 && report.CountAtMax[metric] == 1 && raw >= report.MaxRaw[metric] - 0.000000001;
        }

        private static bool WorstInSquad(ImpactReport report, int entry, int metric)
        {
            if (entry < 0 || entry >= report.Entries.Count || metric < 0 || metric >= Order.Length)
                return false;
            double raw = report.Entries[entry].Raw[metric];
            // The sole highest positive raw value is the worst result for a penalty metric.
            return raw > 0.0 && report.CountAtMax[metric] == 1 && raw >= report.MaxRaw[metric] - 0.000000001;
        }

        private static double Contribution(ImpactReport report, ImpactEntry row, int metric)
        {
            // The same weight times role factor times normalized value that Evaluate summed into
            // the score; non-finite results become 0.
            double contribution = report.Weights[metric]
                * RoleFactor(Order[metric], row.Input.SupportRole, report.FirepowerBonus, report.UtilityBonus)
                * row.Normalized[metric];
            return double.IsFinite(contribution) ? contribution : 0.0;
        }

        private static double PenaltyContribution(ImpactReport report, ImpactEntry row, int metric)
        {
            double effectiveWeight = report.Weights[metric]
                * RoleFactor(Order[metric], row.Input.SupportRole, report.FirepowerBonus, report.UtilityBonus);
            double max = report.MaxRaw[metric];
            // Uses raw / max instead of the inverted normalized value, so a worst offender whose
            // raw equals max gets the full effective weight.
            double normalized = max > 0.0 ? Clamp01(row.Raw[metric] / max) : 0.0;
            double contribution = effectiveWeight * normalized;
            return double.IsFinite(contribution) ? contribution : 0.0;
        }

        public static ImpactRating TitleFor(ImpactMetric metric, ImpactCounters counters)
        {
            switch (metric)
            {
                case ImpactMetric.TotalDamage: return ImpactRating.Damage;
                case ImpactMetric.Stagger: return ImpactRating.Stagger;
                case ImpactMetric.Kills:
                    if (counters == null) return ImpactRating.MinorKills;
                    // Bosses win when there are at least as many as elites: 1 boss and 3 elites
                    // give EliteKills, while 2 and 2 give BossKills.
                    if (counters.BossKills > 0 && counters.BossKills >= counters.EliteKills)
                        return ImpactRating.BossKills;
                    return counters.EliteKills > 0 ? ImpactRating.EliteKills : ImpactRating.MinorKills;
                case ImpactMetric.Revives: return ImpactRating.Revives;
                case ImpactMetric.WeakspotRate: return ImpactRating.Weakspot;
                case ImpactMetric.Accuracy: return ImpactRating.Accuracy;
                case ImpactMetric.SupplyEfficiency: return ImpactRating.Supply;
                case ImpactMetric.ToolEfficiency: return ImpactRating.Scan;
                case ImpactMetric.LoneSurvivor: return ImpactRating.LoneSurvivor;
                case ImpactMetric.FriendlyFire: return ImpactRating.FriendlyFire;
                case ImpactMetric.MeleeKills: return ImpactRating.MeleeKills;
                case ImpactMetric.ScoutKills: return ImpactRating.ScoutKills;
                // Downs, and any metric not listed above, map to Downs.
                default: return ImpactRating.Downs;
            }
        }

        public static ImpactRating TitleForTier(KillTier tier)
        {
            switch (tier)
            {
                case KillTier.Minor: return ImpactRating.MinorKills;
                case KillTier.Elite: return ImpactRating.EliteKills;
                default: return ImpactRating.BossKills;
            }
        }


        public static double Normalize(ImpactMetric metric, double raw, double max)
        {
            double value = Safe(raw, 0.0);
            // Rates ignore the squad maximum entirely.
            if (IsRate(metric)) return Clamp01(value);
            // A non-positive or NaN maximum means no one has a value, so everyone gets 0, or 1 for a
            // penalty metric.
            if (!(max > 0.0)) return IsReverse(metric) ? 1.0 : 0.0;
            // A raw value of 30 against a maximum of 120 gives 0.25; for a penalty metric, a raw
            // value of 1 against 4 gives 0.75.
            double normalized = value / max;
            if (IsReverse(metric)) normalized = 1.0 - normalized;
            return Clamp01(normalized);
        }

        private static double[] Normalize(double[] weights)
        {
            if (weights == null || weights.Length != Order.Length) return (double[])DefaultWeights.Clone();
            double[] result = new double[Order.Length];
            for (int i = 0; i < result.Length; i++) result[i] = Safe(weights[i], 0.0);
            return result;
        }

        private static double Safe(double value, double fallback)
        {
            return double.IsFinite(value) ? value : fallback;
        }

        private static double Clamp(double value, double low, double high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        public static double Clamp01(double value)
        {
            // Non-finite values, NaN included, become 0 before clamping.
            return Clamp(Safe(value, 0.0), 0.0, 1.0);
        }

        /// <summary>
        /// One possible title for an entry: its rating, its metric column, the strength used for
        /// sorting, and Sequence as a tie-break that keeps metric order.
        /// </summary>
        private struct TitleCandidate
        {
            public ImpactRating Rating;
            public int Metric;
            public double Magnitude;
            public int Sequence;
        }
    }
}
