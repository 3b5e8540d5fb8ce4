/*
 * Holds one player's combat and gear statistics as a flat value type: unsigned counters, float
 * totals, two flag words, and four names (primary, special, class, melee), each packed into six
 * 32-bit words. Flags and Flags2 are read and changed bit by bit through Has/Set and Has2/Set2.
 * Each name setter copies its six fields into an array, hands it to SyncProtocol.PackName, and
 * writes the array back into the fields. Each getter passes the six fields to
 * SyncProtocol.UnpackName.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using SNetwork;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace SelroTra.GTFOCombatPanel;

public struct SyncSnapshot
{
    public const int NameWords = 6;
    /// <summary>
    /// Six words of four bytes each give 24 bytes per packed name.
    /// </summary>
    public const int NameCapacity = NameWords * sizeof(uint);

    public ulong Owner;
    public uint Flags;

    public uint Shots, Hits, WeakHits;
    public float EnemyDamage, FriendlyFire;
    public float SquadEnemyDamage;
    public uint KillMinor, KillElite, KillBoss, KillMelee, KillScout;
    public uint Stagger, Revives, Downs;
    public uint LoneSurvivor, FriendlyFireDeaths, SupplyUses;
    public uint ScanUses;
    public uint ScanFirstMarks;
    public uint ScanMarks;
    public float SupplyEfficiencySum;
    public uint SentryShots, SentryHits, MineDeployments, MinePickups, MineTriggers;
    public uint GlueShots, GlueHits, GluedEnemies;
    public float SentryDamage, MineDamage, MeleeEnemyDamage;

    public uint PrimaryGearCategory;
    public uint PrimaryArchetypeId;
    public uint PrimaryShots, PrimaryHits, PrimaryWeakHits;
    public float PrimaryEnemyDamage, PrimaryFriendlyFire;
    public uint PrimaryName0, PrimaryName1, PrimaryName2, PrimaryName3, PrimaryName4, PrimaryName5;

    public uint SpecialGearCategory;
    public uint SpecialArchetypeId;
    public uint SpecialShots, SpecialHits, SpecialWeakHits;
    public float SpecialEnemyDamage, SpecialFriendlyFire;
    public uint SpecialName0, SpecialName1, SpecialName2, SpecialName3, SpecialName4, SpecialName5;

    public uint ClassArchetypeId;
    public uint ClassName0, ClassName1, ClassName2, ClassName3, ClassName4, ClassName5;

    public uint MeleeArchetypeId;
    public uint MeleeName0, MeleeName1, MeleeName2, MeleeName3, MeleeName4, MeleeName5;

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

    /// <summary>
    /// Second flag word, addressed through SyncFlags2 rather than SyncFlags.
    /// </summary>
    public uint Flags2;

    public float ScoutEnemyDamage;

    /// <summary>
    /// True when any bit of the given value is set, so a flag value that combines several bits
    /// passes if only one of them is set.
    /// </summary>
    public bool Has(SyncFlags flag) => (Flags & (uint)flag) != 0;
    /// <summary>
    /// Clearing ANDs with the complement, so other bits are left as they were. Because this is a
    /// struct, calling it on a copy (for example a value read out of a collection) changes only
    /// that copy.
    /// </summary>
    public void Set(SyncFlags flag, bool on)
    {
        if (on) Flags |= (uint)flag;
        else Flags &= ~(uint)flag;
    }
    public bool Has2(SyncFlags2 flag) => (Flags2 & (uint)flag) != 0;
    /// <summary>
    /// Same bitwise rules as Set, applied to Flags2.
    /// </summary>
    public void Set2(SyncFlags2 flag, bool on)
    {
        if (on) Flags2 |= (uint)flag;
        else Flags2 &= ~(uint)flag;
    }

    /// <summary>
    /// The current six words are passed in with the new name, and all six fields are then
    /// overwritten from the array that PackName filled.
    /// </summary>
    public void SetPrimaryName(string name)
    {
        uint[] words = { PrimaryName0, PrimaryName1, PrimaryName2, PrimaryName3, PrimaryName4, PrimaryName5 };
        SyncProtocol.PackName(name, words);
        PrimaryName0 = words[0]; PrimaryName1 = words[1]; PrimaryName2 = words[2];
        PrimaryName3 = words[3]; PrimaryName4 = words[4]; PrimaryName5 = words[5];
    }

    /// <summary>
    /// Builds a fresh array from the six fields on each call; nothing is cached.
    /// </summary>
    public string GetPrimaryName()
    {
        return SyncProtocol.UnpackName(new[] { PrimaryName0, PrimaryName1, PrimaryName2, PrimaryName3, PrimaryName4, PrimaryName5 });
    }

    /// <summary>
    /// Same copy, pack and write-back sequence as SetPrimaryName, on the special slot's six fields.
    /// </summary>
    public void SetSpecialName(string name)
    {
        uint[] words = { SpecialName0, SpecialName1, SpecialName2, SpecialName3, SpecialName4, SpecialName5 };
        SyncProtocol.PackName(name, words);
        SpecialName0 = words[0]; SpecialName1 = words[1]; SpecialName2 = words[2];
        SpecialName3 = words[3]; SpecialName4 = words[4]; SpecialName5 = words[5];
    }

    public string GetSpecialName()
    {
        return SyncProtocol.UnpackName(new[] { SpecialName0, SpecialName1, SpecialName2, SpecialName3, SpecialName4, SpecialName5 });
    }

    /// <summary>
    /// Same sequence on the class name fields.
    /// </summary>
    public void SetClassName(string name)
    {
        uint[] words = { ClassName0, ClassName1, ClassName2, ClassName3, ClassName4, ClassName5 };
        SyncProtocol.PackName(name, words);
        ClassName0 = words[0]; ClassName1 = words[1]; ClassName2 = words[2];
        ClassName3 = words[3]; ClassName4 = words[4]; ClassName5 = words[5];
    }

    public string GetClassName()
    {
        return SyncProtocol.UnpackName(new[] { ClassName0, ClassName1, ClassName2, ClassName3, ClassName4, ClassName5 });
    }

    /// <summary>
    /// Same sequence on the melee name fields.
    /// </summary>
    public void SetMeleeName(string name)
    {
        uint[] words = { MeleeName0, MeleeName1, MeleeName2, MeleeName3, MeleeName4, MeleeName5 };
        SyncProtocol.PackName(name, words);
        MeleeName0 = words[0]; MeleeName1 = words[1]; MeleeName2 = words[2];
        MeleeName3 = words[3]; MeleeName4 = words[4]; MeleeName5 = words[5];
    }

    public string GetMeleeName()
    {
        return SyncProtocol.UnpackName(new[] { MeleeName0, MeleeName1, MeleeName2, MeleeName3, MeleeName4, MeleeName5 });
    }
}
