namespace SelroTra.GTFOCombatPanel;

// One completion part's vertical occupation. A part counts only when it is present, enabled in
// its hierarchy and not composited away by its own alpha: measuring an empty or invisible object
// would leave room for content that never paints.
// OwnBottom comes from this part's own rect transform. VisualBottom is the lowest screen point a
// composited descendant (the row background image) still paints. Either bottom may be NaN on its
// own; the part then counts on the other, and a part with no finite bottom is unmeasured.
public readonly struct CompletionPart
{
    public readonly bool Present;
    public readonly bool Active;
    public readonly float Alpha;
    public readonly float OwnBottom;
    public readonly float VisualBottom;

    public CompletionPart(bool present, bool active, float alpha, float ownBottom, float visualBottom)
    {
        Present = present;
        Active = active;
        Alpha = alpha;
        OwnBottom = ownBottom;
        VisualBottom = visualBottom;
    }

    public static CompletionPart Missing => new(false, false, float.NaN, float.NaN, float.NaN);
}

// Screen-space occupation of the completion cluster. The lowest visually eligible part is the
// cluster's edge, and the reservation must reach the deepest visible point of that edge.
//
// Only finite bottoms count: one control's NaN is its own gap in the evidence, never a drop of
// the others. The deepest is the index of the part whose bottom was chosen, -1 when nothing was
// measured.
public static class CompletionBounds
{
    // A part whose alpha is at or below this no longer paints visibly, so its bottom is not used.
    public const float VisibleAlpha = 0.02f;

    // What a single snapshot publishes for a part, without any policy: its paint's lowest visible
    // point when finite, otherwise its own bottom; NaN when this snapshot has nothing usable
    // (gone or culled, or visible without any finite bottom).
    public static float PartBottom(in CompletionPart part)
    {
        // Gone or culled parts publish nothing, whatever their alpha or bottoms hold.
        if (!part.Present || !part.Active) return float.NaN;

        // A non-finite alpha is not evidence of invisibility, so such a part still counts on its
        // bottoms.
        if (float.IsFinite(part.Alpha) && part.Alpha <= VisibleAlpha) return float.NaN;
        // The painted descendant can reach below the part's own rect, so its bottom wins when
        // finite.
        if (float.IsFinite(part.VisualBottom)) return part.VisualBottom;
        if (!float.IsFinite(part.OwnBottom)) return float.NaN;
        return part.OwnBottom;
    }

    /// <summary>
    /// Picks the largest finite bottom; NaN with deepestIndex -1 for a null or fully unmeasured list.
    /// </summary>
    public static float Deepest(System.Collections.Generic.IReadOnlyList<CompletionPart> parts, out int deepestIndex)
    {
        deepestIndex = -1;
        float value = float.NaN;
        if (parts is null) return value;

        for (int index = 0; index < parts.Count; index++)
        {
            float bottom = PartBottom(parts[index]);
            // Skipping NaN keeps one unmeasured control from erasing the bottoms of the others.
            if (!float.IsFinite(bottom)) continue;

            // Ties keep the earlier index, since only a strictly greater bottom replaces the
            // current one.
            if (!float.IsFinite(value) || bottom > value)
            {
                value = bottom;
                deepestIndex = index;
            }
        }

        return value;
    }

    public static float Deepest(params CompletionPart[] parts) => Deepest(parts, out _);
}
