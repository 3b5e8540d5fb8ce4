/*
 * Holds one immutable tally of shots fired, hits and weak-spot hits, set at construction.
 */
namespace SelroTra.GTFOCombatPanel;
public readonly struct AccuracyCounts
{
    public readonly int Fired;
    public readonly int Hits;
    public readonly int Weak;
    public AccuracyCounts(int fired, int hits, int weak)
    {
        Fired = fired;
        Hits = hits;
        Weak = weak;
    }
}
