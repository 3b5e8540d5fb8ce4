/*
 * Binds to the weapon customization add-on's damage API by reflection once the assembly is
 * present, routing its events to Observe. EnsureInitialized can be called repeatedly: it rescans
 * loaded assemblies only after a matching load re-arms the retry flag. Reset closes out any
 * unfinished samples at expedition boundaries. Failures log a single warning.
 */
using System;
using System.Collections.Generic;
using Player;
using Localization;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    // Optional bridge to the weapon customization add-on's damage events,
    // bound by reflection once its assembly is loaded; a no-op while it is absent.
    internal static class EwcDamageBridge
    {
        private sealed class Pending { internal string Kind; internal nint Enemy, Source; internal int Frame; internal Dam_EnemyDamageBase Target; internal DamageSample Sample; internal double Recorded; }

        /// <summary>
        /// Each thread has its own list, so Reset only completes and clears samples queued on the
        /// calling thread.
        /// </summary>
        [ThreadStatic] private static List<Pending> _pending;
        private static OptionalDamageEvents _binding;
        private static bool _watching, _warned;
        private static bool _credited;

        internal static void Reset()
        {
            // An expedition boundary never strands an import: each still-open
            // sample is completed as failed before the list is cleared.
            if (_pending != null)
                foreach (Pending pending in _pending)
                    CombatTracker.CompleteDamage(pending.Target, pending.Sample, new InvalidOperationException("incomplete EWC event"));
            _pending?.Clear();
            _credited = false;
        }
        private static bool _retry = true;

        internal static void EnsureInitialized()
        {
            // The load handler is installed once. A later load of the add-on re-enables a bind
            // attempt on the next call.
            if (!_watching) { _watching = true; AppDomain.CurrentDomain.AssemblyLoad += (_, args) => { if (args.LoadedAssembly.GetName().Name == "ExtraWeaponCustomization") _retry = true; }; }
            if (_binding != null || !_retry) return;
            // Cleared before scanning, so an absent add-on or a failed bind is not retried on
            // every call.
            _retry = false;
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "ExtraWeaponCustomization") continue;
                try
                {
                    _binding = OptionalDamageEvents.Bind(assembly.GetType("EWC.API.DamageAPI", true), Observe);
                    Plugin.Logger?.LogInfo("[DIAG] EWC damage bridge armed: paired explosive/shrapnel/DOT events; actual health loss minus native credit; source slot from pCWC.");
                }
                catch (Exception error) { Warn(error); }
                // Only the first matching assembly is tried, whether binding succeeded or threw.
                break;
            }
        }

        private static void Warn(Exception error)
        {
            // Only the first failure is logged; later ones are dropped silently.
            if (_warned) return; _warned = true;
            Plugin.Logger?.LogWarning("[DIAG] EWC damage observation skipped: " + error.GetType().Name + ": " + error.Message);
        }
    }
}
