/*
 * Passes enemy spawn and damage events to ScoutSleepPolicy, keyed by each enemy's native damage
 * pointer. Every entry point first calls Ready, which stamps the current frame and wires policy
 * notes to the plugin logger. Spawn registers the enemy, and marks it as a Scout if it is one.
 * Refresh re-marks a Scout and records its scream, or forgets any other enemy. Exceptions are
 * caught, and only the first is logged.
 */
using System;
using Enemies;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static class ScoutWitness
{
    private static bool _wired;
    private static bool _logged;

    /// <summary>
    /// Now is refreshed on every call, so the policy sees the frame of the current event. Note is
    /// wired only on the first call, so if the logger is null then, it is never wired.
    /// </summary>
    private static void Ready()
    {
        ScoutSleepPolicy.Now = Time.frameCount;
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

    // The enemy's native damage object; the Scout's sleep state is keyed by this pointer.
    internal static IntPtr Enemy(EnemyAgent agent)
    {
        // Any failure reading the pointer yields IntPtr.Zero, which the callers treat as no enemy.
        try
        {
            return agent?.Damage?.Pointer ?? IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    internal static void Spawn(EnemyAgent agent)
    {
        try
        {
            Ready();
            var enemy = Enemy(agent);
            if (enemy == IntPtr.Zero)
            {
                return;
            }
            // Every enemy is registered before any Scout marking is applied.
            ScoutSleepPolicy.Spawn(enemy);
            if (IsScout(agent))
            {
                ScoutSleepPolicy.Scout(enemy);
            }
        }
        catch (Exception error)
        {
            Log("the enemy's spawn state", error);
        }
    }

    internal static void Refresh(Dam_EnemyDamageBase damage)
    {
        try
        {
            Ready();
            var enemy = damage == null ? IntPtr.Zero : damage.Pointer;
            var owner = damage?.Owner;
            if (enemy == IntPtr.Zero || owner == null)
            {
                return;
            }
            // Scout status is checked again on each damage refresh, so a non-Scout entry is
            // dropped here.
            if (IsScout(owner))
            {
                ScoutSleepPolicy.Scout(enemy);
                var locomotion = owner.Locomotion;
                var scream = locomotion?.ScoutScream;
                // A scream is recorded only while locomotion is in the ScoutScream state and the
                // scream's state is one of these three.
                if (locomotion != null && locomotion.CurrentStateEnum == ES_StateEnum.ScoutScream && scream != null &&
                    (scream.m_state == ES_ScoutScream.ScoutScreamState.ScreamAfterBlood ||
                        scream.m_state == ES_ScoutScream.ScoutScreamState.ScreamAfterDead ||
                        scream.m_state == ES_ScoutScream.ScoutScreamState.ScreamAfterHitReflex))
                {
                    ScoutSleepPolicy.Screamed(enemy, null);
                }
            }
            else
            {
                ScoutSleepPolicy.Forget(enemy);
            }
        }
        catch (Exception error)
        {
            Log("the damaged enemy", error);
        }
    }

    private static bool IsScout(EnemyAgent agent)
    {
        if (agent == null)
        {
            return false;
        }
        try
        {
            return agent.IsScout;
        }
        catch
        {
            return false;
        }
    }

    private static void Log(string what, Exception error)
    {
        // The flag is never cleared, so a repeating fault produces a single warning.
        if (_logged)
        {
            return;
        }
        _logged = true;
        Plugin.Logger?.LogWarning($"[DIAG] the Scout sleeping capture could not read {what}, so that witness is missing: {error.Message}");
    }
}
