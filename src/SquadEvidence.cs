namespace SelroTra.GTFOCombatPanel {
    /// <summary>
    /// Nothing is 0, so a default value carries no evidence.
    /// </summary>
    public enum SquadEvidence { Nothing, Allowlisted, Proven, Broadcast }
    public enum SquadPacketKind { Foreign, Malformed, VersionMismatch, Hello, Snapshot, Unknown }
    public enum SquadSendKind { Hello, Snapshot }
}
