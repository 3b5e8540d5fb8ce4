using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Who may be sent a statistics packet, and why. A peer is sent rows only when
    /// it proved it runs this build, is named in the allowlist, or broadcast is on;
    /// a peer known to speak another protocol version is never sent anything.</summary>
    public sealed class SquadCapability
    {
        public int Allowlisted { get { return _allowlist.Count; } }
        /// <summary>
        /// Counts peers that have any evidence other than Nothing. Incompatible peers are counted
        /// separately and are not excluded here.
        /// </summary>
        public int Proven
        {
            get
            {
                var count = 0;
                foreach (var value in _evidence.Values)
                    if (value != SquadEvidence.Nothing) count++;
                return count;
            }
        }

        /// <summary>Replaces the named peers entirely, skipping zero lookups and
        /// keeping at most MaxAllowlistEntries.</summary>
        public void SetAllowlist(IEnumerable<ulong> lookups)
        {
            _allowlist.Clear();
            if (lookups == null) return;
            foreach (var lookup in lookups)
            {
                if (lookup == 0) continue;
                // Stops at the cap. Duplicate entries are absorbed by the set, but they still used
                // a loop pass.
                if (_allowlist.Count >= MaxAllowlistEntries) return;
                _allowlist.Add(lookup);
            }
        }

        /// <summary>The upper bound of allowlist entries.</summary>
        public const int MaxAllowlistEntries = 64;
        /// <summary>The most decimal digits a lookup may have.</summary>
        public const int MaxLookupDigits = 20;

        private readonly Dictionary<ulong, SquadEvidence> _evidence = new Dictionary<ulong, SquadEvidence>();

        private readonly HashSet<ulong> _allowlist = new HashSet<ulong>();

        private readonly HashSet<ulong> _incompatible = new HashSet<ulong>();

        /// <summary>Splits the allowlist text into valid, distinct ulong lookups,
        /// clearing <paramref name="into"/> first and appending at most
        /// MaxAllowlistEntries. Fields are separated by commas, semicolons or
        /// whitespace.</summary>
        public static int ParseAllowlist(string text, List<ulong> into)
        {
            if (into == null) return 0;
            into.Clear();
            if (string.IsNullOrEmpty(text)) return 0;
            var count = 0;
            var start = 0;
            // The loop runs one index past the end and treats it as a comma, so the last field is
            // flushed.
            for (var index = 0; index <= text.Length; index++)
            {
                var c = index < text.Length ? text[index] : ',';
                if (c != ',' && c != ';' && !char.IsWhiteSpace(c)) continue;
                var field = text.Substring(start, index - start);
                start = index + 1;
                if (field.Length == 0) continue;
                if (!TryParseLookup(field, out var lookup)) continue;
                // Duplicates are skipped before the cap check, so they never use a slot.
                if (Contains(into, lookup)) continue;
                if (into.Count >= MaxAllowlistEntries) break;
                into.Add(lookup);
                count++;
            }
            return count;
        }

        /// <summary>Accepts only a decimal ulong that is not zero: digits only, at
        /// most MaxLookupDigits of them, no overflow, parsed with the invariant
        /// culture.</summary>
        public static bool TryParseLookup(string text, out ulong lookup)
        {
            lookup = 0;
            // Twenty digits can still exceed ulong.MaxValue. TryParse rejects those values.
            if (string.IsNullOrEmpty(text) || text.Length > MaxLookupDigits) return false;
            for (var index = 0; index < text.Length; index++)
            {
                var c = text[index];
                // Checking the digits beforehand rejects signs, spaces and non-ASCII digits, which
                // parsing alone might accept under some styles.
                if (c < '0' || c > '9') return false;
            }
            if (!ulong.TryParse(text, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out lookup)) return false;
            return lookup != 0;
        }

        private static bool Contains(List<ulong> values, ulong lookup)
        {
            for (var index = 0; index < values.Count; index++)
                if (values[index] == lookup) return true;
            return false;
        }

        /// <summary>One packet from a peer proves it runs this build. Returns true
        /// when this is new.</summary>
        public bool NoteInbound(ulong peer)
        {
            if (peer == 0) return false;
            // A peer already marked Proven is not new. This call does not clear an incompatible
            // mark.
            if (_evidence.TryGetValue(peer, out var existing) && existing != SquadEvidence.Nothing) return false;
            _evidence[peer] = SquadEvidence.Proven;
            return true;
        }
        /// <summary>A peer proved it speaks another protocol version -
        /// MaySend refuses it even with broadcast on. Returns true the first time.</summary>
        public bool NoteIncompatible(ulong peer)
        {
            if (peer == 0) return false;
            return _incompatible.Add(peer);
        }
        public bool IsIncompatible(ulong peer) { return peer != 0 && _incompatible.Contains(peer); }
        public void Forget(ulong peer)
        {
            if (peer == 0) return;
            _evidence.Remove(peer);
            _incompatible.Remove(peer);
        }
        public void ResetEvidence() { _evidence.Clear(); _incompatible.Clear(); }

        public bool MaySend(ulong peer) { return MaySend(peer, out _); }
        public bool MaySend(ulong peer, out SquadEvidence why)
        {
            why = EvidenceOf(peer);
            return why != SquadEvidence.Nothing;
        }

        /// <summary>What evidence sends <paramref name="peer"/> its rows, most
        /// preferred first; Nothing means it is sent nothing.</summary>
        public SquadEvidence EvidenceOf(ulong peer)
        {
            if (peer == 0) return SquadEvidence.Nothing;
            if (_incompatible.Contains(peer)) return SquadEvidence.Nothing;
            // Precedence: an incompatible mark beats everything, then proof, then broadcast, then
            // the allowlist.
            if (_evidence.TryGetValue(peer, out var proven) && proven != SquadEvidence.Nothing) return proven;
            if (_broadcast) return SquadEvidence.Broadcast;
            return _allowlist.Contains(peer) ? SquadEvidence.Allowlisted : SquadEvidence.Nothing;
        }

        public void SetBroadcast(bool broadcast) { _broadcast = broadcast; }
        public bool Broadcast { get { return _broadcast; } }

        public string Describe(ulong peer)
        {
            if (peer == 0) return "a lookup of zero names nobody";
            // Checked first because EvidenceOf returns Nothing here, which would give the wrong
            // reason.
            if (_incompatible.Contains(peer)) return "it speaks another protocol version, so nothing is sent to it";
            switch (EvidenceOf(peer))
            {
                case SquadEvidence.Allowlisted: return "it is named in this machine's AllowlistedPeers";
                case SquadEvidence.Proven: return "it proved it runs this build by sending this machine its own packet";
                case SquadEvidence.Broadcast: return "this machine shares with every player in its slot list";
                default: return "there is no evidence it runs this build, so it is sent nothing";
            }
        }

        private bool _broadcast;
    }

    /// <summary>When a level has gone long enough that its silence is evidence.</summary>
    public sealed class LevelDiagnosticClock
    {
        /// <summary>How long a level runs without hearing any peer before that is reported.</summary>
        public const float NoInboundSeconds = 20f;

        private LevelPhase _phase;
        private float _since = -1f;
        private bool _noInboundReported;
        private bool _outboundReported;

        public LevelPhase Phase { get { return _phase; } }
        public bool InLevel { get { return _phase == LevelPhase.InLevel; } }
        public bool Running { get { return _since >= 0f; } }
        public bool NoInboundReported { get { return _noInboundReported; } }
        public bool OutboundReported { get { return _outboundReported; } }

        public float Seconds(float now)
        {
            return !float.IsFinite(_since) || _since < 0f || !float.IsFinite(now) || now < _since
                ? 0f : now - _since;
        }

        /// <summary>True exactly when the level became live - never for a repeat
        /// of the same phase or for leaving the level.</summary>
        public bool Enter(LevelPhase phase, float now)
        {
            if (phase == _phase)
            {
                // A level entered with a non-finite time gets its start time once a finite time
                // arrives.
                if (phase == LevelPhase.InLevel && !float.IsFinite(_since) && float.IsFinite(now)) _since = now;
                return false;
            }
            _phase = phase;
            if (phase != LevelPhase.InLevel)
            {
                _since = -1f;
                return false;
            }
            // A start time of NaN means the level is live but has no start time yet. Seconds and
            // NoInboundOwed return 0 or false until one is set.
            _since = float.IsFinite(now) ? now : float.NaN;
            _noInboundReported = false;
            _outboundReported = false;
            return true;
        }

        /// <summary>Any phase other than Outside owes one outbound report.</summary>
        public bool OutboundOwed { get { return _phase != LevelPhase.Outside && !_outboundReported; } }
        public void OutboundWritten() { _outboundReported = true; }

        /// <summary>
        /// Reported at most once per level. It fires only when humans are present, none has been
        /// heard from, and at least 20 seconds have passed. For example, a start at 100 reaches
        /// this at now = 120.
        /// </summary>
        public bool NoInboundOwed(float now, int humanPeers, int heardPeers)
        {
            if (_noInboundReported || !InLevel || !float.IsFinite(_since) || _since < 0f) return false;
            if (humanPeers <= 0 || heardPeers > 0) return false;
            if (!float.IsFinite(now) || now < _since) return false;
            if (now - _since < NoInboundSeconds) return false;
            _noInboundReported = true;
            return true;
        }

        public void Forget()
        {
            _phase = LevelPhase.Outside;
            _since = -1f;
            _noInboundReported = false;
            _outboundReported = false;
        }
    }

    public readonly struct SquadPeer
    {
        public readonly ulong Lookup;
        public readonly int Slot;
        public readonly bool IsLocal;
        public readonly bool IsBot;
        public readonly bool IsMaster;
        public SquadPeer(ulong lookup, int slot, bool isLocal, bool isBot, bool isMaster)
        {
            Lookup = lookup;
            Slot = slot;
            IsLocal = isLocal;
            IsBot = isBot;
            IsMaster = isMaster;
        }
        /// <summary>
        /// Lookup 0 is never treated as a human.
        /// </summary>
        public bool IsHuman { get { return !IsBot && Lookup != 0; } }
    }

    /// <summary>One payload owed to one peer.</summary>
    public readonly struct SquadSend
    {
        public readonly SquadSendKind Kind;
        public readonly ulong Target;
        public readonly SyncSnapshot Snapshot;
        public readonly uint Generation;
        public SquadSend(SquadSendKind kind, ulong target, in SyncSnapshot snapshot, uint generation)
        {
            Kind = kind;
            Target = target;
            Snapshot = snapshot;
            Generation = generation;
        }
    }

    /// <summary>The outcome of one inbound packet, with the reason written out.</summary>
    public readonly struct SquadDecision
    {
        public readonly bool Accepted;
        public readonly string Reason;
        public readonly ulong Peer;
        public readonly uint PeerGeneration;
        public readonly uint LocalGeneration;
        public SquadDecision(bool accepted, string reason, ulong peer, uint peerGeneration, uint localGeneration)
        {
            Accepted = accepted;
            Reason = reason;
            Peer = peer;
            PeerGeneration = peerGeneration;
            LocalGeneration = localGeneration;
        }
        public string Line(string what)
        {
            return "[DIAG] squad sync " + what + ": " + (Accepted ? "accepted" : "refused")
                + "; peer=" + Peer + "; reason=" + Reason + "; peerGeneration=" + PeerGeneration
                + "; localGeneration=" + LocalGeneration + ";";
        }
    }
}
