namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Classify and credit kills. Each kill credits exactly one tier against the target's <c>HealthMax</c>.
/// Cause credit (melee/scout) overlays on the damage kind only and never selects a tier.
/// </summary>
public static class KillClassifier
{
    /// <summary>Tier thresholds: strictly below Minor max stays Minor; at Minor max but below Elite max is Elite; at Elite max or higher is Boss.</summary>
    public const double DefaultMinorMaxHealth = 120;
    /// <summary>
    /// With the defaults, 119 classifies as Minor, 120 and 999 as Elite, and 1000 or more as Boss.
    /// </summary>
    public const double DefaultEliteMaxHealth = 1000;

    /// <summary>Classify a kill from the dead target's <c>HealthMax</c>. Non-finite maxima credit Minor (safer, never inflates).</summary>
    public static KillTier Classify(double healthMax, double minorMaxHealth = DefaultMinorMaxHealth, double eliteMaxHealth = DefaultEliteMaxHealth)
    {
        // NaN and infinite maxima count as Minor. A negative maximum also falls below the Minor
        // bound.
        if (!double.IsFinite(healthMax)) return KillTier.Minor;
        if (healthMax < minorMaxHealth) return KillTier.Minor;
        if (healthMax < eliteMaxHealth) return KillTier.Elite;
        return KillTier.Boss;
    }

    /// <summary>Credit one kill to the tier it resolved to.</summary>
    public static void Credit(ImpactCounters? counters, KillTier tier)
    {
        if (counters is null) return;
        switch (tier)
        {
            case KillTier.Minor: counters.MinorKills++; break;
            case KillTier.Elite: counters.EliteKills++; break;
            // Any tier other than Minor or Elite is credited as Boss.
            default: counters.BossKills++; break;
        }
    }

    /// <summary>Kill credit with the optional attack cause. Tier boundaries remain unchanged.</summary>
    internal static void Credit(ImpactCounters? counters, KillTier tier, DamageKind cause, bool isScout, bool? sleeping = null)
    {
        if (counters is null) return;
        // The tier is always credited first. Melee and scout credit are independent, so a melee
        // kill of a scout adds to both.
        Credit(counters, tier);
        counters.CreditKillState(tier, sleeping);
        if (cause == DamageKind.Melee)
        {
            counters.CreditMeleeKill();
            counters.CreditMeleeKillState(sleeping);
        }
        if (isScout)
        {
            counters.CreditScoutKill();
            counters.CreditScoutKillState(sleeping);
        }
    }
}

/// <summary>Stagger counting is sourced only from the flinch predicate. Killing hits do not credit stagger.</summary>
public static class StaggerRule
{
    /// <summary>
    /// Whether a damage callout is a flinch interrupt: the enemy's <see cref="StaggerKind"/> permits a flinch,
    /// the damage is a real hit, has not just killed, and (when required) the enemy is attacking. Pure so tests can cover it.
    /// </summary>
    public static bool IsInterrupt(StaggerKind react, float damage, float health, bool attacking, bool needsAttack, bool push = false)
    {
        // A zero-damage call counts only as a push. Negative or non-finite damage never staggers.
        if (!float.IsFinite(damage) || damage < 0 || (damage == 0 && !push)) return false;
        // A push may carry no damage; it still needs an attacking enemy that is alive.
        if (push && (!attacking || !float.IsFinite(health) || health <= 0)) return false;
        if (react != StaggerKind.Light && react != StaggerKind.Heavy) return false;
        // A hit of at least the remaining health is a kill. When health is non-finite or
        // non-positive this check is skipped.
        if (float.IsFinite(health) && health > 0 && damage >= health) return false; // Death does not stagger.
        if (needsAttack && !attacking) return false;
        return true;
    }
}

/// <summary>Friendly-fire credit is a player-to-player hit that downs the victim.</summary>
public static class FriendlyFireRule
{
    /// <summary>True when a known attacker downs a different, known victim who was alive before and is down after. Self-damage is excluded.</summary>
    public static bool ShouldCreditDeath(ulong attacker, ulong victim, bool aliveBefore, bool aliveAfter) =>
        attacker != 0 && victim != 0 && attacker != victim && aliveBefore && !aliveAfter;
}
