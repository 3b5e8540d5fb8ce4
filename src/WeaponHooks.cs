using System;
using System.Collections.Generic;
using System.Reflection;
using GameData;
using Gear;
using HarmonyLib;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

// Harmony hooks kept separate from CombatTracker: all shot attribution decisions live there.
// Fire(bool) of the bullet weapon, the shotgun and both networked variants is bracketed: the
// prefix opens a capture, the postfix closes a completed call and the finalizer closes a failed one.
[HarmonyPatch]
internal static class WeaponFirePatch
{
    /// <summary>
    /// DeclaredMethod matches only a Fire(bool) declared on that type itself, not one it inherits,
    /// so each of the four types is listed by name.
    /// </summary>
    internal static IEnumerable<MethodBase> TargetMethods()
    {
        var types = (Type[])[
            typeof(BulletWeapon),
            typeof(Shotgun),
            typeof(BulletWeaponSynced),
            typeof(ShotgunSynced)
        ];
        foreach (var type in types)
            yield return AccessTools.DeclaredMethod(type, "Fire", [typeof(bool)])!;
    }
    /// <summary>
    /// __state carries the capture from this prefix to the postfix or finalizer of the same call,
    /// so each Fire call has its own capture.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(BulletWeapon __instance, out FireCapture __state) => __state = CombatTracker.BeginFire(__instance);

    /// <summary>
    /// Harmony skips postfixes when the original throws, so this closes only completed calls.
    /// Together with the finalizer, each capture is closed exactly once.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(FireCapture __state) => CombatTracker.EndFire(__state, true);

    [HarmonyFinalizer]
    // Harmony supplies the method exception to finalizers; only a failed call is closed here.
    static void Finalizer(Exception? __exception, FireCapture __state)
    {
        if (__exception != null)
            CombatTracker.EndFire(__state, false);
    }
}

// Every completed Weapon.CastWeaponRay hands its hit data to the combat tracker.
[HarmonyPatch]
internal static class ProjectileRayPatch
{
    /// <summary>
    /// The second parameter is a ref parameter in the target, so it is matched with MakeByRefType.
    /// AccessTools.Method returns null when no overload matches this signature.
    /// </summary>
    internal static MethodBase? TargetMethod() => AccessTools.Method(typeof(Weapon), "CastWeaponRay",
        [typeof(Transform), typeof(Weapon.WeaponHitData).MakeByRefType(), typeof(Vector3), typeof(int)]);

    /// <summary>
    /// Runs after the ray has been cast, so the hit data it hands on is what the cast produced.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(Weapon.WeaponHitData weaponRayData) => CombatTracker.OnWeaponRay(weaponRayData);
}

// Dam_EnemyDamageLimb.BulletDamage reports each limb contact with its source agent; the source
// filter owned by CombatTracker decides which contacts count.
[HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage))]
internal static class EnemyPelletContactPatch
{
    [HarmonyPostfix]
    static void Postfix(Dam_EnemyDamageLimb __instance, Agents.Agent sourceAgent) =>
        CombatTracker.OnEnemyLimbHit(__instance, sourceAgent);
}

// PlayerInventorySynced.GetSync is the probe for a remote player's inventory state.
[HarmonyPatch(typeof(PlayerInventorySynced), nameof(PlayerInventorySynced.GetSync))]
internal static class RemoteShotsPatch
{
    /// <summary>
    /// Runs before GetSync, so the tracker sees the remote inventory before the sync is built.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(PlayerInventorySynced __instance) => CombatTracker.OnRemoteSync(__instance);
}

// SentryGunInstance_Firing_Bullets.UpdateFireMaster is bracketed by a sentry scope; the finalizer
// closes that scope on every path, an exception included.
[HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), nameof(SentryGunInstance_Firing_Bullets.UpdateFireMaster))]
internal static class SentryDamageSourcePatch
{
    /// <summary>
    /// There is no postfix here, because the finalizer runs on normal return and on exception
    /// alike. Ending the scope in a postfix as well would close it twice.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(SentryGunInstance_Firing_Bullets __instance, out SentryScope __state) =>
        __state = ToolStatsTracker.BeginSentry(__instance);

    /// <summary>
    /// Without an __exception parameter this finalizer observes the call without replacing the
    /// original's exception outcome.
    /// </summary>
    [HarmonyFinalizer]
    // The tool tracker only needs the closure, not the exception.
    static void Finalizer(SentryScope __state) => ToolStatsTracker.EndSentry(__state);
}
