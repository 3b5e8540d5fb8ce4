using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

// The bridge between the standalone squad exchange and the live game. It supplies what
// the game knows - which lookups are here, whether this machine is the host, the
// expedition's reconnection generation, the measurements - and turns the exchange's
// outgoing requests into SquadNet packets.
//
// One rule above the rest, because it decides whether the panel tells the truth: a peer's
// measurement is never written into the tracker. Every display path reads the tracker, so
// writing a peer's hit counter into it would paint another player's numbers as this
// machine's own. Received rows are projected for display only.
internal static class CombatSync
{
    /// <summary>
    /// Set before the try so a nested call returns at once, and cleared in the catch so a later
    /// Register can try again; Tick drains packets even while this is false but does nothing else.
    /// </summary>
    private static bool _armed;
    private static bool _wasMaster;
    private static bool _loggedUnarmed;
    private static bool _loggedLineError;
    private static readonly SquadExchange Exchange = new();
    // A peer that speaks another protocol version is remembered here so its warning is
    // written once per peer.
    private static readonly HashSet<ulong> Mismatched = new();
    /// <summary>
    /// Texts already written by Line. The set stops growing at 256 entries and is emptied on
    /// expedition reset, so after 256 distinct texts no new text is written until then.
    /// </summary>
    private static readonly HashSet<string> ReportedSync = new();
    private static readonly SyncLogPolicy PacketLog = new();
    private static eGameStateName _lastState = eGameStateName.Generating;
    private static readonly LevelDiagnosticClock LevelClock = new();
    /// <summary>
    /// Accepted packets per peer in the current level window. It is cleared when the level clock
    /// opens a new window and on a new lobby, so the no-inbound warning judges one level at a time.
    /// </summary>
    private static readonly Dictionary<ulong, int> Heard = new();
    /// <summary>
    /// Peers this machine handed any packet to, of any kind. Note needs this to tell a reply from
    /// an unprompted packet.
    /// </summary>
    private static readonly HashSet<ulong> SentTo = new();
    private static readonly HashSet<ulong> Confirmed = new();

    // Discovery. With ShareWithEveryPlayer = true (the default) every unproven player in
    // the slot list receives a bounded probe of greetings per expedition; a machine that
    // registered no handler for these packets writes one GTFO-API error line per receipt,
    // which is why the probe is bounded. AllowlistedPeers names players that are always
    // sent this machine's rows, whatever ShareWithEveryPlayer says.
    private static ConfigEntry<string>? _allowlistEntry;
    private static string? _allowlistText;
    private static ConfigEntry<bool>? _shareEntry;
    private static bool _shareApplied;
    /// <summary>
    /// Stops recursion: BindDiscoveryConfig calls the Apply methods, and they call
    /// BindDiscoveryConfig when their entry is still null.
    /// </summary>
    private static bool _binding;
    /// <summary>
    /// Defaults to sharing, but ShareMode stays false until a value has actually been pushed to the
    /// capability.
    /// </summary>
    private static bool _share = true;

    private static readonly List<ulong> Allowlist = new();

    private static int PrimarySlot => 1;
    private static int SpecialSlot => 2;
    private static int ClassSlot => 3;
    private static int MeleeSlot => 10;

    private static float Now
    {
        get
        {
            // If the Unity clock cannot be read, this returns 0 so the exception never reaches a
            // packet handler.
            try { return Time.realtimeSinceStartup; }
            catch { return 0f; }
        }
    }

    // A row this machine genuinely received.
    internal static bool HasSnapshot(ulong lookup) => Exchange.HasSnapshot(lookup);

    // The expedition's reconnection generation as this machine currently frames it.
    internal static uint Generation => Exchange.Generation;

    // The reconnection generation of a lookup's stored row, for comparison with
    // Generation.
    internal static uint GenerationOf(ulong lookup) => Exchange.GenerationOf(lookup);

    // Whether the host here is known to run this build.
    internal static bool HostRunsMod => SNetwork.SNet.IsMaster || Exchange.HostAnswered;

    // What this machine can honestly say the squad has received from enemies at this
    // moment, or null when it can say nothing here - this machine is the host, or there
    // is neither a host snapshot nor a peer snapshot. Callers must treat null as
    // "unknown", never as zero.
    //
    // A client combines the host's most recent report with the rows it shows; it never
    // substitutes one value for the other.
    internal static double? SquadTotal
    {
        get
        {
            // On the host there is no host report to combine with its own rows.
            if (SNet.IsMaster)
            {
                return null;
            }

            var fromHost = Exchange.SquadFromHost;
            // Neither source exists, so the answer is "unknown", not 0.
            if (fromHost == null && !Exchange.AnyPeerAnswered)
            {
                return null;
            }

            // The figure being summed is the one on screen; the larger of it and the
            // host's figure stands.
            var own = 0.0;
            foreach (var player in DisplayRows())
            {
                // Negative damage counts as 0, so one bad row cannot pull the squad total down.
                own += Math.Max(0, player.Total.EnemyDamage);
            }

            // For example, a host figure of 1200 and shown rows of 500, 700 and 300 give 1500; a
            // host figure of 2000 would stand instead.
            return fromHost == null ? own : Math.Max(fromHost.Value, own);
        }
    }

    internal static void Register()
    {
        if (_armed)
        {
            return;
        }

        // Set before anything can fail, so a packet or tick that arrives while arming sees an
        // armed state.
        _armed = true;
        try
        {
            Exchange.Report = text => Line(text);
            SquadNet.OnHello = OnHello;
            SquadNet.OnSnapshot = OnSnapshot;
            SquadNet.OnProtocolMismatch = OnProtocolMismatch;
            SquadNet.OnSupplyKinds = OnSupplyKinds;
            SquadNet.MaySend = MayBeSpokenTo;
            BindDiscoveryConfig();
            // Callbacks, MaySend and the share mode are in place before the transport is bound.
            var apiBound = SquadNet.TryBindApi();
            Plugin.Logger.LogInfo(
                $"[DIAG] squad sync armed: sharing with {(ShareMode ? "every unproven player in the slot list through a bounded probe of 3 greeting(s) per expedition, and with named and proven players in full" : "named and proven players only")}; transport={(apiBound ? "GTFO-API free-sized event" : "SNet.Core.SendBytes with a key+magic gate")}. The greeting runs at its usual cadence (2s burst, 10s keep-alive) for a peer that may be greeted, the host sends its squad rows each second and a client sends only its own measurements. Received rows are queued for main-thread authority checks and display projection; snapshot Owner identifies the player described, not the sender.");
        }
        catch (Exception exception)
        {
            _armed = false;
            if (!_loggedUnarmed)
            {
                _loggedUnarmed = true;
                Plugin.Logger.LogWarning(
                    $"squad sync could not be armed on this build and the panel keeps working from locally observed data only: {exception.GetType().Name}: {exception.Message}");
            }
        }
    }

    // Binds the two discovery settings. ShareWithEveryPlayer lets a squad member who
    // never named this machine in its own AllowlistedPeers reach it anyway, through a
    // bounded probe. Setting it to false restricts every packet of this protocol to
    // named and proven players.
    private static void BindDiscoveryConfig()
    {
        try
        {
            var file = Plugin.Instance?.Config;
            if (file == null)
            {
                Plugin.Logger.LogWarning(
                    "[DIAG] squad sync discovery: the configuration file is not reachable yet, so this machine shares with every player in its slot list through the bounded probe (3 greeting(s) per expedition, no rows until a peer answers) and keeps no allowlist. A configuration failure must never be able to silence sharing, so the default is applied here rather than waited for.");
                // When no config file is reachable yet, the default is applied at once. The Apply
                // methods, called every tick, try binding again while their entries are null.
                _share = true;
                // Without this, ShareMode would report false while the capability is in fact
                // broadcasting.
                _shareApplied = true;
                Exchange.Capability.SetBroadcast(true);
                return;
            }

            _shareEntry = file.Bind(
                "Squad Sync",
                "ShareWithEveryPlayer",
                true,
                "默认对本队每一名未证明身份的玩家做一次有上限的探测：每局最多 3 个问候包，之后在对方主动开口、换局或换座位之前一个包都不再发。 数据包走 GTFO-API 自己的网络事件；实测表明没装本模组的机器并不会静默丢弃它，GTFO-API 每收到一个未注册事件就在对方机器的日志里打一行 Error（一次实测中同一事件累积 10225 行），所以探测必须有上限，且行数据只发给已证明或 AllowlistedPeers 点名的玩家。 设为 false 则完全不探测：只分享给 AllowlistedPeers 中点名的玩家，或主动向本机发过本模组协议数据包的玩家。");
            // Forced so the capability receives the bound value even when it equals the in-memory
            // default.
            ApplyShareMode(force: true);

            _allowlistEntry = file.Bind(
                "Squad Sync",
                "AllowlistedPeers",
                string.Empty,
                "已知运行 CombatPanel 的玩家的 SteamID64，逗号分隔。这里点名的玩家始终会被直接发送行数据，无论 ShareWithEveryPlayer 是什么： 未点名的玩家只有在 ShareWithEveryPlayer 为 true 时才会收到那几个有上限的问候包（每局最多 3 个）， 或者它自己主动向本机发过本模组协议数据包（一次问候也算一个）。 数字必须是游戏大厅自己与该玩家关联的那个；不是纯十进制数的值会被忽略，而不是被乱猜。");
            // Forced so the list is parsed on binding even if the cached text already matches.
            ApplyAllowlist(force: true);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning(
                $"squad sync discovery: the share configuration could not be read, so this machine keeps the previous values and the panel continues: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private static void ApplyAllowlist(bool force)
    {
        if (_allowlistEntry == null)
        {
            // The configuration may not have been reachable when the settings were
            // first bound; try binding again.
            if (!_binding)
            {
                _binding = true;
                try { BindDiscoveryConfig(); }
                finally { _binding = false; }
            }
            if (_allowlistEntry == null)
            {
                return;
            }
        }

        // A null setting is treated as an empty allowlist.
        var text = _allowlistEntry.Value ?? string.Empty;
        if (!force && text == _allowlistText)
        {
            // Parsing only happens on a real change of the string.
            return;
        }

        _allowlistText = text;
        var entries = SquadCapability.ParseAllowlist(text, Allowlist);
        Exchange.SetAllowlist(Allowlist);
        Plugin.Logger.LogInfo(
            $"[DIAG] squad sync discovery: {entries} peer lookup(s) named in this machine's configuration. A named peer is always sent this machine's rows. Every other peer is sent nothing until it has itself sent this machine a packet of this build's protocol - except that ShareWithEveryPlayer buys an unproven peer a bounded probe of 3 greeting(s) per expedition, never a row. Nothing here proves who is online.");
    }

    private static void ApplyShareMode(bool force)
    {
        if (_shareEntry == null)
        {
            if (!_binding)
            {
                _binding = true;
                try { BindDiscoveryConfig(); }
                finally { _binding = false; }
            }
            if (_shareEntry == null)
            {
                return;
            }
        }

        var value = _shareEntry.Value;
        // The _shareApplied test makes the first pass apply even when the value equals the
        // default.
        if (!force && value == _share && _shareApplied)
        {
            return;
        }

        _share = value;
        _shareApplied = true;
        Exchange.Capability.SetBroadcast(value);
        Plugin.Logger.LogInfo(value
            ? "[DIAG] squad sync discovery: sharing with every player in this machine's slot list through a bounded probe of 3 greeting(s) per expedition. An unproven peer receives no row, and after those greetings it receives nothing at all until it answers, a new expedition starts or its seat changes hands. Named and proven players are always sent the rows. The probe is bounded because a machine that runs no mod is not silent about these packets: GTFO-API writes one error line into its log for each one."
            : "[DIAG] squad sync discovery: sharing is restricted to players named in AllowlistedPeers, and to those that have themselves sent this machine a packet of this build's protocol. Nothing at all - not a greeting and not a row - is sent to an unproven peer, so no machine is handed a packet it has no handler for.");
    }

    // Exposed for the status screen.
    internal static bool ShareMode => _shareApplied && _share;

    private static SquadEvidence MayBeSpokenTo(ulong lookup, SquadPacketKind kind)
    {
        // A failing capability check answers Nothing, so the exception never escapes into the
        // transport.
        try { return Exchange.Capability.MayPutOnWire(lookup, kind); }
        catch (Exception) { return SquadEvidence.Nothing; }
    }

    internal static void ResetExpedition()
    {
        // Flushed before the reset so the summary covers the expedition that is ending.
        FlushPacketSummary("expedition reset");
        Heard.Clear();
        SentTo.Clear();
        Confirmed.Clear();
        Mismatched.Clear();
        ReportedSync.Clear();
        LevelClock.Forget();
        SquadNet.ResetRoutes();
        // OwnLookup may still be 0 here. Tick configures the exchange again every frame once the
        // local lookup is known.
        Exchange.Configure(OwnLookup(), PrimarySlot, SpecialSlot, ClassSlot, MeleeSlot);
        Exchange.ResetForExpedition();
    }

    internal static void Tick(eGameStateName state, float now)
    {
        // Drain and the bind retry run on every call, even before arming succeeds.
        SquadNet.Drain();
        if (!SquadNet.ApiBound)
        {
            SquadNet.TryBindApi();
        }

        if (!_armed)
        {
            return;
        }

        try
        {
            var master = SNet.IsMaster;
            // _wasMaster starts false, so a host writes this line once on its first tick.
            if (master != _wasMaster)
            {
                _wasMaster = master;
                Plugin.Logger.LogInfo(master
                    ? "[DIAG] squad sync: this machine is the host now, so every row is measured here and a received row is only ever merged into a projection."
                    : "[DIAG] squad sync: authority moved to another player; the rows this machine did not measure itself are cleared and the new host is greeted afresh until it speaks.");
            }

            // The diagnostic window follows the running level and its result screens.
            var phase = PhaseOf(state);
            // Enter reports true when a new level window begins. That is the only place the
            // per-level packet count restarts inside a lobby.
            if (LevelClock.Enter(phase, now))
            {
                Heard.Clear();
            }

            // _lastState starts at Generating, so the first Generating frame does not count as a
            // change.
            if (state != _lastState)
            {
                _lastState = state;
                // A new lobby drops every per-peer record, including mismatch warnings, so a
                // returning peer is judged afresh.
                if (state == eGameStateName.Generating || state == eGameStateName.Lobby)
                {
                    FlushPacketSummary("new lobby");
                    Heard.Clear();
                    SentTo.Clear();
                    Confirmed.Clear();
                    SquadNet.ResetRoutes();
                    Mismatched.Clear();
                    Exchange.ResetPeers();
                }
            }

            // Outside a level and its result screens, nothing is framed or sent.
            if (phase == LevelPhase.Outside)
            {
                return;
            }

            var own = OwnLookup();
            // With no local lookup, the exchange is not configured and nothing is sent this frame.
            if (own == 0)
            {
                return;
            }

            // The roster is rebuilt here every frame rather than trusted from a previous
            // frame.
            Exchange.Configure(own, PrimarySlot, SpecialSlot, ClassSlot, MeleeSlot);
            Exchange.SetRoster(Roster(own), master);
            RetryDeferredHellos();
            ApplyShareMode(force: false);
            ApplyAllowlist(force: false);

            var sentThisFrame = 0;
            ulong firstTarget = 0;
            foreach (var send in Exchange.Tick(now, CombatTracker.Store.Snapshot()))
            {
                // A target the game cannot resolve is skipped and is not recorded in SentTo.
                if (!TryPlayer(send.Target, out var player) || player == null)
                {
                    continue;
                }

                SentTo.Add(send.Target);
                if (send.Kind == SquadSendKind.Hello)
                {
                    SquadNet.SendHello(player, own, send.Generation);
                }
                else if (send.Kind == SquadSendKind.SupplyKinds)
                {
                    SquadNet.SendSupplyKinds(player, send.Kinds, send.Generation);
                }
                else
                {
                    SquadNet.SendSnapshot(player, send.Snapshot, send.Generation);
                    // Only snapshots are counted. Greetings and supply kinds never trigger the
                    // outbound line.
                    sentThisFrame++;
                    if (firstTarget == 0)
                    {
                        firstTarget = send.Target;
                    }
                }
            }

            // OutboundOwed gates this line so a level does not log it every second.
            if (sentThisFrame > 0 && LevelClock.OutboundOwed)
            {
                LevelClock.OutboundWritten();
                // A send receipt proves local handoff to the transport only. It does
                // not prove peer delivery, decode, or screen projection.
                var answered = Exchange.EverAnsweredPeers;
                var humans = Exchange.HumanPeers;
                var withheld = Exchange.WithheldPeers;
                Plugin.Logger.LogInfo(
                    $"[DIAG] squad sync outbound: {sentThisFrame} row(s) put on the wire; firstTarget={firstTarget}; {answered} of {humans} human peer(s) have proved they run this build, {withheld} are being sent nothing at all, sharing={(ShareMode ? "a bounded probe of 3 greeting(s) per expedition for every unproven player, plus full rows to named and proven players" : "named and proven players only")}, receivedButUnusable={SquadNet.UnusablePackets}. This send receipt alone does not prove remote acceptance.");
            }

            // The clock decides from elapsed time, the number of human peers and how many of them
            // were heard in this level.
            if (LevelClock.NoInboundOwed(now, Exchange.HumanPeers, Heard.Count))
            {
                var humans = Exchange.HumanPeers;
                // Decided by the per-level packet count, not by the number of rows on
                // screen.
                Plugin.Logger.LogWarning(
                    $"[DIAG] squad sync inbound: {LevelClock.Seconds(now):0}s since this level began, with {humans} human peer(s) in the roster and not one packet from any of them handled in this level, so no other player's row can appear on this screen. Outbound sharing is {(ShareMode ? "on for the whole slot list, but bounded: an unproven peer gets at most 3 greeting(s) per expedition and no row" : "restricted to named and proven players")} and {Exchange.WithheldPeers} peer(s) are being sent nothing; receivedButUnusable={SquadNet.UnusablePackets} counts packets of this build's protocol that reached this machine and could not be decoded - it counts nothing else, so a zero there says no packet was undecodable, never that none arrived, and this line is decided by the per-level count above. If this machine is probing and still hears nothing, the two builds are not reaching each other's transport - read the armed line above for which transport this machine uses - or a peer answered with another protocol version and was then left alone on purpose, or the peer's probe budget is spent and it is silent until it answers or a new expedition starts. A peer that runs no mod answers each of those few packets with one GTFO-API error line in its own log, which is why the probe is bounded rather than open.");
            }
        }
        catch (Exception exception)
        {
            // A wire reference that fails to resolve once must not end the frame:
            // the panel, its key bindings and every other module still run.
            Plugin.Logger.LogWarning($"squad sync tick failed once and was skipped: {exception.Message}");
        }
    }

    // Roster from the game's slot bookkeeping - the one mapping the game already
    // maintains, so the squad exchange needs no lobby membership guess of its own.
    private static List<SquadPeer> Roster(ulong local)
    {
        var result = new List<SquadPeer>();
        SNet_PlayerSlotManager? slots;
        try
        {
            slots = SNet.Slots;
            if (slots == null || slots.SlottedPlayers == null)
            {
                return result;
            }

            foreach (var player in slots.SlottedPlayers)
            {
                if (player == null)
                {
                    continue;
                }

                result.Add(new SquadPeer(player.Lookup, player.PlayerSlotIndex(),
                    player.Lookup == local, player.IsBot, player.IsMaster));
            }
        }
        catch (Exception exception)
        {
            // The next frame reads the roster again.
            Plugin.Logger?.LogWarning($"the squad roster could not be read this frame: {exception.Message}");
        }

        return result;
    }

    private static void OnHello(ulong sender, uint generation, ulong owner)
    {
        try
        {
            // A live Hello names its own author; the transport sender remains the
            // authority to which that identity is bound.
            if (owner != sender)
            {
                Plugin.Logger.LogWarning(
                    $"[DIAG] squad sync hello: refused; peer={sender}; claimedOwner={owner}; reason=hello identity does not match transport sender;");
                return;
            }

            // A live hello may be deferred until the roster can judge it. The retry path passes
            // false so a retried hello is never deferred a second time.
            AnswerHello(sender, generation, deferrable: true);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogWarning(
                $"squad sync hello could not be answered: {exception.Message}");
        }
    }

    private static void AnswerHello(ulong sender, uint generation, bool deferrable)
    {
        var decision = Exchange.OnHello(
            sender, generation, Now, out var worthReplying, deferrable: deferrable);
        if (decision.Accepted)
        {
            // Only accepted packets count as hearing the peer.
            Note(sender);
        }

        // The exchange decides whether a hello earns a return hello.
        if (!worthReplying)
        {
            return;
        }

        if (!TryPlayer(sender, out var player) || player == null)
        {
            return;
        }

        SquadNet.SendHello(player, OwnLookup(), Exchange.Generation);
        // Recorded after the send, so Note can recognise the peer's next packet as a reply.
        SentTo.Add(sender);
    }

    private static void RetryDeferredHellos()
    {
        // A greeting that waited for the roster is judged again after each new roster
        // snapshot, without waiting for the next keep-alive. The drain is bounded.
        try
        {
            // At most 8 deferred hellos are judged per frame. The rest wait for the next frame.
            for (var i = 0; i < 8; i++)
            {
                if (!Exchange.TryTakeDeferredHello(Now, out var lookup, out var generation))
                {
                    return;
                }
                AnswerHello(lookup, generation, deferrable: false);
            }
        }
        catch (Exception exception)
        {
            Plugin.Logger?.LogWarning(
                $"a hello waiting for the roster could not be re-judged: {exception.Message}");
        }
    }

    private static void OnSnapshot(ulong sender, uint generation, SyncSnapshot snapshot)
    {
        try
        {
            var decision = Exchange.OnSnapshot(sender, generation, snapshot, Now);
            if (decision.Accepted)
            {
                Note(sender);
            }

            // The packet log policy decides whether this row earns a line.
            PacketLine(
                "row",
                sender,
                ObjectKey(snapshot.Owner),
                decision.Accepted + ";" + decision.Reason,
                anomaly: !decision.Accepted,
                $"[DIAG] squad sync row: accepted={decision.Accepted}; peer={sender}; owner={snapshot.Owner}; peerGeneration={generation}; localGeneration={Exchange.Generation};");
        }
        catch (Exception exception)
        {
            // PacketLog.Error decides whether this occurrence earns a line, so a packet stream that
            // keeps failing cannot flood the log.
            if (PacketLog.Error("row", exception.Message, out var occurrence))
            {
                Plugin.Logger.LogWarning(
                    $"squad sync snapshot could not be applied ({occurrence} time(s) so far): {Short(exception.Message)}");
            }
        }
    }

    private static void OnSupplyKinds(ulong sender, uint generation, SyncProtocol.SupplyKinds kinds)
    {
        try
        {
            var decision = Exchange.OnSupplyKinds(sender, generation, kinds, Now);
            if (decision.Accepted)
            {
                Note(sender);
            }

            PacketLine(
                "supply kinds",
                sender,
                ObjectKey(kinds.Owner),
                decision.Accepted + ";" + decision.Reason,
                anomaly: !decision.Accepted,
                $"[DIAG] squad sync supply kinds: accepted={decision.Accepted}; peer={sender}; owner={kinds.Owner}; total={kinds.Total}; " +
                $"ammo={kinds.Ammo}; tool={kinds.Tool}; medical={kinds.Medical}; reason={decision.Reason}; peerGeneration={generation}; " +
                $"localGeneration={Exchange.Generation};");
        }
        catch (Exception exception)
        {
            if (PacketLog.Error("supply kinds", exception.Message, out var occurrence))
            {
                Plugin.Logger.LogWarning(
                    $"squad sync supply kinds could not be applied ({occurrence} time(s) so far): {Short(exception.Message)}");
            }
        }
    }

    private static void OnProtocolMismatch(ulong senderLookup, uint version)
    {
        // Add returns false for a peer already recorded, so the exchange is told only once per
        // peer until the set is cleared.
        if (!Mismatched.Add(senderLookup))
        {
            return;
        }

        Exchange.OnPeerIncompatible(senderLookup);
        Plugin.Logger.LogWarning(
            $"[DIAG] squad sync peer {senderLookup} speaks protocol {version} and this build speaks 8: the two stay silent rather than decoding each other's fields; one of them has to be updated. This line is written once per peer.");
    }

    // The first accepted packet from a peer is a headline event in its own right.
    private static void Note(ulong peer)
    {
        // count is read before the increment. The first accepted packet sees 0 and the second sees
        // 1.
        Heard.TryGetValue(peer, out var count);
        Heard[peer] = count + 1;
        if (count == 0)
        {
            Plugin.Logger.LogInfo(
                $"[DIAG] squad sync direction: peer={peer} can be heard here; this is the first packet of its that arrived, so the peer-to-this-machine direction works.");
        }

        // A packet after the first from a peer this machine sent to shows the round trip works.
        // _loggedOutbound is never reset, so this line is written only once per process. For
        // example, a third packet has count 2 and is logged as packet 3.
        if (count > 0 && SentTo.Contains(peer) && Confirmed.Add(peer) && !_loggedOutbound)
        {
            _loggedOutbound = true;
            Plugin.Logger.LogInfo(
                $"[DIAG] squad sync direction: peer={peer} heard this machine; it sent packet {count + 1} after this machine sent it one, so the outbound direction works too.");
        }
    }

    private static bool _loggedOutbound;

    // The rows the screen actually shows: this machine's measurements projected together
    // with received rows. Never written back into the store.
    internal static List<CombatPlayer> DisplayRows()
    {
        // A projection built for display. The tracker store is read, never written.
        var rows = Exchange.Project(CombatTracker.Store.Snapshot(), OwnLookup(), LocalIsAuthority());
        foreach (var row in rows)
        {
            // Each row reconciles its damage lower bound before the estimate flag is
            // copied into it.
            row?.ReconcileDamageLowerBound();
        }

        // One flag for the whole card: if any row is an estimate, every row's squad damage is
        // marked estimated.
        var estimated = SharesAreEstimated(rows);
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i] != null && rows[i].Total != null)
            {
                rows[i].Total.SquadDamageEstimated = estimated;
            }
        }
        return rows;
    }

    // Flags the whole card as an estimate so Share, Ranking and Contribution stay
    // coherent at once.
    private static bool SharesAreEstimated(List<CombatPlayer> rows)
    {
        foreach (var player in rows)
        {
            if (player.Total.EnemyDamageEstimated)
            {
                return true;
            }
        }

        // On the host the table is exact only when every roster lookup has a row.
        if (SNet.IsMaster)
        {
            return !CoversRoster(rows);
        }

        // A known host figure is exact unless the host marked it partial. Peer-only mode
        // is an estimate because it never received the host's complete squad table.
        if (Exchange.SquadFromHost.HasValue)
        {
            // Without a host figure, the card is an estimate only when peer rows are mixed in. Own
            // rows alone are exact.
            return Exchange.SquadFromHostPartial;
        }
        return Exchange.AnyPeerAnswered;
    }

    // Whether every non-zero lookup in the exchange's roster has a row.
    private static bool CoversRoster(List<CombatPlayer> rows)
    {
        var any = false;
        foreach (var peer in Exchange.Roster)
        {
            // A zero lookup is not a player and cannot be required to have a row.
            if (peer.Lookup == 0)
            {
                continue;
            }

            any = true;
            if (FindRow(rows, peer.Lookup) == null)
            {
                return false;
            }
        }

        // An empty roster counts as not covered, so the host then shows an estimate.
        return any;
    }

    private static CombatPlayer? FindRow(List<CombatPlayer> rows, ulong lookup)
    {
        for (var i = 0; rows != null && i < rows.Count; i++)
        {
            var row = rows[i];
            if (row != null && row.Lookup == lookup)
            {
                return row;
            }
        }

        return null;
    }

    internal static bool TryOwnMeasurement(out CombatPlayer? own)
    {
        return CombatTracker.Store.TryGet(OwnLookup(), out own) && own != null;
    }

    private static LevelPhase PhaseOf(eGameStateName state)
    {
        return state switch
        {
            eGameStateName.InLevel => LevelPhase.InLevel,
            eGameStateName.ExpeditionSuccess => LevelPhase.Result,
            eGameStateName.ExpeditionFail => LevelPhase.Result,
            _ => LevelPhase.Outside,
        };
    }

    // Writes each distinct text at most once; the set of written texts is bounded.
    private static bool Line(string text)
    {
        // A repeated text, or any text once 256 are stored, returns false, and PacketLine then
        // cancels its reservation.
        if (ReportedSync.Count >= 256 || !ReportedSync.Add(text))
        {
            return false;
        }

        try
        {
            Plugin.Logger.LogInfo(text);
        }
        catch (Exception exception)
        {
            if (!_loggedLineError)
            {
                _loggedLineError = true;
                Plugin.Logger?.LogWarning($"a squad diagnostic line could not be written: {exception.Message}");
            }
        }

        // Returns true even when the logger threw, because the text is already recorded as
        // written.
        return true;
    }

    // Reserves the packet's bucket before the line is written and then commits or
    // cancels once it is known whether the line was written.
    private static void PacketLine(
        string kind, ulong peer, string objectKey, string state, bool anomaly, string text)
    {
        var ticket = PacketLog.Reserve(kind, peer, objectKey, state, anomaly);
        // An invalid ticket means the policy suppresses this line. The packet itself has already
        // been handled.
        if (!ticket.Valid)
        {
            return;
        }

        if (Line(text))
        {
            PacketLog.Commit(ticket);
        }
        else
        {
            PacketLog.Cancel(ticket);
        }
    }

    private static string ObjectKey(ulong owner)
    {
        return "owner:" + owner.ToString(CultureInfo.InvariantCulture);
    }

    private static string Short(string message)
    {
        return SyncLogPolicy.Normalize(message ?? string.Empty);
    }

    // Prints and clears the packet log buckets.
    private static void FlushPacketSummary(string where)
    {
        var summary = PacketLog.Summary();
        // Reset even when the summary is empty, so a new period starts from empty buckets.
        PacketLog.Reset();
        if (string.IsNullOrEmpty(summary))
        {
            return;
        }

        try
        {
            Plugin.Logger.LogInfo(
                $"[DIAG] squad sync packet log summary ({where}): {summary}; each suppressed line is one packet of this build's protocol, so packet counts are unchanged.");
        }
        catch (Exception exception)
        {
            if (!_loggedLineError)
            {
                _loggedLineError = true;
                Plugin.Logger?.LogWarning($"a squad diagnostic line could not be written: {exception.Message}");
            }
        }
    }

    private static ulong OwnLookup()
    {
        try
        {
            var player = SNet.LocalPlayer;
            return player == null ? 0UL : player.Lookup;
        }
        catch
        {
            return 0UL;
        }
    }

    // Falls back to the exchange's recorded role when the game cannot be asked.
    private static bool LocalIsAuthority()
    {
        try
        {
            return SNet.IsMaster;
        }
        catch
        {
            // Falls back to the role the exchange last recorded when SNet cannot be queried.
            return Exchange.RoleIsMaster;
        }
    }

    private static bool TryPlayer(ulong lookup, out SNet_Player? player)
    {
        try
        {
            // A player is reported as found only when the game also returns a non-null object.
            return SNet.TryGetPlayer(lookup, out player) && player != null;
        }
        catch
        {
            player = null;
            return false;
        }
    }
}
