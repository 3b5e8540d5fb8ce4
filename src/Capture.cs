/*
 * Holds per-hit and per-shot combat data: an immutable snapshot of target health before damage
 * with the credited player, weapon stats, cause and optional sentry and death-ledger context, and
 * a mutable record of one discharge with weapon, clip count beforehand and observation flags.
 */
using System;
using System.Collections.Generic;
using Agents;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Enemies;
using GameData;
using Player;
using FPair = System.Collections.Generic.KeyValuePair<float, string>;
using DetailLine = System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.KeyValuePair<string, string>>;
using SentryDetailLine = System.ValueTuple<int, string, string, bool, string>;
using Gear;
using HarmonyLib;
using SelroTra.GTFOCombatPanel.Ewc;
using Il2CppInterop.Runtime.Injection;
using LevelGeneration;
using Localization;
using SNetwork;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel
{
    internal readonly struct DamageSample
    {
        internal readonly float HealthBefore;
        internal readonly CombatPlayer Player;
        internal readonly WeaponCombatStats Weapon;
        internal readonly bool Estimated;
        internal readonly DamageKind Cause;
        internal readonly nint SentryPointer;
        internal readonly uint SentrySearchId;
        internal readonly EnemyDeathLedger.Scope DeathScope;

        /// <summary>
        /// Sentry pointer, search id and death scope are optional, defaulting to zero, 0 and null,
        /// so hits without sentry or ledger context can skip them.
        /// </summary>
        internal DamageSample(
            float health,
            CombatPlayer player,
            WeaponCombatStats weapon,
            bool estimated,
            DamageKind cause,
            nint sentryPointer = default,
            uint sentrySearchId = 0,
            EnemyDeathLedger.Scope deathScope = null)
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
    }

    internal sealed class FireCapture
    {
        /// <summary>
        /// A new capture has no Parent and IsRoot true; the two fields are set independently.
        /// </summary>
        internal FireCapture Parent;
        internal BulletWeapon Weapon;
        internal CombatPlayer Player;
        internal WeaponCombatStats Entry;
        internal int ClipBefore;
        internal bool Exact;
        internal bool EwcFallback;
        internal bool ProjectileObserved;
        /// <summary>
        /// Allocated per capture, so Sample is non-null on a fresh instance.
        /// </summary>
        internal ShotSample Sample = new();
        internal bool IsRoot = true;
    }
}
