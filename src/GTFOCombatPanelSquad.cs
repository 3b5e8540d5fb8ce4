using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// The trade itself: who may speak, how a packet is graded on arrival, and what is sent each tick.
///
/// It owns no game objects and makes no network call - Tick hands back the packets it wants sent.
/// </summary>
internal sealed class SquadExchange
{
    /// <summary>How often a row goes on the wire when it has nothing new to say.</summary>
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
    /// <summary>
    /// Counting starts at 1, because 0 is never a valid run.
    /// </summary>
    private uint _generation = 1;
    /// <summary>
    /// -1 means the withheld count has never been reported, so the first tick always sets it.
    /// </summary>
    private int _withheldPeers = -1;
    /// <summary>
    /// NaN means no late-greeting deadline is anchored yet.
    /// </summary>
    private float _lateHelloDue = float.NaN;
    private readonly HandshakePolicy _handshake = new();
    private readonly SnapshotCache _cache = new();
    private readonly SquadCapability _discovery = new();
    private readonly List<SquadPeer> _peers = new();
    private readonly List<ulong> _known = new();

    /// <summary>Where every acceptance, refusal and discovery line is published.</summary>
    public Action<string> Report = _ => { };

    /// <summary>
    /// How long a hello from a sender not yet in the roster is kept, and how many are kept.
    ///
    /// A hello that lands before the roster lists its sender is re-examined on a later tick
    /// rather than lost. Measured from ReceivedAt, so an entry ages out; the count cap bounds
    /// the queue.
    /// </summary>
    public const float DeferredHelloSeconds = 3f;
    public const int MaxDeferredHellos = 8;

    private struct DeferredHello
    {
        public ulong Sender;
        public uint Generation;
        public float ReceivedAt;
    }

    public int DeferredHellos => _deferred.Count;
    private readonly List<DeferredHello> _deferred = new();

    internal void DeferHello(ulong sender, uint generation, float now)
    {
        // Hellos from nobody and echoes of this machine's own packet never enter the queue.
        if (sender == 0 || sender == _local) return;
        for (int i = 0; i < _deferred.Count; i++)
        {
            // Entries are keyed by sender and generation together. The same sender with a new
            // counter gets a second entry, not a refresh.
            if (_deferred[i].Sender == sender && _deferred[i].Generation == generation)
            {
                // A repeat refreshes the window rather than growing the queue.
                DeferredHello refreshed = _deferred[i];
                refreshed.ReceivedAt = now;
                _deferred[i] = refreshed;
                return;
            }
        }
        // When the queue is full, the oldest entry is evicted. The ninth distinct hello pushes out
        // the first, so the queue never exceeds MaxDeferredHellos.
        if (_deferred.Count >= MaxDeferredHellos) _deferred.RemoveAt(0);
        _deferred.Add(new DeferredHello { Sender = sender, Generation = generation, ReceivedAt = now });
    }

    /// <summary>
    /// Returns the oldest hello still inside its window. Expired entries ahead of it are removed on
    /// the way.
    /// </summary>
    internal bool TryTakeDeferredHello(float now, out ulong sender, out uint generation)
    {
        sender = 0;
        generation = 0;
        while (_deferred.Count > 0)
        {
            DeferredHello next = _deferred[0];
            _deferred.RemoveAt(0);
            // Stale heads are discarded while draining, not when queued. Received at 10.0 and
            // drained at 13.5 gives 3.5 > 3, so it is dropped. Exactly 3.0 is still kept, because
            // the test is strict.
            if (now - next.ReceivedAt > DeferredHelloSeconds) continue;
            sender = next.Sender;
            generation = next.Generation;
            return true;
        }
        return false;
    }

    /// <summary>
    /// How long a client waits before its one late hello to an unanswered host.
    ///
    /// Measured in seconds rather than in ticks, because the tick rate can be turned down in the
    /// settings.
    /// </summary>
    public const float LateHelloSeconds = 45f;

    /// <summary>
    /// The monotonic counter for the run this exchange is tracking. It starts at 1 and skips 0.
    /// </summary>
    public uint Generation => _generation;
    public int CachedRows => _cache.Count;
    /// <summary>
    /// This exposes the live list, which SetRoster clears and refills.
    /// </summary>
    public IReadOnlyList<SquadPeer> Roster => _peers;
    public double? SquadFromHost => _squadTotal;
    public SquadCapability Capability => _discovery;

    /// <summary>
    /// Gives the capability its allowlisted peers.
    /// </summary>
    internal void SetAllowlist(IEnumerable<ulong> lookups) => _discovery.SetAllowlist(lookups);

    /// <summary>
    /// How many peers were withheld by the capability policy the last time the count changed.
    /// </summary>
    public int WithheldPeers => _withheldPeers;
    /// <summary>
    /// The partial flag means something only while a total is held.
    /// </summary>
    public bool SquadFromHostPartial => _squadTotal is not null && _squadTotalPartial;
    public bool HostAnswered => _master != 0 && _handshake.IsAnswered(_master);
    public bool AnyPeerAnswered
    {
        get
        {
            foreach (SquadPeer peer in _peers)
            {
                if (peer.IsHuman && !peer.IsLocal && _handshake.IsAnswered(peer.Lookup)) return true;
            }
            return false;
        }
    }

    internal void Configure(ulong local, int primarySlot, int specialSlot, int classSlot, int meleeSlot)
    {
        _local = local;
        _primarySlot = primarySlot;
        _specialSlot = specialSlot;
        _classSlot = classSlot;
        _meleeSlot = meleeSlot;
    }

    /// <summary>For tests.</summary>
    internal bool HasSnapshot(ulong lookup) => _cache.Has(lookup);
    internal uint GenerationOf(ulong lookup) => _handshake.GenerationOf(lookup);

    /// <summary>Called when the expedition ends: the next one starts its rows from zero.</summary>
    internal void ResetForExpedition()
    {
        _cache.Clear();
        _squadTotal = null;
        _squadTotalPartial = false;
        _handshake.Reset();
        // An expedition reset clears probe counts only. Evidence, _known, the snapshot schedule
        // and the withheld count survive, whereas ResetPeers clears them.
        _discovery.ResetProbes();
        _lateHelloDue = float.NaN;
        _deferred.Clear();
        // The run counter moves on rather than starting again.
        _generation++;
        // The counter is a uint, so after 4294967295 the increment wraps to 0. That value is
        // skipped, so a live run is never numbered 0.
        if (_generation == 0) _generation = 1;
        Report($"[DIAG] squad sync run counter: this machine's run is now generation={_generation}; "
            + "every figure held for another player described the run that just ended and has been dropped.");
    }

    /// <summary>Called when the roster or the session changes: every peer is fresh, but the run counter is kept.</summary>
    internal void ResetPeers()
    {
        _cache.Clear();
        _squadTotal = null;
        _squadTotalPartial = false;
        _handshake.Reset();
        // With _known emptied, the next Prune re-adds every roster peer and reports no departures.
        _known.Clear();
        _nextSnapshot = 0f;
        _discovery.ResetEvidence();
        _withheldPeers = -1;
        _lateHelloDue = float.NaN;
        _deferred.Clear();
        Report("[DIAG] squad sync peers cleared: the lobby, the session or this machine's role "
            + "in it changed, so every peer is fresh again.");
    }

    /// <summary>
    /// Takes the roster read from the lobby and notices who the host is.
    ///
    /// Two sources, in order: the roster's own master flag, and this machine being the lobby host.
    /// If the host changes, every row that depended on the previous authority is dropped.
    /// </summary>
    internal void SetRoster(IEnumerable<SquadPeer> peers, bool localIsMaster)
    {
        _peers.Clear();
        ulong master = 0;
        if (peers != null)
        {
            foreach (SquadPeer peer in peers)
            {
                if (peer.Lookup == 0) continue;
                _peers.Add(peer);
                // If several entries are flagged master, the last one wins. A local host then
                // overrides all of them.
                if (peer.IsMaster) master = peer.Lookup;
            }
        }
        if (_local != 0 && localIsMaster) master = _local;
        // A client that has not been told who the host is still records that a host exists.
        if (!localIsMaster && master == 0) master = 1;

        // Rows, the squad total and handshake state all came from the previous authority, so they
        // are dropped whenever the resolved host changes, including a change to or from the
        // placeholder.
        if (master != _master)
        {
            _master = master;
            _cache.Clear();
            _squadTotal = null;
            _squadTotalPartial = false;
            _handshake.Reset();
            Report("[DIAG] squad sync authority: this machine is "
                + (localIsMaster ? "the host" : "a client")
                + ", and the host is peer=" + master
                + "; every row the previous authority described has been dropped.");
        }

        // This is assigned after the authority check. The report above uses the argument, not this
        // field.
        _localIsMaster = localIsMaster;
        Prune();
    }

    private void Prune()
    {
        bool removedAnyRow = false;
        // The walk runs backwards because entries are removed by index during it.
        for (int i = _known.Count - 1; i >= 0; i--)
        {
            ulong lookup = _known[i];
            bool stillPresent = false;
            foreach (SquadPeer peer in _peers)
            {
                if (peer.Lookup == lookup) { stillPresent = true; break; }
            }
            if (stillPresent) continue;
            _known.RemoveAt(i);
            _handshake.Forget(lookup);
            _discovery.Forget(lookup);
            bool removedRow = _cache.Has(lookup);
            _cache.Remove(lookup);
            // This is set when any departing peer had a cached row, whatever that peer's role was.
            removedAnyRow |= removedRow;
            Report($"[DIAG] squad roster departed: lookup={lookup}; cachedRowRemoved={removedRow.ToString().ToLowerInvariant()}; handshake state removed.");
        }
        // If a cached row has gone, the squad total is recomputed from what is left rather than
        // holding a number we can no longer attribute to anyone's measurement.
        if (removedAnyRow)
        {
            if (_cache.TryGetSquadTotal(out double total, out bool partial))
            {
                _squadTotal = total;
                _squadTotalPartial = partial;
            }
            else
            {
                // The partial flag is left as it was. SquadFromHostPartial reports false whenever
                // the total is null.
                _squadTotal = null;
            }
        }
        // New peers are added to _known only after departures are handled. A peer is reported as
        // departed only if an earlier roster listed it.
        foreach (SquadPeer peer in _peers)
        {
            bool present = false;
            foreach (ulong known in _known)
            {
                if (known == peer.Lookup) { present = true; break; }
            }
            if (!present) _known.Add(peer.Lookup);
        }
    }

    private bool TryPeer(ulong lookup, out SquadPeer peer)
    {
        foreach (SquadPeer candidate in _peers)
        {
            if (candidate.Lookup == lookup) { peer = candidate; return true; }
        }
        peer = default;
        return false;
    }

    /// <summary>
    /// Decides what to send this tick and returns it.
    ///
    /// No network object and no clock reaches this method - it decides, and the caller puts.
    /// </summary>
    internal List<SquadSend> Tick(float now, IReadOnlyList<CombatPlayer> measured)
    {
        List<SquadSend> sends = new();
        // A peer withheld by the capability policy is sent nothing at all - no hello and no row -
        // because every packet a machine without this mod receives is one error line in its log.
        int withheld = 0;
        int probed = 0;
        foreach (SquadPeer peer in _peers)
        {
            if (!peer.IsHuman || peer.IsLocal) continue;
            SquadEvidence evidence = _discovery.EvidenceOf(peer.Lookup);
            if (evidence == SquadEvidence.Withheld)
            {
                withheld++;
                continue;
            }
            if (evidence == SquadEvidence.Probe) probed++;
            if (_handshake.ShouldGreet(peer.Lookup, now))
            {
                // The hello is sent whether or not NoteProbeSent returns true. A true result only
                // triggers the report.
                if (evidence == SquadEvidence.Probe
                    && _discovery.NoteProbeSent(peer.Lookup))
                {
                    Report($"[DIAG] squad sync discovery: peer={peer.Lookup} has now been sent "
                        + "all 3 greeting packet(s) this machine sends it "
                        + "without proof; it is sent nothing more - no greeting and no row - until "
                        + "it answers, a new expedition starts or its seat changes hands. Each of "
                        + "those packets is one error line in that machine's own GTFO-API log when "
                        + "it runs no mod, which is why the probe is bounded.");
                }
                // A hello carries no row, only this machine's run counter.
                sends.Add(new SquadSend(SquadSendKind.Hello, peer.Lookup, default, _generation));
            }
        }
        // Because the count starts at -1, the first tick always differs and sets it. After that, a
        // report is written only when the count changes.
        if (withheld != _withheldPeers)
        {
            _withheldPeers = withheld;
            // With no human peers the count is still stored, but nothing is reported.
            if (HumanPeers > 0)
            {
                Report($"[DIAG] squad sync discovery: {withheld} of {HumanPeers} human peer(s) are being sent nothing at all - no hello, no row - while {probed} are inside the bounded probe of 3 greeting packet(s) each and receive no row until they answer. A peer is spoken to when its lookup is named in AllowlistedPeers, or after it has itself sent this machine a packet of this build's protocol; a machine that runs no mod never produces one, and answers every packet it does receive with one GTFO-API error line in its own log, which is why the probe is bounded rather than open.");
            }
        }

        // One late hello to a host that has still not answered after its bounded probe was spent.
        // It carries no row and is sent at most once per expedition.
        if (LateHelloDue(now) && ClientHost(out ulong host) && !_handshake.IsAnswered(host)
            && _discovery.ProbesSent(host) >= SquadCapability.ProbeBudget
            && _discovery.NoteLateProbe(host))
        {
            // NoteLateProbe is evaluated last, so it is reached only when the late greeting is
            // due, the host is a real unanswered roster peer, and at least 3 probes went to it.
            sends.Add(new SquadSend(SquadSendKind.Hello, host, default, _generation));
            Report($"[DIAG] squad sync discovery: host={host} has still not answered although this "
                + "machine's bounded probe for it was spent at the start of this expedition, so one "
                + "late greeting is sent to it now - the 1 late greeting "
                + "a host costs per expedition. It is one packet on this build's own channel rotation, "
                + "it carries no row, and nothing else changes: an unproven peer is still sent no data, "
                + "the total a host can ever cost stays 4 packets, "
                + "and an answer - not this greeting - is what makes it a peer this machine can read. "
                + "This machine's own log can say only that no usable host data has arrived; it cannot "
                + "say which build the host runs.");
        }

        // Hellos above are decided every tick, but rows go out at most once per SnapshotSeconds.
        // ResetPeers sets the deadline to 0, so the first tick after it sends rows at once.
        if (now < _nextSnapshot) return sends;
        // The deadline is measured from this tick, not the previous one. A tick at 12.3 makes the
        // next rows due at 13.3, so a slow tick shifts the schedule rather than causing a burst.
        _nextSnapshot = now + SnapshotSeconds;

        CombatPlayer? self = Find(measured, _local);
        foreach (SquadPeer peer in _peers)
        {
            // Probed peers receive hellos but never rows. Only proven or allowlisted peers carry
            // data.
            if (!peer.IsHuman || peer.IsLocal || !CarriesRows(_discovery.EvidenceOf(peer.Lookup))) continue;
            if (_localIsMaster)
            {
                // A host sends every measured roster row to each peer. With 3 peers and 4 measured
                // rows, that is 12 snapshot packets plus any pack-kind packets.
                HostRows(measured, peer.Lookup, sends);
                continue;
            }
            // A client sends only its own row.
            if (self is null) continue;
            sends.Add(new SquadSend(SquadSendKind.Snapshot, peer.Lookup,
                SyncProtocol.Capture(self, _primarySlot, _specialSlot, _classSlot, _meleeSlot, 0d, false, false),
                _generation));

            // The pack kinds ride as a second, optional packet, for this machine's own row only.
            if (SyncProtocol.TryCaptureSupplyKinds(self, out SyncProtocol.SupplyKinds kinds))
            {
                sends.Add(SquadSend.OfSupplyKinds(peer.Lookup, kinds, _generation));
            }
        }
        return sends;
    }

    private static bool CarriesRows(SquadEvidence evidence)
    {
        return evidence == SquadEvidence.Proven || evidence == SquadEvidence.Allowlisted;
    }

    private bool LateHelloDue(float now)
    {
        // A NaN or infinite clock never anchors or fires the late greeting.
        if (!float.IsFinite(now)) return false;
        // Anchored at the first tick rather than at zero, so the late hello comes
        // LateHelloSeconds after this machine started ticking.
        if (float.IsNaN(_lateHelloDue)) _lateHelloDue = now + LateHelloSeconds;
        return now >= _lateHelloDue;
    }

    private bool ClientHost(out ulong host)
    {
        host = 0;
        // A host, an unknown host, or a host that is this machine gets no late greeting.
        if (_localIsMaster || _master == 0 || _master == _local) return false;
        // A placeholder host names no peer in the roster, so no probe is spent on it.
        if (!TryPeer(_master, out SquadPeer peer)) return false;
        if (!peer.IsHuman || peer.IsLocal) return false;
        host = _master;
        return true;
    }

    /// <summary>How many human peers other than this machine are in the roster.</summary>
    public int HumanPeers
    {
        get
        {
            int count = 0;
            foreach (SquadPeer peer in _peers) if (peer.IsHuman && !peer.IsLocal) count++;
            return count;
        }
    }

    /// <summary>How many of those have ever answered.</summary>
    public int EverAnsweredPeers
    {
        get
        {
            int count = 0;
            foreach (SquadPeer peer in _peers)
            {
                if (peer.IsHuman && !peer.IsLocal && _handshake.EverAnswered(peer.Lookup)) count++;
            }
            return count;
        }
    }

    private void HostRows(IReadOnlyList<CombatPlayer> measured, ulong target, List<SquadSend> sends)
    {
        double enemyTotal = 0d;
        // Negative damage is clamped out. Rows of 120, -5 and 30 give 150.
        for (int i = 0; measured is not null && i < measured.Count; i++)
            enemyTotal += Math.Max(0d, measured[i].Total.EnemyDamage);
        // The squad total is only complete when every roster member is also measured. A roster
        // entry that has not spawned contributes none of its damage, so the total is marked partial.
        bool partial = !RosterCoversAll(measured);

        foreach (SquadPeer peer in _peers)
        {
            if (peer.Lookup == 0) continue;
            CombatPlayer? row = Find(measured, peer.Lookup);
            if (row is null) continue;
            SyncSnapshot snap = SyncProtocol.Capture(row, _primarySlot, _specialSlot, _classSlot, _meleeSlot,
                enemyTotal, squadDamageKnown: true, squadDamagePartial: partial);
            // Prefer the fields the client measured itself, taken from the row it sent.
            if (_cache.TryGet(peer.Lookup, out SyncSnapshot existing)) snap = CombatMerge.PreferClientOwned(in snap, in existing);
            // Every target gets every measured row, including the row about the target itself.
            sends.Add(new SquadSend(SquadSendKind.Snapshot, target, in snap, _generation));

            if (SyncProtocol.TryCaptureSupplyKinds(row, out SyncProtocol.SupplyKinds kinds))
            {
                sends.Add(SquadSend.OfSupplyKinds(target, in kinds, _generation));
            }
        }
    }

    private bool RosterCoversAll(IReadOnlyList<CombatPlayer> measured)
    {
        foreach (SquadPeer peer in _peers)
        {
            if (peer.Lookup == 0) continue;
            if (Find(measured, peer.Lookup) is null) return false;
        }
        return true;
    }

    private static CombatPlayer? Find(IReadOnlyList<CombatPlayer>? rows, ulong lookup)
    {
        for (int i = 0; rows is not null && i < rows.Count; i++)
        {
            if (rows[i] is not null && rows[i].Lookup == lookup) return rows[i];
        }
        return null;
    }

    // ------------------------------------------------------------------ receive side

    /// <summary>
    /// Handles one hello and says what was done with it.
    ///
    /// The caller decides how to send the answer; this method only decides whether there is one.
    /// </summary>
    internal SquadDecision OnHello(ulong sender, uint generation, float now, out bool answer, bool deferrable = true)
    {
        answer = false;
        // Neither case creates handshake state or a queue entry.
        if (sender == 0 || sender == _local) return Refuse("hello", "a hello from nobody, or an echo of this machine's own packet", sender, generation);

        // A sender outside the roster is not answered and earns no handshake state; its hello
        // waits in the deferred queue in case the roster catches up.
        if (!TryPeer(sender, out _))
        {
            // A hello that is being taken BECAUSE it waited in the queue must not be queued once
            // more, or every peer refused on a later drain lands back here in a fresh message and
            // waits out the whole window again.
            if (deferrable) DeferHello(sender, generation, now);
            return Refuse("hello", "the sender is not in this squad's roster", sender, generation);
        }
        // Proof is recorded before the run counter is checked, so even a hello later refused as
        // stale marks the sender as running this build. A sender outside the roster cannot get
        // this far.
        if (_discovery.NoteInbound(sender))
        {
            Report($"[DIAG] squad sync discovery: peer={sender} proved it runs this build by sending "
                + "this machine a hello; it may now be answered and sent to, without this machine having "
                + "probed for it.");
        }
        // The sender is marked heard before its counter is judged, so a refused hello still counts
        // as contact.
        _handshake.Heard(sender, now);
        if (!_handshake.AcceptsFrom(sender, generation, now, out bool restarted))
            return Refuse("hello", _handshake.DescribeStale(sender), sender, generation);
        // A greeting may carry a next-run counter but no row. If it reveals a restart, the
        // sender's old rows are dropped first.
        if (restarted) ForgetRestartedRun(sender);

        answer = _handshake.ShouldAnswer(sender, now);
        return Accept("hello", restarted ? "the sender restarted, its stale cached row was cleared, and its run counter is adopted"
            : "the peer speaks this protocol and is answered", sender, generation);
    }

    /// <summary>The sender is doing it again: nothing it was ever measured for is still true.</summary>
    private void ForgetRestartedRun(ulong sender)
    {
        // A host's rows describe every player, so a host restart empties the whole cache. A
        // client's restart drops only its own row.
        bool host = sender == _master && sender != _local;
        if (host)
        {
            _cache.Clear();
            _squadTotal = null;
            _squadTotalPartial = false;
        }
        else
        {
            _cache.Remove(sender);
            // The squad total is rebuilt from the rows that remain. If none can supply it, the
            // total becomes unknown.
            if (_cache.TryGetSquadTotal(out double total, out bool partial))
            {
                _squadTotal = total;
                _squadTotalPartial = partial;
            }
            else
            {
                _squadTotal = null;
            }
        }
        Report($"[DIAG] squad sync cache cleared before accepting run recovery: peer={sender}; "
            + $"hostRestart={host.ToString().ToLowerInvariant()}; affectedRow={(host ? "all host snapshots" : "the restarted peer")}.");
    }

    /// <summary>
    /// Accepts a row, or refuses it - and says which.
    ///
    /// It returns a decision rather than doing anything to the screen.
    /// </summary>
    internal SquadDecision OnSnapshot(ulong sender, uint generation, in SyncSnapshot snapshot, float now)
    {
        if (sender == 0 || sender == _local) return Refuse("snapshot", "a row from nobody, or an echo of this machine's own packet", sender, generation);
        // A row about another player is accepted only from that player or from the host.
        if (!TryPeer(sender, out SquadPeer senderPeer))
            return Refuse("snapshot", "the sender is not in this squad's roster", sender, generation);
        // As with a hello, proof is taken before the row's owner or counter is examined. A row
        // refused below still counts as proof.
        if (_discovery.NoteInbound(sender))
        {
            Report($"[DIAG] squad sync discovery: peer={sender} proved it runs this build by sending "
                + "this machine a row; it may now be answered and sent to, without this machine having "
                + "probed for it.");
        }
        // The owner checks come after the proof above, so a row naming no one still proves the
        // sender's build.
        if (snapshot.Owner == 0) return Refuse("snapshot", "the row describes no player", sender, generation);
        // The row must describe a member of the current squad.
        if (!TryPeer(snapshot.Owner, out _))
            return Refuse("snapshot", "the row describes a player outside the current squad roster", sender, generation);
        // && binds tighter than ||. The sender is an authority if the roster flags it as master,
        // or if it is the recorded master and not this machine.
        bool senderAuthority = senderPeer.IsMaster || sender == _master && sender != _local;
        if (!senderAuthority && snapshot.Owner != sender)
            return Refuse("snapshot", "a row about another player from a peer that is not the host", sender, generation);

        _handshake.Heard(sender, now);
        if (!_handshake.AcceptsFrom(sender, generation, now, out bool senderRestarted))
            return Refuse("snapshot", _handshake.DescribeStale(sender), sender, generation);

        // Only a row that passed every check above reaches the cache.
        if (!_cache.Store(snapshot.Owner, generation, in snapshot, senderAuthority, senderRestarted))
            return Refuse("snapshot", "a row from an older run than the one already held for that player",
                sender, generation);

        // Only an authority's row can move the squad total. A client's row is captured with total
        // 0 and master false.
        if (senderAuthority)
        {
            SyncSnapshot accepted = snapshot;
            // A host packet that named no squad total named the run without it. That absence is
            // not information and must not become "the host has lost the total".
            if (accepted.Has(SyncFlags.SquadDamageKnown))
            {
                _squadTotal = snapshot.SquadEnemyDamage;
                _squadTotalPartial = accepted.Has(SyncFlags.SquadDamagePartial);
            }
        }
        return Accept("snapshot",
            (senderRestarted ? "the sender restarted and its run counter began again, so the counter it insists on is adopted" : "the row is cached for display")
            + (snapshot.Owner == _local ? "; it describes this machine's own row, which keeps its own exact counters" : ""),
            sender, generation);
    }

    /// <summary>
    /// Accepts one player's pack kinds - or refuses them, and says which.
    ///
    /// Same discipline as <see cref="OnSnapshot"/>: sender-bound, checked against the roster and
    /// the run, and a split that does not add up is refused rather than displayed.
    /// </summary>
    internal SquadDecision OnSupplyKinds(ulong sender, uint generation, in SyncProtocol.SupplyKinds kinds,
        float now)
    {
        if (sender == 0 || sender == _local)
            return Refuse("supply kinds", "a split from nobody, or an echo of this machine's own packet", sender, generation);
        if (!TryPeer(sender, out SquadPeer senderPeer))
            return Refuse("supply kinds", "the sender is not in this squad's roster", sender, generation);
        // This machine measures its own row itself, so a split naming this machine is dropped
        // before it can reach the cache.
        if (kinds.Owner == _local)
            return Refuse("supply kinds", "the split describes this machine's own row, which this machine measures itself",
                sender, generation);
        // Sender-bound exactly like a row: a peer's own split, or a split about another player
        // from this squad's host.
        bool own = kinds.Owner == sender;
        bool senderAuthority = senderPeer.IsMaster || sender == _master && sender != _local;
        if (!own && !senderAuthority)
            return Refuse("supply kinds", "a split of another player's packs from a peer that does not own them",
                sender, generation);
        if (!TryPeer(kinds.Owner, out _))
            return Refuse("supply kinds", "the split describes a player outside the current squad roster",
                sender, generation);

        // A split whose parts do not add up to its claimed total is refused before it can prove
        // anything or touch the handshake.
        if (!kinds.IsUsable)
            return Refuse("supply kinds", "the split does not add up to the total it claims", sender, generation);

        // Unlike a hello or a row, a split proves the sender's build only after it has passed
        // every shape and authority check above. A split from a non-roster sender, or one that
        // does not add up, proves nothing.
        if (_discovery.NoteInbound(sender))
        {
            Report($"[DIAG] squad sync discovery: peer={sender} proved it runs this build by sending "
                + "this machine a split of a pack use.");
        }
        _handshake.Heard(sender, now);
        if (!_handshake.AcceptsFrom(sender, generation, now, out bool senderRestarted))
            return Refuse("supply kinds", _handshake.DescribeStale(sender), sender, generation);
        // A sender may print its next counter on a kind-only packet. Clear its old rows before
        // that survivor is recorded.
        if (senderRestarted) ForgetRestartedRun(sender);

        if (!_cache.StoreSupplyKinds(kinds.Owner, generation, in kinds, senderRestarted,
                fromOwner: own, senderIsHost: senderAuthority))
        {
            return Refuse("supply kinds", "a split from an older run than the one already held for that player",
                sender, generation);
        }
        return Accept("supply kinds", own
                ? "the split is cached and fills in that row's pack kinds"
                : "the host's split for that player is cached; the player's own block replaces it when it arrives",
            sender, generation);
    }

    /// <summary>Records that a peer speaks another protocol version: it is sent nothing further.</summary>
    internal void OnPeerIncompatible(ulong sender)
    {
        // The report is written only when NoteIncompatible returns true.
        if (sender == 0) return;
        if (!_discovery.NoteIncompatible(sender)) return;
        Report($"[DIAG] squad sync discovery: peer={sender} speaks another protocol version, so "
            + "nothing further is sent to it - not a hello and not a row - until it comes back "
            + "speaking this build's protocol.");
    }

    private SquadDecision Accept(string what, string reason, ulong sender, uint generation)
        => Publish(what, new SquadDecision(true, reason, sender, generation, _generation));

    private SquadDecision Refuse(string what, string reason, ulong sender, uint generation)
        => Publish(what, new SquadDecision(false, reason, sender, generation, _generation));

    /// <summary>
    /// Logs every acceptance and every refusal; a failure to log is never a reason to change
    /// what was decided.
    /// </summary>
    private SquadDecision Publish(string what, SquadDecision decision)
    {
        // An exception from Report is swallowed, so a throwing sink cannot alter or lose the
        // decision.
        try { Report(decision.Line(what)); } catch (System.Exception) { }
        return decision;
    }

    // ------------------------------------------------------------------ authority

    /// <summary>
    /// Whether this machine is the host of its own squad.
    /// </summary>
    internal bool RoleIsMaster => _localIsMaster;

    /// <summary>
    /// The roster to draw this frame, produced from the measured players and the cache, with the
    /// authority last assigned to this exchange.
    /// </summary>
    internal List<CombatPlayer> Project(IReadOnlyList<CombatPlayer> measured, ulong local)
        => Project(measured, local, _localIsMaster);

    /// <summary>
    /// Projects with the authority the CALLER established, rather than the one last assigned.
    /// </summary>
    internal List<CombatPlayer> Project(IReadOnlyList<CombatPlayer> measured, ulong local,
        bool localIsAuthority)
    {
        // `local` is the caller's own knowledge of which lookup is this machine's; 0 falls back to
        // the lookup this exchange was configured with.
        ulong localId = local != 0 ? local : _local;
        List<CombatPlayer> rows = new();
        for (int i = 0; measured is not null && i < measured.Count; i++)
        {
            CombatPlayer? row = measured[i];
            if (row is null) continue;
            // On a client, a measured team-mate with no cached row is not drawn. A host draws
            // every measured row.
            CombatPlayer? projected = SquadRowEligibility.Draws(
                row.Lookup == localId,
                _cache.Has(row.Lookup),
                localIsAuthority)
                    ? CombatMerge.Project(row)
                    : null;
            if (projected is not null) rows.Add(projected);
        }
        // A cached row whose player is not measured on this machine is still drawn, unnamed.
        foreach (ulong lookup in _cache.Owners)
        {
            if (Contains(rows, lookup)) continue;
            // Such a row has no name and takes the largest slot value.
            rows.Add(new CombatPlayer(lookup)
            {
                DisplaySlot = int.MaxValue,
                Name = string.Empty,
                StatisticsAvailable = true,
            });
        }

        // Cached snapshots and pack kinds are applied after every row exists, because there is
        // no row to attach them to before that.
        foreach (CombatPlayer row in rows)
        {
            if (_cache.TryGet(row.Lookup, out SyncSnapshot snapshot))
            {
                CombatMerge.ApplyRemote(row, in snapshot, _primarySlot, _specialSlot, _classSlot, _meleeSlot, localId);
            }
            // Pack kinds are applied whether or not a snapshot is cached. The own-row flag lets
            // the cache treat this machine's row apart from the others.
            _cache.TryApplySupplyKinds(row.Lookup, row.Impact, row.Lookup == localId);
        }
        return rows;
    }

    private static bool Contains(List<CombatPlayer> rows, ulong lookup)
    {
        for (int i = 0; i < rows.Count; i++) if (rows[i].Lookup == lookup) return true;
        return false;
    }
}

/// <summary>Whether a measured row is drawn in the projected roster.</summary>
public static class SquadRowEligibility
{
    public static bool Draws(bool ownRow, bool describedByThisRun, bool measuredByThisAuthority)
    {
        // Any one of the three conditions is enough to draw the row.
        return ownRow || describedByThisRun || measuredByThisAuthority;
    }
}
