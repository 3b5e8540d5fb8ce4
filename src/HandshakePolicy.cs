using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Per-peer bookkeeping for the handshake. The host greets every peer until the peer answers,
    /// so the answer is the whole definition of "installed here". A peer that never answers gets
    /// a greeting every RetrySeconds for MaxAttempts attempts, then one every KeepAliveSeconds.
    /// A peer silent for SilenceSeconds is greeted again.
    /// </summary>
    public sealed class HandshakePolicy
    {
        public const float RetrySeconds = 2f;
        public const int MaxAttempts = 5;
        public const float KeepAliveSeconds = 10f;
        public const float AnswerInterval = 1f;
        public const float SilenceSeconds = 12f;
        public const int StaleRepeats = 3;
        public const float StaleGraceSeconds = 3f;

        private readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();

        public int PeerCount => _peers.Count;
        public int AnsweredCount
        {
            get
            {
                int answered = 0;
                foreach (Peer p in _peers.Values) if (p.Answered) answered++;
                return answered;
            }
        }

        public bool ShouldGreet(ulong lookup, float now)
        {
            // Zero is never a peer, and no entry is created for it.
            if (lookup == 0UL) return false;
            Peer p = Entry(lookup);
            if (p.Answered)
            {
                // An answered peer is left alone until it has been silent for SilenceSeconds, then
                // starts over as unanswered.
                if (now - p.LastHeard < SilenceSeconds) return false;
                p.Answered = false;
                p.Attempts = 0;
                p.NextTry = now;
            }

            // The first greeting to a peer goes out at once; later ones wait for NextTry.
            if (p.Attempts > 0 && now < p.NextTry) return false;

            // Attempts 1 to 5 are spaced 2 s apart; from the sixth on the spacing becomes 10 s.
            float interval = p.Attempts >= MaxAttempts ? KeepAliveSeconds : RetrySeconds;
            // Saturates so a peer that never answers cannot wrap the count negative.
            if (p.Attempts < int.MaxValue) p.Attempts++;
            p.NextTry = now + interval;
            return true;
        }

        private Peer Entry(ulong lookup)
        {
            Peer p;
            if (!_peers.TryGetValue(lookup, out p))
            {
                p = new Peer();
                _peers[lookup] = p;
            }

            return p;
        }

        /// <summary>
        /// Rate limit for replies: answering every received packet lets two machines ping-pong
        /// forever. A peer is answered at most once per AnswerInterval.
        /// </summary>
        public bool ShouldAnswer(ulong lookup, float now)
        {
            if (lookup == 0UL) return false;
            Peer p = Entry(lookup);
            // LastAnswer starts at negative infinity, so the first packet from a peer is always
            // answered.
            if (now - p.LastAnswer < AnswerInterval) return false;
            p.LastAnswer = now;
            return true;
        }

        public void Heard(ulong lookup, float now)
        {
            if (lookup == 0UL) return;
            Peer p = Entry(lookup);
            p.Answered = true;
            p.EverAnswered = true;
            // Hearing a peer restarts the greeting schedule from zero, so a later silence begins
            // with fast retries.
            p.Attempts = 0;
            p.NextTry = now;
            p.LastHeard = now;
        }

        public void MarkAnswered(ulong lookup)
        {
            // Uses time 0 as the last heard moment, so the silence window counts from time 0, not
            // from now.
            Heard(lookup, 0f);
        }

        public bool IsAnswered(ulong lookup)
        {
            Peer p;
            return lookup != 0UL && _peers.TryGetValue(lookup, out p) && p.Answered;
        }

        /// <summary>
        /// Latched until the peer is forgotten or the policy reset, unlike <see cref="IsAnswered"/>,
        /// which the silence window clears.
        /// </summary>
        public bool EverAnswered(ulong lookup)
        {
            Peer p;
            return lookup != 0UL && _peers.TryGetValue(lookup, out p) && p.EverAnswered;
        }

        public void Forget(ulong lookup)
        {
            if (lookup != 0UL) _peers.Remove(lookup);
        }

        /// <summary>
        /// Generation guard. Every message carries the sender's generation. A matching or newer
        /// generation is accepted; an older one is refused until it has repeated
        /// <see cref="StaleRepeats"/> times or has been seen for <see cref="StaleGraceSeconds"/>,
        /// and is then adopted.
        /// </summary>
        public bool AcceptsFrom(ulong lookup, uint generation, float now)
        {
            bool recovered;
            return AcceptsFrom(lookup, generation, now, out recovered);
        }

        /// <summary>
        /// The same, reporting whether this message's generation was adopted from a stale one
        /// rather than matching or following the one already recorded.
        /// </summary>
        public bool AcceptsFrom(ulong lookup, uint generation, float now, out bool recovered)
        {
            recovered = false;
            if (lookup == 0UL) return false;
            Peer p = Entry(lookup);
            // A repeat of the recorded generation also cancels any stale streak in progress.
            if (p.Generation == generation)
            {
                p.StaleCount = 0;
                return true;
            }

            if (IsNewer(generation, p.Generation))
            {
                p.Generation = generation;
                p.StaleCount = 0;
                return true;
            }

            // A different stale generation restarts the streak and the grace clock.
            if (p.StaleCount == 0 || p.StaleGeneration != generation)
            {
                p.StaleGeneration = generation;
                p.StaleSince = now;
                p.StaleCount = 0;
            }

            p.StaleCount++;
            // With 3 repeats or 3 seconds, a peer whose generation really went back, such as after
            // a restart, is adopted instead of refused forever.
            if (p.StaleCount >= StaleRepeats || now - p.StaleSince >= StaleGraceSeconds)
            {
                p.Generation = generation;
                p.StaleCount = 0;
                recovered = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whether this sender has announced a non-zero generation.
        /// </summary>
        public bool GenerationKnown(ulong lookup)
        {
            Peer p;
            // Zero doubles as "never announced", so a sender whose generation is 0 reads as
            // unknown.
            return _peers.TryGetValue(lookup, out p) && p.Generation != 0U;
        }

        public uint GenerationOf(ulong lookup)
        {
            Peer p;
            return _peers.TryGetValue(lookup, out p) ? p.Generation : 0U;
        }

        /// <summary>
        /// Why a message was refused, for diagnostics. Only meaningful after a false return.
        /// </summary>
        public string DescribeStale(ulong lookup)
        {
            Peer p;
            if (!_peers.TryGetValue(lookup, out p)) return "the sender is unknown here";
            return "it carries generation " + p.StaleGeneration + " while this machine already saw "
                 + p.Generation + " from it (refusal " + p.StaleCount + " of " + StaleRepeats + ")";
        }

        public void Reset()
        {
            _peers.Clear();
        }

        /// <summary>
        /// Whether <paramref name="candidate"/> is a later generation than the recorded one: the
        /// distance forward must be under half the value space.
        /// </summary>
        private static bool IsNewer(uint candidate, uint current)
        {
            // Unsigned subtraction wraps, so 5 counts as newer than 0xFFFFFFF0 (distance 21),
            // while 0xFFFFFFF0 is older than 5.
            return candidate != current && candidate - current < 0x80000000U;
        }

        private sealed class Peer
        {
            public int Attempts;
            public float NextTry;
            public bool Answered;
            public bool EverAnswered;
            /// <summary>
            /// Negative infinity makes any time count as long after, so the first check never holds
            /// back.
            /// </summary>
            public float LastHeard = float.NegativeInfinity;
            public float LastAnswer = float.NegativeInfinity;
            public uint Generation;
            public uint StaleGeneration;
            public int StaleCount;
            public float StaleSince;
        }
    }

    /// <summary>
    /// Remembers the last health reading per (target, owner) and reports the loss since it.
    /// </summary>
    internal sealed class HealthLossLedger
    {
        // Tolerance for comparing a marked maximum against a new report; it only rejects
        // floating-point representation noise.
        private const double MaximumTolerance = 0.01;

        private readonly Dictionary<long, Mark> _mark = new Dictionary<long, Mark>();

        public int Marked { get { return _mark.Count; } }

        // Returns the positive loss below the mark since the last observation of this (target,owner),
        // 0d when there is no prior mark, a readout is degenerate, or the maximum shrank. `target` is
        // the health component's address, `owner` the readout's player lookup.
        internal double Observe(nint target, ulong owner, double health, double maximum)
        {
            if (target == IntPtr.Zero) return 0d;
            if (!double.IsFinite(health) || !double.IsFinite(maximum) || maximum <= 0d) return 0d;

            long key = Key(target, owner);
            // Health is clamped to 0..maximum so overheal or negative readings do not show as
            // loss.
            double clamped = Math.Max(0d, Math.Min(health, maximum));
            Mark previous;
            if (!_mark.TryGetValue(key, out previous))
            {
                // The first reading only sets the mark; there is nothing to compare it with yet.
                _mark[key] = new Mark { Health = clamped, Maximum = maximum };
                return 0d;
            }

            // The new mark is stored before the checks so that a refused reading still becomes the
            // baseline for the next one.
            _mark[key] = new Mark { Health = clamped, Maximum = maximum };
            bool grew = maximum > previous.Maximum + MaximumTolerance;
            // A maximum that shrank beyond noise makes the old mark incomparable; a grown maximum
            // still counts a drop.
            if (Math.Abs(previous.Maximum - maximum) > MaximumTolerance && !grew) return 0d;
            if (clamped >= previous.Health) return 0d;
            return previous.Health - clamped;
        }

        internal void Clear()
        {
            _mark.Clear();
        }

        private static long Key(nint target, ulong owner)
        {
            // Keys can collide for different pairs; a collision shares one mark.
            return target.ToInt64() * 397L ^ (long)owner;
        }

        private struct Mark
        {
            public double Health;
            public double Maximum;
        }
    }

    /// <summary>
    /// Which player damage methods are patched, by name. ReceiveParasiteDamage is left out;
    /// every other Receive* method and a few named callbacks are accepted.
    /// </summary>
    public static class HealthLossTargets
    {
        public const string ParasiteDamage = "ReceiveParasiteDamage";

        public static bool Accepts(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name == ParasiteDamage) return false;
            if (name.StartsWith("Receive", StringComparison.Ordinal)) return true;
            return name == "OnApplyDamageOverTimeModifier" || name == "OnRevive"
                || name == "OnKilledByTankTentacle" || name == "Setup";
        }
    }
}
