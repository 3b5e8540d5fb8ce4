/*
 * Brackets each scanner tag progress update: the capture the prefix gets from CombatTracker
 * travels through Harmony's __state to the finalizer, which hands it back with any thrown
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SelroTra.GTFOCombatPanel;

// Bracket a human scanner's tag progress update so the tracker can credit it.
[HarmonyPatch]
static class HumanScanProgressPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        return ImpactTargets.Methods(typeof(Gear.EnemyScanner), "UpdateTagProgress");
    }

    [HarmonyPrefix]
    static void Prefix(Gear.EnemyScanner __instance, out CombatTracker.HumanScanCapture __state)
    {
        __state = CombatTracker.BeginHumanScan(__instance);
    }

    [HarmonyFinalizer]
    static Exception Finalizer(
        CombatTracker.HumanScanCapture __state,
        Exception __exception)
    {
        // Runs even when the update throws; the exception is returned unchanged, so it still
        // propagates.
        CombatTracker.EndHumanScan(__state, __exception);
        return __exception;
    }
}
