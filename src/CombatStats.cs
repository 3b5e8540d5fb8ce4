/*
 * Keeps running combat statistics per player and per weapon, and decides when a new round should
 * clear them. CombatStatsStore maps each lookup key to one CombatPlayer. A player holds a running
 * total plus weapon rows keyed by slot and archetype id, and RecordAccuracy, AdjustAccuracy and
 * RecordDamage update the total and the chosen row together. ReconcileDamageLowerBound then lets
 * the sum of observed weapon damage raise the totals. ExpeditionLifecycle reads game state names
 * in order and reports when a fresh round begins, so the caller can reset the store.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public sealed class CombatPlayer
{
    public ulong Lookup { get; }
    public int DisplaySlot { get; set; }
    public string Name { get; set; }
    public bool StatisticsAvailable { get; set; }
    public bool SupportRole { get; set; }
    public PlayerCombatStats Total { get; } = new();
    public ImpactCounters Impact { get; } = new();
    /// <summary>
    /// Rows are keyed by slot and archetype id together, so the same archetype in two slots gets
    /// two separate rows.
    /// </summary>
    private readonly Dictionary<(int Slot, uint Id), WeaponCombatStats> _weapons = new();
    /// <summary>
    /// This is a live view of the dictionary, not a copy, so it changes when Weapon adds a row.
    /// </summary>
    public IEnumerable<WeaponCombatStats> Weapons => _weapons.Values;

    public CombatPlayer(ulong lookup)
    {
        Lookup = lookup;
    }

    /// <summary>
    /// Gets or creates the row for (slot, id). A new row takes gearCategoryId from the constructor.
    /// An existing row keeps its category unless a nonzero one is passed, so a later call with the
    /// default 0 never clears a known category. SetName gets the name and the authoritative flag on
    /// both paths.
    /// </summary>
    public WeaponCombatStats Weapon(int slot, uint id, string name, uint gearCategoryId = 0, bool authoritative = false)
    {
        if (!_weapons.TryGetValue((slot, id), out var row))
        {
            row = new WeaponCombatStats(slot, id, gearCategoryId, name);
            _weapons.Add((slot, id), row);
            row.SetName(name, authoritative);
        }
        else
        {
            row.SetName(name, authoritative);
            if (gearCategoryId != 0)
                row.GearCategoryId = gearCategoryId;
        }
        return row;
    }

    public WeaponCombatStats FindWeapon(int slot, uint id)
    {
        _weapons.TryGetValue((slot, id), out var row);
        return row;
    }

    public WeaponCombatStats FindWeaponByGearCategory(uint gearCategoryId)
    {
        if (gearCategoryId == 0) return null;
        // An ambiguous match returns null so damage is never credited to the wrong row.
        WeaponCombatStats found = null;
        foreach (var row in _weapons.Values)
        {
            if (row.GearCategoryId != gearCategoryId) continue;
            if (found != null && !ReferenceEquals(found, row)) return null; // ambiguous
            found = row;
        }
        return found;
    }

    public CombatPlayer Clone()
    {
        // The new player starts empty; the copies below fill its totals, impact counters and
        // weapon rows.
        CombatPlayer clone = new(Lookup)
        {
            DisplaySlot = DisplaySlot,
            Name = Name,
            StatisticsAvailable = StatisticsAvailable,
            SupportRole = SupportRole,
        };
        clone.Total.CopyFrom(Total);
        clone.Impact.CopyFrom(Impact);
        foreach (var row in _weapons.Values)
        {
            // Weapon creates the row under the same key with the same name flag and category, and
            // CopyInto then moves the counters into it.
            var copy = clone.Weapon(row.Slot, row.ArchetypeId, row.Name, row.GearCategoryId, row.NameAuthoritative);
            row.CopyInto(copy);
        }
        return clone;
    }

    /// <summary>
    /// Observed per-weapon damage forms a lower bound for the totals: it may raise them,
    /// never reduce them.
    /// </summary>
    public void ReconcileDamageLowerBound()
    {
        double enemy = 0;
        double friendly = 0;
        foreach (var row in _weapons.Values)
        {
            if (row.Counters.EnemyDamageObserved) enemy += row.Counters.EnemyDamage;
            if (row.Counters.FriendlyFireObserved) friendly += row.Counters.FriendlyFireDamage;
        }
        // The total is raised only when the weapon sum exceeds it by more than max(0.01, 0.001% of
        // the sum). For example, a sum of 5000 gives a tolerance of 0.05, so a total of 4999.90 is
        // raised to 5000 but a total of 4999.97 is kept.
        if (double.IsFinite(enemy) && enemy > Total.EnemyDamage + Math.Max(0.01, enemy * 0.00001))
            Total.RestoreEnemyDamage(enemy, estimated: true, observed: true);
        if (double.IsFinite(friendly) && friendly > Total.FriendlyFireDamage + Math.Max(0.01, friendly * 0.00001))
            Total.RestoreFriendlyFireDamage(friendly, estimated: true, observed: true);
    }

    public static WeaponCombatStats MatchDamage(CombatPlayer player, WeaponCombatStats held, uint gearCategoryId)
    {
        if (player == null || gearCategoryId == 0) return held;
        // If the gear category matches no row or more than one, the damage falls back to the held
        // weapon.
        return player.FindWeaponByGearCategory(gearCategoryId) ?? held;
    }

    public void RecordAccuracy(WeaponCombatStats weapon, long fired, long hits, long weak, bool estimated = false)
    {
        // The player total is always updated, even when weapon is null and no row gets the counts.
        Total.AddAccuracy(fired, hits, weak, estimated);
        weapon?.Counters.AddAccuracy(fired, hits, weak, estimated);
    }

    public void AdjustAccuracy(WeaponCombatStats weapon, long fired, long hits, long weak, bool estimated = false)
    {
        Total.AdjustAccuracy(fired, hits, weak, estimated);
        weapon?.Counters.AdjustAccuracy(fired, hits, weak, estimated);
    }

    public void RecordDamage(WeaponCombatStats weapon, double amount, bool friendly, bool estimated = false)
    {
        if (friendly)
        {
            Total.AddFriendlyFireDamage(amount, estimated);
            weapon?.Counters.AddFriendlyFireDamage(amount, estimated);
        }
        else
        {
            Total.AddEnemyDamage(amount, estimated);
            weapon?.Counters.AddEnemyDamage(amount, estimated);
        }
    }
}

public sealed class CombatStatsStore
{
    private readonly Dictionary<ulong, CombatPlayer> _players = new();
    public IEnumerable<CombatPlayer> Players => _players.Values;

    public CombatPlayer GetOrCreate(ulong lookup)
    {
        if (!_players.TryGetValue(lookup, out var player))
        {
            player = new CombatPlayer(lookup);
            _players.Add(lookup, player);
        }
        return player;
    }

    public bool TryGet(ulong lookup, out CombatPlayer player) => _players.TryGetValue(lookup, out player);

    public List<CombatPlayer> Snapshot()
    {
        return new List<CombatPlayer>(_players.Values);
    }

    /// <summary>
    /// Removes every player whose key is not in the set and returns how many were removed. A null
    /// set removes nothing and returns 0.
    /// </summary>
    public int PruneExcept(ISet<ulong> retainedLookups)
    {
        if (retainedLookups == null) return 0;
        List<ulong> missing = new();
        foreach (var lookup in _players.Keys)
            if (!retainedLookups.Contains(lookup)) missing.Add(lookup);
        // Keys are gathered first and removed only after the enumeration is done, so the
        // dictionary is not changed while its keys are being iterated.
        for (int i = 0; i < missing.Count; i++)
            _players.Remove(missing[i]);
        return missing.Count;
    }

    public void Reset() => _players.Clear();
}

public sealed class ExpeditionLifecycle
{
    private bool _armed;
    private bool _started;

    /// <summary>
    /// Generating opens a fresh round; InLevel opens one only when no Generating was seen;
    /// Lobby/NoLobby disarms the latch.
    /// </summary>
    public bool ShouldReset(string state)
    {
        if (state == "Generating")
        {
            // A repeated Generating with no InLevel in between is the same round, so no second
            // reset is reported.
            if (_armed && !_started) return false;
            _armed = true;
            _started = false;
            return true;
        }
        if (state == "InLevel")
        {
            // Only the first InLevel after arming counts; any later InLevel returns false until
            // Lobby or NoLobby clears the flags.
            if (_started) return false;
            _started = true;
            // This returns true only when no Generating armed the latch, and it arms the latch at
            // the same time. After Generating followed by InLevel the result is false. After a
            // lone InLevel it is true, and a second InLevel then returns false at the check above.
            return !_armed && (_armed = true);
        }
        if (state == "Lobby" || state == "NoLobby")
        {
            _armed = false;
            _started = false;
        }
        return false;
    }
}
