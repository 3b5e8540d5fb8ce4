using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Ownership for an extended-scanner mark is decided by the player
/// instance that synchronised the sweep start, not by the client that
/// later reports a reveal edge. One run can present several player
/// bindings over its life, and a client's own session is only the
/// fallback for the network-less and disconnected cases: using it for
/// an attributed reveal would mark against whichever player happens to
/// look locally active. This ledger keeps the most recent attributable
/// request per enemy by pointer and surfaces it to the matching edge,
/// bounded and expiring so an abandoned sweep cannot credit a very
/// later reveal as though the player had scanned it now.
/// </summary>
public sealed class ScanTagLedger
{
    /// <summary>
    /// This is the entry bound, checked only when a new enemy key is added.
    /// </summary>
    public const int Capacity = 4096;
    /// <summary>
    /// Lifetime is in the caller's time units. An entry exactly this old survives; it is pruned
    /// only when strictly older.
    /// </summary>
    public const double Lifetime = 10.0;

    private readonly Dictionary<nint, (ulong Owner, double Time, int Identity)> _requests = new();

    /// <summary>
    /// Records <paramref name="owner"/> as the attributable source of the
    /// next reveal edge for <paramref name="identity"/>: the game stamps
    /// enemies with a non-zero per-sweep nonce, reused only after the
    /// tagging counter has wrapped back through zero, which no sweep
    /// lives that long. Keying by identity as well as the retained
    /// pointer is what keeps a stale request from a managed object the
    /// game has destroyed and whose address a different enemy reuses:
    /// the reveal for the new occupant carries a different identity and
    /// resolves nothing, and the leftover entry ages out with the rest.
    /// </summary>
    public void Request(nint enemy, ulong owner, double time, int identity = 0)
    {
        // Owner 0 is rejected because Confirm uses 0 to mean no owner.
        if (enemy == nint.Zero || owner == 0 || !double.IsFinite(time)) return;
        // Pruning runs before the capacity check so expired entries free room.
        Prune(time);

        // A full table never grows past the bound; an unknown enemy
        // simply stays unattributed until an update arrives.
        if (_requests.Count >= Capacity && !_requests.ContainsKey(enemy)) return;
        // Overwriting restarts the entry's age, and the latest owner wins.
        _requests[enemy] = (owner, time, identity);
    }

    /// <summary>
    /// An EnemyUpdate block carries its own ownership word; it is the
    /// authoritative answer for that enemy when present, and a pending
    /// request same-enemy is then dropped rather than reused later.
    /// Without an authority word the reveal falls back to the most
    /// recent in-window request, and none of those routes means marking
    /// for the client itself.
    /// </summary>
    public ulong Confirm(nint enemy, ulong authorityOwner, double time, int identity = 0)
    {
        if (enemy == nint.Zero || !double.IsFinite(time)) return 0;
        Prune(time);

        if (authorityOwner != 0)
        {
            _requests.Remove(enemy);
            return authorityOwner;
        }

        // A reveal older than its request resolves nothing. An identity mismatch returns 0 but
        // leaves the entry to age out.
        if (!_requests.TryGetValue(enemy, out var request)
            || time < request.Time || request.Identity != identity)
            return 0;
        // The request is consumed, so a second Confirm for the same enemy returns 0.
        _requests.Remove(enemy);
        return request.Owner;
    }

    public void Cancel(nint enemy) => _requests.Remove(enemy);

    public void Clear() => _requests.Clear();

    private void Prune(double time)
    {
        if (_requests.Count == 0) return;
        // Keys are collected first, because removing during enumeration would throw.
        var stale = new List<nint>();
        foreach (var entry in _requests)
        {
            if (time - entry.Value.Time > Lifetime) stale.Add(entry.Key);
        }
        foreach (var key in stale) _requests.Remove(key);
    }
}
