using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

#region Measured board bands
// A vertical band between a top and a bottom wall; `Fits` is true only with a positive height and a kind other
// than none. `None` is the empty band.
public readonly struct ResultBoardBand
{
    public readonly float Top;
    public readonly float Bottom;
    public readonly ResultBoardBandKind Kind;

    public ResultBoardBand(float top, float bottom, ResultBoardBandKind kind)
    {
        Top = top;
        Bottom = bottom;
        Kind = kind;
    }

    public float Height => Bottom > Top ? Bottom - Top : 0f;

    /// <summary>
    /// A band built with the default kind never fits, whatever its height.
    /// </summary>
    public bool Fits => Height > 0f && Kind != default;

    public static ResultBoardBand None => default;
}

// Finds free vertical space for a board among the result controls.
public static class ResultBoardBands
{
    // The margin kept above the bottom of the screen.
    public const float ScreenMargin = 8f;

    // The tallest band between `anchorTop` and the screen bottom (less the margin) that no control, padded by
    // `gap`, occupies. A band starting right at the anchor does not count. Non-finite or reversed measurements,
    // or no controls at all, return false.
    public static bool TryBelowActions(float anchorTop, float screenHeight,
        IReadOnlyList<ResultActionBounds> controls, float gap, out ResultBoardBand band)
    {
        band = default;
        if (!float.IsFinite(anchorTop) || !float.IsFinite(screenHeight))
        {
            return false;
        }
        // A screen at or below the bottom margin has no safe floor at all.
        if (screenHeight <= ScreenMargin + 1f)
        {
            // A screen of 9 px or less leaves no room above the 8 px margin.
            return false;
        }
        if (!float.IsFinite(gap) || gap < 0f)
        {
            gap = 0f;
        }
        var floor = Math.Max(0f, anchorTop);
        var top = screenHeight - ScreenMargin;
        // The negated test also rejects a NaN comparison.
        if (!(top > floor + 0.5f))
        {
            return false;
        }
        // Each measurable control occupies its padded footprint, clipped to the anchor and the screen bottom.
        var occupied = new List<(float Top, float Bottom)>();
        if (controls != null)
        {
            for (var index = 0; index < controls.Count; index++)
            {
                var control = controls[index].Bounds;
                // Unmeasurable controls are skipped here rather than failing the search. Only
                // their vertical bounds and a positive width are checked.
                if (!float.IsFinite(control.Y) || !float.IsFinite(control.Height) ||
                    !(control.Width > 0f) || control.Height <= 0f)
                {
                    continue;
                }
                // With an anchor of 100 and a gap of 10, a control spanning 200–250 occupies
                // 190–260.
                var controlTop = Math.Max(floor, control.Y - gap);
                var controlBottom = Math.Min(top, control.Bottom + gap);
                if (controlBottom > controlTop)
                {
                    occupied.Add((controlTop, controlBottom));
                }
            }
        }
        if (occupied.Count == 0)
        {
            // With no occupied span, no band is reported even when the whole area is free.
            return false;
        }
        // Sorting by top lets one downward sweep merge overlapping footprints.
        occupied.Sort((left, right) => left.Top.CompareTo(right.Top));
        var found = false;
        var sweep = floor;
        for (var index = 0; index <= occupied.Count; index++)
        {
            var bandTop = sweep;
            var bandBottom = index < occupied.Count ? Math.Min(occupied[index].Top, top) : top;
            // The band that begins at the floor is skipped. With a screen bottom of 1080 and the
            // footprint of 190–260, the 100–190 band is ignored and 260–1080 is taken, a height of
            // 820.
            if (bandBottom > bandTop && bandTop > floor + 0.5f)
            {
                var height = bandBottom - bandTop;
                // A band must beat the best so far by more than 0.5 px, so near-ties keep the
                // higher band.
                if (!found || height > band.Height + 0.5f)
                {
                    band = new ResultBoardBand(bandTop, bandBottom, ResultBoardBandKind.BelowActions);
                    found = true;
                }
            }
            if (index < occupied.Count)
            {
                // Taking the larger value stops a footprint nested inside an earlier one from
                // moving the sweep back up.
                sweep = Math.Max(sweep, occupied[index].Bottom);
            }
        }
        return found && band.Fits;
    }
}
#endregion

#region Active result input proof
// Counts of the result controls a page scan found, by state.
public readonly struct ResultInteractionTally
{
    public readonly int Active;
    public readonly int Hidden;
    // The hidden controls that are page actions.
    public readonly int HiddenPageActions;
    public readonly int Unmeasurable;

    public ResultInteractionTally(int active, int hidden, int hiddenPageActions, int unmeasurable)
    {
        Active = active;
        Hidden = hidden;
        HiddenPageActions = hiddenPageActions;
        Unmeasurable = unmeasurable;
    }

    /// <summary>
    /// Each step returns a new tally and leaves the receiver unchanged.
    /// </summary>
    public ResultInteractionTally ActiveControl() =>
        new ResultInteractionTally(Active + 1, Hidden, HiddenPageActions, Unmeasurable);

    public ResultInteractionTally HiddenControl(bool pageAction) =>
        new ResultInteractionTally(Active, Hidden + 1, HiddenPageActions + (pageAction ? 1 : 0), Unmeasurable);

    public ResultInteractionTally UnmeasurableControl() =>
        new ResultInteractionTally(Active, Hidden, HiddenPageActions, Unmeasurable + 1);
}
#endregion
