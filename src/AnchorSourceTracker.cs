namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Remembers which source last supplied a HUD's anchor rectangle.
/// </summary>
public sealed class AnchorSourceTracker
{
    public AnchorElementSource Source { get; private set; }

    /// <returns>whether the change of source restarts the settle</returns>
    public bool Observe(AnchorElementSource source)
    {
        // The previous source is read before it is overwritten, so the ladder sees the change.
        bool restartsSettle = AnchorSourceLadder.RestartsSettle(Source, source);
        Source = source;
        return restartsSettle;
    }

    public void Restart()
    {
        // After a restart the next Observe compares from None.
        Source = AnchorElementSource.None;
    }
}
