namespace SelroTra.GTFOCombatPanel;

using System;

// The per-enemy rows: opened at the health an enemy is first seen with, dropped when a new enemy
// spawns at the same pointer.
internal sealed partial class EnemyHealthBudget
{
    /// <summary>
    /// What the enemy has left to credit; an enemy with no row has nothing.
    /// </summary>
    internal double Remaining(nint enemy) => _rows.TryGetValue(enemy, out Row? row) ? row.Remaining : 0;

    /// <summary>
    /// A new enemy at this pointer starts with a fresh balance and no estimates to withdraw.
    /// </summary>
    internal void Spawn(nint enemy) => _rows.Remove(enemy);

    // A known owner that differs from the row's marks an earlier enemy at the same pointer whose
    // spawn was never seen, so its row is replaced rather than charged again.
    private Row Entry(nint enemy, nint owner, float health)
    {
        if (_rows.TryGetValue(enemy, out Row? row))
        {
            if (owner == nint.Zero || row.Owner == owner) return row;
            if (row.Owner == nint.Zero)
            {
                row.Owner = owner;
                return row;
            }
        }
        row = new Row
        {
            Owner = owner,
            Opened = float.IsFinite(health) ? Math.Max(0, health) : 0,
        };
        _rows[enemy] = row;
        return row;
    }
}
