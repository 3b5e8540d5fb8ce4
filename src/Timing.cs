/*
 * Enums for scan, stagger, supply-giver and scout sleep states, plus a supply sender candidate
 * record.
 */
namespace SelroTra.GTFOCombatPanel {
    /// <summary>
    /// None and Rejected share the value 0, so a default ScanMark reads as Rejected.
    /// </summary>
    public enum ScanMark { Rejected, First, Repeat, None = Rejected }
    public enum StaggerKind { None, Light, Heavy, Lethal }
    public enum SupplyGiverSource { None, Scope, Give, Sender }
    public struct SupplySenderCandidate {
        public ulong Lookup;
        public bool Allowed;
    }

    internal enum ScoutSleepPhase { Unknown, Dormant, Alerted, Screamed }
}
