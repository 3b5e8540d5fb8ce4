/*
 * Keyed by native enemy pointer. _active holds the innermost open scope per enemy, with outer
 * scopes reachable through Parent links. _credited holds enemies already killed. Begin pushes a
 * scope and Complete pops it. Spawn and Clear also reset the sleep policy.
 */
using System;
using System.Collections.Generic;
using Enemies;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;

namespace SelroTra.GTFOCombatPanel
{
    // One receive scope per damage transition on an enemy; nested scopes keep
    // their outer owner, and a kill is credited once, only for a finite health
    // drop to zero, until the enemy spawns again.
    internal sealed class EnemyDeathLedger
    {
        private readonly Dictionary<nint, Scope> _active = new Dictionary<nint, Scope>();
        private readonly HashSet<nint> _credited = new HashSet<nint>();
        internal sealed class Scope { internal nint Enemy; internal ulong Attacker; internal DamageKind Cause; internal bool? Sleeping; internal float Before; internal Scope Parent; internal bool Closed; }
        internal Scope Begin(nint enemy, ulong attacker, DamageKind cause, bool? sleeping, float before)
        {
            // A zero pointer, zero attacker, or non-finite or non-positive health opens no scope.
            // The null result is then ignored by Complete.
            if (enemy == IntPtr.Zero || attacker == 0 || !float.IsFinite(before) || before <= 0) return null;
            _active.TryGetValue(enemy, out Scope parent);
            Scope scope = new Scope { Enemy = enemy, Attacker = attacker, Cause = cause, Sleeping = ScoutSleepPolicy.Resolve(enemy, sleeping), Before = before, Parent = parent };
            _active[enemy] = scope; return scope;
        }
        internal bool IsReceiving(nint enemy) => _active.ContainsKey(enemy);
        internal bool Complete(Scope scope, float after, bool succeeded)
        {
            if (scope == null || scope.Closed) return false;
            scope.Closed = true;
            // The parent is restored only if this scope is still the innermost one. Closing an
            // outer scope first leaves the inner one active.
            if (_active.TryGetValue(scope.Enemy, out Scope current) && ReferenceEquals(current, scope))
            { if (scope.Parent == null) _active.Remove(scope.Enemy); else _active[scope.Enemy] = scope.Parent; }
            // For example, before 12 and after 0 credits the kill; a later scope on the same enemy
            // fails at _credited.Add until Spawn. Overkill such as -3 also counts.
            return succeeded && float.IsFinite(after) && after <= 0.0001f && after < scope.Before && _credited.Add(scope.Enemy);
        }
        internal void Spawn(nint enemy) { _active.Remove(enemy); _credited.Remove(enemy); ScoutSleepPolicy.Spawn(enemy); }
        internal void Clear() { _active.Clear(); _credited.Clear(); ScoutSleepPolicy.Clear(); }
    }
}
