/*
 * Harmony patches hook game methods on sentries, glue projectiles, weak doors and mines, and
 * forward each __instance and its arguments to static ToolStatsTracker methods. Several hooks pair
 * a prefix with a finalizer or postfix through Harmony's __state. The prefix captures a value
 * before the original runs, and the later hook hands it back afterward. The small structs are
 * those carried values: previous owner and flag snapshots, and a sample of a melee hit on a glued
 * door.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace SelroTra.GTFOCombatPanel
{
    internal readonly struct SentryScope
    {
        internal readonly Player.PlayerAgent PreviousOwner;
        internal readonly SentryGunInstance_Firing_Bullets PreviousSentry;

        internal SentryScope(Player.PlayerAgent owner, SentryGunInstance_Firing_Bullets sentry)
        {
            PreviousOwner = owner;
            PreviousSentry = sentry;
        }
    }

    internal readonly struct MineBlastScope
    {
        internal readonly ulong PreviousOwner;
        internal readonly bool PreviousMineBlast;
        internal readonly bool PreviousEquipmentMineBlast;

        internal MineBlastScope(ulong owner, bool mineBlast, bool equipmentMineBlast)
        {
            PreviousOwner = owner;
            PreviousMineBlast = mineBlast;
            PreviousEquipmentMineBlast = equipmentMineBlast;
        }
    }

    /// <summary>
    /// Captured in the melee prefix before the door takes damage and handed unchanged to the
    /// postfix for crediting.
    /// </summary>
    internal readonly struct GlueDoorHitSample
    {
        internal readonly nint Door;
        internal readonly nint Attacker;
        internal readonly uint SearchId;
        internal readonly int Frame;
        internal readonly ulong Owner;

        internal GlueDoorHitSample(nint door, nint attacker, uint searchId, int frame, ulong owner)
        {
            Door = door;
            Attacker = attacker;
            SearchId = searchId;
            Frame = frame;
            Owner = owner;
        }

        /// <summary>
        /// The default sample, returned when nothing may be credited, has no door.
        /// </summary>
        internal bool IsValid => Door != 0 && Attacker != 0 && Owner != 0;
    }

    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), nameof(SentryGunInstance_Firing_Bullets.FireBullet))]
    internal static class SentryShotPatch
    {
        [HarmonyPrefix]
        private static void Prefix(SentryGunInstance_Firing_Bullets __instance, bool doDamage, out SentryShotScope __state)
        {
            // The shot scope is taken before FireBullet runs, so damage dealt during the shot can
            // be tied to this sentry.
            __state = ToolStatsTracker.BeginSentryShot(__instance, doDamage);
        }

        /// <summary>
        /// A finalizer runs even when FireBullet throws, so EndSentryShot always pairs with the
        /// prefix. Returning __exception rethrows it unchanged.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception, SentryShotScope __state)
        {
            ToolStatsTracker.EndSentryShot(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GlueGunProjectile), nameof(GlueGunProjectile.Fire))]
    internal static class GlueShotPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GlueGunProjectile __instance, Player.PlayerAgent owner)
        {
            // Runs after Fire, so the projectile is registered with its owner before any contact
            // can be credited.
            ToolStatsTracker.CreditGlueProjectile(__instance, owner);
        }
    }

    [HarmonyPatch(typeof(GlueGunProjectile), nameof(GlueGunProjectile.SyncDestroy))]
    internal static class GlueProjectileDestroyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GlueGunProjectile __instance)
        {
            // Clears the projectile's identities on synced destroy, which lets a reused pointer
            // start fresh.
            ToolStatsTracker.ForgetGlueProjectile(__instance);
        }
    }

    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.AddToTotalGlueVolume))]
    internal static class GlueEnemyContactPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Dam_EnemyDamageBase __instance, GlueGunProjectile proj)
        {
            // Runs after glue volume is added to the enemy, so each contact reaches the tracker
            // once the game has applied it.
            ToolStatsTracker.CreditGlueContact(__instance, proj);
        }
    }

    [HarmonyPatch(typeof(LevelGeneration.LG_WeakDoorBladeDamage), nameof(LevelGeneration.LG_WeakDoorBladeDamage.AddGlue))]
    internal static class GlueDoorApplicationPatch
    {
        [HarmonyPostfix]
        private static void Postfix(LevelGeneration.LG_WeakDoorBladeDamage __instance, GlueGunProjectile proj)
        {
            ToolStatsTracker.CreditGlueDoorApplication(__instance, proj);
        }
    }

    [HarmonyPatch(typeof(LevelGeneration.LG_WeakDoorBladeDamage), nameof(LevelGeneration.LG_WeakDoorBladeDamage.ClearGlue))]
    internal static class GlueDoorClearPatch
    {
        [HarmonyPostfix]
        private static void Postfix(LevelGeneration.LG_WeakDoorBladeDamage __instance)
        {
            ToolStatsTracker.ForgetGlueDoor(__instance);
        }
    }

    [HarmonyPatch(typeof(LevelGeneration.LG_WeakDoorBladeDamage), nameof(LevelGeneration.LG_WeakDoorBladeDamage.MeleeDamage))]
    internal static class GluedDoorMeleeHitPatch
    {
        [HarmonyPrefix]
        private static void Prefix(LevelGeneration.LG_WeakDoorBladeDamage __instance, Agents.Agent sourceAgent, out GlueDoorHitSample __state)
        {
            // The sample is taken before MeleeDamage runs and is passed to the postfix through
            // __state.
            __state = ToolStatsTracker.CaptureGlueDoorHit(__instance, sourceAgent);
        }

        [HarmonyPostfix]
        private static void Postfix(GlueDoorHitSample __state)
        {
            ToolStatsTracker.CreditGlueDoorHit(__state);
        }
    }

    [HarmonyPatch(typeof(MineDeployerFirstPerson), nameof(MineDeployerFirstPerson.OnStickyMineSpawned))]
    internal static class MineEquipmentDeploymentPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineDeployerFirstPerson __instance, ISyncedItem item, Player.PlayerAgent sourceAgent)
        {
            ToolStatsTracker.CreditMineDeployment(__instance, item, sourceAgent);
        }
    }

    [HarmonyPatch(typeof(MineDeployerFirstPerson), nameof(MineDeployerFirstPerson.PlaceMine))]
    internal static class MinePlaceActionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineDeployerFirstPerson __instance)
        {
            ToolStatsTracker.ReportMinePlaceAction(__instance);
        }
    }

    /// <summary>
    /// The target is named by string, so it is not checked at compile time.
    /// </summary>
    [HarmonyPatch(typeof(MineDeployerInstance), "OnSpawn")]
    internal static class MineInstanceSpawnPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineDeployerInstance __instance)
        {
            ToolStatsTracker.CreditMineInstanceSpawn(__instance);
        }
    }

    [HarmonyPatch(typeof(MineDeployerInstance), nameof(MineDeployerInstance.SyncedTrigger))]
    internal static class MineTriggerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineDeployerInstance __instance)
        {
            ToolStatsTracker.CreditMineTrigger(__instance);
        }
    }

    [HarmonyPatch(typeof(MineDeployerInstance), nameof(MineDeployerInstance.PickUp))]
    internal static class MinePickupPatch
    {
        /// <summary>
        /// Runs before PickUp, so the tracker sees the instance before the original method acts on
        /// it.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(MineDeployerInstance __instance)
        {
            ToolStatsTracker.CreditMinePickup(__instance);
        }
    }

    [HarmonyPatch(typeof(MineDeployerInstance), nameof(MineDeployerInstance.SyncedPickup))]
    internal static class MineSyncedPickupPatch
    {
        /// <summary>
        /// The synced route feeds the same credit call as a local pickup.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(MineDeployerInstance __instance)
        {
            ToolStatsTracker.CreditMinePickup(__instance);
        }
    }

    [HarmonyPatch(typeof(MineDeployerInstance), nameof(MineDeployerInstance.OnDestroy))]
    internal static class MineDestroyedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineDeployerInstance __instance)
        {
            // Runs after OnDestroy and hands the instance to ForgetMine, so its identities are
            // dropped.
            ToolStatsTracker.ForgetMine(__instance);
        }
    }

    [HarmonyPatch(typeof(MineDeployerInstance_Detonate_Explosive), "DoExplode")]
    internal static class MineExplosionAttributionPatch
    {
        [HarmonyPrefix]
        private static void Prefix(
            MineDeployerInstance_Detonate_Explosive __instance,
            out MineBlastScope __state)
        {
            // The blast scope is set before DoExplode, so damage from the explosion can be
            // attributed to the mine.
            __state = ToolStatsTracker.BeginMineBlast(__instance);
        }

        /// <summary>
        /// Runs even when DoExplode throws, so the blast scope is always ended. Returning
        /// __exception keeps the original failure.
        /// </summary>
        [HarmonyFinalizer]
        private static System.Exception Finalizer(
            System.Exception __exception,
            MineBlastScope __state)
        {
            ToolStatsTracker.EndMineBlast(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SentryGunInstance_Firing_Bullets), nameof(SentryGunInstance_Firing_Bullets.Setup))]
    internal static class SentryFiringEventPatch
    {
        [HarmonyPostfix]
        private static void Postfix(SentryGunInstance_Firing_Bullets __instance)
        {
            ToolStatsTracker.SetupSentry(__instance);
        }
    }

    [HarmonyPatch(typeof(MineDeployerInstance_Detonate_Explosive), nameof(MineDeployerInstance_Detonate_Explosive.Setup))]
    internal static class MineCoreSetupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineDeployerInstance_Detonate_Explosive __instance)
        {
            ToolStatsTracker.CreditMineCoreReady(__instance);
        }
    }
}
