/*
 * A placement plan for a fallback result area, and the rule deciding when to use one.
 */
namespace SelroTra.GTFOCombatPanel
{
    // A fallback is considered once the miss budget is spent; a forced
    // failure proceeds immediately.
    public readonly struct ResultFallbackPlan
    {
        public readonly float Top, Bottom, Opacity; public readonly ResultFallbackReason Reason;
        public ResultFallbackPlan(float top, float bottom, float opacity, ResultFallbackReason reason) { Top = top; Bottom = bottom; Opacity = opacity; Reason = reason; }
        /// <summary>
        /// An inverted or empty band gives height 0, so Placed is false; the default None plan is
        /// therefore unplaced.
        /// </summary>
        public float Height => Bottom > Top ? Bottom - Top : 0f;
        public bool Placed => Height > 0f;
        public bool BelowControls => Reason == ResultFallbackReason.BelowControls;
        public bool OverlapsControls => Reason == ResultFallbackReason.OverlapsControls;
        public static ResultFallbackPlan None { get { return default(ResultFallbackPlan); } }
    }

    public static class ResultFallbackPolicy
    {
        public const int MissBudget = 60;
        /// <summary>
        /// A forced fallback proceeds at once; otherwise 59 misses do not fall back but 60 do.
        /// </summary>
        public static bool ShouldFallback(int misses, bool forced) { return forced || misses >= MissBudget; }
    }
}
