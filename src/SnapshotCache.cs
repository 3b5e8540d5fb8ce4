using System.Collections.Generic;
using SelroTra.GTFOCombatPanel;

namespace SelroTra.GTFOCombatPanel
{
    // Per-owner, generation-checked store of the last good synced combat data, kept
    // separately for the host's copy and the client's own push. A fragment older
    // than the one already cached in its slot is dropped unless it is a recovery.
    // Also tracks the squad's aggregated enemy-damage total reported by the host.
    public sealed class SnapshotCache
    {
        /// <summary>
        /// Keyed by owner; owner 0 is never stored, so lookups of 0 always miss.
        /// </summary>
        readonly Dictionary<ulong, Row> _rows = new();
        // Supply-action kind fragments are cached as an independent per-owner
        // stream rather than riding a Row: a kind refresh must never evict the
        // owner's snapshot row, and a snapshot refresh must not erase kind knowledge.
        readonly Dictionary<ulong, SupplyKindsRow> _kinds = new();

        /// <summary>
        /// Counts snapshot rows only; kind entries are not included.
        /// </summary>
        public int Count => _rows.Count;

        // Membership only, with no copy.
        public bool Has(ulong owner) => owner != 0 && _rows.ContainsKey(owner);

        /// <summary>
        /// Returns false for owner 0 or a stale fragment. Host and peer slots keep independent
        /// generations, so one never fences the other.
        /// </summary>
        public bool Store(ulong owner, uint generation, in SyncSnapshot snapshot,
                          bool fromHost, bool recovered)
        {
            if (owner == 0) return false;
            var incoming = snapshot;

            if (_rows.TryGetValue(owner, out var row))
            {
                uint cachedGeneration = fromHost ? row.HostGeneration : row.PeerGeneration;
                bool hadSlot = fromHost ? row.HasHost : row.HasPeer;
                // An equal generation is accepted, so a resend of the same fragment replaces the
                // cached one.
                if (hadSlot && !recovered &&
                    !SyncProtocol.IsNewerOrSame(generation, cachedGeneration)) return false;

                // A recovery on an occupied slot clears the whole row, the other slot included, so
                // the row rebuilds from the recovered fragment alone.
                if (hadSlot & recovered)
                    row = default;

                if (fromHost)
                {
                    row.HostSnapshot = incoming; row.HostGeneration = generation; row.HasHost = true;
                }
                else
                {
                    row.PeerSnapshot = incoming; row.PeerGeneration = generation; row.HasPeer = true;
                }
                // When both slots exist, the host's copy is combined with the
                // client's own push.
                row.Snapshot = Compose(in row);
                // Row is a struct; the copy from TryGetValue has to be written back or the update
                // is lost.
                _rows[owner] = row;
                // Runs only after a fragment is accepted, so a stale fragment never moves the
                // squad total.
                ObserveSquadTotal(in incoming, generation, fromHost, recovered);
                return true;
            }

            var created = new Row();
            if (fromHost)
            {
                created.HostSnapshot = incoming; created.HostGeneration = generation; created.HasHost = true;
            }
            else
            {
                created.PeerSnapshot = incoming; created.PeerGeneration = generation; created.HasPeer = true;
            }
            created.Snapshot = Compose(in created);
            _rows[owner] = created;
            ObserveSquadTotal(in incoming, generation, fromHost, recovered);
            return true;
        }

        // Combine a host-derived row with the client's own push for the same owner;
        // with only one slot present, that slot is the row.
        static SyncSnapshot Compose(in Row row)
        {
            if (row.HasHost && row.HasPeer)
                return SyncProtocol.Combine(in row.HostSnapshot, true, in row.PeerSnapshot, false);
            return row.HasHost ? row.HostSnapshot : row.PeerSnapshot;
        }

        // ---- Squad damage roll-up --------------------------------------------
        // The squad's aggregated enemy-damage total, taken only from host
        // snapshots that carry it. Newest generation wins unless recovered.
        double _squadTotal;
        /// <summary>
        /// Fenced separately from the per-owner slots; one generation covers host fragments from
        /// every owner.
        /// </summary>
        uint _squadGeneration;
        bool _squadPartial;
        bool _hasSquadTotal;

        public bool TryGetSquadTotal(out double total)
            => TryGetSquadTotal(out total, out _);
        /// <summary>
        /// A false result means no host total has arrived yet; total and partial are then defaults.
        /// </summary>
        public bool TryGetSquadTotal(out double total, out bool partial)
        {
            total = _squadTotal;
            partial = _squadPartial;
            return _hasSquadTotal;
        }
        void ObserveSquadTotal(in SyncSnapshot snapshot, uint generation, bool fromHost, bool recovered)
        {
            if (!fromHost || !snapshot.Has(SyncFlags.SquadDamageKnown)) return;
            // Same freshness rule as the rows: an equal generation replaces, and a recovery
            // bypasses the fence.
            if (_hasSquadTotal && !recovered && !SyncProtocol.IsNewerOrSame(generation, _squadGeneration)) return;
            _squadTotal = snapshot.SquadEnemyDamage;
            _squadPartial = snapshot.Has(SyncFlags.SquadDamagePartial);
            _squadGeneration = generation;
            _hasSquadTotal = true;
        }

        // ---- Supply-action kind knowledge (its own cache stream) -------------

        // Last-known self-supply kind block per owner. Newest by generation wins
        // within one stream; owner fragments take precedence over host ones.
        public bool StoreSupplyKinds(ulong owner, uint generation,
                                     in SyncProtocol.SupplyKinds kinds, bool recovered,
                                     bool fromOwner = true, bool senderIsHost = false)
        {
            // Unusable blocks are rejected before any existing entry is touched.
            if (owner == 0 || !kinds.IsUsable)
                return false;

            if (_kinds.TryGetValue(owner, out var existing) && existing.Has)
            {
                // Owner pushes are a separate stream from host pushes: an owner
                // fragment may replace a host one even at an older generation, so
                // the freshness fence applies only within one stream.
                if (fromOwner && !existing.FromOwner)
                {
                    // Owner replaces host regardless of generation and without needing a recovery.
                    _kinds[owner] = new SupplyKindsRow
                    {
                        Block = kinds, Generation = generation, Has = true, FromOwner = true,
                        HostSlot = senderIsHost,
                    };
                    return true;
                }
                // A recovery does not override this either.
                if (existing.FromOwner && !fromOwner)
                    return false; // host fragments never displace owner ones
                if (!recovered && !SyncProtocol.IsNewerOrSame(generation, existing.Generation))
                    return false;
            }
            // HostSlot records which row slot the fragment arrived with, so it can be matched
            // later.
            _kinds[owner] = new SupplyKindsRow { Block = kinds, Generation = generation, Has = true,
                                                 FromOwner = fromOwner, HostSlot = senderIsHost };
            return true;
        }

        /// <summary>
        /// Entries are only written with Has set, so any entry found here is usable.
        /// </summary>
        public bool TryGetSupplyKinds(ulong owner, out SyncProtocol.SupplyKinds kinds)
        {
            if (owner != 0 && _kinds.TryGetValue(owner, out var row))
            {
                kinds = row.Block;
                return true;
            }
            kinds = default;
            return false;
        }

        // Replay the cached kind block onto an impact, but only when the slot it
        // belongs to still holds the snapshot of the same generation. The slot it
        // arrived on is tried first, then the other one.
        public bool TryApplySupplyKinds(ulong owner, ImpactCounters impact, bool own)
        {
            if (owner == 0 || impact == null) return false;
            if (!_kinds.TryGetValue(owner, out var kinds) || !kinds.Has
                || !_rows.TryGetValue(owner, out var row))
                return false;
            // The arrival slot is tried first; the other slot is a fallback with the same
            // generation check.
            if (TryApplyToSlot(in row, in kinds, kinds.HostSlot, impact, own))
                return true;
            return TryApplyToSlot(in row, in kinds, !kinds.HostSlot, impact, own);
        }
        static bool TryApplyToSlot(in Row row, in SupplyKindsRow kinds, bool hostSlot, ImpactCounters impact, bool own)
        {
            uint cachedGeneration = hostSlot ? row.HostGeneration : row.PeerGeneration;
            if (hostSlot ? !row.HasHost : !row.HasPeer) return false;
            // An exact match is required. E.g. kinds at generation 7 and a slot now at 8 are not
            // applied, because the counts they describe have moved on.
            if (cachedGeneration != kinds.Generation) return false;
            return SyncProtocol.ApplySupplyKinds(impact, in kinds.Block, own);
        }

        /// <summary>
        /// Clears both streams for the owner; the squad total is left as it is.
        /// </summary>
        public void Remove(ulong owner)
        {
            if (owner == 0) return;
            _rows.Remove(owner);
            _kinds.Remove(owner);
        }

        /// <summary>
        /// Also resets the squad total, so the next host total is accepted whatever its generation.
        /// </summary>
        public void Clear()
        {
            _rows.Clear();
            _kinds.Clear();
            _hasSquadTotal = false;
            _squadTotal = 0;
            _squadPartial = false;
            _squadGeneration = 0;
        }

        /// <summary>
        /// Enumerates live keys lazily; storing or removing while iterating makes Dictionary throw.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ulong> Owners
        {
            get { foreach (var k in _rows.Keys) yield return k; }
        }

        public bool TryGet(ulong owner, out SyncSnapshot snapshot)
        {
            if (_rows.TryGetValue(owner, out var row))
            {
                // Returns the composed view, not either raw slot.
                snapshot = row.Snapshot;
                return true;
            }
            snapshot = default;
            return false;
        }

        /// <summary>
        /// Snapshot is derived from the two slots and recomputed on every accepted Store.
        /// </summary>
        struct Row
        {
            public SyncSnapshot HostSnapshot;
            public SyncSnapshot PeerSnapshot;
            public SyncSnapshot Snapshot;
            public uint HostGeneration;
            public uint PeerGeneration;
            public bool HasHost;
            public bool HasPeer;
        }

        struct SupplyKindsRow
        {
            public SyncProtocol.SupplyKinds Block;
            public uint Generation;
            public bool Has;
            public bool FromOwner;
            public bool HostSlot;
        }
    }
}
