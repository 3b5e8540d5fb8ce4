/*
 * Tracks whether the sector icon blink animations on the success results screen run to completion,
 * keyed by native object pointers. BeginPage clears the ledger. The BlinkIn prefix then registers
 * each icon's holders, and its title when visible, as required targets. The SetActiveBlink postfix
 * pairs each started blink routine with its GameObject. The MoveNext postfix reports that
 * routine's last step with a completion flag.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    internal static class CompletionTargets
    {
        internal static readonly BlinkCompletionLedger Ledger = new BlinkCompletionLedger();
        internal static void BeginPage() { Ledger.Clear(); }
        /// <summary>
        /// A destroyed or null target is still registered, under key 0, so a missing object is not
        /// silently dropped. The flag is true only for the title object.
        /// </summary>
        internal static void Require(GameObject target, bool name) { Ledger.Require(target != null ? target.Pointer.ToInt64() : 0L, name); }

        internal static void Require(CM_ExpeditionSectorIcon icon)
        {
            Require(icon.m_bgHolder, false); Require(icon.m_skullHolder, false);
            // The title is required only while m_titleVisible is set, so a hidden title cannot
            // hold the page open.
            if (icon.m_titleVisible) Require(icon.m_title != null ? icon.m_title.gameObject : null, true);
        }
    }

    [HarmonyPatch(typeof(CM_ExpeditionSectorIcon), nameof(CM_ExpeditionSectorIcon.BlinkIn))]
    internal static class SectorRevealStartedPatch
    {
        [HarmonyPrefix, HarmonyWrapSafe]
        private static void Prefix(CM_ExpeditionSectorIcon __instance)
        { if (ResultsDisplay.Success != null && __instance.transform.IsChildOf(ResultsDisplay.Success.transform)) CompletionTargets.Require(__instance); }
    }

    [HarmonyPatch(typeof(CoroutineManager), nameof(CoroutineManager.SetActiveBlink))]
    internal static class SectorBlinkRoutinePatch
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(GameObject go, Il2CppSystem.Collections.IEnumerator __result)
        {
            // Both the object and the enumerator pointer are recorded so that Finish can be
            // matched to this specific routine.
            if (go != null && __result != null) CompletionTargets.Ledger.Start(go.Pointer.ToInt64(), __result.Pointer.ToInt64());
        }
    }

    [HarmonyPatch(typeof(CoroutineManager._SetActiveBlink_d__35), nameof(CoroutineManager._SetActiveBlink_d__35.MoveNext))]
    internal static class SectorBlinkFinishedPatch
    {
        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(CoroutineManager._SetActiveBlink_d__35 __instance, bool __result)
        {
            // MoveNext returns true while the routine is still running, so only its final step is
            // reported.
            if (__result) return;
            GameObject go = __instance.go;
            if (go == null) return;
            // Completion requires the routine to end active, not be destroyed on end, and leave
            // the object active in the hierarchy. Its _t_5__2 value must also be finite and at
            // least BlinkDuration. A routine cut short, or ending inactive, reports false.
            bool complete = __instance.endActive && !__instance.destroyOnEnd && go.activeInHierarchy && float.IsFinite(__instance._t_5__2) && __instance._t_5__2 >= CoroutineManager.BlinkDuration;
            CompletionTargets.Ledger.Finish(go.Pointer.ToInt64(), __instance.Pointer.ToInt64(), complete);
        }
    }
}
