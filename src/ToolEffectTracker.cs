/*
 * Harmony hooks on sentry, glue-gun, weak-door and mine-deployer methods, each forwarding the
 * patched instance and arguments to ToolStatsTracker. Paired hooks carry a value from an early
 * stage to a later one through Harmony's __state. Sentry shots and mine explosions use a prefix
 * plus finalizer, and door melee hits use a prefix plus postfix. The other hooks are single
 * postfixes or prefixes that report setup, firing, placement, pickup, contact and teardown.
 * MineBlastScope and GlueDoorHitSample are the __state types for those pairs.
 */
using System;
using Agents;
using BepInEx.Unity.IL2CPP.Hook;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Immutable pair of a player agent and a sentry firing component, captured together as one value.
/// </summary>
internal readonly struct SentryScope
{
    internal readonly Player.PlayerAgent PreviousOwner;
    internal readonly SentryGunInstance_Firing_Bullets PreviousSentry;

    internal SentryScope(
        Player.PlayerAgent owner,
        SentryGunInstance_Firing_Bullets sentry)
    {
        PreviousOwner = owner;
        PreviousSentry = sentry;
    }
}

/// <summary>
/// Returned by BeginMineBlast in the explosion prefix and handed unchanged to EndMineBlast in the
/// finalizer; readonly fields keep that snapshot fixed between the two calls.
/// </summary>
internal readonly struct MineBlastScope
{
    internal readonly ulong PreviousOwner;
    internal readonly bool PreviousMineBlast;
    internal readonly bool PreviousEquipmentMineBlast;

    internal MineBlastScope(
        ulong owner,
        bool mineBlast,
        bool equipmentMineBlast)
    {
        PreviousOwner = owner;
        PreviousMineBlast = mineBlast;
        PreviousEquipmentMineBlast = equipmentMineBlast;
    }
}

/// <summary>
/// Built before a weak door's MeleeDamage runs and consumed after it; Door, Attacker, SearchId and
/// Frame match the four fields of the identity tuples in the ledger's _glueDoorHits set, and Owner
/// is carried alongside them.
/// </summary>
internal readonly struct GlueDoorHitSample
{
    internal readonly IntPtr Door;
    internal readonly IntPtr Attacker;
    internal readonly uint SearchId;
    internal readonly int Frame;
    internal readonly ulong Owner;

    internal GlueDoorHitSample(
        IntPtr door,
        IntPtr attacker,
        uint searchId,
        int frame,
        ulong owner)
    {
        Door = door;
        Attacker = attacker;
        SearchId = searchId;
        Frame = frame;
        Owner = owner;
    }
}

[HarmonyPatch(
    typeof(SentryGunInstance_Firing_Bullets),
    nameof(SentryGunInstance_Firing_Bullets.FireBullet))]
static class SentryShotPatch
{
    /// <summary>
    /// Runs before FireBullet with its doDamage argument; the returned scope reaches the finalizer
    /// through Harmony's __state.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(
        SentryGunInstance_Firing_Bullets __instance,
        bool doDamage,
        out SentryShotScope __state)
    {
        __state = ToolStatsTracker.BeginSentryShot(__instance, doDamage);
    }

    /// <summary>
    /// A finalizer runs whether FireBullet returns or throws, so EndSentryShot is reached on both
    /// paths; returning __exception unchanged lets an exception propagate as before, or null when
    /// there was none.
    /// </summary>
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, SentryShotScope __state)
    {
        ToolStatsTracker.EndSentryShot(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(GlueGunProjectile), nameof(GlueGunProjectile.Fire))]
static class GlueShotPatch
{
    /// <summary>
    /// Runs only after Fire returns normally, with the owner the projectile was fired for.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(GlueGunProjectile __instance, PlayerAgent owner)
    {
        ToolStatsTracker.CreditGlueProjectile(__instance, owner);
    }
}

[HarmonyPatch(
    typeof(GlueGunProjectile),
    nameof(GlueGunProjectile.SyncDestroy))]
static class GlueProjectileDestroyPatch
{
    /// <summary>
    /// Postfix on SyncDestroy, so the tracker drops this projectile after the game has handled its
    /// destruction.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(GlueGunProjectile __instance)
    {
        ToolStatsTracker.ForgetGlueProjectile(__instance);
    }
}

[HarmonyPatch(
    typeof(Dam_EnemyDamageBase),
    nameof(Dam_EnemyDamageBase.AddToTotalGlueVolume))]
static class GlueEnemyContactPatch
{
    /// <summary>
    /// Fires after each AddToTotalGlueVolume call, passing the enemy damage component and the
    /// projectile whose glue was added.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(
        Dam_EnemyDamageBase __instance,
        GlueGunProjectile proj)
    {
        ToolStatsTracker.CreditGlueContact(__instance, proj);
    }
}

[HarmonyPatch(
    typeof(LG_WeakDoorBladeDamage),
    nameof(LG_WeakDoorBladeDamage.AddGlue))]
static class GlueDoorApplicationPatch
{
    [HarmonyPostfix]
    static void Postfix(
        LG_WeakDoorBladeDamage __instance,
        GlueGunProjectile proj)
    {
        ToolStatsTracker.CreditGlueDoorApplication(__instance, proj);
    }
}

[HarmonyPatch(
    typeof(LG_WeakDoorBladeDamage),
    nameof(LG_WeakDoorBladeDamage.ClearGlue))]
static class GlueDoorClearPatch
{
    [HarmonyPostfix]
    static void Postfix(LG_WeakDoorBladeDamage __instance)
    {
        ToolStatsTracker.ForgetGlueDoor(__instance);
    }
}

[HarmonyPatch(
    typeof(LG_WeakDoorBladeDamage),
    nameof(LG_WeakDoorBladeDamage.MeleeDamage))]
static class GluedDoorMeleeHitPatch
{
    /// <summary>
    /// Captures the door and attacking agent before MeleeDamage runs; the sample is only credited
    /// in the postfix, which Harmony skips if MeleeDamage throws.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(
        LG_WeakDoorBladeDamage __instance,
        Agent sourceAgent,
        out GlueDoorHitSample __state)
    {
        __state = ToolStatsTracker.CaptureGlueDoorHit(__instance, sourceAgent);
    }

    [HarmonyPostfix]
    static void Postfix(GlueDoorHitSample __state)
    {
        ToolStatsTracker.CreditGlueDoorHit(__state);
    }
}

[HarmonyPatch(
    typeof(MineDeployerFirstPerson),
    nameof(MineDeployerFirstPerson.OnStickyMineSpawned))]
static class MineEquipmentDeploymentPatch
{
    /// <summary>
    /// Receives the deployer, the spawned synced item and the placing player together.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(
        MineDeployerFirstPerson __instance,
        ISyncedItem item,
        PlayerAgent sourceAgent)
    {
        ToolStatsTracker.CreditMineDeployment(__instance, item, sourceAgent);
    }
}

[HarmonyPatch(
    typeof(MineDeployerFirstPerson),
    nameof(MineDeployerFirstPerson.PlaceMine))]
static class MinePlaceActionPatch
{
    [HarmonyPostfix]
    static void Postfix(MineDeployerFirstPerson __instance)
    {
        ToolStatsTracker.ReportMinePlaceAction(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance),
    nameof(MineDeployerInstance.OnSpawn))]
static class MineInstanceSpawnPatch
{
    [HarmonyPostfix]
    static void Postfix(MineDeployerInstance __instance)
    {
        ToolStatsTracker.CreditMineInstanceSpawn(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance),
    nameof(MineDeployerInstance.SyncedTrigger))]
static class MineTriggerPatch
{
    [HarmonyPostfix]
    static void Postfix(MineDeployerInstance __instance)
    {
        ToolStatsTracker.CreditMineTrigger(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance),
    nameof(MineDeployerInstance.PickUp))]
static class MinePickupPatch
{
    /// <summary>
    /// Runs as a prefix, before PickUp executes; SyncedPickup has the same hook, so local and
    /// synced pickups both reach CreditMinePickup.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(MineDeployerInstance __instance)
    {
        ToolStatsTracker.CreditMinePickup(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance),
    nameof(MineDeployerInstance.SyncedPickup))]
static class MineSyncedPickupPatch
{
    [HarmonyPrefix]
    static void Prefix(MineDeployerInstance __instance)
    {
        ToolStatsTracker.CreditMinePickup(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance),
    nameof(MineDeployerInstance.OnDestroy))]
static class MineDestroyedPatch
{
    /// <summary>
    /// Postfix on OnDestroy, so the tracker releases this mine after the destroy callback has run.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(MineDeployerInstance __instance)
    {
        ToolStatsTracker.ForgetMine(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance_Detonate_Explosive),
    nameof(MineDeployerInstance_Detonate_Explosive.DoExplode))]
static class MineExplosionAttributionPatch
{
    /// <summary>
    /// Begins attribution before DoExplode; the finalizer ends it even if the explosion throws,
    /// with the scope from BeginMineBlast passed back unchanged.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(
        MineDeployerInstance_Detonate_Explosive __instance,
        out MineBlastScope __state)
    {
        __state = ToolStatsTracker.BeginMineBlast(__instance);
    }

    [HarmonyFinalizer]
    static Exception Finalizer(
        Exception __exception,
        MineBlastScope __state)
    {
        ToolStatsTracker.EndMineBlast(__state);
        return __exception;
    }
}

[HarmonyPatch(
    typeof(SentryGunInstance_Firing_Bullets),
    nameof(SentryGunInstance_Firing_Bullets.Setup))]
static class SentryFiringEventPatch
{
    /// <summary>
    /// Registers the sentry after Setup has finished on the firing component.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(SentryGunInstance_Firing_Bullets __instance)
    {
        ToolStatsTracker.SetupSentry(__instance);
    }
}

[HarmonyPatch(
    typeof(MineDeployerInstance_Detonate_Explosive),
    nameof(MineDeployerInstance_Detonate_Explosive.Setup))]
static class MineCoreSetupPatch
{
    /// <summary>
    /// Reports the explosive core as ready once its Setup completes.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(MineDeployerInstance_Detonate_Explosive __instance)
    {
        ToolStatsTracker.CreditMineCoreReady(__instance);
    }
}
