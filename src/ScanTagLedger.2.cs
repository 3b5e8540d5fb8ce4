using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

// Correlate a scan request's owner, time and identity with the enemy until the
// tag is confirmed. Requests older than Lifetime are pruned.
public sealed class ScanTagLedger
{
    public const int Capacity = 4096;

    public const double Lifetime = 10.0;

    public void Request(nint enemy, ulong owner, double time, int identity = 0)
    {
        if (enemy == nint.Zero || owner == 0UL || !double.IsFinite(time))
        {
            return;
        }

        Prune(time);
        // At 4096 pending entries new enemies are dropped, while updates to existing ones still
        // apply.
        if (_requests.Count >= Capacity && !_requests.ContainsKey(enemy))
        {
            return;
        }

        // A newer request for the same enemy replaces the old owner, time and identity.
        _requests[enemy] = (owner, time, identity);
    }

    // An authority owner wins and drops the pending request. Otherwise a pending
    // request with the same identity and no later than `time` supplies the owner.
    public ulong Confirm(nint enemy, ulong authorityOwner, double time,
        int identity = 0)
    {
        if (enemy == nint.Zero || !double.IsFinite(time))
        {
            return 0UL;
        }

        Prune(time);
        if (authorityOwner != 0UL)
        {
            // Native verdict outranks a stale/incorrect pre-read.
            _requests.Remove(enemy);
            return authorityOwner;
        }

        // A request timed after the confirmation, or for a different identity, supplies no owner
        // and stays pending.
        if (!_requests.TryGetValue(enemy, out var request)
            || time < request.Time
            || request.Identity != identity)
        {
            return 0UL;
        }

        _requests.Remove(enemy);
        return request.Owner;
    }

    public void Cancel(nint enemy) => _requests.Remove(enemy);

    public void Clear() => _requests.Clear();

    void Prune(double time)
    {
        if (_requests.Count == 0)
        {
            return;
        }

        var stale = new List<nint>();
        foreach (var p in _requests)
        {
            // Entries exactly 10 seconds old survive; only older ones are pruned.
            if (time - p.Value.Time > Lifetime)
            {
                stale.Add(p.Key);
            }
        }

        foreach (var k in stale)
        {
            _requests.Remove(k);
        }
    }

    readonly Dictionary<nint, (ulong Owner, double Time, int Identity)> _requests = [];
}
