/*
 * Hooks game methods through Harmony to measure combat and to follow the results-page reveal. Each
 * damage patch captures a sample before the game's receive method, records it after, and completes
 * it in a finalizer whether or not the method threw; EnemyDeathLedger nests those calls per enemy
 * and credits each death once per spawn. CompletionTargets gathers the sector-icon holders handed
 * over during each BlinkIn and pairs them with the blink routines that start and finish for them.
 * ConfigWatcher turns file changes into reload requests, ignoring this session's own saves. Two
 * bridges find the ExtraWeaponCustomization assembly by name at runtime and feed its damage and
 * projectile events into the same tracker.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using CellMenu;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Reflection;
namespace SelroTra.GTFOCombatPanel;
/// <summary>
/// Every target is keyed by its GameObject's native pointer, the same key SectorBlinkRoutinePatch
/// and SectorBlinkFinishedPatch pass to the ledger, so all three sides name one object alike. The
/// order per page is BeginPage, then for each BlinkIn call BeginCall, Require and SchedulesClosed.
/// </summary>
internal static class CompletionTargets
{
    internal static readonly BlinkCompletionLedger Ledger = new();
    /// <summary>
    /// Each diagnostic is logged at most once per page; BeginPage clears both flags.
    /// </summary>
    static bool _skipReported, _scheduleReported;
    // Targets handed over during the current sector BlinkIn call; closed against the
    // ledger when that call returns.
    static readonly System.Collections.Generic.List<long> Window = new(8);
    internal static void BeginPage()
    {
        // Resetting the ledger, the flags and the window together keeps one page's targets and
        // reports from leaking into the next.
        Ledger.Clear();
        _skipReported = false;
        _scheduleReported = false;
        Window.Clear();
    }
    internal static void Require(GameObject? target, bool name)
    {
        if (target == null) return;
        var native = target.Pointer.ToInt64();
        Ledger.Require(native, name);
        // The window keeps only this call's targets, so SchedulesClosed checks exactly what one
        // BlinkIn handed over.
        Window.Add(native);
    }
    internal static void BeginCall()
    {
        // Without this clear, targets left by an earlier call would be closed again against this
        // one.
        Window.Clear();
    }
    // A holder this build does not hand over is skipped rather than marking the ledger
    // impossible. The sector title is only owed while it is visible.
    internal static void Require(CM_ExpeditionSectorIcon icon)
    {
        if (icon == null) return;
        RequireOptional(icon, icon.m_bgHolder, false, "m_bgHolder");
        RequireOptional(icon, icon.m_skullHolder, false, "m_skullHolder");
        if (icon.m_titleVisible)
            RequireOptional(icon, icon.m_title != null ? icon.m_title.gameObject : null, true, "m_title");
    }
    static void RequireOptional(CM_ExpeditionSectorIcon icon, GameObject? target, bool name, string field)
    {
        if (target != null)
        {
            Require(target, name);
            return;
        }
        // The first missing holder on a page is logged; later ones are skipped silently.
        if (_skipReported) return;
        _skipReported = true;
        Plugin.Logger?.LogWarning("[DIAG] completion target skipped: field=" + field +
            ", icon=" + icon.Pointer.ToInt64() + ", name=" + name.ToString().ToLowerInvariant() +
            ", pageTargets=" + Ledger.Count + "; this build's sector icon hands over no such " +
            "holder, so this target is not part of the page's reveal. It is skipped rather than " +
            "marking the ledger impossible: 'this build has no such object' is not 'this page's " +
            "reveal can never finish'.");
    }
    internal static void SchedulesClosed()
    {
        // The returned value is read as the number of window targets that got no routine; zero or
        // less logs nothing.
        var unscheduled = Ledger.CloseSchedule(Window);
        Window.Clear();
        if (unscheduled <= 0 || _scheduleReported) return;
        _scheduleReported = true;
        Plugin.Logger?.LogInfo("[DIAG] completion target not scheduled: " + unscheduled + " target(s) " +
            "a sector BlinkIn handed over received no SetActiveBlink routine inside that same " +
            "call (required=" + Ledger.Required + ", counted=" + Ledger.Count + ", unscheduled=" +
            Ledger.Unscheduled + "); they are left out of the reveal this page waits on, because " +
            "a routine that was never scheduled has no completion to observe and waiting for it " +
            "would never answer. A routine that arrives later re-admits its own target.");
    }
}
/// <summary>
/// The prefix opens a window for every sector icon, but only icons under ResultsDisplay.Success add
/// targets; the postfix closes the window for all of them, so an icon elsewhere closes an empty
/// window.
/// </summary>
[HarmonyPatch(typeof(CM_ExpeditionSectorIcon), nameof(CM_ExpeditionSectorIcon.BlinkIn))]
internal static class SectorRevealStartedPatch
{
    [HarmonyPrefix][HarmonyWrapSafe]
    static void Prefix(CM_ExpeditionSectorIcon __instance)
    {
        CompletionTargets.BeginCall();
        // IsChildOf also holds when the icon is the Success transform itself.
        if (ResultsDisplay.Success != null && __instance.transform.IsChildOf(ResultsDisplay.Success.transform)) CompletionTargets.Require(__instance);
    }
    [HarmonyPostfix][HarmonyWrapSafe]
    static void Postfix() => CompletionTargets.SchedulesClosed();
}
/// <summary>
/// Pairs each blinked object with the routine SetActiveBlink returns, so the finish seen in
/// MoveNext can be matched to its start.
/// </summary>
[HarmonyPatch(typeof(CoroutineManager), nameof(CoroutineManager.SetActiveBlink))]
internal static class SectorBlinkRoutinePatch
{
    [HarmonyPostfix][HarmonyWrapSafe]
    static void Postfix(GameObject go, Il2CppSystem.Collections.IEnumerator __result)
    {
        // A null object or null routine is not recorded, so nothing can later be matched for it.
        if (go != null && __result != null) CompletionTargets.Ledger.Start(go.Pointer.ToInt64(), __result.Pointer.ToInt64());
    }
}
/// <summary>
/// Runs after every step of the blink routine; only the step that returns false, the routine's end,
/// is reported.
/// </summary>
[HarmonyPatch(typeof(CoroutineManager._SetActiveBlink_d__35), nameof(CoroutineManager._SetActiveBlink_d__35.MoveNext))]
internal static class SectorBlinkFinishedPatch
{
    [HarmonyPostfix][HarmonyWrapSafe]
    static void Postfix(CoroutineManager._SetActiveBlink_d__35 __instance, bool __result)
    {
        // Success is MoveNext's terminal false with endActive set, destroyOnEnd unset,
        // the target active in the hierarchy, and elapsed time at least BlinkDuration.
        if (__result) return;
        var go = __instance.go;
        // A NaN or infinite timer fails float.IsFinite, so such a run is booked as a failure even
        // if the other conditions hold.
        bool success = go != null && __instance.endActive && !__instance.destroyOnEnd &&
            go.activeInHierarchy && float.IsFinite(__instance._t_5__2) &&
            __instance._t_5__2 >= CoroutineManager.BlinkDuration;
        // When the object is gone, the routine pointer alone lets the ledger close the finish.
        if (go != null) CompletionTargets.Ledger.Finish(go.Pointer.ToInt64(), __instance.Pointer.ToInt64(), success);
        else CompletionTargets.Ledger.FinishRoutine(__instance.Pointer.ToInt64(), success);
    }
}
/// <summary>
/// Both watched files arm one ReloadGate; ConsumeReload, polled by the caller, asks the gate
/// whether a change is due and then drops changes whose file contents still match this session's
/// last save. RecordOwnSave must run after each save for that to work.
/// </summary>
internal static class ConfigWatcher
{
    internal static bool Watching => _watcher != null;
    internal static string? WatchedPath { get; private set; }
    // The config text as this session last saved it, and the scoring file at that point:
    // a change whose files still match them is this session's own write, not an edit.
    static FileSystemWatcher? _watcher, _scoringWatcher;
    /// <summary>
    /// Null means no own save is on record, so the next change always counts as an edit.
    /// </summary>
    static string? _ownSavedConfig;
    static string? _scoringAtSave;
    internal static string? WatchedScoringPath { get; private set; }
    static readonly ReloadGate Gate = new();
    internal static void Watch(ConfigFile? config, string? scoringFile)
    {
        try
        {
            // Earlier watchers are disposed first, so calling Watch again replaces them rather
            // than stacking handlers.
            try { _watcher?.Dispose(); } catch { }
            try { _scoringWatcher?.Dispose(); } catch { }
            _watcher = _scoringWatcher = null;
            var path = config?.ConfigFilePath;
            // With no path or no existing directory nothing is watched and Watching reads false.
            if (string.IsNullOrEmpty(path)) return;
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            WatchedPath = path;
            // The watcher covers the whole directory but filters on this one file name.
            _watcher = new(dir, Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                    NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            // The handler only arms the gate with the current UTC ticks; reading files and
            // deciding happen later in ConsumeReload.
            FileSystemEventHandler changed = (_, _) => Gate.Arm(System.DateTime.UtcNow.Ticks);
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            // Renamed takes a RenamedEventHandler, a different delegate type, so it needs its own
            // lambda.
            _watcher.Renamed += (_, _) => Gate.Arm(System.DateTime.UtcNow.Ticks);
            _watcher.EnableRaisingEvents = true;
            // The scoring file is optional; without a valid folder only the config file is
            // watched.
            var scoringFolder = string.IsNullOrEmpty(scoringFile) ? null : Path.GetDirectoryName(scoringFile);
            if (!string.IsNullOrEmpty(scoringFolder) && Directory.Exists(scoringFolder))
            {
                WatchedScoringPath = scoringFile;
                _scoringWatcher = new(scoringFolder, Path.GetFileName(scoringFile)!)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                        NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                // Sharing the handler means an edit to either file arms the same gate.
                _scoringWatcher.Changed += changed;
                _scoringWatcher.Created += changed;
                _scoringWatcher.Deleted += changed;
                _scoringWatcher.Renamed += (_, _) => Gate.Arm(System.DateTime.UtcNow.Ticks);
                _scoringWatcher.EnableRaisingEvents = true;
            }
            // This is the scoring baseline that later changes are compared against.
            _scoringAtSave = ReadScoring();
        }
        catch (System.Exception) { _watcher = _scoringWatcher = null; }
    }
    // Remembers the config text as this session saved it.
    internal static void RecordOwnSave()
    {
        // The text is read back from disk after the save; if the read fails, null means the next
        // change is treated as an edit.
        try { _ownSavedConfig = File.ReadAllText(WatchedPath!); }
        catch { _ownSavedConfig = null; }
    }
    static string? ReadScoring()
    {
        // A missing scoring file reads as null, so a deletion compares null against the stored
        // text and counts as a change.
        if (string.IsNullOrEmpty(WatchedScoringPath) || !File.Exists(WatchedScoringPath)) return null;
        return File.ReadAllText(WatchedScoringPath);
    }
    internal static bool ConsumeReload()
    {
        // When the gate reports nothing due, no file is read and no state changes.
        if (!Gate.Consume(System.DateTime.UtcNow.Ticks)) return false;
        try
        {
            var scoring = ReadScoring();
            // For example, after a save RecordOwnSave stores the config text; the watcher fires,
            // the text still matches and the scoring file is unchanged, so this returns false. If
            // the scoring file was edited instead, it differs, the baseline moves to it and this
            // returns true.
            if (_ownSavedConfig != null && File.ReadAllText(WatchedPath!) == _ownSavedConfig &&
                scoring == _scoringAtSave)
                return false;
            _scoringAtSave = scoring;
        }
        catch { }
        // The snapshot is dropped after a real edit, so a later change cannot be suppressed by an
        // old save.
        _ownSavedConfig = null;
        return true;
    }
}
internal static class DamageTargets
{
    /// <summary>
    /// Yields the named method from each concrete damage class where it is declared, skipping a
    /// class that lacks it.
    /// </summary>
    internal static IEnumerable<MethodBase> Methods(string name)
    {
        // Concrete split methods only. Never patch abstract Dam_SyncedDamageBase.
        if (AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), name) is { } enemy) yield return enemy;
        if (AccessTools.DeclaredMethod(typeof(Dam_PlayerDamageBase), name) is { } player) yield return player;
    }
}
/// <summary>
/// Harmony runs the finalizer after the postfix, and also when the original throws, so
/// CompleteDamage sees a null exception on success and the thrown one on failure; returning it
/// leaves the game's exception unchanged.
/// </summary>
[HarmonyPatch]
internal static class BulletDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_EnemyDamageBase.ReceiveBulletDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_SyncedDamageBase __instance, pBulletDamageData data, out DamageSample __state) =>
        __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Bullet, data.gearCategoryId);
    [HarmonyPostfix]
    static void Postfix(Dam_SyncedDamageBase __instance, pBulletDamageData data, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state, data);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
}
[HarmonyPatch]
internal static class MeleeDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_EnemyDamageBase.ReceiveMeleeDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_SyncedDamageBase __instance, pFullDamageData data, out DamageSample __state) =>
        __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Melee, data.gearCategoryId);
    [HarmonyPostfix]
    static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
}
[HarmonyPatch]
internal static class FireDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_EnemyDamageBase.ReceiveFireDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_SyncedDamageBase __instance, pSmallDamageData data, out DamageSample __state) =>
        __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Fire, 0);
    [HarmonyPostfix]
    static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
}
[HarmonyPatch]
internal static class PushDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_EnemyDamageBase.ReceivePushDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_SyncedDamageBase __instance, pFullDamageData data, out DamageSample __state)
    {
        __state = CombatTracker.Capture(__instance, __instance.Health, data.source, DamageKind.Push, data.gearCategoryId);
        // TryCast gives null on the player's damage base, so the interrupt credit is passed null
        // there.
        CombatTracker.CreditPushInterrupt(__instance.TryCast<Dam_EnemyDamageBase>(), data.source);
    }
    [HarmonyPostfix]
    static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) => CombatTracker.RecordDamage(__instance, __state);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
}
/// <summary>
/// Runs before the state change, so the tracker sees the next state before the game applies it.
/// </summary>
[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
internal static class ExpeditionStatePatch
{
    [HarmonyPrefix]
    static void Prefix(eGameStateName nextState) => CombatTracker.ObserveState(nextState);
}
/// <summary>
/// Limb-level hit hook: the prefix reads the limb's health and the finalizer, the only after-hook,
/// reports the hit only when BulletDamage did not throw.
/// </summary>
[HarmonyPatch]
internal static class LocalBulletDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() =>
        ImpactTargets.Methods(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.BulletDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_EnemyDamageLimb __instance, out float __state) =>
        __state = CombatTracker.LimbHealth(__instance);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_EnemyDamageLimb __instance, Agents.Agent sourceAgent, uint gearCategoryId, float dam, float __state, Exception __exception)
    {
        // The pre-call health from the prefix is handed on with the claimed damage.
        if (__exception == null) CombatTracker.NoteLocalOutgoing(__instance, sourceAgent, __state, DamageKind.Bullet, gearCategoryId, dam);
        return __exception;
    }
}
[HarmonyPatch]
internal static class LocalMeleeDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() =>
        ImpactTargets.Methods(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.MeleeDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_EnemyDamageLimb __instance, out float __state) =>
        __state = CombatTracker.LimbHealth(__instance);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_EnemyDamageLimb __instance, Agents.Agent sourceAgent, uint gearCategoryId, float dam, float __state, Exception __exception)
    {
        if (__exception == null) CombatTracker.NoteLocalOutgoing(__instance, sourceAgent, __state, DamageKind.Melee, gearCategoryId, dam);
        return __exception;
    }
}
[HarmonyPatch]
internal static class ExplosionDamagePatch
{
    /// <summary>
    /// Explosion hooks read no payload; the postfix passes only the health captured before.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() => DamageTargets.Methods(nameof(Dam_EnemyDamageBase.ReceiveExplosionDamage));
    [HarmonyPrefix]
    static void Prefix(Dam_SyncedDamageBase __instance, out DamageSample __state) =>
        __state = CombatTracker.CaptureExplosion(__instance);
    [HarmonyPostfix]
    static void Postfix(Dam_SyncedDamageBase __instance, DamageSample __state) =>
        CombatTracker.RecordExplosion(__instance, __state.HealthBefore);
    [HarmonyFinalizer]
    static Exception? Finalizer(Dam_SyncedDamageBase __instance, DamageSample __state, Exception __exception) { CombatTracker.CompleteDamage(__instance, __state, __exception); return __exception; }
}
internal sealed class PendingSpawns
{
    /// <summary>
    /// A set, so repeated Adds of one agent before a Take collapse to one entry: Add(a), Add(a),
    /// Take(a) is true, then Take(a) is false.
    /// </summary>
    readonly HashSet<nint> _pending = new();
    internal int Count => _pending.Count;
    internal void Clear() => _pending.Clear();
    // A zero agent is never pending, so Take on it always fails.
    internal void Add(nint agent) { if (agent != IntPtr.Zero) _pending.Add(agent); }
    /// <summary>
    /// True once per Add: the first taker resets the instance, later ones find nothing.
    /// </summary>
    internal bool Take(nint agent) => _pending.Remove(agent);
}
/// <summary>
/// Damage calls on one enemy may nest; each open call is a Scope whose Parent is the scope it
/// interrupted, and _active holds the innermost per enemy. _credited keeps a killed enemy from
/// being credited again until Spawn clears it.
/// </summary>
internal sealed class EnemyDeathLedger
{
    internal sealed class Scope
    {
        internal nint Enemy;
        internal ulong Attacker;
        internal DamageKind Cause;
        internal bool? Sleeping;
        internal float Before;
        internal Scope? Parent;
        internal bool Closed;
    }
    readonly Dictionary<nint, Scope> _active = new();
    readonly HashSet<nint> _credited = new();
    internal Scope? Begin(nint enemy, ulong attacker, DamageKind cause, bool? sleeping, float before)
    {
        // A zero enemy, zero attacker, or health that is non-finite or already at or below 0 opens
        // no scope; the null returned makes Complete answer false.
        if (enemy == IntPtr.Zero || attacker == 0 || !float.IsFinite(before) || before <= 0) return null;
        // A scope already open for this enemy becomes the parent, so a nested call restores it
        // when it closes.
        _active.TryGetValue(enemy, out var parent);
        var scope = new Scope { Enemy = enemy, Attacker = attacker, Cause = cause,
            Sleeping = ScoutSleepPolicy.Resolve(enemy, sleeping), Before = before, Parent = parent };
        _active[enemy] = scope;
        return scope;
    }
    internal bool IsReceiving(nint enemy) => _active.ContainsKey(enemy);
    /// <summary>
    /// Claims the death of an enemy outside any damage scope. It shares the credited set with
    /// Complete, so either path claims a death once until the enemy spawns again.
    /// </summary>
    internal bool TryClaimUnscoped(nint enemy) => enemy != IntPtr.Zero && !IsReceiving(enemy) && _credited.Add(enemy);
    internal bool Complete(Scope? scope, float after, bool succeeded)
    {
        // Closing marks the scope, so a second Complete on it returns false and cannot credit
        // twice.
        if (scope == null || scope.Closed) return false;
        scope.Closed = true;
        // The scope is unstacked only when it is the innermost one; a scope closed out of order
        // leaves the current entry in place.
        if (_active.TryGetValue(scope.Enemy, out var current) && ReferenceEquals(current, scope))
        {
            if (scope.Parent == null) _active.Remove(scope.Enemy);
            else _active[scope.Enemy] = scope.Parent;
        }
        // An enemy is credited with one death until it spawns again.
        return succeeded && float.IsFinite(after) && after <= 0.0001f && after < scope.Before && _credited.Add(scope.Enemy);
    }
    /// <summary>
    /// A respawned enemy drops its open scopes and credit, so its next death can be claimed again.
    /// </summary>
    internal void Spawn(nint enemy)
    {
        _active.Remove(enemy);
        _credited.Remove(enemy);
        ScoutSleepPolicy.Spawn(enemy);
    }
    internal void Clear()
    {
        _active.Clear();
        _credited.Clear();
        ScoutSleepPolicy.Clear();
    }
}
/// <summary>
/// Pairs the external damage API's Pre and Post events, books what the enemy lost through
/// CombatTracker, and closes any Pre whose Post never arrived as failed.
/// </summary>
internal static class EwcDamageBridge
{
    sealed class Pending
    {
        internal string Kind = null!;
        internal nint Enemy, Source;
        internal int Frame;
        internal Dam_EnemyDamageBase Target = null!;
        internal DamageSample Sample;
        internal double Recorded;
    }
    static OptionalDamageEvents? _binding;
    /// <summary>
    /// _retry starts true so the first EnsureInitialized scans loaded assemblies; loading an
    /// assembly with the bridged name sets it again.
    /// </summary>
    static bool _watching, _warned, _retry = true;
    static bool _credited;
    /// <summary>
    /// Thread-static, so each thread pairs its own events; Reset works on the calling thread's list
    /// only.
    /// </summary>
    [ThreadStatic] static List<Pending>? _pending;
    internal static void Reset()
    {
        // Open Pres are completed as failed so their death scopes are not left open.
        if (_pending != null)
            foreach (var old in _pending)
                CombatTracker.CompleteDamage(old.Target, old.Sample, new InvalidOperationException("incomplete EWC event"));
        _pending?.Clear();
        // Re-arms the one-time credit diagnostic.
        _credited = false;
    }
    internal static void EnsureInitialized()
    {
        // The load handler is subscribed once, on the first call.
        if (!_watching)
        {
            _watching = true;
            AppDomain.CurrentDomain.AssemblyLoad += (_, args) =>
            {
                if (args.LoadedAssembly.GetName().Name == "ExtraWeaponCustomization") _retry = true;
            };
        }
        // After a bind, or after a scan with no new assembly load, nothing is rescanned.
        if (_binding != null || !_retry) return;
        _retry = false;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != "ExtraWeaponCustomization") continue;
            try
            {
                _binding = OptionalDamageEvents.Bind(assembly.GetType("EWC.API.DamageAPI", true)!, Observe);
                Plugin.Logger?.LogInfo("[DIAG] EWC damage bridge armed: paired explosive/shrapnel/DOT events; actual health loss minus native credit; source slot from pCWC.");
            }
            catch (Exception error) { Warn(error); }
            // The scan stops at the first assembly with that name even if binding failed; a later
            // load of that name retries.
            return;
        }
    }
    /// <summary>
    /// The handler of the six paired events. Its five arguments are the damage, the hit point, the
    /// struck limb (or the enemy's damage base), the source player and the weapon's pCWC, whose
    /// slot names the weapon row. A Pre captures the enemy's health and this player's credit so far;
    /// the Post that closes it books the health the enemy really lost, less what the native path
    /// credited in between.
    /// </summary>
    static void Observe(string kind, bool isPre, object?[] args)
    {
        try
        {
            var frame = UnityEngine.Time.frameCount;
            _pending ??= new();
            // A Pre and its Post run in one frame. A Pre left from an earlier frame never got its
            // Post, so it is closed as failed and its death scope cannot stay open.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var stale = _pending[i];
                if (stale.Frame == frame) continue;
                _pending.RemoveAt(i);
                CombatTracker.CompleteDamage(stale.Target, stale.Sample, new InvalidOperationException("incomplete EWC event"));
            }
            // The stale sweep has already run, so a malformed event still closes old Pres.
            if (args == null || args.Length < 5) return;
            var raw = args[2] as Il2CppObjectBase;
            var limb = raw?.TryCast<Dam_EnemyDamageLimb>();
            // A limb hit is booked on the limb's owning damage base; otherwise the argument itself
            // must be an enemy damage base.
            var target = limb?.m_base ?? raw?.TryCast<Dam_EnemyDamageBase>();
            var source = args[3] as PlayerAgent;
            // Hits without an enemy target or a source player with an owner are ignored.
            if (target == null || source?.Owner == null) return;
            if (isPre)
            {
                // An unreadable slot is -1, which no weapon row has, so the damage is booked on the
                // player's total alone.
                var slot = OptionalProjectileEvents.Read(args[4], "slot") is { } rawSlot ? System.Convert.ToInt32(rawSlot) : -1;
                // DOT events are booked as fire damage and all other kinds as explosions.
                var sample = CombatTracker.CaptureEwcDamage(target, source, slot, kind == "DOT" ? DamageKind.Fire : DamageKind.Explosion);
                // An event the tracker does not book leaves nothing pending.
                if (sample.Player == null) return;
                // Recorded is the source player's credit on this enemy before the event, the
                // baseline the Post subtracts.
                _pending.Add(new Pending
                {
                    Kind = kind,
                    Enemy = target.Pointer,
                    Source = source.Pointer,
                    Frame = frame,
                    Target = target,
                    Sample = sample,
                    Recorded = CombatTracker.DamageCredit(target, source.Owner.Lookup),
                });
                return;
            }
            // The newest open Pre of the same kind, enemy and source is the one this Post closes.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var open = _pending[i];
                // Kind, enemy and source must all match; a Post with no match falls through and is
                // ignored.
                if (open.Kind != kind || open.Enemy != target.Pointer || open.Source != source.Pointer) continue;
                _pending.RemoveAt(i);
                CombatTracker.CompleteEwcDamage(open.Target, open.Sample, open.Recorded);
                // For example, Recorded 40 and a credit of 65 after CompleteEwcDamage give a gain
                // of 25.
                var gained = CombatTracker.DamageCredit(open.Target, open.Sample.Player.Lookup) - open.Recorded;
                // Logged for the first positive gain only, until Reset clears the flag.
                if (!_credited && gained > 0.0)
                {
                    _credited = true;
                    Plugin.Logger?.LogInfo(
                        $"[DIAG] EWC damage credited: {open.Sample.Player.Name} gained {gained:0.0} on this enemy across a {kind} event " +
                        $"(weapon={open.Sample.Weapon?.Name ?? "no weapon row"}); the health it lost is booked once, with any native credit inside the event counted in it.");
                }
                return;
            }
        }
        catch (Exception error) { Warn(error); }
    }
    static void Warn(Exception error)
    {
        if (_warned) return;
        _warned = true;
        Plugin.Logger?.LogWarning($"[DIAG] EWC damage observation skipped: {error.GetType().Name}: {error.Message}");
    }
}
/// <summary>
/// Tracks the external projectiles of tracked players from spawn through hits to destroy in a
/// ProjectileAccuracyLedger keyed by pointer and token. Owner and weapon are resolved once at
/// spawn.
/// </summary>
internal static class EwcProjectileBridge
{
    static OptionalProjectileEvents? _binding;
    static bool _watching, _warned;
    /// <summary>
    /// Set from the AssemblyLoad handler, which runs on whichever thread loads the assembly.
    /// </summary>
    static volatile bool _retry = true;
    static readonly ProjectileAccuracyLedger Flights = new();
    /// <summary>
    /// _hitDepth counts hit callbacks still open in _hitFrame, so InProjectileHit is true only
    /// while one is running in the current frame.
    /// </summary>
    static int _hitDepth, _hitFrame;
    internal static bool InProjectileHit => _hitDepth > 0 && _hitFrame == UnityEngine.Time.frameCount;
    internal static void EnsureInitialized()
    {
        if (!_watching)
        {
            _watching = true;
            AppDomain.CurrentDomain.AssemblyLoad += (_, args) =>
            {
                if (args.LoadedAssembly.GetName().Name == "ExtraWeaponCustomization") _retry = true;
            };
        }
        if (_binding != null || !_retry) return;
        _retry = false;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != "ExtraWeaponCustomization") continue;
            try
            {
                _binding = Bind(assembly.GetType("EWC.API.ProjectileAPI", true)!);
                Plugin.Logger?.LogInfo("[DIAG] Optional EWC projectile bridge armed: spawn/hit/destroy; original owner and weapon are frozen at spawn; no compile-time EWC reference.");
            }
            catch (Exception error) { Warn("API could not be bound; projectile accuracy remains unmeasured", error); }
            return;
        }
    }
    internal static OptionalProjectileEvents Bind(Type api) => OptionalProjectileEvents.Bind(
        api, OnSpawn, OnHit, OnDestroy, OnPostHit);
    internal static void ResetExpedition()
    {
        Flights.Reset();
        // Only depth is reset here; _hitFrame is left for OnHit to renew.
        _hitDepth = 0;
    }
    static void OnPostHit(object projectile, object target)
    {
        // A post-hit from another frame, or with nothing open, leaves the depth as it is.
        if (_hitFrame == UnityEngine.Time.frameCount && _hitDepth > 0) _hitDepth--;
    }
    static void OnSpawn(object projectile)
    {
        try
        {
            var managed = OptionalProjectileEvents.Read(projectile, "IsManaged");
            // Only projectiles reporting IsManaged as true are tracked; a missing or non-bool
            // value skips the event.
            if (managed is not bool isManaged || !isManaged) return;
            if (!OptionalProjectileEvents.Identity(projectile, out var pointer, out var token))
            {
                Warn("spawn identity is missing; event ignored");
                return;
            }
            var settings = OptionalProjectileEvents.Read(projectile, "Settings");
            var cwc = OptionalProjectileEvents.Read(settings, "CWC");
            var owner = OptionalProjectileEvents.Read(cwc, "Owner");
            var player = (OptionalProjectileEvents.Read(owner, "Player") as PlayerAgent)?.Owner;
            // Tracked players count when local, or when this machine is master and the player is a
            // bot; a remote human seen on the master is skipped.
            if (!CombatTracker.ShouldTrack(player) || !player!.IsLocal && (!SNetwork.SNet.IsMaster || !player.IsBot)) return;
            var weapon = OptionalProjectileEvents.Read(cwc, "Weapon");
            var rawSlot = OptionalProjectileEvents.Read(weapon, "InventorySlot");
            if (rawSlot == null)
            {
                Warn("spawn weapon slot is missing; event ignored");
                return;
            }
            var slot = (InventorySlot)System.Convert.ToInt32(rawSlot);
            // Only standard and special gear slots are measured.
            if (slot is not (InventorySlot.GearStandard or InventorySlot.GearSpecial)) return;
            var item = (cwc as UnityEngine.Component)?.GetComponent<ItemEquippable>();
            if (item == null)
            {
                Warn("spawn source item is missing; event ignored");
                return;
            }
            var character = CombatTracker.ObservePlayer(player);
            var entry = CombatTracker.ResolveWeapon(character, player, slot, item);
            // When the ledger refuses the spawn, no attack is noted and the active fire scope is
            // left alone.
            if (!Flights.Spawn(pointer, token, character, entry)) return;
            // The active fire scope is tied to the projectile only for the same player and the
            // same weapon entry object.
            if (CombatTracker.ActiveFire is { } fire && fire.Player?.Lookup == character.Lookup &&
                ReferenceEquals(fire.Entry, entry))
            {
                fire.ProjectileObserved = true;
                // A fire that already scored native hits cannot prove every shot; only the
                // identified projectiles count and the row is marked estimated.
                if (fire.Sample.Hits > 0)
                {
                    character.AdjustAccuracy(entry, 0, 0, 0, true);
                    Warn("mixed native-hit/projectile fire scope: only identified projectiles counted; row marked estimated");
                }
            }
            // Every accepted spawn counts as an attack on that weapon slot.
            CombatTracker.NoteAttack(character.Lookup, entry.Slot);
        }
        catch (Exception error) { Warn("spawn could not be read; event ignored", error); }
    }
    static void OnHit(object projectile, object target)
    {
        // A new frame resets the depth, so a count left open in an earlier frame does not carry
        // over.
        if (_hitFrame != UnityEngine.Time.frameCount) { _hitFrame = UnityEngine.Time.frameCount; _hitDepth = 0; }
        _hitDepth++;
        try
        {
            if (!OptionalProjectileEvents.Identity(projectile, out var pointer, out var token)) return;
            var raw = target as Il2CppObjectBase;
            var limb = raw?.TryCast<Dam_EnemyDamageLimb>();
            var baseTarget = limb?.m_base ?? raw?.TryCast<Dam_EnemyDamageBase>();
            // A target counts as hurtable only with an owned damage base that is not static enemy
            // damage.
            bool hurtable = baseTarget != null && baseTarget.Owner != null &&
                baseTarget.TryCast<Dam_StaticEnemyDamage>() == null;
            // A hit is weak only on a limb whose damage type is Weakspot.
            bool weak = limb != null && limb.m_type == eLimbDamageType.Weakspot;
            Flights.Hit(pointer, token, hurtable, weak);
        }
        catch (Exception error) { Warn("hit could not be identified; event ignored", error); }
    }
    static void OnDestroy(object projectile)
    {
        // A projectile without a readable identity is dropped without a warning.
        try { if (OptionalProjectileEvents.Identity(projectile, out var pointer, out var token)) Flights.Destroy(pointer, token); }
        catch (Exception error) { Warn("destroy identity could not be read", error); }
    }
    static void Warn(string message, Exception? error = null)
    {
        // Only the first warning is logged; _warned is never cleared, not even by ResetExpedition.
        if (_warned) return;
        _warned = true;
        Plugin.Logger?.LogWarning("[DIAG] EWC projectile bridge: " + message + (error == null ? "" : ": " + error.Message));
    }
}
