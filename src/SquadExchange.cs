using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

internal sealed class SquadExchange
{
    private readonly HandshakePolicy Handshake = new();
    private readonly SnapshotCache Cache = new();
    private readonly SquadCapability Discovery = new();
    private readonly List<SquadPeer> Peers = new();
    private readonly List<ulong> Known = new();
    private uint _generation = 1;
    private int _withheldPeers = -1;
    private readonly List<DeferredHello> _deferred = new();

    public const float SnapshotSeconds = 1f;

    private ulong _local;
    private bool _localIsMaster;
    private float _nextSnapshot;
    private ulong _master;

    private double? _squadTotal;
    private bool _squadTotalPartial;
    private int _primarySlot;
    private int _specialSlot;
    private int _classSlot;
    private int _meleeSlot;
    public const int MaxDeferredHellos = 8;
    public const float DeferredHelloSeconds = 3f;

    public int DeferredHellos => _deferred.Count;

    internal void DeferHello(ulong sender, uint generation, float now)
    {
        // Hellos from nobody or from this machine are never held.
        if (sender == 0 || sender == _local) return;
        for (int k = 0; k < _deferred.Count; k++)
        {
            // The same sender and generation refresh the timestamp in place, so a repeating
            // outsider occupies one slot rather than filling the list.
            if (_deferred[k].Sender == sender && _deferred[k].Generation == generation)
            {
                DeferredHello refreshed = _deferred[k];
                refreshed.ReceivedAt = now;
                _deferred[k] = refreshed;
                return;
            }
        }

        // The held list is bounded at MaxDeferredHellos; when full the oldest entry is evicted
        // first, so a flood of outsiders can only displace earlier ones, never grow the list.
        if (_deferred.Count >= MaxDeferredHellos) _deferred.RemoveAt(0);
        _deferred.Add(new DeferredHello
        {
            Sender = sender,
            Generation = generation,
            ReceivedAt = now
        });
    }

    /// <summary>
    /// Returns false once the list is empty; every entry it inspects is removed, whether returned
    /// or expired.
    /// </summary>
    internal bool TryTakeDeferredHello(float now, out ulong sender, out uint generation)
    {
        sender = 0;
        generation = 0;
        while (_deferred.Count > 0)
        {
            DeferredHello held = _deferred[0];
            _deferred.RemoveAt(0);
            // Entries are drained oldest first and any held longer than DeferredHelloSeconds is
            // discarded; e.g. received at 10.0 and taken at 13.5 is 3.5 seconds old and dropped,
            // while one taken at 12.9 is returned.
            if (now - held.ReceivedAt > DeferredHelloSeconds) continue;
            sender = held.Sender;
            generation = held.Generation;
            return true;
        }

        return false;
    }

    private struct DeferredHello
    {
        public ulong Sender;
        public uint Generation;
        public float ReceivedAt;
    }

    public uint Generation => _generation;

    public int CachedRows => Cache.Count;

    public IReadOnlyList<SquadPeer> Roster => Peers;

    public double? SquadFromHost => _squadTotal;

    public SquadCapability Capability => Discovery;

    internal void SetAllowlist(IEnumerable<ulong> lookups) => Discovery.SetAllowlist(lookups);

    public int WithheldPeers => _withheldPeers;

    public bool SquadFromHostPartial => _squadTotal.HasValue && _squadTotalPartial;

    public bool HostAnswered => _master != 0 && Handshake.IsAnswered(_master);

    public bool AnyPeerAnswered
    {
        get
        {
            foreach (SquadPeer peer in Peers)
            {
                if (peer.IsHuman && !peer.IsLocal && Handshake.IsAnswered(peer.Lookup)) return true;
            }

            return false;
        }
    }

    public Action<string> Report = _ => { };

    internal void Configure(ulong local, int primarySlot, int specialSlot, int classSlot, int meleeSlot)
    {
        _local = local;
        _primarySlot = primarySlot;
        _specialSlot = specialSlot;
        _classSlot = classSlot;
        _meleeSlot = meleeSlot;
    }

    internal bool HasSnapshot(ulong lookup) => Cache.Has(lookup);
    internal uint GenerationOf(ulong lookup) => Handshake.GenerationOf(lookup);

    /// <summary>
    /// Unlike ResetPeers, this keeps the roster, the known list and discovery evidence; only
    /// per-run state is dropped and this machine's run counter advances so peers see a restart.
    /// </summary>
    internal void ResetForExpedition()
    {
        Cache.Clear();
        _squadTotal = null;
        _squadTotalPartial = false;
        Handshake.Reset();
        _deferred.Clear();
        _generation++;
        // The run counter skips 0 when it wraps, so a generation of 0 never names a run; it starts
        // at 1 and only ever advances here.
        if (_generation == 0) _generation = 1;
        Report("[DIAG] squad sync run counter: this machine's run is now generation=" + _generation
            + "; every figure held for another player described the run that just ended and has been dropped.");
    }

    /// <summary>
    /// Clears everything tied to peers, including discovery evidence and the known list; the run
    /// counter is left unchanged, and the snapshot timer is zeroed so the next Tick sends rows at
    /// once.
    /// </summary>
    internal void ResetPeers()
    {
        Cache.Clear();
        _squadTotal = null;
        _squadTotalPartial = false;
        Handshake.Reset();
        Known.Clear();
        // Zero lets the first Tick after a reset pass the pacing check immediately.
        _nextSnapshot = 0;
        Discovery.ResetEvidence();
        // -1 never equals a real count, so the next Tick always reports the withheld figure.
        _withheldPeers = -1;
        _deferred.Clear();
        Report("[DIAG] squad sync peers cleared: the lobby, the session or this machine's role in it"
            + " changed, so every peer is fresh again.");
    }

    /// <summary>
    /// Lookups of 0 are skipped; if several peers claim IsMaster, the last one listed wins, and a
    /// local host overrides them all.
    /// </summary>
    internal void SetRoster(IEnumerable<SquadPeer> peers, bool localIsMaster)
    {
        Peers.Clear();
        ulong master = 0;
        if (peers != null)
        {
            foreach (SquadPeer peer in peers)
            {
                if (peer.Lookup == 0) continue;
                Peers.Add(peer);
                if (peer.IsMaster) master = peer.Lookup;
            }
        }

        if (_local != 0 && localIsMaster) master = _local;
        // A client that has not yet identified a host still uses the placeholder 1 rather than 0,
        // so a later roster naming the real host differs from it and triggers the authority reset
        // below, and HostAnswered never sees 0 as a host.
        if (!localIsMaster && master == 0) master = 1;

        // A change of authority invalidates every cached row and the squad total, since they were
        // described by the previous host.
        if (master != _master)
        {
            _master = master;
            Cache.Clear();
            _squadTotal = null;
            _squadTotalPartial = false;
            Handshake.Reset();
            Report("[DIAG] squad sync authority: this machine is " + (localIsMaster ? "the host" : "a client")
                + ", and the host is peer=" + master + "; every row the previous authority described has been dropped.");
        }

        _localIsMaster = localIsMaster;
        // Prune must run after Peers is rebuilt, because it compares the known list against the
        // new roster.
        Prune();
    }

    /// <summary>
    /// Known mirrors the roster seen on the previous call, so departures are found by set
    /// difference; it is walked backwards so RemoveAt does not skip entries.
    /// </summary>
    private void Prune()
    {
        bool removedSquadMetric = false;
        for (int i = Known.Count - 1; i >= 0; i--)
        {
            ulong lookup = Known[i];
            bool present = false;
            foreach (SquadPeer peer in Peers)
            {
                if (peer.Lookup == lookup)
                {
                    present = true;
                    break;
                }
            }
            if (present) continue;

            Known.RemoveAt(i);
            Handshake.Forget(lookup);
            Discovery.Forget(lookup);

            // A peer that is no longer in the roster is forgotten entirely: its handshake state, its
            // discovery evidence and its cached row all go, so a departed lookup cannot be rendered as a live row.
            bool hadRow = Cache.Has(lookup);
            Cache.Remove(lookup);
            removedSquadMetric |= hadRow;
            Report("[DIAG] squad roster departed: lookup=" + lookup + "; cachedRowRemoved="
                + hadRow.ToString().ToLowerInvariant() + "; handshake state removed.");
        }

        // A departing peer may have been the one that supplied the squad ENEMY DAMAGE figure, and whatever
        // supplies it now must be recomputed from what the cache holds rather than left at a value that no
        // longer corresponds to any cached row.
        if (removedSquadMetric)
        {
            if (Cache.TryGetSquadTotal(out double total, out bool partial))
            {
                _squadTotal = total;
                _squadTotalPartial = partial;
            }
            else
            {
                _squadTotal = null;
            }
        }

        foreach (SquadPeer peer in Peers)
        {
            bool known = false;
            foreach (ulong lookup in Known)
            {
                if (lookup == peer.Lookup)
                {
                    known = true;
                    break;
                }
            }

            if (!known) Known.Add(peer.Lookup);
        }
    }

    private bool TryPeer(ulong lookup, out SquadPeer peer)
    {
        foreach (SquadPeer candidate in Peers)
        {
            if (candidate.Lookup != lookup) continue;
            peer = candidate;
            return true;
        }

        peer = default;
        return false;
    }

    /// <summary>
    /// Hellos are evaluated on every call; rows go out at most once per SnapshotSeconds, e.g. a
    /// call at 4.2 after one at 3.5 that set the next time to 4.5 returns hellos only.
    /// </summary>
    internal List<SquadSend> Tick(float now, IReadOnlyList<CombatPlayer> measured)
    {
        var sends = new List<SquadSend>();

        // Hellos are not paced to once a second; they follow the handshake's own schedule, and they are
        // governed by discovery, so a peer with no evidence of speaking this build receives none.
        int withheld = 0;
        foreach (SquadPeer peer in Peers)
        {
            if (!peer.IsHuman || peer.IsLocal) continue;
            if (!Discovery.MaySend(peer.Lookup))
            {
                withheld++;
                continue;
            }

            if (Handshake.ShouldGreet(peer.Lookup, now))
                sends.Add(new SquadSend(SquadSendKind.Hello, peer.Lookup, default, _generation));
        }

        // Reported when the count changes, because peers arrive and depart while the expedition is in progress.
        if (withheld != _withheldPeers)
        {
            _withheldPeers = withheld;
            Report("[DIAG] squad sync discovery: " + withheld + " of " + HumanPeers + " human peer(s)"
                + " are being sent nothing at all - no hello, no row - because this machine holds no"
                + " evidence that they run this build. A peer is spoken to when its lookup is named in"
                + " AllowlistedPeers, or after it has itself sent this machine a packet of this build's"
                + " protocol; a machine that runs no mod never produces one, and nothing is sent to find out.");
        }

        if (now < _nextSnapshot) return sends;
        // Pacing is set from the current call rather than the previous deadline, so a late call
        // shifts later sends instead of bursting to catch up.
        _nextSnapshot = now + SnapshotSeconds;

        CombatPlayer local = Find(measured, _local);
        foreach (SquadPeer peer in Peers)
        {
            if (!peer.IsHuman || peer.IsLocal || !Discovery.MaySend(peer.Lookup)) continue;

            // A host sends every measured roster member's row to each peer; a client sends only
            // its own row, with no squad total, and sends nothing while it has no measured row for
            // itself.
            if (_localIsMaster)
            {
                HostRows(measured, peer.Lookup, sends);
            }
            else if (local != null)
            {
                sends.Add(new SquadSend(SquadSendKind.Snapshot, peer.Lookup,
                    SyncProtocol.Capture(local, _primarySlot, _specialSlot, _classSlot, _meleeSlot,
                        0, squadTotalKnown: false, squadTotalPartial: false), _generation));
            }
        }

        return sends;
    }

    public int HumanPeers
    {
        get
        {
            int count = 0;
            foreach (SquadPeer peer in Peers)
            {
                if (peer.IsHuman && !peer.IsLocal) count++;
            }

            return count;
        }
    }

    public int EverAnsweredPeers
    {
        get
        {
            int count = 0;
            foreach (SquadPeer peer in Peers)
            {
                if (peer.IsHuman && !peer.IsLocal && Handshake.EverAnswered(peer.Lookup)) count++;
            }

            return count;
        }
    }

    private void HostRows(IReadOnlyList<CombatPlayer> measured, ulong target, List<SquadSend> sends)
    {
        // Negative per-player enemy damage is clamped to 0 before summing, e.g. rows of 120, -5
        // and 30 give 150.
        double squadEnemyDamage = 0;
        for (int i = 0; measured != null && i < measured.Count; i++)
            squadEnemyDamage += Math.Max(0d, measured[i].Total.EnemyDamage);

        // The squad total is only complete when every roster member has a measured row on this machine.
        // When any of them is missing, the figure is flagged partial on the packet itself rather than
        // being left for the receiver to infer. It is deliberately not gated on AnyPeerAnswered.
        bool partial = !RosterCoversAll(measured);

        foreach (SquadPeer peer in Peers)
        {
            // A roster member without a measured row on the host is left out of the packet rather
            // than sent empty.
            if (peer.Lookup == 0) continue;
            CombatPlayer row = Find(measured, peer.Lookup);
            if (row == null) continue;

            SyncSnapshot snapshot = SyncProtocol.Capture(row, _primarySlot, _specialSlot, _classSlot, _meleeSlot,
                squadEnemyDamage, squadTotalKnown: true, squadTotalPartial: partial);

            // For a player whose own client is running the mod, its own capture is preferred over the
            // host's reading of the same numbers.
            if (Cache.TryGet(peer.Lookup, out SyncSnapshot fromOwner))
                snapshot = CombatMerge.PreferClientOwned(snapshot, fromOwner);

            sends.Add(new SquadSend(SquadSendKind.Snapshot, target, snapshot, _generation));
        }
    }

    private bool RosterCoversAll(IReadOnlyList<CombatPlayer> measured)
    {
        foreach (SquadPeer peer in Peers)
        {
            if (peer.Lookup == 0) continue;
            if (Find(measured, peer.Lookup) == null) return false;
        }

        return true;
    }

    private static CombatPlayer Find(IReadOnlyList<CombatPlayer> rows, ulong lookup)
    {
        for (int i = 0; rows != null && i < rows.Count; i++)
        {
            if (rows[i] != null && rows[i].Lookup == lookup) return rows[i];
        }

        return null;
    }

    internal SquadDecision OnHello(ulong sender, uint generation, float now, out bool answer,
        bool deferrable = true)
    {
        answer = false;
        if (sender == 0 || sender == _local)
            return Refuse("hello", "a hello from nobody, or an echo of this machine's own packet", sender, generation);
        if (!TryPeer(sender, out _))
        {
            // A hello from a lookup outside the roster is held for a short while; a repeat of the same
            // generation already waiting refreshes the one entry instead.
            if (deferrable) DeferHello(sender, generation, now);
            return Refuse("hello", "the sender is not in this squad's roster", sender, generation);
        }

        if (Discovery.NoteInbound(sender))
            Report("[DIAG] squad sync discovery: peer=" + sender + " proved it runs this build by sending"
                + " this machine a hello; it may now be answered and sent to, without this machine having"
                + " probed for it.");

        // Contact is recorded before the run check, so even a stale hello counts as the peer being
        // heard.
        Handshake.Heard(sender, now);
        // Adoption ordered before the reply: once a remote restart is observed, every value cached for
        // that peer is invalid, and a host restart drops every row the host described.
        if (!Handshake.AcceptsFrom(sender, generation, now, out bool restarted))
            return Refuse("hello", Handshake.DescribeStale(sender), sender, generation);
        if (restarted)
        {
            // The host restarting clears every row because all of them came from it; any other
            // peer restarting removes only its own row, and the squad total is then rebuilt from
            // what the cache still holds.
            bool hostRestart = sender == _master && sender != _local;
            if (hostRestart)
            {
                Cache.Clear();
                _squadTotal = null;
                _squadTotalPartial = false;
            }
            else
            {
                Cache.Remove(sender);
                if (Cache.TryGetSquadTotal(out double fromHost, out bool fromHostPartial))
                {
                    _squadTotal = fromHost;
                    _squadTotalPartial = fromHostPartial;
                }
                else
                {
                    _squadTotal = null;
                }
            }

            Report("[DIAG] squad sync cache cleared before accepting Hello-first run recovery: peer="
                + sender + "; hostRestart=" + hostRestart.ToString().ToLowerInvariant()
                + "; affectedRow=" + (hostRestart ? "all host snapshots" : "the restarted peer") + ".");
        }

        // The reply decision is made only after any restart has been adopted and stale rows
        // cleared.
        answer = Handshake.ShouldAnswer(sender, now);
        return Accept("hello", restarted
            ? "the sender restarted, its stale cached row was cleared, and its run counter is adopted"
            : "the peer speaks this protocol and is answered", sender, generation);
    }

    internal SquadDecision OnSnapshot(ulong sender, uint generation, in SyncSnapshot snapshot, float now)
    {
        if (sender == 0 || sender == _local)
            return Refuse("snapshot", "a row from nobody, or an echo of this machine's own packet", sender, generation);
        if (!TryPeer(sender, out SquadPeer senderPeer))
            return Refuse("snapshot", "the sender is not in this squad's roster", sender, generation);

        // A row is evidence of the same kind as a hello: both prove the sender runs this build.
        if (Discovery.NoteInbound(sender))
            Report("[DIAG] squad sync discovery: peer=" + sender + " proved it runs this build by sending"
                + " this machine a row; it may now be answered and sent to, without this machine having"
                + " probed for it.");

        if (snapshot.Owner == 0)
            return Refuse("snapshot", "the row describes no player", sender, generation);

        // A peer's row is honoured for ONE player and ONE player only: its own. The host publishes rows for
        // the whole squad, but a peer that relays another peer's counters is indistinguishable from a peer
        // that lies about its own, and would let any member overwrite anyone else's figures by naming a
        // different owner. Rows received from peers about other players are therefore refused outright, and
        // so is any row about a player who is not in the roster at all.
        if (!TryPeer(snapshot.Owner, out _))
            return Refuse("snapshot", "the row describes a player outside the current squad roster", sender, generation);
        // Rows from the host may name any roster member; the sender is treated as host either by
        // its roster flag or by matching the current authority.
        bool ownerless = senderPeer.IsMaster || (sender == _master && sender != _local);
        if (!ownerless && snapshot.Owner != sender)
            return Refuse("snapshot", "a row about another player from a peer that is not the host",
                sender, generation);

        Handshake.Heard(sender, now);
        if (!Handshake.AcceptsFrom(sender, generation, now, out bool restarted))
            return Refuse("snapshot", Handshake.DescribeStale(sender), sender, generation);

        // The cache can still refuse a row from an older run for that owner even after the
        // sender's run counter was accepted.
        if (!Cache.Store(snapshot.Owner, generation, in snapshot, ownerless, restarted))
            return Refuse("snapshot", "a row from an older run than the one already held for that player",
                sender, generation);

        // The squad ENEMY DAMAGE figure is a fact ABOUT the squad, not about any one row, and only the
        // host's packet may carry it.
        if (ownerless && snapshot.Has(SyncFlags.SquadDamageKnown))
        {
            _squadTotal = snapshot.SquadEnemyDamage;
            _squadTotalPartial = snapshot.Has(SyncFlags.SquadDamagePartial);
        }
        return Accept("snapshot", (restarted
            ? "the sender restarted and its run counter began again, so the counter it insists on is adopted"
            : "the row is cached for display")
                + (snapshot.Owner == _local ? "; it describes this machine's own row, which keeps its own"
                    + " exact counters" : ""),
            sender, generation);
    }

    internal void OnPeerIncompatible(ulong sender)
    {
        if (sender == 0) return;
        // Set for the peer and nothing else, so discovery stops for that peer rather than for this machine.
        if (!Discovery.NoteIncompatible(sender)) return;
        Report("[DIAG] squad sync discovery: peer=" + sender + " speaks another protocol version, so"
            + " nothing further is sent to it - not a hello and not a row - until it comes back speaking"
            + " this build's protocol.");
    }

    private SquadDecision Accept(string what, string reason, ulong sender, uint generation)
        => Publish(what, new SquadDecision(true, reason, sender, generation, _generation));

    private SquadDecision Refuse(string what, string reason, ulong sender, uint generation)
        => Publish(what, new SquadDecision(false, reason, sender, generation, _generation));

    /// <summary>
    /// A failing Report handler is swallowed so logging can never change the accept or refuse
    /// decision returned to the caller.
    /// </summary>
    private SquadDecision Publish(string what, SquadDecision decision)
    {
        try
        {
            Report(decision.Line(what));
        }
        catch (Exception)
        {
        }

        return decision;
    }

    internal List<CombatPlayer> Project(IReadOnlyList<CombatPlayer> measured, ulong local)
    {
        var result = new List<CombatPlayer>();
        for (int i = 0; measured != null && i < measured.Count; i++)
        {
            CombatPlayer row = CombatMerge.Project(measured[i]);
            if (row != null) result.Add(row);
        }

        // A remote owner may be unmeasured on this machine while its packet arrives.  Its cached snapshot is
        // the complete row, so that packet can publish the owner before the next SNet slot pass sees it.
        foreach (ulong owner in Cache.Owners)
        {
            // Cached owners with no measured row get a placeholder that sorts last via
            // int.MaxValue and has an empty name until the merge fills it.
            if (!Contains(result, owner))
                result.Add(new CombatPlayer(owner) { DisplaySlot = int.MaxValue, Name = string.Empty, StatisticsAvailable = true });
        }

        // Remote snapshots are applied after placeholders are added, so both measured and
        // cached-only rows receive the merge.
        foreach (CombatPlayer row in result)
        {
            if (Cache.TryGet(row.Lookup, out SyncSnapshot snapshot))
                CombatMerge.ApplyRemote(row, in snapshot, _primarySlot, _specialSlot, _classSlot, _meleeSlot, local);
        }

        return result;
    }

    private static bool Contains(List<CombatPlayer> rows, ulong lookup)
    {
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].Lookup == lookup) return true;
        return false;
    }
}
