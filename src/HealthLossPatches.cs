using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Patches the player damage receiver's methods on Dam_PlayerDamageBase and,
    /// when this profile's interop carries it, on Dam_PlayerDamageLocal, and
    /// postfix observes an actual decrease of the receiver's health as Health
    /// lost: damage a tracked player took while in a level. Enemy damage dealt
    /// is not counted here.
    /// </summary>
    [HarmonyPatch]
    internal static class HealthLossPatches
    {
        /// <summary>
        /// The damage receiver's own Health, compared between its consecutive
        /// observations.
        /// </summary>
        static readonly HealthLossLedger Ledger = new HealthLossLedger();

        /// <summary>
        /// The concrete local damage type, when this profile's assembly
        /// carries it. Resolved once; null when it is absent.
        /// </summary>
        static bool _localDamageTypeResolved;
        /// <summary>
        /// Set together with the resolved flag, so the missing-type warning is written at most once
        /// per process; Reset does not clear it.
        /// </summary>
        static bool _localTypeMissingLogged;
        /// <summary>
        /// Null both before resolution and when the profile has no usable local damage type; only
        /// the resolved flag tells these apart.
        /// </summary>
        static Type _localDamageType;

        /// <summary>
        /// Starts a new session: clears the ledger and the unsettled-seed log
        /// threshold.
        /// </summary>
        internal static void Reset()
        {
            // The observation is the report's figure; a new session must
            // not edit or enlarge an old ledger.
            Ledger.Clear();
            // Matches the field initializer, so the first unsettled seat of the new session is
            // logged again.
            _unsettledLoggedAt = 1;
        }

        /// <summary>
        /// The methods declared by <see cref="DeclaringTypes"/> whose signature
        /// <paramref name="accept"/> admits.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> DamageBaseMethods(System.Func<string, bool> accept)
        {
            // Both the declared-method lookup and the signature filter live in HealthLossSources
            // and HealthLossTargets; this only supplies the type list.
            return HealthLossSources.DeclaredMethods(DeclaringTypes(), accept);
        }

        /// <summary>
        /// The types whose own declarations are patched: the base type, plus
        /// the concrete local damage type when this profile carries one.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<System.Type> DeclaringTypes()
        {
            // The second argument may be null, which leaves the base type as the only declaring
            // type.
            return HealthLossSources.DeclaringTypes(typeof(Dam_PlayerDamageBase), LocalDamageType());
        }

        /// <summary>
        /// Harmony's target list: the declared methods the target filter accepts.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Harmony calls this when patching, which is also when the local damage type is first
            // resolved.
            return DamageBaseMethods(HealthLossTargets.Accepts);
        }

        /// <summary>
        /// Resolves the concrete local damage type once, and logs once when
        /// this profile's interop does not carry it.
        /// </summary>
        static Type LocalDamageType()
        {
            if (_localDamageTypeResolved)
            {
                return _localDamageType;
            }
            // The flag is set before the warning is built because the warning calls
            // DeclaringTypes(), which re-enters this method. With the flag already set, that call
            // returns the cached null instead of resolving again.
            _localDamageTypeResolved = true;
            _localDamageType = ResolveLocalDamageType();
            if (_localDamageType is null && !_localTypeMissingLogged)
            {
                _localTypeMissingLogged = true;
                // A failure while building or writing the warning must not stop the target list
                // from being returned to Harmony.
                try
                {
                    Plugin.Logger?.LogWarning("[DIAG] health loss: this profile's interop carries no "
                        + "Dam_PlayerDamageLocal (or it is not a Dam_PlayerDamageBase), so the observation is attached to "
                        + HealthLossSources.Describe(DeclaringTypes())
                        + " alone. "
                        + "Everything the base declares is still observed; a player's own "
                        + "overrides - the ones the machine's own seat dispatches to - are not, "
                        + "which is what the recorded host row's healthLost=0 was.");
                }
                catch (Exception)
                {
                }
            }
            return _localDamageType;
        }

        static Type ResolveLocalDamageType()
        {
            Assembly assembly;
            try
            {
                assembly = typeof(Dam_PlayerDamageBase).Assembly;
            }
            catch (Exception)
            {
                return null;
            }
            if (assembly is null)
            {
                return null;
            }
            try
            {
                // throwOnError is false, so an absent type gives null. The IsAssignableFrom check
                // rejects a type of that name that does not derive from the base.
                var direct = assembly.GetType("Dam_PlayerDamageLocal", false);
                if (direct is not null && typeof(Dam_PlayerDamageBase).IsAssignableFrom(direct))
                {
                    return direct;
                }
            }
            catch (Exception)
            {
            }
            // Fallback: search the base's assembly for a type of that name
            // that derives from the base.
            try
            {
                // Matches on the simple Name, so a namespaced type is found here when the lookup
                // above missed it. GetTypes can throw when some types fail to load; the catch then
                // yields null.
                foreach (var type in assembly.GetTypes())
                {
                    if (type is null || type.Name != "Dam_PlayerDamageLocal")
                    {
                        continue;
                    }
                    if (typeof(Dam_PlayerDamageBase).IsAssignableFrom(type))
                    {
                        return type;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Seeds the ledger with the seat's health before the call, so the first
        /// observation at that seat does not adopt a later figure as its
        /// baseline; see <c>HealthLossLedger.Seed</c>. Failures are reported
        /// as tool errors, and a missed seed only means Observe adopts as before.
        /// </summary>
        internal static void SeedBefore(Dam_PlayerDamageBase instance)
        {
            try
            {
                if (instance == null)
                {
                    return;
                }
                SNet_Player owner = instance.Owner != null ? instance.Owner.Owner : null;
                if (!CombatTracker.ShouldTrack(owner))
                {
                    return;
                }
                // Zero when there is no owner or reading Lookup throws; the ledger is still keyed
                // by the receiver's pointer.
                ulong lookup = 0UL;
                try
                {
                    lookup = owner != null ? owner.Lookup : 0UL;
                }
                catch (Exception)
                {
                }
                // Health and HealthMax are read here, before the call, so they are the pre-damage
                // figures.
                Ledger.Seed(instance.Pointer, lookup, instance.Health, instance.HealthMax);
            }
            catch (Exception ex)
            {
                CombatTracker.LogToolError("health loss seed", ex);
            }
        }

        /// <summary>
        /// Postfix. Observes the receiver's own Health and adds whatever
        /// decrease it reports to the player's <c>ImpactCounters.HealthLost</c>
        /// while in a level.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix(Dam_PlayerDamageBase __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                SNet_Player owner = __instance.Owner != null ? __instance.Owner.Owner : null;
                if (!CombatTracker.ShouldTrack(owner))
                {
                    return;
                }
                ulong lookup = 0UL;
                try
                {
                    lookup = owner != null ? owner.Lookup : 0UL;
                }
                catch (Exception)
                {
                }
                // Observation runs for every tracked receiver whatever the game state, so the
                // ledger's baseline follows health even outside a level.
                double lost = Ledger.Observe(__instance.Pointer, lookup, __instance.Health, __instance.HealthMax);
                // Runs before the loss check, so unsettled seeds are reported even on calls that
                // lost nothing.
                NoteUnsettledSeeds();
                // Written as a negated comparison so a NaN result is rejected along with zero and
                // gains.
                if (!(lost > 0.0))
                {
                    return;
                }
                // Only the accumulation is limited to InLevel; the ledger has already moved to the
                // new figure.
                if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
                {
                    return;
                }
                ImpactCounters impact = CombatTracker.ObservePlayer(owner).Impact;
                // Adding to a very large total can overflow to positive infinity; Math.Min caps it
                // at double.MaxValue instead.
                impact.HealthLost = System.Math.Min(double.MaxValue,
                    impact.HealthLost + lost);
            }
            catch (Exception ex)
            {
                CombatTracker.LogToolError("health loss observation", ex);
            }
        }

        /// <summary>
        /// Reports seats that were seeded before a call and then re-based
        /// upwards by the next observation, whose blow in between is not
        /// counted. Logged the first time, then each time the count doubles.
        /// Damage accounting never reads it.
        /// </summary>
        static void NoteUnsettledSeeds()
        {
            int seats = Ledger.UnsettledSeeds;
            if (seats < _unsettledLoggedAt)
            {
                return;
            }
            // The next threshold is twice the count just logged, saturating at int.MaxValue. For
            // example, after logging at 3 seats the next log comes at 6.
            _unsettledLoggedAt = seats <= int.MaxValue / 2 ? seats * 2 : int.MaxValue;
            Plugin.Logger?.LogInfo("[DIAG] blood loss: " + seats
                + " seat(s) were seeded before a call and re-based upwards by the "
                + "next observation, so the blow in between is not in healthLost "
                + "and is not guessed at.");
        }

        /// <summary>
        /// One means the first unsettled seat is logged.
        /// </summary>
        static int _unsettledLoggedAt = 1;
    }
}
