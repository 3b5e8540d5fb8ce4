using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Pure policy for result-screen measurements that depend on native-root state.
/// </summary>
public static class ResultAnchorRecovery
{
    /// <summary>
    /// Retries are bounded. A screen whose real title can never be found must
    /// settle on its fallback rather than spinning a coroutine forever.
    /// </summary>
    public const int MaximumRecoveries = 1;

    /// <summary>
    /// Whether the frame may abandon its fallback decision and try again.
    /// </summary>
    public static bool ShouldRetry(int recoveries, bool placedOnFallback, bool anchorReadable)
        => placedOnFallback && anchorReadable
            && recoveries >= 0 && recoveries < MaximumRecoveries;

    /// <summary>
    /// Bounds the retry budget. A negative count clamps to zero rather than
    /// trusting a nonsensical value.
    /// </summary>
    public static int Record(int recoveries)
        => recoveries < 0
            ? 0
            : (recoveries < MaximumRecoveries ? recoveries + 1 : recoveries);

    /// <summary>
    /// The anchor fallback is latched only by the first decision, and only
    /// while the control strip has not been measured.
    /// </summary>
    public static bool LatchFallback(int recoveries, bool stripMeasured)
        => !stripMeasured && recoveries == 0;

    /// <summary>
    /// Whether a provisional fallback placement should be re-sought.
    ///
    /// It is sought when the control strip can be offered again and its
    /// footer has either been measured or been proven absent.
    /// </summary>
    public static bool Recovered(bool stripOfferable, bool footerMeasured, bool noFooterProven)
        => stripOfferable && (footerMeasured || noFooterProven);
}

/// <summary>
/// Whether client-native leftovers block failure panel ownership.
/// </summary>
public sealed class FailureSequenceReadiness
{
    /// <summary>The lifecycle page whose sequence is being observed.</summary>
    public nint Page { get; private set; }

    /// <summary>Sequence instance sampled as finished for that page.</summary>
    public nint Sequence { get; private set; }

    /// <summary>True only when the sampled instance completed successfully.</summary>
    public bool Finished { get; private set; }

    /// <summary>
    /// Starts tracking a page. A fresh page clears any finish left by an
    /// earlier sequence.
    /// </summary>
    public void BeginPage(nint page)
    {
        // A new page drops any sequence and finish recorded for the previous page.
        Page = page;
        Sequence = IntPtr.Zero;
        Finished = false;
    }

    /// <summary>Clears evidence when no Results page is trackable.</summary>
    public void Forget()
    {
        // Chained assignment: both page and sequence become zero.
        Page = Sequence = IntPtr.Zero;
        Finished = false;
    }
}

/// <summary>
/// Selects the mission-failed text without changing its geometry path.
/// </summary>
public static class FailureTitleAnchorPolicy
{
    /// <summary>
    /// Ready, active mission text wins. Otherwise a client whose lobby is not
    /// visible may use the inactive mission title's measured layout once the
    /// failure sequence has finished; failing that, any measured mission title
    /// layout is used.
    /// </summary>
    public static FailureTitleAnchorKind Select(
        bool client,
        bool nativeLobbyVisible,
        bool missionPresent,
        bool missionActive,
        bool missionTextPresent,
        bool missionGeometryMeasured,
        bool failureSequenceFinished)
    {
        // The order is significant: active mission text overrides every other condition.
        if (missionPresent && missionActive && missionTextPresent)
            return FailureTitleAnchorKind.MissionFailed;

        // Every condition must hold. An inactive mission title is only usable on a client with no
        // visible lobby, after the sequence finished.
        if (client && !nativeLobbyVisible && !missionActive
            && missionPresent && missionTextPresent && missionGeometryMeasured
            && failureSequenceFinished)
            return FailureTitleAnchorKind.MissionTitleLayoutAfterSequence;

        // The last resort needs only measured geometry, not present text or a finished sequence.
        if (missionPresent && missionGeometryMeasured)
            return FailureTitleAnchorKind.MissionTitleLayout;

        return FailureTitleAnchorKind.None;
    }
}

/// <summary>
/// The failed title is placed against the settlement's fading transition
/// overlay.
///
/// A fixed count of frames cannot carry the decision, so the gate settles only
/// once the overlay reads opaque and its edge holds steady, and counts the
/// frames it missed.
/// </summary>
public sealed class ResultTitleGate
{
    /// <summary>Opaque enough to count as the overlay.</summary>
    public const float OpaqueAlpha = 0.99f;

    /// <summary>
    /// Faint enough to count as gone. Distinct from the opaque threshold: a
    /// reading between the two - still fading - does not count as opaque.
    /// </summary>
    public const float VisibleAlpha = 0.02f;

    /// <summary>Geometry within this span is unchanged, absorbing layout noise.</summary>
    public const float EdgeTolerance = 1f;
    /// <summary>
    /// Settling needs this frame's valid reading plus one earlier reading within EdgeTolerance,
    /// i.e. two agreeing frames in a row.
    /// </summary>
    public const int EdgeFrames = 2;

    /// <summary>
    /// _reading is cleared by any invalid frame. _anchor survives those frames, so Edge keeps the
    /// last good value and EdgeAge counts up from it.
    /// </summary>
    private float _reading = float.NaN;
    private float _anchor = float.NaN;
    private int _edgeSteady;
    private int _misses;
    private int _opaque;
    private int _anchorAge = -1;
    private int _syntheticFrame;
    private bool _settled;
    private int _sameFrameInvalidations;
    /// <summary>
    /// int.MinValue marks "no frame seen yet"; backward-frame checks skip it.
    /// </summary>
    private int _lastFrame = int.MinValue;

    public int Misses => _misses;

    /// <summary>Consecutive frames the overlay has read opaque.</summary>
    public int OpaqueFrames => _opaque;

    /// <summary>
    /// The edge of the latest valid reading, which the title is anchored to.
    /// NaN when there is none.
    /// </summary>
    public float Edge => _anchor;

    /// <summary>Frames since <see cref="Edge"/> was read; -1 before it.</summary>
    public int EdgeAge => _anchorAge;

    public int SameFrameInvalidations => _sameFrameInvalidations;

    public bool Observe(
        bool active,
        float alpha,
        bool measured,
        float edge)
        // Without a frame, each call counts as the next synthetic frame.
        => Observe(_syntheticFrame++, active, alpha, measured, edge);

    public bool Observe(
        int frame,
        bool active,
        float alpha,
        bool measured,
        float edge)
    {
        // Alpha is clamped to [0, 1]. NaN or infinity becomes NaN, which never counts as
        // registered.
        float clamped = float.IsFinite(alpha) ? Math.Min(1f, Math.Max(0f, alpha)) : float.NaN;
        bool registered = active && float.IsFinite(clamped) && clamped > VisibleAlpha;
        bool opaque = registered && clamped >= OpaqueAlpha;
        bool valid = registered && measured && float.IsFinite(edge);
        // A repeated call in an already observed frame never advances any counter. It can only
        // drop the settled state.
        if (frame == _lastFrame)
        {
            // A repeated observation in the same frame can only invalidate it.
            if (!opaque || !valid || (float.IsFinite(_reading) && Math.Abs(edge - _reading) > EdgeTolerance))
            {
                // Saturating increment, so the counter stops at int.MaxValue instead of wrapping.
                _sameFrameInvalidations = _sameFrameInvalidations == int.MaxValue
                    ? int.MaxValue : _sameFrameInvalidations + 1;
                _reading = float.NaN;
                _edgeSteady = 0;
                _opaque = 0;
                _settled = false;
            }

            return _settled;
        }

        // A frame number going backwards wipes all state through Forget, including Misses and
        // SameFrameInvalidations.
        if (_lastFrame != int.MinValue && frame < _lastFrame)
            Forget();

        _lastFrame = frame;

        // An inactive overlay clears the anchor as well, unlike an invalid reading on an active
        // one, which keeps it.
        if (!active)
        {
            _reading = _anchor = float.NaN;
            _edgeSteady = 0;
            _opaque = 0;
            _settled = false;
            _anchorAge = -1;
            _misses++;
            return false;
        }

        // Opacity counts consecutive opaque frames.
        _opaque = opaque ? _opaque + 1 : 0;

        // The edge streak counts consecutive valid readings within tolerance
        // of the previous one.
        bool edgeSteady = valid && float.IsFinite(_reading)
            && Math.Abs(edge - _reading) <= EdgeTolerance;
        // Any invalid reading breaks the edge streak, even if the next reading matches the old
        // one.
        _edgeSteady = valid ? (edgeSteady ? _edgeSteady + 1 : 0) : 0;

        if (valid)
        {
            // Each valid reading becomes the anchor and restarts its age.
            _reading = edge;
            _anchor = edge;
            _anchorAge = 0;
        }
        else
        {
            _reading = float.NaN;
            // Age only grows once an anchor exists; it stays -1 until then.
            if (_anchorAge >= 0)
                _anchorAge++;
        }

        // Example: opaque, valid edges of 100 then 100.5 on consecutive frames settle on the
        // second. 100 then 102 does not settle, because the difference exceeds tolerance.
        _settled = opaque && valid && _edgeSteady + 1 >= EdgeFrames;
        // Misses counts unsettled frames since the last settle and resets only on settling or
        // Forget.
        _misses = _settled ? 0 : _misses + 1;
        return _settled;
    }

    public void Forget()
    {
        _reading = _anchor = float.NaN;
        _edgeSteady = 0;
        _misses = 0;
        _anchorAge = -1;
        _opaque = 0;
        _lastFrame = int.MinValue;
        _syntheticFrame = 0;
        _settled = false;
        _sameFrameInvalidations = 0;
    }
}

/// <summary>
/// Waits for two finite observations of the same anchor geometry.
/// </summary>
public sealed class ResultEdgeGate
{
    public const float Tolerance = 1f;
    public const int SettleFrames = 2;
    /// <summary>
    /// Exhausted compares misses plus attempts against this. Attempts count every valid reading and
    /// are reset only by Forget, so settled readings use up the budget too.
    /// </summary>
    public const int SettleAttempts = 120;

    private float _edge = float.NaN;
    private int _steady;
    private int _attempts;
    private int _misses;
    private int _lastFrame = int.MinValue;
    private int _syntheticFrame;
    private bool _settled;

    public float Edge => _edge;
    public int Misses => _misses;
    public int Attempts => _attempts;

    /// <summary>Reports abandonment after bounded calls when geometry keeps yielding.</summary>
    public bool Exhausted => _misses + _attempts >= SettleAttempts;

    public bool Observe(bool measured, float edge)
        => Observe(_syntheticFrame++, measured, edge);

    public bool Observe(int frame, bool measured, float edge)
    {
        bool valid = measured && float.IsFinite(edge);
        if (frame == _lastFrame)
        {
            // A same-frame repeat only invalidates. Unlike ResultTitleGate, it also clears Edge
            // itself.
            if (!valid || (float.IsFinite(_edge) && Math.Abs(edge - _edge) > Tolerance))
            {
                _steady = 0;
                _edge = float.NaN;
                _settled = false;
            }

            return _settled;
        }

        if (_lastFrame != int.MinValue && frame < _lastFrame)
            Forget();

        _lastFrame = frame;

        if (!valid)
        {
            _steady = 0;
            _edge = float.NaN;
            _settled = false;
            // Saturating increment, so the counter never wraps.
            if (_misses < int.MaxValue) _misses++;
            return false;
        }

        // A valid reading clears misses, but attempts keep accumulating.
        _misses = 0;
        if (_attempts < int.MaxValue) _attempts++;
        bool stable = float.IsFinite(_edge) && Math.Abs(edge - _edge) <= Tolerance;
        _steady = stable ? _steady + 1 : 0;
        _edge = edge;
        // Settles on the second consecutive reading within Tolerance of the one before it.
        _settled = _steady + 1 >= SettleFrames;
        return _settled;
    }

    public void Forget()
    {
        _edge = float.NaN;
        _steady = 0;
        _attempts = 0;
        _misses = 0;
        _lastFrame = int.MinValue;
        _syntheticFrame = 0;
        _settled = false;
    }
}

/// <summary>
/// Waits for three finite no-footer observations.
/// </summary>
public sealed class ResultNoFooterGate
{
    public const int RequiredSamples = 3;

    private int _samples;
    private int _lastFrame = int.MinValue;

    public int Samples => _samples;
    public bool Ready => _samples >= RequiredSamples;

    public bool Observe(
        int frame,
        bool client,
        bool anchorSettled,
        bool nativeStateKnown,
        bool nativeFooterVisible,
        bool interactionScanComplete,
        int interactionCount,
        int unmeasurableCount = 0)
    {
        // Every condition must hold; any unmeasurable interaction blocks proof just as a counted
        // one does.
        bool valid = client && anchorSettled && nativeStateKnown && !nativeFooterVisible
            && interactionScanComplete && interactionCount == 0 && unmeasurableCount == 0;
        if (!valid)
        {
            Forget();
            // After an invalid observation the frame is recorded, so a valid call later in the
            // same frame returns Ready without adding a sample.
            _lastFrame = frame;
            return false;
        }

        // At most one sample per frame; three distinct valid frames are needed.
        if (frame == _lastFrame)
            return Ready;
        if (_lastFrame != int.MinValue && frame < _lastFrame)
            Forget();

        _lastFrame = frame;
        // Capped at RequiredSamples, so the count cannot overflow however long the state holds.
        if (_samples < RequiredSamples) _samples++;
        return Ready;
    }

    public void Forget()
    {
        _samples = 0;
        _lastFrame = int.MinValue;
    }
}

/// <summary>
/// Page-local evidence needed to prove that a Failed band has no controls.
/// </summary>
public readonly struct FailureBandEvidence
{
    public readonly ResultPageRole Role;
    public readonly bool ScanComplete;
    public readonly bool ParentCoverageComplete;
    public readonly int ActiveControls;
    public readonly int Unmeasurable;
    /// <summary>
    /// Only the failure policy reads this field.
    /// </summary>
    public readonly bool NativeFooterVisible;
    public readonly bool ButtonMeasured;
    public readonly bool OverlapsControls;
    public readonly ResultBoundSource BandTopSource;
    public readonly ResultBoundSource BandBottomSource;

    public FailureBandEvidence(
        ResultPageRole role,
        bool scanComplete,
        bool parentCoverageComplete,
        int activeControls,
        int unmeasurable,
        bool nativeFooterVisible,
        bool buttonMeasured,
        bool overlapsControls,
        ResultBoundSource bandTopSource,
        ResultBoundSource bandBottomSource)
    {
        Role = role;
        ScanComplete = scanComplete;
        ParentCoverageComplete = parentCoverageComplete;
        ActiveControls = activeControls;
        Unmeasurable = unmeasurable;
        NativeFooterVisible = nativeFooterVisible;
        ButtonMeasured = buttonMeasured;
        OverlapsControls = overlapsControls;
        BandTopSource = bandTopSource;
        BandBottomSource = bandBottomSource;
    }
}

/// <summary>
/// Separates a proven Failed page band from compatibility fallbacks.
/// </summary>
public static class ResultFailureBandProofPolicy
{
    /// <summary>
    /// Any state not listed names itself "unknown".
    /// </summary>
    public static string Name(FailureBandProofState state) => state switch
    {
        FailureBandProofState.Proven => "page-band-proven",
        FailureBandProofState.ClientOwned => "client-owned-strip",
        FailureBandProofState.OverlapsControls => "overlaps-controls",
        FailureBandProofState.ScanIncomplete => "scan-incomplete",
        FailureBandProofState.ActiveControls => "active-controls",
        FailureBandProofState.NativeFooterAbsent => "native-footer-absent",
        FailureBandProofState.BandNotPageMeasured => "band-not-page-measured",
        _ => "unknown"
    };

    public static bool PageMeasuredTop(ResultBoundSource source)
        => source is ResultBoundSource.ScreenTopMargin
            or ResultBoundSource.TitleAnchor
            or ResultBoundSource.MeasuredControl;

    public static bool PageMeasuredBottom(ResultBoundSource source)
        => source is ResultBoundSource.FooterText
            or ResultBoundSource.FooterTextControl
            or ResultBoundSource.FooterControl
            or ResultBoundSource.MeasuredControl;

    /// <summary>
    /// The order of checks decides which reason is reported. Ownership is checked before overlap
    /// here, whereas the success policy checks overlap first.
    /// </summary>
    public static FailureBandProofState Decide(in FailureBandEvidence evidence)
    {
        if (evidence.Role != ResultPageRole.Host)
            return FailureBandProofState.ClientOwned;
        if (evidence.OverlapsControls)
            return FailureBandProofState.OverlapsControls;
        if (!evidence.ScanComplete || !evidence.ParentCoverageComplete)
            return FailureBandProofState.ScanIncomplete;
        if (evidence.ActiveControls != 0 || evidence.Unmeasurable != 0)
            return FailureBandProofState.ActiveControls;
        // A measured button proves the band without footer or bound-source checks.
        if (evidence.ButtonMeasured)
            return FailureBandProofState.Proven;
        // Without a visible native footer the band is not proven, even if both bounds came from
        // the page.
        if (!evidence.NativeFooterVisible)
            return FailureBandProofState.NativeFooterAbsent;
        if (!PageMeasuredTop(evidence.BandTopSource)
            || !PageMeasuredBottom(evidence.BandBottomSource))
            return FailureBandProofState.BandNotPageMeasured;
        return FailureBandProofState.Proven;
    }

    public static bool Proven(in FailureBandEvidence evidence)
        => Decide(in evidence) == FailureBandProofState.Proven;

    public static FailureBandProofState Decide(
        ResultPageRole role,
        bool scanComplete,
        bool parentCoverageComplete,
        int activeControls,
        int unmeasurable,
        bool nativeFooterVisible,
        bool buttonMeasured,
        bool overlapsControls,
        ResultsBand band)
    {
        var evidence = new FailureBandEvidence(
            role,
            scanComplete,
            parentCoverageComplete,
            activeControls,
            unmeasurable,
            nativeFooterVisible,
            buttonMeasured,
            overlapsControls,
            band.TopSource,
            band.BottomSource);
        return Decide(in evidence);
    }

    /// <summary>
    /// Builds the same evidence as Decide, so both overloads return identical results for identical
    /// inputs.
    /// </summary>
    public static bool Proven(
        ResultPageRole role,
        bool scanComplete,
        bool parentCoverageComplete,
        int activeControls,
        int unmeasurable,
        bool nativeFooterVisible,
        bool buttonMeasured,
        bool overlapsControls,
        ResultsBand band)
    {
        var evidence = new FailureBandEvidence(
            role,
            scanComplete,
            parentCoverageComplete,
            activeControls,
            unmeasurable,
            nativeFooterVisible,
            buttonMeasured,
            overlapsControls,
            band.TopSource,
            band.BottomSource);
        return Proven(in evidence);
    }

    /// <summary>
    /// Output looks like "bandProof=page-band-proven,bandTop=...,bandBottom=...", with the bounds
    /// named by ResultsBounds.Name.
    /// </summary>
    public static string Describe(FailureBandProofState state, ResultsBand band)
        => "bandProof=" + Name(state)
            + ",bandTop=" + ResultsBounds.Name(band.TopSource)
            + ",bandBottom=" + ResultsBounds.Name(band.BottomSource);
}

/// <summary>
/// Page-local evidence needed to prove a trusted Success band.
/// </summary>
public readonly struct SuccessBandEvidence
{
    public readonly ResultPageRole Role;
    public readonly bool ScanComplete;
    public readonly bool ParentCoverageComplete;
    public readonly int ActiveControls;
    public readonly int Unmeasurable;
    /// <summary>
    /// The success policy never reads this field; a Success band is proven without consulting the
    /// native footer.
    /// </summary>
    public readonly bool NativeFooterVisible;
    public readonly bool ButtonMeasured;
    public readonly bool OverlapsControls;
    public readonly ResultBoundSource BandTopSource;
    public readonly ResultBoundSource BandBottomSource;

    public SuccessBandEvidence(
        ResultPageRole role,
        bool scanComplete,
        bool parentCoverageComplete,
        int activeControls,
        int unmeasurable,
        bool nativeFooterVisible,
        bool buttonMeasured,
        bool overlapsControls,
        ResultBoundSource bandTopSource,
        ResultBoundSource bandBottomSource)
    {
        Role = role;
        ScanComplete = scanComplete;
        ParentCoverageComplete = parentCoverageComplete;
        ActiveControls = activeControls;
        Unmeasurable = unmeasurable;
        NativeFooterVisible = nativeFooterVisible;
        ButtonMeasured = buttonMeasured;
        OverlapsControls = overlapsControls;
        BandTopSource = bandTopSource;
        BandBottomSource = bandBottomSource;
    }
}

/// <summary>
/// Separates a proven Success band from automatic anchor fallback.
/// </summary>
public static class ResultSuccessBandProofPolicy
{
    public static string Name(SuccessBandProofState state) => state switch
    {
        SuccessBandProofState.Proven => "page-band-proven",
        SuccessBandProofState.ClientOwned => "client-owned-strip",
        SuccessBandProofState.OverlapsControls => "overlaps-controls",
        SuccessBandProofState.ScanIncomplete => "scan-incomplete",
        SuccessBandProofState.ActiveControls => "active-controls",
        SuccessBandProofState.BandNotPageMeasured => "band-not-page-measured",
        _ => "unknown"
    };

    /// <summary>
    /// Only an icon row counts as a page-measured top here. Screen margin and title anchor do not,
    /// unlike the failure policy.
    /// </summary>
    public static bool PageMeasuredTop(ResultBoundSource source)
        => source is ResultBoundSource.IconRow
            or ResultBoundSource.LastTrustedIconRow;
    public static bool PageMeasuredBottom(ResultBoundSource source)
        => source is ResultBoundSource.FooterText
            or ResultBoundSource.FooterTextControl
            or ResultBoundSource.FooterControl
            or ResultBoundSource.MeasuredControl;

    /// <summary>
    /// Overlap is reported ahead of client ownership, so a client band that overlaps controls reads
    /// "overlaps-controls".
    /// </summary>
    public static SuccessBandProofState Decide(in SuccessBandEvidence evidence)
    {
        if (evidence.OverlapsControls)
            return SuccessBandProofState.OverlapsControls;
        if (evidence.Role != ResultPageRole.Host)
            return SuccessBandProofState.ClientOwned;
        if (!evidence.ScanComplete || !evidence.ParentCoverageComplete)
            return SuccessBandProofState.ScanIncomplete;
        if (evidence.ActiveControls != 0 || evidence.Unmeasurable != 0)
            return SuccessBandProofState.ActiveControls;
        if (evidence.ButtonMeasured)
            return SuccessBandProofState.Proven;
        if (!PageMeasuredTop(evidence.BandTopSource)
            || !PageMeasuredBottom(evidence.BandBottomSource))
            return SuccessBandProofState.BandNotPageMeasured;
        return SuccessBandProofState.Proven;
    }

    public static SuccessBandProofState Decide(
        ResultPageRole role,
        bool scanComplete,
        bool parentCoverageComplete,
        int activeControls,
        int unmeasurable,
        bool nativeFooterVisible,
        bool buttonMeasured,
        bool overlapsControls,
        ResultsBand band)
    {
        var evidence = new SuccessBandEvidence(
            role,
            scanComplete,
            parentCoverageComplete,
            activeControls,
            unmeasurable,
            nativeFooterVisible,
            buttonMeasured,
            overlapsControls,
            band.TopSource,
            band.BottomSource);
        return Decide(in evidence);
    }

    public static bool Proven(in SuccessBandEvidence evidence)
        => Decide(in evidence) == SuccessBandProofState.Proven;

    public static string Describe(SuccessBandProofState state, ResultsBand band)
        => "bandProof=" + Name(state)
            + ",bandTop=" + ResultsBounds.Name(band.TopSource)
            + ",bandBottom=" + ResultsBounds.Name(band.BottomSource);
}

/// <summary>
/// Derives a no-footer safe area below a measured top, bounded by the screen
/// margin and an optional lower wall.
/// </summary>
public static class ResultNoFooterSafeArea
{
    public static bool TryResolve(
        float measuredTop,
        float screenHeight,
        out ResultsSafeArea area,
        float lowerWallTop = float.NaN,
        float gap = 0.0f)
    {
        area = default;
        // The area keeps an 8-pixel bottom margin, so screens 8 pixels or shorter have no room and
        // are rejected.
        if (!float.IsFinite(measuredTop) || !float.IsFinite(screenHeight) || screenHeight <= 8f)
            return false;
        // NaN means no lower wall. Any other non-finite wall, a non-finite gap or a negative gap
        // rejects the input.
        if (!float.IsNaN(lowerWallTop) && (!float.IsFinite(lowerWallTop) || !float.IsFinite(gap) || gap < 0f))
            return false;

        // A negative measured top is treated as the top of the screen.
        float spawnBottom = Math.Max(0f, measuredTop);
        // Example: height 1080, top 200, wall 900, gap 20 gives an area from 200 to 880.
        float walls = screenHeight - 8f;
        if (float.IsFinite(lowerWallTop))
            walls = Math.Min(walls, lowerWallTop - gap);
        // An empty or inverted area fails rather than yielding a zero-height region.
        if (walls <= spawnBottom)
            return false;

        area = new ResultsSafeArea(spawnBottom, walls);
        return true;
    }
}

/// <summary>
/// Schedules anchor retries: every frame for an initial burst, then sparsely.
/// </summary>
public sealed class ResultRetryCadence
{
    /// <summary>
    /// The first 120 observed frames each sample; after that one frame in every RetryEveryFrames is
    /// sampled.
    /// </summary>
    public const int EveryFrameFrames = 120;
    public const int RetryEveryFrames = 30;

    private int _waits;
    private int _lastSampleFrame = int.MinValue;
    private int _lastObservedFrame = int.MinValue;
    private bool _lastDecision;

    public int Waits => _waits;
    public bool Throttled => _waits >= EveryFrameFrames;

    public bool Due(int frame)
    {
        // A repeat call in the same frame returns the earlier decision without counting a wait.
        if (frame == _lastObservedFrame)
            return _lastDecision;
        // Frames going backwards restart the burst, but the cached decision is kept.
        if (_lastObservedFrame != int.MinValue && frame < _lastObservedFrame)
        {
            _waits = 0;
            _lastSampleFrame = int.MinValue;
        }
        _lastObservedFrame = frame;

        // The first burst samples every frame. Later probes stay sparse
        // and bounded while the unchanged anchor still falls back.
        if (_waits < EveryFrameFrames)
        {
            _waits++;
            _lastSampleFrame = frame;
            return _lastDecision = true;
        }

        // Example: with the last sample at frame 200, frames 201 to 229 return false and frame 230
        // samples.
        if (_lastSampleFrame != int.MinValue && frame >= _lastSampleFrame
            && frame - _lastSampleFrame < RetryEveryFrames)
            return _lastDecision = false;

        // Saturating increment, so Throttled stays true instead of wrapping.
        if (_waits < int.MaxValue) _waits++;
        _lastSampleFrame = frame;
        return _lastDecision = true;
    }

    public void Forget()
    {
        _waits = 0;
        _lastSampleFrame = int.MinValue;
        _lastObservedFrame = int.MinValue;
        _lastDecision = false;
    }
}

/// <summary>
/// Keeps a geometry record and counts frames while geometry drifts from it;
/// a sustained drift becomes due for a bounded number of recoveries.
/// </summary>
public sealed class ResultAnchorDrift
{
    /// <summary>
    /// A move must exceed max(12, 8% of the recorded value). A record of 300 needs more than 24
    /// pixels; one of 100 needs more than 12.
    /// </summary>
    public const float MinimumPixels = 12f;
    public const float Share = 0.08f;
    public const int Frames = 2;
    public const int MaximumRecoveries = 2;

    private float _top = float.NaN;
    private float _room = float.NaN;
    private int _frames;
    private int _recoveries;
    private int _lastFrame = int.MinValue;
    private int _syntheticFrame;

    public bool Armed => float.IsFinite(_top) && float.IsFinite(_room);
    public int Recoveries => _recoveries;

    public bool Exhausted => _recoveries >= MaximumRecoveries;

    public void Record(float top, float room) => Record(_syntheticFrame++, top, room);

    public void Record(int frame, float top, float room)
    {
        // An invalid record is ignored and the previous record stays armed. Recording never resets
        // the recovery budget.
        if (!float.IsFinite(top) || !float.IsFinite(room) || room <= 0f)
            return;
        _top = top;
        _room = room;
        _frames = 0;
        _lastFrame = frame;
    }

    public void Forget()
    {
        _top = _room = float.NaN;
        _frames = 0;
        _recoveries = 0;
        _lastFrame = int.MinValue;
        _syntheticFrame = 0;
    }

    /// <summary>
    /// Stops tracking without spending the recovery budget, for when the
    /// recorded geometry belonged to a root that no longer exists.
    /// </summary>
    public void Clear()
    {
        _top = _room = float.NaN;
        _frames = 0;
        _lastFrame = int.MinValue;
    }

    public bool Due(float top, float room) => Due(_syntheticFrame++, top, room);

    public bool Due(int frame, float top, float room)
    {
        // Record also stamps the frame, so a Due call in that same frame returns false without
        // counting.
        if (frame == _lastFrame)
            return false;
        if (_lastFrame != int.MinValue && frame < _lastFrame)
            Forget();
        _lastFrame = frame;

        if (!Armed)
            return false;

        // Movement of either the top or the room counts as drift.
        if (!Moved(top, _top) && !Moved(room, _room))
        {
            _frames = 0;
            return false;
        }

        // Capped at Frames. Drift becomes due on the second consecutive drifting frame and stays
        // due until Spent, Record or a steady frame.
        if (_frames < Frames) _frames++;
        return _frames >= Frames && !Exhausted;
    }

    public void Spent()
    {
        // The budget only grows, up to MaximumRecoveries; only Forget refills it.
        if (_recoveries < MaximumRecoveries) _recoveries++;
        _frames = 0;
    }

    /// <summary>
    /// NaN or infinity on either side never counts as moved.
    /// </summary>
    public static bool Moved(float now, float recorded)
        => float.IsFinite(now) && float.IsFinite(recorded)
            && Math.Abs(now - recorded) > Math.Max(MinimumPixels, Math.Abs(recorded) * Share);
}
