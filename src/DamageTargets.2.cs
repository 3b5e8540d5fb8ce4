/*
 * Harmony patches that bracket every damage receive call on enemy and player damage bases. Each
 * prefix captures a DamageSample, holding health before the hit plus source, kind and gear
 * category, and hands it through Harmony's __state to its postfix and finalizer. The postfix
 * records the result. The finalizer runs whether or not the original threw and completes the
 * sample with the exception. Explosions use dedicated capture and record entry points. The limb
 * patches snapshot limb health and report local outgoing damage only on success. A state-change
 * prefix forwards the upcoming game state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Agents;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    internal static class DamageTargets
    {
        /// <summary>
        /// Only methods declared directly on each concrete type are yielded, so a patch can have
        /// zero, one or two targets. A type that merely inherits the method contributes nothing.
        /// </summary>
        internal static IEnumerable<MethodBase> Methods(string name)
        {
            MethodBase enemy = AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), name);
            if (enemy != null) yield return enemy;
            MethodBase player = AccessTools.DeclaredMethod(typeof(Dam_PlayerDamageBase), name);
            if (player != null) yield return player;
        }
    }

    [HarmonyPatch]
    internal static class BulletDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_SyncedDamageBase.ReceiveBulletDamage));
        [HarmonyPrefix]
        private static void Prefix(Dam_SyncedDamageBase __instance, pBulletDamageData data, out DamageSample __state)
        { __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Bullet, data.gearCategoryId); }
        /// <summary>
        /// Only the bullet postfix also passes the packet data; the other kinds record from the
        /// sample alone.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Dam_SyncedDamageBase __instance, pBulletDamageData data, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state, data);
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
    }

    [HarmonyPatch]
    internal static class MeleeDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_SyncedDamageBase.ReceiveMeleeDamage));
        [HarmonyPrefix]
        private static void Prefix(Dam_SyncedDamageBase __instance, pFullDamageData data, out DamageSample __state)
        { __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Melee, data.gearCategoryId); }
        [HarmonyPostfix]
        private static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state);
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
    }

    [HarmonyPatch]
    internal static class FireDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_SyncedDamageBase.ReceiveFireDamage));
        [HarmonyPrefix]
        private static void Prefix(Dam_SyncedDamageBase __instance, pSmallDamageData data, out DamageSample __state)
        { __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Fire, 0); }
        [HarmonyPostfix]
        private static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state);
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
    }

    [HarmonyPatch]
    internal static class PushDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_SyncedDamageBase.ReceivePushDamage));
        [HarmonyPrefix]
        private static void Prefix(Dam_SyncedDamageBase __instance, pFullDamageData data, out DamageSample __state)
        {
            __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Push, data.gearCategoryId);
            // Push damage also credits an interrupt after the capture. On a player damage base
            // TryCast yields null.
            CombatTracker.CreditPushInterrupt(__instance.TryCast<Dam_EnemyDamageBase>(), data.source);
        }
        [HarmonyPostfix]
        private static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state);
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
    }

    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
    internal static class ExpeditionStatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(eGameStateName nextState) => CombatTracker.ObserveState(nextState);
    }

    [HarmonyPatch]
    internal static class LocalBulletDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            ImpactTargets.Methods(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage));
        /// <summary>
        /// Limb health is read before the hit so that the finalizer can compare it with what the
        /// damage left.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(Dam_EnemyDamageLimb __instance, out float __state) => __state = CombatTracker.LimbHealth(__instance);
        [HarmonyFinalizer] private static Exception Finalizer(Dam_EnemyDamageLimb __instance, Agent sourceAgent, uint gearCategoryId, float dam, float __state, Exception __exception)
        { if (__exception == null) CombatTracker.NoteLocalOutgoing(__instance, sourceAgent, __state, DamageKind.Bullet, gearCategoryId, dam); return __exception; }
    }

    [HarmonyPatch]
    internal static class LocalMeleeDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() =>
            ImpactTargets.Methods(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.MeleeDamage));
        [HarmonyPrefix] private static void Prefix(Dam_EnemyDamageLimb __instance, out float __state) => __state = CombatTracker.LimbHealth(__instance);
        [HarmonyFinalizer] private static Exception Finalizer(Dam_EnemyDamageLimb __instance, Agent sourceAgent, uint gearCategoryId, float dam, float __state, Exception __exception)
        { if (__exception == null) CombatTracker.NoteLocalOutgoing(__instance, sourceAgent, __state, DamageKind.Melee, gearCategoryId, dam); return __exception; }
    }

    // Explosions do not route through ReceiveBulletDamage; they are captured
    // and recorded through their own tracker entry points.
    [HarmonyPatch]
    internal static class ExplosionDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_SyncedDamageBase.ReceiveExplosionDamage));
        [HarmonyPrefix]
        private static void Prefix(Dam_SyncedDamageBase __instance, out DamageSample __state) { __state = CombatTracker.CaptureExplosion(__instance); }
        [HarmonyPostfix]
        private static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordExplosion(__instance, __state.HealthBefore);
        [HarmonyFinalizer]
        private static Exception Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
    }
}
