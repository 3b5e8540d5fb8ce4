namespace SelroTra.GTFOCombatPanel;

using System.Collections.Generic;

/// <summary>
/// The kind of pack a receiver consumed. Any kind other than Ammo or Medical counts as a tool
/// refill.
/// </summary>
public enum SupplyPackKind
{
    Ammo,
    Tool,
    Medical,
}

/// <summary>
/// How a pack application bracket ended. Applied is 0, so only the default outcome is credited;
/// Empty had no accepted give, and Invalid had no owner or ended in a native error.
/// </summary>
public enum PackApplyOutcome
{
    Applied,
    Empty,
    Invalid,
}

/// <summary>
/// One ended pack application, as <see cref="PackApplyLedger.End"/> reports it.
/// </summary>
public struct PackApplyResult
{
    public PackApplyOutcome Outcome;
    public ulong Owner;
    public bool Bot;
    public int Gives;
    public int Duplicates;
    public int Mismatches;
    public double IntendedRel;
    public long PackId;
    /// <summary>
    /// The distinct receivers in first-give order.
    /// </summary>
    public IReadOnlyList<ulong>? Receivers;
}

/// <summary>
/// A pack receiver's row as the crediting step sees it. The default is not Known, so it is
/// skipped.
/// </summary>
public struct MedicalRowCandidate
{
    public bool Known;
    public bool InSlot;
    public ImpactCounters? Row;
}
