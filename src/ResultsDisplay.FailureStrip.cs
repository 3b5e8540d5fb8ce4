/*
 * Measures the vertical band on the expedition-failure page where the results board may be drawn,
 * between a settled mission-failed title and the footer buttons or status text below it.
 * FailureTitleAnchorPolicy first picks a title anchor, and the Title or FailureLayoutTitle tracker
 * must report it settled across frames. The method then scans footer controls, reads the restart
 * and lobby button rectangles, and derives top and bottom from either fixed guest-page geometry or
 * the anchor and button tops, optionally tightened by ResultsBounds. Any missing or unusable
 * reading returns false so the native page stays as it is; because each frame feeds the trackers
 * and HeadingReports, their state carries from one call to the next.
 */
using System;
using CellMenu;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
    {
    internal static partial class ResultsDisplay
        {
        /// <summary>
        /// Returns true only when a finite strip with bottom strictly below top was produced; every
        /// false return leaves the out values in a defined state so callers can read them
        /// regardless.
        /// </summary>
        private static bool FailureStrip(Component page, out float top, out float bottom, out float opacity, out bool buttonMeasured, out float buttonTop, out float buttonHeight, out bool anchorSettled, out FooterControls controls, out bool nativeFooterVisible, out ResultFooterSource footerSource, LayoutRect overlapBoard = default, bool inspectBoard = false)
        {
            // Defaults are set before the try: a full-height band down to the screen margin, full
            // opacity, no footer measurement and no footer source.
            top = 0f;
            bottom = Screen.height - ResultsBounds.ScreenMargin;
            opacity = 1f;
            buttonMeasured = false;
            buttonTop = float.NaN;
            buttonHeight = float.NaN;
            anchorSettled = false;
            controls = default;
            nativeFooterVisible = false;
            footerSource = ResultFooterSource.None;
            try
            {
                // Only an expedition-fail page is handled; any other page, or a null one, returns
                // false.
                var failPage = page != null ? page.TryCast<CM_PageExpeditionFail>() : null;
                if (failPage == null || page == null)
                {
                    return false;
                }

                var title = failPage.m_missionFailed_text;
                var waitingStatus = failPage.m_returnToLobby_text;
                var missionTitlePresent = title != null;
                var missionTitleActive = missionTitlePresent && title.gameObject.activeInHierarchy;
                var missionTextPresent = false;
                // A throwing text read leaves missionTextPresent false, so the anchor policy
                // treats the title as having no text.
                try { missionTextPresent = missionTitlePresent && !string.IsNullOrWhiteSpace(title.text); } catch { }
                nativeFooterVisible = failPage.m_lobbyButtonVisible;
                var clientFailure = ResultPageRolePolicy.IsClient(Role());
                var titleBounds = default(LayoutRect);
                var titleBoundsMeasured = missionTitlePresent && TryScreenRect(title, out titleBounds);
                var failureSequenceFinished = FailureSequence.IsFinished(page.Pointer);
                // The anchor depends on role, native lobby-button visibility, title presence,
                // activity, text and geometry, and whether the failure sequence has finished; only
                // the two named kinds are handled below, and anything else counts as no anchor.
                var anchorKind = FailureTitleAnchorPolicy.Select(clientFailure, nativeFooterVisible, missionTitlePresent, missionTitleActive, missionTextPresent, titleBoundsMeasured, failureSequenceFinished);
                var titleComponent = title;
                var titleSource = anchorKind == FailureTitleAnchorKind.MissionFailed ? "mission-failed-text" : anchorKind == FailureTitleAnchorKind.MissionTitleLayoutAfterSequence ? "mission-title-layout-after-sequence" : "none";
                var anchorActive = anchorKind == FailureTitleAnchorKind.MissionFailed && missionTitleActive;
                // Alpha is read only for an active MissionFailed anchor; otherwise it stays NaN,
                // which the diagnostics print as "unreadable".
                var rawAlpha = anchorActive ? HeadingAlpha(titleComponent) : float.NaN;
                var rawTextAlpha = float.NaN;
                try
                {
                    if (titleComponent != null)
                    {
                        rawTextAlpha = titleComponent.alpha;
                    }
                }
                catch
                {
                }

                // Out-of-range or unreadable alpha is normalised: 1.3 gives 1, -0.2 gives 0, and
                // NaN or an inactive anchor gives 1.
                opacity = anchorActive && float.IsFinite(rawAlpha) ? Mathf.Clamp01(rawAlpha) : 1f;
                // MissionFailed needs the title both active and measured, while the after-sequence
                // layout anchor needs only a measured rectangle, so a title that is present but
                // inactive can still supply geometry there.
                var titleGeometryMeasured = anchorKind == FailureTitleAnchorKind.MissionFailed ? anchorActive && titleBoundsMeasured : anchorKind == FailureTitleAnchorKind.MissionTitleLayoutAfterSequence && titleBoundsMeasured;
                var hasRenderer = false;
                var rendererEnabled = false;
                var hasRectTransform = false;
                var hasMenuCamera = false;
                var hasMainCamera = false;
                // These flags feed only the unsettled diagnostic below and have no effect on the
                // strip; a throw simply leaves them false.
                try
                {
                    if (titleComponent != null)
                    {
                        var renderer = titleComponent.GetComponent<Renderer>();
                        hasRenderer = renderer != null;
                        rendererEnabled = renderer != null && renderer.enabled;
                        hasRectTransform = titleComponent != null && titleComponent.transform.TryCast<RectTransform>() != null;
                    }

                    hasMenuCamera = CM_PageBase.Camera != null;
                    hasMainCamera = Camera.main != null;
                }
                catch
                {
                }

                var messageBottom = float.NaN;
                // Each branch observes both trackers every frame: the unused one is given an empty
                // observation or Forget, so readings from one anchor kind are not mixed into the
                // other.
                if (anchorKind == FailureTitleAnchorKind.MissionFailed)
                {
                    FailureLayoutTitle.Forget();
                    // Settling is decided by Title across frames from the frame number, opacity
                    // and this frame's bottom edge; the edge used afterwards is Title.Edge, not
                    // this frame's titleBounds.
                    anchorSettled = Title.Observe(Time.frameCount, anchorActive, rawAlpha, titleGeometryMeasured, titleGeometryMeasured ? titleBounds.Bottom : float.NaN);
                    if (anchorSettled)
                    {
                        messageBottom = Title.Edge;
                    }
                }
                else if (anchorKind == FailureTitleAnchorKind.MissionTitleLayoutAfterSequence)
                {
                    Title.Observe(Time.frameCount, false, float.NaN, false, float.NaN);
                    anchorSettled = FailureLayoutTitle.Observe(Time.frameCount, titleGeometryMeasured, titleGeometryMeasured ? titleBounds.Bottom : float.NaN);
                    if (anchorSettled)
                    {
                        messageBottom = FailureLayoutTitle.Edge;
                    }
                }
                else
                {
                    Title.Observe(Time.frameCount, false, float.NaN, false, float.NaN);
                    FailureLayoutTitle.Forget();
                }

                // Until an anchor settles the page is left unchanged every frame; the diagnostic
                // fires only after 120 misses on either tracker and only when HeadingReports
                // accepts its key.
                if (!anchorSettled)
                {
                    if (Title.Misses >= 120 || FailureLayoutTitle.Misses >= 120)
                    {
                        if (HeadingReports.Add("failure-title-unsettled"))
                        {
                            Plugin.Logger?.LogInfo($"[DIAG] failure board held back: titleSource={titleSource}; pageActive={page.gameObject.activeInHierarchy.ToString().ToLowerInvariant()}; missionTitlePresent={missionTitlePresent.ToString().ToLowerInvariant()},missionTitleActive={missionTitleActive.ToString().ToLowerInvariant()},missionTextPresent={missionTextPresent.ToString().ToLowerInvariant()}; waitingStatusPresent={(waitingStatus != null).ToString().ToLowerInvariant()},waitingStatusActive={(waitingStatus != null && waitingStatus.gameObject.activeInHierarchy).ToString().ToLowerInvariant()},nativeLobbyVisible={nativeFooterVisible.ToString().ToLowerInvariant()},failureSequenceFinished={failureSequenceFinished.ToString().ToLowerInvariant()}; anchorActive={anchorActive.ToString().ToLowerInvariant()},alpha={(float.IsFinite(rawAlpha) ? rawAlpha.ToString("0.00") : "unreadable")},rawTextAlpha={(float.IsFinite(rawTextAlpha) ? rawTextAlpha.ToString("0.00") : "unreadable")},geometryMeasured={titleGeometryMeasured.ToString().ToLowerInvariant()},renderer={hasRenderer.ToString().ToLowerInvariant()}/{rendererEnabled.ToString().ToLowerInvariant()},rectTransform={hasRectTransform.ToString().ToLowerInvariant()},menuCamera={hasMenuCamera.ToString().ToLowerInvariant()},mainCamera={hasMainCamera.ToString().ToLowerInvariant()},opaqueReadings={Title.OpaqueFrames},sameFrameInvalidations={Title.SameFrameInvalidations}; native mission-title completion/geometry proof is not ready, so vanilla is retained.");
                        }
                    }

                    return false;
                }

                // A settled tracker can still report a non-finite edge, and that case is rejected
                // separately so the arithmetic below never starts from NaN.
                if (!float.IsFinite(messageBottom))
                {
                    ReportHeldBack("failure-title", "title-edge-unknown", $"titleSource={titleSource},anchorSettled={anchorSettled}");
                    return false;
                }

                if (HeadingReports.Add("failure-native-anchor-ready"))
                {
                    Plugin.Logger?.LogInfo($"[DIAG] failure native anchor ready: titleSource={titleSource}; activeTitle={anchorActive.ToString().ToLowerInvariant()},alpha={(float.IsFinite(rawAlpha) ? rawAlpha.ToString("0.00") : "unreadable")},geometryMeasured={titleGeometryMeasured.ToString().ToLowerInvariant()},failureSequenceFinished={failureSequenceFinished.ToString().ToLowerInvariant()},edge={messageBottom:0},opaqueReadings={Title.OpaqueFrames},sameFrameInvalidations={Title.SameFrameInvalidations}; waiting-status remains a lower protection only.");
                }

                var waitingStatusProtected = false;
                try
                {
                    // The waiting-status text is protected only when it is active and has
                    // non-blank text; a throwing read leaves it unprotected.
                    waitingStatusProtected = waitingStatus != null && waitingStatus.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(waitingStatus.text);
                }
                catch
                {
                }

                var protectedText = waitingStatusProtected ? waitingStatus : null;
                // The scan measures controls below messageBottom plus MessageGap and returns the
                // board top, footer top, coverage flags and overlap result used for the rest of
                // the method.
                controls = ScanFooterControls(page, messageBottom, MessageGap, protectedText, overlapBoard, inspectBoard);
                // The non-short-circuit | evaluates both sides; the no-footer tracker is cleared
                // when the scan did not prove the footer empty or when the native lobby button is
                // visible.
                if (!controls.ProvenEmpty | nativeFooterVisible)
                {
                    FailureNoFooter.Forget();
                }

                var restartRect = default(LayoutRect);
                var lobbyRect = default(LayoutRect);
                var hasRestart = ButtonActive(failPage.m_btnRestartCheckpoint) && TryScreenRect(failPage.m_btnRestartCheckpoint, out restartRect);
                var hasLobby = ButtonActive(failPage.m_btnGoToLobby) && TryScreenRect(failPage.m_btnGoToLobby, out lobbyRect);
                // A button counts only if its top is no more than 0.5px above BoardTop and its
                // bottom lies below BoardTop; with BoardTop 600, Y 599.6 qualifies but Y 599 does
                // not.
                var restartBelowBoard = hasRestart && restartRect.Y >= controls.BoardTop - .5f && restartRect.Bottom > controls.BoardTop;
                var lobbyBelowBoard = hasLobby && lobbyRect.Y >= controls.BoardTop - .5f && lobbyRect.Bottom > controls.BoardTop;
                var restartTop = restartBelowBoard ? restartRect.Y : float.NaN;
                var lobbyTop = lobbyBelowBoard ? lobbyRect.Y : float.NaN;
                // The two button tops are combined first, then merged with the scanned FooterTop;
                // buttonMeasured is true whenever that final value is finite.
                var buttonStripTop = ResultsRegion.HighestTop(restartTop, lobbyTop);
                buttonTop = ResultsRegion.HighestTop(buttonStripTop, controls.FooterTop);
                buttonMeasured = float.IsFinite(buttonTop);
                // Height comes from the button whose top matches buttonTop within 0.5px,
                // preferring restart; when FooterTop alone set buttonTop, height stays NaN.
                buttonHeight = buttonMeasured ? (restartBelowBoard && Math.Abs(buttonTop - restartTop) <= .5f ? restartRect.Height : lobbyBelowBoard && Math.Abs(buttonTop - lobbyTop) <= .5f ? lobbyRect.Height : float.NaN) : float.NaN;
                // NamedControl is chosen when a button top exists and sits no more than 0.5px
                // below FooterTop, or FooterTop is unknown; otherwise the footer was found only by
                // the scan. For example, buttonStripTop 900 with FooterTop 880 exceeds 880.5 and
                // gives BelowActions.
                footerSource = buttonMeasured ? float.IsFinite(buttonStripTop) && (!float.IsFinite(controls.FooterTop) || buttonStripTop <= controls.FooterTop + .5f) ? ResultFooterSource.NamedControl : ResultFooterSource.BelowActions : ResultFooterSource.None;
                if (GuestClient())
                {
                    var configuredOffset = Plugin.ResultsOffsetY.Value;
                    // A negative or non-finite configured offset is clamped to 0 so it can only
                    // move the anchor down.
                    if (!float.IsFinite(configuredOffset) || configuredOffset < 0f) configuredOffset = 0f;
                    ResultsSafeArea geometry;
                    // Guest geometry is resolved from the shifted anchor and window size; if no
                    // strip of at least MinimumGuestStripHeight fits, the page is measured again
                    // on a later frame.
                    if (!ResultsGuestPageGeometry.TryResolve(messageBottom + configuredOffset, Screen.width, Screen.height, MessageGap, MinimumGuestStripHeight, out geometry))
                    {
                        if (HeadingReports.Add("failure-guest-geometry-unusable"))
                        {
                            Plugin.Logger?.LogInfo($"[DIAG] failure board held back: the client page's fixed geometry is unusable this frame (anchorBottom={(float.IsFinite(messageBottom) ? messageBottom.ToString("0") : "unmeasurable")}, screen={Screen.width}x{Screen.height}); vanilla is retained and the page is measured again.");
                        }

                        return false;
                    }

                    top = geometry.Top;
                    bottom = geometry.Bottom;
                    footerSource = ResultFooterSource.ClientNoFooterSafeArea;
                    if (float.IsFinite(controls.FooterTop))
                    {
                        // A measured footer may only raise the bottom, and only if the strip stays
                        // tall enough; for a band of 300..1000, FooterTop 950 and a gap of 10,
                        // bottom becomes 940.
                        var proven = Math.Min(bottom, controls.FooterTop - MessageGap);
                        if (proven > top && proven - top >= MinimumGuestStripHeight) bottom = proven;
                    }

                    if (HeadingReports.Add("failure-client-fixed-geometry"))
                    {
                        Plugin.Logger?.LogInfo($"[DIAG] failure footerSource=client-fixed-page-geometry: native lobbyVisible={nativeFooterVisible.ToString().ToLowerInvariant()}, anchor=settled-mission-title, nativeFooterMeasured={buttonMeasured.ToString().ToLowerInvariant()} (logged only), strip=({top:0}..{bottom:0}) of a {Screen.height} window; no interaction scan and no footer button is consulted for release.");
                    }
                }
                else
                {
                    // For the host, top is the placement below the title, pushed down to BoardTop
                    // if that is lower; bottom sits MessageGap above the footer but never past the
                    // screen margin.
                    top = Math.Max(ResultsPlacement.Top(messageBottom, Plugin.ResultsOffsetY.Value, MessageGap), controls.BoardTop);
                    bottom = buttonMeasured ? Math.Min(buttonTop - MessageGap, Screen.height - ResultsBounds.ScreenMargin) : Screen.height - ResultsBounds.ScreenMargin;
                }

                var waitingTop = float.NaN;
                try
                {
                    // The waiting-status top is passed to ResultsBounds as an extra lower limit; a
                    // failed read leaves it NaN.
                    if (waitingStatus != null && waitingStatus.gameObject.activeInHierarchy && TryScreenRect(waitingStatus, out var waiting))
                    {
                        waitingTop = waiting.Y;
                    }
                }
                catch
                {
                }

                if (ResultsBounds.TryResolve(Screen.height, messageBottom, ResultBoundSource.TitleAnchor, buttonMeasured ? buttonTop : float.NaN, waitingTop, controls.FooterTop, out var bounds))
                {
                    ReportBand("failure", bounds, float.NaN, waitingTop, _boardFloor);
                    // Resolved bounds only narrow the strip and are skipped when they do not fit
                    // or when the footer came only from the below-actions scan.
                    if (bounds.Fits && footerSource != ResultFooterSource.BelowActions)
                    {
                        if (bounds.Top > top)
                        {
                            top = bounds.Top;
                        }

                        if (bounds.Bottom < bottom)
                        {
                            bottom = bounds.Bottom;
                        }
                    }
                }

                // Final guard: any NaN or an empty or inverted band rejects the frame instead of
                // drawing a zero-height board.
                if (!float.IsFinite(top) || !float.IsFinite(bottom) || !(bottom > top))
                {
                    ReportHeldBack("failure-strip-measured", "strip-arithmetic-unnumbered", $"stripTop={(float.IsFinite(top) ? top.ToString("0") : "unmeasurable")},stripBottom={(float.IsFinite(bottom) ? bottom.ToString("0") : "unmeasurable")},anchorBottom={messageBottom:0},footerSource={footerSource}");
                    return false;
                }

                // The strip spans the full window width; its height is clamped at 0, although the
                // guard above already ensures it is positive.
                var strip = new LayoutRect(0f, top, Screen.width, Math.Max(0f, bottom - top));
                var overlapsBoard = controls.OverlapsBoard;
                // blankAbove and blankBelow are the unused gaps between the strip and the title
                // edge and button top, computed only for the log line.
                var blankAbove = Math.Max(0f, strip.Y - messageBottom);
                var blankBelow = Math.Max(0f, (float.IsFinite(buttonTop) ? buttonTop : strip.Bottom) - strip.Bottom);
                if (HeadingReports.Add("failure-strip"))
                {
                    Plugin.Logger?.LogInfo($"[DIAG] failure strip: anchorSource={titleSource},messageBottom={messageBottom:0},titleAlpha={(float.IsFinite(rawAlpha) ? rawAlpha.ToString("0.00") : "unreadable")},opaqueReadings={Title.OpaqueFrames},sequenceFinished={failureSequenceFinished.ToString().ToLowerInvariant()},messageEdge={(titleGeometryMeasured ? "measured-this-frame" : "stable-mission-title-layout")},boardTop=({strip.Y:0}..{strip.Bottom:0}),blankAbove={blankAbove:0}px,blankBelow={blankBelow:0}px,footerTop={(float.IsFinite(buttonTop) ? buttonTop.ToString("0") : "unmeasurable")},waitingStatusProtected={waitingStatusProtected.ToString().ToLowerInvariant()},scanComplete={controls.Complete.ToString().ToLowerInvariant()},parentCoverage={controls.ParentCoverageComplete.ToString().ToLowerInvariant()},unmeasurable={controls.Unmeasurable},boardOverlapsControl={overlapsBoard.ToString().ToLowerInvariant()},screen={Screen.width}x{Screen.height}.");
                }

                ReportDowngradedControls("failure", controls, top, Math.Max(0f, bottom - top), footerSource);
                return true;
            }
            catch (Exception ex)
            {
                // On an exception the button outputs are reset, but top, bottom, controls,
                // footerSource and the other outputs keep whatever values were assigned before the
                // throw.
                if (HeadingReports.Add("title-read-error")) Plugin.Logger?.LogWarning($"[DIAG] failure strip measurement failed; keeping the vanilla results page and waiting to retry with stable anchors: {ex.Message}");
                buttonMeasured = false;
                buttonTop = float.NaN;
                buttonHeight = float.NaN;
                return false;
            }
        }
    }
}
