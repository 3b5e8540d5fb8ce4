/*
 * Harmony patches on the game's enemy-tagging calls work out which player owns each executed scan
 * tag and queue it to be credited later. On the host, the receive-scope patch counts nesting
 * inside received network messages, the validation patch records a remote human sender during tag
 * validation, and the executed-tag patch picks that owner, or the active local scanner outside any
 * receive, together with the current sync generation. Clients register their own requests in the
 * pending ledger instead. Executed tags go into a locked, bounded queue, which Drain later empties
 * and credits.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    [HarmonyPatch(typeof(SNet_Replication), nameof(SNet_Replication.RecieveBytes))]
    internal static class ScanReceiveScopePatch
    {
        /// <summary>
        /// Nesting count for each thread. Prefix saves the old value and the finalizer restores it,
        /// so a throwing call still leaves the count as it was.
        /// </summary>
        [ThreadStatic] internal static int Depth;
        [HarmonyPrefix] private static void Prefix(out int __state) { __state = Depth; Depth++; }
        [HarmonyFinalizer] private static Exception Finalizer(int __state, Exception __exception)
        { Depth = __state; return __exception; }
    }

    [HarmonyPatch(typeof(ToolSyncManager), "DoTagEnemyValidation")]
    internal static class ScanValidationPatch
    {
        [ThreadStatic] internal static ulong Owner;
        /// <summary>
        /// Owner is saved and cleared on entry so a nested call starts at zero, then restored by
        /// the finalizer.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(out ulong __state)
        {
            __state = Owner;
            Owner = 0UL;
            try
            {
                // Set only on the host, inside a received message, and only when the last sender
                // is a remote player who is not a bot.
                if (SNet.IsMaster && ScanReceiveScopePatch.Depth > 0 &&
                    SNet.Replication.TryGetLastSender(out SNet_Player sender, false) &&
                    sender != null && !sender.IsLocal && !sender.IsBot)
                {
                    Owner = sender.Lookup;
                }
            }
            catch (Exception exception) { CombatTracker.LogToolError("scan validation", exception); }
        }
        [HarmonyFinalizer] private static Exception Finalizer(ulong __state, Exception __exception)
        { Owner = __state; return __exception; }
    }

    [HarmonyPatch(typeof(ToolSyncManager), nameof(ToolSyncManager.WantToTagEnemy))]
    internal static class ScanRequestPatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyAgent enemy, out IntPtr __state)
        {
            __state = IntPtr.Zero;
            try
            {
                ulong owner = CombatTracker.ActiveHumanScanLookup;
                // Runs only on clients, and only when a local human scan is active (nonzero
                // lookup).
                if (!SNet.IsMaster && owner != 0UL && enemy != null)
                {
                    __state = enemy.Pointer;
                    ScanTagPipeline.Request(__state, owner, enemy.GetInstanceID());
                }
            }
            catch (Exception exception) { CombatTracker.LogToolError("scan request", exception); }
        }
    }

    [HarmonyPatch(typeof(ToolSyncManager), "DoTagEnemy")]
    internal static class ScanExecutedPatch
    {
        internal readonly struct Capture
        {
            internal readonly ulong Owner;
            internal readonly uint Generation;
            internal Capture(ulong owner, uint generation) { Owner = owner; Generation = generation; }
        }

        [HarmonyPrefix]
        private static void Prefix(out Capture __state)
        {
            // On the host a validated remote owner wins. Outside any receive (Depth 0) the active
            // local scanner owns the tag. Inside a receive with no validated sender the owner is
            // 0, and Drain skips it. On clients the owner is always 0.
            ulong owner = SNet.IsMaster ?
                (ScanValidationPatch.Owner != 0UL ? ScanValidationPatch.Owner :
                    (ScanReceiveScopePatch.Depth == 0 ? CombatTracker.ActiveHumanScanLookup : 0UL)) : 0UL;
            __state = new Capture(owner, CombatSync.Generation);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(ToolSyncManager.pTagEnemy data, Capture __state, Exception __exception)
        {
            // Only a tag call that finished without throwing is queued; the exception is returned
            // unchanged so it still propagates.
            if (__exception == null)
            {
                ScanTagPipeline.Confirmed(data.enemy, __state.Owner, __state.Generation);
            }
            return __exception;
        }
    }

    internal static class ScanTagPipeline
    {
        private readonly struct Event
        {
            internal readonly pEnemyAgent Enemy;
            internal readonly ulong Owner;
            internal readonly uint Generation;
            /// <summary>
            /// Seconds from the millisecond tick count, e.g. 12345 ms gives 12.345 s, matching the
            /// clock that Request passes to the ledger.
            /// </summary>
            internal readonly double Time;
            internal Event(pEnemyAgent enemy, ulong owner, uint generation)
            { Enemy = enemy; Owner = owner; Generation = generation; Time = Environment.TickCount64 / 1000.0; }
        }

        private static readonly object Gate = new object();
        // A bounded FIFO mailbox: when full, the oldest event is dropped to make room.
        private static readonly Queue<Event> Events = new Queue<Event>();
        private static readonly ScanTagLedger Pending = new ScanTagLedger();

        private static void Enqueue(Event value)
        {
            lock (Gate)
            {
                // At 4096 waiting events, the oldest is dropped before the new one is added.
                if (Events.Count >= 4096)
                {
                    Events.Dequeue();
                }
                Events.Enqueue(value);
            }
        }

        internal static void Request(IntPtr enemy, ulong owner, int identity)
            => Pending.Request(enemy, owner, Environment.TickCount64 / 1000.0, identity);
        internal static void Cancel(IntPtr enemy) => Pending.Cancel(enemy);
        internal static void Confirmed(pEnemyAgent enemy, ulong owner, uint generation)
            => Enqueue(new Event(enemy, owner, generation));
        internal static void Reset()
        {
            lock (Gate) { Events.Clear(); }
            Pending.Clear();
        }

        internal static void Drain()
        {
            while (true)
            {
                Event value;
                // The lock is held only to dequeue, so enemy lookup and crediting never block
                // Confirmed.
                lock (Gate)
                {
                    if (Events.Count == 0)
                    {
                        break;
                    }
                    value = Events.Dequeue();
                }
                // Events captured under a different generation are discarded.
                if (value.Generation != CombatSync.Generation)
                {
                    continue;
                }
                try
                {
                    if (SNet.IsMaster && value.Owner == 0UL)
                    {
                        continue;
                    }
                    pEnemyAgent pointer = value.Enemy;
                    EnemyAgent enemy = null;
                    // Events whose enemy no longer resolves or is no longer tagged are skipped.
                    if (!pointer.TryGet(ref enemy) || enemy == null || !enemy.IsTagged)
                    {
                        continue;
                    }
                    int assignedIdentity = enemy.GetInstanceID();
                    // The ledger's answer decides the credited owner; 0 means no credit.
                    ulong owner = Pending.Confirm(enemy.Pointer, value.Owner, value.Time, assignedIdentity);
                    if (owner != 0UL)
                    {
                        // The flag tells the tracker that the capture itself carried no owner.
                        CombatTracker.CreditExecutedScanTag(enemy, owner, value.Owner == 0UL);
                    }
                }
                catch (Exception exception) { CombatTracker.LogToolError("scan confirmation", exception); }
            }
        }
    }
}
