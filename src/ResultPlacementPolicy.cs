using System;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// The results retry's decision, as pure logic: a strict placement wins, otherwise the page
    /// waits until the fallback policy allows the fallback.
    /// </summary>
    public static class ResultPlacementPolicy
    {
        /// <summary>
        /// Counts one more miss, saturating at the int ceiling.
        /// </summary>
        public static int Spend(int misses)
        {
            // Without the cap, int.MaxValue + 1 would wrap to a negative count and reset the wait.
            return misses >= int.MaxValue ? misses : misses + 1;
        }

        public static ResultPlacementOutcome Decide(bool placed, int misses, bool forced)
        {
            // A strict placement always wins, whatever the miss count or force flag.
            if (placed) return ResultPlacementOutcome.PlacedStrict;
            if (!ResultFallbackPolicy.ShouldFallback(misses, forced)) return ResultPlacementOutcome.Deferred;
            return ResultPlacementOutcome.PlacedFallback;
        }
    }

    /// <summary>
    /// Whether a band is tall enough to hold the whole board.
    /// </summary>
    public static class ResultFallbackTier
    {
        /// <summary>
        /// A band accepts the page when it reaches the board's floor, within half a pixel.
        /// </summary>
        public static bool AcceptsPageBand(float bandHeight, float boardFloor)
        {
            // A non-positive floor never accepts, unlike TryResolve, which treats an unmeasured
            // floor as 0 and accepts any band.
            return float.IsFinite(bandHeight) && float.IsFinite(boardFloor)
                && boardFloor > 0f && bandHeight + 0.5f >= boardFloor;
        }
    }

    /// <summary>
    /// What counts as the footer's own text item: it must be active in the hierarchy and not
    /// faded out.
    /// </summary>
    public static class ResultFooterTextPolicy
    {
        /// <summary>
        /// The alpha above which an active text item counts; an unmeasurable alpha counts too.
        /// </summary>
        public const float VisibleAlpha = 0.02f;

        public static bool Counts(bool activeInHierarchy, float alpha)
        {
            // Unmeasurable alpha is counted so an active item is never ignored just because its
            // colour could not be read.
            return activeInHierarchy && (!float.IsFinite(alpha) || alpha > VisibleAlpha);
        }
    }

    /// <summary>
    /// Picks the page's final opacity from the planned opacity and the board's measured bottom.
    /// </summary>
    public static class ResultFallbackOpacity
    {
        /// <summary>
        /// Keeps the planned opacity, but caps it at the overlap opacity when the board reaches
        /// past the bottom of its band.
        /// </summary>
        public static float Resolve(float plannedOpacity, float boardBottom, float bandTop, float bandBottom)
        {
            // A missing, non-finite or non-positive plan reads as fully opaque; anything above 1
            // is capped to 1.
            float planned = float.IsFinite(plannedOpacity) && plannedOpacity > 0f
                ? Math.Min(1f, plannedOpacity) : 1f;
            bool overlapsControls = float.IsFinite(bandBottom) && float.IsFinite(bandTop)
                && bandBottom > bandTop && boardBottom > bandBottom + 0.5f;
            return overlapsControls ? Math.Min(planned, ResultFallbackLayout.OverlapOpacity) : planned;
        }
    }

    /// <summary>
    /// The scale ladder: each step shrinks the board, never below the minimum scale, and the floor
    /// a band must reach shrinks with it, never below the smallest drawable height.
    /// </summary>
    public static class ResultFallbackLadder
    {
        public const float StepScale = 0.70f;
        public const float MinimumScale = 0.05f;

        public static float Next(float scale)
        {
            float current = float.IsFinite(scale) && scale > 0f ? scale : 1f;
            // Each step is 70 percent of the last: 1, 0.7, 0.49, 0.343, and so on, stopping at
            // 0.05 after about nine steps.
            float next = current * StepScale;
            return next < MinimumScale ? MinimumScale : next;
        }

        public static float Floor(float measuredFloor, float smallestDrawable, float scale)
        {
            float drawable = float.IsFinite(smallestDrawable) && smallestDrawable > 0f ? smallestDrawable : 1f;
            float floor = float.IsFinite(measuredFloor) && measuredFloor > 0f ? measuredFloor : drawable;
            // A scale above 1 never grows the floor; a bad scale leaves it unshrunk.
            float shrink = float.IsFinite(scale) && scale > 0f ? Math.Min(1f, scale) : 1f;
            float scaled = floor * shrink;
            // For a floor of 600 at scale 0.49, 294 is required, unless the smallest drawable
            // height is larger.
            return scaled < drawable ? drawable : scaled;
        }
    }
}
