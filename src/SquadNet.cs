/*
 * Runs a private packet exchange between players alongside the game's own network traffic, over
 * two transports: GTFO-API's free-sized event when that library can be bound by reflection, and
 * the game's SNet.Core.SendBytes otherwise. SquadPackets builds and parses the packets, each with
 * a 16-byte little-endian header. Incoming bytes arrive either through the Harmony prefix on
 * SNet_Replication.RecieveBytes or through the registered GTFO-API handler. Both paths parse the
 * bytes, note which transport the sender used, and push them onto a bounded concurrent queue.
 * Drain, on the main thread, then hands each packet to the On* callbacks. Outgoing packets first
 * pass the MaySend gate, then go out as a single-transport probe or over the transport learned
 * from that peer's last usable packet.
 */
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;

namespace SelroTra.GTFOCombatPanel
{
    // Gives SquadNet the first look at received bytes; a packet it claims is not passed on to the game's replication.
    [HarmonyPatch(typeof(SNetwork.SNet_Replication), nameof(SNetwork.SNet_Replication.RecieveBytes))]
    internal static class SNetReplicationRecieveBytesPatch
    {
        /// <summary>
        /// A prefix returning false skips the original RecieveBytes, so the game never reads bytes
        /// that TryAccept claims. High priority runs this prefix ahead of normal-priority prefixes
        /// on the same method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyWrapSafe]
        private static bool Prefix(Il2CppStructArray<byte> bytes, uint size, ulong messagerID) => !SquadNet.TryAccept(bytes, size, messagerID);
    }

    /// <summary>
    /// What arrived in one of our packets, read back out at the drain.
    /// </summary>
    public readonly struct SquadPacket
    {
        /// <summary>
        /// Kind is the field the drain switches on; Sender holds a value only for Hello, where it
        /// is the owner id read from the packet body rather than the transport sender.
        /// </summary>
        public readonly SquadPacketKind Kind;
        public readonly ulong Sender;
        /// <summary>
        /// Generation and Version are copied from the header once the packet holds the full 16
        /// bytes, including for Malformed and VersionMismatch results; a keyed packet shorter than
        /// the header carries zeros here.
        /// </summary>
        public readonly uint Generation;
        public readonly uint Version;
        public readonly SyncSnapshot Snapshot;
        /// <summary>
        /// Kinds stays default except on SupplyKinds packets, which are the only ones built through
        /// the second constructor.
        /// </summary>
        public readonly SyncProtocol.SupplyKinds Kinds;

        internal SquadPacket(SquadPacketKind kind, ulong sender, uint generation, uint version, in SyncSnapshot snapshot)
        {
            Kind = kind;
            Sender = sender;
            Generation = generation;
            Version = version;
            Snapshot = snapshot;
            Kinds = default;
        }

        internal SquadPacket(SquadPacketKind kind, ulong sender, uint generation, uint version, in SyncSnapshot snapshot, in SyncProtocol.SupplyKinds kinds)
        {
            Kind = kind;
            Sender = sender;
            Generation = generation;
            Version = version;
            Snapshot = snapshot;
            Kinds = kinds;
        }

        /// <summary>
        /// The only test that means our packet: it carries our key and magic, whether or not the rest could be used.
        /// Such a packet is consumed and never handed to the game.
        /// </summary>
        public bool IsOurs => Kind != SquadPacketKind.Nothing;
    }

    /// <summary>
    /// Byte layout of our sync packets.
    ///
    /// Header, 16 bytes, little-endian:
    ///   [0..2)   u16  key
    ///   [2..6)   u32  magic "CMPL"
    ///   [6..8)   u16  kind (1 hello, 2 snapshot, 3 supply kinds)
    ///   [8..12)  u32  version
    ///   [12..16) u32  generation
    /// Hello:    the 16-byte header and a u64 sender id.
    /// Snapshot: the 16-byte header followed by <see cref="SyncProtocol.SnapshotSize"/> bytes.
    /// Supply kinds: the 16-byte header followed by <see cref="SyncProtocol.SupplyKindsSize"/> bytes.
    /// </summary>
    public static class SquadPackets
    {
        /// <summary>
        /// Parse and FramedLength both reject any buffer whose first little-endian u16 is not this
        /// value, before looking at anything else.
        /// </summary>
        public const ushort Key = 0xFFFE;
        public const int HeaderBytes = 16;
        public const int HelloBodyBytes = 8;
        /// <summary>
        /// A hello is 16 header bytes plus an 8-byte owner id, so 24 bytes in all.
        /// </summary>
        public static int HelloBytes => HeaderBytes + HelloBodyBytes;
        /// <summary>
        /// These sizes are computed from SyncProtocol on each read. Parse and FramedLength demand
        /// these exact lengths, so the encoders and decoders must agree on them.
        /// </summary>
        public static int SnapshotBytes => HeaderBytes + SyncProtocol.SnapshotSize;
        public static int SupplyKindsBytes => HeaderBytes + SyncProtocol.SupplyKindsSize;
        /// <summary>Longest packet Parse accepts.</summary>
        public const int MaxPacketBytes = 4096;

        /// <summary>
        /// The owner id written into the body is separate from the transport sender that the
        /// receiver sees, and OnHello receives both.
        /// </summary>
        public static byte[] Hello(ulong sender, uint generation, uint version)
        {
            var packet = new byte[HelloBytes];
            WriteHeader(packet, SyncProtocol.KindHello, generation, version);
            WriteU64(packet, HeaderBytes, sender);
            return packet;
        }

        public static byte[] Snapshot(in SyncSnapshot snapshot, uint generation, uint version)
        {
            // The packet length follows whatever Encode returns. Parse accepts only a body of
            // exactly SnapshotSize, so an encoding of any other length would be read back as
            // Malformed.
            var encoded = SyncProtocol.Encode(snapshot);
            var packet = new byte[HeaderBytes + encoded.Length];
            WriteHeader(packet, SyncProtocol.KindSnapshot, generation, version);
            Buffer.BlockCopy(encoded, 0, packet, HeaderBytes, encoded.Length);
            return packet;
        }

        public static byte[] SupplyKinds(in SyncProtocol.SupplyKinds kinds, uint generation, uint version)
        {
            var encoded = SyncProtocol.EncodeSupplyKinds(kinds);
            var packet = new byte[HeaderBytes + encoded.Length];
            WriteHeader(packet, SyncProtocol.KindSupplyKinds, generation, version);
            Buffer.BlockCopy(encoded, 0, packet, HeaderBytes, encoded.Length);
            return packet;
        }

        /// <summary>Reads one packet. A buffer that is not ours comes back with kind Nothing.</summary>
        public static SquadPacket Parse(byte[] buffer, int length)
        {
            // Six bytes is the least that can hold the key and the magic. Anything shorter, longer
            // than MaxPacketBytes, or claiming more than the buffer holds is treated as not ours
            // and left to the game.
            if (buffer == null || length < 6 || length > MaxPacketBytes || buffer.Length < length)
                return default;
            if (ReadU16(buffer, 0) != Key) return default;
            for (int i = 0; i < Magic.Length; i++)
                if (buffer[2 + i] != Magic[i]) return default;

            // Keyed and magic-matched but too short to name a kind: ours, with no fields to trust.
            if (length < HeaderBytes) return new SquadPacket(SquadPacketKind.Malformed, 0, 0, 0, default);

            // The header is read in the order WriteHeader lays it down: kind at 6, version at 8,
            // generation at 12.
            ushort kind = ReadU16(buffer, 6);
            uint version = ReadU32(buffer, 8);
            uint generation = ReadU32(buffer, 12);
            // Only version 8 is accepted, matching SyncProtocol.Version written by the Send methods. A
            // mismatched packet is still ours and is consumed, but its body is never read.
            if (version != SyncProtocol.Version)
                return new SquadPacket(SquadPacketKind.VersionMismatch, 0, generation, version, default);

            // Every known kind requires an exact length. For example, a 25-byte hello is still
            // consumed, but only as Malformed.
            switch (kind)
            {
                case SyncProtocol.KindHello:
                {
                    if (length != HelloBytes) return new SquadPacket(SquadPacketKind.Malformed, 0, generation, version, default);
                    var sender = ReadU64(buffer, HeaderBytes);
                    return new SquadPacket(SquadPacketKind.Hello, sender, generation, version, default);
                }
                case SyncProtocol.KindSnapshot:
                {
                    // The size is checked before Decode, so trailing bytes after a snapshot make
                    // the packet Malformed rather than being ignored.
                    if (length - HeaderBytes != SyncProtocol.SnapshotSize) return new SquadPacket(SquadPacketKind.Malformed, 0, generation, version, default);
                    if (!SyncProtocol.Decode(buffer, HeaderBytes, length - HeaderBytes, out var snapshot))
                        return new SquadPacket(SquadPacketKind.Malformed, 0, generation, version, default);
                    return new SquadPacket(SquadPacketKind.Snapshot, 0, generation, version, snapshot);
                }
                case SyncProtocol.KindSupplyKinds:
                {
                    if (length - HeaderBytes != SyncProtocol.SupplyKindsSize)
                        return new SquadPacket(SquadPacketKind.Malformed, 0, generation, version, default);
                    if (!SyncProtocol.DecodeSupplyKinds(buffer, HeaderBytes, length - HeaderBytes, out var kinds))
                        return new SquadPacket(SquadPacketKind.Malformed, 0, generation, version, default);
                    return new SquadPacket(SquadPacketKind.SupplyKinds, 0, generation, version, default, kinds);
                }
                default:
                    // A packet of the right version with a kind number not handled here is still
                    // consumed; the drain passes it to ReportUnusable.
                    return new SquadPacket(SquadPacketKind.UnknownSquadPacket, 0, generation, version, default);
            }
        }

        /// <summary>Byte length of the packet a buffer begins with, or 0 when the head of the buffer is not one of ours or does not yet hold the whole packet.</summary>
        public static int FramedLength(byte[] buffer, int available)
        {
            // Used on GTFO-API payloads so that a complete packet followed by extra bytes can be
            // trimmed to its own length before Parse.
            if (buffer == null) return 0;
            // A negative or oversized count falls back to the whole buffer length instead of
            // failing.
            if (available < 0 || available > buffer.Length) available = buffer.Length;
            // Unlike Parse, this needs the full header, because the kind at offset 6 decides the
            // expected length.
            if (available < HeaderBytes) return 0;
            if (ReadU16(buffer, 0) != Key) return 0;
            for (int i = 0; i < Magic.Length; i++)
                if (buffer[2 + i] != Magic[i]) return 0;

            int packetLength;
            switch (ReadU16(buffer, 6))
            {
                case SyncProtocol.KindHello: packetLength = HelloBytes;        break;
                case SyncProtocol.KindSnapshot: packetLength = SnapshotBytes;     break;
                case SyncProtocol.KindSupplyKinds: packetLength = SupplyKindsBytes;  break;
                default: return 0;
            }
            // For example, a snapshot header followed by too few body bytes gives 0, and the
            // caller then parses the raw length, which Parse classifies as Malformed.
            return available >= packetLength ? packetLength : 0;
        }

        /// <summary>
        /// Any change to this byte order must be made in Parse and FramedLength as well.
        /// </summary>
        private static void WriteHeader(byte[] packet, ushort kind, uint generation, uint version)
        {
            WriteU16(packet, 0, Key);
            for (int i = 0; i < Magic.Length; i++) packet[2 + i] = Magic[i];
            WriteU16(packet, 6, kind);
            WriteU32(packet, 8, version);
            WriteU32(packet, 12, generation);
        }

        /// <summary>
        /// Little-endian: the low byte goes first, and the Read helpers reverse this exactly.
        /// </summary>
        private static void WriteU16(byte[] buffer, int at, ushort value)
        {
            buffer[at]     = (byte)value;
            buffer[at + 1] = (byte)(value >> 8);
        }

        private static void WriteU32(byte[] buffer, int at, uint value)
        {
            for (int i = 0; i < 4; i++) buffer[at + i] = (byte)(value >> (8 * i));
        }

        private static void WriteU64(byte[] buffer, int at, ulong value)
        {
            for (int i = 0; i < 8; i++) buffer[at + i] = (byte)(value >> (8 * i));
        }

        /// <summary>
        /// For example, bytes FE FF at the offset read back as 0xFFFE.
        /// </summary>
        private static ushort ReadU16(byte[] buffer, int at) => (ushort)(buffer[at] | (buffer[at + 1] << 8));

        private static uint ReadU32(byte[] buffer, int at)
        {
            uint value = 0;
            for (int i = 0; i < 4; i++) value |= (uint)buffer[at + i] << (8 * i);
            return value;
        }

        private static ulong ReadU64(byte[] buffer, int at)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++) value |= (ulong)buffer[at + i] << (8 * i);
            return value;
        }

        /// <summary>
        /// Compared byte by byte at offsets 2 to 5 in Parse and FramedLength, and written there by
        /// WriteHeader.
        /// </summary>
        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("CMPL");
    }

    /// <summary>
    /// All members are static. Receive threads only parse and enqueue; Drain applies the packets.
    /// The callbacks and MaySend must be assigned before they are useful: a null MaySend withholds
    /// every send, and null callbacks silently drop their packets.
    /// </summary>
    internal static class SquadNet
    {
        /// <summary>
        /// Arguments are the transport sender, the generation, and the owner id carried in the
        /// hello body.
        /// </summary>
        internal static Action<ulong, uint, ulong> OnHello;
        internal static Action<ulong, uint, SyncSnapshot> OnSnapshot;
        internal static Action<ulong, uint> OnProtocolMismatch;
        internal static Action<ulong, uint, SyncProtocol.SupplyKinds> OnSupplyKinds;
        /// <summary>Decides, per peer and packet kind, on what grounds this machine may send; Nothing withholds the packet.</summary>
        internal static Func<ulong, SquadPacketKind, SquadEvidence> MaySend;

        // Packets may arrive on any thread. Nothing here touches Unity state from
        // there; everything is queued and applied in Drain() on the main thread.
        // The queue is bounded and the first drop is logged once.
        internal const int MaxQueue = 256;
        /// <summary>
        /// A learned route older than this, measured on Clock, is discarded the next time it is
        /// looked up.
        /// </summary>
        private const float RouteSeconds = 10f;

        /// <summary>
        /// Copy of a parsed packet plus its transport details; Sender is the transport-level id,
        /// while HelloOwner holds the packet's own Sender field.
        /// </summary>
        private struct Queued
        {
            public SquadPacketKind Kind;
            public ulong Sender;
            public ulong HelloOwner;
            public uint Generation;
            public uint Version;
            public SyncSnapshot Snapshot;
            public SyncProtocol.SupplyKinds Kinds;
            public bool ViaApi;
        }

        /// <summary>
        /// Concurrent because TryAccept and OnApiPayload may run off the main thread while Drain
        /// dequeues.
        /// </summary>
        private static readonly ConcurrentQueue<Queued> Queue = new();
        /// <summary>
        /// A Stopwatch rather than Unity time, so route ages can be read from any thread.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Queue depth kept with Interlocked on both enqueue and dequeue; it is the value the
        /// overflow loop compares against MaxQueue.
        /// </summary>
        private static int _queued;
        /// <summary>
        /// Incremented only in ReportUnusable, which runs from Drain.
        /// </summary>
        private static int _unusable;
        private static bool _loggedOverflow;
        private static bool _loggedReadError;
        private static bool _loggedWithheld;

        // Two transports: GTFO-API's free-sized event where that library is loaded, and the game's own
        // SendBytes as the universal fallback. A receiver takes our packets from either.
        private const string ApiEvent = "CombatPanelSquad";

        /// <summary>
        /// The bound InvokeFreeSizedEvent overload; it is non-null only after a successful bind.
        /// </summary>
        private static System.Reflection.MethodInfo _apiSend;
        private static bool _apiBound;
        private static bool _apiDisabled;
        /// <summary>
        /// Counts consecutive API send failures and is reset by any success; reaching five disables
        /// the API transport.
        /// </summary>
        private static int _apiFailures;
        /// <summary>
        /// Counts bind attempts that threw; twenty of them disable binding for good.
        /// </summary>
        private static int _apiAttempts;
        /// <summary>
        /// Channel enum value passed as the fourth argument of every API send.
        /// </summary>
        private static object _apiChannel;
        private static bool _loggedApiBound;
        private static bool _loggedApiAbsent;
        private static bool _loggedApiFailed;

        // The API is reached by reflection and may be absent; this counts the TryBindApi calls skipped before
        // the next lookup.
        private static int _bindCooldown;

        /// <summary>
        /// Seconds since this type was initialised; the route ages are measured on this clock.
        /// </summary>
        private static float Seconds => (float)Clock.Elapsed.TotalSeconds;

        private readonly struct RouteEntry
        {
            internal readonly bool ViaApi;
            internal readonly float Learned;
            internal RouteEntry(bool viaApi, float learned) { ViaApi = viaApi; Learned = learned; }
        }

        /// <summary>
        /// Transport each peer's packets last arrived over, keyed by the sender's Lookup; an entry older than
        /// <see cref="RouteSeconds"/> counts as absent.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, RouteEntry> Route = new();

        /// <summary>Probes sent to each peer, keyed by Lookup; without a learned route, odd probes go over GTFO-API and even ones over the game's SendBytes.</summary>
        private static readonly System.Collections.Generic.Dictionary<ulong, int> ProbePackets = new();

        /// <summary>
        /// A lookup of 0 never has a route. A stale entry is removed as a side effect, so RouteOf
        /// and the send paths also prune the table.
        /// </summary>
        private static bool TryRoute(ulong lookup, out bool viaApi)
        {
            viaApi = false;
            if (lookup == 0 || !Route.TryGetValue(lookup, out var entry)) return false;
            // For example, a route learned at 5 s and checked at 15.5 s is 10.5 s old, which
            // exceeds 10, so it is removed and reported as unknown.
            if (Seconds - entry.Learned > RouteSeconds)
            {
                Route.TryRemove(lookup, out _);
                return false;
            }
            viaApi = entry.ViaApi;
            return true;
        }

        /// <summary>Whether packets from <paramref name="lookup"/> arrived over GTFO-API, or null when no fresh route is known.
        /// Aging matches <see cref="TryRoute"/>.</summary>
        internal static bool? RouteOf(ulong lookup)
        {
            return TryRoute(lookup, out var viaApi) ? viaApi : null;
        }

        /// <summary>Forget every route learned and every probe count.</summary>
        internal static void ResetRoutes()
        {
            Route.Clear();
            ProbePackets.Clear();
        }
        internal static int UnusablePackets => _unusable;
        internal static bool ApiBound => _apiBound;

        /// <summary>
        /// Meant to be called repeatedly. The cooldown counts calls, not time: after a failed
        /// lookup the next 60 calls return false at once, and after an exception the next 600 do.
        /// </summary>
        internal static bool TryBindApi()
        {
            if (_apiBound) return true;
            if (_apiDisabled) return false;
            if (_bindCooldown > 0) { _bindCooldown--; return false; }
            // The cooldown is set before trying, so the absent and incomplete-API paths also wait
            // 60 calls before scanning assemblies again.
            _bindCooldown = 60;

            try
            {
                Type apiType = null;
                // Every loaded assembly is searched for the type by its full name, and the first
                // match is used.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType("GTFO.API.NetworkAPI", false);
                    if (t != null) { apiType = t; break; }
                }
                if (apiType == null)
                {
                    if (!_loggedApiAbsent)
                    {
                        _loggedApiAbsent = true;
                        Plugin.Logger?.LogInfo("[DIAG] squad sync transport: GTFO-API is not loaded on this machine, so the exchange uses the game's own byte channel through SNet.Core.SendBytes.");
                    }
                    return false;
                }

                var registerMethod = default(System.Reflection.MethodInfo);
                var invokeMethod = default(System.Reflection.MethodInfo);
                // Overloads are picked by name and parameter shape only, and generic ones are
                // skipped. The player parameter is matched by type name, not by type identity.
                foreach (var method in apiType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (method.IsGenericMethodDefinition) continue;
                    var parameters = method.GetParameters();
                    if (method.Name == "RegisterFreeSizedEvent" && parameters.Length == 2
                        && parameters[0].ParameterType == typeof(string))
                        registerMethod = method;
                    else if (method.Name == "InvokeFreeSizedEvent" && parameters.Length == 4
                        && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(byte[])
                        && parameters[2].ParameterType.Name == "SNet_Player")
                        invokeMethod = method;
                }
                if (registerMethod == null || invokeMethod == null)
                {
                    if (!_loggedApiAbsent)
                    {
                        _loggedApiAbsent = true;
                        Plugin.Logger?.LogWarning("[DIAG] squad sync transport: GTFO-API is loaded but does not expose the free-sized event pair this build binds to, so the exchange stays on the game's own byte channel.");
                    }
                    return false;
                }

                var handler = typeof(SquadNet).GetMethod(nameof(OnApiPayload), BindingFlags.Static | BindingFlags.NonPublic);
                if (handler == null) return false;
                // The delegate is created with whatever type the register method's second
                // parameter declares. If OnApiPayload's (ulong, byte[]) signature does not fit it,
                // CreateDelegate throws and the catch below runs.
                var handlerDelegate = Delegate.CreateDelegate(registerMethod.GetParameters()[1].ParameterType, handler);
                registerMethod.Invoke(null, new object[] { ApiEvent, handlerDelegate });

                // The channel value is parsed by member name from the fourth parameter's enum
                // type; a missing member throws and lands in the catch.
                _apiChannel = Enum.Parse(invokeMethod.GetParameters()[3].ParameterType, "GameOrderCritical");
                _apiSend = invokeMethod;
                _apiBound = true;
                if (!_loggedApiBound)
                {
                    _loggedApiBound = true;
                    Plugin.Logger?.LogInfo("[DIAG] squad sync transport: bound to GTFO-API's free-sized event 'CombatPanelSquad', which every other mod on that transport already broadcasts on; packets carry the API's own key, magic and version signature.");
                }
                return true;
            }
            catch (Exception e)
            {
                // Only attempts that threw count toward the limit of twenty; the absent and
                // incomplete paths above never raise _apiAttempts.
                _apiAttempts++;
                if (_apiAttempts >= 20) _apiDisabled = true;
                _bindCooldown = 600;
                if (!_loggedApiAbsent)
                {
                    _loggedApiAbsent = true;
                    Plugin.Logger?.LogWarning($"[DIAG] squad sync transport: GTFO-API could not be bound on the first attempt and the exchange uses the game's own byte channel meanwhile; the bind is retried slowly. {(e.InnerException ?? e).GetType().Name}: {(e.InnerException ?? e).Message}");
                }
                return false;
            }
        }

        /// <summary>
        /// Returns false without sending when the API is unbound, disabled or missing its method;
        /// the callers decide whether to fall back to SendRaw.
        /// </summary>
        private static bool TryApiSend(byte[] packet, SNet_Player target)
        {
            if (!_apiBound || _apiDisabled || _apiSend == null) return false;
            try
            {
                _apiSend.Invoke(null, new object[] { ApiEvent, packet, target, _apiChannel });
                // The reset means only an unbroken run of five failures disables the API, not five
                // scattered over a session.
                _apiFailures = 0;
                return true;
            }
            catch (Exception e)
            {
                _apiFailures++;
                if (_apiFailures >= 5 && !_apiDisabled)
                {
                    _apiDisabled = true;
                    if (!_loggedApiFailed)
                    {
                        _loggedApiFailed = true;
                        Plugin.Logger?.LogWarning($"[DIAG] squad sync transport: five consecutive GTFO-API sends failed, so this machine fell back to the game's own byte channel for the rest of the session: {(e.InnerException ?? e).GetType().Name}: {(e.InnerException ?? e).Message}");
                    }
                }
                return false;
            }
        }

        /// <summary>Registered free-sized receiver for GTFO-API's event.</summary>
        private static void OnApiPayload(ulong sender, byte[] payload)
        {
            try
            {
                if (payload == null || payload.Length == 0) return;
                TryAcceptApiPayload(sender, payload, payload.Length);
            }
            catch (Exception e)
            {
                if (!_loggedReadError)
                {
                    _loggedReadError = true;
                    Plugin.Logger?.LogWarning("a squad packet received over GTFO-API could not be read and was dropped: " + e.Message);
                }
            }
        }

        /// <summary>Parses a payload received over GTFO-API and queues it when it is ours.</summary>
        internal static bool TryAcceptApiPayload(ulong sender, byte[] payload, int length)
        {
            if (payload == null || payload.Length == 0) return false;
            // A length of zero, a negative length or one past the array end falls back to the
            // whole payload.
            int read = length <= 0 || length > payload.Length ? payload.Length : length;
            int framed = SquadPackets.FramedLength(payload, read);
            // A complete framed packet is parsed at its exact length, ignoring trailing bytes.
            // Otherwise the whole read is parsed, so a short or unknown packet that is still ours
            // comes back as Malformed, VersionMismatch or UnknownSquadPacket.
            var packet = SquadPackets.Parse(payload, framed > 0 ? framed : read);
            if (!packet.IsOurs)
                return false;
            // Packets received here are recorded as having arrived over GTFO-API, which steers
            // later sends to this peer.
            Enqueue(packet, sender, viaApi: true);
            return true;
        }

        /// <summary>
        /// The owner id goes into the packet body; the receiver reads its sender from the
        /// transport.
        /// </summary>
        internal static void SendHello(SNet_Player target, ulong owner, uint generation)
        {
            if (target == null) return;
            Send(SquadPacketKind.Hello, SquadPackets.Hello(owner, generation, SyncProtocol.Version), target);
        }

        internal static void SendSnapshot(SNet_Player target, in SyncSnapshot snapshot, uint generation)
        {
            if (target == null) return;
            Send(SquadPacketKind.Snapshot, SquadPackets.Snapshot(in snapshot, generation, SyncProtocol.Version), target);
        }

        internal static void SendSupplyKinds(SNet_Player target, in SyncProtocol.SupplyKinds kinds, uint generation)
        {
            if (target == null) return;
            Send(SquadPacketKind.SupplyKinds, SquadPackets.SupplyKinds(kinds, generation, SyncProtocol.Version), target);
        }

        /// <summary>
        /// Order of decisions: the MaySend gate, then a single-transport probe if the evidence is
        /// Probe, otherwise a transport chosen from the learned route.
        /// </summary>
        private static void Send(SquadPacketKind kind, byte[] packet, SNet_Player target)
        {
            if (packet == null) return;
            if (!MaySpeakTo(kind, target, out var evidence))
            {
                if (!_loggedWithheld)
                {
                    _loggedWithheld = true;
                    Plugin.Logger?.LogWarning("a squad packet was withheld: this machine has decided to stay silent with that peer - it speaks another protocol version, or its bounded probe is spent and sharing is restricted to named and proven players and it is neither - so nothing is put on the wire for it.");
                }
                return;
            }

            ulong lookup = 0;
            // If reading Lookup throws, it stays 0. No route is then known, and SendProbe does not
            // store a count for the peer.
            try { lookup = target.Lookup; } catch (Exception) { }

            // A probe goes out over exactly one transport, unlike ordinary sends to an unknown
            // peer, which use both.
            if (evidence == SquadEvidence.Probe)
            {
                SendProbe(packet, target, lookup);
                return;
            }
            // A peer whose packets came over GTFO-API gets ours there, with SendBytes as the fallback; a peer whose
            // packets came over SendBytes gets SendBytes only; a peer with no learned route gets both.
            bool known = TryRoute(lookup, out var viaApi);
            // Traced cases: a route via API tries the API and sends raw only if that fails; a raw
            // route skips the API and sends raw; with no route, both the API (when usable) and raw
            // are sent.
            bool overApi = known && viaApi;
            bool sent = (!known || viaApi) && TryApiSend(packet, target);
            if (!overApi || !sent)
                SendRaw(packet, target);
        }

        /// <summary>Sends a probe over one transport only: the learned route when there is one, otherwise
        /// alternating by the probe count kept here.</summary>
        private static void SendProbe(byte[] packet, SNet_Player target, ulong lookup)
        {
            // A missing entry reads as 0, so the first probe to a peer counts as 1, which is odd,
            // and so prefers GTFO-API.
            ProbePackets.TryGetValue(lookup, out int probes);
            probes++;
            // Counts for lookup 0 are never stored, so every probe to such a peer counts as the
            // first one.
            if (lookup != 0) ProbePackets[lookup] = probes;

            bool known = TryRoute(lookup, out var viaApi);
            bool overApi = known ? viaApi : probes % 2 == 1;
            // When the API is preferred but unusable, the probe goes raw. A failed API send here
            // gets no raw fallback.
            if (overApi && ApiUsable())
                TryApiSend(packet, target);
            else
                SendRaw(packet, target);
        }

        private static bool ApiUsable()
        {
            return _apiBound && !_apiDisabled && _apiSend != null;
        }

        private static void SendRaw(byte[] packet, SNet_Player target)
        {
            // Send settings are taken for the GameNonCritical channel type; the returned group is
            // not used.
            var channelType = SNetwork.SNet_ChannelType.GameNonCritical;
            SNet.GetSendSettings(ref channelType, out var _group, out var quality, out var channel);
            SNet.Core.SendBytes((Il2CppStructArray<byte>)packet, quality, channel, target);
        }

        /// <summary>Asks <see cref="MaySend"/> on what grounds this peer may be sent a packet of this kind; false when there are none or it cannot be asked.</summary>
        private static bool MaySpeakTo(SquadPacketKind kind, SNet_Player target, out SquadEvidence why)
        {
            // No evidence means no send: a null MaySend, a null target, or any exception from the
            // delegate or from Lookup all end up here as false.
            why = SquadEvidence.Nothing;
            try
            {
                var may = MaySend;
                if (may == null || target == null) return false;
                why = may(target.Lookup, kind);
                return why != SquadEvidence.Nothing;
            }
            catch (Exception) { why = SquadEvidence.Nothing; return false; }
        }

        /// <summary>
        /// Receive door on the game's byte channel. Returns true only for packets that are ours, which are queued
        /// and kept from the game's own replication read.
        /// </summary>
        internal static bool TryAccept(Il2CppStructArray<byte> bytes, uint size, ulong sender)
        {
            // Once the packet is claimed it must never reach the game's read, even if queuing it fails.
            bool claimed = false;
            try
            {
                // Returning false in any of these early cases lets the game's own replication read
                // the bytes as usual.
                if (bytes == null) return false;
                // The Il2Cpp array is converted to a managed byte[] before parsing.
                var managed = (byte[])(Il2CppArrayBase<byte>)bytes;
                // Clamped so a size above int.MaxValue cannot turn negative. Parse then rejects
                // anything above MaxPacketBytes, or longer than the array itself.
                int available = size > int.MaxValue ? int.MaxValue : (int)size;
                var packet = SquadPackets.Parse(managed, available);
                if (!packet.IsOurs) return false;

                claimed = true;
                Enqueue(packet, sender, viaApi: false);
                return true;
            }
            catch (Exception e)
            {
                if (!_loggedReadError)
                {
                    _loggedReadError = true;
                    Plugin.Logger?.LogWarning($"a squad packet could not be read; {(claimed ? "it was consumed rather than handed to the game" : "it was left to the game untouched")}: {e.Message}");
                }
                return claimed;
            }
        }

        private static void Enqueue(in SquadPacket packet, ulong sender, bool viaApi)
        {
            // Packets that are not ours are never queued, whichever receive path calls this.
            if (packet.Kind == SquadPacketKind.Nothing) return;

            // Only usable kinds teach a route; Malformed, VersionMismatch and UnknownSquadPacket
            // leave the route table unchanged.
            if (sender != 0 && (packet.Kind == SquadPacketKind.Hello || packet.Kind == SquadPacketKind.Snapshot
                || packet.Kind == SquadPacketKind.SupplyKinds))
            {
                // Overwritten on every usable packet, so the transport of the most recent one wins
                // and its age restarts.
                Route[sender] = new RouteEntry(viaApi, Seconds);
            }

            // The oldest entries are dropped while the depth is over the limit. For example, depth
            // 257 drops one and becomes 256. If the queue is already empty, the loop stops and the
            // new packet is still added.
            int depth = Interlocked.Increment(ref _queued);
            while (depth > MaxQueue && Queue.TryDequeue(out _))
            {
                depth = Interlocked.Decrement(ref _queued);
                if (!_loggedOverflow)
                {
                    _loggedOverflow = true;
                    Plugin.Logger?.LogWarning($"[DIAG] the squad packet queue is full and the oldest packet was dropped; the queue is bounded so a stalled main thread cannot grow it without limit.");
                }
            }
            Queue.Enqueue(new Queued
            {
                Kind = packet.Kind,
                Sender = sender,
                HelloOwner = packet.Sender,
                Generation = packet.Generation,
                Version = packet.Version,
                Snapshot = packet.Snapshot,
                Kinds = packet.Kinds,
                ViaApi = viaApi,
            });
        }

        /// <summary>Applies queued packets. Main thread only.</summary>
        internal static void Drain()
        {
            // The budget caps one call at MaxQueue packets, so packets arriving during a drain can
            // wait for the next call.
            int budget = MaxQueue;
            while (budget-- > 0 && Queue.TryDequeue(out var queued))
            {
                // Decremented per dequeued item, matching the increment in Enqueue, so the
                // overflow check sees the real backlog.
                Interlocked.Decrement(ref _queued);
                // Each packet has its own try, so a callback that throws skips only that packet
                // and is logged every time.
                try
                {
                    switch (queued.Kind)
                    {
                        case SquadPacketKind.Hello:          OnHello?.Invoke(queued.Sender, queued.Generation, queued.HelloOwner); break;
                        case SquadPacketKind.Snapshot:       OnSnapshot?.Invoke(queued.Sender, queued.Generation, queued.Snapshot); break;
                        case SquadPacketKind.SupplyKinds:    OnSupplyKinds?.Invoke(queued.Sender, queued.Generation, queued.Kinds); break;
                        case SquadPacketKind.VersionMismatch: OnProtocolMismatch?.Invoke(queued.Sender, queued.Version); break;
                        // Malformed and UnknownSquadPacket reach this branch; Nothing is never
                        // queued.
                        default:
                            ReportUnusable(queued);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Logger?.LogWarning("a queued squad packet could not be applied and was skipped: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Every unusable packet is counted, but the warning is logged only once per kind and
        /// transport pair.
        /// </summary>
        private static void ReportUnusable(in Queued queued)
        {
            _unusable++;
            string via = queued.ViaApi ? "GTFO-API free-sized event" : "SNet.Core.SendBytes";
            string shape = $"{queued.Kind}/{via}";
            if (!UnusableReported.Add(shape)) return;
            Plugin.Logger?.LogWarning($"[DIAG] squad sync receive: a packet of this build's protocol was consumed here and could not be used; kind={queued.Kind}; transport={via}; peer={queued.Sender}; generation={queued.Generation}; this build reads {SquadPackets.HelloBytes}-byte hellos and {SquadPackets.SnapshotBytes}-byte rows; the packet is dropped rather than handed to the game. This line is written once per shape and transport.");
        }

        /// <summary>
        /// Used only from Drain through ReportUnusable; the set grows by at most one entry per kind
        /// and transport combination.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> UnusableReported = new();
        /// <summary>
        /// Reflects the Interlocked counter, so it can be read from any thread.
        /// </summary>
        internal static int QueuedCount => _queued;
    }
}
