/*
 * Works out how much of an observed drop in a value the recorded total did not account for, and
 * gives zero if any input is not finite.
 */
using System;

namespace SelroTra.GTFOCombatPanel;

internal static class DamageObservation
{
    /// <summary>
    /// For example, before 100, after 40, recorded 10 to 35: drop 60 minus 25 gives 35.
    /// </summary>
    internal static double Uncredited(
        double before,double after,
        double recordedBefore,double recordedAfter)=>
        !double.IsFinite(before)||!double.IsFinite(after)
            ||!double.IsFinite(recordedBefore)||!double.IsFinite(recordedAfter)
        ? 0d : Math.Max(0d,Math.Max(0d,before-Math.Max(0d,after))-Math.Max(0d,recordedAfter-recordedBefore));
}
