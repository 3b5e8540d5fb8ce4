using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Remembers, per victim, who most recently hit that player. A single "last hit this session"
    /// value cannot do this job - two simultaneous friendly-fire deaths leave only the later hit
    /// known - so the ledger holds one attacker per victim. Self-damage is never recorded.
    /// </summary>
    public sealed class FriendlyFireAttributionLedger
    {
        private readonly Dictionary<ulong, Hit> _lastHitByVictim = new Dictionary<ulong, Hit>();

        public int Count => _lastHitByVictim.Count;

        /// <summary>
        /// Records the attack when it names a different player than the victim. Returns whether a
        /// record was stored; self-damage removes any stale record instead, so an old hit can never
        /// be pinned on the wrong death.
        /// </summary>
        public bool ObserveDamage(ulong attacker, ulong victim, double time)
        {
            // Zero is not a player lookup, and a bad timestamp could never be aged, so both are
            // ignored.
            if (victim == 0UL || !double.IsFinite(time)) return false;
            if (attacker == 0UL || attacker == victim)
            {
                // Self-damage or an unknown attacker clears the victim's record, so the next death
                // cannot be blamed on an older hit.
                _lastHitByVictim.Remove(victim);
                return false;
            }

            // A later hit overwrites, so the record is always the most recent attacker for this
            // victim.
            _lastHitByVictim[victim] = new Hit(attacker, time);
            return true;
        }

        /// <summary>
        /// Takes the victim's record. A record older than maxAgeSeconds does not explain the death.
        /// Either way the record is spent.
        /// </summary>
        public bool TryTake(ulong victim, double now, double maxAgeSeconds, out ulong attacker)
        {
            attacker = 0UL;
            Hit hit;
            if (victim == 0UL || !double.IsFinite(now) || !double.IsFinite(maxAgeSeconds)
                || maxAgeSeconds < 0d || !_lastHitByVictim.TryGetValue(victim, out hit)) return false;

            // Removed before the age check so a stale record is spent too, and cannot explain a
            // later death.
            _lastHitByVictim.Remove(victim);
            double age = now - hit.Time;
            // A negative age means the clock went backwards relative to the hit; such a record is
            // refused like a too-old one.
            if (age < 0d || age > maxAgeSeconds) return false;

            attacker = hit.Attacker;
            return attacker != 0UL && attacker != victim;
        }

        public void ForgetVictim(ulong victim)
        {
            if (victim != 0UL) _lastHitByVictim.Remove(victim);
        }

        public void Clear()
        {
            _lastHitByVictim.Clear();
        }

        private readonly struct Hit
        {
            public readonly ulong Attacker;
            public readonly double Time;

            public Hit(ulong attacker, double time)
            {
                Attacker = attacker;
                Time = time;
            }
        }
    }

    /// <summary>
    /// Geometry of the mission-summary page, authored at the reference size, used to find the
    /// safe area below the header.
    /// </summary>
    public static class ResultsGuestPageGeometry
    {
        public const float ReferenceWidth = 1920f;
        public const float ReferenceHeight = 1080f;

        /// <summary>
        /// The inset kept free above the screen's bottom edge, in reference pixels.
        /// </summary>
        public const float ReferenceBottomInset = 8f;

        /// <summary>
        /// Resolves the safe area from the header's measured bottom edge: the gap and the bottom
        /// inset are scaled from the reference height to the screen, and a band shorter than
        /// <paramref name="minimumHeight"/> is refused.
        /// </summary>
        public static bool TryResolve(float anchorBottom, float screenWidth, float screenHeight, float gap, float minimumHeight, out ResultsSafeArea area)
        {
            area = default(ResultsSafeArea);
            if (!float.IsFinite(anchorBottom) || !float.IsFinite(screenWidth) || !float.IsFinite(screenHeight)) return false;
            if (!float.IsFinite(gap) || !float.IsFinite(minimumHeight)) return false;
            // Screens of 8 pixels or less per side are rejected as unmeasured.
            if (screenWidth <= 8f || screenHeight <= 8f) return false;
            if (gap < 0f || minimumHeight <= 0f) return false;

            // Authored pixels scale with height only; at 2160 high, a gap of 16 becomes 32 and the
            // inset 16.
            float scale = screenHeight / ReferenceHeight;

            float safeBottom = screenHeight - ReferenceBottomInset * scale;
            if (safeBottom > screenHeight) safeBottom = screenHeight;
            if (safeBottom < 0f) safeBottom = 0f;
            float safeTop = anchorBottom + gap * scale;
            if (safeTop < 0f) safeTop = 0f;
            if (safeTop > screenHeight) safeTop = screenHeight;
            // A header reaching the inset leaves no band at all.
            if (safeBottom <= safeTop) return false;

            if (safeBottom - safeTop < minimumHeight) return false;
            area = new ResultsSafeArea(safeTop, safeBottom);
            return true;
        }
    }

}
