/*
 * Defines the flat, fixed-size combat record that is replicated per player, holding counters,
 * damage totals, per-weapon and gear stats and four packed names. Each name occupies six uint
 * fields, and the Set and Get helpers copy them to and from an array for SyncProtocol.PackName and
 * UnpackName. Two uint bitmasks hold SyncFlags and SyncFlags2 bits through Has/Set and Has2/Set2.
 * Every member is a blittable field, so the layout stays fixed.
 */
namespace SelroTra.GTFOCombatPanel
{
    // The replicated combat telemetry record.
    public struct SyncSnapshot
    {
        // Player identity names are packed into a fixed 6 words / 24 bytes.
        public const int NameWords = 6;
        /// <summary>
        /// Four bytes per uint word times six words gives 24.
        /// </summary>
        public const int NameCapacity = NameWords * 4;

        public ulong Owner;
        public uint Flags;            // SyncFlags bitmask
        public uint Shots;
        public uint Hits;
        public uint WeakHits;
        public float EnemyDamage;
        public float FriendlyFire;
        public float SquadEnemyDamage;
        public uint KillMinor;
        public uint KillElite;
        public uint KillBoss;
        public uint KillMelee;
        public uint KillScout;
        public uint Stagger;
        public uint Revives;
        public uint Downs;
        public uint LoneSurvivor;
        public uint FriendlyFireDeaths;
        public uint SupplyUses;
        public uint ScanUses;
        public uint ScanFirstMarks;
        public uint ScanMarks;
        public float SupplyEfficiencySum;
        public uint SentryShots;
        public uint SentryHits;
        public uint MineDeployments;
        public uint MinePickups;
        public uint MineTriggers;
        public uint GlueShots;
        public uint GlueHits;
        public uint GluedEnemies;
        public float SentryDamage;
        public float MineDamage;
        public float MeleeEnemyDamage;
        public uint PrimaryGearCategory;
        public uint PrimaryArchetypeId;
        public uint PrimaryShots;
        public uint PrimaryHits;
        public uint PrimaryWeakHits;
        public float PrimaryEnemyDamage;
        public float PrimaryFriendlyFire;
        /// <summary>
        /// These six words hold the packed primary weapon name and are written and read as a group
        /// by SetPrimaryName and GetPrimaryName.
        /// </summary>
        public uint PrimaryName0;
        public uint PrimaryName1;
        public uint PrimaryName2;
        public uint PrimaryName3;
        public uint PrimaryName4;
        public uint PrimaryName5;
        public uint SpecialGearCategory;
        public uint SpecialArchetypeId;
        public uint SpecialShots;
        public uint SpecialHits;
        public uint SpecialWeakHits;
        public float SpecialEnemyDamage;
        public float SpecialFriendlyFire;
        public uint SpecialName0;
        public uint SpecialName1;
        public uint SpecialName2;
        public uint SpecialName3;
        public uint SpecialName4;
        public uint SpecialName5;
        public uint ClassArchetypeId;
        public uint ClassName0;
        public uint ClassName1;
        public uint ClassName2;
        public uint ClassName3;
        public uint ClassName4;
        public uint ClassName5;
        public uint MeleeArchetypeId;
        public uint MeleeName0;
        public uint MeleeName1;
        public uint MeleeName2;
        public uint MeleeName3;
        public uint MeleeName4;
        public uint MeleeName5;
        public uint SleepingMinorKills;
        public uint SleepingEliteKills;
        public uint SleepingBossKills;
        public uint SleepingMeleeKills;
        public uint SleepingScoutKills;
        public uint UnknownStateMinorKills;
        public uint UnknownStateEliteKills;
        public uint UnknownStateBossKills;
        public uint UnknownStateMeleeKills;
        public uint UnknownStateScoutKills;
        public uint SelfSupplyUses;
        public uint SelfAmmoUses;

        public float HealthLost;
        // Second bitmask, SyncFlags2.
        public uint Flags2;
        public float ScoutEnemyDamage;

        /// <summary>
        /// True if any bit of flag is set, so a combined mask tests for any of its bits rather than
        /// all of them.
        /// </summary>
        public bool Has(SyncFlags flag) { return (Flags & (uint)flag) != 0; }
        /// <summary>
        /// Sets or clears only the given bits and leaves the others; on defaults to true.
        /// </summary>
        public void Set(SyncFlags flag, bool on = true) { if (on) Flags |= (uint)flag; else Flags &= ~(uint)flag; }

        public bool Has2(SyncFlags2 flag) { return (Flags2 & (uint)flag) != 0; }
        /// <summary>
        /// Same as Set for the second mask, except that on has no default here.
        /// </summary>
        public void Set2(SyncFlags2 flag, bool on) { if (on) Flags2 |= (uint)flag; else Flags2 &= ~(uint)flag; }

        /// <summary>
        /// The current words are copied into a scratch array first, so PackName sees the existing
        /// contents, and then all six are written back. The struct changes in place, so the call
        /// has to be made on a variable and not on a copy, or the new name is lost.
        /// </summary>
        public void SetPrimaryName(string name) { var words = new uint[NameWords]; words[0] = PrimaryName0; words[1] = PrimaryName1; words[2] = PrimaryName2; words[3] = PrimaryName3; words[4] = PrimaryName4; words[5] = PrimaryName5; SyncProtocol.PackName(name, words); PrimaryName0 = words[0]; PrimaryName1 = words[1]; PrimaryName2 = words[2]; PrimaryName3 = words[3]; PrimaryName4 = words[4]; PrimaryName5 = words[5]; }
        /// <summary>
        /// Builds the words in field order 0 to 5, the same order SetPrimaryName writes them.
        /// </summary>
        public string GetPrimaryName() { return SyncProtocol.UnpackName(new[] { PrimaryName0, PrimaryName1, PrimaryName2, PrimaryName3, PrimaryName4, PrimaryName5 }); }
        /// <summary>
        /// Same copy, pack and write-back steps as SetPrimaryName, for the special weapon's six
        /// words.
        /// </summary>
        public void SetSpecialName(string name) { var words = new uint[NameWords]; words[0] = SpecialName0; words[1] = SpecialName1; words[2] = SpecialName2; words[3] = SpecialName3; words[4] = SpecialName4; words[5] = SpecialName5; SyncProtocol.PackName(name, words); SpecialName0 = words[0]; SpecialName1 = words[1]; SpecialName2 = words[2]; SpecialName3 = words[3]; SpecialName4 = words[4]; SpecialName5 = words[5]; }
        public string GetSpecialName() { return SyncProtocol.UnpackName(new[] { SpecialName0, SpecialName1, SpecialName2, SpecialName3, SpecialName4, SpecialName5 }); }
        /// <summary>
        /// Same copy, pack and write-back steps, for the class name words.
        /// </summary>
        public void SetClassName(string name) { var words = new uint[NameWords]; words[0] = ClassName0; words[1] = ClassName1; words[2] = ClassName2; words[3] = ClassName3; words[4] = ClassName4; words[5] = ClassName5; SyncProtocol.PackName(name, words); ClassName0 = words[0]; ClassName1 = words[1]; ClassName2 = words[2]; ClassName3 = words[3]; ClassName4 = words[4]; ClassName5 = words[5]; }
        public string GetClassName() { return SyncProtocol.UnpackName(new[] { ClassName0, ClassName1, ClassName2, ClassName3, ClassName4, ClassName5 }); }
        /// <summary>
        /// Same copy, pack and write-back steps, for the melee name words; GetMeleeName reads them
        /// in the same order.
        /// </summary>
        public void SetMeleeName(string name) { var words = new uint[NameWords]; words[0] = MeleeName0; words[1] = MeleeName1; words[2] = MeleeName2; words[3] = MeleeName3; words[4] = MeleeName4; words[5] = MeleeName5; SyncProtocol.PackName(name, words); MeleeName0 = words[0]; MeleeName1 = words[1]; MeleeName2 = words[2]; MeleeName3 = words[3]; MeleeName4 = words[4]; MeleeName5 = words[5]; }
        public string GetMeleeName() { return SyncProtocol.UnpackName(new[] { MeleeName0, MeleeName1, MeleeName2, MeleeName3, MeleeName4, MeleeName5 }); }
    }
}
