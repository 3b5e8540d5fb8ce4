namespace SelroTra.GTFOCombatPanel;

#region Division panel

// Whether a scan of the result controls proves the page has none active.
public static class ResultInteractionScanPolicy
{
    // Empty only when the scan and the parent coverage are both complete and no control is active or unmeasurable.
    public static bool ProvenEmpty(bool complete, bool parentCoverageComplete, ResultInteractionTally tally) =>
        complete && parentCoverageComplete && tally.Active == 0 && tally.Unmeasurable == 0;

    // Unmeasurable controls in an otherwise complete scan are the reason emptiness could not be proven.
    public static bool DowngradeIsWhy(bool complete, bool parentCoverageComplete, ResultInteractionTally tally) =>
        complete && parentCoverageComplete && tally.Unmeasurable > 0;
}
#endregion
