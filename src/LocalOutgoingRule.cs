namespace SelroTra.GTFOCombatPanel;

using System;

// One enemy-damage result: shield plus health actually removed. Lethal shots report the prior
// health, never the overkill the game passed in, and non-finite input does not become damage.
internal static class LocalOutgoingRule
{
    internal static double Amount(float healthBefore, float healthAfter, float damage)
    {
        if (!float.IsFinite(healthBefore) || !float.IsFinite(healthAfter)) return 0;
        // Both healths are clamped at 0 before subtracting, so a kill from 30 to -5 measures 30,
        // not 35.
        double measured = Math.Max(0, Math.Max(0f, healthBefore) - Math.Max(0f, healthAfter));
        if (measured > 0) return measured;
        if (!float.IsFinite(damage)) return 0;
        // Health did not drop, so the game's amount is used, capped at the prior health: damage 50 at
        // health 20 gives 20.
        return Math.Max(0, Math.Min(damage, Math.Max(0f, healthBefore)));
    }

    /// <summary>
    /// True only for a real drop from positive health.
    /// </summary>
    internal static bool Measured(float healthBefore, float healthAfter) =>
        float.IsFinite(healthBefore) && float.IsFinite(healthAfter)
        && healthBefore > 0f && healthAfter < healthBefore;
}
