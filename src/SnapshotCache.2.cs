/*
 * Caches the latest synchronised snapshot for each owner, keeping host-sent and peer-sent halves
 * apart with separate generations. Their merged form is stored ready for reading. Host snapshots
 * flagged with a known squad damage also update one cached squad total. A recovered snapshot
 * bypasses the generation check for both row halves and the squad total.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public sealed class SnapshotCache
{
    /// <summary>
    /// Owner 0 is never stored and never reported by Has.
    /// </summary>
    private readonly Dictionary<ulong, Row> _rows = new();
    private double _squadTotal;
    private uint _squadGeneration;
    private bool _squadPartial;
    private bool _hasSquadTotal;

    public int Count => _rows.Count;
    public bool Has(ulong owner) => owner is not 0 && _rows.ContainsKey(owner);

    public bool Store(ulong owner, uint generation, in SyncSnapshot snapshot, bool fromHost, bool recovered)
    {
        if (owner is 0) return false;

        var stored = snapshot;
        if (_rows.TryGetValue(owner, out var row))
        {
            uint currentGeneration = fromHost ? row.HostGeneration : row.PeerGeneration;
            bool hasCurrent = fromHost ? row.HasHost : row.HasPeer;
            // Unless the snapshot is recovered, a half is rejected when SyncProtocol.IsNewerOrSame
            // refuses its generation against the stored one for the same source. The first half
            // from a source is always accepted.
            if (hasCurrent && !recovered && !SyncProtocol.IsNewerOrSame(generation, currentGeneration))
                return false;

            // A recovered snapshot starts a fresh generation, so the other half is discarded
            // rather than combined with it.
            if (hasCurrent && recovered) row = default;
            // Row is a struct, so these edits change a local copy. They reach the dictionary only
            // through the assignment below.
            if (fromHost)
            {
                row.HostSnapshot = stored;
                row.HostGeneration = generation;
                row.HasHost = true;
            }
            else
            {
                row.PeerSnapshot = stored;
                row.PeerGeneration = generation;
                row.HasPeer = true;
            }
            row.Snapshot = Compose(in row);
            _rows[owner] = row;
            ObserveSquadTotal(in stored, generation, fromHost, recovered);
            return true;
        }
        else
        {
            var newRow = new Row();
            if (fromHost)
            {
                newRow.HostSnapshot = stored;
                newRow.HostGeneration = generation;
                newRow.HasHost = true;
            }
            else
            {
                newRow.PeerSnapshot = stored;
                newRow.PeerGeneration = generation;
                newRow.HasPeer = true;
            }
            newRow.Snapshot = Compose(in newRow);
            _rows[owner] = newRow;
            ObserveSquadTotal(in stored, generation, fromHost, recovered);
            return true;
        }
    }

    /// <summary>
    /// With both halves present, SyncProtocol.Combine merges them, host first. Otherwise the single
    /// half is returned as it is.
    /// </summary>
    private static SyncSnapshot Compose(in Row row) => row.HasHost && row.HasPeer
        ? SyncProtocol.Combine(in row.HostSnapshot, true, in row.PeerSnapshot, false)
        : row.HasHost ? row.HostSnapshot : row.PeerSnapshot;

    public bool TryGet(ulong owner, out SyncSnapshot snapshot)
    {
        if (_rows.TryGetValue(owner, out var row))
        {
            snapshot = row.Snapshot;
            return true;
        }

        snapshot = default;
        return false;
    }

    public bool TryGetSquadTotal(out double total) => TryGetSquadTotal(out total, out _);
    public bool TryGetSquadTotal(out double total, out bool partial)
    {
        total = _squadTotal;
        partial = _squadPartial;
        return _hasSquadTotal;
    }

    private void ObserveSquadTotal(in SyncSnapshot snapshot, uint generation, bool fromHost, bool recovered)
    {
        // Only host snapshots carrying SquadDamageKnown update the total. Peer snapshots never
        // change it.
        if (!fromHost || !snapshot.Has(SyncFlags.SquadDamageKnown)) return;
        if (_hasSquadTotal && !recovered && !SyncProtocol.IsNewerOrSame(generation, _squadGeneration)) return;
        _squadTotal = snapshot.SquadEnemyDamage;
        _squadPartial = snapshot.Has(SyncFlags.SquadDamagePartial);
        _squadGeneration = generation;
        _hasSquadTotal = true;
    }

    public void Remove(ulong owner)
    {
        // Leaves the squad total as it is. Only Clear resets it.
        if (owner is not 0) _rows.Remove(owner);
    }

    public void Clear()
    {
        _rows.Clear();
        _hasSquadTotal = false;
        _squadTotal = 0;
        _squadPartial = false;
        _squadGeneration = 0;
    }
    /// <summary>
    /// Enumerates the live keys lazily, so storing or removing while enumerating would throw.
    /// </summary>
    public IEnumerable<ulong> Owners { get { foreach (ulong owner in _rows.Keys) yield return owner; } }

    private struct Row
    {
        public SyncSnapshot HostSnapshot, PeerSnapshot, Snapshot;
        public uint HostGeneration, PeerGeneration;
        public bool HasHost, HasPeer;
    }
}
