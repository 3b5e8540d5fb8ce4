/*
 * Keeps per-player combat counters: shots, hits and weakspot hits, plus enemy and friendly-fire
 * damage, each with flags saying whether it was observed and whether it is estimated.
 * CombatStatsStore holds one CombatPlayer per lookup key. Each CombatPlayer holds a running Total
 * and one WeaponCombatStats row per (slot, id) pair. Record and Adjust calls update the Total
 * first and then the chosen weapon row. WeaponRows picks the best row for a slot. Restore and
 * CopyFrom write exact persisted values, clamping them into valid ranges, and Clone copies a
 * player field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Counts the pellets of one shot and which of them touched something, so that several contacts
/// from one pellet count as a single hit.
/// </summary>
public sealed class ShotSample
{
    /// <summary>
    /// Keyed by the pellet index that BeginPellet hands out. The value is true once any contact of
    /// that pellet was a weakspot.
    /// </summary>
    private readonly Dictionary<int, bool> _hits = new();
    /// <summary>
    /// Starts at -1, so Contact does nothing until BeginPellet has run at least once.
    /// </summary>
    private int _pellet = -1;

    public bool Blind;
    public int Fired { get; private set; }
    public int Hits => _hits.Count;
    public int WeakspotHits => _hits.Values.Count(v => v);

    /// <summary>
    /// Takes the next index as the current pellet. After three calls Fired is 3 and contacts go to
    /// pellet 2.
    /// </summary>
    public void BeginPellet() => _pellet = Fired++;
    public void Contact(bool weakspot)
    {
        if (_pellet < 0) return;
        _hits.TryGetValue(_pellet, out var current);
        // Combines the new contact with the earlier one by OR, so a body contact after a weakspot
        // contact cannot clear the weakspot mark.
        _hits[_pellet] = current || weakspot;
    }
}

public sealed class PlayerCombatStats
{
    public long ShotsFired { get; private set; }
    public long Hits { get; private set; }
    public long WeakspotHits { get; private set; }
    public double EnemyDamage { get; private set; }
    public double FriendlyFireDamage { get; private set; }
    public bool AccuracyObserved { get; private set; }
    public bool AccuracyEstimated { get; private set; }
    public bool EnemyDamageObserved { get; private set; }
    public bool FriendlyFireObserved { get; private set; }
    public bool EnemyDamageEstimated { get; private set; }
    public bool SquadDamageEstimated { get; set; }
    public bool FriendlyFireEstimated { get; private set; }

    /// <summary>
    /// Adds non-negative increments. Validation finishes before any field changes, so a throw
    /// leaves the counters untouched.
    /// </summary>
    public void AddAccuracy(long fired, long hits, long weak, bool estimated = false)
    {
        if (fired < 0 || hits < 0 || weak < 0 || weak > hits) throw new ArgumentOutOfRangeException(nameof(fired));
        // Only estimated samples may report more hits than shots. Exact samples must keep hits <=
        // fired.
        if (!estimated && hits > fired) throw new ArgumentOutOfRangeException(nameof(hits));
        ShotsFired = Add(ShotsFired, fired);
        Hits = Add(Hits, hits);
        WeakspotHits = Add(WeakspotHits, weak);
        AccuracyObserved = true;
        AccuracyEstimated |= estimated;
    }

    /// <summary>
    /// Takes signed deltas. Each counter floors at 0 and weakspot hits are capped at the new Hits,
    /// but hits are not checked against shots here.
    /// </summary>
    public void AdjustAccuracy(long fired, long hits, long weak, bool estimated = false)
    {
        ShotsFired = Adjust(ShotsFired, fired);
        Hits = Adjust(Hits, hits);
        WeakspotHits = Math.Min(Adjust(WeakspotHits, weak), Hits);
        AccuracyObserved = true;
        AccuracyEstimated |= estimated;
    }

    /// <summary>Restores an exact persisted state without inventing samples or observation flags.</summary>
    public void RestoreAccuracy(long fired, long hits, long weak, bool observed, bool estimated)
    {
        // Forces 0 <= weak <= hits <= fired. For example, (5, 9, 12) restores as 5, 5, 5, so
        // estimated totals with hits above shots lose that excess when restored or copied.
        ShotsFired = fired < 0 ? 0 : fired;
        Hits = hits < 0 ? 0 : hits > ShotsFired ? ShotsFired : hits;
        WeakspotHits = weak < 0 ? 0 : weak > Hits ? Hits : weak;
        AccuracyObserved = observed;
        AccuracyEstimated = estimated;
    }

    public void RestoreEnemyDamage(double amount, bool observed, bool estimated)
    {
        // NaN, infinity and non-positive amounts restore as 0, while the flags are taken exactly
        // as given.
        EnemyDamage = double.IsFinite(amount) && amount > 0 ? amount : 0;
        EnemyDamageObserved = observed;
        EnemyDamageEstimated = estimated;
    }
    public void RestoreFriendlyFireDamage(double amount, bool observed, bool estimated)
    {
        FriendlyFireDamage = double.IsFinite(amount) && amount > 0 ? amount : 0;
        FriendlyFireObserved = observed;
        FriendlyFireEstimated = estimated;
    }

    public void AddEnemyDamage(double amount, bool estimated = false)
    {
        // Invalid amounts are dropped silently and leave the observed flag unchanged. Zero is
        // accepted and marks damage as observed.
        if (!double.IsFinite(amount) || amount < 0) return;
        EnemyDamageObserved = true;
        EnemyDamageEstimated |= estimated;
        EnemyDamage = AddDamage(EnemyDamage, amount);
    }
    public void AddFriendlyFireDamage(double amount, bool estimated = false)
    {
        if (!double.IsFinite(amount) || amount < 0) return;
        FriendlyFireObserved = true;
        FriendlyFireEstimated |= estimated;
        FriendlyFireDamage = AddDamage(FriendlyFireDamage, amount);
    }

    /// <summary>
    /// Saturating add that stops at long.MaxValue. Every caller passes an increment of 0 or more.
    /// </summary>
    private static long Add(long value, long increment) => value <= long.MaxValue - increment ? value + increment : long.MaxValue;
    private static long Adjust(long value, long delta)
    {
        if (delta >= 0) return Add(value, delta);
        // A counter is never negative, so value + delta cannot overflow. The result floors at 0,
        // for example 5 + (-8) gives 0. long.MinValue goes straight to 0.
        return delta == long.MinValue ? 0 : Math.Max(0, value + delta);
    }
    /// <summary>
    /// Caps the sum at double.MaxValue. The inputs have already been checked as finite and
    /// non-negative.
    /// </summary>
    private static double AddDamage(double value, double amount) => Math.Min(double.MaxValue, value + amount);
    /// <summary>Copies an immutable observation while retaining this instance's identity.</summary>
    public void CopyFrom(PlayerCombatStats other)
    {
        // Goes through the Restore methods, so the copy receives clamped values rather than raw
        // field values.
        if (other == null) return;
        RestoreAccuracy(other.ShotsFired, other.Hits, other.WeakspotHits, other.AccuracyObserved, other.AccuracyEstimated);
        RestoreEnemyDamage(other.EnemyDamage, other.EnemyDamageObserved, other.EnemyDamageEstimated);
        RestoreFriendlyFireDamage(other.FriendlyFireDamage, other.FriendlyFireObserved, other.FriendlyFireEstimated);
        SquadDamageEstimated = other.SquadDamageEstimated;
    }
}

/// <summary>One weapon's raw observed counters.</summary>
public sealed class WeaponCombatStats
{
    public int Slot { get; }
    public uint ArchetypeId { get; }
    /// <summary>The client's EWC-only authoritative category.</summary>
    public uint GearCategoryId { get; internal set; }
    /// <summary>True only when the client proved this EWC weapon by its weapon-category path.</summary>
    public bool EwcManaged => ArchetypeId == 0 && GearCategoryId != 0;
    public string Name { get; private set; }
    public bool NameAuthoritative { get; private set; }
    /// <summary>
    /// This instance never changes. CopyInto and Clone overwrite its values in place, so outside
    /// references to it stay valid.
    /// </summary>
    public PlayerCombatStats Counters { get; } = new();

    internal WeaponCombatStats(int slot, uint id, uint gearCategoryId, string name)
    {
        Slot = slot;
        ArchetypeId = id;
        GearCategoryId = gearCategoryId;
        Name = name;
    }

    internal void SetName(string name, bool authoritative)
    {
        // A null or empty name changes nothing, including the authoritative flag.
        if (string.IsNullOrEmpty(name)) return;
        // A non-authoritative name never replaces an authoritative one.
        if (!authoritative && NameAuthoritative) return;
        Name = name;
        NameAuthoritative |= authoritative;
    }

    public void CopyInto(WeaponCombatStats target)
    {
        if (target == null) return;
        target.SetName(Name, NameAuthoritative);
        target.Counters.CopyFrom(Counters);
    }
}

public static class WeaponRows
{
    /// <summary>
    /// Returns the highest-ranked row for the slot. It returns null when rows is null or nothing
    /// matches.
    /// </summary>
    public static WeaponCombatStats For(IEnumerable<WeaponCombatStats> rows, int slot)
    {
        var selected = default(WeaponCombatStats);
        var selectedRank = int.MinValue;
        if (rows == null) return null;

        foreach (var row in rows)
        {
            if (row == null || row.Slot != slot) continue;
            int rank = Rank(row);
            // A strict comparison means that on equal rank the first row in enumeration order is
            // kept.
            if (selected == null || rank > selectedRank)
            {
                selected = row;
                selectedRank = rank;
            }
        }
        return selected;
    }

    /// <summary>
    /// Ranks a row from 0 to 7: +4 for a nonzero archetype id, +2 for an authoritative name, +1 for
    /// any counts. A counted EWC row with an authoritative name (3) loses to a bare archetype row
    /// (4).
    /// </summary>
    public static int Rank(WeaponCombatStats row)
    {
        if (row == null) return int.MinValue;
        int rank = 0;
        if (row.ArchetypeId != 0) rank += 4;
        if (row.NameAuthoritative) rank += 2;
        if (Counted(row)) rank++;
        return rank;
    }

    /// <summary>
    /// Weakspot hits alone do not count, because they cannot be nonzero without hits.
    /// </summary>
    private static bool Counted(WeaponCombatStats row) => row.Counters != null &&
        (row.Counters.ShotsFired > 0 || row.Counters.Hits > 0 ||
         row.Counters.EnemyDamage > 0 || row.Counters.FriendlyFireDamage > 0);
}

public sealed class CombatPlayer
{
    /// <summary>
    /// The same slot with a different id gets a separate row, so one slot can hold several rows.
    /// </summary>
    private readonly Dictionary<(int, uint), WeaponCombatStats> _weapons = new();

    public ulong Lookup { get; }
    public int DisplaySlot { get; set; }
    public string Name { get; set; }
    public bool StatisticsAvailable { get; set; }
    public bool SupportRole { get; set; }
    public PlayerCombatStats Total { get; } = new();
    public ImpactCounters Impact { get; } = new();
    public IEnumerable<WeaponCombatStats> Weapons => _weapons.Values;

    public CombatPlayer(ulong lookup) => Lookup = lookup;

    /// <summary>Resolves or retitles a slot-and-identity row.</summary>
    public WeaponCombatStats Weapon(
        int slot,
        uint id,
        string name,
        uint gearCategoryId = 0,
        bool authoritative = false)
    {
        // An existing row keeps its constructor-time id and slot, and only its name and category
        // may change.
        if (!_weapons.TryGetValue((slot, id), out var row))
        {
            row = new WeaponCombatStats(slot, id, gearCategoryId, name);
            _weapons.Add((slot, id), row);
            // The constructor has already stored the name. This call only sets the authoritative
            // flag, and only when the name is non-empty.
            row.SetName(name, authoritative);
        }
        else
        {
            row.SetName(name, authoritative);
            // A zero category never clears a category that is already known.
            if (gearCategoryId != 0) row.GearCategoryId = gearCategoryId;
        }
        return row;
    }

    public WeaponCombatStats FindWeapon(int slot, uint id)
    {
        _weapons.TryGetValue((slot, id), out var row);
        return row;
    }

    /// <summary>
    /// Returns a row only when exactly one row carries the category. A match on two rows returns
    /// null.
    /// </summary>
    public WeaponCombatStats FindWeaponByGearCategory(uint gearCategoryId)
    {
        if (gearCategoryId == 0) return null;
        WeaponCombatStats selected = null;
        foreach (var row in _weapons.Values)
        {
            if (row.GearCategoryId != gearCategoryId) continue;
            if (selected != null && !ReferenceEquals(selected, row)) return null; // ambiguous proof is no proof
            selected = row;
        }
        return selected;
    }

    public CombatPlayer Clone()
    {
        var copy = new CombatPlayer(Lookup)
        {
            DisplaySlot = DisplaySlot,
            Name = Name,
            StatisticsAvailable = StatisticsAvailable,
            SupportRole = SupportRole
        };
        // Only settable properties go in the initializer. Total and Impact are get-only, so their
        // contents are copied afterwards.
        copy.Total.CopyFrom(Total);
        copy.Impact.CopyFrom(Impact);
        foreach (var row in _weapons.Values)
        {
            // Creates the row with the same key and name authority, then CopyInto fills in the
            // counters. Because of the clamp in RestoreAccuracy, the copy can differ from the
            // source.
            var copiedRow = copy.Weapon(row.Slot, row.ArchetypeId, row.Name, row.GearCategoryId, row.NameAuthoritative);
            row.CopyInto(copiedRow);
        }
        return copy;
    }

    /// <summary>
    /// Raises the totals to the sum of observed weapon damage when that sum is clearly larger,
    /// marking the raised total as estimated.
    /// </summary>
    public void ReconcileDamageLowerBound()
    {
        double weaponEnemy = 0;
        double weaponFriendly = 0;
        foreach (var row in _weapons.Values)
        {
            if (row.Counters.EnemyDamageObserved) weaponEnemy += row.Counters.EnemyDamage;
            if (row.Counters.FriendlyFireObserved) weaponFriendly += row.Counters.FriendlyFireDamage;
        }
        // The tolerance is the larger of 0.01 and 0.001% of the sum. With a sum of 1000 the total
        // must be below 999.99 to be raised. Totals are only ever raised, never lowered.
        if (double.IsFinite(weaponEnemy) && weaponEnemy > Total.EnemyDamage + Math.Max(0.01, weaponEnemy * 0.00001))
            Total.RestoreEnemyDamage(weaponEnemy, true, true);
        if (double.IsFinite(weaponFriendly) && weaponFriendly > Total.FriendlyFireDamage + Math.Max(0.01, weaponFriendly * 0.00001))
            Total.RestoreFriendlyFireDamage(weaponFriendly, true, true);
    }

    /// <summary>
    /// Matches remote damage to proven current gear. Falls back to the held weapon when the
    /// category is unknown or shared by several rows.
    /// </summary>
    public static WeaponCombatStats MatchDamage(
        CombatPlayer player,
        WeaponCombatStats held,
        uint gearCategoryId)
    {
        // Falls back to the held weapon when the player is missing, the category is 0, or the
        // category lookup returns nothing or is ambiguous.
        if (player == null || gearCategoryId == 0) return held;
        return player.FindWeaponByGearCategory(gearCategoryId) ?? held;
    }

    public void RecordAccuracy(
        WeaponCombatStats weapon,
        long fired,
        long hits,
        long weak,
        bool estimated = false)
    {
        // Total validates first. A throw from Total means the weapon row is never touched.
        Total.AddAccuracy(fired, hits, weak, estimated);
        weapon?.Counters.AddAccuracy(fired, hits, weak, estimated);
    }

    /// <summary>Applies an authored net delta without manufacturing an additional receipt.</summary>
    public void AdjustAccuracy(
        WeaponCombatStats weapon,
        long fired,
        long hits,
        long weak,
        bool estimated = false)
    {
        Total.AdjustAccuracy(fired, hits, weak, estimated);
        weapon?.Counters.AdjustAccuracy(fired, hits, weak, estimated);
    }
    public void RecordDamage(
        WeaponCombatStats weapon,
        double amount,
        bool friendly,
        bool estimated = false)
    {
        // A null weapon still updates the Total.
        if (friendly)
        {
            Total.AddFriendlyFireDamage(amount, estimated);
            if (weapon != null) weapon.Counters.AddFriendlyFireDamage(amount, estimated);
        }
        else
        {
            Total.AddEnemyDamage(amount, estimated);
            weapon?.Counters.AddEnemyDamage(amount, estimated);
        }
    }
}

/// <summary>
/// Maps lookup keys to players. Snapshot copies the list of player references, not the players
/// themselves.
/// </summary>
public sealed class CombatStatsStore
{
    private readonly Dictionary<ulong, CombatPlayer> _players = new();
    public IEnumerable<CombatPlayer> Players => _players.Values;

    public CombatPlayer GetOrCreate(ulong lookup)
    {
        if (!_players.TryGetValue(lookup, out var player)) _players.Add(lookup, player = new CombatPlayer(lookup));
        return player;
    }

    public bool TryGet(ulong lookup, out CombatPlayer player) => _players.TryGetValue(lookup, out player);
    public List<CombatPlayer> Snapshot() => new(_players.Values);

    /// <summary>Removes observations owned by lookups absent from an authoritative session roster. Returns their count.</summary>
    public int PruneExcept(ISet<ulong> retainedLookups)
    {
        // A null roster removes nothing and returns 0.
        if (retainedLookups == null) return 0;
        var remove = new List<ulong>();
        // Keys are collected before any removal, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var lookup in _players.Keys) if (!retainedLookups.Contains(lookup)) remove.Add(lookup);
        for (int i = 0; i < remove.Count; i++) _players.Remove(remove[i]);
        return remove.Count;
    }

    public void Reset() => _players.Clear();
}
