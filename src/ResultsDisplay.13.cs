/*
 * Works out the vertical strip where a results board may be drawn over the expedition-failure
 * page, or declines so the vanilla page stays. It anchors the strip's top under the mission-failed
 * title, using frame-by-frame trackers until that title settles. It then scans the footer controls
 * and the restart and lobby buttons below the title to find a lower bound. Guest clients hand
 * their evidence to a client strip policy, which can hold the board back for several reasons.
 * Hosts derive the band directly and then narrow it with a bounds resolver. Every refusal returns
 * false, often with a diagnostic logged once per key.
 */
using UnityEngine;
using CellMenu;
using TMPro;
using System;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    /// <summary>
    /// Returns true only with a finite, non-empty strip in top/bottom and its band. Outputs start
    /// as a full-screen default: top 0 and bottom 8px above the screen foot. A false return means
    /// the vanilla page should stay. overlapBoard and inspectBoard are passed through to the footer
    /// scan, and inspectBoard also makes the guest path measure rather than decide.
    /// </summary>
    private static bool FailureStrip(UnityEngine.Component page, out float top, out float bottom, out float opacity, out bool buttonMeasured, out float buttonTop, out float buttonHeight, out bool anchorSettled, out FooterControls controls, out bool nativeFooterVisible, out ResultFooterSource footerSource, out bool footIsWall, out ResultsBand band, LayoutRect overlapBoard = default, bool inspectBoard = false)
    {
        // Formats a pixel value as a whole number, or as "unmeasurable" for NaN or infinity, for
        // the diagnostics below.
        static string Px(float value) => float.IsFinite(value) ? value.ToString("0") : "unmeasurable";

        top = 0f;
        bottom = UnityEngine.Screen.height - 8f;
        opacity = 1.0f;
        buttonMeasured = false;
        buttonTop = float.NaN;
        buttonHeight = float.NaN;
        anchorSettled = false;
        controls = default;
        nativeFooterVisible = false;
        footerSource = ResultFooterSource.None;
        footIsWall = false;
        band = ResultsBand.None;
        // Default sources for the strip's edges. Each branch below replaces them when it takes a
        // measured bound instead.
        var topSource = ResultBoundSource.ScreenTopMargin;
        var bottomSource = ResultBoundSource.ScreenFoot;
        try
        {
            // Any page that is not a CM_PageExpeditionFail ends here with false and the default
            // outputs.
            var fail = page == null ? null : page.TryCast<CM_PageExpeditionFail>();
            if (fail == null || page == null) return false;
            var missionTitle = fail.m_missionFailed_text;
            var waitingStatus = fail.m_returnToLobby_text;
            bool missionTitlePresent = missionTitle != null;
            bool missionTitleActive = missionTitlePresent && missionTitle.gameObject.activeInHierarchy;
            bool missionTitleHasText = false;
            // A failure to read the title text counts as no text, so it does not abort the whole
            // measurement.
            try
            {
                missionTitleHasText = missionTitlePresent && !string.IsNullOrWhiteSpace(missionTitle.text);
            }
            catch { }
            nativeFooterVisible = fail.m_lobbyButtonVisible;
            bool clientResult = ResultPageRolePolicy.IsClient(Role());
            LayoutRect missionTitleRect = default;
            bool missionTitleMeasured = missionTitlePresent
                && TryScreenRect(missionTitle, out missionTitleRect);
            // Whether the page's failure sequence has finished, looked up by the page's native
            // pointer. It feeds the anchor choice below.
            bool failureSequenceFinished = FailureSequence.IsFinished((IntPtr)page.Pointer);
            // Picks which title reading, if any, may anchor the board's top, from the client role,
            // the lobby button's visibility, the title's state and the sequence state.
            FailureTitleAnchorKind titleAnchorKind = FailureTitleAnchorPolicy.Select(
                clientResult,
                nativeFooterVisible,
                missionTitlePresent,
                missionTitleActive,
                missionTitleHasText,
                missionTitleMeasured,
                failureSequenceFinished);
            TextMeshPro activeTitle = missionTitle;
            string titleSource = titleAnchorKind switch
            {
                FailureTitleAnchorKind.MissionTitleLayout => "mission-title-layout",
                FailureTitleAnchorKind.MissionTitleLayoutAfterSequence => "mission-title-layout-after-sequence",
                FailureTitleAnchorKind.MissionFailed => "mission-failed-text",
                _ => "none"
            };
            // The drawn title's alpha is read only when the mission-failed text itself is the
            // anchor and is active in the hierarchy. Otherwise it stays NaN and shows as
            // "unreadable" in logs.
            bool anchorActive = titleAnchorKind == FailureTitleAnchorKind.MissionFailed && missionTitleActive;
            float authorAlpha = anchorActive ? HeadingAlpha(activeTitle) : float.NaN;
            float rawTextAlpha = float.NaN;
            try { if (activeTitle != null) rawTextAlpha = activeTitle.alpha; } catch { }
            LayoutRect titleRect = missionTitleRect;
            opacity = 1f;
            // For the mission-failed anchor the rect counts only while that title is active. The
            // layout anchors need just a measured rect, and the None kind never counts.
            bool titleMeasured = titleAnchorKind == FailureTitleAnchorKind.MissionFailed
                ? anchorActive && missionTitleMeasured
                : titleAnchorKind != FailureTitleAnchorKind.None && missionTitleMeasured;
            bool anchorComponentPresent = false;
            bool anchorComponentActive = false;
            bool anchorRectTransform = false;
            bool anchorMenuCamera = false;
            bool anchorMainCamera = false;
            // Renderer, RectTransform and camera presence are gathered only for the held-back
            // diagnostic. A failure here leaves them false.
            try
            {
                UnityEngine.Renderer anchorRenderer = activeTitle == null ? null : activeTitle.GetComponent<UnityEngine.Renderer>();
                anchorComponentPresent = anchorRenderer != null;
                anchorComponentActive = anchorRenderer != null && anchorRenderer.enabled;
                anchorRectTransform = activeTitle != null && activeTitle.transform.TryCast<RectTransform>() != null;
                anchorMenuCamera = CM_PageBase.Camera != null;
                anchorMainCamera = UnityEngine.Camera.main != null;
            }
            catch { }
            float titleEdge = float.NaN;
            bool titleEdgeMeasured = false;
            // Exactly one tracker is fed a real reading per frame. The one not in use is either
            // forgotten or given an empty reading, so its state cannot leak into the other anchor
            // kind.
            if (titleAnchorKind == FailureTitleAnchorKind.MissionFailed)
            {
                FailureLayoutTitle.Forget();
                anchorSettled = Title.Observe(
                    UnityEngine.Time.frameCount,
                    anchorActive,
                    authorAlpha,
                    titleMeasured,
                    titleMeasured ? titleRect.Bottom : float.NaN);
                // Only this path reports its edge as coming from drawn text. The layout paths
                // report "layout".
                titleEdgeMeasured = anchorSettled;
                if (anchorSettled) titleEdge = Title.Edge;
            }
            else if (titleAnchorKind == FailureTitleAnchorKind.MissionTitleLayoutAfterSequence)
            {
                Title.Observe(UnityEngine.Time.frameCount, false, float.NaN, false, float.NaN);
                anchorSettled = FailureLayoutTitle.Observe(
                    UnityEngine.Time.frameCount,
                    titleMeasured,
                    titleMeasured ? titleRect.Bottom : float.NaN);
                if (anchorSettled) titleEdge = FailureLayoutTitle.Edge;
            }
            else
            {
                Title.Observe(UnityEngine.Time.frameCount, false, float.NaN, false, float.NaN);
                FailureLayoutTitle.Forget();
            }
            // Any chosen anchor with a measured title rect settles at once, with the edge set to
            // this frame's rect bottom. This replaces whatever edge the tracker produced.
            if (titleAnchorKind != FailureTitleAnchorKind.None && missionTitleMeasured)
            {
                titleEdge = titleRect.Bottom;
                anchorSettled = true;
            }
            if (!anchorSettled)
            {
                // The held-back diagnostic is written only after either tracker has 120 misses,
                // and only when HeadingReports.Add accepts the key. Until then the refusal is
                // silent.
                if (Title.Misses >= 120 || FailureLayoutTitle.Misses >= 120)
                    if (HeadingReports.Add("failure-title-unsettled"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: titleSource={titleSource}; pageActive={page.gameObject.activeInHierarchy.ToString().ToLowerInvariant()}; missionTitlePresent={missionTitlePresent.ToString().ToLowerInvariant()},missionTitleActive={missionTitleActive.ToString().ToLowerInvariant()},missionTextPresent={missionTitleHasText.ToString().ToLowerInvariant()}; waitingStatusPresent={(waitingStatus != null).ToString().ToLowerInvariant()},waitingStatusActive={(waitingStatus != null && waitingStatus.gameObject.activeInHierarchy).ToString().ToLowerInvariant()},nativeLobbyVisible={nativeFooterVisible.ToString().ToLowerInvariant()},failureSequenceFinished={failureSequenceFinished.ToString().ToLowerInvariant()}; anchorActive={anchorActive.ToString().ToLowerInvariant()},alpha={(float.IsFinite(authorAlpha) ? authorAlpha.ToString("0.00") : "unreadable")},rawTextAlpha={(float.IsFinite(rawTextAlpha) ? rawTextAlpha.ToString("0.00") : "unreadable")},geometryMeasured={titleMeasured.ToString().ToLowerInvariant()},renderer={anchorComponentPresent.ToString().ToLowerInvariant()}/{anchorComponentActive.ToString().ToLowerInvariant()},rectTransform={anchorRectTransform.ToString().ToLowerInvariant()},menuCamera={anchorMenuCamera.ToString().ToLowerInvariant()},mainCamera={anchorMainCamera.ToString().ToLowerInvariant()},opaqueReadings={Title.OpaqueFrames},sameFrameInvalidations={Title.SameFrameInvalidations}; the failure page's title handed over neither drawn text nor measurable layout geometry this frame, so vanilla is retained.");
                return false;
            }
            // The anchor can be settled while the tracker's edge is still NaN. Without a finite
            // edge there is nothing to place the board under.
            if (!float.IsFinite(titleEdge))
            {
                // A settled anchor without a readable edge cannot place the board; say what this
                // page bound to.
                ReportHeldBack("failure-title",
                    "title-edge-unknown", "titleSource=" + titleSource + ",anchorSettled=" + anchorSettled.ToString());
                return false;
            }
            if (HeadingReports.Add("failure-native-anchor-ready"))
                Plugin.Logger?.LogInfo($"[DIAG] failure native anchor ready: titleSource={titleSource}; edgeFrom={(titleEdgeMeasured ? "drawn-text" : "layout")}; activeTitle={anchorActive.ToString().ToLowerInvariant()},alpha={(float.IsFinite(authorAlpha) ? authorAlpha.ToString("0.00") : "unreadable")},geometryMeasured={titleMeasured.ToString().ToLowerInvariant()},failureSequenceFinished={failureSequenceFinished.ToString().ToLowerInvariant()},edge={titleEdge:0},opaqueReadings={Title.OpaqueFrames},sameFrameInvalidations={Title.SameFrameInvalidations}; waiting-status remains a lower protection only.");

            var waitingText = waitingStatus;
            bool waitingTextPresent = waitingText != null;
            // Scans footer controls from the title edge downward, with the waiting-status text
            // passed in as extra protection when it exists.
            controls = ScanFooterControls(page, titleEdge, MessageGap, waitingTextPresent ? waitingText : null, overlapBoard, inspectBoard);
            // The no-footer state is kept only while the scan proves the footer empty and the
            // native lobby button is hidden. Any other reading drops it.
            if (!controls.ProvenEmpty || nativeFooterVisible) ResultsDisplay.FailureNoFooter.Forget();
            LayoutRect nativeFooterRect = default;
            LayoutRect hostFooterRect = default;
            bool hostFooterMeasured = ButtonActive(fail.m_btnRestartCheckpoint)
                && TryScreenRect(fail.m_btnRestartCheckpoint, out hostFooterRect);
            bool nativeFooterMeasured = ButtonActive(fail.m_btnGoToLobby)
                && TryScreenRect(fail.m_btnGoToLobby, out nativeFooterRect);
            // Only a button stacked at or below the expanded board floor may bound the band.
            bool hostFooterAboveStatus = hostFooterMeasured && hostFooterRect.Y >= controls.BoardTop - 0.5f
                && hostFooterRect.Bottom > controls.BoardTop;
            bool nativeFooterAboveStatus = nativeFooterMeasured && nativeFooterRect.Y >= controls.BoardTop - 0.5f
                && nativeFooterRect.Bottom > controls.BoardTop;
            float hostTop = hostFooterAboveStatus ? hostFooterRect.Y : float.NaN;
            float nativeTop = nativeFooterAboveStatus ? nativeFooterRect.Y : float.NaN;
            // Combines the qualifying button tops, then folds in the scanned footer top, to give
            // one footer edge for this page.
            float actionTop = ResultsRegion.HighestTop(hostTop, nativeTop);
            buttonTop = ResultsRegion.HighestTop(actionTop, controls.FooterTop);
            buttonMeasured = float.IsFinite(buttonTop);
            // A height is reported only when the chosen footer edge matches a measured button's
            // top within 0.5px, and the restart button is checked first. An edge taken from the
            // scanned controls has no height, so it stays NaN.
            buttonHeight = hostFooterAboveStatus && Math.Abs(buttonTop - hostTop) <= 0.5f ? hostFooterRect.Height
                : nativeFooterAboveStatus && Math.Abs(buttonTop - nativeTop) <= 0.5f ? nativeFooterRect.Height
                : float.NaN;
            // NativeAction applies when a button edge exists and either no control edge was
            // scanned or the button sits no more than 0.5px below it. For example, action 900 with
            // control 950 gives NativeAction, while action 960 gives MeasuredControl.
            footerSource = !buttonMeasured ? ResultFooterSource.None
                : float.IsFinite(actionTop) && (!float.IsFinite(controls.FooterTop)
                    || actionTop <= controls.FooterTop + 0.5f)
                    ? ResultFooterSource.NativeAction : ResultFooterSource.MeasuredControl;
            float waitingTextTop = float.NaN;
            try
            {
                // The waiting-status line's top is an extra input to the host's bounds resolver. A
                // failed read leaves it NaN.
                if (waitingText != null && TryScreenRect(waitingText, out LayoutRect waitingTextRect)) waitingTextTop = waitingTextRect.Y;
            }
            catch { }

            if (GuestClient())
            {
                // A NaN, infinite or negative configured offset is treated as 0, so the guest top
                // can only move down.
                float offset = Plugin.ResultsOffsetY.Value;
                if (!float.IsFinite(offset) || offset < 0f) offset = 0f;
                // The board floor sits MessageGap above the scanned board top, or is NaN when no
                // board top was measured.
                float boardFloor = float.IsFinite(controls.BoardTop) ? controls.BoardTop - MessageGap : float.NaN;
                // When no failure anchor can be derived, the top falls back to the contract's
                // screen margin, but never less than 8px.
                if (!ResultAutoBoardContract.TryFailureAnchor(UnityEngine.Screen.height, titleEdge, boardFloor, out float anchorTop, out topSource))
                    anchorTop = Math.Max(8f, ResultAutoBoardContract.TopMargin(UnityEngine.Screen.height));
                anchorTop += offset;
                float pressableTop = ResultsRegion.HighestTop(actionTop, controls.PressableTop);
                ResultClientSlotEvidence slot = ClientSlot(page);
                float slotTop = slot.Top;
                // Pending means neither the host slot top nor the hint glyph top gave a reading,
                // so the page has no lower wall yet.
                bool wallPending = ResultClientPageActionPolicy.Pending(slot.HostSlotTop, slot.HintGlyphTop);
                // The warning is written only once the fallback policy reports the miss budget
                // spent or F8 forced it. It only logs and does not change the outcome.
                if (wallPending && ResultFallbackPolicy.ShouldFallback(_strictMisses, Forced)
                    && HeadingReports.Add("failure-client-wall-pending-to-fail-open"))
                    Plugin.Logger?.LogWarning($"[DIAG] failure board: this client page has shown no slot evidence until the fail-open budget ({60} refusals, misses={_strictMisses}, forcedByF8={Forced}); hidden={controls.Hidden},hiddenPageActions={controls.HiddenPageActions},hostSlot={Px(slot.HostSlotTop)},hintGlyph={Px(slot.HintGlyphTop)},pressable={Px(pressableTop)},scanComplete={controls.Complete.ToString().ToLowerInvariant()},parentCoverage={controls.ParentCoverageComplete.ToString().ToLowerInvariant()},unmeasurable={controls.Unmeasurable}; neither the native return slot on this page nor the waiting line's rendered glyphs could be read, so this page has no lower bound at all - the fail-open path's own gate decides from here (`ResultFailureWallPolicy.WallMeasured`): a client failure page without a readable slot is kept vanilla and measured again, the player's F8 authorises a board only once this page has a bound, and no frame count or timeout may do it.");

                var evidence = new ResultClientFailureEvidence(anchorTop, UnityEngine.Screen.width, UnityEngine.Screen.height, MessageGap, MinimumGuestStripHeight, slotTop, pressableTop, controls.Complete, controls.ParentCoverageComplete, controls.Unmeasurable, slot.Source);
                ResultClientBandReading reading;
                ResultsSafeArea fixedPage;
                // Inspection measures the band without committing a decision. Both calls update
                // the shared ClientWall state with this frame's evidence.
                ResultClientStripState state = inspectBoard
                    ? ResultClientFailureStrip.Measure(UnityEngine.Time.frameCount, ClientWall, in evidence, out reading, out fixedPage)
                    : ResultClientFailureStrip.Decide(UnityEngine.Time.frameCount, ClientWall, in evidence, out reading, out fixedPage);
                // Each unsettled or unusable state returns false, so the page stays vanilla and is
                // measured again on a later frame.
                if (state == ResultClientStripState.WallNotSettled)
                {
                    if (HeadingReports.Add("failure-client-wall-not-settled"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: this client page's lower wall has not read the same value on two complete scans yet (wallSoFar={Px(ClientWall.Wall)},wallSource={ResultClientSlotPolicy.Name(ClientWall.WallSource)},thisFrame={Px(evidence.WallTop)},hostSlot={Px(slot.HostSlotTop)},hintGlyph={Px(slot.HintGlyphTop)},slot={Px(slotTop)},slotSource={ResultClientSlotPolicy.Name(slot.Source)},wall={Px(evidence.WallTop)},{ResultFooterProvenance.LobbyWall(ResultFooterSource.ClientNoFooterSafeArea, evidence.WallTop, float.IsFinite(evidence.WallTop))},pressable={Px(pressableTop)},samples={ClientWall.Samples} seen,state={ResultClientFailureStrip.Name(state)},scanComplete={controls.Complete.ToString().ToLowerInvariant()},parentCoverage={controls.ParentCoverageComplete.ToString().ToLowerInvariant()},hidden={controls.Hidden},hiddenPageActions={controls.HiddenPageActions},unmeasurable={controls.Unmeasurable},wallPending={wallPending.ToString().ToLowerInvariant()}); no frame count authorises this placement, so the board is not fitted against a wall the page is still revealing and is never withdrawn a frame later. wallPending=true means neither this page's own return slot nor the waiting line's rendered glyphs were measurable, so this is not a page without a wall - hidden/hiddenPageActions are printed for the record only (the go-to-lobby control is permanently inactive on a client, and that is not read as 'absent'). If it never settles the existing refusal budget answers with the fail-open board, which steps around every measured control instead of claiming the page was proven.");
                    return false;
                }
                if (state == ResultClientStripState.GeometryUnusable)
                {
                    if (HeadingReports.Add("failure-guest-geometry-unusable"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: the client page's fixed geometry is unusable this frame (anchorBottom={Px(titleEdge)}, screen={UnityEngine.Screen.width}x{UnityEngine.Screen.height}); vanilla is retained and the page is measured again.");
                    return false;
                }
                if (state == ResultClientStripState.BandUnusable)
                {
                    if (HeadingReports.Add("failure-guest-band-unusable"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: the client page's band cannot hold the minimum board above the wall this frame (fixedPage=({fixedPage.Top:0}..{fixedPage.Bottom:0}),hostSlot={Px(slot.HostSlotTop)},hintGlyph={Px(slot.HintGlyphTop)},slot={Px(slotTop)},slotSource={ResultClientSlotPolicy.Name(slot.Source)},wall={Px(ClientWall.Wall)},wallSource={ResultClientSlotPolicy.Name(ClientWall.WallSource)},{ResultFooterProvenance.LobbyWall(ResultFooterSource.ClientNoFooterSafeArea, slotTop, float.IsFinite(slotTop))},pressableTop={Px(pressableTop)},minimum={MinimumGuestStripHeight:0}px) on a {UnityEngine.Screen.height} window; vanilla is retained and the page is measured again.");
                    return false;
                }
                if (state == ResultClientStripState.ScanIncomplete)
                {
                    // Reports the incomplete scan against the fixed page area the policy computed.
                    ReportIncompleteScan("failure-client", controls, fixedPage.Top, fixedPage.Height, ResultFooterSource.ClientNoFooterSafeArea);
                    return false;
                }
                // From here the policy's reading defines the strip, and the footer source is
                // marked as the client safe area.
                top = reading.Top;
                bottom = reading.Bottom;
                footerSource = ResultFooterSource.ClientNoFooterSafeArea;
                // The bottom source is named by the tightest contributor: a pressable control
                // first, then the waiting text, otherwise the client slot.
                bottomSource = reading.PressableTightened ? ResultBoundSource.PressableAction
                    : reading.WaitingTextTightened ? ResultBoundSource.WaitingText
                    : ResultBoundSource.ClientSlot;
                footIsWall = reading.WallMeasured;
                float wallTop = reading.WallTop;
                // On clients the reported footer edge becomes the measured wall. buttonMeasured
                // follows whether that wall is finite.
                buttonTop = wallTop;
                buttonMeasured = float.IsFinite(wallTop);
                // Unlike the host path, the height is matched against the native action top rather
                // than against the reported edge.
                buttonHeight = hostFooterAboveStatus && Math.Abs(actionTop - hostTop) <= 0.5f ? hostFooterRect.Height
                    : nativeFooterAboveStatus && Math.Abs(actionTop - nativeTop) <= 0.5f ? nativeFooterRect.Height
                    : float.NaN;
                if (HeadingReports.Add("failure-client-fixed-geometry"))
                    Plugin.Logger?.LogInfo($"[DIAG] failure footerSource=client-fixed-page-geometry: native lobbyVisible={nativeFooterVisible.ToString().ToLowerInvariant()}, anchor=settled-mission-title, nativeFooterMeasured={buttonMeasured.ToString().ToLowerInvariant()}, hostSlot={Px(slot.HostSlotTop)},hintGlyph={Px(slot.HintGlyphTop)},slot={Px(slotTop)},slotSource={ResultClientSlotPolicy.Name(slot.Source)},wall={Px(wallTop)},slotCovered={reading.WaitingTextCovered.ToString().ToLowerInvariant()}, slotTightened={reading.WaitingTextTightened.ToString().ToLowerInvariant()}, pressableTightened={reading.PressableTightened.ToString().ToLowerInvariant()}, wallSettled={ClientWall.Settled.ToString().ToLowerInvariant()},wallSource={ResultClientSlotPolicy.Name(ClientWall.WallSource)},wallSamples={ClientWall.Samples}, hidden={controls.Hidden},hiddenPageActions={controls.HiddenPageActions},wallPending={wallPending.ToString().ToLowerInvariant()}, strip=({top:0}..{bottom:0}) of a {UnityEngine.Screen.height} window; this page's lower bound is the same native return slot the host page measures (its own `m_btnGoToLobby` layout geometry, unclickable here but present) or the waiting line's actually rendered glyphs when they reach higher - never the layout box, never another pressable control and never the page's own screen-derived foot, which only caps the band. An empty slot reading keeps the vanilla page and is measured again.");
            }
            else
            {
                // The host top is the lower of the title edge and the contract's upper anchor,
                // plus the configured offset. For example, title edge 200 and anchor 150 give a
                // top of 200 + OffsetY(). A title edge equal to the anchor still names the title
                // as the source.
                ResultAutoBoardContract.TryUpperAnchor(false, UnityEngine.Screen.height, float.NaN, out float upperAnchor, out topSource);
                float anchor = float.IsFinite(titleEdge) && titleEdge > upperAnchor ? titleEdge : upperAnchor;
                top = Math.Max(0f, anchor) + OffsetY();
                if (float.IsFinite(titleEdge) && titleEdge >= upperAnchor) topSource = ResultBoundSource.TitleAnchor;
                // If the scanned controls reach more than 0.5px below the current top, the top
                // moves down to them so the board clears those controls.
                if (controls.BoardTop > top + 0.5f)
                {
                    top = controls.BoardTop;
                    topSource = ResultBoundSource.MeasuredControl;
                }
                if (buttonMeasured)
                {
                    // With a measured footer the bottom sits MessageGap above it, capped at 8px
                    // above the screen foot. For example, on a 1080 screen a footer at 1000 gives
                    // min(1000 - MessageGap, 1072).
                    bottom = Math.Min(buttonTop - MessageGap, UnityEngine.Screen.height - 8f);
                    bottomSource = ResultBoundSource.FooterControl;
                }
                else bottom = UnityEngine.Screen.height - 8f;
            }
            // Guests only report their band, because the client policy has already fixed it.
            if (GuestClient())
            {
                ReportBand("failure", new ResultsBand(top, bottom, topSource, bottomSource, false), float.NaN, buttonTop, _boardFloor);
            }
            else if (ResultsBounds.TryResolve(UnityEngine.Screen.height, top, topSource, buttonMeasured ? buttonTop : float.NaN,
                waitingTextTop, controls.FooterTop, out ResultsBand resolved))
            {
                ReportBand("failure", resolved, float.NaN, waitingTextTop, _boardFloor);
                // Only a fitting band is taken, and only where it tightens the strip.
                if (resolved.Fits && footerSource != ResultFooterSource.BelowActions)
                {
                    if (resolved.Top > top) { top = resolved.Top; topSource = resolved.TopSource; }
                    if (resolved.Bottom < bottom)
                    {
                        bottom = resolved.Bottom; bottomSource = resolved.BottomSource;
                        // The foot counts as a wall whenever the tightened bottom came from
                        // anything other than the screen foot.
                        footIsWall = resolved.BottomSource != ResultBoundSource.ScreenFoot;
                    }
                }
            }

            // Non-finite or inverted edges from any branch end here with a refusal, not a
            // zero-height board.
            if (!float.IsFinite(top) || !float.IsFinite(bottom) || bottom <= top)
            {
                ReportHeldBack("failure-strip-measured",
                    "strip-arithmetic-unnumbered", "stripTop=" + (float.IsFinite(top) ? top.ToString("0") : "unmeasurable") + ",stripBottom=" + (float.IsFinite(bottom) ? bottom.ToString("0") : "unmeasurable") + ",anchorBottom=" + titleEdge.ToString("0") + ",footerSource=" + footerSource.ToString());
                return false;
            }

            // The strip spans the full screen width, and its height is clamped at 0.
            LayoutRect stripRect = new(0f, top, UnityEngine.Screen.width, Math.Max(0f, bottom - top));
            bool boardOverlapsControl = controls.OverlapsBoard;
            float stripTopFromWindow = stripRect.Y;
            // The blank gap is measured between the strip bottom and the footer edge, or is 0
            // without a footer. For example, a footer at 1000 and a strip bottom at 960 leave
            // 40px.
            float blankBelowStrip = Math.Max(0f, (float.IsFinite(buttonTop) ? buttonTop : stripRect.Bottom) - stripRect.Bottom);
            if (HeadingReports.Add("failure-strip"))
                Plugin.Logger?.LogInfo($"[DIAG] failure strip: titleSource={titleSource},messageBottom={titleEdge:0},edgeFrom={(titleEdgeMeasured ? "drawn-text" : "layout")},titleAlpha={(float.IsFinite(authorAlpha) ? authorAlpha.ToString("0.00") : "unreadable")},opaqueReadings={Title.OpaqueFrames},sequenceFinished={failureSequenceFinished.ToString().ToLowerInvariant()},boardTop=({stripRect.Y:0}..{stripRect.Bottom:0}),bandTopSource={topSource},stripTopFromWindow={stripTopFromWindow:0}px,blankBelow={blankBelowStrip:0}px,footerTop={(float.IsFinite(buttonTop) ? buttonTop.ToString("0") : "unmeasurable")},waitingStatusProtected={waitingTextPresent.ToString().ToLowerInvariant()},scanComplete={controls.Complete.ToString().ToLowerInvariant()},parentCoverage={controls.ParentCoverageComplete.ToString().ToLowerInvariant()},unmeasurable={controls.Unmeasurable},boardOverlapsControl={boardOverlapsControl.ToString().ToLowerInvariant()},screen={UnityEngine.Screen.width}x{UnityEngine.Screen.height}.");
            // The band is set only on success. Every false return leaves it as ResultsBand.None.
            band = new ResultsBand(top, bottom, topSource, bottomSource, false);
            // Reports any scanned controls that were downgraded, relative to the final strip.
            ReportDowngradedControls("failure", controls, top, Math.Max(0f, bottom - top), footerSource);
            return true;
        }
        catch (Exception e)
        {
            // Any exception falls back to the vanilla page. Only the button outputs are reset, and
            // the other outputs keep whatever values they had been given before the throw.
            if (HeadingReports.Add("title-read-error"))
                Plugin.Logger?.LogWarning("[DIAG] failure strip measurement failed; keeping the vanilla results page and waiting to retry with stable anchors: " + e.Message);
            buttonMeasured = false;
            buttonTop = float.NaN;
            buttonHeight = float.NaN;
            return false;
        }
    }
}
