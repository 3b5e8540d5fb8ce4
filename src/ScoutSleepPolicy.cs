/*
 * Tracks the phase of each Scout enemy, keyed by native pointer, in static state shared by all
 * callers. Scout, Alerted and Screamed record phases, and Spawn releases entries not stamped in
 * the current frame. Resolve combines the captured phase with the game's own sleeping flag to
 * decide whether a kill counts as sleeping. Now supplies the frame stamp, Note receives one-time
 * diagnostics, and Clear resets everything.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// A captured Scout counts as asleep until it really starts screaming; dormant and alerted
/// Scouts both stay asleep.
/// </summary>
internal static partial class ScoutSleepPolicy
{
    /// <summary>
    /// Now stamps each new or refreshed capture. While it is 0, Spawn always releases the entry.
    /// </summary>
    internal static int Now;
    internal static Action<string>? Note;
    private static bool _notedScream, _notedSleepingKill;

    private struct Capture
    {
        internal ScoutSleepPhase Phase;
        internal int Stamp;
    }

    private static readonly Dictionary<IntPtr, Capture> Captured = new();

    internal static int Count { get { return Captured.Count; } }

    internal static void Spawn(IntPtr enemy)
    {
        if (enemy == IntPtr.Zero) return;
        // A capture stamped in this same frame survives; otherwise the entry is released.
        if (Now != 0 && Captured.TryGetValue(enemy, out var c) && c.Stamp == Now) return;
        Captured.Remove(enemy);
    }

    internal static void Scout(IntPtr enemy)
    {
        Mark(enemy, ScoutSleepPhase.Dormant);
    }

    internal static void Alerted(IntPtr enemy)
    {
        Mark(enemy, ScoutSleepPhase.Alerted);
    }

    internal static void Screamed(IntPtr enemy, string? detail = null)
    {
        // The diagnostic is written only for the first change into Screamed, once per Clear.
        if (!Mark(enemy, ScoutSleepPhase.Screamed)) return;
        if (_notedScream) return;
        _notedScream = true;
        Note?.Invoke("[DIAG] a Scout started its actual scream"
            + (string.IsNullOrEmpty(detail) ? string.Empty : " (" + detail + ")")
            + "; from here on its kills are scored as awake, because a Scout's sleeping "
            + "rule is \"has not screamed yet\".");
    }

    /// <summary>
    /// Screamed is sticky: later Dormant or Alerted marks are ignored. A repeat of the current
    /// phase only refreshes the stamp and returns false. Any other mark, including Alerted back to
    /// Dormant, replaces the entry and returns true.
    /// </summary>
    private static bool Mark(IntPtr enemy, ScoutSleepPhase phase)
    {
        if (enemy == IntPtr.Zero) return false;
        if (Captured.TryGetValue(enemy, out var current))
        {
            if (current.Phase == ScoutSleepPhase.Screamed && phase != ScoutSleepPhase.Screamed)
                return false;
            if (current.Phase == phase)
            {
                current.Stamp = Now;
                Captured[enemy] = current;
                return false;
            }
        }
        Captured[enemy] = new Capture { Phase = phase, Stamp = Now };
        return true;
    }

    /// <summary>
    /// Unknown for an enemy with no captured phase.
    /// </summary>
    internal static ScoutSleepPhase Phase(IntPtr enemy) =>
        enemy != IntPtr.Zero && Captured.TryGetValue(enemy, out var capture) ? capture.Phase : ScoutSleepPhase.Unknown;

    /// <summary>
    /// Drops the capture of an enemy that turned out not to be a Scout, whatever its stamp.
    /// </summary>
    internal static void Forget(IntPtr enemy) => Captured.Remove(enemy);

    /// <summary>
    /// A captured phase overrides the game's flag. Unknown passes the game's value through
    /// unchanged, including null.
    /// </summary>
    internal static bool? Sleeping(bool? gameSleeping, ScoutSleepPhase phase)
    {
        switch (phase)
        {
            case ScoutSleepPhase.Screamed: return false;
            case ScoutSleepPhase.Dormant:
            case ScoutSleepPhase.Alerted: return true;
            default: return gameSleeping;
        }
    }

    internal static bool? Resolve(IntPtr enemy, bool? gameSleeping)
    {
        var phase = Phase(enemy);
        bool? result = Sleeping(gameSleeping, phase);
        // The note fires once per Clear, when the policy reports asleep but the game did not say
        // true.
        if (result == true && gameSleeping != true && phase != ScoutSleepPhase.Unknown
            && !_notedSleepingKill)
        {
            _notedSleepingKill = true;
            Note?.Invoke("[DIAG] a Scout was struck before its actual scream; the damage "
                + "scope captures sleeping=true although locomotion is not Hibernate.");
        }
        return result;
    }

    internal static void Clear()
    {
        Captured.Clear();
        // Resetting the flags re-enables both one-time diagnostics.
        _notedScream = _notedSleepingKill = false;
    }
}
