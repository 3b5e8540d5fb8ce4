namespace SelroTra.GTFOCombatPanel;

// One decision shared by the upper-bound placement: the panel is raised above a clear results
// main panel only after the completion cluster is fully measured AND the centered
// title-and-hotkey strip already holds. An unmeasured frame defers instead of being guessed, so
// the per-frame re-evaluation keeps the last measured placement.
public static class ResultsUpperBound
{
    public enum Decision
    {
        Deferred,
        Placed,
    }

    // An unmeasured cluster or a strip that does not fit defers; only complete evidence that the
    // strip clears the panel upper bound can place the panel above it.
    public static Decision Decide(bool completionMeasured, bool stripFits)
    {
        // Both conditions must hold; either missing keeps the previous placement.
        return completionMeasured && stripFits ? Decision.Placed : Decision.Deferred;
    }
}
