/*
 * Sorts killed enemies into Minor, Elite or Boss by maximum health and increments the matching
 * counters, with extra melee and scout credit. It also decides when a hit counts as a stagger
 * interrupt and when a friendly-fire hit counts as a death.
 */
namespace SelroTra.GTFOCombatPanel;

// MaxHealth-threshold enemy tiers.
public static class KillClassifier
{
    public const double DefaultMinorMaxHealth = 120;
    public const double DefaultEliteMaxHealth = 1000;

    /// <summary>
    /// Thresholds are exclusive upper bounds: 119 is Minor, 120 and 999 are Elite, and 1000 is
    /// Boss. NaN or infinite health falls back to Minor.
    /// </summary>
    public static KillTier Classify(double healthMax, double minorMaxHealth = DefaultMinorMaxHealth, double eliteMaxHealth = DefaultEliteMaxHealth)
    {
        if (!double.IsFinite(healthMax)) return KillTier.Minor;
        if (healthMax < minorMaxHealth) return KillTier.Minor;
        if (healthMax < eliteMaxHealth) return KillTier.Elite;
        return KillTier.Boss;
    }

    public static void Credit(ImpactCounters counters, KillTier tier)
    {
        if (counters == null) return;
        switch (tier)
        {
            case KillTier.Minor: counters.MinorKills++; break;
            case KillTier.Elite: counters.EliteKills++; break;
            // Boss and any other enum value both go to BossKills.
            default: counters.BossKills++; break;
        }
    }

    // Per-tier plus melee-/scout-specific credit.
    internal static void Credit(ImpactCounters counters, KillTier tier, DamageKind cause, bool isScout,
        bool? sleeping = null)
    {
        if (counters == null) return;
        // Tier credit is always applied, and melee or scout credit is added on top. A melee kill
        // of a scout therefore increments all three groups.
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

// Only Light/Heavy reactions count as stagger, a lethal hit can never stagger,
// and stagger that needs attack state requires it. A push may report damage=0
// yet still counts; pushes require an alive enemy in attack state.
public static class StaggerRule
{
    public static bool IsInterrupt(StaggerKind react, float damage, float health, bool attacking, bool needsAttack, bool push = false)
    {
        if (!float.IsFinite(damage) || damage < 0f || (damage == 0f && !push)) return false;
        if (push && (!attacking || !float.IsFinite(health) || health <= 0f)) return false;
        if (react != StaggerKind.Light && react != StaggerKind.Heavy) return false;
        // A hit at least as large as the remaining health is lethal. For example, 50 damage on 40
        // health does not stagger. The check is skipped when health is unknown or not positive.
        if (float.IsFinite(health) && health > 0f && damage >= health) return false;
        if (needsAttack && !attacking) return false;
        return true;
    }
}

public static class FriendlyFireRule
{
    public static bool ShouldCreditDeath(ulong attacker, ulong victim, bool aliveBefore, bool aliveAfter)
    {
        // A zero id on either side is never credited, self-kills are excluded, and only an
        // alive-to-dead transition counts.
        return attacker != 0 && victim != 0 && attacker != victim && aliveBefore && !aliveAfter;
    }
}
