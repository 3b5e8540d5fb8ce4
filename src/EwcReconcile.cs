using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Pure arithmetic behind the weapon tab's accuracy line. EWC's own per-projectile
/// hit counts and the observed counts are reconciled here: the richer of the two
/// applies, never past the shots actually fired. No function here touches a
/// pointer or the engine.</summary>
public static class EwcReconcile
{
    /// <summary>
    /// Decides from the shot's own behaviour whether to prefer the observed count
    /// when EWC's answer is unknown: a shot reporting more pieces than shots
    /// resolved prefers the full count. Once EWC answered, its verdict is kept.
    /// </summary>
    public static bool PreferFullShot(int shotsCount, int fullCount, bool known, bool previous)
    {
        // Once EWC has answered, the earlier verdict is returned unchanged, whatever the counts
        // say now.
        if (known)
        {
            return previous;
        }

        // Example: 1 shot resolved with 8 pieces reported gives true; equal counts give false.
        return fullCount > shotsCount;
    }

    /// <summary>
    /// The counted target for one weapon on one publisher. Fired is the larger of
    /// the two fired counts; hits and weak hits are each bounded by the level above
    /// them and take the larger of the two sources, the observed weak count only
    /// when the observed pair extended the EWC pair.
    ///
    /// <para><c>filled</c> is true only when the observed pair actually extended it.</para></summary>
    public static AccuracyCounts Resolve(AccuracyCounts ewc, AccuracyCounts observed, out bool filled)
    {
        // Negative fired counts are treated as zero before either source can set the target.
        int ewcFired = Math.Max(0, ewc.Fired);
        int observedFired = Math.Max(0, observed.Fired);
        int target = Math.Max(ewcFired, observedFired);
        // Both hit counts are capped at the larger fired count, so hits never exceed the shots
        // fired.
        int ewcHits = Bound(ewc.Hits, target);
        int observedHits = Bound(observed.Hits, target);
        int finalHits = Math.Max(ewcHits, observedHits);
        // Filled when the observed hits went past EWC's, or the observed fired count did. Example:
        // EWC (10,6,2) with observed (12,8,5) resolves to (12,8,5), filled.
        filled = finalHits > ewcHits || target > ewcFired;
        // Without filling, observed weak hits are ignored. Example: EWC (10,6,2) with observed
        // (8,4,5) resolves to (10,6,2).
        int weak = Math.Max(Bound(ewc.Weak, finalHits), filled ? Bound(observed.Weak, finalHits) : 0);
        return new AccuracyCounts(target, finalHits, Math.Min(weak, finalHits));
    }

    /// <summary>
    /// Turns a resolved target into a per-apply expectation: what has to be added
    /// to what is applied so far. Values outside zero to the ceiling are the
    /// caller's job to clamp.
    /// </summary>
    public static AccuracyCounts Delta(AccuracyCounts applied, AccuracyCounts target)
    {
        // A component goes negative when the applied count already exceeds the target; nothing is
        // clamped here.
        return new AccuracyCounts(target.Fired - applied.Fired, target.Hits - applied.Hits, target.Weak - applied.Weak);
    }

    /// <summary>
    /// True when there is nothing left to add anywhere.
    /// </summary>
    public static bool IsEmpty(AccuracyCounts counts)
    {
        return counts.Fired == 0 && counts.Hits == 0 && counts.Weak == 0;
    }

    /// <summary>
    /// Count a hit only when the targeted object is an enemy's damage area with an
    /// owner set, and never when it is static scenery.
    /// </summary>
    public static bool ProjectileHitCounts(bool targetIsEnemyDamage, bool targetHasOwner, bool targetIsStaticScenery)
    {
        return targetIsEnemyDamage && targetHasOwner && !targetIsStaticScenery;
    }

    /// <summary>
    /// Once EWC reports hits for the proxy, the fallback adds nothing. Before that,
    /// the fallback delta is what the observed counts alone resolve to, minus what
    /// is already applied.
    /// </summary>
    public static AccuracyCounts FallbackHandover(bool ewcReports, AccuracyCounts applied, AccuracyCounts observed)
    {
        if (ewcReports)
        {
            return default;
        }

        // Against an all-zero EWC pair, any observed fired or hit count fills, so observed weak
        // hits count too. Example: observed (5,3,1) with applied (2,1,0) gives (3,2,1).
        return Delta(applied, Resolve(new AccuracyCounts(0, 0, 0), observed, out _));
    }

    /// <summary>
    /// Clamps into 0..ceiling; every caller passes a ceiling that is already zero or more.
    /// </summary>
    private static int Bound(int value, int ceiling)
    {
        return value < 0 ? 0 : (value > ceiling ? ceiling : value);
    }
}
