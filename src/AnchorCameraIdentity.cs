/*
 * Finds the candidate a camera identity names: a nonzero pointer is matched against the parallel
 * pointer list, and a zero pointer falls back to the first candidate with the given source; any
 * miss yields -1.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public static class AnchorCameraIdentity
{
    /// <summary>
    /// Zero means no pointer, so two zeros never match.
    /// </summary>
    public static bool Same(long left, long right) => left != 0 && left == right;

    public static int IndexOf(IReadOnlyList<AnchorCameraCandidate>? candidates,
        IReadOnlyList<long>? pointers, AnchorCameraSource source, long pointer)
    {
        if (candidates == null) return -1;
        if (pointer != 0)
        {
            if (pointers == null) return -1;
            // Pairs are read by index, so entries past the shorter list are ignored.
            var count = Math.Min(candidates.Count, pointers.Count);
            for (var index = 0; index < count; index++)
                if (Same(pointers[index], pointer)) return index;
            return -1;
        }

        if (source == AnchorCameraSource.None) return -1;
        for (var index = 0; index < candidates.Count; index++) if (candidates[index].Source == source) return index;
        return -1;
    }
}
