namespace SelroTra.GTFOCombatPanel;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Remembers the text writes whose Blink routine still owns them, keyed by target.
/// Each entry records the routine that serves it.
/// </summary>
public sealed class BlinkCompletionLedger
{
    /// <summary>
    /// After a finish, exactly one of Done and Ended is set. Excluded removes an entry from every
    /// count built on Counted.
    /// </summary>
    private sealed class Entry
    {
        public bool IsName;
        public bool Done;
        public bool Scheduled;
        public bool Ended;
        public bool Excluded;
        public long Routine;
    }

    private static bool Counted( Entry entry )
    {
        return !entry.Excluded;
    }

    private readonly Dictionary<long, Entry> _targets = new Dictionary<long, Entry>();
    /// <summary>
    /// Once set, RevealImpossible stays true until Clear.
    /// </summary>
    private bool _missing;

    private bool All(bool name)
    {
        return _targets.Values.Where( e => e.IsName == name && Counted( e ) ).All( e => e.Done );
    }

    public int Names { get { return _targets.Values.Count( e => e.IsName && Counted( e ) ); } }
    public int Artwork { get { return _targets.Values.Count( e => !e.IsName && Counted( e ) ); } }
    public int Completed { get { return _targets.Values.Count( e => e.Done && Counted( e ) ); } }
    public int Count { get { return _targets.Values.Count( Counted ); } }
    /// <summary>
    /// Required counts excluded entries too, unlike Count.
    /// </summary>
    public int Required { get { return _targets.Count; } }
    public int Unscheduled { get { return _targets.Values.Count( e => e.Excluded ); } }
    /// <summary>
    /// Aborted counts excluded entries as well.
    /// </summary>
    public int Aborted { get { return _targets.Values.Count( e => e.Ended && !e.Done ); } }
    public bool NamesReady { get { return !RevealImpossible && All( true ); } }
    /// <summary>
    /// Artwork needs at least one counted entry, while NamesReady holds with no names at all, since
    /// All over nothing is true.
    /// </summary>
    public bool ArtworkReady { get { return !RevealImpossible && Artwork > 0 && All( false ); } }
    public bool Ready { get { return NamesReady && ArtworkReady; } }
    public bool RevealImpossible { get { return _missing || Aborted > 0; } }
    public bool MayStillComplete { get { return !RevealImpossible; } }
    public int InFlight { get { return _targets.Values.Count( e => Counted( e ) && e.Scheduled && !e.Done && !e.Ended ); } }
    public bool Settled { get { return InFlight == 0; } }

    /// <summary>Adds a target to the ledger. A zero target, or a new target once the
    /// ledger holds 64, marks the ledger as missing one instead.</summary>
    public void Require(long target, bool name)
    {
        // At most 64 distinct targets are kept. A target already held may still be required again.
        if (target == 0L || (_targets.Count >= 64 && !_targets.ContainsKey(target)))
        {
            _missing = true;
            return;
        }

        Entry entry;
        if (!_targets.TryGetValue(target, out entry))
            _targets[target] = entry = new Entry();
        // A target once required as a name stays a name.
        entry.IsName = entry.IsName || name;
    }

    /// <summary>
    /// Excludes every given target that has not scheduled a Blink, so it no longer
    /// counts toward completion. Returns the number excluded.
    /// </summary>
    public int CloseSchedule(IEnumerable<long> required)
    {
        if (required == null)
            return 0;
        int excluded = 0;
        foreach (long target in required)
        {
            Entry entry;
            // Only targets already held and not yet scheduled are excluded. Unknown targets are
            // ignored.
            if (_targets.TryGetValue(target, out entry) && !entry.Scheduled && !entry.Excluded)
            {
                entry.Excluded = true;
                excluded++;
            }
        }
        return excluded;
    }

    /// <summary>Whether a target is in the ledger; once the ledger is missing a target,
    /// every non-zero target counts as in it.</summary>
    public bool IsScheduled(long target)
    {
        if (target == 0L)
            return false;
        // Once a target has been dropped, any non-zero target may be that one, so all answer true.
        return _missing || _targets.ContainsKey(target);
    }

    public void Start(long target, long routine)
    {
        if (routine == 0L)
            return;
        Entry entry;
        // Start never adds a target. One not yet required is ignored.
        if (!_targets.TryGetValue(target, out entry))
            return;
        entry.Routine = routine;
        entry.Done = false;
        entry.Ended = false;
        entry.Scheduled = true;
        // Starting again re-includes an excluded entry and clears an earlier finish.
        entry.Excluded = false;
    }

    public void Finish(long target, long routine, bool naturallyRevealed)
    {
        Entry entry;
        // Only the routine from the latest Start may finish the entry. A superseded routine's
        // finish is ignored.
        if (routine == 0L || !_targets.TryGetValue(target, out entry) || entry.Routine != routine)
            return;
        entry.Done = naturallyRevealed;
        entry.Ended = !naturallyRevealed;
    }

    /// <summary>Marks the first entry served by this routine as done or ended; returns
    /// whether one was found.</summary>
    public bool FinishRoutine(long routine, bool naturallyRevealed)
    {
        if (routine == 0L)
            return false;

        // Only the first match in dictionary order is marked. Other entries sharing the routine
        // stay untouched.
        foreach (Entry entry in _targets.Values)
        {
            if (entry.Routine == routine)
            {
                entry.Done = naturallyRevealed;
                entry.Ended = !naturallyRevealed;
                return true;
            }
        }

        return false;
    }

    public void Clear()
    {
        _targets.Clear();
        _missing = false;
    }
}
