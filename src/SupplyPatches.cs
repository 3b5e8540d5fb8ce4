using System;
using HarmonyLib;
using Player;

namespace SelroTra.GTFOCombatPanel;

// The ammo and health entry points of SupplyTracker: the pack user's own give, the replicated give
// packet that names the receiver, each change to the receiver's ammo storage inside either, and
// the add-health packet. The finalizers close a give whether or not the game's call throws.

/// <summary>
/// The receiver is the instance. The give is remembered so the pickup that follows can name its
/// giver, and the receiver's storage is measured while the call runs.
/// </summary>
[HarmonyPatch(typeof(PlayerAgent), nameof(PlayerAgent.GiveAmmoRel))]
internal static class AmmoGivePatch
{
    [HarmonyPrefix]
    private static void Prefix(PlayerAgent __instance, PlayerAgent giverAgent, float ammoStandardRel, float ammoSpecialRel,
        float ammoClassRel, out SupplyTracker.AmmoScope __state)
    {
        SupplyTracker.NoteGive(__instance, giverAgent, ammoStandardRel, ammoSpecialRel, ammoClassRel);
        __state = SupplyTracker.BeginAmmo(__instance, giverAgent);
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(SupplyTracker.AmmoScope __state, Exception __exception)
    {
        SupplyTracker.EndAmmo(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(PlayerBackpackManager), nameof(PlayerBackpackManager.ReceiveAmmoGive))]
internal static class AmmoGivePacketPatch
{
    [HarmonyPrefix]
    private static void Prefix(pAmmoGive data, out SupplyTracker.AmmoScope __state)
    {
        __state = SupplyTracker.BeginAmmoPacket(data);
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(SupplyTracker.AmmoScope __state, Exception __exception)
    {
        SupplyTracker.EndAmmo(__state, __exception);
        return __exception;
    }
}

/// <summary>
/// The amount is in rounds, as the storage counts its pack. A change that throws is never
/// completed, and the give around it then ends with that error and records nothing.
/// </summary>
[HarmonyPatch(typeof(PlayerAmmoStorage), nameof(PlayerAmmoStorage.PickupAmmo))]
internal static class AmmoStorageChangePatch
{
    [HarmonyPrefix]
    private static void Prefix(PlayerAmmoStorage __instance, AmmoType ammoType, float ammoAmount, out SupplyTracker.AmmoChange __state)
    {
        __state = SupplyTracker.BeginAmmoChange(__instance, ammoType, ammoAmount);
    }

    [HarmonyPostfix]
    private static void Postfix(SupplyTracker.AmmoChange __state)
    {
        SupplyTracker.CompleteAmmo(__state);
    }
}

/// <summary>
/// The heal is measured against the receiver's health read before the packet is applied.
/// </summary>
[HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveAddHealth))]
internal static class AddHealthPatch
{
    [HarmonyPrefix]
    private static void Prefix(Dam_PlayerDamageBase __instance, pAddHealthData data, out SupplyTracker.HealthChange __state)
    {
        __state = SupplyTracker.CaptureHealth(__instance, data);
    }

    [HarmonyPostfix]
    private static void Postfix(Dam_PlayerDamageBase __instance, SupplyTracker.HealthChange __state)
    {
        SupplyTracker.CompleteHealth(__instance, __state);
    }
}
