namespace SelroTra.GTFOCombatPanel {
    /// <summary>
    /// Nothing is 0, so a default value carries no evidence. Withheld is another name of Nothing
    /// (no grounds, so nothing is sent); Probe is another name of Broadcast (the bounded probe this
    /// machine spends while sharing with every player).
    /// </summary>
    public enum SquadEvidence { Nothing, Allowlisted, Proven, Broadcast, Probe = Broadcast, Withheld = Nothing }
    /// <summary>
    /// Nothing is another name of Foreign (not our packet, the default); UnknownSquadPacket is
    /// another name of Unknown (ours, of a kind this build does not read).
    /// </summary>
    public enum SquadPacketKind { Foreign, Malformed, VersionMismatch, Hello, Snapshot, Unknown, SupplyKinds, Nothing = Foreign, UnknownSquadPacket = Unknown }
    /// <summary>
    /// SupplyRequest is another name of SupplyKinds: the packet that carries one player's pack kinds.
    /// </summary>
    public enum SquadSendKind { Hello, Snapshot, SupplyKinds, SupplyRequest = SupplyKinds }
}
