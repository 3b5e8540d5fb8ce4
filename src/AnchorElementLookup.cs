namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Whether an element carries the anchored component. The result is remembered per
/// element owner. A miss is walked again on a schedule, so it is not settled once for the
/// rest of the scene's life.
/// </summary>
public sealed class AnchorElementLookup
{
    public AnchorLookupOutcome Outcome { get; private set; }

    public bool Hit
    {
        get { return Outcome == AnchorLookupOutcome.Found; }
    }

    public bool Missing
    {
        get { return Outcome == AnchorLookupOutcome.Missing; }
    }

    public bool Unreadable
    {
        get { return Outcome == AnchorLookupOutcome.Unreadable; }
    }

    public int Walks
    {
        get { return _walks; }
    }

    /// <summary>
    /// With frame numbers a retired miss is still walked, every 60 frames. Without them it is not
    /// walked again.
    /// </summary>
    public bool MissRetired
    {
        get { return Outcome == AnchorLookupOutcome.Missing && _walks >= MissWalks; }
    }

    public const int MissWalks = 12;
    public const int RetryFrames = 30;
    public const int WatchFrames = 60;

    private object _owner;
    private int _walks;
    /// <summary>
    /// int.MinValue marks both "no frame given" and "never stamped".
    /// </summary>
    private int _lastWalkFrame = int.MinValue;

    public bool Due(object owner)
    {
        return Due(owner, int.MinValue);
    }

    /// <summary>
    /// Whether this element's hierarchy is owed another walk this frame. After a miss,
    /// the first twelve walks are spaced 30 frames apart and later ones 60 frames apart.
    /// Without a frame number, a miss is walked again only until the twelve walks are spent.
    /// </summary>
    public bool Due(object owner, int frame)
    {
        // Owners are compared by reference. A new owner is walked at once with its count
        // restarted.
        if (owner != _owner)
            return Started(owner, frame, true);

        switch (Outcome)
        {
            // A find is not walked again until the owner changes or Forget runs.
            case AnchorLookupOutcome.Found:
                return false;
            case AnchorLookupOutcome.Missing:
            {
                if (frame == int.MinValue)
                    return _walks < MissWalks ? Started(owner, frame, false) : false;

                // A miss whose walks never carried a frame is walked at once.
                if (_lastWalkFrame != int.MinValue)
                {
                    // A frame earlier than the last walk is walked at once rather than waiting out
                    // a negative gap.
                    if (frame < _lastWalkFrame)
                        return Started(owner, frame, false);

                    // For example, a miss last walked at frame 100 after 5 walks is due at 130.
                    // After 12 walks it is due at 160.
                    int interval = _walks < MissWalks ? RetryFrames : WatchFrames;
                    if (frame - _lastWalkFrame < interval)
                        return false;
                }

                return Started(owner, frame, false);
            }
            // None and Unreadable are walked on every call.
            default:
                return Started(owner, frame, false);
        }
    }

    /// <summary>
    /// Counts the walk and stamps its frame now, before its outcome is known. A walk that
    /// throws therefore still counts against the schedule. A new owner restarts the count.
    /// </summary>
    private bool Started(object owner, int frame, bool newOwner)
    {
        if (newOwner)
        {
            _walks = 0;
            _lastWalkFrame = int.MinValue;
        }

        _owner = owner;
        // Saturates rather than overflowing.
        if (_walks < int.MaxValue)
            _walks++;
        if (frame != int.MinValue)
            _lastWalkFrame = frame;
        return true;
    }

    /// <summary>
    /// The walk's result, recorded separately from Due.
    /// <para>
    /// <paramref name="walked"/> is false when the walk could not read the element's
    /// hierarchy at all. The outcome is then Unreadable rather than Missing. A find resets
    /// the walk count.
    /// </para>
    /// </summary>
    public void Record(object owner, bool found, bool walked)
    {
        // A new owner restarts the count but keeps the last walk frame.
        if (owner != _owner)
        {
            _owner = owner;
            _walks = 0;
        }

        _owner = owner;
        if (!walked)
        {
            // The walk count is kept, and Due walks Unreadable again on every call.
            Outcome = AnchorLookupOutcome.Unreadable;
            return;
        }

        if (found)
        {
            Outcome = AnchorLookupOutcome.Found;
            // A later miss therefore starts again at the 30-frame spacing.
            _walks = 0;
            return;
        }

        Outcome = AnchorLookupOutcome.Missing;
    }

    public void Forget()
    {
        _owner = null;
        Outcome = AnchorLookupOutcome.None;
        _walks = 0;
        _lastWalkFrame = int.MinValue;
    }

    /// <summary>
    /// A short description of the lookup for the sample line.
    /// </summary>
    public string Describe()
    {
        switch (Outcome)
        {
            case AnchorLookupOutcome.Found:
                return "yes(found)";
            case AnchorLookupOutcome.Missing:
                return MissRetired ? "yes(missing,slow-watch)" : "yes(missing,still-looking)";
            case AnchorLookupOutcome.Unreadable:
                return "yes(unreadable)";
            default:
                return "no(not-looked-for)";
        }
    }
}
