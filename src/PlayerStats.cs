/*
 * Keeps the counters for one player or one weapon slot, each paired with flags that record whether
 * the figure was observed or estimated. Add methods accumulate with saturating arithmetic and set
 * the observed flag. Restore methods overwrite figures and flags outright, clamping bad input to
 * zero or to the enclosing count. WeaponCombatStats pairs a slot's identity and display name with
 * one such counter set, and CopyFrom and CopyInto move state between instances through the same
 * clamping Restore path.
 */
using System;

namespace SelroTra.GTFOCombatPanel
{
    // Counters of one player or of one of the player's weapon slots.
    public sealed class PlayerCombatStats
    {
        // Shots, hits and weakspot hits; weakspot hits never exceed hits.
        public long ShotsFired { get; private set; }
        public long Hits { get; private set; }
        public long WeakspotHits { get; private set; }

        // Damage this player has dealt to enemies. Friendly fire is tracked
        // separately instead of adding noise to this metric.
        public double EnemyDamage { get; private set; }
        public double FriendlyFireDamage { get; private set; }
        // Data-integrity bits, carried through every authored adjustment. Estimated
        // damage fills a missing figure but never masquerades as observed damage.
        public bool AccuracyObserved { get; private set; }
        public bool AccuracyEstimated { get; private set; }
        public bool EnemyDamageObserved { get; private set; }
        public bool FriendlyFireObserved { get; private set; }
        public bool EnemyDamageEstimated { get; private set; }
        /// <summary>
        /// Unlike the other flags this one has a public setter, and within these classes only
        /// CopyFrom writes it.
        /// </summary>
        public bool SquadDamageEstimated { get; set; }
        public bool FriendlyFireEstimated { get; private set; }

        public void AddAccuracy(long fired, long hits, long weak, bool estimated = false)
        {
            // All four range failures report the parameter name of fired, not the argument that
            // failed.
            if (fired < 0 || hits < 0 || weak < 0 || weak > hits)
                throw new ArgumentOutOfRangeException(nameof(fired));
            // Estimated input may claim more hits than shots, e.g. fired 2, hits 3 is accepted
            // when estimated is true.
            if (!estimated && hits > fired) throw new ArgumentOutOfRangeException(nameof(hits));
            ShotsFired = Add(ShotsFired, fired);
            Hits = Add(Hits, hits);
            WeakspotHits = Add(WeakspotHits, weak);
            AccuracyObserved = true;
            // The estimated flag is sticky: later exact additions never clear it, and only
            // RestoreAccuracy can.
            AccuracyEstimated |= estimated;
        }
        public void AdjustAccuracy(long fired, long hits, long weak, bool estimated = false)
        {
            ShotsFired = Adjust(ShotsFired, fired);
            Hits = Adjust(Hits, hits);
            // Weakspot hits are capped only after Hits is adjusted, e.g. Hits 5 and weak 4 with
            // deltas -3 and 0 give Hits 2 and weak 2. Hits themselves are not capped at shots
            // here.
            WeakspotHits = Math.Min(Adjust(WeakspotHits, weak), Hits);
            AccuracyObserved = true;
            AccuracyEstimated |= estimated;
        }
        public void RestoreAccuracy(long fired, long hits, long weak, bool observed, bool estimated)
        {
            // Clamping runs in order, so fired 10, hits 12, weak 15 restores as 10, 10, 10.
            ShotsFired = fired < 0 ? 0 : fired;
            Hits = hits < 0 ? 0 : hits > ShotsFired ? ShotsFired : hits;
            WeakspotHits = weak < 0 ? 0 : weak > Hits ? Hits : weak;
            AccuracyObserved = observed; AccuracyEstimated = estimated;
        }
        public void RestoreEnemyDamage(double amount, bool observed, bool estimated)
        {
            // Non-finite or negative amounts become 0, while the flags are still taken as given,
            // so an observed zero is kept.
            EnemyDamage = double.IsFinite(amount) && amount > 0 ? amount : 0;
            EnemyDamageObserved = observed; EnemyDamageEstimated = estimated;
        }
        public void RestoreFriendlyFireDamage(double amount, bool observed, bool estimated)
        {
            FriendlyFireDamage = double.IsFinite(amount) && amount > 0 ? amount : 0;
            FriendlyFireObserved = observed; FriendlyFireEstimated = estimated;
        }
        public void AddEnemyDamage(double amount, bool estimated = false)
        {
            // A zero amount is accepted and still marks the damage observed.
            if (!double.IsFinite(amount) || amount < 0)
                return;
            EnemyDamageObserved = true; EnemyDamageEstimated |= estimated;
            EnemyDamage = AddDamage(EnemyDamage, amount);
        }
        public void WithdrawEnemyDamage(double amount)
        {
            if (!double.IsFinite(amount) || amount <= 0 || EnemyDamage <= 0) return;
            // Withdrawal leaves the observed and estimated flags untouched.
            EnemyDamage = Math.Max(0, EnemyDamage - amount);
        }
        public void AddFriendlyFireDamage(double amount, bool estimated = false)
        {
            if (!double.IsFinite(amount) || amount < 0)
                return;
            FriendlyFireObserved = true; FriendlyFireEstimated |= estimated;
            FriendlyFireDamage = AddDamage(FriendlyFireDamage, amount);
        }

        static long Add(long value, long increment)
            => value <= long.MaxValue - increment ? value + increment : long.MaxValue;

        static long Adjust(long value, long delta)
        {
            if (delta >= 0) return Add(value, delta);
            // Negative deltas floor at zero, e.g. value 7 with delta -10 gives 0.
            return delta == long.MinValue ? 0 : Math.Max(0, value + delta);
        }

        static double AddDamage(double value, double amount)
            => Math.Min(double.MaxValue, value + amount);
        public void CopyFrom(PlayerCombatStats other)
        {
            if (other is null) return;
            RestoreAccuracy(other.ShotsFired, other.Hits, other.WeakspotHits, other.AccuracyObserved, other.AccuracyEstimated);
            RestoreEnemyDamage(other.EnemyDamage, other.EnemyDamageObserved, other.EnemyDamageEstimated);
            RestoreFriendlyFireDamage(other.FriendlyFireDamage, other.FriendlyFireObserved, other.FriendlyFireEstimated);
            SquadDamageEstimated = other.SquadDamageEstimated;
        }
    }

    public sealed class WeaponCombatStats
    {
        public int Slot { get; }
        public uint ArchetypeId { get; }
        public uint GearCategoryId { get; internal set; }
        /// <summary>
        /// True only when the archetype id is zero and a gear category is set.
        /// </summary>
        public bool EwcManaged => ArchetypeId == 0 && GearCategoryId != 0;
        // A non-authoritative name never replaces an authoritative one.
        public string Name { get; private set; }
        public bool NameAuthoritative { get; private set; }
        public PlayerCombatStats Counters { get; } = new();

        internal WeaponCombatStats(int slot, uint id, uint gearCategoryId, string name)
        { Slot = slot; ArchetypeId = id; GearCategoryId=gearCategoryId; Name = name; }

        internal void SetName(string name, bool authoritative)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Once a name is authoritative, only another authoritative name can replace it. Null
            // or empty names are always ignored.
            if (!authoritative && NameAuthoritative) return;
            Name = name;
            NameAuthoritative |= authoritative;
        }
        public void CopyInto(WeaponCombatStats target)
        {
            if (target is null) return;
            // Passing the source's own authority keeps a non-authoritative source from overwriting
            // an authoritative target name. Slot and ids are not copied.
            target.SetName(Name, NameAuthoritative);
            target.Counters.CopyFrom(Counters);
        }
    }
}
