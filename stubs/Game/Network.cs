// Stand-in for the game's session layer (SNetwork): the players of a session and their slots, the
// master flag, and the byte channel. SendBytes hands bytes to one peer game over UDP on 127.0.0.1
// only (ports set by the host); received bytes wait in a queue until the main thread pumps them into
// SNet_Replication.RecieveBytes, the way the game reads its network once per frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SNetwork
{
    public enum SNet_ChannelType
    {
        GameOrderCritical,
        GameNonCritical,
        GameReceiveCritical,
        SessionOrderCritical,
    }

    public enum SNet_SendGroup
    {
        All,
        Master,
        SessionMembers,
    }

    public enum SNet_SendQuality
    {
        Unreliable,
        Reliable,
    }

    /// <summary>A player of the session: a human on this machine or another, or a bot the master runs.</summary>
    public class SNet_Player : Il2CppSystem.Object
    {
        internal int SlotIndex = -1;

        public ulong Lookup { get; internal set; }

        public string NickName { get; set; } = string.Empty;

        public bool IsLocal { get; internal set; }

        public bool IsBot { get; internal set; }

        public bool IsMaster => SNet.MasterLookup != 0 && SNet.MasterLookup == Lookup;

        public bool IsInSlot => SlotIndex >= 0;

        public Color PlayerColor { get; set; } = Color.white;

        /// <summary>The player's agent in the level, once it has one.</summary>
        public Agents.Agent PlayerAgent { get; internal set; }

        public bool HasPlayerAgent => PlayerAgent != null;

        public string GetName() => NickName;

        public int PlayerSlotIndex() => SlotIndex;
    }

    /// <summary>The squad's four slots; the session's players that hold one.</summary>
    public class SNet_PlayerSlotManager : Il2CppSystem.Object
    {
        public const int SlotCount = 4;

        private readonly SNet_Player[] _slots = new SNet_Player[SlotCount];

        public Il2CppSystem.Collections.Generic.List<SNet_Player> SlottedPlayers { get; } = new();

        /// <summary>Seats a player in the first free slot; false when the squad is full.</summary>
        public bool SetSlot(SNet_Player player)
        {
            if (player == null) return false;
            if (player.IsInSlot) return true;
            for (int i = 0; i < SlotCount; i++)
            {
                if (_slots[i] != null) continue;
                _slots[i] = player;
                player.SlotIndex = i;
                Rebuild();
                return true;
            }
            return false;
        }

        public void Remove(SNet_Player player)
        {
            if (player == null || !player.IsInSlot) return;
            _slots[player.SlotIndex] = null;
            player.SlotIndex = -1;
            Rebuild();
        }

        private void Rebuild()
        {
            SlottedPlayers.Clear();
            foreach (SNet_Player player in _slots)
                if (player != null) SlottedPlayers.Add(player);
        }
    }

    /// <summary>The lobby this machine is in: every player of the session, seated or not.</summary>
    public class SNet_Lobby : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<SNet_Player> Players { get; } = new();
    }

    /// <summary>The byte channel to the other games of the session.</summary>
    public class SNet_Core : Il2CppSystem.Object
    {
        private readonly ConcurrentQueue<(byte[] Bytes, ulong Sender)> _received = new();
        private UdpClient _socket;
        private Thread _reader;
        private int _boundPort;

        /// <summary>Bytes sent over the wire since the session started (for the host's report).</summary>
        public long SentPackets { get; private set; }

        /// <summary>
        /// Sends the bytes to the machine of the target player: nothing leaves for this machine's own
        /// players or when no peer port is set. Each datagram carries the sender's lookup first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendBytes(Il2CppStructArray<byte> bytes, SNet_SendQuality quality, int channel, SNet_Player player)
        {
            if (bytes == null || player == null || player.IsLocal || player.IsBot) return;
            if (SNet.LoopbackPeerPort <= 0 || !EnsureOpen()) return;
            byte[] payload = bytes;
            byte[] datagram = new byte[8 + payload.Length];
            BitConverter.TryWriteBytes(new Span<byte>(datagram, 0, 8), SNet.LocalPlayer != null ? SNet.LocalPlayer.Lookup : 0UL);
            Buffer.BlockCopy(payload, 0, datagram, 8, payload.Length);
            _socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, SNet.LoopbackPeerPort));
            SentPackets++;
        }

        /// <summary>Hands every datagram that arrived since the last call to the replication, on this thread.</summary>
        internal void Pump()
        {
            EnsureOpen();
            while (_received.TryDequeue(out var packet))
                SNet.Replication.RecieveBytes(new Il2CppStructArray<byte>(packet.Bytes), (uint)packet.Bytes.Length, packet.Sender);
        }

        /// <summary>Binds 127.0.0.1 at the local port (again when the host changed it).</summary>
        private bool EnsureOpen()
        {
            int port = SNet.LoopbackLocalPort;
            if (_socket != null && _boundPort == port) return true;
            Close();
            if (port <= 0) return false;
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _boundPort = port;
            UdpClient socket = _socket;
            _reader = new Thread(() => Read(socket)) { IsBackground = true, Name = "SNet loopback reader" };
            _reader.Start();
            return true;
        }

        private void Read(UdpClient socket)
        {
            var from = new IPEndPoint(IPAddress.Loopback, 0);
            while (true)
            {
                byte[] datagram;
                try
                {
                    datagram = socket.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                if (!IPAddress.IsLoopback(from.Address) || datagram.Length < 8) continue;
                ulong sender = BitConverter.ToUInt64(datagram, 0);
                byte[] payload = new byte[datagram.Length - 8];
                Buffer.BlockCopy(datagram, 8, payload, 0, payload.Length);
                _received.Enqueue((payload, sender));
            }
        }

        internal void Close()
        {
            _socket?.Close();
            _socket = null;
            _reader = null;
            _boundPort = 0;
        }
    }

    /// <summary>
    /// Reads the game's own packets. The first byte names the replicator a packet is for; a packet
    /// no replicator claims is dropped. While a packet is read, its sender is the last sender.
    /// </summary>
    public class SNet_Replication : Il2CppSystem.Object
    {
        private readonly Dictionary<byte, Action<byte[]>> _replicators = new();
        private ulong _lastSender;
        private int _depth;

        public long Dropped { get; private set; }

        public void Register(byte replicator, Action<byte[]> read) => _replicators[replicator] = read;

        /// <summary>Delivers a packet from a player of this process as if it had come over the wire.</summary>
        public void Deliver(SNet_Player sender, byte replicator, byte[] payload)
        {
            byte[] packet = new byte[1 + (payload?.Length ?? 0)];
            packet[0] = replicator;
            if (payload != null) Buffer.BlockCopy(payload, 0, packet, 1, payload.Length);
            RecieveBytes(new Il2CppStructArray<byte>(packet), (uint)packet.Length, sender != null ? sender.Lookup : 0UL);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecieveBytes(Il2CppStructArray<byte> bytes, uint size, ulong messagerID)
        {
            ulong outer = _lastSender;
            _lastSender = messagerID;
            _depth++;
            try
            {
                byte[] packet = bytes;
                int length = (int)Math.Min(size, (uint)(packet?.Length ?? 0));
                if (length == 0 || !_replicators.TryGetValue(packet[0], out Action<byte[]> read))
                {
                    Dropped++;
                    return;
                }
                byte[] payload = new byte[length - 1];
                Buffer.BlockCopy(packet, 1, payload, 0, payload.Length);
                read(payload);
            }
            finally
            {
                _depth--;
                _lastSender = outer;
            }
        }

        /// <summary>The sender of the packet being read; a sender of this machine only when asked for.</summary>
        public bool TryGetLastSender(out SNet_Player sender, bool includeLocal = false)
        {
            sender = null;
            if (_depth == 0 || !SNet.TryGetPlayer(_lastSender, out SNet_Player found)) return false;
            if (found.IsLocal && !includeLocal) return false;
            sender = found;
            return true;
        }
    }

    public static class SNet
    {
        private static readonly Dictionary<ulong, SNet_Player> s_players = new();

        /// <summary>This machine's UDP port on 127.0.0.1; 0 = no socket.</summary>
        public static int LoopbackLocalPort { get; set; }

        /// <summary>The peer game's UDP port on 127.0.0.1; 0 = no peer.</summary>
        public static int LoopbackPeerPort { get; set; }

        /// <summary>The lookup of the session's master (0 = none yet).</summary>
        public static ulong MasterLookup { get; set; }

        public static bool IsMaster => LocalPlayer != null && LocalPlayer.IsMaster;

        public static SNet_Player LocalPlayer { get; private set; }

        public static SNet_Lobby Current { get; private set; }

        public static SNet_PlayerSlotManager Slots { get; } = new();

        public static SNet_Core Core { get; } = new();

        public static SNet_Replication Replication { get; } = new();

        public static bool TryGetPlayer(ulong lookup, out SNet_Player player)
        {
            player = null;
            return lookup != 0 && s_players.TryGetValue(lookup, out player) && player != null;
        }

        public static void GetSendSettings(ref SNet_ChannelType type, out SNet_SendGroup group, out SNet_SendQuality quality, out int channel)
        {
            group = SNet_SendGroup.All;
            switch (type)
            {
                case SNet_ChannelType.GameNonCritical:
                    quality = SNet_SendQuality.Unreliable;
                    channel = 1;
                    break;
                case SNet_ChannelType.SessionOrderCritical:
                    group = SNet_SendGroup.SessionMembers;
                    quality = SNet_SendQuality.Reliable;
                    channel = 0;
                    break;
                default:
                    quality = SNet_SendQuality.Reliable;
                    channel = 2;
                    break;
            }
        }

        /// <summary>Joins a player to the session (and the lobby), seating it when a slot is free.</summary>
        public static SNet_Player AddPlayer(string name, ulong lookup, bool isLocal, bool isBot)
        {
            if (Current == null) Current = new SNet_Lobby();
            if (!s_players.TryGetValue(lookup, out SNet_Player player))
            {
                player = new SNet_Player { Lookup = lookup };
                s_players[lookup] = player;
                Current.Players.Add(player);
            }
            player.NickName = name ?? string.Empty;
            player.IsLocal = isLocal && !isBot;
            player.IsBot = isBot;
            if (player.IsLocal) LocalPlayer = player;
            Slots.SetSlot(player);
            return player;
        }

        public static void RemovePlayer(SNet_Player player)
        {
            if (player == null) return;
            Slots.Remove(player);
            s_players.Remove(player.Lookup);
            Current?.Players.Remove(player);
            if (ReferenceEquals(LocalPlayer, player)) LocalPlayer = null;
        }

        /// <summary>Reads the network: the main thread's once-a-frame call.</summary>
        public static void PumpNetwork() => Core.Pump();

        /// <summary>Leaves the session: every player goes and the socket closes.</summary>
        public static void Leave()
        {
            foreach (SNet_Player player in new List<SNet_Player>(s_players.Values)) RemovePlayer(player);
            Current = null;
            MasterLookup = 0;
            Core.Close();
        }
    }

    /// <summary>Reads the network once a frame, on the main thread.</summary>
    public class SNet_NetworkPump : MonoBehaviour
    {
        private void Update() => SNet.PumpNetwork();
    }

    /// <summary>A player reference as it travels in a packet.</summary>
    public struct pPlayer
    {
        public ulong lookup;

        public void SetPlayer(SNet_Player player) => lookup = player != null ? player.Lookup : 0UL;

        public bool GetPlayer(out SNet_Player player) => SNet.TryGetPlayer(lookup, out player);
    }
}
