/*
 * Merges repeated snapshots of the player rows within one run so that counters never move
 * backwards. Each Update clones the incoming rows and merges each one with the stored row sharing
 * its Lookup. For every stat, the merge keeps the more exact or larger observation and copies
 * related fields as a group. The result is a list of clones of every stored row. A different run
 * id discards everything stored before merging.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Keeps the strongest snapshot of each player's rows for the current run.
/// A different run starts from an empty set so runs are never blended.
/// </summary>
internal sealed class SettlementRows
{
    /// <summary>
    /// A player absent from a later snapshot keeps their stored row, and two incoming rows with the
    /// same Lookup in one call merge in order.
    /// </summary>
    private readonly Dictionary<ulong, CombatPlayer> _rows = new Dictionary<ulong, CombatPlayer>();
    private uint _run;

    internal void Clear() { _rows.Clear(); _run = 0; }

    internal List<CombatPlayer> Update(IReadOnlyList<CombatPlayer>? incoming, uint run)
    {
        // The run check comes first: after run 7, an Update for run 8 drops every run-7 row even
        // when incoming is null or empty.
        if (_run != run)
        {
            _rows.Clear();
            _run = run;
        }

        // A null list merges nothing but still returns the stored rows, and null entries are
        // skipped.
        for (int i = 0; incoming != null && i < incoming.Count; i++)
        {
            var row = incoming[i];
            if (row == null) continue;
            var next = row.Clone();
            // Retain runs before ReconcileDamageLowerBound, so the reconciliation works on the
            // merged values.
            if (_rows.TryGetValue(row.Lookup, out var previous)) Retain(next, previous);
            next.ReconcileDamageLowerBound();
            _rows[row.Lookup] = next;
        }

        var copy = new List<CombatPlayer>();
        foreach (var row in _rows.Values) copy.Add(row.Clone());
        return copy;
    }

    private static void Retain(CombatPlayer next, CombatPlayer previous)
    {
        RetainStats(next.Total, previous.Total);
        // Each weapon in the previous row is found in the new row by slot, archetype, name, gear
        // category and authority flag, and its counters are merged there.
        foreach (var old in previous.Weapons)
            RetainStats(next.Weapon(old.Slot, old.ArchetypeId, old.Name, old.GearCategoryId,
                old.NameAuthoritative).Counters, old.Counters);

        var now = next.Impact;
        var then = previous.Impact;
        // The kill breakdown is copied as a whole group, so the category, sleeping and
        // unknown-state counts stay mutually consistent. For example, now.Kills=5 against
        // then.Kills=7 takes all nine counts from the previous row.
        if (now.Kills < then.Kills)
        {
            now.MinorKills = then.MinorKills;
            now.EliteKills = then.EliteKills;
            now.BossKills = then.BossKills;
            now.SleepingMinorKills = then.SleepingMinorKills;
            now.SleepingEliteKills = then.SleepingEliteKills;
            now.SleepingBossKills = then.SleepingBossKills;
            now.UnknownStateMinorKills = then.UnknownStateMinorKills;
            now.UnknownStateEliteKills = then.UnknownStateEliteKills;
            now.UnknownStateBossKills = then.UnknownStateBossKills;
        }
        if (now.MeleeKills < then.MeleeKills)
        {
            now.MeleeKills = then.MeleeKills;
            now.SleepingMeleeKills = then.SleepingMeleeKills;
            now.UnknownStateMeleeKills = then.UnknownStateMeleeKills;
        }
        if (now.ScoutKills < then.ScoutKills)
        {
            now.ScoutKills = then.ScoutKills;
            now.SleepingScoutKills = then.SleepingScoutKills;
            now.UnknownStateScoutKills = then.UnknownStateScoutKills;
        }
        // Once a kind of kill has been observed, the flag stays set.
        now.MeleeKillsObserved |= then.MeleeKillsObserved;
        now.ScoutKillsObserved |= then.ScoutKillsObserved;
        // Scout damage moves as a triple, so the value never loses the observed or estimated flags
        // that describe it.
        if (Keep(then.ScoutDamage, then.ScoutDamageObserved, then.ScoutDamageEstimated,
            now.ScoutDamage, now.ScoutDamageObserved, now.ScoutDamageEstimated))
        {
            now.ScoutDamage = then.ScoutDamage;
            now.ScoutDamageObserved = then.ScoutDamageObserved;
            now.ScoutDamageEstimated = then.ScoutDamageEstimated;
        }
        // The remaining scalar counters below simply take the larger of the two values.
        now.Stagger = Math.Max(now.Stagger, then.Stagger);
        now.Revives = Math.Max(now.Revives, then.Revives);
        // The efficiency sum travels with its use count, so an average built from them stays
        // consistent.
        if (now.SupplyUses < then.SupplyUses)
        {
            now.SupplyUses = then.SupplyUses;
            now.SupplyEfficiencySum = then.SupplyEfficiencySum;
        }
        // A new row whose scan count is known wins even if it is smaller. Otherwise more uses win,
        // and equal uses are decided by more marks.
        if (!now.ScanUsesKnown && (now.ScanUses < then.ScanUses
            || (now.ScanUses == then.ScanUses && now.ScanMarks < then.ScanMarks)))
        {
            now.ScanUses = then.ScanUses;
            now.ScanFirstMarks = then.ScanFirstMarks;
            now.ScanMarks = then.ScanMarks;
            now.ScanEstimated = then.ScanEstimated;
            now.ScanUsesKnown = then.ScanUsesKnown;
        }
        // If the old row knew the kinds and either had more uses or tied with a new row that lacks
        // kinds, every kind is copied. For example, old 3 uses (2 ammo, 1 medical) known against
        // new 3 unknown takes the old breakdown.
        if (then.SelfSupplyKindsKnown
            && (then.SelfSupplyUses > now.SelfSupplyUses
                || (!now.SelfSupplyKindsKnown && then.SelfSupplyUses == now.SelfSupplyUses)))
        {
            now.SelfSupplyUses = then.SelfSupplyUses;
            now.SelfAmmoUses = then.SelfAmmoUses;
            now.SelfToolUses = then.SelfToolUses;
            now.SelfMedicalUses = then.SelfMedicalUses;
            now.SelfSupplyKindsKnown = true;
            now.SelfMedicalKnown |= then.SelfMedicalKnown;
        }
        else if (now.SelfSupplyKindsKnown && then.SelfSupplyUses > now.SelfSupplyUses)
        {
            // A later unknown-kind observation wins the total but no longer proves the old kinds.
            now.SelfSupplyUses = then.SelfSupplyUses;
            now.SelfAmmoUses = then.SelfAmmoUses;
            now.SelfToolUses = 0;
            now.SelfMedicalUses = 0;
            now.SelfSupplyKindsKnown = false;
            now.SelfMedicalKnown = false;
        }
        else if (!now.SelfSupplyKindsKnown)
        {
            // With kinds unknown, only the total and ammo are kept, and tool and medical counts
            // are zeroed.
            if (then.SelfSupplyUses > now.SelfSupplyUses)
            {
                now.SelfSupplyUses = then.SelfSupplyUses;
                now.SelfAmmoUses = then.SelfAmmoUses;
            }
            // Ammo cannot exceed the total: a total of 2 with 4 ammo becomes 2 ammo.
            if (now.SelfAmmoUses > now.SelfSupplyUses) now.SelfAmmoUses = now.SelfSupplyUses;
            now.SelfToolUses = 0;
            now.SelfMedicalUses = 0;
            now.SelfMedicalKnown = false;
        }
        now.Downs = Math.Max(now.Downs, then.Downs);
        now.FriendlyFireDeaths = Math.Max(now.FriendlyFireDeaths, then.FriendlyFireDeaths);
        now.LoneSurvivor = Math.Max(now.LoneSurvivor, then.LoneSurvivor);
        now.HealthLost = Math.Max(now.HealthLost, then.HealthLost);
        now.SentryShots = Math.Max(now.SentryShots, then.SentryShots);
        now.SentryHits = Math.Max(now.SentryHits, then.SentryHits);
        now.SentryDamage = Math.Max(now.SentryDamage, then.SentryDamage);
        now.MineDeployments = Math.Max(now.MineDeployments, then.MineDeployments);
        now.MinePickups = Math.Max(now.MinePickups, then.MinePickups);
        now.MineTriggers = Math.Max(now.MineTriggers, then.MineTriggers);
        now.MineDamage = Math.Max(now.MineDamage, then.MineDamage);
        // The glue triple is taken only from a previous row with positive and strictly more shots.
        if (then.GlueShots > 0 && then.GlueShots > now.GlueShots)
        {
            // Hits and gluedEnemies form one observation result with this quantity.
            now.GlueShots = then.GlueShots;
            now.GlueHits = then.GlueHits;
            now.GluedEnemies = then.GluedEnemies;
        }
    }

    /// <summary>
    /// Returns true when the old value should stay. Exactness is compared first, and the larger
    /// value only decides a tie, so with equal strength 120 kept against 100 is true, and equal
    /// values keep the new one.
    /// </summary>
    private static bool Keep(double old, bool oldObserved, bool oldEstimated,
        double value, bool observed, bool estimated)
    {
        int oldStrength = CombatMerge.Exactness(oldObserved, oldEstimated);
        int newStrength = CombatMerge.Exactness(observed, estimated);
        return oldStrength > newStrength || (oldStrength == newStrength && old > value);
    }

    private static void RetainStats(PlayerCombatStats next, PlayerCombatStats previous)
    {
        if (Keep(previous.EnemyDamage, previous.EnemyDamageObserved, previous.EnemyDamageEstimated,
            next.EnemyDamage, next.EnemyDamageObserved, next.EnemyDamageEstimated))
        {
            next.RestoreEnemyDamage(previous.EnemyDamage, previous.EnemyDamageObserved,
                previous.EnemyDamageEstimated);
        }
        if (Keep(previous.FriendlyFireDamage, previous.FriendlyFireObserved,
            previous.FriendlyFireEstimated, next.FriendlyFireDamage, next.FriendlyFireObserved,
            next.FriendlyFireEstimated))
        {
            next.RestoreFriendlyFireDamage(previous.FriendlyFireDamage,
                previous.FriendlyFireObserved, previous.FriendlyFireEstimated);
        }
        int oldStrength = CombatMerge.Exactness(previous.AccuracyObserved, previous.AccuracyEstimated);
        int newStrength = CombatMerge.Exactness(next.AccuracyObserved, next.AccuracyEstimated);
        // Accuracy is ranked by exactness, then by shots fired, then by hits. A full tie keeps the
        // new figures, and a restore also brings back the weakspot hits.
        if (oldStrength > newStrength || (oldStrength == newStrength
            && (previous.ShotsFired > next.ShotsFired
                || (previous.ShotsFired == next.ShotsFired && previous.Hits > next.Hits))))
        {
            next.RestoreAccuracy(previous.ShotsFired, previous.Hits, previous.WeakspotHits,
                previous.AccuracyObserved, previous.AccuracyEstimated);
        }
    }
}
