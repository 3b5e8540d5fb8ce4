namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;

// Credit already earned for one enemy, by attributed owner. Spawn forgets the enemy's row.
internal sealed class DamageCreditLedger
{
    private readonly Dictionary<nint, Dictionary<ulong, double>> _credit = new();

    internal double Read(nint enemy, ulong owner)
    {
        // An unknown enemy or owner reads 0.
        if (!_credit.TryGetValue(enemy, out Dictionary<ulong, double> owners) ||
            !owners.TryGetValue(owner, out double amount))
            return 0;
        return amount;
    }

    internal void Add(nint enemy, ulong owner, double amount)
    {
        // A null enemy, owner 0, or a non-finite or non-positive amount is ignored, so no empty
        // owner map is created.
        if (enemy == nint.Zero || owner == 0 || !double.IsFinite(amount) || amount <= 0) return;
        if (!_credit.TryGetValue(enemy, out Dictionary<ulong, double> owners))
            _credit[enemy] = owners = new Dictionary<ulong, double>();
        // Clamped, so the sum never reads back as Infinity.
        owners[owner] = Math.Min(double.MaxValue, Read(enemy, owner) + amount);
    }

    /// <summary>
    /// A new spawn under the same handle starts with no credit from an earlier enemy.
    /// </summary>
    internal void Spawn(nint enemy)
    {
        _credit.Remove(enemy);
    }

    internal void Clear()
    {
        _credit.Clear();
    }
}
