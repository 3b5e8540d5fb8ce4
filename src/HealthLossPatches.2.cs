using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SNetwork;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Health loss observed after the game's player damage methods run: each patched method's
    /// postfix reads the player's health and credits any drop to that player's counters while
    /// the game is in the level. See HealthLossTargets for the patched set.
    /// </summary>
    [HarmonyPatch]
    internal static class HealthLossPatches
    {
        internal static void Reset()
        {
            Ledger.Clear();
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (MethodInfo method in typeof(Dam_PlayerDamageBase).GetMethods(flags))
            {
                // Harmony cannot patch abstract or open generic methods.
                if (method.IsAbstract || method.ContainsGenericParameters) continue;
                // Only void methods are taken; a return type that cannot be read excludes the
                // method rather than failing the patch.
                if (!ReturnsVoid(method)) continue;
                if (!HealthLossTargets.Accepts(method.Name)) continue;
                yield return method;
            }
        }

        static bool ReturnsVoid(MethodInfo method)
        {
            try
            {
                return method.ReturnType == typeof(void);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix(Dam_PlayerDamageBase __instance)
        {
            try
            {
                if (__instance == null) return;

                // The player is reached through two Owner links; a missing link gives no player,
                // and ShouldTrack decides.
                SNet_Player player = __instance.Owner != null ? __instance.Owner.Owner : null;
                if (!CombatTracker.ShouldTrack(player)) return;

                ulong lookup = 0UL;
                try
                {
                    lookup = player != null ? player.Lookup : 0L;
                }
                catch (Exception)
                {
                }

                // The mark is updated before the state check, so a drop outside the level sets the
                // baseline but is not counted later.
                double healthLost = Ledger.Observe(__instance.Pointer, lookup, __instance.Health, __instance.HealthMax);
                if (!(healthLost > 0d)) return;
                if (GameStateManager.CurrentStateName != eGameStateName.InLevel) return;

                ImpactCounters impact = CombatTracker.ObservePlayer(player).Impact;
                // Keeps the running total finite instead of overflowing to infinity.
                impact.HealthLost = Math.Min(double.MaxValue, impact.HealthLost + healthLost);
            }
            catch (Exception error)
            {
                // Errors are logged here so a failure in this postfix never reaches the game's
                // damage code.
                CombatTracker.LogToolError("health loss observation", error);
            }
        }

        // One instance serves every patched method; entries are keyed by health component and player.
        private static readonly HealthLossLedger Ledger = new HealthLossLedger();
    }
}
