/*
 * Hooks four game methods with Harmony so pack use feeds SupplyTracker. The human and bot apply
 * methods open a bracket in a prefix and close it in a shared finalizer. GiveHealth reports each
 * give against the innermost open bracket, and GiveDisinfection reports an excluded give. Install
 * records which hooks attached and logs one summary line. Each hook catches its own exceptions and
 * passes them to SupplyTracker.NoteDiagnostic, and no prefix skips the original method.
 */
namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;
using System.Reflection;
using Gear;
using Player;

// The pack application entry points. A patch may fail to resolve in this build; each outcome is
// recorded and logged, and an error inside a patch is reported as a diagnostic instead of
// reaching the game.
internal static class PackApplicationPatches
{
    /// <summary>
    /// Set by Install; a call without a Harmony instance leaves these flags as they were.
    /// </summary>
    internal static bool HumanApplyInstalled { get; private set; }
    internal static bool BotApplyInstalled { get; private set; }
    internal static bool HealthGiveInstalled { get; private set; }
    internal static bool DisinfectionInstalled { get; private set; }
    internal static string Problem { get; private set; } = "not installed";

    /// <summary>
    /// Counts attached hooks, from 0 to 4.
    /// </summary>
    internal static int Resolved =>
        (HumanApplyInstalled ? 1 : 0) + (BotApplyInstalled ? 1 : 0) +
        (HealthGiveInstalled ? 1 : 0) + (DisinfectionInstalled ? 1 : 0);

    // A medical pack count needs the human apply bracket and GiveHealth; without them it stays
    // unknown rather than 0.
    internal static bool MedicalPacksCountable => HumanApplyInstalled && HealthGiveInstalled;

    internal static void Install(HarmonyLib.Harmony? harmony)
    {
        if (harmony == null) { Problem = "no Harmony instance"; return; }

        // Gets one message for each entry point that could not be found or patched; the messages
        // are joined into Problem.
        List<string> missing = new(4);
        HumanApplyInstalled = Patch(
            harmony,
            HarmonyLib.AccessTools.Method(typeof(ResourcePackFirstPerson), nameof(ResourcePackFirstPerson.ApplyPack)),
            nameof(ApplyPackPrefix),
            nameof(ApplyFinalizer),
            "ResourcePackFirstPerson.ApplyPack",
            missing);
        BotApplyInstalled = Patch(
            harmony,
            HarmonyLib.AccessTools.Method(typeof(ResourcePackFirstPerson), nameof(ResourcePackFirstPerson.ApplyPackBot)),
            nameof(ApplyPackBotPrefix),
            nameof(ApplyFinalizer),
            "ResourcePackFirstPerson.ApplyPackBot",
            missing);
        // GiveHealth and GiveDisinfection get prefixes only; a health give is tied to an apply
        // through the open-bracket stack, not through __state.
        HealthGiveInstalled = Patch(
            harmony,
            HarmonyLib.AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveHealth)),
            nameof(HealthGivePrefix),
            null,
            "PlayerAgent.GiveHealth",
            missing);
        DisinfectionInstalled = Patch(
            harmony,
            HarmonyLib.AccessTools.Method(typeof(PlayerAgent), nameof(PlayerAgent.GiveDisinfection)),
            nameof(DisinfectionPrefix),
            null,
            "PlayerAgent.GiveDisinfection",
            missing);

        Problem = missing.Count == 0 ? "all four native entry points resolved" : string.Join("; ", missing);
        Plugin.Logger?.LogInfo(
            "[DIAG] pack application contract: resolved=" + Resolved + "/4; humanApply=" + HumanApplyInstalled +
            ", botApply=" + BotApplyInstalled + ", giveHealth=" + HealthGiveInstalled +
            ", disinfection=" + DisinfectionInstalled + "; " + Problem +
            (MedicalPacksCountable ? string.Empty : "; a medical pack count that depends on a missing entry point stays unknown rather than 0"));
    }

    private static bool Patch(
        HarmonyLib.Harmony harmony,
        MethodBase? target,
        string prefix,
        string? finalizer,
        string label,
        List<string> problems)
    {
        // A null target means AccessTools found no such method; this is recorded, not thrown.
        if (target == null)
        {
            problems.Add(label + " is not in this build");
            return false;
        }

        try
        {
            // Finds the private hook on this class by name; if the name resolves to nothing, the
            // patch goes on without that hook.
            MethodInfo? pre = HarmonyLib.AccessTools.Method(typeof(PackApplicationPatches), prefix);
            MethodInfo? fin = finalizer == null
                ? null
                : HarmonyLib.AccessTools.Method(typeof(PackApplicationPatches), finalizer);
            harmony.Patch(
                target,
                prefix: pre == null ? null : new HarmonyLib.HarmonyMethod(pre),
                finalizer: fin == null ? null : new HarmonyLib.HarmonyMethod(fin));
            return true;
        }
        catch (Exception e)
        {
            problems.Add(label + " could not be patched: " + e.Message);
            return false;
        }
    }

    private static void ApplyPackPrefix(ResourcePackFirstPerson __instance, ref PackBracket? __state)
    {
        // Cleared first so that a throwing BeginApply hands the finalizer null.
        __state = null;
        try
        {
            // A null instance passes a null owner to BeginApply.
            __state = SupplyTracker.BeginApply(__instance != null ? __instance.Owner : null, false);
        }
        catch (Exception e)
        {
            SupplyTracker.NoteDiagnostic("pack-apply-prefix", e);
        }
    }

    private static void ApplyPackBotPrefix(PlayerAgent ownerAgent, PlayerAgent receiverAgent, ref PackBracket? __state)
    {
        __state = null;
        try
        {
            __state = SupplyTracker.BeginApply(ownerAgent, true);
        }
        catch (Exception e)
        {
            SupplyTracker.NoteDiagnostic("pack-apply-bot-prefix", e);
        }
    }

    /// <summary>
    /// Harmony passes in the __state set by the same method's prefix and runs this whether or not
    /// the original method threw.
    /// </summary>
    private static Exception? ApplyFinalizer(PackBracket? __state, Exception? __exception)
    {
        try
        {
            SupplyTracker.EndApply(__state, __exception);
        }
        catch (Exception e)
        {
            SupplyTracker.NoteDiagnostic("pack-apply-finalizer", e);
        }
        // Returning the original exception unchanged lets Harmony rethrow it as is; only errors
        // raised by EndApply are swallowed.
        return __exception;
    }

    private static void HealthGivePrefix(
        PlayerAgent __instance,
        PlayerAgent giverAgent,
        float amountRel)
    {
        try
        {
            // Applications.Current is the innermost open bracket, so a give made during an apply
            // is matched to that bracket.
            SupplyTracker.NoteHealthGive(SupplyTracker.Applications.Current, __instance, giverAgent, amountRel);
        }
        catch (Exception e)
        {
            SupplyTracker.NoteDiagnostic("pack-give-prefix", e);
        }
    }

    private static void DisinfectionPrefix(
        PlayerAgent __instance,
        float amountRel)
    {
        try
        {
            // Disinfection goes only to NoteExcludedGive and never to an open bracket.
            SupplyTracker.NoteExcludedGive(__instance, amountRel);
        }
        catch (Exception e)
        {
            SupplyTracker.NoteDiagnostic("pack-excluded-prefix", e);
        }
    }
}
