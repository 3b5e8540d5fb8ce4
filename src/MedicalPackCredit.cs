namespace SelroTra.GTFOCombatPanel;

using System;
using System.Collections.Generic;

// Credits an applied medical pack once per pack id: one supply credit for each distinct receiver
// whose row is known and in its slot. Any other receiver is counted as skipped.
public sealed class MedicalPackCredit
{
    // Each pack id is credited at most once.
    private readonly HashSet<long> _credited = new();

    public int LastSkipped { get; private set; }

    public int Apply(PackApplyResult result, Func<ulong, MedicalRowCandidate> candidate)
    {
        // Reset on every call, so LastSkipped reflects only the latest result, early returns
        // included.
        LastSkipped = 0;
        if (result.Outcome != PackApplyOutcome.Applied || candidate == null) return 0;
        IReadOnlyList<ulong>? receivers = result.Receivers;
        if (receivers == null) return 0;
        // Pack id 0 skips deduplication. The id is registered before receivers are checked, so a
        // pack whose receivers were all skipped cannot be credited later.
        if (result.PackId != 0 && !_credited.Add(result.PackId)) return 0;

        int claimed = 0;
        HashSet<ulong> seen = new();
        foreach (ulong receiver in receivers)
        {
            // Zero and repeated receivers are passed over without counting as skipped.
            if (receiver == 0 || !seen.Add(receiver)) continue;
            MedicalRowCandidate row = candidate(receiver);
            if (!row.Known || !row.InSlot || row.Row == null)
            {
                LastSkipped++;
                continue;
            }
            row.Row.CreditSelfSupply(SupplyPackKind.Medical);
            claimed++;
        }
        return claimed;
    }

    public void Clear() => _credited.Clear();
}
