using System;
using GameData;
using HarmonyLib;
using Player;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// The state captured at a hit, read back when the resulting health change is attributed.
/// </summary>
internal readonly struct DamageSample
{
    internal DamageSample(float health, CombatPlayer player, WeaponCombatStats weapon, bool estimated, DamageKind cause,
        nint sentryPointer = default, uint sentrySearchId = 0, EnemyDeathLedger.Scope deathScope = null)
    {
        HealthBefore = health;
        Player = player;
        Weapon = weapon;
        Estimated = estimated;
        Cause = cause;
        SentryPointer = sentryPointer;
        SentrySearchId = sentrySearchId;
        DeathScope = deathScope;
    }

    /// <summary>
    /// The enemy's health before the hit, so the damage dealt can be taken from the change.
    /// </summary>
    internal readonly float HealthBefore;
    internal readonly CombatPlayer Player;
    internal readonly WeaponCombatStats Weapon;
    internal readonly bool Estimated;

    /// <summary>
    /// What caused the change.
    /// </summary>
    internal readonly DamageKind Cause;

    /// <summary>
    /// The Sentry Gun behind a hit, when one is known.
    /// </summary>
    internal readonly nint SentryPointer;
    /// <summary>
    /// Used together with SentryPointer to find the sentry behind a hit.
    /// </summary>
    internal readonly uint SentrySearchId;

    /// <summary>
    /// The enemy-death ledger scope that belonged to this hit, or null when none was given.
    /// </summary>
    internal readonly EnemyDeathLedger.Scope DeathScope;
}

/// <summary>
/// Per-shot capture; Parent links nested captures, and only a root capture has IsRoot set, which
/// defaults to true.
/// </summary>
internal sealed class FireCapture
{
    internal FireCapture Parent;
    internal Gear.BulletWeapon Weapon;
    internal CombatPlayer Player;
    internal WeaponCombatStats Entry;
    internal int ClipBefore;
    internal ShotSample Sample = new();
    internal bool IsRoot = true;
    internal bool Exact;
    internal bool EwcFallback;
    internal bool ProjectileObserved;
}
