/*
 * Chooses which weapon rows to show for an inventory slot. For picks the single best row in the
 * slot by a score from Rank. Others lists the remaining rows in that slot that have an archetype
 * and some recorded activity, removes names that match the drawn weapon or each other, and orders
 * them by enemy damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public static class WeaponRows
{
    public static WeaponCombatStats For(IEnumerable<WeaponCombatStats> rows, int slot)
    {
        WeaponCombatStats chosen = null;
        int chosenRank = int.MinValue;
        if (rows == null) return null;
        foreach (var row in rows)
        {
            if (row == null || row.Slot != slot) continue;
            int rank = Rank(row);
            // Because the comparison is strict, a tie keeps the row that came first in the
            // enumeration.
            if (chosen == null || rank > chosenRank)
            {
                chosen = row;
                chosenRank = rank;
            }
        }
        return chosen;
    }

    public static int Rank(WeaponCombatStats row)
    {
        if (row == null) return int.MinValue;
        int rank = 0;
        // The weights make a nonzero archetype outrank every row without one: the best row without
        // an archetype scores 2 + 1 = 3, below 4. An authoritative name outranks recorded activity
        // in the same way.
        if (row.ArchetypeId != 0) rank += 4;
        if (row.NameAuthoritative) rank += 2;
        if (Counted(row)) rank++;
        return rank;
    }

    private static bool Counted(WeaponCombatStats row)
    {
        return row.Counters != null && (row.Counters.ShotsFired > 0
            || row.Counters.Hits > 0
            || row.Counters.EnemyDamage > 0
            || row.Counters.FriendlyFireDamage > 0);
    }

    public static List<WeaponCombatStats> Others(IEnumerable<WeaponCombatStats> rows, int slot, WeaponCombatStats drawn)
    {
        List<WeaponCombatStats> weapons = new();
        if (rows == null) return weapons;
        string drawnName = NameOf(drawn);
        foreach (var row in rows)
        {
            if (row == null || ReferenceEquals(row, drawn) || row.Slot != slot
                || row.ArchetypeId == 0 || !Counted(row))
                continue;
            string name = NameOf(row);
            if (name.Length == 0
                || (drawn != null && string.Equals(name, drawnName, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Names are compared trimmed and ignoring case, so "Shotgun" and "shotgun " count as
            // duplicates and only the first one seen is kept.
            bool duplicate = false;
            for (int i = 0; i < weapons.Count; i++)
                if (string.Equals(NameOf(weapons[i]), name, StringComparison.OrdinalIgnoreCase))
                {
                    duplicate = true;
                    break;
                }
            if (!duplicate)
                weapons.Add(row);
        }
        // Rows are sorted by enemy damage, highest first, and rows with equal damage are ordered
        // by name with an ordinal comparison.
        weapons.Sort((left, right) =>
        {
            int byDamage = right.Counters.EnemyDamage.CompareTo(left.Counters.EnemyDamage);
            return byDamage != 0 ? byDamage : string.CompareOrdinal(NameOf(left), NameOf(right));
        });
        return weapons;
    }

    private static string NameOf(WeaponCombatStats row)
    {
        return row != null && !string.IsNullOrEmpty(row.Name) ? row.Name.Trim() : string.Empty;
    }
}
