/*
 * Bit flags record which combat statistics are present and whether each was observed directly or
 * estimated, both overall and for the primary, special, class, melee and scout categories.
 * SyncFlags fills all 32 bits of its uint. SyncFlags2 continues with scout damage bits, starting
 * again at bit 0.
 */
namespace SelroTra.GTFOCombatPanel {
    /// <summary>
    /// Members combine with bitwise OR. None, at 0, means nothing is known.
    /// </summary>
    [System.Flags] public enum SyncFlags : uint {
        None = 0,
        EnemyDamageObserved = 1U << 0,
        EnemyDamageEstimated = 1U << 1,
        FriendlyFireObserved = 1U << 2,
        FriendlyFireEstimated = 1U << 3,
        AccuracyObserved = 1U << 4,
        AccuracyEstimated = 1U << 5,
        SquadDamageKnown = 1U << 6,
        StatisticsAvailable = 1U << 7,
        SupportRole = 1U << 8,
        ScanEstimated = 1U << 9,
        LoneSurvivorPresent = 1U << 10,
        PrimaryPresent = 1U << 11,
        PrimaryAccuracyObserved = 1U << 12,
        PrimaryAccuracyEstimated = 1U << 13,
        PrimaryDamageObserved = 1U << 14,
        PrimaryDamageEstimated = 1U << 15,
        PrimaryFriendlyFireObserved = 1U << 16,
        PrimaryFriendlyFireEstimated = 1U << 17,
        SpecialPresent = 1U << 18,
        SpecialAccuracyObserved = 1U << 19,
        SpecialAccuracyEstimated = 1U << 20,
        SpecialDamageObserved = 1U << 21,
        SpecialDamageEstimated = 1U << 22,
        SpecialFriendlyFireObserved = 1U << 23,
        SpecialFriendlyFireEstimated = 1U << 24,
        ClassPresent = 1U << 25,
        MeleePresent = 1U << 26,
        MeleeDamageObserved = 1U << 27,
        MeleeDamageEstimated = 1U << 28,
        MeleeKillsObserved = 1U << 29,
        ScoutKillsObserved = 1U << 30,
        /// <summary>
        /// 1U &lt;&lt; 31 is the top bit, 0x80000000. The unsigned base type keeps it from acting
        /// as a sign bit.
        /// </summary>
        SquadDamagePartial = 1U << 31,
    }
    /// <summary>
    /// Unlike SyncFlags, this enum has no Flags attribute and no zero member, so a default value
    /// matches no named member.
    /// </summary>
    public enum SyncFlags2 : uint {
        ScoutDamageObserved = 1U << 0,
        ScoutDamageEstimated = 1U << 1,
    }
}
