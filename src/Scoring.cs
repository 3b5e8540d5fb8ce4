/*
 * Accumulates per-player combat counters, packages them with weapon statistics into a scoring
 * input, and holds the scored rows with the per-metric extremes used to pick unique leaders.
 * ImpactCounters keeps saturating tallies of kills, support actions, tools and damage. Each kill
 * tier also has sleeping and unknown-state subsets, and the awake share is derived from them
 * rather than stored. Wake-state credits are capped by the matching kill count, so they only take
 * effect after the kill itself is counted. ImpactInput bundles one player's name, counters and
 * weapon rows, and ImpactReport keeps the entries together with the per-metric MaxRaw/CountAtMax
 * and MinRaw/CountAtMin arrays that IsGold reads.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    // Per-player aggregated counters.
    public sealed class ImpactCounters
    {
        /// <summary>
        /// The Credit methods below stop these tallies at long.MaxValue instead of letting them
        /// wrap; the fields are public, so direct writes bypass that cap.
        /// </summary>
        public long MinorKills, EliteKills, BossKills, MeleeKills, ScoutKills, Stagger, Revives;
        public bool MeleeKillsObserved, ScoutKillsObserved;
        /// <summary>
        /// Only the three tiers are summed; melee and scout kills are counted separately and are
        /// not part of this total.
        /// </summary>
        public long Kills => MinorKills + EliteKills + BossKills;
        /// <summary>
        /// Sleeping counts are subsets of the matching tier total; the wake-state credit methods
        /// never raise them above that total.
        /// </summary>
        public long SleepingMinorKills, SleepingEliteKills, SleepingBossKills, SleepingMeleeKills, SleepingScoutKills;
        /// <summary>
        /// Kills whose wake state was not known; they are excluded from both the awake and the
        /// asleep shares.
        /// </summary>
        public long UnknownStateMinorKills, UnknownStateEliteKills, UnknownStateBossKills, UnknownStateMeleeKills, UnknownStateScoutKills;
        public long SleepingKills => SleepingMinorKills + SleepingEliteKills + SleepingBossKills;
        public long UnknownStateKills => UnknownStateMinorKills + UnknownStateEliteKills + UnknownStateBossKills;
        /// <summary>
        /// Derived on each read from the three totals, so it never drifts out of step with them.
        /// </summary>
        public long AwakeKills => AwakePart(Kills, SleepingKills, UnknownStateKills);
        // Awake/asleep split; kills with an unknown wake state count toward neither.
        public static long AwakePart(long total, long sleeping, long unknown)
        {
            // A zero or negative total yields no awake kills, whatever the subsets hold.
            if (total <= 0L) return 0L;
            // Sleeping is clamped to the total, and unknown only removes what is left after that,
            // so the result cannot go below zero. Example: total 10, sleeping 3, unknown 4 gives
            // asleep 3, lost 4, awake 3; with unknown 9, lost becomes min(7, 9) = 7 and awake is
            // 0.
            long asleep = AsleepPart(total, sleeping), lost = unknown <= 0L ? 0L : Math.Min(total - asleep, unknown);
            return Math.Max(0L, total - asleep - lost);
        }
        /// <summary>
        /// Clamps the sleeping count into the range 0 to total. Example: total 5 with sleeping 8
        /// gives 5, and any non-positive input gives 0.
        /// </summary>
        public static long AsleepPart(long total, long sleeping) => total > 0L && sleeping > 0L ? Math.Min(total, sleeping) : 0L;
        public long KillCount(KillTier tier)
        {
            // Any tier other than Minor or Elite falls through to the boss counters; the two
            // lookups below map tiers the same way.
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
        /// <summary>
        /// Same awake/asleep split as AwakeKills, applied to one tier's counters.
        /// </summary>
        public long AwakeKillCount(KillTier tier) => AwakePart(KillCount(tier), SleepingKillCount(tier), UnknownStateKillCount(tier));
        public double WeightedKills => ImpactScoring.WeightedKills(MinorKills, EliteKills, BossKills);
        /// <summary>
        /// Records the wake state of a kill that should already be in the tier total. False adds
        /// nothing, because the awake share is derived from the other counters.
        /// </summary>
        public void CreditKillState(KillTier tier, bool? sleeping)
        {
            long total = KillCount(tier);
            if (sleeping == null)
            {
                // An unknown state is counted only while some of the total is neither asleep nor
                // already unknown. Example: total 2, sleeping 0, unknown 2 leaves 0, so a further
                // null credit is ignored.
                if (total - AsleepPart(total, SleepingKillCount(tier)) - UnknownStateKillCount(tier) > 0L)
                    BumpState(tier, true);
                return;
            }
            // Keeps the sleeping count from exceeding the tier total when state credits outnumber
            // kills.
            if (sleeping == true && SleepingKillCount(tier) < total)
                BumpState(tier, false);
        }
        /// <summary>
        /// The unknown flag picks the unknown-state counter; otherwise the sleeping counter is
        /// raised. Each increment stops at long.MaxValue.
        /// </summary>
        private void BumpState(KillTier tier, bool unknown)
        {
            switch (tier)
            {
                case KillTier.Minor when unknown: if (UnknownStateMinorKills < long.MaxValue) UnknownStateMinorKills++; break;
                case KillTier.Minor: if (SleepingMinorKills < long.MaxValue) SleepingMinorKills++; break;
                case KillTier.Elite when unknown: if (UnknownStateEliteKills < long.MaxValue) UnknownStateEliteKills++; break;
                case KillTier.Elite: if (SleepingEliteKills < long.MaxValue) SleepingEliteKills++; break;
                // Boss and any other tier value land here.
                default:
                    if (unknown) { if (UnknownStateBossKills < long.MaxValue) UnknownStateBossKills++; }
                    else if (SleepingBossKills < long.MaxValue) SleepingBossKills++;
                    break;
            }
        }
        public void CreditMeleeKillState(bool? sleeping)
        {
            // Melee version of CreditKillState, using the same rule for when an unknown state may
            // be added.
            if (sleeping == null) { if (MeleeKills - AsleepPart(MeleeKills, SleepingMeleeKills) - UnknownStateMeleeKills > 0L && UnknownStateMeleeKills < long.MaxValue) UnknownStateMeleeKills++; return; }
            if (sleeping == true && SleepingMeleeKills < MeleeKills) SleepingMeleeKills++;
        }
        public void CreditScoutKillState(bool? sleeping)
        {
            // Scout version of the same rule, capped by ScoutKills.
            if (sleeping == null) { if (ScoutKills - AsleepPart(ScoutKills, SleepingScoutKills) - UnknownStateScoutKills > 0L && UnknownStateScoutKills < long.MaxValue) UnknownStateScoutKills++; return; }
            if (sleeping == true && SleepingScoutKills < ScoutKills) SleepingScoutKills++;
        }
        /// <summary>
        /// Counts only supply records that RecordSupply accepted.
        /// </summary>
        public long SupplyUses;
        // Effective ÷ intended, clamped to 0–1 and averaged per use.
        public double SupplyEfficiencySum;
        /// <summary>
        /// The mean per-use ratio, again clamped; with no accepted uses the result is 0.
        /// </summary>
        public double SupplyEfficiency => SupplyUses <= 0L ? 0d : Clamp01(SupplyEfficiencySum / SupplyUses);
        public void RecordSupply(double effective, double intended)
        {
            // A record with non-finite values, a negative effective amount or a non-positive
            // intended amount is dropped entirely, so it adds neither to the sum nor to the use
            // count.
            if (!double.IsFinite(effective) || effective < 0d || !double.IsFinite(intended) || intended <= 0d) return;
            // Example: effective 10 over intended 20 adds 0.5; effective 30 over intended 20 gives
            // 1.5, which is clamped to 1.
            SupplyEfficiencySum += Clamp01(effective / intended); SupplyUses++;
        }
        /// <summary>
        /// Interrupts are tallied in the Stagger field.
        /// </summary>
        public void CreditInterrupt() { if (Stagger < long.MaxValue) Stagger++; }
        public void CreditKill(KillTier tier) => KillClassifier.Credit(this, tier);
        /// <summary>
        /// Sets the flags without changing the counts, so an observed zero can be told apart from a
        /// metric that was never seen.
        /// </summary>
        public void MarkKillMetricsObserved() => MeleeKillsObserved = ScoutKillsObserved = true;
        /// <summary>
        /// Crediting a kill also marks the metric as observed.
        /// </summary>
        public void CreditMeleeKill() { MeleeKillsObserved = true; if (MeleeKills < long.MaxValue) MeleeKills++; }
        public void CreditScoutKill() { ScoutKillsObserved = true; if (ScoutKills < long.MaxValue) ScoutKills++; }
        public void CreditRevive() { if (Revives < long.MaxValue) Revives++; }
        /// <summary>
        /// Downs and FriendlyFireDeaths are ints, so they stop at int.MaxValue.
        /// </summary>
        public void CreditDown() { if (Downs < int.MaxValue) Downs++; }
        public void CreditFriendlyFireDeath() { if (FriendlyFireDeaths < int.MaxValue) FriendlyFireDeaths++; }
        public long ScanUses;
        public long ScanFirstMarks;
        public long ScanMarks;
        public bool ScanEstimated;
        /// <summary>
        /// No method in this class sets this flag; CopyFrom and Reset are the only code here that
        /// touches it.
        /// </summary>
        public bool ScanUsesKnown;
        /// <summary>
        /// Each call counts one scan use. Positive first marks are added to both ScanFirstMarks and
        /// ScanMarks, so ScanMarks covers first marks plus any later CreditScanMark calls. Once
        /// estimated is true, it stays true until Reset.
        /// </summary>
        public void CreditScan(long firstMarks, bool estimated = false)
        {
            if (ScanUses < long.MaxValue) ScanUses++;
            if (firstMarks > 0L)
            {
                ScanFirstMarks = Math.Min(long.MaxValue, ScanFirstMarks + firstMarks);
                ScanMarks = Math.Min(long.MaxValue, ScanMarks + firstMarks);
            }
            if (estimated) ScanEstimated = true;
        }
        public void CreditScanMark() { if (ScanMarks < long.MaxValue) ScanMarks++; }
        public void MarkLoneSurvivor()
        {
            if (LoneSurvivor < int.MaxValue) LoneSurvivor++;
        }
        public int LoneSurvivor;
        public int Downs;
        public int FriendlyFireDeaths;

        public long SentryShots, SentryHits;
        public double SentryDamage;
        public void CreditSentryShot() { if (SentryShots < long.MaxValue) SentryShots++; }
        public void CreditSentryHit() { if (SentryHits < long.MaxValue) SentryHits++; }
        /// <summary>
        /// Non-finite or non-positive amounts are ignored, and the running total is held at
        /// double.MaxValue.
        /// </summary>
        public void AddSentryDamage(double amount) { if (double.IsFinite(amount) && amount > 0d) SentryDamage = Math.Min(double.MaxValue, SentryDamage + amount); }

        public long MineDeployments, MinePickups, MineTriggers;

        public long GlueShots, GlueHits, GluedEnemies;
        public double MineDamage;
        public void CreditMineDeployment() { if (MineDeployments < long.MaxValue) MineDeployments++; }
        public void CreditMinePickup() { if (MinePickups < long.MaxValue) MinePickups++; }
        public void CreditMineTrigger() { if (MineTriggers < long.MaxValue) MineTriggers++; }
        /// <summary>
        /// Uses the same finite, positive-only rule as AddSentryDamage.
        /// </summary>
        public void AddMineDamage(double amount) { if (double.IsFinite(amount) && amount > 0d) MineDamage = Math.Min(double.MaxValue, MineDamage + amount); }
        public void CreditGlueShot() { if (GlueShots < long.MaxValue) GlueShots++; }
        public void CreditGlueHit() { if (GlueHits < long.MaxValue) GlueHits++; }
        public void CreditGluedEnemy() { if (GluedEnemies < long.MaxValue) GluedEnemies++; }
        /// <summary>
        /// Overwrites each counter and flag with the other instance's values and leaves this
        /// instance untouched when other is null. A field added to the class must also be added
        /// here and in Reset.
        /// </summary>
        public void CopyFrom(ImpactCounters other)
        {
            if (other == null) return;
            MinorKills = other.MinorKills; EliteKills = other.EliteKills; BossKills = other.BossKills;
            MeleeKills = other.MeleeKills; ScoutKills = other.ScoutKills;
            MeleeKillsObserved = other.MeleeKillsObserved; ScoutKillsObserved = other.ScoutKillsObserved;
            Stagger = other.Stagger; Revives = other.Revives; SupplyUses = other.SupplyUses;
            SupplyEfficiencySum = other.SupplyEfficiencySum; ScanUses = other.ScanUses;
            ScanFirstMarks = other.ScanFirstMarks; ScanMarks = other.ScanMarks; ScanEstimated = other.ScanEstimated;
            ScanUsesKnown = other.ScanUsesKnown;
            LoneSurvivor = other.LoneSurvivor; Downs = other.Downs; FriendlyFireDeaths = other.FriendlyFireDeaths;
            SentryShots = other.SentryShots; SentryHits = other.SentryHits; SentryDamage = other.SentryDamage;
            MineDeployments = other.MineDeployments; MinePickups = other.MinePickups; MineTriggers = other.MineTriggers; MineDamage = other.MineDamage;
            GlueShots = other.GlueShots; GlueHits = other.GlueHits; GluedEnemies = other.GluedEnemies;
            SleepingMinorKills = other.SleepingMinorKills; SleepingEliteKills = other.SleepingEliteKills;
            SleepingBossKills = other.SleepingBossKills; SleepingMeleeKills = other.SleepingMeleeKills;
            SleepingScoutKills = other.SleepingScoutKills;
            UnknownStateMinorKills = other.UnknownStateMinorKills; UnknownStateEliteKills = other.UnknownStateEliteKills;
            UnknownStateBossKills = other.UnknownStateBossKills; UnknownStateMeleeKills = other.UnknownStateMeleeKills;
            UnknownStateScoutKills = other.UnknownStateScoutKills;
            SelfSupplyUses = other.SelfSupplyUses; SelfAmmoUses = other.SelfAmmoUses; SelfToolUses = other.SelfToolUses; SelfMedicalUses = other.SelfMedicalUses;
            SelfSupplyKindsKnown = other.SelfSupplyKindsKnown;
            HealthLost = other.HealthLost; SelfMedicalKnown = other.SelfMedicalKnown;
            ScoutDamage = other.ScoutDamage; ScoutDamageObserved = other.ScoutDamageObserved; ScoutDamageEstimated = other.ScoutDamageEstimated;
        }
        // Self-supply counts own pack uses.
        public long SelfSupplyUses, SelfAmmoUses, SelfToolUses, SelfMedicalUses;
        /// <summary>
        /// SelfMedicalKnown is set by a medical self-supply credit and is cleared only by Reset.
        /// </summary>
        public bool SelfSupplyKindsKnown, SelfMedicalKnown;
        public double HealthLost;
        public void CreditSelfSupply(SupplyPackKind kind)
        {
            // The overall count rises first; the switch then adds to the matching kind.
            if (SelfSupplyUses < long.MaxValue) SelfSupplyUses++;
            switch (kind)
            {
                case SupplyPackKind.Ammo: if (SelfAmmoUses < long.MaxValue) SelfAmmoUses++; break;
                case SupplyPackKind.Medical: if (SelfMedicalUses < long.MaxValue) SelfMedicalUses++; SelfMedicalKnown = true; break;
                // Any kind other than Ammo or Medical is counted as a tool use.
                default: if (SelfToolUses < long.MaxValue) SelfToolUses++; break;
            }
            // Holds only while the kind subtotals add up to the total. Example: one unknown use
            // followed by one ammo use gives total 2 against kinds 1, so the flag stays false.
            SelfSupplyKindsKnown = SelfAmmoUses + SelfToolUses + SelfMedicalUses == SelfSupplyUses;
        }
        /// <summary>
        /// Raises only the total, so the kind subtotals fall behind and the kinds are no longer
        /// fully known.
        /// </summary>
        public void CreditSelfSupplyUnknown() { if (SelfSupplyUses < long.MaxValue) SelfSupplyUses++; SelfSupplyKindsKnown = false; }
        public void AddHealthLost(double amount) { if (double.IsFinite(amount) && amount > 0d) HealthLost = Math.Min(double.MaxValue, HealthLost + amount); }
        public double ScoutDamage;
        public bool ScoutDamageObserved, ScoutDamageEstimated;
        /// <summary>
        /// Only finite, positive amounts count; they also mark scout damage as observed. The
        /// estimated flag is OR-ed in, so it sticks once set.
        /// </summary>
        public void AddScoutDamage(double amount, bool estimated = false) { if (double.IsFinite(amount) && amount > 0d) { ScoutDamage = Math.Min(double.MaxValue, ScoutDamage + amount); ScoutDamageObserved = true; ScoutDamageEstimated |= estimated; } }
        /// <summary>
        /// Reduces the total but floors it at zero, and leaves the observed and estimated flags as
        /// they are.
        /// </summary>
        public void WithdrawScoutDamage(double amount) { if (double.IsFinite(amount) && amount > 0d && ScoutDamage > 0d) ScoutDamage = Math.Max(0d, ScoutDamage - amount); }
        /// <summary>
        /// Returns every field to its default, matching the set of fields that CopyFrom copies.
        /// </summary>
        public void Reset()
        {
            MinorKills = EliteKills = BossKills = MeleeKills = ScoutKills = 0L;
            MeleeKillsObserved = ScoutKillsObserved = false;
            Stagger = Revives = SupplyUses = 0L; SupplyEfficiencySum = 0d; ScanUses = ScanFirstMarks = ScanMarks = 0L; ScanEstimated = false;
            ScanUsesKnown = false;
            LoneSurvivor = Downs = FriendlyFireDeaths = 0;
            SentryShots = SentryHits = MineDeployments = MinePickups = MineTriggers = GlueShots = GlueHits = GluedEnemies = 0L; SentryDamage = MineDamage = 0d;
            SleepingMinorKills = SleepingEliteKills = SleepingBossKills = SleepingMeleeKills = SleepingScoutKills = 0L;
            UnknownStateMinorKills = UnknownStateEliteKills = UnknownStateBossKills = UnknownStateMeleeKills = UnknownStateScoutKills = 0L;
            SelfSupplyUses = SelfAmmoUses = SelfToolUses = SelfMedicalUses = 0L;
            SelfSupplyKindsKnown = false; SelfMedicalKnown = false; HealthLost = 0d;
            ScoutDamage = 0d; ScoutDamageObserved = ScoutDamageEstimated = false;
        }

        /// <summary>
        /// NaN, positive or negative infinity and negatives all map to 0, not 1. Example: 1.5 gives
        /// 1, and infinity gives 0.
        /// </summary>
        private static double Clamp01(double value) => !double.IsFinite(value) || value < 0d ? 0d : value > 1d ? 1d : value;
    }
    // One player snapshot fed to the engine.
    public sealed class ImpactInput
    {
        public string Name = string.Empty;
        /// <summary>
        /// Both flags default to true; ImpactEntry.ScoreAvailable requires both of them.
        /// </summary>
        public bool StatisticsAvailable = true;
        public bool ScoreComparable = true;
        public ulong Lookup;
        public bool SupportRole;
        public ImpactCounters Counters = new ImpactCounters();
        public PlayerCombatStats Primary;
        public PlayerCombatStats Secondary;
        public PlayerCombatStats Melee;
        /// <summary>
        /// Filled by AttachSlotWeapons from SlotOthers and left at 0 when a slot has no extra rows.
        /// </summary>
        public int PrimaryOthers, SecondaryOthers;
        public string PrimaryName = string.Empty, SecondaryName = string.Empty, MeleeName = string.Empty, ToolName = string.Empty;
        public List<SlotWeapon> SlotWeapons = new List<SlotWeapon>();
        /// <summary>
        /// Counts the rows in the given slot that are not the drawn one; null rows are skipped.
        /// </summary>
        public int SlotOthers(int slot)
        {
            int count = 0;
            for (int i = 0; i < SlotWeapons.Count; i++)
                if (SlotWeapons[i] != null && !SlotWeapons[i].Shown && SlotWeapons[i].Slot == slot) count++;
            return count;
        }
        // Collects each slot's drawn row plus every other row of that slot;
        // PrimaryOthers/SecondaryOthers count the rows that are not the drawn one.
        public void AttachSlotWeapons(System.Collections.Generic.IEnumerable<WeaponCombatStats> rows, WeaponCombatStats primary, WeaponCombatStats secondary,
            int primarySlot, int secondarySlot)
        {
            // Clearing first keeps repeated calls from piling up rows from earlier calls.
            SlotWeapons.Clear();
            CollectSlotWeapons(rows, primarySlot, primary);
            CollectSlotWeapons(rows, secondarySlot, secondary);
            // The counts are taken after both slots are collected, and each count only looks at
            // its own slot number.
            PrimaryOthers = SlotOthers(primarySlot);
            SecondaryOthers = SlotOthers(secondarySlot);
        }
        private void CollectSlotWeapons(IEnumerable<WeaponCombatStats> rows, int slot, WeaponCombatStats drawn)
        {
            // Nothing is added when a slot has no drawn weapon or no other rows, so a slot holding
            // a single weapon gets no breakdown and its others count is 0.
            if (drawn == null) return;
            List<WeaponCombatStats> others = WeaponRows.Others(rows, slot, drawn);
            if (others.Count == 0) return;
            // The drawn row goes first and is the only one marked Shown.
            SlotWeapons.Add(SlotWeaponNote(drawn, slot, true));
            for (int i = 0; i < others.Count; i++) SlotWeapons.Add(SlotWeaponNote(others[i], slot, false));
        }
        private static SlotWeapon SlotWeaponNote(WeaponCombatStats row, int slot, bool shown)
        {
            // A null row produces a note with an empty name, archetype 0 and no damage or accuracy
            // values.
            PlayerCombatStats stats = row != null ? row.Counters : null;
            SlotWeapon weapon = new SlotWeapon { Slot = slot, ArchetypeId = row != null ? row.ArchetypeId : 0U,
                Name = row == null ? string.Empty : (CombatStatsFormatter.VisibleName(row.Name) ?? string.Empty), Shown = shown };
            if (stats == null) return weapon;
            // Damage stays null unless it was observed, so a missing value is not shown as zero.
            if (stats.EnemyDamageObserved) { weapon.Damage = stats.EnemyDamage; weapon.DamageEstimated = stats.EnemyDamageEstimated; }
            if (stats.AccuracyObserved)
            {
                weapon.Hits = stats.Hits; weapon.Weakspots = stats.WeakspotHits;
                // When hits are recorded but no shots are, Shots is left null instead of 0.
                weapon.Shots = stats.ShotsFired <= 0L && stats.Hits > 0L ? null : (long?)stats.ShotsFired;
                weapon.AccuracyEstimated = stats.AccuracyEstimated;
            }
            return weapon;
        }

        public static ImpactInput From(string name, PlayerCombatStats combat, ImpactCounters counters, bool support,
            PlayerCombatStats primary = null, PlayerCombatStats secondary = null, PlayerCombatStats melee = null,
            WeaponCombatStats tool = null)
        {
            // A null name becomes empty and null counters become a fresh instance. Only the tool's
            // name is kept from the tool row.
            ImpactInput input = new ImpactInput
            {
                Name = name ?? string.Empty,
                SupportRole = support,
                Counters = counters ?? new ImpactCounters(),
                Primary = primary,
                Secondary = secondary,
                Melee = melee,
                ToolName = tool?.Name ?? string.Empty,
            };
            // Without combat stats, the damage, friendly-fire and accuracy fields keep their
            // defaults of 0 and false. Lookup, the slot weapons and the two availability flags are
            // not set here.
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

        public double EnemyDamage;
        public bool EnemyDamageObserved;
        public bool EnemyDamageEstimated;
        public double FriendlyFireDamage;
        public bool FriendlyFireObserved;
        public bool FriendlyFireEstimated;

        public long ShotsFired;
        public long Hits;
        public long WeakspotHits;
        public bool AccuracyEstimated;

        /// <summary>
        /// Not filled by From; a caller must set it directly.
        /// </summary>
        public long ScanRoundsEstimated;
    }

    // One saved-loadout weapon for the breakdown: its slot, archetype id, name and
    // damage, or null damage when none was observed. Shown marks the slot's drawn row.
    public sealed class SlotWeapon
    {
        public int Slot;
        public uint ArchetypeId;
        public string Name = string.Empty;
        public bool Shown;
        public double? Damage;
        public bool DamageEstimated;
        /// <summary>
        /// These are null when accuracy was not observed; Shots is also null when there are hits
        /// but no recorded shots.
        /// </summary>
        public long? Shots, Hits, Weakspots;
        public bool AccuracyEstimated;
    }

    public sealed class ImpactEntry
    {
        public readonly ImpactInput Input;
        /// <summary>
        /// Per-metric arrays indexed by (int)ImpactMetric, as IsGold reads them through Raw[i].
        /// </summary>
        public readonly double[] Raw;
        public readonly double[] Normalized;
        public readonly double Score;
        public readonly int Rank;
        public readonly ImpactRating Rating;
        public readonly int RatingMetric;

        // A player missing statistics or a comparable score cannot lead or rank.
        public bool ScoreAvailable => Input != null && Input.StatisticsAvailable && Input.ScoreComparable;

        internal ImpactEntry(ImpactInput input, double[] raw, double[] normalized, double score, int rank,
            ImpactRating rating, int ratingMetric)
        {
            Input = input; Raw = raw; Normalized = normalized; Score = score;
            Rank = rank; Rating = rating; RatingMetric = ratingMetric;
        }

        /// <summary>
        /// Name and Counters dereference Input without a check, unlike ScoreAvailable, so they need
        /// a non-null Input.
        /// </summary>
        public string Name => Input.Name;
        public ImpactCounters Counters => Input.Counters;
    }

    public sealed class ImpactReport
    {
        /// <summary>
        /// The position in this list is the entry index that IsGold and IsGoldBy take.
        /// </summary>
        public readonly List<ImpactEntry> Entries = new List<ImpactEntry>();
        public readonly double[] Weights;
        /// <summary>
        /// Indexed by (int)ImpactMetric and sized to the weight count by the constructor.
        /// </summary>
        public readonly double[] MaxRaw;
        // Exact-tie counts for the raw maximum.
        public readonly int[] CountAtMax;
        // Reverse-criteria minimum and its tie count, mirroring MaxRaw/CountAtMax.
        public readonly double[] MinRaw;
        public readonly int[] CountAtMin;
        /// <summary>
        /// Set once by the constructor and read-only afterwards.
        /// </summary>
        public readonly double FirepowerBonus;
        public readonly double UtilityBonus;
        public SpawnTotal Spawns = SpawnTotal.Unknown;

        internal ImpactReport(double[] weights, double firepowerBonus, double utilityBonus)
        {
            Weights = weights;
            // With null weights every per-metric array has length 0, so MetricActive and IsGold
            // return false for every metric.
            int n = weights != null ? weights.Length : 0;
            MaxRaw = new double[n];
            CountAtMax = new int[n];
            MinRaw = new double[n];
            CountAtMin = new int[n];
            FirepowerBonus = firepowerBonus;
            UtilityBonus = utilityBonus;
        }

        // A gold value is the leader's own value and needs a unique, nonzero leader
        // on an active metric; reverse metrics need a unique minimum instead.
        public bool IsGold(int entry, ImpactMetric metric)
        {
            int i = (int)metric;
            // Entry or metric indexes out of range return false rather than throw.
            if (entry < 0 || entry >= Entries.Count || i < 0 || i >= MaxRaw.Length) return false;
            // An inactive metric has no gold, even under reverse criteria.
            if (!MetricActive(metric)) return false;
            if (metric == ImpactMetric.Accuracy)
                return IsGoldBy(entry, row => ImpactScoring.DisplayedAccuracy(row.Input));
            double raw = Entries[entry].Raw[i];
            if (ImpactScoring.IsReverse(metric))
                return CountAtMin[i] == 1 && raw <= MinRaw[i] + 1e-9;
            // Example: MaxRaw 12 with CountAtMax 1 and raw 12 gives gold; if two entries tie at
            // 12, CountAtMax is 2 and neither gets gold.
            return raw > 0d && raw >= MaxRaw[i] - 1e-9 && CountAtMax[i] == 1;
        }

        public bool IsGoldBy(int entry, Func<ImpactEntry, double> value)
        {
            if (value == null || entry < 0 || entry >= Entries.Count) return false;
            double selected = value(Entries[entry]);
            // Written as a negated comparison so that NaN, zero and negative values are all
            // rejected.
            if (!(selected > 0d)) return false;
            double max = 0d; int count = 0;
            // Computes its own maximum over sanitized values, which never goes below 0, instead of
            // relying on MaxRaw.
            for (int i = 0; i < Entries.Count; i++) { double sanitized = Sanitize(value(Entries[i])); max = Math.Max(max, sanitized); }
            // Ties are counted with an exact comparison against that maximum; the 1e-9 tolerance
            // applies only in the final check. Example: values 0.8, 0.8 and 0.5 give a count of 2,
            // so no entry is gold.
            for (int i = 0; i < Entries.Count; i++) if (Sanitize(value(Entries[i])) >= max) count++;
            return count == 1 && selected >= max - 1e-9;
        }

        /// <summary>
        /// Non-finite and negative values count as 0, so they can neither set nor share the
        /// maximum.
        /// </summary>
        private static double Sanitize(double value) => double.IsFinite(value) && value >= 0d ? value : 0d;

        // One metric's criterion is active when its raw field maximum is > 0.
        public bool MetricActive(ImpactMetric metric)
        {
            int i = (int)metric;
            // A metric index outside the arrays counts as inactive.
            return i >= 0 && i < MaxRaw.Length && MaxRaw[i] > 0d;
        }
    }
}
