/*
 * Declares the shared enums of the combat panel: title anchor kinds, impact metrics and ratings,
 * impact board row kinds and tones, kill tiers, level phases, panel columns and text roles.
 */
namespace SelroTra.GTFOCombatPanel;

public enum FailureTitleAnchorKind
{
    /// <summary>
    /// Being 0, None is what a default-initialized field of this type holds.
    /// </summary>
    None = 0,
    MissionFailed = 1,
    MissionTitleLayoutAfterSequence = 2,
}

public enum ImpactMetric
{
    TotalDamage = 0,
    Stagger = 1,
    Kills = 2,
    Revives = 3,
    WeakspotRate = 4,
    Accuracy = 5,
    SupplyEfficiency = 6,
    ToolEfficiency = 7,
    LoneSurvivor = 8,
    Downs = 9,
    FriendlyFire = 10,
    MeleeKills = 11,
    ScoutKills = 12,
}

public enum ImpactRating
{
    /// <summary>
    /// Ratings after ScoutKills do not pair with an ImpactMetric member.
    /// </summary>
    TeamPillar = 0,
    Damage = 1,
    Stagger = 2,
    MinorKills = 3,
    EliteKills = 4,
    BossKills = 5,
    Revives = 6,
    Weakspot = 7,
    Accuracy = 8,
    Supply = 9,
    Scan = 10,
    LoneSurvivor = 11,
    Downs = 12,
    FriendlyFire = 13,
    MeleeKills = 14,
    ScoutKills = 15,
    ZeroScore = 16,
    Unavailable = 17,
    AllRound = 18,
}

public enum ImpactRowKind
{
    PlayerName = 0,
    Score = 1,
    Rating = 2,
    RatingReason = 3,
    PrimaryWeapon = 4,
    SecondaryWeapon = 5,
    MeleeWeapon = 6,
    ToolWeapon = 7,
    PrimaryDamage = 8,
    PrimaryHit = 9,
    PrimaryPellets = 10,
    SecondaryDamage = 11,
    SecondaryHit = 12,
    SecondaryPellets = 13,
    Separator = 14,
    Metric = 15,
    /// <summary>A heading row of a board table; drawn bold like Score and Separator rows.</summary>
    Header = 16,
}

public enum ImpactTone
{
    Neutral = 0,
    PlayerColor = 1,
    Gold = 2,
    Silver = 3,
    Copper = 4,
}

public enum KillTier
{
    /// <summary>
    /// Values rise from Minor 0 to Boss 2.
    /// </summary>
    Minor = 0,
    Elite = 1,
    Boss = 2,
}

public enum LevelPhase
{
    /// <summary>
    /// Outside is 0, so an unset phase reads as Outside.
    /// </summary>
    Outside = 0,
    InLevel = 1,
    Result = 2,
}

public enum PanelColumn
{
    /// <summary>
    /// Numbered left to right from 0 to 7; casting to int yields these numbers.
    /// </summary>
    PlayerName = 0,
    DamageAndShare = 1,
    FriendlyFire = 2,
    Accuracy = 3,
    WeakspotAccuracy = 4,
    Projectiles = 5,
    ImpactLabel = 6,
    ImpactValue = 7,
}

public enum PanelTextRole
{
    Neutral = 0,
    PlayerName = 1,
}
