/*
 * Decides when to take the next screen measurement of an anchor rectangle and how long to back off
 * after failures. Each measurement is an immutable sample holding a rectangle, a failure reason
 * and optional error text. Attempt drives one cycle: Began counts the try, the caller's delegate
 * is run, thrown exceptions become Unmeasurable samples, and the outcome goes to Measured or
 * Failed. Measured and Failed set the next due time that Due checks. After twelve consecutive
 * failures the policy is abandoned and stays inert until Restart returns it to the state where Due
 * answers true at once.
 */
using System;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// Immutable result of one measurement: a rectangle, a failure reason, and exception text when
    /// sampling threw.
    /// </summary>
    public readonly struct AnchorSample
    {
        public readonly LayoutRect Rect;
        public readonly AnchorSampleFailure Failure;
        public readonly string Error;

        public AnchorSample(LayoutRect rect, AnchorSampleFailure failure, string error = null)
        {
            Rect = rect;
            Failure = failure;
            Error = error;
        }

        public static AnchorSample Of(LayoutRect rect)
        {
            return new AnchorSample(rect, AnchorSampleFailure.None);
        }

        public static AnchorSample Missing(AnchorSampleFailure failure)
        {
            return new AnchorSample(default, failure);
        }

        public static AnchorSample Thrown(string error)
        {
            return new AnchorSample(default, AnchorSampleFailure.Unmeasurable, error);
        }

        /// <summary>
        /// A sample counts only when no failure is recorded and both sides are positive, so a None
        /// sample with an empty rectangle is still unmeasured and Attempt reclassifies it as
        /// Unmeasurable.
        /// </summary>
        public bool Measured => Failure == AnchorSampleFailure.None && Rect.Width > 0f && Rect.Height > 0f;
    }

    public sealed class AnchorSamplePolicy
    {
        /// <summary>
        /// A successful measurement resets the failure count, so only consecutive failures use up
        /// this budget.
        /// </summary>
        public const int Budget = 12;
        public const float SettleInterval = 0.25f;
        public const float FirstRetryDelay = 0.5f;
        public const float MaximumRetryDelay = 4f;
        /// <summary>
        /// Caps the exponent passed to Math.Pow; the result is clamped to MaximumRetryDelay anyway,
        /// e.g. 0.5 * 2^8 = 128 becomes 4.
        /// </summary>
        private const int MaximumDoublings = 8;

        /// <summary>
        /// Time at which Due next answers true; positive infinity parks the policy until Measured
        /// or Failed gets a finite time, or until Restart.
        /// </summary>
        private float _nextAttempt;
        /// <summary>
        /// False until the first Began, so Due answers true at once whatever the clock says.
        /// </summary>
        private bool _attempted;

        public int Attempts { get; private set; }

        public int Failures { get; private set; }

        public bool Abandoned { get; private set; }

        public AnchorSampleFailure LastFailure { get; private set; }

        public float Waited { get; private set; }

        /// <summary>
        /// With 0 failures this is the settle interval 0.25; otherwise it is 0.5 doubled per extra
        /// failure and capped at 4, so 1 failure gives 0.5, 2 give 1, 3 give 2, and 4 or more give
        /// 4.
        /// </summary>
        public static float DelayAfter(int failures)
        {
            if (failures <= 0)
            {
                return SettleInterval;
            }

            int doublings = failures - 1;
            if (doublings > MaximumDoublings)
            {
                doublings = MaximumDoublings;
            }

            float delay = FirstRetryDelay * (float)Math.Pow(2d, doublings);
            if (!float.IsFinite(delay))
            {
                return MaximumRetryDelay;
            }

            return delay < MaximumRetryDelay ? delay : MaximumRetryDelay;
        }

        public bool Due(float now)
        {
            if (Abandoned)
            {
                return false;
            }

            if (!_attempted)
            {
                return true;
            }

            // After the first attempt a non-finite clock never counts as due.
            if (!float.IsFinite(now))
            {
                return false;
            }

            return now >= _nextAttempt;
        }

        public void Began(float now)
        {
            if (Abandoned)
            {
                return;
            }

            Attempts++;
            _attempted = true;
            // Pulls a lagging due time up to the current time; an infinite due time is left alone,
            // so a parked policy stays parked.
            if (float.IsFinite(now) && float.IsFinite(_nextAttempt) && now > _nextAttempt)
            {
                _nextAttempt = now;
            }
        }

        /// <summary>
        /// Runs one sample and records its outcome; gaveUp is true when the budget is used up on
        /// this call. Once abandoned, it returns a None sample without counting an attempt.
        /// </summary>
        public AnchorSample Attempt(float now, Func<AnchorSample> sample, out bool gaveUp)
        {
            gaveUp = false;
            if (Abandoned)
            {
                return AnchorSample.Missing(AnchorSampleFailure.None);
            }

            Began(now);
            AnchorSample result;
            try
            {
                // A null delegate counts as Unmeasurable, and an exception becomes a Thrown sample
                // carrying its message, so sampling errors do not leave this method.
                result = sample != null ? sample() : AnchorSample.Missing(AnchorSampleFailure.Unmeasurable);
            }
            catch (Exception ex)
            {
                result = AnchorSample.Thrown(ex?.Message);
            }

            if (result.Measured)
            {
                Measured(now);
                return result;
            }

            // On this path the returned sample always has a non-None failure and keeps the raw
            // Rect and Error.
            AnchorSampleFailure reason = result.Failure == AnchorSampleFailure.None ? AnchorSampleFailure.Unmeasurable : result.Failure;
            gaveUp = Failed(now, reason);
            return new AnchorSample(result.Rect, reason, result.Error);
        }

        /// <summary>
        /// Clears the consecutive failures and schedules the next sample one settle interval later;
        /// Attempts and Waited are kept.
        /// </summary>
        public void Measured(float now)
        {
            Failures = 0;
            LastFailure = AnchorSampleFailure.None;
            _nextAttempt = float.IsFinite(now) ? now + SettleInterval : float.PositiveInfinity;
        }

        /// <summary>
        /// Waited adds up the scheduled delays: twelve straight failures give 0.5 + 1 + 2 + 9 × 4 =
        /// 39.5 before the policy is abandoned.
        /// </summary>
        public bool Failed(float now, AnchorSampleFailure reason)
        {
            if (Abandoned)
            {
                return true;
            }

            Failures++;
            LastFailure = reason == AnchorSampleFailure.None ? AnchorSampleFailure.Unmeasurable : reason;
            float delay = DelayAfter(Failures);
            Waited += delay;
            _nextAttempt = float.IsFinite(now) ? now + delay : float.PositiveInfinity;
            if (Failures < Budget)
            {
                return false;
            }

            Abandoned = true;
            return true;
        }

        public void Restart()
        {
            Attempts = 0;
            Failures = 0;
            Abandoned = false;
            LastFailure = AnchorSampleFailure.None;
            Waited = 0f;
            _nextAttempt = 0f;
            _attempted = false;
        }

        /// <summary>
        /// None and any reason not listed fall to the default text.
        /// </summary>
        public static string Describe(AnchorSampleFailure reason)
        {
            switch (reason)
            {
                case AnchorSampleFailure.NoCamera:
                    return "the HUD's own camera answered null";
                case AnchorSampleFailure.NoIcon:
                    return "the flashlight icon had no renderer";
                case AnchorSampleFailure.Unmeasurable:
                    return "the icon's bounds projected off screen";
                default:
                    return "no attempt was made";
            }
        }
    }
}
