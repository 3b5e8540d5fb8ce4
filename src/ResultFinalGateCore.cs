using System;

namespace SelroTra.GTFOCombatPanel;

// Two geometry reads of the same extent from consecutive frames must agree
// before the board is placed against that extent. A frame that has not finished
// moving is not evidence the move is over.
public sealed class ResultFinalGate {
    public const float TolerancePixels = 1f;
    public const int RequiredSamples = 2;

    private float _top = float.NaN;
    private float _bottom = float.NaN;
    private int _samples;

    public int Samples => _samples;
    public bool Ready => _samples >= RequiredSamples;
    public float Top => _top;
    public float Bottom => _bottom;

    // Records one read and reports whether the same extent has now been read
    // twice in a row. A change, or an unmeasurable read, starts the count again.
    public bool Observe(float top, float bottom) {
        // A non-finite read, or one with no height (bottom at or above top), resets the count
        // rather than being counted.
        if (!float.IsFinite(top) || !float.IsFinite(bottom) || bottom <= top) {
            Forget();
            return false;
        }

        // Each read is compared with the previous read, not the first. Drift of up to 1 px per
        // frame therefore keeps the count going.
        bool same = _samples > 0 &&
            Math.Abs(top - _top) <= TolerancePixels &&
            Math.Abs(bottom - _bottom) <= TolerancePixels;
        // The first read counts as 1. Reads of 100/500 then 100.5/500.8 make Ready true on the
        // second read.
        _samples = same ? _samples + 1 : 1;
        _top = top;
        _bottom = bottom;
        return Ready;
    }

    public void Forget() {
        _samples = 0;
        _top = float.NaN;
        _bottom = float.NaN;
    }
}

// When the final geometry is trusted enough to retire the refusal fallback.
public static class ResultFinalPolicy {
    // How long the measured path waits for the page's geometry to settle before
    // handing over to the fail-open band.
    public const int MaximumWaitFrames = 180;

    // If a page has never been measured at all, refusing the final answer would
    // only ever spend the whole wait before the fail-open band takes over.
    public static bool FailOpenAllowed(bool everMeasurable, bool finalMeasurable,
        bool finalSettled, bool forced, int waitedFrames) {
        // A page never measured may fail open at once. A measured page must settle first, or run
        // out its wait.
        return forced || !everMeasurable || finalSettled ||
            GivenUp(everMeasurable, finalSettled, forced, waitedFrames);
    }

    // A page that keeps handing off unsettled geometry must not hold the board hidden
    // forever. After the allotted frames the final answer stops being refused.
    public static bool GivenUp(bool everMeasurable, bool finalSettled, bool forced,
        int waitedFrames) {
        // The give-up applies only to a measured, unsettled page after 180 frames, which is 3 s at
        // 60 frames a second.
        return !forced && everMeasurable && !finalSettled &&
            waitedFrames >= MaximumWaitFrames;
    }

    // Why the board is still waiting, read this frame.
    public static string WhyWaiting(bool everMeasurable, bool finalMeasurable,
        bool finalSettled, float top, float bottom, float boardFloor, int waitedFrames) {
        if (!everMeasurable)
            return "this page has never handed over its final geometry, so the " +
                "fail-open band answers instead";
        if (!finalMeasurable)
            return "this page measured its final geometry earlier and could not this " +
                "frame (last top=" + Fix(top) + ", bottom=" + Fix(bottom) + ", waited=" +
                waitedFrames + " of " + MaximumWaitFrames + " frames); a dropped read is " +
                "not taken as a page with no geometry, so the board is not placed against " +
                "the screen";
        if (!finalSettled)
            return "the page's final geometry is readable but has not read the same " +
                "twice yet (top=" + Fix(top) + ", bottom=" + Fix(bottom) + ", waited=" +
                waitedFrames + " of " + MaximumWaitFrames + " frames), so the board is " +
                "not shown at an edge that is still moving";
        return "the final geometry is settled (top=" + Fix(top) + ", bottom=" +
            Fix(bottom) + ", boardFloor=" + Fix(boardFloor) + "px)";
    }

    public static string WhyGivenUp(float top, float bottom, int waitedFrames,
        bool readableThisFrame = true) {
        return (readableThisFrame
            ? "the page's final geometry stayed readable but never read the same twice within "
            : "the page's final geometry stopped answering after it had been measured, and did not come back within ") +
            MaximumWaitFrames + " frames (last top=" + Fix(top) +
            ", bottom=" + Fix(bottom) + ", waited=" + waitedFrames + "), so the board is " +
            "placed from the screen's own band instead - this is a bounded give-up, not a " +
            "settled page";
    }

    private static string Fix(float value) {
        return float.IsFinite(value)
            ? value.ToString("0")
            : "unmeasurable";
    }
}

// Whether the page's own reveal has finished, before its geometry is read at all.
public static class ResultRevealGate {
    public static bool BlocksPlacement(bool revealFinished, bool mayStillComplete,
        bool forced) {
        return BlocksPlacement(revealFinished, mayStillComplete, 0, forced);
    }

    public static bool BlocksPlacement(bool revealFinished, bool mayStillComplete,
        int inFlight, bool forced) {
        // Forcing always wins. Otherwise placement is blocked only while the reveal is unfinished
        // and could still complete or has routines in flight.
        return !forced && !revealFinished && (mayStillComplete || inFlight > 0);
    }

    public static string Why(int completed, int count, int names, int artwork,
        int inFlight = 0) {
        return "the page's own sector BlinkIn reveal has not finished (completed=" +
            completed + "/" + count + ", names=" + names + ", artwork=" + artwork +
            ", inFlight=" + inFlight +
            "), so the completion section is still being switched on; the board is not " +
            "placed against a section that is still arriving, and the native ledger itself " +
            "releases it - not a frame count, an alpha threshold or an empty scan. A ledger " +
            "that can no longer finish is answered once its own routines have ended, and F8 " +
            "never waits";
    }

    // The ledger has stopped being something to wait on: every scheduled slot has
    // either been answered or has nothing left that could answer it.
    public static string WhyReleased(int completed, int count, int aborted,
        int unscheduled, int inFlight = 0) {
        return "the page's own sector BlinkIn reveal can no longer complete (completed=" +
            completed + "/" + count + ", aborted=" + aborted + ", unscheduled=" +
            unscheduled + ", inFlight=" + inFlight +
            "), so the completion section is placed from the slots the page laid out and " +
            "never from pixels a reveal that ended did not draw; this is not a settled " +
            "reveal and not a timeout - a routine that ended is not a routine that is still " +
            "coming, and F8 is untouched";
    }
}
