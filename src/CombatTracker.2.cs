using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Enemies;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using GameData;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Vector3 = UnityEngine.Vector3;

namespace SelroTra.GTFOCombatPanel;

// Pairs a revive target with the reviver that was observed working on it, so a
// successful revive outcome can be credited to that reviver.
internal sealed class ReviveAttributionLedger
{
    // An active candidate expires after the timeout; once released it is kept only for a short grace.
    internal const double ActiveTimeoutSeconds = 20d;
    internal const double ReleaseGraceSeconds = 3d;

    private struct Candidate { public ulong Reviver; public double ExpiresAt; }
    private readonly Dictionary<ulong, Candidate> _byTarget = new();

    internal int Count => _byTarget.Count;

    internal static bool CanTrackOwner(bool isInSlot, bool isMaster, bool isLocal)
        => isInSlot && (isMaster || isLocal);

    internal bool Observe(ulong target, ulong reviver, bool active, double now)
    {
        Prune(now);
        // Pruning runs before validation, so even rejected calls expire old candidates.
        if (target == 0 || reviver == 0 || target == reviver || !double.IsFinite(now)) return false;

        if (active)
        {
            // The latest active reviver replaces any earlier one for the same target and gets a
            // fresh 20-second window.
            _byTarget[target] = new Candidate { Reviver = reviver, ExpiresAt = now + ActiveTimeoutSeconds };
            return true;
        }

        // Only the recorded reviver can release its own candidate; a release seen at t=10 keeps it
        // creditable until t=13.
        if (!_byTarget.TryGetValue(target, out Candidate c) || c.Reviver != reviver) return false;
        c.ExpiresAt = now + ReleaseGraceSeconds;
        _byTarget[target] = c;
        return true;
    }

    internal bool TryTakeSuccessfulRevive(ulong target, double now, out ulong reviver)
    {
        reviver = 0UL;
        if (target == 0 || !double.IsFinite(now)) return false;
        if (!_byTarget.TryGetValue(target, out Candidate c)) return false;
        // Removed before the expiry check, so a candidate credits at most one revive and an
        // expired one is discarded.
        _byTarget.Remove(target);

        // An expired candidate is not credited.
        if (now > c.ExpiresAt) return false;
        reviver = c.Reviver;
        return reviver != 0 && reviver != target;
    }

    internal void Clear() => _byTarget.Clear();

    private void Prune(double now)
    {
        // Non-finite times must never wipe the ledger.
        if (!double.IsFinite(now)) return;
        List<ulong> expired = new();
        foreach (KeyValuePair<ulong, Candidate> pair in _byTarget)
            if (now > pair.Value.ExpiresAt) expired.Add(pair.Key);
        for (int i = 0; i < expired.Count; i++) _byTarget.Remove(expired[i]);
    }
}

// Resolves "Local_{Id}" localization keys through a caller-supplied lookup by Id;
// any other key, an empty result or a failing lookup keeps the trimmed key.
public static class RundownKeyResolver
{
    private const string LocalPrefix = "Local_";

    public static string Resolve(string key, Func<uint, string> lookup)
    {
        string normalized = Trim(key);
        if (lookup == null || normalized.Length == 0) return normalized;
        if (!TryReadLocalId(normalized, out uint id)) return normalized;
        try
        {
            string text = Trim(lookup(id));
            return text.Length == 0 ? normalized : text;
        }
        catch
        {
            return normalized;
        }
    }

    // "Local_{Id}" with an all-digit tail.
    public static bool TryReadLocalId(string key, out uint id)
    {
        id = 0;
        string normalized = Trim(key);
        // The prefix match is ordinal and case-sensitive.
        if (!normalized.StartsWith(LocalPrefix, StringComparison.Ordinal)) return false;
        string digits = normalized.Substring(LocalPrefix.Length);
        // NumberStyles.None accepts only digits, so "Local_42" gives 42. A sign, inner whitespace
        // or a value above uint range leaves the key unresolved.
        return digits.Length != 0
            && uint.TryParse(digits, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out id);
    }

    private static string Trim(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}

// Scanner cooldown ledger. Each recharging observation with a newer start time is one
// activation; the end of a counted recharging session is one completion. Repeated
// observations with the same or an older start collapse into the current session;
// unknown state or time is counted as unusable.
public sealed class ScannerCooldownLedger
{
    private float _lastStart = float.NaN;
    private bool _recharging;
    private bool _sessionOpen;
    private bool _sessionCounted;
    private bool _observable;
    private bool _idleEdge;

    public bool Recharging => _recharging;
    public bool Observable => _observable;
    public long Activations { get; private set; }
    public long Completions { get; private set; }
    public long Repeats { get; private set; }
    public long Unusable { get; private set; }
    public bool SessionOpen => _sessionOpen;
    public float LastStart => _lastStart;

    public void Clear()
    {
        Activations = Completions = Repeats = Unusable = 0;
        _recharging = false;
        _sessionOpen = false;
        _sessionCounted = false;
        _observable = false;
        _idleEdge = false;
        _lastStart = float.NaN;
    }

    // A first observed start counts as an activation only when an idle sample was seen
    // before it; otherwise it is taken as the baseline.
    public ScannerCooldownSignal Observe(bool rechargingKnown, bool recharging, bool startKnown, float startTime)
    {
        if (!rechargingKnown)
        {
            // An unknown state changes no session state; it is only tallied.
            Unusable++;
            return ScannerCooldownSignal.Unavailable;
        }

        _observable = true;
        if (!recharging)
        {
            _recharging = false;
            _idleEdge = true;
            if (!_sessionOpen) return ScannerCooldownSignal.Idle;

            // A completion is tallied only for a counted session. A baseline or start-less session
            // ends with the Completed signal but no count.
            _sessionOpen = false;
            bool counted = _sessionCounted;
            _sessionCounted = false;
            if (counted) Completions++;
            return ScannerCooldownSignal.Completed;
        }

        _recharging = true;
        if (!startKnown || !float.IsFinite(startTime))
        {
            // Recharging but start not published.
            _sessionOpen = true;
            Unusable++;
            return ScannerCooldownSignal.Unavailable;
        }

        bool readyObserved = _idleEdge;
        _idleEdge = false;
        bool hasStart = !float.IsNaN(_lastStart);
        // A newer start is a new activation even when no idle sample came between.
        if (hasStart && startTime > _lastStart) return Count(startTime);
        if (hasStart && startTime == _lastStart)
        {
            _sessionOpen = true;
            Repeats++;
            return ScannerCooldownSignal.Continuing;
        }
        // An older start does not move the last start back, so a later replay of the newer start
        // is still a repeat.
        if (hasStart)
        {
            // An older replay is not a new cycle.
            _sessionOpen = true;
            Repeats++;
            return ScannerCooldownSignal.Continuing;
        }

        // First observed start: an activation only when the idle state was seen before it,
        // otherwise the baseline.
        if (readyObserved) return Count(startTime);

        _lastStart = startTime;
        _sessionOpen = true;
        _sessionCounted = false;
        return ScannerCooldownSignal.Baseline;
    }

    private ScannerCooldownSignal Count(float startTime)
    {
        // A new cycle closes a still-open counted session as completed.
        if (_sessionOpen && _sessionCounted) Completions++;
        _lastStart = startTime;
        _sessionOpen = true;
        _sessionCounted = true;
        Activations++;
        return ScannerCooldownSignal.Started;
    }

    public void ResetExpedition() => Clear();
}

// Wraps EnemyScanner.UpdateTagProgress so the tracker can capture state before the
// method runs and settle it afterwards, also when the method throws.
[HarmonyPatch]
internal static class HumanScanProgressPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => ImpactTargets.Methods(typeof(EnemyScanner), new[] { nameof(EnemyScanner.UpdateTagProgress) });

    [HarmonyPrefix]
    private static void Prefix(EnemyScanner __instance, out CombatTracker.HumanScanCapture __state)
        => __state = CombatTracker.BeginHumanScan(__instance);

    [HarmonyFinalizer]
    private static Exception? Finalizer(CombatTracker.HumanScanCapture __state, Exception __exception)
    {
        CombatTracker.EndHumanScan(__state, __exception);
        // Returning the captured exception rethrows it unchanged after the tracker has settled;
        // returning null would swallow it.
        return __exception;
    }
}

// Credits one bot scan round from EnemyScanner.BotTag with the enemies it found.
[HarmonyPatch]
internal static class BotTagPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => ImpactTargets.Methods(typeof(EnemyScanner), new[] { nameof(EnemyScanner.BotTag) });

    [HarmonyPostfix]
    private static void Postfix(Vector3 centerPosition, Il2CppSystem.Collections.Generic.List<EnemyAgent> foundEnemies)
        => CombatTracker.CreditBotScan(centerPosition, foundEnemies);
}

// Wraps the bot's scanner action state so the tracker can scope one bot scan activation.
[HarmonyPatch]
internal static class BotScanActionPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => ImpactTargets.Methods(typeof(PlayerBotActionUseEnemyScanner), new[] { nameof(PlayerBotActionUseEnemyScanner.UpdateStateScan) });

    [HarmonyPrefix]
    private static void Prefix(PlayerBotActionUseEnemyScanner __instance, out CombatTracker.BotScanScope __state)
        => __state = CombatTracker.BeginBotScanAction(__instance);

    // Runs after UpdateStateScan, also when it throws, and finalizes this activation.
    [HarmonyFinalizer]
    private static Exception? Finalizer(CombatTracker.BotScanScope __state, Exception __exception)
    {
        CombatTracker.EndBotScanAction(__state);
        // The original exception, if any, is passed on after the scope has been closed.
        return __exception;
    }
}

// Per-signature scan-round ESTIMATE credited at the host. A mark folds into the signature's
// current round when it lands within the cluster gap of that round's last mark; a larger gap
// starts the next round. Rows are capped at Capacity signatures.
public sealed class ScanRoundEstimateLedger
{
    public const double ClusterGap = 2.0;
    public const int Capacity = 64;

    private readonly Dictionary<ulong, Row> _rows = new();
    private readonly object _gate = new();

    // Returns true when the mark starts a new round.
    public bool Credit(ulong lookup, double receivedAt)
    {
        if (lookup == 0 || !double.IsFinite(receivedAt)) return false;
        lock (_gate)
        {
            if (_rows.TryGetValue(lookup, out Row existing))
            {
                // Every mark is tallied, including marks that fold into the current round.
                existing.Marks++;
                // The gap runs from the round's last mark, so marks 1.5 apart chain into one round
                // indefinitely. Marks at 0, 1.5 and 3.0 form one round; 6.0 starts a second. An
                // older mark folds in without moving Last back.
                if (receivedAt - existing.Last <= ClusterGap)
                {
                    if (receivedAt > existing.Last) existing.Last = receivedAt;
                    return false;
                }
                existing.Last = receivedAt;
                existing.Rounds++;
                return true;
            }
            // Past 64 signatures, new ones are not tracked at all, while existing rows keep
            // updating.
            if (_rows.Count >= Capacity) return false;
            _rows[lookup] = new Row { Last = receivedAt, Rounds = 1, Marks = 1 };
            return true;
        }
    }

    public bool TryGet(ulong lookup, out long rounds)
    {
        rounds = 0;
        if (lookup == 0) return false;
        lock (_gate) return _rows.TryGetValue(lookup, out Row row) && row.Rounds > 0
            ? (rounds = row.Rounds) > 0 : false;
    }

    public long Marks(ulong lookup) { lock (_gate) return _rows.TryGetValue(lookup, out Row row) ? row.Marks : 0; }
    public int Count { get { lock (_gate) return _rows.Count; } }
    public void Clear() { lock (_gate) _rows.Clear(); }

    // Measured wins: 0 when any measured source exists, however small; else the estimate;
    // else 0 (unknown stays unknown).
    public long Display(ImpactCounters? counters, ulong lookup)
    {
        if (counters == null) return 0;
        if (counters.ScanUsesKnown || counters.ScanUses > 0) return 0;
        return TryGet(lookup, out long rounds) ? rounds : 0;
    }

    private sealed class Row { public double Last; public long Rounds; public long Marks; }
}

public static class ScanRoundEstimates
{
    private static readonly ScanRoundEstimateLedger Live = new();

    /// <summary>
    /// Only the host credits, and only marks from remote human players.
    /// </summary>
    public static bool Credit(bool isMaster, bool isLocal, bool isBot, ulong lookup, double receivedAt)
        => isMaster && !isLocal && !isBot && Live.Credit(lookup, receivedAt);

    // Only a confirmed mark can credit a round.
    public static bool CreditConfirmed(bool isMaster, bool isLocal, bool isBot, ulong lookup, ScanMark mark, double receivedAt)
        => mark != ScanMark.None && Credit(isMaster, isLocal, isBot, lookup, receivedAt);

    public static long Display(ImpactCounters? counters, ulong lookup, bool isMaster)
        => isMaster ? Live.Display(counters, lookup) : 0;

    public static bool TryRounds(ulong lookup, out long rounds) => Live.TryGet(lookup, out rounds);
    public static int Count => Live.Count;
    public static void Reset() => Live.Clear();
}

// Diagnostic-only comparison of estimated and measured scan rounds, written on the host only
// for signatures that carry an estimate. A line is emitted again only when its text changes;
// the memory resets when the run changes.
public static class ScanRoundComparison
{
    private static readonly Dictionary<ulong, string> Written = new();
    private static uint _run;
    private static bool _started;

    public static void Reset() { Written.Clear(); _run = 0; _started = false; }

    public static List<string> Lines(ImpactReport? report, uint run, bool isMaster)
    {
        List<string> lines = new();
        if (report == null || !isMaster) return lines;

        if (!_started || _run != run)
        {
            Written.Clear();
            _run = run;
            _started = true;
        }

        for (int i = 0; i < report.Entries.Count; i++)
        {
            ImpactEntry? e = report.Entries[i];
            if (e?.Input == null) continue;
            long estimate = ScanRoundEstimates.TryRounds(e.Input.Lookup, out long r) ? r : 0;
            if (estimate <= 0) continue;
            string measured = Measured(e.Counters);
            string line = "[DIAG] scan rounds (host estimate vs measured): " + Label(e.Name)
                + "; estimate=" + Count(estimate) + "; measured=" + measured
                + "; firstMarks=" + Count(FirstMarks(e.Counters))
                + "; cumulativeMarks=" + Count(CumulativeMarks(e.Counters))
                + "; estimated rounds are a grouping of confirmed marks, never the native activation count.";
            // Lines are compared ordinally; an identical line for the same signature is not
            // written again within the run.
            if (Written.TryGetValue(e.Input.Lookup, out string? previous) && string.Equals(previous, line, StringComparison.Ordinal)) continue;
            Written[e.Input.Lookup] = line;
            lines.Add(line);
        }
        return lines;
    }

    private static string Measured(ImpactCounters? c) => c == null ? "— (unknown)"
        : c.ScanUsesKnown ? Count(c.ScanUses) + " (holder's own cooldown)"
        : c.ScanUses > 0 ? Count(c.ScanUses) + " (owner-reported)"
        : "— (unknown)";

    private static long FirstMarks(ImpactCounters? c) => c != null ? c.ScanFirstMarks : 0;

    private static long CumulativeMarks(ImpactCounters? c) => c != null ? c.ScanMarks : 0;

    private static string Count(long value) => Math.Max(0, value).ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string Label(string? name) => string.IsNullOrEmpty(name) ? "(unnamed)" : name;
}

public sealed class ScanReveals
{
    private readonly HashSet<int> _revealed = new();

    public int Count => _revealed.Count;

    // One mark per enemy identity; zero is the absent sentinel.
    public bool Reveal(int identity) => identity != 0 && _revealed.Add(identity);
    public void Clear() => _revealed.Clear();
}

// One scan session per signature, all sharing the squad's reveal set; a zero lookup
// gets a detached session.
public sealed class SquadScanLedger
{
    private readonly ScanReveals _reveals = new();
    private readonly Dictionary<ulong, ScanSession> _sessions = new();

    public int Count => _reveals.Count;

    public ScanSession For(ulong lookup)
    {
        // A zero lookup gets a new session on every call, and it is not stored here.
        if (lookup == 0) return new ScanSession();
        if (!_sessions.TryGetValue(lookup, out ScanSession session))
        {
            session = new ScanSession(_reveals);
            _sessions[lookup] = session;
        }
        return session;
    }

    public void Clear()
    {
        // Sessions go too, so no session keeps a reference to reveals from before the clear.
        _reveals.Clear();
        _sessions.Clear();
    }
}
