/*
 * Keeps per-projectile accuracy counts and credits scan tags to the player behind them. The ledger
 * keys each live projectile by its pool slot and a token, counts one shot when the projectile
 * spawns and adds hits as it makes contact. Harmony patches around replication receive, tag
 * validation and tag execution pass the tag's owner along in thread-static state, which their
 * finalizers restore even when the patched method throws. Confirmed tags are queued under a lock
 * and matched later by Drain against pending requests, and events from an older
 * CombatSync.Generation are dropped there.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal sealed class ProjectileAccuracyLedger {
    /// <summary>
    /// Caps the number of live flights; a new slot is refused once full, though a slot already held
    /// can still be replaced.
    /// </summary>
    internal const int Capacity = 16384;

    private sealed class Flight {
        internal ulong Token;
        internal CombatPlayer Player;
        internal WeaponCombatStats Weapon;
        internal readonly ShotSample Sample = new();
    }

    /// <summary>
    /// Keyed by native pool slot; the token tells a reused slot's new flight from the one before
    /// it.
    /// </summary>
    private readonly Dictionary<nint, Flight> _flights = new();
    internal int Count => _flights.Count;

    internal bool Spawn(nint poolSlot, ulong token, CombatPlayer player, WeaponCombatStats weapon) {
        if (poolSlot == IntPtr.Zero || player == null || weapon == null) return false;
        // The same slot and token means this spawn was already counted, so it is not counted
        // twice.
        if (_flights.TryGetValue(poolSlot, out Flight current) && current.Token == token) return false;
        if (!_flights.ContainsKey(poolSlot) && _flights.Count >= Capacity) return false;
        Flight flight = new() {
            Token = token, Player = player, Weapon = weapon,
        };
        flight.Sample.BeginPellet();
        _flights[poolSlot] = flight;
        // The shot is counted at spawn, so a projectile that never hits still lowers accuracy.
        player.RecordAccuracy(weapon, 1, 0, 0, false);
        return true;
    }

    internal bool Hit(nint poolSlot, ulong token, bool hurtable, bool weakspot) {
        if (!hurtable || !_flights.TryGetValue(poolSlot, out Flight flight) || flight.Token != token)
            return false;
        // Only what Contact adds on this call is credited; if it adds nothing, no adjustment is
        // made and false is returned.
        int before = flight.Sample.Hits;
        int weakspotBefore = flight.Sample.WeakspotHits;
        flight.Sample.Contact(weakspot);
        int hits = flight.Sample.Hits - before;
        int weakspots = flight.Sample.WeakspotHits - weakspotBefore;
        if (hits == 0 && weakspots == 0) return false;
        flight.Player.AdjustAccuracy(flight.Weapon, 0, hits, weakspots, false);
        return true;
    }

    internal void Destroy(nint poolSlot, ulong token) {
        // The token check stops a late destroy for an earlier flight from removing a newer flight
        // in the reused slot.
        if (_flights.TryGetValue(poolSlot, out Flight flight) && flight.Token == token)
            _flights.Remove(poolSlot);
    }

    internal void Reset() => _flights.Clear();

    internal static bool UseNativeCapture(bool projectileObserved) => !projectileObserved;
}

[HarmonyPatch(typeof(SNet_Replication), nameof(SNet_Replication.RecieveBytes))]
internal static class ScanReceiveScopePatch {
    /// <summary>
    /// Counts nested receives on this thread; the prefix saves the prior depth and the finalizer
    /// restores it, so an exception cannot leave it raised.
    /// </summary>
    [ThreadStatic]
    internal static int Depth;

    [HarmonyPrefix]
    private static void Prefix(out int __state) {
        __state = Depth;
        Depth++;
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(int __state, Exception __exception) {
        Depth = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(ToolSyncManager), nameof(ToolSyncManager.DoTagEnemyValidation))]
internal static class ScanValidationPatch {
    [ThreadStatic]
    internal static ulong Owner;

    [HarmonyPrefix]
    private static void Prefix(out ulong __state) {
        __state = Owner;
        // Cleared for this call and set only on the master, inside a receive, when the last sender
        // is a remote human; the finalizer puts back the outer value.
        Owner = 0;
        try {
            if (SNet.IsMaster && ScanReceiveScopePatch.Depth > 0 &&
                SNet.Replication.TryGetLastSender(out SNet_Player sender, false) &&
                sender != null && !sender.IsLocal && !sender.IsBot) {
                Owner = sender.Lookup;
            }
        } catch (Exception exception) {
            // Errors are logged rather than thrown, so validation itself still runs.
            CombatTracker.LogToolError("scan validation", exception);
        }
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(ulong __state, Exception __exception) {
        Owner = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(ToolSyncManager), nameof(ToolSyncManager.WantToTagEnemy))]
internal static class ScanRequestPatch {
    [HarmonyPrefix]
    private static void Prefix(EnemyAgent enemy, out nint __state) {
        // Stays zero unless a request was recorded, which happens only on clients with an active
        // scan lookup.
        __state = IntPtr.Zero;
        try {
            ulong lookup = CombatTracker.ActiveHumanScanLookup;
            if (!SNet.IsMaster && lookup != 0 && enemy != null) {
                __state = enemy.Pointer;
                ScanTagPipeline.Request(__state, lookup, enemy.GetInstanceID());
            }
        } catch (System.Exception exception) {
            CombatTracker.LogToolError("scan request", exception);
        }
    }
}

[HarmonyPatch(typeof(ToolSyncManager), nameof(ToolSyncManager.DoTagEnemy))]
internal static class ScanExecutedPatch {
    internal readonly struct Capture {
        internal readonly ulong Owner;
        internal readonly uint Generation;
        internal Capture(ulong owner, uint generation) {
            Owner = owner;
            Generation = generation;
        }
    }

    [HarmonyPrefix]
    private static void Prefix(out Capture __state) {
        // On the master a validated remote owner wins; with none and outside any receive the local
        // active scan lookup is used; inside a receive without one it is 0. Clients always capture
        // 0.
        ulong owner = SNet.IsMaster
            ? (ScanValidationPatch.Owner != 0
                ? ScanValidationPatch.Owner
                : ScanReceiveScopePatch.Depth == 0 ? CombatTracker.ActiveHumanScanLookup : 0)
            : 0;
        __state = new Capture(owner, CombatSync.Generation);
    }

    [HarmonyFinalizer]
    private static Exception Finalizer(ToolSyncManager.pTagEnemy data, Capture __state,
        Exception __exception) {
        // Only a tag that completed without an exception is confirmed, stamped with the generation
        // read before it ran.
        if (__exception == null)
            ScanTagPipeline.Confirmed(data.enemy, __state.Owner, __state.Generation);
        return __exception;
    }
}

internal static class ScanTagPipeline {
    private readonly struct Event {
        internal readonly pEnemyAgent Enemy;
        internal readonly ulong Owner;
        internal readonly uint Generation;
        internal readonly double Time;
        internal Event(pEnemyAgent enemy, ulong owner, uint generation) {
            Enemy = enemy;
            Owner = owner;
            Generation = generation;
            Time = Environment.TickCount64 / 1000.0;
        }
    }

    private static readonly object Gate = new();
    private static readonly Queue<Event> Events = new();
    private static readonly ScanTagLedger Pending = new();
    private static void Enqueue(Event value) {
        lock (Gate) {
            // Bounded at 4096 events; the oldest is dropped to make room.
            if (Events.Count >= 4096) Events.Dequeue();
            Events.Enqueue(value);
        }
    }

    internal static void Request(nint enemy, ulong owner, int identity) =>
        Pending.Request(enemy, owner, Environment.TickCount64 / 1000.0, identity);
    internal static void Cancel(nint enemy) => Pending.Cancel(enemy);

    internal static void Confirmed(pEnemyAgent enemy, ulong owner, uint generation) =>
        Enqueue(new Event(enemy, owner, generation));

    internal static void Reset() {
        lock (Gate) Events.Clear();
        Pending.Clear();
    }

    internal static void Drain() {
        while (true) {
            Event value;
            // Each event is taken under the lock and handled outside it, so Confirmed can keep
            // enqueueing meanwhile.
            lock (Gate) {
                if (Events.Count == 0) break;
                value = Events.Dequeue();
            }
            if (value.Generation != CombatSync.Generation) continue;
            try {
                // On the master an owner of 0 means no human could be tied to the tag, so nothing
                // is credited.
                if (SNet.IsMaster && value.Owner == 0) continue;
                pEnemyAgent native = value.Enemy;
                if (!native.TryGet(out EnemyAgent enemy) || enemy == null || !enemy.IsTagged)
                    continue;
                ulong user = Pending.Confirm(enemy.Pointer, value.Owner, value.Time,
                    enemy.GetInstanceID());
                // Confirm returns the player to credit, or 0 when no pending request matches this
                // enemy.
                if (user != 0) {
                    CombatTracker.CreditExecutedScanTag(enemy, user, value.Owner == 0,
                        value.Time);
                }
            } catch (System.Exception exception) {
                CombatTracker.LogToolError("scan confirmation", exception);
            }
        }
    }
}
