using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// A vertical band the result card may be drawn in, with the opacity it is
/// drawn at and the reason it was chosen.
/// </summary>
public readonly struct ResultFallbackPlan
{
    public readonly float Top;
    public readonly float Bottom;
    public readonly float Opacity;
    public readonly ResultFallbackReason Reason;
    public readonly bool Extended;
    public readonly string Crosses;
    public readonly ResultsBand Band;

    public ResultFallbackPlan(float top, float bottom, float opacity, ResultFallbackReason reason)
        : this(top, bottom, opacity, reason, false, string.Empty)
    {
    }

    public ResultFallbackPlan(float top, float bottom, float opacity, ResultFallbackReason reason, bool extended, string crosses)
    {
        Top = top;
        Bottom = bottom;
        Opacity = opacity;
        Reason = reason;
        Extended = extended;
        // Null is stored as empty so Describe can read Length without a check.
        Crosses = crosses ?? string.Empty;
        // Only the band-carrying constructor sets Band; the other two leave it None.
        Band = ResultsBand.None;
    }

    public ResultFallbackPlan(float top, float bottom, float opacity, ResultFallbackReason reason, ResultsBand band)
    {
        Top = top;
        Bottom = bottom;
        Opacity = opacity;
        Reason = reason;
        Extended = false;
        Crosses = string.Empty;
        Band = band;
    }

    /// <summary>
    /// Never negative: an inverted or equal pair reads as zero height, so Placed is false.
    /// </summary>
    public float Height { get { return Bottom > Top ? Bottom - Top : 0f; } }

    public bool Placed { get { return Height > 0f; } }

    public bool BelowControls { get { return Reason == ResultFallbackReason.BelowControls; } }

    public bool OverlapsControls { get { return Reason == ResultFallbackReason.OverlapsControls; } }

    public bool PageBand { get { return Reason == ResultFallbackReason.PageBand; } }

    public static ResultFallbackPlan None { get { return default; } }
}

/// <summary>
/// The panel's bounded alternative to the expedition-result overlay's free-space
/// probe: when strict placement has missed often enough, or the player forces
/// it, the fallback may answer.</summary>
public static class ResultFallbackPolicy
{
    /// <summary>
    /// The number of strict-placement misses after which the fallback may answer.
    /// </summary>
    public const int MissBudget = 60;

    public const string UnreadablePage = "page-unreadable";

    /// <summary>
    /// Whether the strict placements have used up their misses and the fallback
    /// may answer this tick. A manual request (F8) bypasses the miss budget.
    /// </summary>
    public static bool ShouldFallback(int misses, bool forced)
    {
        // Example: 59 misses without force gives false; the 60th miss gives true.
        return forced || misses >= MissBudget;
    }

    /// <summary>
    /// True when the scan completed, the parent coverage is complete, and no
    /// selectable control was left unmeasured.
    /// </summary>
    public static bool PageReadable(bool scanComplete, bool parentCoverageComplete, int unmeasurableControls)
    {
        return scanComplete && parentCoverageComplete && unmeasurableControls == 0;
    }

    /// <summary>
    /// Whether this tick may answer at all: a manual request always may;
    /// otherwise the page must be readable and the miss budget exhausted.
    /// </summary>
    public static bool MayAnswer(int misses, bool forced, bool pageReadable)
    {
        // Unlike ShouldFallback, an unforced answer also needs a readable page; a forced one skips
        // both checks.
        return forced || (pageReadable && misses >= MissBudget);
    }
}

/// <summary>
/// Fallback card geometry in window pixels, with top above bottom and Y growing down the window.
/// </summary>
public static class ResultFallbackLayout
{
    /// <summary>
    /// The breathing room kept from the screen's edges.
    /// </summary>
    public const float ScreenMargin = 8f;

    /// <summary>
    /// The gap the retained anchor keeps under itself before the card starts.
    /// </summary>
    public const float AnchorGap = 16f;

    /// <summary>
    /// The fraction of the screen height the card prefers to start at when no
    /// anchor is known.
    /// </summary>
    public const float TopFraction = 0.14f;

    /// <summary>
    /// The opacity when the band overlaps a measured control.
    /// </summary>
    public const float OverlapOpacity = 0.55f;

    /// <summary>
    /// The smallest room kept below the card's start.
    /// </summary>
    public const float MinimumRoom = 48f;

    /// <summary>
    /// Extra clearance above a measured control's or footer text's top edge.
    /// </summary>
    public const float ControlClearance = 6f;

    /// <summary>
    /// The highest the card may start, derived from the window height.
    /// </summary>
    public static float SafeTop(float screenHeight)
    {
        // A non-finite window, or one at most AnchorGap high, gets only the margin.
        if (!float.IsFinite(screenHeight) || screenHeight <= AnchorGap)
        {
            return ScreenMargin;
        }

        // Example: a 1080 window prefers 151.2 against a ceiling of 1080 - 8 - 48 = 1024, so 151.2
        // is returned. A 60 window raises its ceiling of 4 to 8 and returns 8.
        float preferred = screenHeight * TopFraction;
        float ceiling = screenHeight - ScreenMargin - MinimumRoom;
        if (ceiling < ScreenMargin) ceiling = ScreenMargin;
        if (!float.IsFinite(preferred) || preferred < ScreenMargin) return ScreenMargin;
        return preferred > ceiling ? ceiling : preferred;
    }

    /// <summary>
    /// The resolver without a measured footer text or page floor.
    /// </summary>
    public static bool TryResolve(
        float screenHeight,
        float anchorBottom,
        float footerTop,
        float bandTop,
        float bandBottom,
        float boardFloor,
        out ResultFallbackPlan plan)
    {
        // NaN marks the footer text as unmeasured, so the full resolver leaves it out of the
        // footer wall.
        return TryResolve(
            screenHeight,
            anchorBottom,
            footerTop,
            float.NaN,
            bandTop,
            bandBottom,
            boardFloor,
            out plan);
    }

    /// <summary>
    /// The resolver without a measured page floor.
    /// </summary>
    public static bool TryResolve(
        float screenHeight,
        float anchorBottom,
        float footerTop,
        float footerTextTop,
        float bandTop,
        float bandBottom,
        float boardFloor,
        out ResultFallbackPlan plan)
    {
        // A NaN page floor leaves the screen's bottom margin as the lower bound.
        return TryResolve(
            screenHeight,
            anchorBottom,
            footerTop,
            footerTextTop,
            bandTop,
            bandBottom,
            boardFloor,
            float.NaN,
            out plan);
    }

    /// <summary>
    /// Three tiers: the controls band when it fits below the safe top, else the
    /// screen-safe area above the footer wall, else an overlapping low-opacity
    /// band. <paramref name="pageFloor"/>, when finite and inside the screen,
    /// replaces the screen's bottom margin as the lower bound.
    /// </summary>
    public static bool TryResolve(
        float screenHeight,
        float anchorBottom,
        float footerTop,
        float footerTextTop,
        float bandTop,
        float bandBottom,
        float boardFloor,
        float pageFloor,
        out ResultFallbackPlan plan)
    {
        // The plan stays None on every refusal path.
        plan = ResultFallbackPlan.None;
        if (!float.IsFinite(screenHeight) || screenHeight <= AnchorGap)
        {
            return false;
        }

        float screenBottom = screenHeight - ScreenMargin;
        // The page floor replaces the bottom only when it lies strictly inside the margins.
        // Example: a 1080 window with a page floor of 900 is bounded at 900 instead of 1072.
        if (float.IsFinite(pageFloor) && pageFloor > ScreenMargin && pageFloor < screenBottom)
        {
            screenBottom = pageFloor;
        }
        // An unmeasured or non-positive board floor becomes 0, which every tier's room test then
        // passes.
        float floor = float.IsFinite(boardFloor) && boardFloor > 0f ? boardFloor : 0f;
        // Example: anchorBottom 300 gives a safe top of 316; a negative anchor counts as 0 and
        // gives 16.
        float safeTop = float.IsFinite(anchorBottom)
            ? Math.Max(0f, anchorBottom) + AnchorGap
            : SafeTop(screenHeight);
        if (!float.IsFinite(safeTop))
        {
            safeTop = SafeTop(screenHeight);
        }
        if (safeTop < ScreenMargin)
        {
            safeTop = ScreenMargin;
        }

        // The start has its own ceiling so it keeps the minimum room above the
        // bottom; on a window too short for that it falls back to half the height.
        float startCeiling = screenBottom - MinimumRoom;
        if (startCeiling < ScreenMargin)
        {
            // Example: a 60 window has a screen bottom of 52 and a start ceiling of 4, so the
            // start ceiling becomes 30.
            startCeiling = Math.Max(0f, screenHeight * 0.5f);
        }
        if (safeTop > startCeiling)
        {
            safeTop = startCeiling;
        }

        // The footer control and the footer text both form the lower wall; the
        // tighter one wins.
        float footerWall = screenBottom;
        if (float.IsFinite(footerTop))
        {
            // Example: footerTop 880 gives 874, and footerTextTop 860 then tightens the wall to
            // 854.
            footerWall = Math.Min(footerWall, footerTop - ControlClearance);
        }
        if (float.IsFinite(footerTextTop))
        {
            footerWall = Math.Min(footerWall, footerTextTop - ControlClearance);
        }

        if (!float.IsFinite(footerWall))
        {
            footerWall = screenBottom;
        }

        if (float.IsFinite(bandTop) && float.IsFinite(bandBottom))
        {
            // The band is clipped to 0..screenBottom before its height is measured.
            float bandBelow = Math.Min(bandBottom, screenBottom) - Math.Max(bandTop, 0f);
            // Tier 1 needs more than half a pixel of band, room for the floor, and a top no higher
            // than the safe top, each with 0.5px of slack. Example: band 320..700, floor 300 and
            // safe top 316 give 320..700.
            if (bandBelow > 0.5f && bandBelow + 0.5f >= floor && bandTop >= safeTop - 0.5f)
            {
                plan = new ResultFallbackPlan(
                    Math.Max(0f, bandTop),
                    Math.Min(bandBottom, screenBottom),
                    1f,
                    ResultFallbackReason.BelowControls);
                return plan.Placed;
            }
        }

        // Tier 2: the screen-safe area between the safe top and the footer wall.
        if (footerWall > safeTop + 0.5f && footerWall - safeTop + 0.5f >= floor)
        {
            // Example: safe top 316 and wall 854 give 538px, taken at full opacity when the floor
            // is at most 538.5.
            plan = new ResultFallbackPlan(safeTop, footerWall, 1f, ResultFallbackReason.ScreenSafeArea);
            return plan.Placed;
        }

        // Tier 3: stop at the real wall and overlap rather than fail, extending
        // past the wall when the card needs more room.
        float needed = floor + 6f;
        // needed is at least 6, so the end always lies below the safe top and this tier always
        // yields a placed plan.
        float end = safeTop + needed;
        // When the wall sits at or above the start, the screen bottom is used instead.
        float bottom = footerWall > safeTop + 0.5f ? footerWall : screenBottom;
        bool extended = bottom < end;
        // Crosses is named only for an extended band.
        string crosses = extended ? WallName(footerWall, footerTop, footerTextTop, pageFloor) : string.Empty;
        if (extended)
        {
            // Example: safe top 316 and floor 600 give an end of 922; with a wall of 854 the band
            // becomes 316..922 and crosses the waiting-status text when that text set the wall.
            bottom = end;
        }

        // This tier alone draws at OverlapOpacity (0.55).
        plan = new ResultFallbackPlan(safeTop, bottom, OverlapOpacity, ResultFallbackReason.OverlapsControls, extended, crosses);
        return plan.Placed;
    }

    /// <summary>
    /// Names the wall an overlapping extension covers: the page floor, else the
    /// waiting-status text, else the measured footer control, else the window's
    /// own foot.
    /// </summary>
    private static string WallName(float wall, float footerTop, float footerTextTop, float pageFloor)
    {
        // Checked first, so a wall matching the page floor within 0.5px is named the page edge
        // even when a footer sits at the same height. With no footer measured, the wall equals the
        // applied page floor.
        if (float.IsFinite(pageFloor) && Math.Abs(wall - pageFloor) <= 0.5f)
        {
            return "this page's own lower edge";
        }
        if (float.IsFinite(footerTextTop) && Math.Abs(wall - (footerTextTop - ControlClearance)) <= 0.5f)
        {
            return "the waiting-status text";
        }
        if (float.IsFinite(footerTop) && Math.Abs(wall - (footerTop - ControlClearance)) <= 0.5f)
        {
            return "the measured footer control";
        }
        // Also reached when the wall is the screen's bottom margin, screenHeight - 8.
        return "the window's foot";
    }

    /// <summary>
    /// Places a card of the given size at the band's top, centred horizontally
    /// with an offset and kept inside the screen's width.
    /// </summary>
    public static bool TryPlaceInBand(
        float screenWidth,
        float screenHeight,
        float top,
        float bottom,
        float width,
        float height,
        float offsetX,
        out LayoutRect rect)
    {
        rect = default;
        if (!float.IsFinite(screenWidth) || screenWidth <= 0f)
        {
            return false;
        }

        if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0f || height <= 0f)
        {
            return false;
        }

        // A non-finite top starts at 0; a negative top is raised to 0.
        float y = float.IsFinite(top) ? Math.Max(0f, top) : 0f;
        float bandBottom = float.IsFinite(bottom) ? bottom : float.NaN;
        if (!float.IsFinite(bandBottom) || bandBottom <= y)
        {
            return false;
        }

        // The card must fit the band within half a pixel and end above the bottom margin; it is
        // refused, never shrunk.
        if (height > bandBottom - y + 0.5f)
        {
            return false;
        }

        if (!float.IsFinite(screenHeight) || y + height > screenHeight - ScreenMargin)
        {
            return false;
        }

        // Example: screen 1920, width 600 and offset 100 give x 760. A card wider than the screen
        // is pinned to x 0.
        float x = (screenWidth - width) * 0.5f + (float.IsFinite(offsetX) ? offsetX : 0f);
        float maxX = screenWidth - width;
        if (!float.IsFinite(maxX) || maxX < 0f) maxX = 0f;
        if (x > maxX) x = maxX;
        if (x < 0f) x = 0f;

        rect = new LayoutRect(x, y, width, height);
        return true;
    }

    /// <summary>
    /// One-line description of a plan for the diagnostic fact.
    /// </summary>
    public static string Describe(ResultFallbackPlan plan, float screenHeight, float boardFloor)
    {
        // Any other reason, including the default one, prints as "none".
        string reason = plan.Reason == ResultFallbackReason.BelowControls ? "below-controls"
            : plan.Reason == ResultFallbackReason.ScreenSafeArea ? "screen-safe-area"
            : plan.Reason == ResultFallbackReason.OverlapsControls ? "overlaps-controls"
            : plan.Reason == ResultFallbackReason.PageBand ? "page-band"
            : "none";
        string floor = (float.IsFinite(boardFloor) ? boardFloor.ToString("0") : "unmeasured") + "px";
        if (plan.Extended)
        {
            string crosses = plan.Crosses.Length > 0 ? plan.Crosses : "a measured wall";
            return "reason=" + reason
                + ", band=extended, covers=" + crosses
                + ", need=" + floor
                + ", band=(" + plan.Top.ToString("0") + ".." + plan.Bottom.ToString("0") + ")"
                + ", room=" + plan.Height.ToString("0") + "px"
                + ", opacity=" + plan.Opacity.ToString("0.00")
                + ", boardFloor=" + floor
                + ", screen=" + Screen0(screenHeight);
        }
        return "reason=" + reason
            + ", band=(" + plan.Top.ToString("0") + ".." + plan.Bottom.ToString("0") + ")"
            + ", room=" + plan.Height.ToString("0") + "px"
            + ", opacity=" + plan.Opacity.ToString("0.00")
            + ", boardFloor=" + floor
            + ", screen=" + Screen0(screenHeight);
    }

    private static string Screen0(float screenHeight)
    {
        return float.IsFinite(screenHeight) ? "height " + screenHeight.ToString("0") : "unmeasured";
    }
}

/// <summary>
/// Prefers the page band, capped by the page walls, when it is tall enough for
/// the board; otherwise falls back to the shared three-tier layout.
/// </summary>
public static class ResultFallbackBandPolicy
{
    public static bool TryResolve(
        float screenHeight,
        float anchorBottom,
        ResultBoundSource anchorSource,
        ResultPageWalls walls,
        float measuredControlTop,
        float bandTop,
        float bandBottom,
        float boardFloor,
        out ResultFallbackPlan plan)
    {
        plan = ResultFallbackPlan.None;
        // The page band is tried first, and its own Fits must hold before the walls cap it.
        if (ResultsBounds.TryResolve(
                screenHeight,
                anchorBottom,
                anchorSource,
                walls.PressableTop,
                walls.FooterTextTop,
                walls.FooterTextSource,
                measuredControlTop,
                out ResultsBand pageBand)
            && pageBand.Fits)
        {
            float capped = walls.CapBottom(pageBand.Bottom);
            float cappedHeight = capped - pageBand.Top;
            // AcceptsPageBand refuses a non-positive or unmeasured board floor, so without a
            // measured floor the shared layout always decides.
            if (cappedHeight > 0.5f && ResultFallbackTier.AcceptsPageBand(cappedHeight, boardFloor))
            {
                // Rebuilt with the capped bottom; the sources and the clamp flag carry over
                // unchanged.
                pageBand = new ResultsBand(pageBand.Top, capped, pageBand.TopSource, pageBand.BottomSource, pageBand.Clamped);
                plan = new ResultFallbackPlan(
                    pageBand.Top,
                    pageBand.Bottom,
                    1f,
                    ResultFallbackReason.PageBand,
                    pageBand);
                return true;
            }
        }

        // The shared layout refuses only a non-finite window or one at most 16px high, because its
        // third tier always places.
        if (!ResultFallbackLayout.TryResolve(
                screenHeight,
                anchorBottom,
                walls.PressableTop,
                walls.FooterTextTop,
                bandTop,
                bandBottom,
                boardFloor,
                walls.PageFloor,
                out ResultFallbackPlan shared))
        {
            return false;
        }

        plan = shared;
        return true;
    }
}

/// <summary>
/// The host failure card's band: the page band bounded by the native button
/// and the measured pressables, capped by the page walls.
/// </summary>
public static class ResultHostFailureBand
{
    /// <summary>
    /// Resolves the failure card's band, refusing when no room remains once the
    /// bottom is capped.
    /// </summary>
    public static bool TryResolve(
        float screenHeight,
        float anchorBottom,
        ResultBoundSource anchorSource,
        ResultPageWalls walls,
        float nativeButtonTop,
        float measuredControlTop,
        out ResultFallbackPlan plan)
    {
        plan = ResultFallbackPlan.None;
        // Both the anchor and the native button must be measured; neither is guessed.
        if (!float.IsFinite(anchorBottom) || !float.IsFinite(nativeButtonTop))
        {
            return false;
        }

        // The tighter of the native button and the measured pressables forms the lower wall.
        float pressableWall = float.IsFinite(walls.PressableTop)
            ? Math.Min(nativeButtonTop, walls.PressableTop)
            : nativeButtonTop;
        if (!ResultsBounds.TryResolve(
                screenHeight,
                anchorBottom,
                anchorSource,
                pressableWall,
                walls.FooterTextTop,
                walls.FooterTextSource,
                measuredControlTop,
                out ResultsBand band)
            || !band.Fits)
        {
            return false;
        }

        float capped = walls.CapBottom(band.Bottom);
        // Capping that leaves half a pixel or less counts as no room.
        if (capped <= band.Top + 0.5f)
        {
            return false;
        }

        band = new ResultsBand(band.Top, capped, band.TopSource, band.BottomSource, band.Clamped);
        plan = new ResultFallbackPlan(band.Top, band.Bottom, 1f, ResultFallbackReason.PageBand, band);
        return true;
    }

    /// <summary>
    /// True when the plate ends at least the screen's clearance above the native
    /// button.
    /// </summary>
    public static bool Allows(LayoutRect plate, float nativeButtonTop, float screenHeight)
    {
        // The plate may end at most 0.5px below the native button's top minus the clearance for
        // this screen height.
        return float.IsFinite(nativeButtonTop)
            && plate.Height > 0f
            && float.IsFinite(plate.Bottom)
            && plate.Bottom <= nativeButtonTop - ResultsBounds.Clearance(screenHeight) + 0.5f;
    }
}

/// <summary>
/// The strict placement's miss counting and its per-frame decision.
/// </summary>
public static class ResultPlacementPolicy
{
    /// <summary>Increments a caller's monotonic strict-placement miss count,
    /// saturating at the top end so it can never wrap.</summary>
    public static int Spend(int misses)
    {
        // Example: int.MaxValue stays int.MaxValue, so once misses reach the budget they stay past
        // it.
        return misses == int.MaxValue ? misses : misses + 1;
    }

    /// <summary>The frame-level decision: strict when placed, else deferred
    /// until the fallback may answer. The caller still owns placing the winner.</summary>
    public static ResultPlacementOutcome Decide(bool placed, int misses, bool forced)
    {
        if (placed)
        {
            return ResultPlacementOutcome.PlacedStrict;
        }

        // Page readability is not part of this decision; MayAnswer is the variant that also
        // requires it.
        if (!ResultFallbackPolicy.ShouldFallback(misses, forced))
        {
            return ResultPlacementOutcome.Deferred;
        }

        // This only says the fallback may answer; the caller resolves and places the card.
        return ResultPlacementOutcome.PlacedFallback;
    }
}

/// <summary>
/// The page band's accept line.
/// </summary>
public static class ResultFallbackTier
{
    /// <summary>
    /// True when the band is at least as tall as the board's measured floor.
    /// </summary>
    public static bool AcceptsPageBand(float bandHeight, float boardFloor)
    {
        // Half a pixel of slack: a 299.6 band accepts a 300 floor. A NaN or non-positive floor is
        // refused.
        return float.IsFinite(bandHeight)
            && float.IsFinite(boardFloor)
            && boardFloor > 0f
            && bandHeight + 0.5f >= boardFloor;
    }
}

/// <summary>
/// Whether a page has any measured lower wall, and how long to wait for one.
/// A guest failure page without a wall waits until the player's own request;
/// other pages stop waiting after a bounded number of frames.
/// </summary>
public static class ResultFailureWallPolicy
{
    /// <summary>The wall a card names when no lower bound was measured.</summary>
    public const string Unobserved = "wall-not-observed";

    /// <summary>Frames without any measured lower bound before a page that is
    /// not a guest failure stops waiting for a wall.</summary>
    public const int UnobservedBudget = 180;

    /// <summary>True when at least one measured wall exists for the page: the
    /// footer's status-line rectangle or a pressable control. The scan's footer
    /// text only counts on a page that is not a guest failure.</summary>
    public static bool WallMeasured(in ResultPageWalls walls, float namedControlTop, float scanPressableTop, float scanFooterTextTop)
    {
        // On a guest failure page the scan's footer text is ignored. Only the walls' own
        // rectangles, a named control or a scanned pressable can end the wait there.
        return float.IsFinite(walls.PressableTop)
            || float.IsFinite(walls.FooterTextTop)
            || float.IsFinite(namedControlTop)
            || float.IsFinite(scanPressableTop)
            || (!walls.GuestFailure && float.IsFinite(scanFooterTextTop));
    }

    /// <summary>True when the frame must keep measuring instead of answering:
    /// no wall was measured, and the page is a guest failure or its
    /// zero-measurement budget has not yet run out.</summary>
    public static bool Waits(bool wallMeasured, int framesWithoutWall, bool guestFailure)
    {
        // A guest failure page with no wall waits whatever the frame count. Other pages wait for
        // frames 0..179 and answer from 180 on.
        return !wallMeasured && (guestFailure || framesWithoutWall < UnobservedBudget);
    }

    /// <summary>True when the plate may place.</summary>
    public static bool Answer(bool wallMeasured, int framesWithoutWall, bool guestFailure)
    {
        return !Waits(wallMeasured, framesWithoutWall, guestFailure);
    }

    /// <summary>The plate note for an answer on an absent wall, empty
    /// otherwise.</summary>
    public static string AnswerNote(bool wallMeasured, int framesWithoutWall, bool guestFailure)
    {
        if (wallMeasured)
        {
            return string.Empty;
        }

        if (guestFailure)
        {
            return ", wallUnobserved=true (answered by the player's own F8 request while this page has measured no wall at all - neither the waiting-status line's own rectangle nor a pressable control: the band's foot is the page's own screen-derived geometry, never a measured wall, and no frame count or timeout may answer this page)";
        }

        if (framesWithoutWall >= UnobservedBudget)
        {
            return ", wallUnobserved=true (answered after " + framesWithoutWall + " frames without a measured lower bound: a bounded give-up, not the page's proven geometry)";
        }

        // Reached only while the page is still waiting, since that is the one case left.
        return string.Empty;
    }
}

/// <summary>
/// The footer text counts as a lower wall only when it is active and not
/// (near-)transparent.
/// </summary>
public static class ResultFooterTextPolicy
{
    public const float VisibleAlpha = 0.02f;

    public static bool Counts(bool activeInHierarchy, float alpha)
    {
        // A non-finite alpha still counts as visible; an alpha of exactly 0.02 does not.
        return activeInHierarchy && (!float.IsFinite(alpha) || alpha > VisibleAlpha);
    }
}

/// <summary>
/// Dims a fallback card whose bottom reaches past the controls band.
/// </summary>
public static class ResultFallbackOpacity
{
    public static float Resolve(float plannedOpacity, float boardBottom, float bandTop, float bandBottom)
    {
        // A missing or non-positive planned opacity becomes 1, and anything above 1 is clamped to
        // 1.
        float opacity = float.IsFinite(plannedOpacity) && plannedOpacity > 0f ? Math.Min(1f, plannedOpacity) : 1f;
        bool bandValid = float.IsFinite(bandTop) && float.IsFinite(bandBottom) && bandBottom > bandTop;
        // A NaN board bottom fails the comparison and keeps the planned opacity. Example: band
        // 320..700 with a board bottom of 701 dims to 0.55, while a planned 0.3 stays 0.3.
        if (!bandValid || !(boardBottom > bandBottom + 0.5f))
        {
            return opacity;
        }

        return Math.Min(opacity, ResultFallbackLayout.OverlapOpacity);
    }
}

/// <summary>
/// The scale ladder the fallback steps down when its card does not fit.
/// </summary>
public static class ResultFallbackLadder
{
    /// <summary>
    /// The fixed size step the ladder takes per rung.
    /// </summary>
    public const float StepScale = 0.70f;

    /// <summary>The smallest scale the ladder may reach.</summary>
    public const float MinimumScale = 0.05f;

    /// <summary>
    /// The next (smaller) scale. A non-finite or non-positive current scale
    /// starts from 1. The result is floored at <see cref="MinimumScale"/>.
    /// </summary>
    public static float Next(float scale)
    {
        float current = float.IsFinite(scale) && scale > 0f ? scale : 1f;
        // Example from 1: 0.7, 0.49, 0.343. The ninth step would give 0.040 and is floored to
        // 0.05, and Next(0.05) returns 0.05 again, so a caller's loop must stop on its own test.
        float next = current * StepScale;
        return next < MinimumScale ? MinimumScale : next;
    }

    /// <summary>
    /// The measured floor scaled by the ladder's scale (at most 1), never below
    /// the smallest drawable size.
    /// </summary>
    public static float Floor(float measuredFloor, float smallestDrawable, float scale)
    {
        float smallest = float.IsFinite(smallestDrawable) && smallestDrawable > 0f ? smallestDrawable : 1f;
        float floor = float.IsFinite(measuredFloor) && measuredFloor > 0f ? measuredFloor : smallest;
        float currentScale = float.IsFinite(scale) && scale > 0f ? Math.Min(1f, scale) : 1f;
        // Example: a floor of 400 at scale 0.49 gives 196; at 0.05 it gives 20, raised to a
        // smallest drawable of 40. A scale above 1 counts as 1.
        float scaled = floor * currentScale;
        return scaled < smallest ? smallest : scaled;
    }
}

/// <summary>
/// The exact-placement layout: a fixed glyph size positioned by an anchor
/// fraction of the window.
/// </summary>
public readonly struct ResultFixedLayoutPlan
{
    /// <summary>The finished rectangle in window coordinates.</summary>
    public readonly LayoutRect Rect;

    /// <summary>The glyph size actually used.</summary>
    public readonly int FontPixels;

    /// <summary>The anchor fractions actually used.</summary>
    public readonly float AnchorX;
    public readonly float AnchorY;

    public ResultFixedLayoutPlan(LayoutRect rect, int fontPixels, float anchorX, float anchorY)
    {
        Rect = rect;
        FontPixels = fontPixels;
        AnchorX = anchorX;
        AnchorY = anchorY;
    }

    /// <summary>The horizontal centre of <see cref="Rect"/>.</summary>
    public float AnchorCenterX { get { return Rect.X + Rect.Width * 0.5f; } }

    /// <summary>The bottom edge of <see cref="Rect"/>.</summary>
    public float AnchorBottom { get { return Rect.Y + Rect.Height; } }

    /// <summary>True when a rectangle exists.</summary>
    public bool Placed { get { return Rect.Width > 0f && Rect.Height > 0f; } }

    /// <summary>The unplaced plan.</summary>
    public static ResultFixedLayoutPlan None { get { return default; } }
}

/// <summary>
/// The fixed layout's geometry: the caller's measured grid, centred
/// horizontally on the anchor fraction and ending at it vertically, refused
/// rather than shrunk or moved when it would leave the window.
/// </summary>
public static class ResultFixedLayout
{
    /// <summary>The smallest glyph size any caller may configure.</summary>
    public const float MinimumFontPixels = 1f;

    /// <summary>The largest glyph size any caller may configure.</summary>
    public const float MaximumFontPixels = 240f;

    /// <summary>The default when the configured size is not a number.</summary>
    public const float DefaultFontPixels = 18f;

    /// <summary>The default horizontal anchor: the window's centre.</summary>
    public const float DefaultAnchorX = 0.50f;

    /// <summary>The default vertical anchor.</summary>
    public const float DefaultAnchorY = 0.80f;

    // The decision codes below go verbatim into a diagnostic fact.

    /// <summary>A configured value was not usable or out of range.</summary>
    public const string InputInvalid = "fixed-layout-input-invalid";

    /// <summary>The grid could not be measured at the configured size.</summary>
    public const string GridUnmeasurable = "fixed-layout-grid-unmeasurable";

    /// <summary>The configured glyph size was not honoured.</summary>
    public const string FontNotHonoured = "fixed-layout-font-not-honoured";

    /// <summary>The rectangle would spill past a window edge.</summary>
    public const string OffScreen = "fixed-layout-offscreen";

    /// <summary>No usable vertical room above the anchor.</summary>
    public const string VerticalRoom = "fixed-layout-vertical-room";

    /// <summary>The rectangle overlaps a measured control; drawn faint.</summary>
    public const string OverlapsControl = "fixed-layout-overlaps-control";

    /// <summary>Drawn at the requested anchor with no measured control
    /// contact.</summary>
    public const string Placed = "fixed-layout-placed";

    /// <summary>Drawn faint because the page's measured evidence did not
    /// complete.</summary>
    public const string EvidenceThin = "fixed-layout-evidence-thin";

    /// <summary>Rounds a configured glyph size and bounds it to
    /// <see cref="MinimumFontPixels"/>..<see cref="MaximumFontPixels"/>; a
    /// non-finite value falls back to <see cref="DefaultFontPixels"/>.
    /// </summary>
    public static int RoundFontPixels(float configured)
    {
        if (!float.IsFinite(configured))
        {
            // A non-finite size takes the default of 18.
            return (int)DefaultFontPixels;
        }

        // Midpoints round away from zero, so 18.5 becomes 19, not 18.
        double rounded = Math.Round(configured, MidpointRounding.AwayFromZero);
        if (rounded < MinimumFontPixels) rounded = MinimumFontPixels;
        if (rounded > MaximumFontPixels) rounded = MaximumFontPixels;
        return (int)rounded;
    }

    /// <summary>Validates the raw configured values: a glyph size outside
    /// <see cref="MinimumFontPixels"/>..<see cref="MaximumFontPixels"/>, an
    /// anchor fraction outside 0..1, and a non-finite or too small window size
    /// are refused outright rather than clamped.</summary>
    public static bool Valid(float screenWidth, float screenHeight, float fontPixels, float anchorX, float anchorY, out string why)
    {
        // Windows 8px or smaller in either direction are refused.
        if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight) || screenWidth <= 8f || screenHeight <= 8f)
        {
            why = InputInvalid + ": window=" + Width(screenWidth) + "x" + Width(screenHeight) + " (the window size is not a number or is too small to place a table in)";
            return false;
        }

        // Out-of-range sizes are refused here, not clamped. RoundFontPixels' own clamp therefore
        // never changes a value that passed this check.
        if (!float.IsFinite(fontPixels) || fontPixels < MinimumFontPixels || fontPixels > MaximumFontPixels)
        {
            why = InputInvalid + ": fontPixels=" + Width(fontPixels) + " (must be a number between " + MinimumFontPixels.ToString("0") + " and " + MaximumFontPixels.ToString("0") + " actual screen pixels; nothing is clamped and nothing is drawn)";
            return false;
        }

        if (!float.IsFinite(anchorX) || anchorX < 0f || anchorX > 1f)
        {
            why = InputInvalid + ": anchorX=" + Width(anchorX) + " (must be a fraction of the window width between 0 and 1; 0.5 is the horizontal centre)";
            return false;
        }

        if (!float.IsFinite(anchorY) || anchorY < 0f || anchorY > 1f)
        {
            why = InputInvalid + ": anchorY=" + Width(anchorY) + " (must be a fraction of the window height between 0 and 1; 0.80 is four fifths down the window)";
            return false;
        }

        why = string.Empty;
        return true;
    }

    /// <summary>Places the caller's already-measured grid block centred on the
    /// anchor's X and ending at the anchor's Y, refusing it when it leaves the
    /// window.</summary>
    public static bool TryResolve(
        float screenWidth,
        float screenHeight,
        float anchorX,
        float anchorY,
        float fontPixels,
        float gridWidth,
        float gridHeight,
        out ResultFixedLayoutPlan plan,
        out string why)
    {
        plan = ResultFixedLayoutPlan.None;

        if (!Valid(screenWidth, screenHeight, fontPixels, anchorX, anchorY, out why))
        {
            return false;
        }

        if (!float.IsFinite(gridWidth) || !float.IsFinite(gridHeight) || gridWidth <= 0f || gridHeight <= 0f)
        {
            why = GridUnmeasurable + ": grid=" + Width(gridWidth) + "x" + Width(gridHeight) + " at the configured " + RoundFontPixels(fontPixels) + "px glyph (the table cannot be measured at that size)";
            return false;
        }

        int drawnFont = RoundFontPixels(fontPixels);

        // X centres the table on the anchor's window fraction; Y puts the
        // table's bottom edge on the anchor. Nothing is re-centred or shrunk to
        // fit: a table that leaves the window is refused.
        float x = anchorX * screenWidth - gridWidth * 0.5f;
        // Example: a 1920x1080 window, anchor (0.5, 0.8) and a 600x200 grid give x 660 and y 664,
        // with the bottom edge at 864.
        float y = anchorY * screenHeight - gridHeight;
        const float pixelTolerance = 0.5f;

        // Half a pixel of spill on any edge is tolerated. With the same grid, anchorY 0.1 gives y
        // -92 and is refused.
        if (x < -pixelTolerance || y < -pixelTolerance
            || x + gridWidth > screenWidth + pixelTolerance
            || y + gridHeight > screenHeight + pixelTolerance)
        {
            why = OffScreen + ": rect=(" + x.ToString("0.#") + "," + y.ToString("0.#") + "," + gridWidth.ToString("0") + "x" + gridHeight.ToString("0") + ") of a " + screenWidth.ToString("0") + "x" + screenHeight.ToString("0") + " window at anchor=(" + anchorX.ToString("0.###") + "," + anchorY.ToString("0.###") + ") glyph=" + drawnFont + "px (nothing is clamped, rescaled or re-centred: lower the glyph, move the anchor, or turn FixedLayout off)";
            return false;
        }

        plan = new ResultFixedLayoutPlan(new LayoutRect(x, y, gridWidth, gridHeight), drawnFont, anchorX, anchorY);
        why = string.Empty;
        return true;
    }

    /// <summary>One structured line for the diagnostic fact: the finished
    /// rectangle, the window, the glyph and anchor, and the role and page.</summary>
    public static string Describe(ResultFixedLayoutPlan plan, float screenWidth, float screenHeight, string role, string page)
    {
        return "fixed layout board: rect=(" + plan.Rect.X.ToString("0.#") + "," + plan.Rect.Y.ToString("0.#") + "," + plan.Rect.Width.ToString("0") + "x" + plan.Rect.Height.ToString("0") + ") of a " + screenWidth.ToString("0") + "x" + screenHeight.ToString("0") + " window, glyph=" + plan.FontPixels + "px (the configured size itself: no density scale, no wheel scale, no strip shrink), anchor=(" + plan.AnchorX.ToString("0.###") + "," + plan.AnchorY.ToString("0.###") + ") => the bottom-edge midpoint sits at (" + plan.AnchorCenterX.ToString("0.#") + "," + plan.AnchorBottom.ToString("0.#") + "), role=" + role + ", page=" + page + "; measured from the window and the player's own numbers only, never from the page's adaptive band.";
    }

    /// <summary>The attempt line for the diagnostic fact, numbers in a fixed
    /// 3-decimal style.</summary>
    public static string Attempt(float fontPixels, float anchorX, float anchorY, float screenWidth, float screenHeight, float rectWidth, float rectHeight)
    {
        return "window=" + Width(screenWidth) + "x" + Width(screenHeight) + ",glyph=" + Width(fontPixels) + ",anchor=(" + Width(anchorX) + "," + Width(anchorY) + "),rect=" + (float.IsFinite(rectWidth) && rectWidth > 0f && float.IsFinite(rectHeight) && rectHeight > 0f ? rectWidth.ToString("0") + "x" + rectHeight.ToString("0") : "none");
    }

    private static string Width(float value)
    {
        return float.IsFinite(value) ? value.ToString("0.###") : "not-a-number";
    }
}

/// <summary>
/// A control the fixed board really overlaps, named for the fact field.
/// </summary>
public readonly struct ResultFixedBlocker
{
    /// <summary>The blocker's own rectangle in window coordinates.</summary>
    public readonly LayoutRect Rect;

    /// <summary>The native control name when it had one, empty otherwise.</summary>
    public readonly string Name;

    /// <summary>The control's native type or class name, empty when it could
    /// not be read.</summary>
    public readonly string Type;

    /// <summary>True when the overlap is a pressable control rather than
    /// page text.</summary>
    public readonly bool Pressable;

    public ResultFixedBlocker(LayoutRect rect, string name, string type, bool pressable)
    {
        Rect = rect;
        Name = name ?? string.Empty;
        Type = type ?? string.Empty;
        Pressable = pressable;
    }

    /// <summary>True when a blocker rectangle was actually attributed.</summary>
    public bool Any { get { return Rect.Width > 0f && Rect.Height > 0f && float.IsFinite(Rect.X) && float.IsFinite(Rect.Y); } }

    /// <summary>The empty blocker.</summary>
    public static ResultFixedBlocker None { get { return default; } }

    /// <summary>One line naming the control, its type, and where it sits, for
    /// the diagnostic fact.</summary>
    public string Describe()
    {
        string kind = !string.IsNullOrEmpty(Type) ? Type : "control";
        string label = !string.IsNullOrEmpty(Name) ? Name : "(unnamed)";
        return (Pressable ? "pressable " : "page text ") + kind + " '" + label + "' rect=(" + Rect.X.ToString("0") + "," + Rect.Y.ToString("0") + "," + Rect.Width.ToString("0") + "x" + Rect.Height.ToString("0") + ")";
    }

    /// <summary>The overlap signature, without the rectangle.</summary>
    public string Signature
    {
        // The rectangle is left out, so the same control at another position gives the same
        // signature.
        get { return (Type.Length > 0 ? Type : "control") + ":" + (Name.Length > 0 ? Name : "(unnamed)") + (Pressable ? ":pressable" : ":text"); }
    }
}

/// <summary>
/// What the fixed board resolves to after its overlap scan: whether it draws,
/// at what opacity, and whether the vanilla numbers beneath it are put away.
/// </summary>
public readonly struct ResultFixedDrawPlan
{
    /// <summary>True when the board is drawn this frame.</summary>
    public readonly bool Draws;

    /// <summary>True when a measured control intersects the board;
    /// <see cref="Blocker"/> names it.</summary>
    public readonly bool Overlap;

    /// <summary>True when the overlap scan completed.</summary>
    public readonly bool Proven;

    /// <summary>The opacity the board draws at.</summary>
    public readonly float Opacity;

    /// <summary>The layout's own decision code verbatim.</summary>
    public readonly string Reason;

    /// <summary>The named blocker when there is one, else empty.</summary>
    public readonly ResultFixedBlocker Blocker;

    /// <summary>The scan's evidence text, empty when there is none.</summary>
    public readonly string Evidence;

    public ResultFixedDrawPlan(bool draws, bool overlap, bool proven, float opacity, string reason, ResultFixedBlocker blocker, string evidence = null)
    {
        Draws = draws;
        Overlap = overlap;
        Proven = proven;
        Opacity = opacity;
        Reason = reason ?? string.Empty;
        Blocker = blocker;
        // A null evidence string is stored as empty, so Describe can test its Length.
        Evidence = evidence ?? string.Empty;
    }

    /// <summary>True when the vanilla blocks this board replaces may be put
    /// away this frame: drawn, the scan finished, and nothing overlaps.</summary>
    public bool HidesVanilla { get { return Draws && Proven && !Overlap; } }

    /// <summary>The unplaced plan.</summary>
    public static ResultFixedDrawPlan None { get { return default; } }

    /// <summary>The draw decision as a signature, without any frame count.</summary>
    public string Signature
    {
        get
        {
            return "reason=" + Reason + ",proven=" + (Proven ? "true" : "false") + ",opacity=" + Opacity.ToString("0.##") + ",blocker=" + (Blocker.Any ? Blocker.Signature : "none");
        }
    }

    /// <summary>One line for the diagnostic fact, naming the decision, the
    /// opacity the board drew at, the blocking control when there is one, and
    /// whether the scan completed.</summary>
    public string Describe(ResultFixedLayoutPlan plan, float screenWidth, float screenHeight, string role, string page)
    {
        string head = ResultFixedLayout.Describe(plan, screenWidth, screenHeight, role, page);
        string contact = Overlap
            ? " The board really intersects " + Blocker.Describe() + " (2D rectangle intersection with a " + ResultFallbackLayout.ControlClearance.ToString("0") + "px clearance), so the player's own glyph and anchor are drawn anyway at opacity " + Opacity.ToString("0.##") + " instead of being refused: the control underneath still owns its pointer, this board consumes no mouse click, and the wheel stays with it."
            : " No measured control intersects it.";
        string scan = !Proven
            ? ",scan=incomplete: the evidence is not enough to prove the page is clear, so the vanilla blocks are kept and the board is drawn faint - this line does not claim there is no conflict."
            : Overlap
                ? ",scan=complete but the board really covers a control, so the vanilla blocks are kept under the faint board: the page stays readable and the control stays pressable."
                : ",scan=complete: the vanilla blocks this board replaces are put away on the frames it is drawn.";
        return head + contact
            + " opacity=" + Opacity.ToString("0.##") + ",reason=" + Reason
            + (Evidence.Length > 0 ? ",readback=(" + Evidence + ")" : string.Empty)
            + scan;
    }
}

/// <summary>
/// The fixed placement's overlap policy: the board is always drawn; it draws
/// faint when it overlaps a control or the scan did not complete.
/// </summary>
public static class ResultFixedOverlayPolicy
{
    /// <summary>The fixed board's overlap level.</summary>
    public const float OverlapOpacity = 0.55f;

    public static ResultFixedDrawPlan Decide(bool proven, bool overlap, ResultFixedBlocker blocker, string evidence, out string why)
    {
        // An attributed blocker forces overlap even when the caller passed false.
        if (blocker.Any)
        {
            overlap = true;
        }

        // Overlap outranks thin evidence for the reason code; both draw at 0.55.
        string reason = overlap ? ResultFixedLayout.OverlapsControl : proven ? ResultFixedLayout.Placed : ResultFixedLayout.EvidenceThin;
        bool faint = overlap || !proven;
        why = reason + ": " + (evidence ?? string.Empty);
        // Draws is always true, and the blocker is kept only when there is an overlap.
        return new ResultFixedDrawPlan(true, overlap, proven, faint ? OverlapOpacity : 1f, reason, overlap ? blocker : ResultFixedBlocker.None, evidence);
    }
}
