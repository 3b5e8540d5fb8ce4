/*
 * Accumulates per-player combat counters and exposes scored rows and a report that decides which
 * value in each metric gets a gold highlight. ImpactCounters holds saturating tallies (kills by
 * tier with sleeping and unknown-state subsets, supply efficiency, scans, deployables, damage);
 * ImpactInput.From bundles those counters with damage and accuracy copied from a
 * PlayerCombatStats. ImpactEntry pairs one input with its raw and normalized metric arrays, score
 * and rank, and ImpactReport keeps per-metric weights, extremes and tie counts that IsGold reads.
 * For a kill, CreditKill must run before CreditKillState, because the state split is capped by the
 * tier total.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public sealed class ImpactCounters
{
    /// <summary>
    /// Kills sums only the three tiers; melee and scout kills are separate tallies that do not add
    /// into Kills.
    /// </summary>
    public long MinorKills, EliteKills, BossKills, MeleeKills, ScoutKills;
    /// <summary>
    /// These flags separate a real zero from a metric that was never measured. They are set by the
    /// melee and scout credit methods or by MarkKillMetricsObserved, and cleared only by Reset.
    /// </summary>
    public bool MeleeKillsObserved, ScoutKillsObserved;
    public long Stagger, Revives, SupplyUses;
    // Normalized efficiency of each supply use: effective / intended, clamped to [0, 1].
    public double SupplyEfficiencySum;
    /// <summary>
    /// CreditScan adds first marks to both ScanFirstMarks and ScanMarks, and CreditScanMark adds
    /// only to ScanMarks. When only these methods write them, ScanMarks stays at or above
    /// ScanFirstMarks.
    /// </summary>
    public long ScanUses, ScanFirstMarks, ScanMarks; public bool ScanEstimated;
    public int LoneSurvivor;
    public int Downs;
    public int FriendlyFireDeaths;
    public long SentryShots, SentryHits, MineDeployments, MinePickups, MineTriggers;
    public long GlueShots, GlueHits, GluedEnemies;
    public double SentryDamage, MineDamage;
    /// <summary>
    /// Sleeping subset of each matching kill total; the credit methods never raise it past that
    /// total.
    /// </summary>
    public long SleepingMinorKills, SleepingEliteKills, SleepingBossKills, SleepingMeleeKills, SleepingScoutKills;
    /// <summary>
    /// Kills whose sleep state was reported as unknown; AwakePart counts them as neither awake nor
    /// asleep.
    /// </summary>
    public long UnknownStateMinorKills, UnknownStateEliteKills, UnknownStateBossKills, UnknownStateMeleeKills, UnknownStateScoutKills;
    public long SelfSupplyUses, SelfAmmoUses;
    public double HealthLost;
    public double ScoutDamage;
    public bool ScoutDamageObserved, ScoutDamageEstimated;
    public long Kills => MinorKills + EliteKills + BossKills;
    public long SleepingKills => SleepingMinorKills + SleepingEliteKills + SleepingBossKills;
    public long UnknownStateKills => UnknownStateMinorKills + UnknownStateEliteKills + UnknownStateBossKills;
    /// <summary>
    /// Sums the per-tier totals and subsets first, then splits them. With 10 kills, 3 sleeping and
    /// 2 unknown, this gives 10 - 3 - 2 = 5.
    /// </summary>
    public long AwakeKills => AwakePart(Kills, SleepingKills, UnknownStateKills);
    /// <summary>
    /// Tier weighting is delegated to ImpactScoring, so changing the weights there changes this
    /// value and every score built on it.
    /// </summary>
    public double WeightedKills => ImpactScoring.WeightedKills(MinorKills, EliteKills, BossKills);
    // Average per-use supply efficiency in [0, 1]. 0 when no supply has been used yet.
    public double SupplyEfficiency => SupplyUses <= 0 ? 0d : Clamp01(SupplyEfficiencySum / SupplyUses);
    // Record one supply use. Uses with a non-finite or non-positive intended amount are dropped.
    public void RecordSupply(double effective, double intended)
    {
        // A negative effective amount is dropped as well. An effective amount of 0 still counts as
        // a use, with efficiency 0. Effective 150 against intended 100 gives 1.5, clamped to 1.
        if (!double.IsFinite(effective) || effective < 0d) return;
        if (!double.IsFinite(intended) || intended <= 0d) return;
        SupplyEfficiencySum += Clamp01(effective / intended);
        SupplyUses++;
    }
    /// <summary>
    /// Every increment in this class checks the type's maximum first, so a counter sticks at its
    /// ceiling instead of wrapping negative.
    /// </summary>
    public void CreditInterrupt() { if (Stagger < long.MaxValue) Stagger++; }
    public void CreditKill(KillTier tier) => KillClassifier.Credit(this, tier);
    public void MarkKillMetricsObserved() { MeleeKillsObserved = ScoutKillsObserved = true; }
    public void CreditMeleeKill() { MeleeKillsObserved = true; if (MeleeKills < long.MaxValue) MeleeKills++; }
    public void CreditScoutKill() { ScoutKillsObserved = true; if (ScoutKills < long.MaxValue) ScoutKills++; }
    public void CreditRevive() { if (Revives < long.MaxValue) Revives++; }
    public void CreditDown() { if (Downs < int.MaxValue) Downs++; }
    public void CreditFriendlyFireDeath() { if (FriendlyFireDeaths < int.MaxValue) FriendlyFireDeaths++; }
    /// <summary>
    /// A non-positive firstMarks records only the use. The estimated flag is sticky and stays true
    /// until Reset.
    /// </summary>
    public void CreditScan(long firstMarks, bool estimated = false) { if (ScanUses < long.MaxValue) ScanUses++; if (firstMarks > 0) { ScanFirstMarks = Math.Min(long.MaxValue, ScanFirstMarks + firstMarks); ScanMarks = Math.Min(long.MaxValue, ScanMarks + firstMarks); } if (estimated) ScanEstimated = true; }
    public void CreditScanMark() { if (ScanMarks < long.MaxValue) ScanMarks++; }
    public void MarkLoneSurvivor() { if (LoneSurvivor < int.MaxValue) LoneSurvivor++; }
    public void CreditSentryShot() { if (SentryShots < long.MaxValue) SentryShots++; }
    public void CreditSentryHit() { if (SentryHits < long.MaxValue) SentryHits++; }
    public void CreditMineDeployment() { if (MineDeployments < long.MaxValue) MineDeployments++; }
    public void CreditMinePickup() { if (MinePickups < long.MaxValue) MinePickups++; }
    public void CreditMineTrigger() { if (MineTriggers < long.MaxValue) MineTriggers++; }
    public void CreditGlueShot() { if (GlueShots < long.MaxValue) GlueShots++; }
    public void CreditGlueHit() { if (GlueHits < long.MaxValue) GlueHits++; }
    public void CreditGluedEnemy() { if (GluedEnemies < long.MaxValue) GluedEnemies++; }
    /// <summary>
    /// Only finite, positive amounts are added, so NaN, infinity, zero and negative inputs leave
    /// the total unchanged.
    /// </summary>
    public void AddSentryDamage(double amount) { if (double.IsFinite(amount) && amount > 0d) SentryDamage = Math.Min(double.MaxValue, SentryDamage + amount); }
    public void AddMineDamage(double amount) { if (double.IsFinite(amount) && amount > 0d) MineDamage = Math.Min(double.MaxValue, MineDamage + amount); }
    /// <summary>
    /// Any tier other than Minor or Elite falls through to the boss counter. The two state lookups
    /// below and BumpState do the same.
    /// </summary>
    public long KillCount(KillTier tier)
    {
        switch (tier)
        {
            case KillTier.Minor: return MinorKills;
            case KillTier.Elite: return EliteKills;
            default: return BossKills;
        }
    }

    public long SleepingKillCount(KillTier tier)
    {
        switch (tier)
        {
            case KillTier.Minor: return SleepingMinorKills;
            case KillTier.Elite: return SleepingEliteKills;
            default: return SleepingBossKills;
        }
    }

    public long UnknownStateKillCount(KillTier tier)
    {
        switch (tier)
        {
            case KillTier.Minor: return UnknownStateMinorKills;
            case KillTier.Elite: return UnknownStateEliteKills;
            default: return UnknownStateBossKills;
        }
    }

    public long AwakeKillCount(KillTier tier) => AwakePart(KillCount(tier), SleepingKillCount(tier), UnknownStateKillCount(tier));
    /// <summary>
    /// Removes the sleeping part first, then caps the unknown part by what remains. For total 10,
    /// sleeping 3 and unknown 9: asleep 3, unknownPart min(7, 9) = 7, result 0. A total of zero or
    /// less returns 0.
    /// </summary>
    public static long AwakePart(long total, long sleeping, long unknown)
    {
        if (total <= 0) return 0;
        long asleep = AsleepPart(total, sleeping);
        long unknownPart = unknown <= 0 ? 0 : Math.Min(total - asleep, unknown);
        return Math.Max(0, total - asleep - unknownPart);
    }

    /// <summary>
    /// Caps sleeping at total, so a sleeping count larger than the total never makes the awake part
    /// negative. Non-positive inputs give 0.
    /// </summary>
    public static long AsleepPart(long total, long sleeping)
        => total > 0 && sleeping > 0 ? Math.Min(total, sleeping) : 0;

    /// <summary>
    /// Classifies the most recent kill already credited to this tier. Null adds to the unknown
    /// count only if some kill is still unclassified: total 2, sleeping 1, unknown 1 leaves 0, so
    /// nothing is added. True adds a sleeping kill while it stays below total. False changes
    /// nothing, because the awake count is derived.
    /// </summary>
    public void CreditKillState(KillTier tier, bool? sleeping)
    {
        long total = KillCount(tier);
        if (sleeping == null)
        {
            if (total - AsleepPart(total, SleepingKillCount(tier)) - UnknownStateKillCount(tier) > 0) BumpState(tier, true);
            return;
        }
        if (sleeping.Value && SleepingKillCount(tier) < total) BumpState(tier, false);
    }
    /// <summary>
    /// The unknown flag chooses the unknown-state counter; otherwise the sleeping counter is
    /// bumped.
    /// </summary>
    private void BumpState(KillTier tier, bool unknown)
    {
        switch (tier)
        {
            case KillTier.Minor:
                if (unknown) { if (UnknownStateMinorKills < long.MaxValue) UnknownStateMinorKills++; } else if (SleepingMinorKills < long.MaxValue) SleepingMinorKills++;
                break;
            case KillTier.Elite:
                if (unknown) { if (UnknownStateEliteKills < long.MaxValue) UnknownStateEliteKills++; } else if (SleepingEliteKills < long.MaxValue) SleepingEliteKills++;
                break;
            default:
                if (unknown) { if (UnknownStateBossKills < long.MaxValue) UnknownStateBossKills++; } else if (SleepingBossKills < long.MaxValue) SleepingBossKills++;
                break;
        }
    }
    /// <summary>
    /// Applies the same rules as CreditKillState to melee kills, which have no tier, so credit the
    /// melee kill before its state.
    /// </summary>
    public void CreditMeleeKillState(bool? sleeping)
    {
        if (sleeping == null)
        {
            if (MeleeKills - AsleepPart(MeleeKills, SleepingMeleeKills) - UnknownStateMeleeKills > 0 && UnknownStateMeleeKills < long.MaxValue) UnknownStateMeleeKills++;
            return;
        }
        if (sleeping.Value && SleepingMeleeKills < MeleeKills) SleepingMeleeKills++;
    }

    /// <summary>
    /// Applies the same rules to scout kills, with ScoutKills as the cap.
    /// </summary>
    public void CreditScoutKillState(bool? sleeping)
    {
        if (sleeping == null)
        {
            if (ScoutKills - AsleepPart(ScoutKills, SleepingScoutKills) - UnknownStateScoutKills > 0 && UnknownStateScoutKills < long.MaxValue) UnknownStateScoutKills++;
            return;
        }
        if (sleeping.Value && SleepingScoutKills < ScoutKills) SleepingScoutKills++;
    }
    /// <summary>
    /// Each self supply counts once; an ammo self supply is also counted in SelfAmmoUses, so
    /// SelfAmmoUses never exceeds SelfSupplyUses through this path.
    /// </summary>
    public void CreditSelfSupply(bool ammo)
    {
        if (SelfSupplyUses < long.MaxValue) SelfSupplyUses++;
        if (ammo && SelfAmmoUses < long.MaxValue) SelfAmmoUses++;
    }

    public void AddHealthLost(double amount)
    { if (!double.IsFinite(amount) || amount <= 0d) return; HealthLost = Math.Min(double.MaxValue, HealthLost + amount); }

    /// <summary>
    /// The estimated flag is OR-ed in, so one estimated contribution marks the whole total as
    /// estimated until Reset.
    /// </summary>
    public void AddScoutDamage(double amount, bool estimated = false)
    {
        if (!double.IsFinite(amount) || amount <= 0d) return;
        ScoutDamage = Math.Min(double.MaxValue, ScoutDamage + amount);
        ScoutDamageObserved = true;
        ScoutDamageEstimated |= estimated;
    }

    /// <summary>
    /// Returns every field to zero or false, including the observed and estimated flags.
    /// </summary>
    public void Reset()
    {
        MinorKills = EliteKills = BossKills = MeleeKills = ScoutKills = 0; MeleeKillsObserved = ScoutKillsObserved = false;
        Stagger = Revives = SupplyUses = 0; SupplyEfficiencySum = 0d; ScanUses = ScanFirstMarks = ScanMarks = 0; ScanEstimated = false;
        LoneSurvivor = Downs = FriendlyFireDeaths = 0;
        SentryShots = SentryHits = MineDeployments = MinePickups = MineTriggers = GlueShots = GlueHits = GluedEnemies = 0;
        SentryDamage = MineDamage = 0d;
        SleepingMinorKills = SleepingEliteKills = SleepingBossKills = SleepingMeleeKills = SleepingScoutKills = 0;
        UnknownStateMinorKills = UnknownStateEliteKills = UnknownStateBossKills = UnknownStateMeleeKills = UnknownStateScoutKills = 0;
        SelfSupplyUses = SelfAmmoUses = 0; HealthLost = 0d;
        ScoutDamage = 0d; ScoutDamageObserved = ScoutDamageEstimated = false;
    }

    // Plain copy of another counter block.
    public void CopyFrom(ImpactCounters other)
    {
        // A null source leaves this instance unchanged instead of clearing it.
        if (other == null) return;
        MinorKills = other.MinorKills; EliteKills = other.EliteKills; BossKills = other.BossKills;
        MeleeKills = other.MeleeKills; ScoutKills = other.ScoutKills;
        MeleeKillsObserved = other.MeleeKillsObserved; ScoutKillsObserved = other.ScoutKillsObserved;
        Stagger = other.Stagger; Revives = other.Revives;
        SupplyUses = other.SupplyUses; SupplyEfficiencySum = other.SupplyEfficiencySum;
        ScanUses = other.ScanUses; ScanFirstMarks = other.ScanFirstMarks; ScanMarks = other.ScanMarks;
        ScanEstimated = other.ScanEstimated; LoneSurvivor = other.LoneSurvivor;
        Downs = other.Downs; FriendlyFireDeaths = other.FriendlyFireDeaths;
        SentryShots = other.SentryShots; SentryHits = other.SentryHits; SentryDamage = other.SentryDamage;
        MineDeployments = other.MineDeployments; MinePickups = other.MinePickups; MineTriggers = other.MineTriggers; MineDamage = other.MineDamage;
        GlueShots = other.GlueShots; GlueHits = other.GlueHits; GluedEnemies = other.GluedEnemies;
        SleepingMinorKills = other.SleepingMinorKills; SleepingEliteKills = other.SleepingEliteKills; SleepingBossKills = other.SleepingBossKills;
        SleepingMeleeKills = other.SleepingMeleeKills; SleepingScoutKills = other.SleepingScoutKills;
        UnknownStateMinorKills = other.UnknownStateMinorKills; UnknownStateEliteKills = other.UnknownStateEliteKills; UnknownStateBossKills = other.UnknownStateBossKills;
        UnknownStateMeleeKills = other.UnknownStateMeleeKills; UnknownStateScoutKills = other.UnknownStateScoutKills;
        SelfSupplyUses = other.SelfSupplyUses; SelfAmmoUses = other.SelfAmmoUses; HealthLost = other.HealthLost;
        ScoutDamage = other.ScoutDamage; ScoutDamageObserved = other.ScoutDamageObserved; ScoutDamageEstimated = other.ScoutDamageEstimated;
    }

    /// <summary>
    /// NaN and both infinities map to 0, not to 1, so an infinite ratio adds nothing to the
    /// efficiency sum.
    /// </summary>
    private static double Clamp01(double value) => !double.IsFinite(value) || value < 0d ? 0d : value > 1d ? 1d : value;
}

public sealed class ImpactInput
{
    /// <summary>
    /// Both flags start true; ImpactEntry.ScoreAvailable requires both, plus a non-null input.
    /// </summary>
    public bool StatisticsAvailable = true;
    public bool ScoreComparable = true;
    public ulong Lookup;
    public string Name = string.Empty;
    public bool SupportRole;
    public ImpactCounters Counters = new ImpactCounters();
    public bool EnemyDamageObserved, EnemyDamageEstimated;
    public double EnemyDamage;
    public bool FriendlyFireObserved, FriendlyFireEstimated;
    public double FriendlyFireDamage;
    public long ShotsFired, Hits, WeakspotHits;
    public bool AccuracyEstimated;
    public PlayerCombatStats Primary, Secondary, Melee;
    public string PrimaryName = string.Empty, SecondaryName = string.Empty, MeleeName = string.Empty, ToolName = string.Empty;

    /// <summary>
    /// A null name becomes empty and null counters become a fresh block. A passed counters object
    /// is shared by reference, so later credits to it show through this input. When combat is null,
    /// damage, shots and hits stay zero and their flags stay false. From the tool, only its name is
    /// taken.
    /// </summary>
    public static ImpactInput From(string name, PlayerCombatStats combat, ImpactCounters counters, bool support,
        PlayerCombatStats primary = null, PlayerCombatStats secondary = null, PlayerCombatStats melee = null,
        WeaponCombatStats tool = null)
    {
        ImpactInput input = new ImpactInput {
            Name = name ?? string.Empty,
            SupportRole = support,
            Counters = counters ?? new ImpactCounters(),
            Primary = primary,
            Secondary = secondary,
            Melee = melee,
            ToolName = tool?.Name ?? string.Empty
        };
        if (combat != null)
        {
            input.EnemyDamage = combat.EnemyDamage;
            input.EnemyDamageObserved = combat.EnemyDamageObserved;
            input.EnemyDamageEstimated = combat.EnemyDamageEstimated;
            input.FriendlyFireDamage = combat.FriendlyFireDamage;
            input.FriendlyFireObserved = combat.FriendlyFireObserved;
            input.FriendlyFireEstimated = combat.FriendlyFireEstimated;
            input.ShotsFired = combat.ShotsFired;
            input.Hits = combat.Hits;
            input.WeakspotHits = combat.WeakspotHits;
            input.AccuracyEstimated = combat.AccuracyEstimated;
        }
        return input;
    }
}


/// <summary>One scored row.</summary>
public sealed class ImpactEntry
{
    public readonly ImpactInput Input;
    /// <summary>
    /// Both arrays are indexed by (int)ImpactMetric, the same indexing the report uses for its
    /// per-metric arrays.
    /// </summary>
    public readonly double[] Raw, Normalized;
    public readonly double Score;
    public readonly int Rank;
    public readonly ImpactRating Rating;
    public readonly int RatingMetric;
    public bool ScoreAvailable => Input != null && Input.StatisticsAvailable && Input.ScoreComparable;

    internal ImpactEntry(ImpactInput input, double[] raw, double[] normalized, double score, int rank, ImpactRating rating, int ratingMetric)
    { Input = input; Raw = raw; Normalized = normalized; Score = score; Rank = rank; Rating = rating; RatingMetric = ratingMetric; }
    public string Name => Input.Name;
    public ImpactCounters Counters => Input.Counters;
}

public sealed class ImpactReport
{
    /// <summary>
    /// Per-metric arrays share the length of Weights and are indexed by (int)ImpactMetric; a metric
    /// index outside that length counts as inactive.
    /// </summary>
    public readonly double[] Weights, MaxRaw, MinRaw;
    public readonly int[] CountAtMax, CountAtMin;
    public readonly double FirepowerBonus, UtilityBonus;
    public readonly List<ImpactEntry> Entries = new List<ImpactEntry>();

    internal ImpactReport(double[] weights, double firepowerBonus, double utilityBonus)
    {
        // Null weights give zero-length arrays, so MetricActive and IsGold return false for every
        // metric.
        Weights = weights; int n = weights?.Length ?? 0;
        MaxRaw = new double[n]; CountAtMax = new int[n]; MinRaw = new double[n]; CountAtMin = new int[n];
        FirepowerBonus = firepowerBonus; UtilityBonus = utilityBonus;
    }
    /// <summary>Gold = the unique strictly greatest raw >0 value; reverse metrics instead use the
    /// unique lowest raw value.</summary>
    public bool IsGold(int entry, ImpactMetric metric)
    {
        // Out-of-range entry or metric indexes return false instead of throwing.
        int index = (int)metric; if (entry < 0 || entry >= Entries.Count || index < 0 || index >= MaxRaw.Length) return false;
        if (!MetricActive(metric)) return false;
        // Accuracy is judged on the displayed accuracy recomputed from each input, not on the
        // stored raw value.
        if (metric == ImpactMetric.Accuracy) return IsGoldBy(entry, row => ImpactScoring.DisplayedAccuracy(row.Input));
        double raw = Entries[entry].Raw[index];
        // Reverse metrics need a unique minimum and, unlike forward metrics, do not require the
        // value to be above zero. They still pass only when MetricActive is true.
        if (ImpactScoring.IsReverse(metric)) return CountAtMin[index] == 1 && raw <= MinRaw[index] + 1e-9;
        // The 1e-9 tolerance absorbs floating-point noise; a forward value must be positive and
        // the only entry at the maximum.
        return raw > 0d && raw >= MaxRaw[index] - 1e-9 && CountAtMax[index] == 1;
    }

    /// <summary>Gold for an arbitrary deterministic child value (for example one accuracy axis).</summary>
    public bool IsGoldBy(int entry, Func<ImpactEntry, double> value)
    {
        if (value == null || entry < 0 || entry >= Entries.Count) return false;
        // The entry's own value must be strictly positive; NaN fails this test because comparisons
        // with NaN are false.
        double displayed = value(Entries[entry]); if (!(displayed > 0d)) return false;
        // Max starts at 0 and each value is sanitized, so negative, NaN or infinite values count
        // as 0 and cannot win. Values 5, 5, 3 give two ties at 5, so there is no gold; values 5, 4
        // give gold to the first entry.
        double max = 0d; int ties = 0;
        // The delegate is called twice per entry across the two loops, so it must return the same
        // value each time.
        for (int i = 0; i < Entries.Count; i++) { double raw = Sanitize(value(Entries[i])); max = Math.Max(max, raw); }
        for (int i = 0; i < Entries.Count; i++) if (Sanitize(value(Entries[i])) >= max) ties++;
        return ties == 1 && displayed >= max - 1e-9;
    }
    private static double Sanitize(double value)
        => double.IsFinite(value) && value >= 0d ? value : 0d;
    /// <summary>
    /// A metric is active only when some raw value exceeds zero, so a metric where every entry is
    /// zero never shows gold, including reverse metrics.
    /// </summary>
    public bool MetricActive(ImpactMetric metric) { int index = (int)metric; return index >= 0 && index < MaxRaw.Length && MaxRaw[index] > 0d; }
}
