namespace SelroTra.GTFOCombatPanel;

using System;

/// <summary>
/// When the sample runs, and the budget for trying.
/// <para>
/// Before the first attempt, the sample is always due. After a measured reading, the next
/// one is due SettleInterval later. After a failed attempt, the wait starts at
/// FirstRetryDelay and doubles with each further failure, up to MaximumRetryDelay.
/// </para>
/// <para>
/// After Budget failures the policy gives up. It then only watches, every WatchInterval,
/// and a watch that measures something restarts it.
/// </para>
/// </summary>
public sealed class AnchorSamplePolicy
{
    /// <summary>
    /// The number of failed attempts before the policy gives up.
    /// </summary>
    public const int Budget = 12;

    /// <summary>
    /// The wait after a measured reading.
    /// </summary>
    public const float SettleInterval = 0.25f;

    /// <summary>
    /// The wait after the first failure. Each failure after it doubles the wait,
    /// up to MaximumRetryDelay.
    /// </summary>
    public const float FirstRetryDelay = 0.5f;
    public const float MaximumRetryDelay = 4f;

    /// <summary>
    /// The wait between watches once the policy has given up.
    /// </summary>
    public const float WatchInterval = 2f;
    /// <summary>
    /// Counts failed watches. Restart does not clear it.
    /// </summary>
    public int Watches { get; private set; }

    public int Attempts { get; private set; }
    public int Failures { get; private set; }
    public bool Abandoned { get; private set; }
    public AnchorSampleFailure LastFailure { get; private set; }
    public float Waited { get; private set; }
    public int Lines { get; private set; }

    private float _nextWatch;

    /// <summary>
    /// The largest number of doublings applied to the retry delay.
    /// </summary>
    private const int MaximumDoublings = 8;

    /// <summary>
    /// The time from which the next attempt is due.
    /// </summary>
    private float _nextAttempt;

    private bool _attempted;

    private AnchorSampleFailure _lastPrintedFailure;

    /// <summary>
    /// The wait before the next attempt: SettleInterval after a reading, and after a
    /// failure FirstRetryDelay grown by doubling and capped at MaximumRetryDelay.
    /// </summary>
    public static float DelayAfter(int failures)
    {
        // Zero failures means the last attempt measured.
        if (failures <= 0)
            return SettleInterval;
        // Failures 1, 2, 3, 4 give 0.5, 1, 2 and 4 seconds. From 5 on, the 4-second cap holds. The
        // shift is capped at 8, so Pow stays small (0.5 × 256 = 128) before Min.
        int shift = failures - 1;
        if (shift > MaximumDoublings)
            shift = MaximumDoublings;
        float delay = FirstRetryDelay * (float)Math.Pow(2, shift);
        return float.IsFinite(delay) ? Math.Min(MaximumRetryDelay, delay) : MaximumRetryDelay;
    }

    public bool Due(float now)
    {
        // Once abandoned, Due consumes the watch: WatchDue moves the next watch forward, so a true
        // answer must be acted on.
        if (Abandoned)
            return WatchDue(now);
        // The first attempt is due whatever now is, even when not finite.
        if (!_attempted)
            return true;
        // After the first attempt a non-finite time is never due.
        if (!float.IsFinite(now))
            return false;
        return now >= _nextAttempt;
    }

    /// <summary>
    /// Whether a watch is due once the policy has given up. A due watch schedules the
    /// next one WatchInterval later.
    /// </summary>
    public bool WatchDue(float now)
    {
        if (!Abandoned)
            return false;
        if (!float.IsFinite(now))
            return false;
        if (now < _nextWatch)
            return false;
        _nextWatch = now + WatchInterval;
        return true;
    }

    /// <summary>
    /// Whether an attempt has not been reported yet.
    /// </summary>
    public bool DueToReport
    {
        get { return !Abandoned && Attempts > Lines; }
    }

    /// <summary>
    /// Whether the last failure's reason differs from the last one reported.
    /// </summary>
    public bool FreshWarning
    {
        // Abandoned suppresses warnings, as it suppresses reports.
        get { return !Abandoned && Attempts > 0 && LastFailure != _lastPrintedFailure; }
    }

    public void Reported()
    {
        if (Abandoned)
            return;
        if (Attempts > Lines)
            Lines = Attempts;
        _lastPrintedFailure = LastFailure;
    }

    /// <summary>
    /// Counts an attempt. If the due time has already passed, it is moved up to now.
    /// </summary>
    public void Began(float now)
    {
        if (Abandoned)
            return;
        Attempts++;
        _attempted = true;
        if ( float.IsFinite( now ) && float.IsFinite( _nextAttempt ) && now > _nextAttempt )
            _nextAttempt = now;
    }

    /// <summary>
    /// Runs one measurement, and turns an exception it throws into a failed sample. Once
    /// the policy has given up, the measurement counts as a watch: a measured reading
    /// restarts the policy, and a miss is only counted.
    /// </summary>
    public AnchorSample Attempt(float now, Func<AnchorSample> sample, out bool gaveUp)
    {
        gaveUp = false;
        // Captured before the sample runs, so a watch that measures still restarts the policy
        // below.
        bool rewatching = Abandoned;
        if (rewatching)
            Started(now);
        else
            Began(now);

        AnchorSample result;
        try
        {
            // A missing delegate counts as an Unmeasurable failure.
            result = sample != null ? sample() : AnchorSample.Missing(AnchorSampleFailure.Unmeasurable);
        }
        catch (Exception e)
        {
            result = AnchorSample.Thrown(e != null ? e.Message : null);
        }

        if (result.Measured)
        {
            // Restart leaves no attempt counted, so the next Due answers true at once despite the
            // settle time Measured sets.
            if (rewatching)
                Restart();
            Measured(now);
            return result;
        }

        if (rewatching)
        {
            // A failed watch changes no failure count or schedule. Started already set the next
            // watch.
            Watches++;
            return result;
        }

        // A sample with no failure reason that did not measure is recorded as Unmeasurable, so
        // LastFailure is never None after a failure.
        AnchorSampleFailure reason = result.Failure == AnchorSampleFailure.None ? AnchorSampleFailure.Unmeasurable : result.Failure;
        gaveUp = Failed(now, reason);
        return new AnchorSample(result.Rect, reason, result.Error, result.Source);
    }

    private void Started(float now)
    {
        // A non-finite time pushes the next watch to infinity, so no watch comes due until
        // Restart.
        _nextWatch = float.IsFinite(now) ? now + WatchInterval : float.PositiveInfinity;
    }

    /// <summary>
    /// A reading is settled, and the next one is due SettleInterval later.
    /// </summary>
    public void Measured(float now)
    {
        Failures = 0;
        LastFailure = AnchorSampleFailure.None;
        _nextAttempt = float.IsFinite(now) ? now + SettleInterval : float.PositiveInfinity;
    }

    public bool Failed(float now, AnchorSampleFailure reason)
    {
        // Once abandoned, further failures are not counted.
        if (Abandoned)
            return true;

        Failures++;
        LastFailure = reason == AnchorSampleFailure.None ? AnchorSampleFailure.Unmeasurable : reason;
        float delay = DelayAfter(Failures);
        // Waited sums the delays before the budget runs out. After 11 failures it is 0.5 + 1 + 2 +
        // 8 × 4 = 35.5 seconds.
        if (Failures < Budget)
            Waited += delay;
        _nextAttempt = float.IsFinite(now) ? now + delay : float.PositiveInfinity;
        if (Failures < Budget)
            return false;

        // The twelfth failure gives up. Attempt passes the true result out as gaveUp.
        Abandoned = true;
        _nextWatch = float.IsFinite(now) ? now + WatchInterval : float.PositiveInfinity;
        return true;
    }

    public void Restart()
    {
        Attempts = 0;
        Failures = 0;
        Abandoned = false;
        LastFailure = AnchorSampleFailure.None;
        Waited = 0f;
        Lines = 0;
        _lastPrintedFailure = AnchorSampleFailure.None;
        // With _attempted false, the next Due answers true at once.
        _nextAttempt = 0f;
        _attempted = false;
        _nextWatch = 0f;
    }

    /// <summary>
    /// The failure reason in words.
    /// </summary>
    public static string Describe(AnchorSampleFailure reason)
    {
        switch (reason)
        {
            case AnchorSampleFailure.NoCamera:
                return "the HUD's own camera answered null";
            case AnchorSampleFailure.NoProjection:
                return "no camera that draws the icon could be shown to exist, and the element carries no RectTransform on a screen-space canvas from which its own rectangle could be computed either (its layer, its RectTransform, the canvas render mode and every candidate camera's culling mask were all read)";
            case AnchorSampleFailure.NoIcon:
                return "the flashlight icon had no renderer";
            case AnchorSampleFailure.Unmeasurable:
                return "the icon's bounds projected off screen (or could not be read), and the rectangle its own canvas laid out could not be projected into a usable window rectangle either - no camera to project it with, a projection that answered no usable rectangle, or a rectangle the window does not cover";
            default:
                return "no attempt was made";
        }
    }
}
