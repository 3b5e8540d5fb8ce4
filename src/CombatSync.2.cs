/*
 * Joins this machine's combat measurements to the squad network exchange, so the panel can show
 * other players' rows next to its own. Register wires the SquadNet callbacks for hellos, snapshots
 * and protocol mismatches into the shared SquadExchange and binds the two sharing settings from
 * the configuration. Tick is called with the game state and a time: it drains queued inbound
 * packets, clears peer state when the session stops, rebuilds the roster, reapplies changed
 * settings and puts whatever Exchange.Tick returns on the wire. DisplayRows projects local and
 * received rows for rendering, and the Heard, SentTo and Confirmed sets only feed direction
 * diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static class CombatSync
{
    /// <summary>
    /// The single exchange that every handler here reads and writes; it holds received snapshots,
    /// the roster, the generation and the capability rules that decide who may be sent to.
    /// </summary>
    private static readonly SquadExchange Exchange = new();
    /// <summary>
    /// Peers already reported as speaking another protocol, so the warning and OnPeerIncompatible
    /// run once per peer until a session stop or expedition reset clears the set.
    /// </summary>
    private static readonly HashSet<ulong> Mismatched = new();
    /// <summary>
    /// Distinct diagnostic texts Line has already written; identical texts are logged once, and
    /// once 256 are stored nothing more is logged.
    /// </summary>
    private static readonly HashSet<string> ReportedSync = new();
    /// <summary>
    /// Set by Register and put back to false if arming throws, so a later Register call can try
    /// again; Tick does nothing past draining and binding while it is false.
    /// </summary>
    private static bool _armed;
    private static bool _wasMaster;
    private static eGameStateName _lastState = eGameStateName.NoState;
    private static bool _loggedUnarmed;
    private static bool _loggedSendError;
    private static bool _loggedOutbound;
    private static readonly LevelDiagnosticClock LevelClock = new();
    /// <summary>
    /// Accepted packets per peer in the current level, counted by Note; it is cleared when a new
    /// level phase starts, so the inbound warning is judged per level.
    /// </summary>
    private static readonly Dictionary<ulong, int> Heard = new();
    /// <summary>
    /// Peers this machine has sent a hello or snapshot to; Note uses it to decide whether a peer's
    /// later packet proves the outbound direction.
    /// </summary>
    private static readonly HashSet<ulong> SentTo = new();
    private static readonly HashSet<ulong> Confirmed = new();
    /// <summary>
    /// Refilled by SquadCapability.ParseAllowlist on each allowlist change and then handed to the
    /// exchange.
    /// </summary>
    private static readonly List<ulong> Allowlist = new();
    /// <summary>
    /// Starts true so that sharing with the slot list is the behaviour until a configuration value
    /// says otherwise.
    /// </summary>
    private static bool _share = true;
    private static ConfigEntry<string> _allowlistEntry;
    private static string _allowlistText;
    private static ConfigEntry<bool> _shareEntry;
    private static bool _shareApplied;
    /// <summary>
    /// Guard against re-entry, because ApplyShareMode and ApplyAllowlist call BindDiscoveryConfig,
    /// which calls both of them back.
    /// </summary>
    private static bool _binding;

    /// <summary>
    /// Fixed slot numbers passed to Exchange.Configure on every tick and on each expedition reset.
    /// </summary>
    private static int PrimarySlot => 1;
    private static int SpecialSlot => 2;
    private static int ClassSlot => 3;
    private static int MeleeSlot => 10;

    /// <summary>
    /// Returns 0 when reading Unity's clock throws, so the hello and snapshot handlers always get a
    /// time instead of an exception.
    /// </summary>
    private static float Now
    {
        get { try { return Time.realtimeSinceStartup; } catch { return 0f; } }
    }

    internal static bool HasSnapshot(ulong lookup) => Exchange.HasSnapshot(lookup);
    internal static uint Generation => Exchange.Generation;
    internal static uint GenerationOf(ulong lookup) => Exchange.GenerationOf(lookup);

    /// <summary>
    /// True on the host itself; on a client it becomes true only once the exchange records an
    /// answer from the host.
    /// </summary>
    internal static bool HostRunsMod => SNet.IsMaster || Exchange.HostAnswered;

    /// <summary>
    /// Null on the host, and null on a client that has neither a host figure nor any peer answer.
    /// Otherwise it sums this machine's displayed enemy damage, clamping negatives to 0, and
    /// returns the larger of that sum and the host figure; for example a host figure of 1200
    /// against a local sum of 1350 gives 1350.
    /// </summary>
    internal static double? SquadTotal
    {
        get
        {
            if (SNet.IsMaster) return null;
            double? host = Exchange.SquadFromHost;
            if (host == null && !Exchange.AnyPeerAnswered) return null;
            double own = 0;
            foreach (var r in DisplayRows()) own += Math.Max(0, r.Total.EnemyDamage);
            return host is double authoritative ? Math.Max(authoritative, own) : own;
        }
    }

    /// <summary>
    /// Does nothing when already armed; on failure it logs the first warning only and leaves the
    /// panel working from local data.
    /// </summary>
    internal static void Register()
    {
        if (_armed) return;
        _armed = true;
        try
        {
            Exchange.Report = Line;
            SquadNet.OnHello = OnHello;
            SquadNet.OnSnapshot = OnSnapshot;
            SquadNet.OnProtocolMismatch = OnProtocolMismatch;
            SquadNet.MaySend = MayBeSpokenTo;
            BindDiscoveryConfig();
            bool bound = SquadNet.TryBindApi();
            Plugin.Logger.LogInfo(
                $"[DIAG] squad sync armed: sharing with {(ShareMode ? "every player in the slot list" : "named and proven players only")}; " +
                $"transport={(bound ? "GTFO-API free-sized event" : "SNet.Core.SendBytes with a key+magic gate")}. " +
                "The greeting runs at its usual cadence (2s burst, 10s keep-alive), the host sends its squad rows each second and a client sends only its own measurements. " +
                "Received rows are queued for main-thread authority checks and display projection; snapshot Owner identifies the player described, not the sender.");
        }
        catch (Exception ex)
        {
            _armed = false;
            if (!_loggedUnarmed)
            {
                _loggedUnarmed = true;
                Plugin.Logger.LogWarning(
                    $"squad sync could not be armed on this build and the panel keeps working from locally observed data only: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// With no configuration reachable it forces broadcast on at once. Otherwise it binds
    /// ShareWithEveryPlayer before AllowlistedPeers and applies each with force, so both are logged
    /// and pushed to the exchange even when they equal the defaults; any exception keeps the
    /// previous values.
    /// </summary>
    private static void BindDiscoveryConfig()
    {
        try
        {
            var configuration = Plugin.Instance?.Config;
            if (configuration == null)
            {
                Plugin.Logger.LogWarning(
                    "[DIAG] squad sync discovery: the configuration file is not reachable yet, so this machine shares with every player in its slot list and keeps no allowlist. " +
                    "A configuration failure must never be able to silence sharing, so the default is applied here rather than waited for.");
                _share = true;
                _shareApplied = true;
                Exchange.Capability.SetBroadcast(true);
                return;
            }

            _shareEntry = configuration.Bind(
                "Squad Sync",
                "ShareWithEveryPlayer",
                true,
                "Share this machine's rows with every player in the squad by default. The packets ride GTFO-API's own network event, which every " +
                "other mod on that transport already uses in lobbies that hold unmodded players: a machine that runs no mod has no handler for it and drops " +
                "the bytes, exactly as it drops every other mod packet it receives. Set this to false to share only with players named in AllowlistedPeers, " +
                "or with those that have themselves sent this machine a packet of this build's protocol - that pair works, but two machines that both wait " +
                "for the other to speak first share nothing, which is what this build repairs.");
            ApplyShareMode(force: true);

            _allowlistEntry = configuration.Bind(
                "Squad Sync",
                "AllowlistedPeers",
                string.Empty,
                "SteamID64 lookups of players known to run CombatPanel, separated by commas. Only consulted when ShareWithEveryPlayer is false: " +
                "then nothing is sent to a player who is not named here until that player has itself sent this machine a packet of this mod's protocol, " +
                "and a greeting counts as one. The number is the one the game's own lobby associates with the player; a value that is not a plain decimal " +
                "number is ignored rather than guessed at.");
            ApplyAllowlist(force: true);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning(
                $"squad sync discovery: the share configuration could not be read, so this machine keeps the previous values and the panel continues: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Binds lazily when the entry is missing and gives up if binding still produced none. A null
    /// value is treated as empty text, and ParseAllowlist's count of added lookups is only used in
    /// the log line.
    /// </summary>
    private static void ApplyAllowlist(bool force)
    {
        if (_allowlistEntry == null)
        {
            if (!_binding)
            {
                _binding = true;
                try { BindDiscoveryConfig(); } finally { _binding = false; }
            }

            if (_allowlistEntry == null) return;
        }

        string text = _allowlistEntry.Value ?? string.Empty;
        // Tick calls this with force false, so unchanged text costs only a string compare; an
        // edited value is parsed again and the log line repeats.
        if (!force && text == _allowlistText) return;
        _allowlistText = text;
        int added = SquadCapability.ParseAllowlist(text, Allowlist);
        Exchange.SetAllowlist(Allowlist);
        Plugin.Logger.LogInfo(
            $"[DIAG] squad sync discovery: {added} peer lookup(s) named in this machine's configuration. They are only consulted when ShareWithEveryPlayer is false: " +
            "with it on, every player in the slot list is shared with, and with it off every other peer is sent nothing until it has itself sent this machine a packet of this build's protocol. " +
            "Nothing here proves who is online, and no packet is sent to find out.");
    }

    /// <summary>
    /// Same lazy binding as ApplyAllowlist, then it copies the boolean into _share and into the
    /// exchange's broadcast setting.
    /// </summary>
    private static void ApplyShareMode(bool force)
    {
        if (_shareEntry == null)
        {
            if (!_binding)
            {
                _binding = true;
                try { BindDiscoveryConfig(); } finally { _binding = false; }
            }

            if (_shareEntry == null) return;
        }

        bool share = _shareEntry.Value;
        // Because _shareApplied starts false, the first non-forced call still applies even when
        // the value equals the default true.
        if (!force && share == _share && _shareApplied) return;
        _share = share;
        _shareApplied = true;
        Exchange.Capability.SetBroadcast(share);
        Plugin.Logger.LogInfo(share
            ? "[DIAG] squad sync discovery: sharing with every player in this machine's slot list. The greeting and the rows ride GTFO-API's free-sized event, " +
              "so a player who runs no mod drops them without a handler; nothing here proves who is online and no packet is sent to find out."
            : "[DIAG] squad sync discovery: sharing is restricted to players named in AllowlistedPeers, and to those that have themselves sent this machine a packet of this build's protocol. " +
              "Two machines that both restrict share nothing until one of them is named.");
    }

    /// <summary>
    /// False until a sharing value has been applied, even though _share starts true.
    /// </summary>
    internal static bool ShareMode => _shareApplied && _share;

    /// <summary>
    /// Given to SquadNet as its send gate; an exception from the capability check counts as "do not
    /// send".
    /// </summary>
    private static bool MayBeSpokenTo(ulong lookup)
    {
        try { return Exchange.Capability.MaySend(lookup); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Clears all per-peer tracking and network routes, then configures the exchange with whatever
    /// local lookup is current, which is 0 when no local player exists yet.
    /// </summary>
    internal static void ResetExpedition()
    {
        Heard.Clear();
        SentTo.Clear();
        Confirmed.Clear();
        Mismatched.Clear();
        ReportedSync.Clear();
        LevelClock.Forget();
        SquadNet.ResetRoutes();
        Exchange.Configure(OwnLookup(), PrimarySlot, SpecialSlot, ClassSlot, MeleeSlot);
        Exchange.ResetForExpedition();
    }

    /// <summary>
    /// Draining and retrying the API bind run before the armed check, so inbound packets are
    /// consumed even while squad sync is not armed.
    /// </summary>
    internal static void Tick(eGameStateName state, float now)
    {
        SquadNet.Drain();
        if (!SquadNet.ApiBound)
            SquadNet.TryBindApi();
        if (!_armed) return;

        try
        {
            bool master = SNet.IsMaster;
            if (master != _wasMaster)
            {
                _wasMaster = master;
                Plugin.Logger.LogInfo(master
                    ? "[DIAG] squad sync: this machine is the host now, so every row is measured here and a received row is only ever merged into a projection."
                    : "[DIAG] squad sync: authority moved to another player; the rows this machine did not measure itself are cleared and the new host is greeted afresh until it speaks.");
            }

            var phase = PhaseOf(state);
            // Clearing Heard whenever LevelClock.Enter returns true restarts the per-level packet
            // counts used by the inbound warning.
            if (LevelClock.Enter(phase, now)) Heard.Clear();
            if (state != _lastState)
            {
                _lastState = state;
                // Compared only on a change of state, so peer state is cleared once when the game
                // enters StopSession or NoState, not on every frame it stays there.
                if (state is eGameStateName.StopSession or eGameStateName.NoState)
                {
                    Heard.Clear();
                    SentTo.Clear();
                    Confirmed.Clear();
                    SquadNet.ResetRoutes();
                    Mismatched.Clear();
                    Exchange.ResetPeers();
                }
            }
            // Every state other than InLevel, Result and DisplayDailyResult maps to Outside, and
            // in those states nothing is sent.
            if (phase == LevelPhase.Outside) return;

            ulong local = OwnLookup();
            // A lookup of 0 means no local player could be read, so nothing is configured or sent
            // this frame.
            if (local == 0) return;
            Exchange.Configure(local, PrimarySlot, SpecialSlot, ClassSlot, MeleeSlot);
            Exchange.SetRoster(Roster(local), master);
            RetryDeferredHellos();
            ApplyShareMode(force: false);
            ApplyAllowlist(force: false);
            // The exchange decides from the time and a fresh snapshot of the local store which
            // hellos and rows are due this frame.
            var sends = Exchange.Tick(now, CombatTracker.Store.Snapshot());
            int rows = 0;
            ulong firstTarget = 0;
            foreach (var send in sends)
            {
                // Targets that no longer resolve to a player are skipped and are not recorded in
                // SentTo.
                if (!TryPlayer(send.Target, out var target) || target == null) continue;
                SentTo.Add(send.Target);
                if (send.Kind == SquadSendKind.Hello)
                    SquadNet.SendHello(target, local, send.Generation);
                else
                {
                    SquadNet.SendSnapshot(target, send.Snapshot, send.Generation);
                    rows++;
                    if (firstTarget == 0) firstTarget = send.Target;
                }
            }
            // The outbound summary is written only when at least one row went out and LevelClock
            // still owes one for this level, after which LevelClock.OutboundWritten marks it
            // written.
            if (rows > 0 && LevelClock.OutboundOwed)
            {
                LevelClock.OutboundWritten();
                Plugin.Logger.LogInfo(
                    $"[DIAG] squad sync outbound: {rows} row(s) put on the wire; firstTarget={firstTarget}; " +
                    $"{Exchange.EverAnsweredPeers} of {Exchange.HumanPeers} human peer(s) have proved they run this build, " +
                    $"{Exchange.WithheldPeers} are being sent nothing, sharing={(ShareMode ? "every player in the slot list" : "named and proven players only")}, " +
                    $"receivedButUnusable={SquadNet.UnusablePackets}. This send receipt alone does not prove remote acceptance.");
            }

            // LevelClock is given the human peer count and the number of peers heard from this
            // level, and it decides from these whether the silence warning is owed.
            if (LevelClock.NoInboundOwed(now, Exchange.HumanPeers, Heard.Count))
            {
                Plugin.Logger.LogWarning(
                    $"[DIAG] squad sync inbound: {LevelClock.Seconds(now):0}s since this level began, with {Exchange.HumanPeers} human peer(s) in the roster " +
                    $"and not one packet from any of them handled in this level, so no other player's row can appear on this screen. Outbound sharing is {(ShareMode ? "on for the whole slot list" : "restricted to named and proven players")} and {Exchange.WithheldPeers} peer(s) are being sent nothing; " +
                    $"receivedButUnusable={SquadNet.UnusablePackets} counts packets of this build's protocol that reached this machine and " +
                    $"could not be decoded - it counts nothing else, so a zero there says no packet was undecodable, never that none arrived, and this line is decided by the per-level count above. " +
                    $"If this machine is broadcasting and still hears nothing, the two builds are not reaching each other's transport - read the armed line above for which transport this machine uses - or a peer answered with another protocol version and was then left alone on purpose. " +
                    $"Greetings keep going on the keep-alive cadence either way.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"squad sync tick failed once and was skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one SquadPeer for each non-null slotted player, marking the local player, bots and
    /// the host; if reading the slots throws, the players read so far are returned.
    /// </summary>
    private static List<SquadPeer> Roster(ulong local)
    {
        var roster = new List<SquadPeer>();
        try
        {
            var slots = SNet.Slots;
            if (slots == null || slots.SlottedPlayers == null) return roster;
            foreach (SNet_Player player in slots.SlottedPlayers)
            {
                if (player == null) continue;
                roster.Add(new SquadPeer(player.Lookup, player.PlayerSlotIndex(), player.Lookup == local, player.IsBot, player.IsMaster));
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger?.LogWarning($"the squad roster could not be read this frame: {ex.Message}");
        }
        return roster;
    }

    /// <summary>
    /// A hello whose claimed owner differs from the transport sender is refused and never reaches
    /// the exchange.
    /// </summary>
    private static void OnHello(ulong sender, uint generation, ulong owner)
    {
        try
        {
            if (owner != sender)
            {
                Plugin.Logger.LogWarning($"[DIAG] squad sync hello: refused; peer={sender}; claimedOwner={owner}; reason=hello identity does not match transport sender;");
                return;
            }
            AnswerHello(sender, generation, deferrable: true);
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"squad sync hello could not be answered: {ex.Message}"); }
    }

    /// <summary>
    /// An accepted hello counts toward Heard. When the exchange reports the sender as unknown, a
    /// hello is sent straight back with the current generation, so two machines each waiting for
    /// the other still meet; retries from RetryDeferredHellos pass deferrable as false.
    /// </summary>
    private static void AnswerHello(ulong sender, uint generation, bool deferrable)
    {
        bool wasUnknown;
        if (Exchange.OnHello(sender, generation, Now, out wasUnknown, deferrable).Accepted) Note(sender);

        if (!wasUnknown) return;
        if (!TryPlayer(sender, out var player) || player == null) return;
        SquadNet.SendHello(player, OwnLookup(), Exchange.Generation);
        SentTo.Add(sender);
    }

    /// <summary>
    /// At most 8 waiting hellos are re-judged per tick, and the loop stops early once the exchange
    /// has none left to hand out.
    /// </summary>
    private static void RetryDeferredHellos()
    {
        try
        {
            for (int i = 0; i < 8; i++)
            {
                if (!Exchange.TryTakeDeferredHello(Now, out ulong waiting, out uint generation)) break;
                AnswerHello(waiting, generation, deferrable: false);
            }
        }
        catch (Exception ex) { Plugin.Logger?.LogWarning($"a hello waiting for the roster could not be re-judged: {ex.Message}"); }
    }

    /// <summary>
    /// The exchange alone decides acceptance; the result line goes through Line, so an exactly
    /// repeated outcome is logged once.
    /// </summary>
    private static void OnSnapshot(ulong sender, uint generation, SyncSnapshot snapshot)
    {
        try
        {
            var decision = Exchange.OnSnapshot(sender, generation, snapshot, Now);
            if (decision.Accepted) Note(sender);
            Line(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[DIAG] squad sync row: accepted={0}; peer={1}; owner={2}; peerGeneration={3}; localGeneration={4};",
                decision.Accepted, sender, snapshot.Owner, generation, Exchange.Generation));
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"squad sync snapshot could not be applied: {ex.Message}"); }
    }

    /// <summary>
    /// Only the first mismatch from each peer marks it incompatible in the exchange and writes the
    /// warning.
    /// </summary>
    private static void OnProtocolMismatch(ulong senderLookup, uint version)
    {
        if (!Mismatched.Add(senderLookup)) return;
        Exchange.OnPeerIncompatible(senderLookup);
        Plugin.Logger.LogWarning(
            $"[DIAG] squad sync peer {senderLookup} speaks protocol {version} and this build speaks {8u}: " +
            "the two stay silent rather than decoding each other's fields; one of them has to be updated. This line is written once per peer.");
    }

    /// <summary>
    /// The first accepted packet from a peer logs that inbound works. A later packet from a peer
    /// already sent to adds it to Confirmed; for example with before equal to 1 the line reports
    /// packet 2. The outbound line is written only for the first peer ever confirmed, because
    /// _loggedOutbound is never reset.
    /// </summary>
    private static void Note(ulong peer)
    {
        Heard.TryGetValue(peer, out int before);
        Heard[peer] = before + 1;
        if (before == 0)
            Plugin.Logger.LogInfo($"[DIAG] squad sync direction: peer={peer} can be heard here; this is the first packet of its that arrived, so the peer-to-this-machine direction works.");
        if (before > 0 && SentTo.Contains(peer) && Confirmed.Add(peer) && !_loggedOutbound)
        {
            _loggedOutbound = true;
            Plugin.Logger.LogInfo(
                $"[DIAG] squad sync direction: peer={peer} heard this machine; it sent packet {before + 1} after this machine sent it one, so the outbound direction works too.");
        }
    }

    /// <summary>
    /// The rows the combat panel renders while a squad is present: this machine's own
    /// measurements projected together with the squad rows it has received.
    /// </summary>
    internal static List<CombatPlayer> DisplayRows()
    {
        var rows = Exchange.Project(CombatTracker.Store.Snapshot(), OwnLookup());
        // Each row's damage lower bound is reconciled before estimation is judged, so the shared
        // flag below sees the adjusted totals.
        foreach (var row in rows) row?.ReconcileDamageLowerBound();
        // A single flag is computed and written onto every row, so all rows agree on whether the
        // squad damage is estimated.
        bool estimated = SharesAreEstimated(rows);
        for (int i = 0; i < rows.Count; i++)
            if (rows[i] != null && rows[i].Total != null) rows[i].Total.SquadDamageEstimated = estimated;
        return rows;
    }

    /// <summary>
    /// A share is an estimate when any row's damage is estimated. On the host it is an estimate
    /// unless every roster member has a row; on a client it follows the host's own partial flag,
    /// and without a host figure it is an estimate once any peer has answered.
    /// </summary>
    private static bool SharesAreEstimated(List<CombatPlayer> rows)
    {
        foreach (var row in rows)
            if (row.Total.EnemyDamageEstimated) return true;
        // On the host, a roster with lookups A and B but rows only for A gives CoversRoster false,
        // so the shares count as estimated.
        if (SNet.IsMaster)
            return !CoversRoster(rows);
        if (Exchange.SquadFromHost is not null)
            return Exchange.SquadFromHostPartial;
        return Exchange.AnyPeerAnswered;
    }

    /// <summary>
    /// True when this machine holds a row for every roster member with a lookup.
    /// </summary>
    private static bool CoversRoster(List<CombatPlayer> rows)
    {
        // Stays false when the roster has no member with a non-zero lookup, so an empty roster
        // never counts as covered.
        bool seen = false;
        foreach (var peer in Exchange.Roster)
        {
            if (peer.Lookup == 0) continue;
            seen = true;
            if (FindRow(rows, peer.Lookup) == null) return false;
        }
        return seen;
    }

    /// <summary>
    /// Linear search that tolerates a null list and null entries and returns the first row with the
    /// lookup.
    /// </summary>
    private static CombatPlayer FindRow(List<CombatPlayer> rows, ulong lookup)
    {
        for (int i = 0; rows != null && i < rows.Count; i++)
        {
            var row = rows[i];
            if (row is not null && row.Lookup == lookup) return row;
        }
        return null;
    }

    /// <summary>
    /// Succeeds only when the local store has a non-null entry for the current local lookup.
    /// </summary>
    internal static bool TryOwnMeasurement(out CombatPlayer own)
        => CombatTracker.Store.TryGet(OwnLookup(), out own) && own != null;

    /// <summary>
    /// Only InLevel is a level; Result and DisplayDailyResult keep the exchange running after the
    /// level, and every other state is Outside.
    /// </summary>
    private static LevelPhase PhaseOf(eGameStateName state) => state switch
    {
        eGameStateName.InLevel => LevelPhase.InLevel,

        eGameStateName.Result or eGameStateName.DisplayDailyResult => LevelPhase.Result,

        _ => LevelPhase.Outside,
    };

    /// <summary>
    /// Logs each distinct text once and stops logging new texts once 256 are stored; a failure to
    /// write warns only the first time.
    /// </summary>
    private static void Line(string text)
    {
        if (ReportedSync.Count >= 256 || !ReportedSync.Add(text)) return;
        try
        {
            Plugin.Logger.LogInfo(text);
        }
        catch (Exception ex)
        {
            if (!_loggedSendError)
            {
                _loggedSendError = true;
                Plugin.Logger?.LogWarning($"a squad diagnostic line could not be written: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns 0 when there is no local player or reading it throws, and Tick treats 0 as not
    /// ready.
    /// </summary>
    private static ulong OwnLookup()
    {
        try
        {
            var player = SNet.LocalPlayer;
            return player == null ? 0UL : player.Lookup;
        }
        catch { return 0UL; }
    }

    /// <summary>
    /// Any exception from the player lookup is reported as "not found" with a null player.
    /// </summary>
    private static bool TryPlayer(ulong lookup, out SNet_Player player)
    {
        try
        {
            return SNet.TryGetPlayer(lookup, out player) && player != null;
        }
        catch { player = null; return false; }
    }
}
