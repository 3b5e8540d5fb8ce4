/*
 * Holds at most one candidate reviver per target. An active observation starts or replaces a
 * 20-second window, and a release by the same reviver resets it to 3 seconds. A successful revive
 * consumes the entry and credits the reviver only within that window.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

// Remember which player is reviving which target so a successful revive can be
// credited to the reviver. Active and release timing is seconds.
sealed class ReviveAttributionLedger
{
    internal const double ActiveTimeoutSeconds = 20.0;
    internal const double ReleaseGraceSeconds = 3.0;

    readonly Dictionary<ulong, Candidate> _byTarget = new();

    internal int Count => _byTarget.Count;

    /// <summary>
    /// Only a player in a slot who is either the master or the local player can have revives
    /// tracked.
    /// </summary>
    internal static bool CanTrackOwner(bool isInSlot, bool isMaster, bool isLocal)
    {
        return isInSlot && (isMaster || isLocal);
    }

    internal bool Observe(ulong target, ulong reviver, bool active, double now)
    {
        // Pruning runs before validation, so a rejected call still drops expired entries.
        Prune(now);
        if (target == 0UL || reviver == 0UL || target == reviver || !double.IsFinite(now))
        {
            return false;
        }

        if (active)
        {
            _byTarget[target] = new Candidate
            {
                Reviver = reviver,
                ExpiresAt = now + ActiveTimeoutSeconds,
            };
            return true;
        }

        if (!_byTarget.TryGetValue(target, out var candidate) || candidate.Reviver != reviver)
        {
            return false;
        }

        // For example, if the reviver was active at 40 and releases at 50, the deadline moves from
        // 60 to 53.
        candidate.ExpiresAt = now + ReleaseGraceSeconds;
        _byTarget[target] = candidate;
        return true;
    }

    internal bool TryTakeSuccessfulRevive(ulong target, double now, out ulong reviver)
    {
        reviver = 0UL;
        if (target == 0UL || !double.IsFinite(now) || !_byTarget.TryGetValue(target, out var candidate))
        {
            return false;
        }

        // The entry is removed before the expiry check, so a late entry is discarded too, and a
        // repeat call for the same target returns false.
        _byTarget.Remove(target);
        if (now > candidate.ExpiresAt)
        {
            return false;
        }

        reviver = candidate.Reviver;
        return reviver != 0UL && reviver != target;
    }

    internal void Clear() => _byTarget.Clear();

    void Prune(double now)
    {
        if (!double.IsFinite(now))
        {
            return;
        }

        // Keys are collected first because the dictionary cannot change while it is enumerated; an
        // entry exactly at its deadline survives.
        var stale = new List<ulong>();
        foreach (var entry in _byTarget)
        {
            if (now > entry.Value.ExpiresAt)
            {
                stale.Add(entry.Key);
            }
        }

        for (var i = 0; i < stale.Count; i++)
        {
            _byTarget.Remove(stale[i]);
        }
    }

    struct Candidate
    {
        public ulong Reviver;

        public double ExpiresAt;
    }
}
