using System;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// The fallback of last resort for the results page: below the host's controls, inside the
    /// screen's safe area, or as a translucent overlap. Screen coordinates grow downward.
    /// </summary>
    public static class ResultFallbackLayout
    {
        public const float ScreenMargin = 8f;
        public const float AnchorGap = 16f;
        public const float TopFraction = 0.14f;
        public const float OverlapOpacity = 0.55f;
        public const float MinimumRoom = 48f;
        public const float ControlClearance = 6f;

        /// <summary>
        /// Where the fallback page starts when nothing further down is known: the upper area of the
        /// screen, never off its top edge and never far enough down that it cannot be filled.
        /// </summary>
        public static float SafeTop(float screenHeight)
        {
            // A non-finite height or one no taller than the anchor gap has no upper area to speak
            // of, so the page starts at the margin.
            if (!float.IsFinite(screenHeight) || screenHeight <= AnchorGap) return ScreenMargin;
            float fraction = screenHeight * TopFraction;
            // The deepest start still leaves MinimumRoom above the bottom margin; for a 1080
            // height that is 1080 - 8 - 48 = 1024.
            float deepest = screenHeight - ScreenMargin - MinimumRoom;
            // On very short screens the room cannot be kept, and the margin wins over the room.
            if (deepest < ScreenMargin) deepest = ScreenMargin;
            if (!float.IsFinite(fraction) || fraction < ScreenMargin) return ScreenMargin;
            // For a 1080 height the fraction gives 151.2, well above the margin and under 1024, so
            // the page starts at 151.2.
            return fraction > deepest ? deepest : fraction;
        }

        /// <summary>
        /// Picks the fallback band. The host's own interface stays above it, the footer stays below
        /// it, and the screen edges bound it. <paramref name="boardFloor"/> is the smallest height at
        /// which the full board can still be drawn; the opaque tiers are only used when they reach it.
        /// </summary>
        public static bool TryResolve(float screenHeight, float anchorBottom, float footerTop, float bandTop, float bandBottom, float boardFloor, out ResultFallbackPlan plan)
        {
            // NaN tells the full overload that the footer's text items were not measured, so only
            // the footer's top clamps the page.
            return TryResolve(screenHeight, anchorBottom, footerTop, float.NaN, bandTop, bandBottom, boardFloor, out plan);
        }

        /// <summary>
        /// As the overload without it, and additionally keeps the page clear of the footer's own text
        /// items. Pass NaN when the text items could not be measured.
        /// </summary>
        public static bool TryResolve(float screenHeight, float anchorBottom, float footerTop, float footerTextTop,
                                      float bandTop, float bandBottom, float boardFloor, out ResultFallbackPlan plan)
        {
            plan = ResultFallbackPlan.None;
            // Without a usable height no tier can be placed, and the caller sees false together
            // with the None plan.
            if (!float.IsFinite(screenHeight) || screenHeight <= AnchorGap) return false;

            float comfortableBottom = screenHeight - ScreenMargin;
            // An unmeasured or non-positive floor becomes 0, so any band with positive height then
            // qualifies for the opaque tiers.
            float requiredHeight = float.IsFinite(boardFloor) && boardFloor > 0f ? boardFloor : 0f;

            // The anchor is kept inside the screen, with room left below it.
            float anchor = float.IsFinite(anchorBottom)
                ? Math.Max(0f, anchorBottom) + AnchorGap : SafeTop(screenHeight);
            if (!float.IsFinite(anchor)) anchor = SafeTop(screenHeight);
            // Kept on screen even when the measured anchor sits above the top edge.
            if (anchor < ScreenMargin) anchor = ScreenMargin;
            float maximumAnchor = comfortableBottom - MinimumRoom;
            // When the screen is too short for margin plus room, the anchor may go down to
            // mid-screen instead of past the margin.
            if (maximumAnchor < ScreenMargin) maximumAnchor = Math.Max(0f, screenHeight * 0.5f);
            if (anchor > maximumAnchor) anchor = maximumAnchor;
            float safeBottom = comfortableBottom;
            if (float.IsFinite(footerTop)) safeBottom = Math.Min(safeBottom, footerTop - ControlClearance);
            if (float.IsFinite(footerTextTop)) safeBottom = Math.Min(safeBottom, footerTextTop - ControlClearance);
            // A NaN footer edge is caught by the IsFinite checks above; this catches a result that
            // still came out non-finite.
            if (!float.IsFinite(safeBottom)) safeBottom = comfortableBottom;

            if (float.IsFinite(bandTop) && float.IsFinite(bandBottom))
            {
                // The band is clipped to the screen's top and to the footer clamp before its
                // height is compared with the floor.
                float bandHeight = Math.Min(bandBottom, safeBottom) - Math.Max(bandTop, 0f);
                // The half pixel absorbs rounding in measured edges; the band must also start no
                // higher than the anchor, so it cannot cover the host's controls.
                if (bandHeight > 0.5f && bandHeight + 0.5f >= requiredHeight
                    && bandTop >= anchor - 0.5f)
                {
                    plan = new ResultFallbackPlan(Math.Max(0f, bandTop), Math.Min(bandBottom, safeBottom),
                                                 1f, ResultFallbackReason.BelowControls);
                    return plan.Placed;
                }
            }

            // Second tier: from the anchor down to the footer clamp, opaque, and only when that
            // span reaches the board's floor.
            if (safeBottom > anchor + 0.5f && safeBottom - anchor + 0.5f >= requiredHeight)
            {
                plan = new ResultFallbackPlan(anchor, safeBottom, 1f, ResultFallbackReason.ScreenSafeArea);
                return plan.Placed;
            }

            // Everything that remains overlaps the host's interface and is drawn translucent. The
            // footer clamp still holds when it leaves room below the anchor.
            float bottom = safeBottom > anchor + 0.5f ? safeBottom : comfortableBottom;
            // Last tier always produces a plan; whether it counts as placed is left to the plan
            // itself.
            plan = new ResultFallbackPlan(anchor, bottom, OverlapOpacity, ResultFallbackReason.OverlapsControls);
            return plan.Placed;
        }

        /// <summary>
        /// Fits the exact text measurement inside the chosen band: top and horizontal centre first,
        /// inside the screen's own edges.
        /// </summary>
        public static bool TryPlaceInBand(float screenWidth, float screenHeight, float top, float bottom, float width, float height, float offsetX, out LayoutRect rect)
        {
            rect = default(LayoutRect);
            if (!float.IsFinite(screenWidth) || screenWidth <= 0f) return false;
            if (!float.IsFinite(screenHeight) || screenHeight <= 0f) return false;
            if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0f || height <= 0f) return false;

            // The extra pixel keeps the rect's bottom strictly inside the screen; a page taller
            // than the screen is pinned to the top.
            float maximum = screenHeight - height - 1f;
            if (!float.IsFinite(maximum) || maximum < 0f) maximum = 0f;
            float y = float.IsFinite(top) ? Math.Max(0f, top) : 0f;
            if (y > maximum) y = maximum;
            if (y < 0f) y = 0f;

            // Centred, then shifted; a non-finite offset is ignored rather than poisoning x.
            float x = (screenWidth - width) * 0.5f + (float.IsFinite(offsetX) ? offsetX : 0f);
            float maximumX = screenWidth - width;
            if (!float.IsFinite(maximumX) || maximumX < 0f) maximumX = 0f;
            // Clamped to the right edge first, then the left, so a board wider than the screen
            // sits at x = 0.
            if (x > maximumX) x = maximumX;
            if (x < 0f) x = 0f;

            rect = new LayoutRect(x, y, width, height);
            return true;
        }

        /// <summary>
        /// A one-line diagnostic of the chosen plan; unmeasured values print as words instead of
        /// NaN.
        /// </summary>
        public static string Describe(ResultFallbackPlan plan, float screenHeight, float boardFloor)
        {
            string reason = plan.Reason == ResultFallbackReason.BelowControls ? "below-controls"
                : plan.Reason == ResultFallbackReason.ScreenSafeArea ? "screen-safe-area"
                : plan.Reason == ResultFallbackReason.OverlapsControls ? "overlaps-controls" : "none";
            return "reason=" + reason
                 + ", band=(" + plan.Top.ToString("0") + ".." + plan.Bottom.ToString("0") + ")"
                 + ", room=" + plan.Height.ToString("0") + "px"
                 + ", opacity=" + plan.Opacity.ToString("0.00")
                 + ", boardFloor=" + (float.IsFinite(boardFloor) ? boardFloor.ToString("0") : "unmeasured") + "px"
                 + ", screen=" + DescribeScreen(screenHeight);
        }

        private static string DescribeScreen(float screenHeight)
        {
            return float.IsFinite(screenHeight) ? "height " + screenHeight.ToString("0") : "unmeasured";
        }
    }
}
