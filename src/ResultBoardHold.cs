using System;

namespace SelroTra.GTFOCombatPanel;

// The vertical strip the result board may occupy, plus the measured button
// that the board must stay above. FooterSource records where the lower wall
// was read from.
public readonly struct BoardStrip
{
    public readonly float Top;

    public readonly float Bottom;

    public readonly bool ButtonMeasured;

    public readonly float ButtonTop;

    public readonly float ButtonHeight;

    public readonly bool AnchorMeasured;

    public readonly ResultFooterSource FooterSource;

    public BoardStrip(
        float top,
        float bottom,
        bool buttonMeasured,
        float buttonTop,
        float buttonHeight = float.NaN,
        bool anchorMeasured = true,
        ResultFooterSource footerSource = ResultFooterSource.None)
    {
        Top = top;
        Bottom = bottom;
        ButtonMeasured = buttonMeasured;
        ButtonTop = buttonTop;
        ButtonHeight = buttonHeight;
        AnchorMeasured = anchorMeasured;
        FooterSource = footerSource;
    }
}

public static class ResultBoardHold
{
    /// <summary>
    /// Pixels kept free above the screen bottom for both placement and holding.
    /// </summary>
    const float BottomMargin = 8f;

    // Center the board horizontally (plus offsetX) inside the strip, which is
    // clamped to the screen minus a bottom margin and widened by `slack`.
    // `bottomAligned` anchors the board bottom to the usable bottom instead of
    // the strip top. Returns false on a collapsed strip, a board that does not
    // fit, or any non-finite bound.
    public static bool TryPlace(
        float screenWidth,
        float screenHeight,
        BoardStrip strip,
        float width,
        float height,
        float offsetX,
        out LayoutRect rect,
        float slack = 0f,
        bool bottomAligned = false)
    {
        rect = default;
        if (!float.IsFinite(screenWidth)
            || !float.IsFinite(screenHeight)
            || screenHeight <= 0f)
        {
            return false;
        }

        if (!float.IsFinite(width)
            || !float.IsFinite(height)
            || width <= 0f
            || height <= 0f)
        {
            return false;
        }

        if (!float.IsFinite(strip.Top) || !float.IsFinite(strip.Bottom))
        {
            return false;
        }

        if (!float.IsFinite(slack) || slack < 0f)
        {
            slack = 0f;
        }

        // Example: strip 100..900 on a 1080 screen with slack 4 gives top 100, bottom min(900,
        // 1072) + 4 = 904; a 700 board fits, an 805 board does not.
        var top = Math.Max(0f, strip.Top);
        var bottom = Math.Min(strip.Bottom, screenHeight - BottomMargin) + slack;
        // The negated comparison also rejects a NaN bottom.
        if (!(bottom > top) || top + height > bottom)
        {
            return false;
        }

        var x = (screenWidth - width) * 0.5f
                + (float.IsFinite(offsetX) ? offsetX : 0f);
        // Bottom-aligned placement never rises above the strip top.
        rect = bottomAligned
            ? new LayoutRect(x, Math.Max(top, bottom - height), width, height)
            : new LayoutRect(x, top, width, height);
        return true;
    }

    // Gap kept between the board bottom and the measured button top.
    public const float ButtonClearance = 6f;

    // Shift a placed rect up only while its bottom is below the usable bottom.
    // Returns false on an unsized rect (nothing placed or size not settled →
    // nothing to hold). Preserves width, height and left alignment exactly.
    public static bool TryHold(
        BoardStrip strip,
        LayoutRect placed,
        float screenHeight,
        out LayoutRect rect,
        float topBound = float.NaN)
    {
        rect = placed;

        // The negated comparisons also treat NaN sizes as unsized.
        if (!(placed.Width > 0f) || !(placed.Height > 0f))
        {
            return false;
        }

        if (!float.IsFinite(screenHeight) || screenHeight <= 0f)
        {
            return false;
        }

        // Without a measured button there is nothing to clear, so the placed rect stands and the
        // call still succeeds.
        if (!strip.ButtonMeasured || !float.IsFinite(strip.ButtonTop))
        {
            return true;
        }

        // Example: button at 1000 on a 1080 screen gives limit min(994, 1072) = 994.
        var limit = Math.Min(strip.ButtonTop - ButtonClearance, screenHeight - BottomMargin);
        if (!float.IsFinite(limit))
        {
            return true;
        }

        if (placed.Bottom <= limit)
        {
            return true;
        }

        // Keep the whole card above the button, but never above topBound.
        var heldY = Math.Max(0f, limit - placed.Height);
        if (float.IsFinite(topBound))
        {
            heldY = Math.Max(heldY, Math.Max(0f, topBound));
        }

        // Only Y changes; X, width and height are kept.
        rect = new LayoutRect(placed.X, heldY, placed.Width, placed.Height);
        return true;
    }

    // True while a held board still ends above the usable bottom: the screen
    // minus its margin, the measured strip bottom and the current button
    // clearance, each widened by `slack`.
    public static bool HeldGridFits(
        BoardStrip measured,
        BoardStrip current,
        LayoutRect held,
        float height,
        float screenHeight,
        float slack = 0f)
    {
        // Height is passed separately from held so a board that grew after holding can be
        // rechecked.
        if (!float.IsFinite(held.Y) || !float.IsFinite(height) || height <= 0f)
        {
            return false;
        }

        if (!float.IsFinite(screenHeight) || screenHeight <= 0f)
        {
            return false;
        }

        if (!float.IsFinite(slack) || slack < 0f)
        {
            slack = 0f;
        }

        var heldBottom = held.Y + height;
        var usable = screenHeight - BottomMargin;
        // A zero or negative measured bottom is treated as unmeasured.
        if (float.IsFinite(measured.Bottom) && measured.Bottom > 0f)
        {
            usable = Math.Min(usable, measured.Bottom + slack);
        }

        if (current.ButtonMeasured && float.IsFinite(current.ButtonTop))
        {
            usable = Math.Min(usable, current.ButtonTop - ButtonClearance + slack);
        }

        return heldBottom <= usable;
    }
}
