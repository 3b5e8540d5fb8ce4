using System;

namespace SelroTra.GTFOCombatPanel
{
    public readonly struct AccuracyCounts
    {
        public readonly int Fired, Hits, Weak;
        public AccuracyCounts(int fired, int hits, int weak) { Fired = fired; Hits = hits; Weak = weak; }
    }

    // Merges the add-on's reported accuracy counts with the natively observed
    // ones: fired and hits take the larger bounded value, weak hits never
    // exceed hits, and observed weak hits count only when they filled a gap.
    public static class EwcReconcile
    {
        public static bool PreferFullShot(int shotsCount, int fullCount, bool known, bool previous)
        {
            if (known) return previous;
            return fullCount > shotsCount;
        }

        public static AccuracyCounts Resolve(AccuracyCounts ewc, AccuracyCounts observed, out bool filled)
        {
            int ewcFired = Math.Max(0, ewc.Fired);
            int observedFired = Math.Max(0, observed.Fired);
            // Example: add-on 5 fired 3 hits, observed 7 fired 2 hits gives 7 fired, 3 hits, and
            // filled because fired grew.
            int fired = Math.Max(ewcFired, observedFired);
            int ewcHits = Bound(ewc.Hits, fired);
            int observedHits = Bound(observed.Hits, fired);
            int hits = Math.Max(ewcHits, observedHits);
            filled = hits > ewcHits || fired > ewcFired;
            // Observed weak hits are used only when the observed counts filled a gap; both are
            // capped at hits.
            int weak = Math.Max(Bound(ewc.Weak, hits), filled ? Bound(observed.Weak, hits) : 0);
            return new AccuracyCounts(fired, hits, Math.Min(weak, hits));
        }

        public static AccuracyCounts Delta(AccuracyCounts applied, AccuracyCounts target)
        {
            // Can be negative when the target shrank below what was already applied.
            return new AccuracyCounts(target.Fired - applied.Fired, target.Hits - applied.Hits, target.Weak - applied.Weak);
        }

        public static bool IsEmpty(AccuracyCounts counts)
        {
            return counts.Fired == 0 && counts.Hits == 0 && counts.Weak == 0;
        }

        // A projectile hit counts only on enemy damage with an owner that is not static scenery.
        public static bool ProjectileHitCounts(bool targetIsEnemyDamage, bool targetHasOwner, bool targetIsStaticScenery)
        {
            return targetIsEnemyDamage && targetHasOwner && !targetIsStaticScenery;
        }

        // While the add-on reports nothing, observed counts are handed over as
        // the difference to what has already been applied.
        public static AccuracyCounts FallbackHandover(bool ewcReports, AccuracyCounts applied, AccuracyCounts observed)
        {
            // No handover while the add-on reports.
            if (ewcReports) return default(AccuracyCounts);
            // With zero add-on counts, Resolve just clamps the observed counts.
            AccuracyCounts resolved = Resolve(new AccuracyCounts(0, 0, 0), observed, out _);
            return Delta(applied, resolved);
        }

        private static int Bound(int value, int ceiling)
        {
            if (value < 0) return 0;
            return value <= ceiling ? value : ceiling;
        }
    }
}
