using System;

namespace SelroTra.GTFOCombatPanel;

// Whether an observed reveal is enough to let the placement read the page's
// geometry.
//
// Deliberately free of native objects: the policy sees counts only.
public static class ResultRevealStatePolicy {
    // How many observations without any reveal target are made before the reveal
    // is recorded as unobservable.
    public const int UnobservableObservations = 40;

    public static RevealObservation Observe(bool revealFinished, int required, int count,
        int completed, int inFlight, bool mayStillComplete, bool settled,
        int observationsWithoutTargets) {
        // A finished reveal wins over every count.
        if (revealFinished) return RevealObservation.Finished;

        // With nothing required, the first 40 observations read as not started, and after that as
        // unobservable.
        if (required <= 0) {
            return observationsWithoutTargets < UnobservableObservations
                ? RevealObservation.NotStarted
                : RevealObservation.Unobservable;
        }

        // A reveal that can no longer complete and has nothing in flight is reported as finished,
        // so the gate stops waiting on it.
        if (!mayStillComplete && inFlight <= 0) return RevealObservation.Finished;
        // Without a batch count the completed count cannot be compared; only
        // routines still in flight keep the reveal running.
        if (count <= 0) {
            return inFlight > 0 ? RevealObservation.Running : RevealObservation.Finished;
        }
        // A reveal counts as finished only when nothing is in flight, the counts have settled, and
        // completed has reached count.
        if (inFlight > 0 || !settled) return RevealObservation.Running;
        if (completed < count) return RevealObservation.Running;
        return RevealObservation.Finished;
    }

    public static bool Answered(RevealObservation state) =>
        state == RevealObservation.Finished;

    // True only when the gate may stop waiting: either the reveal was watched to the end,
    // or its observation window ended with nothing applicable to observe.
    public static bool Bounded(RevealObservation state) =>
        state == RevealObservation.Finished || state == RevealObservation.Unobservable;

    public static string Name(RevealObservation state) => state switch {
        RevealObservation.Finished => "finished",
        RevealObservation.Running => "running",
        RevealObservation.Unobservable => "unobservable",
        _ => "not-started",
    };
}

// The reveal's own clock: how long its ledger has gone without changing.
public sealed class RevealProgressClock {
    public const float BlinksPerReveal = 6f;
    public const float StallFactor = 2f;
    public const float AssumeBlinkSeconds = 0.5f;
    public const float MinimumStallSeconds = 3f;
    public const float MaximumStallSeconds = 30f;

    private float _lastProgress = float.NaN;
    private int _completed = -1;
    private int _inFlight = -1;
    private int _scheduled = -1;

    // The duration of one blink is clamped because it is a number the game reports:
    // zero or negative falls back to the assumed blink, and the bound stays in [3, 30].
    public static float LimitFor(float blinkDurationSeconds) {
        // A blink of 0.5 s gives 0.5 × 6 × 2 = 6 s. A blink of 0.2 s gives 2.4 s, which is raised
        // to 3 s. A blink of 3 s gives 36 s, which is capped at 30 s. NaN or 0 falls back to the
        // assumed blink, giving 6 s.
        float blink = float.IsFinite(blinkDurationSeconds) && blinkDurationSeconds > 0f
            ? blinkDurationSeconds : AssumeBlinkSeconds;
        float limit = blink * BlinksPerReveal * StallFactor;
        if (limit < MinimumStallSeconds) limit = MinimumStallSeconds;
        if (limit > MaximumStallSeconds) limit = MaximumStallSeconds;
        return limit;
    }

    // Records what the reveal has done since the last look and says whether that was progress.
    // Anything that changed the ledger's counts is progress.
    public bool Observe(float now, int completed, int inFlight, int scheduled) {
        // The first observation after construction or Forget always counts as progress, and that
        // starts the clock.
        bool progress = !float.IsFinite(_lastProgress) || completed != _completed ||
            inFlight != _inFlight || scheduled != _scheduled;
        if (progress) _lastProgress = now;
        _completed = completed;
        _inFlight = inFlight;
        _scheduled = scheduled;
        return progress;
    }

    // The clock starts again for a new attempt.
    public void Forget() {
        _lastProgress = float.NaN;
        _completed = _inFlight = _scheduled = -1;
    }

    public float StalledSeconds(float now) {
        if (!float.IsFinite(_lastProgress) || !float.IsFinite(now)) return 0f;
        return Math.Max(0f, now - _lastProgress);
    }

    // True once the reveal has gone at least the bound without changing anything it is
    // reported by.
    public bool Exhausted(float now, float limit) {
        if (!float.IsFinite(_lastProgress) || !float.IsFinite(now)) return false;
        // A limit that is not positive falls back to 3 s.
        float bound = limit > 0f ? limit : MinimumStallSeconds;
        return StalledSeconds(now) >= bound;
    }
}

// The whole settlement decision, with nothing behind it but the evidence the gates
// gathered.
//
// A page whose reveal stopped moving is answered once the reveal has stalled; a page
// whose geometry has not stopped moving is refused up to its own budget and answered
// as given after that. The two spend different budgets.
public static class ResultSettlementGate {
    public readonly struct Decision {
        public readonly bool MayFailOpen;
        public readonly Answer Why;
        public Decision(bool mayFailOpen, Answer why) {
            MayFailOpen = mayFailOpen;
            Why = why;
        }

        public bool RevealHeld => Why == Answer.RevealPending ||
            Why == Answer.RevealUnobservable;
        // True when the answer was taken off a reveal that stalled rather than finished.
        public bool Unobservable => Why == Answer.RevealUnobservable;
    }

    public enum Answer {
        Forced,
        RevealImpossible,
        RevealPending,
        RevealUnobservable,
        NoFinalGeometry,
        Settled,
        GivenUp,
        FinalPending,
    }

    public static Decision Decide(bool forced, bool revealEnforced, bool revealFinished,
        bool revealImpossible, int revealCount, int revealWaitFrames,
        bool everMeasurable, bool finalMeasurable, bool finalSettled, int finalWaitFrames) {
        // In this overload a stall means the reveal has waited 180 frames or more, and nothing is
        // treated as in flight.
        return Decide(forced, revealEnforced, revealFinished, revealImpossible, 0,
            revealCount, revealWaitFrames >= ResultFinalPolicy.MaximumWaitFrames,
            everMeasurable, finalMeasurable, finalSettled, finalWaitFrames);
    }

    // A reveal that can never complete and has nothing in flight is not waited for; a
    // reveal that stalled is answered as unobservable; otherwise the geometry budget decides.
    public static Decision Decide(bool forced, bool revealEnforced, bool revealFinished,
        bool revealImpossible, int revealInFlight, int revealCount, bool revealStalled,
        bool everMeasurable, bool finalMeasurable, bool finalSettled,
        int finalWaitFrames) {
        // Order matters here. Forcing beats everything, reveal rules apply only when enforced, and
        // the geometry budget is consulted last.
        if (forced) return new Decision(true, Answer.Forced);
        if (revealEnforced) {
            // An impossible reveal is released only once nothing is in flight, since a routine
            // still running may yet report.
            if (revealImpossible && revealInFlight <= 0) {
                return new Decision(true, Answer.RevealImpossible);
            }
            if (!revealFinished) {
                if (revealStalled) return new Decision(true, Answer.RevealUnobservable);
                return new Decision(false, Answer.RevealPending);
            }
        }
        // Forcing is already handled above, so false is passed here.
        if (!ResultFinalPolicy.FailOpenAllowed(everMeasurable, finalMeasurable, finalSettled,
            false, finalWaitFrames)) {
            return new Decision(false, Answer.FinalPending);
        }
        if (!everMeasurable) return new Decision(true, Answer.NoFinalGeometry);
        return new Decision(true, finalSettled ? Answer.Settled : Answer.GivenUp);
    }

    public static string Why(Answer answer, int completed, int count, int inFlight,
        float stalledSeconds, float limitSeconds) {
        string waited = "no progress for " +
            (float.IsFinite(stalledSeconds) ? stalledSeconds.ToString("0.0") : "unmeasured") +
            "s of " +
            (float.IsFinite(limitSeconds) ? limitSeconds.ToString("0.0") : "unmeasured") + "s";
        if (answer != Answer.RevealUnobservable) {
            return "the page's own sector BlinkIn reveal has not finished (completed=" +
                completed + "/" + count + ", " + waited + "), so the fail-open band may not " +
                "answer either: the refusal budget answers the page's geometry, never its " +
                "reveal, and a board drawn at a container edge the reveal has not reached is " +
                "the board that is re-measured 39 px lower a moment later";
        }

        // With no batch count the reveal was never observed. Otherwise the wording depends on
        // whether routines are still in flight.
        string watched = count <= 0
            ? "was never observed on this visit"
            : RevealShapeInFlight(inFlight)
                ? "is still running " + inFlight + " routine(s) that have not reported"
                : "can no longer complete";
        return "the page's own sector BlinkIn reveal " + watched + " (completed=" +
            completed + "/" + count + ", inFlight=" + inFlight + ", " + waited +
            "), so the board is drawn from the fail-open band - a reveal-unobservable " +
            "fail-open, not a settled page and not a finished animation: every control the " +
            "page measures is still stepped around and the page is measured again";
    }

    private static bool RevealShapeInFlight(int inFlight) => inFlight > 0;

    // Wait-frames wording for the callers that count frames instead of seconds.
    public static string Why(Answer answer, int completed, int count, int waitFrames,
        int inFlight = 0) {
        if (answer != Answer.RevealUnobservable) {
            return "the page's own sector BlinkIn reveal has not finished (completed=" +
                completed + "/" + count + ", waited=" + waitFrames + " of " +
                ResultFinalPolicy.MaximumWaitFrames + " frames), so the fail-open band " +
                "may not answer either: the refusal budget answers the page's geometry, " +
                "never its reveal, and a board drawn at a container edge the reveal has " +
                "not reached is the board that is re-measured 39 px lower a moment later";
        }
        if (count > 0) {
            return "the page's own sector BlinkIn reveal can no longer complete and its " +
                "routines are still in flight (completed=" + completed + "/" + count +
                ", inFlight=" + inFlight + ", waited=" + waitFrames + " of " +
                ResultFinalPolicy.MaximumWaitFrames + " frames), so the board is drawn " +
                "from the fail-open band - a reveal-unobservable fail-open, not a settled " +
                "page and not a finished animation";
        }
        return "the page's own sector BlinkIn reveal was never observed on this visit " +
            "(completed=" + completed + "/" + count + ", waited=" + waitFrames + " of " +
            ResultFinalPolicy.MaximumWaitFrames + " frames), so the board is drawn from " +
            "the fail-open band - a reveal-unobservable fail-open, not a settled page: " +
            "nothing in this window proves the completion section stopped changing";
    }
}
