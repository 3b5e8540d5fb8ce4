/*
 * Harmony hooks that forward game events to the combat trackers: enemy damage for stagger credit,
 * two enemy death paths for kill credit, revive state sync and revive completion, and enemy setup
 * for spawn bookkeeping. Most patches resolve their targets through ImpactTargets.Methods, which
 * skips any name AccessTools cannot find. EnemySpawnLedgerPatch instead names its target directly
 * in its attribute.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Utils;
using Player;
using GameData;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using HarmonyX = HarmonyLib;
using Player;
using Agents;
using Enemies;

namespace SelroTra.GTFOCombatPanel
{
    internal static class ImpactTargets
    {
        /// <summary>
        /// Yields a MethodBase for each name that resolves on the type, in the order given; names
        /// that do not resolve are dropped without error.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<MethodBase> Methods(Type type, params string[] names)
        {
            foreach (string name in names)
            {
                MethodBase method = HarmonyLib.AccessTools.Method(type, name);
                if (method != null) yield return method;
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class StaggerDamagePatch
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return ImpactTargets.Methods(typeof(Dam_EnemyDamageBase), "ProcessReceivedDamage");
        }

        /// <summary>
        /// Runs before the game processes the damage: the scout record for this enemy is refreshed
        /// first, then stagger is credited with the incoming damage and hit reaction.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        static void Prefix(Dam_EnemyDamageBase __instance, float damage, Agents.Agent damageSource, ES_HitreactType hitreact)
        {
            ScoutWitness.Refresh(__instance);
            CombatTracker.CreditStagger(__instance, damage, damageSource, hitreact, false);
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class EnemyDeathPatch
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return ImpactTargets.Methods(typeof(Dam_EnemyDamageBase), "InstantDead");
        }

        /// <summary>
        /// Kill credit is reached from both Dam_EnemyDamageBase.InstantDead and EnemyAgent.OnDead.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Dam_EnemyDamageBase __instance)
        {
            CombatTracker.CreditKill(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class EnemyAgentDeathPatch
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return ImpactTargets.Methods(typeof(EnemyAgent), "OnDead");
        }

        [HarmonyLib.HarmonyPostfix]
        static void Postfix(EnemyAgent __instance)
        {
            CombatTracker.CreditKill(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class ReviveStateSyncPatch
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return ImpactTargets.Methods(typeof(Interact_Revive), "SyncReviverState");
        }

        /// <summary>
        /// __0 is Harmony's positional name for the first argument of SyncReviverState.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Interact_Revive.pPlayerReviveState __0)
        {
            CombatTracker.ObserveReviveState(__0);
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class ReviveCompletionPatch
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return ImpactTargets.Methods(typeof(PLOC_Downed), "OnPlayerRevived");
        }

        /// <summary>
        /// Runs after the game's revive handling on the downed state, so the revive is confirmed
        /// only once it has completed.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(PLOC_Downed __instance)
        {
            CombatTracker.ConfirmRevive(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EnemyAgent), "Setup")]
    internal static class EnemySpawnLedgerPatch
    {
        /// <summary>
        /// Records the spawn first, then clears glue bookkeeping, then registers the enemy with
        /// ScoutWitness.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(EnemyAgent __instance)
        {
            CombatTracker.ObserveEnemySpawn(__instance);
            // A reused native agent must not inherit bookkeeping from its
            // previous occupant, especially after that occupant was glued.
            ToolStatsTracker.ForgetGluedEnemy(__instance);
            ScoutWitness.Spawn(__instance);
        }
    }
}
