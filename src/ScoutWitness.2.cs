/*
 * Feeds Scout state into ScoutSleepPolicy, keyed by the pointer of each enemy's damage component.
 * Spawn registers every spawned enemy and marks Scouts. Refresh re-marks Scouts, reports a Scout's
 * scream phases and forgets non-Scouts. Both entry points first call Ready, which stamps the
 * current frame number and hooks logging once. Both swallow exceptions and report at most one of
 * them.
 */
using System;
using GameData;
using Enemies;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    /// Copies the Scout's sleeping state out of the game and into
    /// ScoutSleepPolicy.
    internal static class ScoutWitness
    {
        /// <summary>
        /// Set on the first Ready call, and the log hook is attempted only then, so a logger that
        /// is null at that moment is not hooked later.
        /// </summary>
        static bool _wired;
        /// <summary>
        /// Shared by Spawn and Refresh, so only the first failure from either one is reported.
        /// </summary>
        static bool _logged;

        static void Ready()
        {
            ScoutSleepPolicy.Now = UnityEngine.Time.frameCount;
            if (_wired)
            {
                return;
            }
            _wired = true;
            if (Plugin.Logger != null)
            {
                ScoutSleepPolicy.Note = Plugin.Logger.LogInfo;
            }
        }

        internal static IntPtr Enemy(EnemyAgent? agent)
        {
            try
            {
                // Any null in the chain, or an exception while reading the pointer, yields
                // IntPtr.Zero, which callers treat as no enemy.
                return (IntPtr?)agent?.Damage?.Pointer ?? IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// A Scout is born asleep.
        internal static void Spawn(EnemyAgent? agent)
        {
            try
            {
                Ready();
                var pointer = Enemy(agent);
                if (pointer == IntPtr.Zero)
                {
                    return;
                }

                ScoutSleepPolicy.Spawn(pointer);
                if (IsScout(agent))
                {
                    ScoutSleepPolicy.Scout(pointer);
                }
            }
            catch (Exception error)
            {
                Log("the enemy's spawn state", error);
            }
        }

        internal static void Refresh(Dam_EnemyDamageBase? damage)
        {
            try
            {
                Ready();
                var pointer = damage?.Pointer ?? IntPtr.Zero;
                var owner = damage?.Owner;
                if (pointer == IntPtr.Zero || owner == null)
                {
                    return;
                }

                if (IsScout(owner))
                {
                    ScoutSleepPolicy.Scout(pointer);
                    var scream = owner.Locomotion?.ScoutScream;
                    // Only the three scream states listed here count as screaming; other scream
                    // states and other locomotion states leave the Scout marked without a scream.
                    if (owner.Locomotion?.CurrentStateEnum == ES_StateEnum.SCOUT_SCREAM
                        && scream != null
                        && (scream.m_state == ES_ScoutScream.ScoutScreamState.PLAYANIM_START
                        || scream.m_state == ES_ScoutScream.ScoutScreamState.SCREAMING
                        || scream.m_state == ES_ScoutScream.ScoutScreamState.PLAYANIM_END))
                    {
                        ScoutSleepPolicy.Screamed(pointer);
                    }
                }
                else
                {
                    // A damage pointer whose owner is not a Scout is dropped from the policy.
                    ScoutSleepPolicy.Forget(pointer);
                }
            }
            catch (Exception error)
            {
                Log("the damaged enemy", error);
            }
        }

        static bool IsScout(EnemyAgent? agent)
        {
            if (agent == null) return false;
            try { return agent.IsScout; } catch { return false; }
        }

        static void Log(string what, Exception error)
        {
            if (_logged) return;
            _logged = true;
            Plugin.Logger?.LogWarning(
                $"[DIAG] the Scout sleeping capture could not read {what}, so that witness is missing: {error.Message}");
        }
    }
}
