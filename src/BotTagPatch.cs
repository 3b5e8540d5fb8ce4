/*
 * Feeds bot scanner activity to CombatTracker: a postfix on BotTag passes along the tag center and
 * the enemies it found, while a prefix and a finalizer bracket each bot scan state update with
 * begin and end calls.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace SelroTra.GTFOCombatPanel;

// Credit the enemies found by a bot's scanner tag around its center position.
[HarmonyPatch]
static class BotTagPatch
{
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        return ImpactTargets.Methods(typeof(Gear.EnemyScanner), "BotTag");
    }

    [HarmonyPostfix]
    static void Postfix(
        UnityEngine.Vector3 centerPosition,
        Il2CppSystem.Collections.Generic.List<Enemies.EnemyAgent> foundEnemies)
    {
        CombatTracker.CreditBotScan(centerPosition, foundEnemies);
    }
}

[HarmonyPatch]
static class BotScanActionPatch
{
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        return ImpactTargets.Methods(
            typeof(Player.PlayerBotActionUseEnemyScanner), "UpdateStateScan");
    }

    [HarmonyPrefix]
    static void Prefix(Player.PlayerBotActionUseEnemyScanner __instance)
    {
        CombatTracker.BeginBotScanAction(__instance);
    }

    /// <summary>
    /// Harmony runs a finalizer even if the update throws, so the end call still runs; returning
    /// the exception unchanged lets it propagate.
    /// </summary>
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception)
    {
        CombatTracker.EndBotScanAction();
        return __exception;
    }
}
