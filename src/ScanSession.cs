using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Keeps three kinds of state: per-sweep dedup marks for scan credit, run-wide first reveals held
/// by ScanReveals, and the recharge and boss-scan edge counters.
/// </summary>
public sealed class ScanSession
{
    private readonly ScanReveals _reveals;
    private bool _tagging;
    private readonly HashSet<int> _sweepMarks = new();
    private readonly ScannerCooldownLedger _cooldown = new();
    private long _botScanActivations;
    private long _botScanRepeats;
    private long _botScanUnusable;
    /// <summary>
    /// Negative infinity makes the first BeginBotTag always open a sweep, since time minus it is
    /// +infinity and never below the span.
    /// </summary>
    private float _lastBotTag = float.NegativeInfinity;
    /// <summary>
    /// NaN means no boss scan has anchored yet, so the first finite start always counts as an
    /// activation.
    /// </summary>
    private float _lastBotScan = float.NaN;
    private bool _botScanObservable;

    /// <summary>
    /// Opt-out can leave <see cref="BotBackendAvailable"/> true without
    /// a single reading over the whole run; the affected metrics then
    /// need their coverage flag, not a per-reading null bump.
    /// </summary>
    public bool BotScanObservable => _botScanObservable;
    public long BotScanActivations => _botScanActivations;
    public long BotScanRepeats => _botScanRepeats;
    public long BotScanUnusable => _botScanUnusable;

    public ScanSession() : this(new ScanReveals()) { }

    /// <summary>
    /// A null argument gets a fresh instance, so Observe never has to null-check it.
    /// </summary>
    public ScanSession(ScanReveals reveals) => _reveals = reveals ?? new ScanReveals();

    /// <summary>
    /// A bracket edge discards the per-sweep dedup marks even while the
    /// tagging flag stays up; a window may only open at the start of a
    /// sweep, so an edge landing on a held flag must take the same
    /// discard the falling edge would, not silently do nothing.
    /// </summary>
    public bool ObserveTagging(bool active, ImpactCounters counters, bool bracket = false)
    {
        bool started = active && !_tagging;
        if (bracket | started) _sweepMarks.Clear();
        _tagging = active;
        // True only on the rising edge; a held, falling or bracket-only edge returns false.
        return active && started;
    }


    /// <summary>
    /// Records a reading the caller has already qualified as attributable.
    /// An unattributable enemy must not enter this path at all: the
    /// first-mark credit is part of the run totals, so even remembering a
    /// mark for an unknown enemy would let one emission inflate the count
    /// before it ever resolves to a player. The caller gates on a
    /// validated pointer; here only the session state is guarded.
    /// </summary>
    public ScanMark Observe(int identity, ImpactCounters counters,
        bool bot = false)
    {
        // This check comes before Reveal, so a rejected reading leaves no run-wide memory behind.
        if (counters == null || identity == 0) return ScanMark.Rejected;
        bool firstMark = _reveals.Reveal(identity);
        // Per-sweep credit does not depend on the first-mark result: an enemy revealed in an
        // earlier sweep still earns one credit in each new sweep.
        if (_sweepMarks.Add(identity)) counters.CreditScanMark();
        if (!firstMark) return ScanMark.Repeat;

        counters.ScanFirstMarks++;
        return ScanMark.First;
    }


    /// <summary>
    /// Strict fence for the authoritative user emission: the game's own
    /// count gate must have mutated the tagging counter by exactly this
    /// call's single +1. The patch measures the delta before the original
    /// runs so a decrement can never be mistaken for progress and then
    /// echoed; <paramref name="confirmed"/> false means nothing must be
    /// recorded or credited, including the per-sweep and first-mark
    /// epilogues.
    /// </summary>
    public ScanMark ObserveConfirmed(int identity, ImpactCounters counters,
        bool confirmed, bool bot = false)
    {
        return confirmed ? Observe(identity, counters, bot) : ScanMark.Rejected;
    }


    /// <summary>
    /// Recharge-edge ledger. The pre/post ownership is the caller's:
    /// <paramref name="rechargingKnown"/> false (word unobservable on a
    /// restored backend) moves nothing and must not start the edge
    /// detector, since an unknown first read cannot be qualified as an
    /// idle -> charging walk. A rejected start timestamp still counts as
    /// one activation but is not coverage — the cooldown rate then
    /// surfaces as unavailable instead of a number nothing grounded.
    /// </summary>
    public ScannerCooldownSignal ObserveRecharge(bool rechargingKnown,
        bool recharging, bool startKnown, float startTime, ImpactCounters counters)
    {
        var signal = _cooldown.Observe(rechargingKnown, recharging, startKnown, startTime);
        // The ledger advances even without counters, so the edge state stays in step.
        if (counters != null)
        {
            // This flag is sticky: it is only ever set here, never cleared.
            if (_cooldown.Observable) counters.ScanUsesKnown = true;
            if (signal == ScannerCooldownSignal.Started)
                counters.CreditScan(0L, estimated: false);
        }
        return signal;
    }

    public bool CooldownObservable => _cooldown.Observable;
    public long CooldownActivations => _cooldown.Activations;
    public long CooldownCompletions => _cooldown.Completions;
    public long CooldownRepeats => _cooldown.Repeats;
    public long CooldownUnusable => _cooldown.Unusable;

    /// <summary>
    /// Clears only the dedup marks; the tagging flag is left as it is.
    /// </summary>
    public void BeginConfirmWindow() => _sweepMarks.Clear();

    /// <summary>
    /// Clears the tagging flag without opening an attribution window:
    /// the user's emission already credited tagging, and an edge this
    /// source ignores must not disarm the sweep it interleaves with.
    /// </summary>
    public void EndBotTag() => _tagging = false;

    /// <summary>
    /// Repeats and rejected readings both return false.
    /// </summary>
    public bool MarkEnemy(int identity, ImpactCounters counters, bool bot = false)
        => Observe(identity, counters, bot) == ScanMark.First;

    public bool BeginBotTag(float time, float duration, ImpactCounters counters)
    {
        // A non-finite time returns early, so no state changes.
        if (counters == null || !float.IsFinite(time)) return false;
        // Examples: duration 0.1 gives 0.25, NaN or 0 gives 1, and 3 stays 3.
        float span = float.IsFinite(duration) && duration > 0f
            ? MathF.Max(0.25f, duration) : 1f;

        /*
         * Back-to-back BOSS_TAG_STARTED edges during one burst fold into
         * the sweep already open; a repeat must neither credit activation
         * nor re-arm the dedup marks its enemies keep counting once from.
         */
        if (time - _lastBotTag < span)
        {
            _tagging = true;
            return false;
        }

        _lastBotTag = time;
        _sweepMarks.Clear();
        _tagging = true;
        counters.ScanEstimated = true;
        return true;
    }

    /// <summary>
    /// BOSS_SCAN_STARTED is the compute device powering up: its first
    /// edge is the activation, its follow-on bursts (and the end edge)
    /// may not be. <paramref name="startKnown"/> false means the
    /// timestamp did not restore, so the edge counts as unusable and
    /// must neither activate nor anchor the burst window.
    /// </summary>
    public BotScanSignal ObserveBotScan(bool startKnown, float start,
        ImpactCounters counters)
    {
        // An unusable edge sets no coverage flag and does not move the anchor.
        if (!startKnown || !float.IsFinite(start))
        {
            _botScanUnusable++;
            return BotScanSignal.Unavailable;
        }

        _botScanObservable = true;
        // An equal or earlier start is a repeat, so the anchor only moves forward.
        if (!float.IsNaN(_lastBotScan) && start <= _lastBotScan)
        {
            _botScanRepeats++;
            return BotScanSignal.Continuing;
        }

        _lastBotScan = start;
        _botScanActivations++;
        /*
         * A boss run with no player scanner activity must still show the
         * denominator was observed, or the recharge-cooldown rate reads cached
         * zero activations as real coverage of periods it never saw. Crediting
         * here flips ScanUsesKnown on ground truth, before any per-reading
         * outcome.
         */
        if (counters != null)
        {
            counters.ScanUsesKnown = true;
            counters.CreditScan(0L, estimated: false);
        }
        return BotScanSignal.Started;
    }
}
