/*
 * Binds to the weapon customization add-on's projectile API by reflection and feeds a
 * per-projectile accuracy ledger. Spawn resolves owner, slot and weapon once and opens a flight.
 * Hit classifies the target and records it on that flight. Destroy closes the flight. Flights are
 * identified by pointer and generation, so a reused pointer does not merge two projectiles. A
 * per-frame depth counter marks when native damage is running inside a projectile hit.
 */
using System;
using System.Reflection;
using Player;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    // Optional, read-only bridge to the weapon customization add-on's
    // projectile events (spawn, hit, post-hit, destroy), bound by reflection.
    // Owner and weapon are resolved at spawn; without the add-on it never arms.
    internal static class EwcProjectileBridge
    {
        /// <summary>
        /// Flights are keyed by native pointer plus generation and are cleared by ResetExpedition.
        /// </summary>
        private static readonly ProjectileAccuracyLedger Flights = new ProjectileAccuracyLedger();
        private static OptionalProjectileEvents _binding;
        private static bool _watching, _warned;
        /// <summary>
        /// _hitDepth counts hits raised but not yet matched by a post-hit. It is valid only while
        /// _hitFrame equals the current frame.
        /// </summary>
        private static int _hitDepth, _hitFrame;
        private static volatile bool _retry = true;

        /// <summary>
        /// Becomes false on the next frame even if a post-hit never arrived, because the frame
        /// check fails.
        /// </summary>
        internal static bool InProjectileHit => _hitDepth > 0 && _hitFrame == Time.frameCount;
        internal static void EnsureInitialized()
        {
            // As in the damage bridge, a single AssemblyLoad handler re-arms binding when the
            // add-on loads later.
            if (!_watching) { _watching = true; AppDomain.CurrentDomain.AssemblyLoad += (_, args) => { if (args.LoadedAssembly.GetName().Name == "ExtraWeaponCustomization") _retry = true; }; }
            if (_binding != null || !_retry) return;
            _retry = false;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "ExtraWeaponCustomization") continue;
                try { _binding = Bind(assembly.GetType("EWC.API.ProjectileAPI", true)); Plugin.Logger?.LogInfo("[DIAG] Optional EWC projectile bridge armed: spawn/hit/destroy; original owner and weapon are frozen at spawn; no compile-time EWC reference."); }
                catch (Exception error) { Warn("API could not be bound; projectile accuracy remains unmeasured", error); }
                break;
            }
        }

        internal static OptionalProjectileEvents Bind(Type api)
        {
            return OptionalProjectileEvents.Bind(api, OnSpawn, OnHit, OnDestroy, OnPostHit);
        }

        // Expedition boundaries clear flight state so a projectile still in
        // flight at a level change cannot credit the next expedition.
        internal static void ResetExpedition() { Flights.Reset(); _hitDepth = 0; }

        /// <summary>
        /// Decrements only within the same frame and never below zero, so an unmatched post-hit
        /// cannot leave a negative depth.
        /// </summary>
        private static void OnPostHit(object _, object __) { if (_hitFrame == Time.frameCount && _hitDepth > 0) _hitDepth--; }

        private static void OnSpawn(object projectile)
        {
            try
            {
                // Projectiles that do not report IsManaged as boolean true are ignored, including
                // those where the read returns nothing.
                if (!(OptionalProjectileEvents.Read(projectile, "IsManaged") is bool managed && managed)) return;
                if (!OptionalProjectileEvents.Identity(projectile, out nint pointer, out ulong generation))
                { Warn("spawn identity is missing; event ignored", null); return; }
                object settings = OptionalProjectileEvents.Read(projectile, "Settings");
                object composed = OptionalProjectileEvents.Read(settings, "CWC");
                PlayerAgent playerAgent = OptionalProjectileEvents.Read(OptionalProjectileEvents.Read(composed, "Owner"), "Player") as PlayerAgent;
                SNetwork.SNet_Player owner = playerAgent?.Owner;
                // Only the local player's projectiles are counted, plus bot projectiles when this
                // client is master.
                if (!CombatTracker.ShouldTrack(owner) || (!owner.IsLocal && !(SNetwork.SNet.IsMaster && owner.IsBot))) return;

                object slotValue = OptionalProjectileEvents.Read(OptionalProjectileEvents.Read(composed, "Weapon"), "InventorySlot");
                if (slotValue == null) { Warn("spawn weapon slot is missing; event ignored", null); return; }
                // The slot is read as a boxed value and converted through Int32, so any
                // integer-backed representation maps onto InventorySlot.
                InventorySlot slot = (InventorySlot)Convert.ToInt32(slotValue);
                // Only standard and special gear slots are measured; every other slot is dropped
                // silently.
                if (slot != InventorySlot.GearStandard && slot != InventorySlot.GearSpecial) return;

                ItemEquippable source = (composed as UnityEngine.Component)?.GetComponent<ItemEquippable>();
                if (source == null) { Warn("spawn source item is missing; event ignored", null); return; }
                CombatPlayer player = CombatTracker.ObservePlayer(owner);
                WeaponCombatStats weapon = CombatTracker.ResolveWeapon(player, owner, slot, source);
                // If the ledger refuses the spawn, no attack is noted either.
                if (!Flights.Spawn(pointer, generation, player, weapon)) return;

                FireCapture capture = CombatTracker.ActiveFire;
                // The native shot is suppressed only when the active capture belongs to the same
                // player and the same weapon entry.
                if (capture?.Player?.Lookup == player.Lookup && ReferenceEquals(capture.Entry, weapon))
                {
                    // Projectile owners take precedence: the enclosing native shot
                    // still raised its ShootRay callback, but counting both would
                    // double every projectile.
                    capture.ProjectileObserved = true;
                    if (capture.Sample.Hits > 0)
                    {
                        // Never falsify a confirmed native hit; mark the row
                        // estimated and make the conflict loud instead.
                        player.AdjustAccuracy(weapon, 0, 0, 0, true);
                        Warn("mixed native-hit/projectile fire scope: only identified projectiles counted; row marked estimated", null);
                    }
                }
                // One attack is noted per accepted projectile, not per trigger pull.
                CombatTracker.NoteAttack(player.Lookup, weapon.Slot);
            }
            catch (Exception error) { Warn("spawn could not be read; event ignored", error); }
        }

        private static void OnHit(object projectile, object target)
        {
            // The first hit in a new frame resets the depth, discarding any imbalance left from an
            // earlier frame.
            if (_hitFrame != Time.frameCount) { _hitFrame = Time.frameCount; _hitDepth = 0; }
            _hitDepth++;
            try
            {
                if (!OptionalProjectileEvents.Identity(projectile, out nint pointer, out ulong generation)) return;
                Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase hitObject = target as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                Dam_EnemyDamageLimb limb = hitObject?.TryCast<Dam_EnemyDamageLimb>();
                // A limb resolves to its owning base; otherwise the target itself is tried as an
                // enemy damage base.
                Dam_EnemyDamageBase hit = limb?.m_base ?? hitObject?.TryCast<Dam_EnemyDamageBase>();
                // A hit counts only on enemy damage that has an owner and is not static enemy
                // damage, the same rule as ProjectileHitCounts.
                bool enemyDamage = hit != null && hit.Owner != null && hit.TryCast<Dam_StaticEnemyDamage>() == null;
                bool weak = limb != null && limb.m_type == eLimbDamageType.Weak;
                Flights.Hit(pointer, generation, enemyDamage, weak);
            }
            catch (Exception error) { Warn("hit could not be identified; event ignored", error); }
        }

        private static void OnDestroy(object projectile)
        {
            // Destroy events whose identity cannot be read are ignored, so such a flight stays
            // open until the next reset.
            try { if (OptionalProjectileEvents.Identity(projectile, out nint pointer, out ulong generation)) Flights.Destroy(pointer, generation); }
            catch (Exception error) { Warn("destroy identity could not be read", error); }
        }

        private static void Warn(string message, Exception error)
        {
            // A single flag covers every message, so only the first problem of any kind is logged.
            if (_warned) return;
            _warned = true;
            Plugin.Logger?.LogWarning("[DIAG] EWC projectile bridge: " + message + (error == null ? string.Empty : ": " + error.Message));
        }
    }
}
