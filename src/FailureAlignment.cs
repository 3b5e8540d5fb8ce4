namespace SelroTra.GTFOCombatPanel;

// Failure-results alignment decided against the game's own painted geometry. The mission-failed
// message is drawn above the action buttons; the panel aligns below the message only when the
// strip between the message and the highest button still holds it.
public static class FailureAlignment
{
    // The message's lowest point is committed only when it lies on screen clear of the lower
    // margin and the strip between it and the button top fits. gap is the owning tier's own pixel
    // gap, used both for the strip and for the aligned top. Returns the aligned strip, running
    // from the aligned top to the strip's bottom, and whether it still fits.
    public static bool Resolve(
        bool messageMeasured,
        float messageBottom,
        float screenHeight,
        float offsetY,
        float gap,
        bool buttonMeasured,
        float buttonTop,
        out float alignedBottom,
        out ResultsSafeArea strip)
    {
        alignedBottom = float.NaN;
        strip = default;
        // Screen and gap are checked first, so no output is set for an unusable frame beyond the
        // defaults.
        if (!float.IsFinite(screenHeight) || screenHeight <= 0f ||
            !float.IsFinite(gap) || gap < 0f) return false;
        if (!messageMeasured || !float.IsFinite(messageBottom) || messageBottom < 0f ||
            messageBottom >= screenHeight - ResultsBounds.ScreenMargin) return false;
        // A button top at exactly screenHeight is allowed, while one at 0 is not.
        if (!buttonMeasured || !float.IsFinite(buttonTop) || buttonTop <= 0f ||
            buttonTop > screenHeight) return false;

        // alignedBottom is published even when the strip later fails to fit, so callers must use
        // the return value.
        alignedBottom = messageBottom;
        // The strip fit is checked against the raw message bottom before the offset and gap move
        // the top.
        strip = ResultsRegion.Resolve(true, messageBottom, true, buttonTop, screenHeight, gap);
        if (!strip.Fits) return false;

        float alignedTop = ResultsPlacement.Top(messageBottom, offsetY, gap);
        // Keeps the strip's bottom but replaces its top, so fitting is rechecked after the shift.
        strip = new ResultsSafeArea(alignedTop, strip.Bottom);
        return strip.Fits;
    }

    // Names the source the alignment measured from, for logging.
    public static string Source(bool messageMeasured, float messageBottom, float screenHeight)
    {
        // Mirrors the message checks in Resolve so the logged source agrees with what was
        // measured.
        if (!messageMeasured || !float.IsFinite(messageBottom) || !float.IsFinite(screenHeight) ||
            !(messageBottom >= 0f) || !(messageBottom < screenHeight - ResultsBounds.ScreenMargin)) return "none";

        return "mission-failed-text";
    }
}
