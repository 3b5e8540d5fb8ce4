/*
 * Keeps a per-enemy health budget so that credited damage cannot exceed the health the enemy was
 * seen to lose. Charge aligns the row to the health before the hit and may refund unsupported
 * credit. It then credits at most the remaining budget and aligns again to the health after.
 * Observe only aligns and reports what remains. Rows stay in one dictionary keyed by enemy until
 * Clear.
 */
namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;

// Remaining = Opened - Credited. Opened is the health the enemy was first seen with, clipped as
// it falls.
internal sealed partial class EnemyHealthBudget
{
    /// <summary>
    /// Tolerance, so floating residue neither leaves a payable remainder nor triggers a refund.
    /// </summary>
    private const double Epsilon = 1e-6;
    private readonly Dictionary<nint, Row> _rows = new();

    /// <summary>
    /// Credit granted without attributable support, kept with the player, weapon and scout totals
    /// it was added to, so that exact amount can be taken back later.
    /// </summary>
    private sealed class Estimate
    {
        internal CombatPlayer? Player;
        internal WeaponCombatStats? Weapon;
        internal bool Scout;
        internal double Amount;
    }

    private sealed class Row
    {
        internal nint Owner;
        internal double Opened;
        internal double Credited;
        // The enemy has reached zero.
        internal bool Closed;
        internal double Remaining => Math.Max(0, Opened - Credited);
        internal readonly List<Estimate> Estimates = new();
    }

    internal double Charge(
        nint enemy,
        nint owner,
        CombatPlayer player,
        WeaponCombatStats? weapon,
        bool scout,
        float healthBefore,
        float healthAfter,
        double wanted,
        bool attributable,
        out double withdrawn)
    {
        withdrawn = 0;
        // A non-finite before-health credits nothing and leaves withdrawn at 0.
        if (enemy == nint.Zero || !float.IsFinite(healthBefore)) return 0;
        Row row = Entry(enemy, owner, healthBefore);
        Align(row, healthBefore);
        // Runs after aligning to healthBefore, so only credit beyond the drop from Opened to
        // healthBefore is refunded.
        if (attributable) withdrawn = WithdrawUnsupported(row, healthBefore);

        double credited = 0;
        // A closed or exhausted row takes no credit: wanted 30 with Remaining 12 credits 12.
        if (double.IsFinite(wanted) && wanted > 0 && !row.Closed && row.Remaining > Epsilon)
        {
            credited = Math.Min(wanted, row.Remaining);
            row.Credited += credited;
            // Only unattributable credit becomes an estimate, so only it can later be withdrawn.
            if (!attributable && player != null)
                row.Estimates.Add(new Estimate
                {
                    Player = player,
                    Weapon = weapon,
                    Scout = scout,
                    Amount = credited,
                });
        }
        // Aligning to the after-health lets a lethal hit close the row, so later charges credit 0.
        Align(row, healthAfter);
        return credited;
    }

    internal double Observe(nint enemy, nint owner, float health)
    {
        if (enemy == nint.Zero || !float.IsFinite(health)) return Remaining(enemy);
        Row row = Entry(enemy, owner, health);
        Align(row, health);
        return row.Remaining;
    }

    internal void Clear() => _rows.Clear();

    // A death clip is one-directional and permanent: Opened collapses to what was credited,
    // so Remaining stays 0 and the enemy cannot be credited again.
    private static void Align(Row row, float health)
    {
        if (row == null || !float.IsFinite(health)) return;
        if (health <= 0)
        {
            row.Opened = row.Credited;
            row.Closed = true;
        }
        else if (!row.Closed && health < row.Remaining)
        {
            // Opened 100 and Credited 30 give Remaining 70. Health 50 moves Opened to 80, so
            // Remaining becomes 50. Health at or above Remaining never raises Opened.
            row.Opened = health + row.Credited;
        }
    }

    // Credit beyond the observed health drop is refunded from the estimates, newest first;
    // an estimate that is used up is removed.
    private static double WithdrawUnsupported(Row row, float health)
    {
        if (row == null || row.Closed || row.Estimates.Count == 0) return 0;
        // Opened 100, Credited 40, health 80: observed 20 and unsupported 20, refunded from the
        // newest estimates.
        double observed = Math.Max(0, row.Opened - health);
        double unsupported = row.Credited - observed;
        if (unsupported <= Epsilon) return 0;

        double removed = 0;
        for (int i = row.Estimates.Count - 1;
             i >= 0 && removed < unsupported - Epsilon;
             i--)
        {
            Estimate estimate = row.Estimates[i];
            double refund = Math.Min(estimate.Amount, unsupported - removed);
            if (refund <= Epsilon) continue;
            estimate.Amount -= refund;
            removed += refund;
            // Each refund is taken back from the same totals the estimate was credited to.
            estimate.Player?.Total.WithdrawEnemyDamage(refund);
            estimate.Weapon?.Counters.WithdrawEnemyDamage(refund);
            if (estimate.Scout) estimate.Player?.Impact.WithdrawScoutDamage(refund);
            if (estimate.Amount <= Epsilon) row.Estimates.RemoveAt(i);
        }
        // Credited falls by exactly what the estimates gave back, which may be less than
        // unsupported if they run out.
        row.Credited = Math.Max(0, row.Credited - removed);
        return removed;
    }
}
