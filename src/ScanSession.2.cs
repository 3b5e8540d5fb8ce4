using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

// Per-run set of enemy identities already revealed by a scan.
public sealed class ScanReveals
{
    readonly HashSet<int> _revealed = [];

    public int Count => _revealed.Count;

    public bool Reveal(int identity)
    {
        // Identity 0 is never recorded and always reports not-new.
        return identity != 0 && _revealed.Add(identity);
    }

    public void Clear() => _revealed.Clear();
}

// Counts scan sweeps, scan marks and first reveals for one scanner owner.
public sealed class ScanSession
{
    const float BotTagMinimumWindow = 0.25f;

    const float BotTagDefaultWindow = 1f;

    readonly ScanReveals _reveals;

    // Identities already marked during the current sweep or bot action, so a
    // long action does not count the same agents every frame.
    readonly HashSet<int> _sweepMarks = [];

    float _lastBotTag = float.NegativeInfinity;

    bool _tagging;

    bool _countedThisSweep;

    public ScanSession()
        : this(new ScanReveals())
    {
    }

    public ScanSession(ScanReveals reveals)
    {
        // Sharing one ScanReveals across sessions makes first reveals per run rather than per
        // owner.
        _reveals = reveals ?? new ScanReveals();
    }

    // A human sweep increments its tally on the idle→tagging edge so a sweep
    // that reveals nothing still counts. False while already sweeping.
    public bool ObserveTagging(
        bool active,
        ImpactCounters counters,
        bool bracket = false)
    {
        var rising = active && !_tagging;
        // A bracket clears marks even mid-sweep, so each bracketed update can credit marks again.
        if (rising || bracket)
        {
            _sweepMarks.Clear();
        }

        _tagging = active;
        if (!active)
        {
            // Leaving the sweep allows the next sweep to count once more.
            _countedThisSweep = false;
            return false;
        }

        if (rising && counters != null)
        {
            counters.CreditScan(0L, false);
            _countedThisSweep = true;
        }

        return rising;
    }

    public ScanMark Observe(int identity, ImpactCounters counters, bool bot = false)
    {
        if (counters == null || identity == 0)
        {
            return ScanMark.Rejected;
        }

        // Reveal novelty is per run; mark credit is per sweep.
        var first = _reveals.Reveal(identity);
        // Marks are credited once per sweep even for enemies revealed earlier.
        if (_sweepMarks.Add(identity))
        {
            counters.CreditScanMark();
        }

        if (!first)
        {
            return ScanMark.Repeat;
        }

        // A first reveal outside a counted sweep still credits one scan, but only once until the
        // sweep ends.
        if (!_countedThisSweep)
        {
            counters.CreditScan(0L, false);
            _countedThisSweep = true;
        }

        counters.ScanFirstMarks++;
        return ScanMark.First;
    }

    public ScanMark ObserveConfirmed(int identity, ImpactCounters counters,
        bool confirmed, bool bot = false)
    {
        if (!confirmed)
        {
            return ScanMark.Rejected;
        }

        return Observe(identity, counters, bot);
    }

    public void BeginConfirmWindow()
    {
        _sweepMarks.Clear();
    }

    public void EndBotTag()
    {
        _tagging = false;
    }

    public bool MarkEnemy(int identity, ImpactCounters counters, bool bot = false)
    {
        return Observe(identity, counters, bot) == ScanMark.First;
    }

    public bool BeginBotTag(float time, float duration, ImpactCounters counters)
    {
        if (counters == null || !float.IsFinite(time))
        {
            return false;
        }

        // Example: a 0.1-second duration widens to 0.25; a missing or non-positive one uses 1
        // second.
        var window = float.IsFinite(duration) && duration > 0f
            ? Math.Max(BotTagMinimumWindow, duration)
            : BotTagDefaultWindow;
        // A repeat tag inside the window keeps tagging on but credits no new scan.
        if (time - _lastBotTag < window)
        {
            _tagging = true;
            return false;
        }

        _lastBotTag = time;
        _sweepMarks.Clear();
        _tagging = true;
        counters.CreditScan(0L, true);
        _countedThisSweep = true;
        return true;
    }
}
