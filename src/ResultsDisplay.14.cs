/*
 * Measures where expedition success and failure page controls and texts sit on screen, so that
 * result headings are placed only from rectangles that were actually measured. Every measurement
 * projects corners through the page camera into pointer-window coordinates, and it returns NaN or
 * false as soon as any read, projection or window mapping fails. ScanFooterControls walks the
 * page's item registry, its child CM_Items and Buttons, and the page's own lobby, restart or leave
 * buttons, and ResultInteractionStripPolicy turns the collected rectangles into a footer strip.
 * LobbyButtonTop builds on that scan. ClientSlot caches, once per frame and page, a measurement of
 * the failure page's return-to-lobby slot.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Expedition success and failure headings are arranged by complete solved
/// rectangles. A missing or unproven measurement keeps the scene local instead
/// of borrowing another interface's geometry.
/// </summary>
internal static partial class ResultsDisplay
{
    /// <summary>
    /// Returns the heading's effective opacity: its own alpha clamped to 0..1, multiplied by the
    /// clamped alpha of every CanvasGroup on its transform chain. For example, a heading alpha of
    /// 0.8 under one group at 0.5 gives 0.4. A null heading, a read failure or any non-finite alpha
    /// gives NaN instead of a guessed value.
    /// </summary>
    private static float HeadingAlpha(TextMeshPro heading)
    {
        if (heading == null)
        {
            return float.NaN;
        }

        float alpha;
        var combined = 1f;
        try
        {
            alpha = heading.alpha;
            if (!float.IsFinite(alpha)) return float.NaN;
            alpha = Mathf.Clamp01(alpha);
        }
        catch { return float.NaN; }

        try
        {
            var transform = heading.transform;
            // The post-increment lets depth values 0 through 31 pass, so at most 32 transforms,
            // the heading's own included, are checked. Groups above that depth are ignored.
            for (var depth = 0; transform != null && depth++ < 32; transform = transform.parent)
            {
                var group = transform.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    continue;
                }

                var groupAlpha = group.alpha;
                // A single non-finite group alpha makes the whole result NaN rather than being
                // skipped, because the product would otherwise understate the real fade.
                if (!float.IsFinite(groupAlpha)) return float.NaN;
                combined *= Mathf.Clamp01(groupAlpha);
            }
        }
        catch { return float.NaN; }

        return Mathf.Clamp01(alpha * combined);
    }

    /// <summary>
    /// Only a failure page has an answer here: the visible tops of its restart-checkpoint and
    /// go-to-lobby buttons are combined through ResultsRegion.HighestTop. A null or non-failure
    /// page, or any exception, yields NaN.
    /// </summary>
    private static float HostFailureButtonTop(UnityEngine.Component page)
    {
        try
        {
            var fail = page == null
                ? null
                : page.TryCast<CM_PageExpeditionFail>();
            return fail == null
                ? float.NaN
                : ResultsRegion.HighestTop(
                    VisibleTop(fail.m_btnRestartCheckpoint),
                    VisibleTop(fail.m_btnGoToLobby));
        }
        catch { return float.NaN; }
    }

    /// <summary>
    /// Finds the lobby edge for the failure page and returns true only when the footer scan was
    /// complete and the edge is finite. The out value may still be set when the method returns
    /// false. The anchor comes from the hold strip's top less the screen clearance. If that is not
    /// finite, Title.Edge is used, and then FailureLayoutTitle.Edge.
    /// </summary>
    private static bool LobbyButtonTop(UnityEngine.Component page, out float top)
    {
        top = float.NaN;
        try
        {
            var fixedTop = float.IsFinite(_holdStrip.Top)
                ? _holdStrip.Top - ResultsBounds.Clearance(Screen.height)
                : float.IsFinite(Title.Edge) ? Title.Edge : FailureLayoutTitle.Edge;
            if (!float.IsFinite(fixedTop))
            {
                return false;
            }

            var fail = page == null
                ? null
                : page.TryCast<CM_PageExpeditionFail>();
            var buttonTop = fail == null
                ? float.NaN
                : ResultsRegion.HighestTop(
                    VisibleTop(fail.m_btnRestartCheckpoint),
                    VisibleTop(fail.m_btnGoToLobby));
            // Scans without protected text and without board inspection, so this call produces
            // only footer and board edges and never records overlap blockers.
            var footer = ScanFooterControls(
                page, fixedTop, MessageGap, null, default, false, default);
            // A button top smaller than the scanned BoardTop by more than half a pixel is dropped.
            // The footer's own top then decides the edge alone.
            if (float.IsFinite(buttonTop) && buttonTop < footer.BoardTop - .5f)
            {
                buttonTop = float.NaN;
            }

            var footerEdge = ResultsRegion.HighestTop(buttonTop, footer.FooterTop);
            // The first argument tells LobbyEdge whether a measured footer edge exists. The NaN is
            // passed as the other candidate edge.
            top = ResultsRegion.LobbyEdge(float.IsFinite(footerEdge),
                footerEdge, float.NaN, Screen.height);
            return footer.Complete && float.IsFinite(top);
        }
        catch { return false; }
    }

    /// <summary>
    /// Enumerates both vanilla rosters and direct CM_Item surfaces.
    /// <c>gameObject.activeInHierarchy</c> is false while a parent panel
    /// is stripped, so a hidden choice still owns its last on-screen
    /// rectangle rather than being mistaken for absence.
    /// </summary>
    private static FooterControls ScanFooterControls(
        UnityEngine.Component page,
        float anchorBottom,
        float gap,
        UnityEngine.Component protectedPageText = null,
        LayoutRect board = default,
        bool inspectBoard = false,
        LayoutColumn column = default)
    {
        // A missing page gives NaN edges, zero counts, incomplete coverage and the reason
        // "page-missing". Nothing on the page is touched.
        if (page == null)
        {
            return new FooterControls(
                float.NaN, float.NaN, 0, 0, false, false, false,
                0, 0, "page-missing", 0, default(ResultBoardBand),
                float.NaN, default(ResultFixedBlocker), 0, 0, "");
        }

        // The following locals are shared by the local functions Inspect and ProtectedAction.
        // actions and owners are parallel lists, so owners[i] produced actions[i]. seen
        // deduplicates controls by native pointer. reason keeps only the first failure cause,
        // because every later assignment is guarded by an empty check.
        var actions = new List<ResultActionBounds>();
        var owners = new List<UnityEngine.Component>();
        var seen = new HashSet<IntPtr>();
        var parentSeen = new HashSet<IntPtr>();
        var tally = new ResultInteractionTally(0, 0, 0, 0);
        var reason = string.Empty;
        var complete = true;
        var overlaps = false;
        // On a success page, every hidden control is tallied with the hidden-page-action flag set.
        var succeeded = page.TryCast<CM_PageExpeditionSuccess>() != null;
        var client = false;
        var parentCoverageComplete = true;
        var blocker = ResultFixedBlocker.None;
        var blockers = 0;
        try
        {
            // Only a host (not a client) inspects board overlap. An unreadable network role marks
            // the scan incomplete but keeps client false.
            client = ResultPageRolePolicy.IsClient(ResultPageRolePolicy.Of(SNetwork.SNet.IsMaster));
        }
        catch { complete = false; reason = "client-state-unreadable"; }

        // Classifies one control. Null and already-seen controls are ignored. Inactive controls
        // are tallied hidden. Active controls that are neither interactable Selectables nor
        // ColliderHandlers are tallied hidden without the page-action flag. Unmeasurable controls
        // count as active and make the scan incomplete. Only measured controls are added to
        // actions and owners.
        void Inspect(UnityEngine.Component control)
        {
            if (control == null) return;
            var pointer = control.Pointer;
            // Registering the pointer before any checks means a control reached through the
            // registry, the CM_Item scan and the Button scan is classified once.
            if (!seen.Add(pointer)) return;

            bool active;
            try { active = control.gameObject.activeInHierarchy; }
            catch
            {
                // A control whose state cannot be read is counted as active, not hidden, so an
                // unreadable control is never taken for absence.
                tally = tally.ActiveControl();
                complete = false;
                if (reason.Length == 0) reason = "active-read-failed";
                return;
            }
            if (!ResultInteractionStripPolicy.Counts(active))
            {
                tally = tally.HiddenControl(
                    succeeded || IsKnownClientHiddenLobbyAction(page, control));
                return;
            }

            if (!ResultControlStatePolicy.Counts(true,
                    control is Selectable selectable && selectable.interactable ||
                    control is ColliderHandler))
            {
                tally = tally.HiddenControl(false);
                return;
            }
            if (!TryScreenRect(control, out var rect))
            {
                tally = tally.ActiveControl();
                complete = false;
                if (reason.Length == 0) reason = "bounds-unmeasurable";
                return;
            }

            seen.Add(pointer);
            actions.Add(new ResultActionBounds(rect));
            owners.Add(control);
            if (inspectBoard && !client && ResultInteractionStripPolicy.OverlapsBoard(
                    rect, board, BoardStrip.Inset))
            {
                overlaps = true;
                blockers++;
                // blockers counts every overlapping control, but only the first one found is kept
                // as the reported blocker.
                if (!blocker.Any)
                {
                    blocker = Blocker(control, rect, false);
                }
            }
        }

        try
        {
            // The page's item registry comes first. Null entries are skipped. An entry that is not
            // a CM_Item is counted as an active control and makes coverage incomplete, because its
            // bounds are unknown.
            var basePage = page.TryCast<CM_PageBase>();
            if (basePage == null)
            {
                complete = false;
                if (reason.Length == 0) reason = "page-type-unreadable";
            }
            else if (basePage.m_allItems is not { } allItems)
            {
                complete = false;
                if (reason.Length == 0) reason = "registry-unreadable";
            }
            else
            {
                for (var index = 0; index < allItems.Length; index++)
                {
                    var entry = allItems[index];
                    if (entry == null) continue;
                    var item = entry.TryCast<CM_Item>();
                    if (item == null)
                    {
                        tally = tally.ActiveControl();
                        complete = false;
                        if (reason.Length == 0) reason = "registry-entry-unreadable";
                        continue;
                    }
                    Inspect(item);
                }
            }

            // Passing true includes inactive children, so hidden items still reach Inspect and are
            // tallied as hidden rather than missing.
            foreach (var item in page.GetComponentsInChildren<CM_Item>(true))
            {
                Inspect(item);
            }
            // Some success-screen controls are plain Unity buttons. Count
            // them with the item roster so overflow cannot mistake a
            // visible action for absence.
            foreach (var button in page.GetComponentsInChildren<Button>(true))
            {
                if (button != null) Inspect(button.TryCast<UnityEngine.Component>());
            }

            // The page's own exit actions are checked separately. The leave button counts as a
            // lobby action on the success page, and go-to-lobby does on the failure page.
            // Restart-checkpoint is passed as non-lobby, which marks its bounds with the flag that
            // lobby actions leave clear. A page of neither type breaks parent coverage.
            var success = page.TryCast<CM_PageExpeditionSuccess>();
            if (success != null)
            {
                ProtectedAction(success.m_btnLeaveExpedition, true);
            }
            else
            {
                var fail = page.TryCast<CM_PageExpeditionFail>();
                if (fail == null)
                {
                    complete = false;
                    parentCoverageComplete = false;
                    if (reason.Length == 0)
                    {
                        reason = "failure-page-type-unreadable";
                    }
                }
                else
                {
                    ProtectedAction(fail.m_btnGoToLobby, true);
                    ProtectedAction(
                        fail.m_btnRestartCheckpoint, false);
                }
            }
        }
        catch
        {
            complete = false;
            parentCoverageComplete = false;
            if (reason.Length == 0) reason = "page-scan-failed";
        }

        // Local functions may be declared after their use, and this one is called from the try
        // block above. Unlike Inspect, a state-read or bounds failure here also clears
        // parentCoverageComplete. The second ResultActionBounds argument is set for non-lobby
        // actions.
        void ProtectedAction(UnityEngine.Component control, bool lobby)
        {
            if (control == null)
            {
                return;
            }

            bool active;
            bool interactable;
            try
            {
                active = control.gameObject.activeInHierarchy;
                interactable = control is Selectable selectable &&
                    selectable.interactable;
            }
            catch
            {
                complete = false;
                parentCoverageComplete = false;
                if (reason.Length == 0)
                {
                    reason = "action-state-unreadable";
                }
                return;
            }
            if (!active)
            {
                // On a failure page, an inactive restart button breaks parent coverage, while an
                // inactive go-to-lobby button does not, because IsKnownClientHiddenLobbyAction
                // matches only that button. On a success page, a hidden action never breaks parent
                // coverage.
                if (!succeeded && !IsKnownClientHiddenLobbyAction(page, control))
                {
                    parentCoverageComplete = false;
                }
                // The hidden tally sets its page-action flag on a success page, or when the hidden
                // action carries a ColliderHandler.
                tally = tally.HiddenControl(
                    succeeded || control.GetComponent<ColliderHandler>() != null);
                return;
            }
            if (!ResultControlStatePolicy.Counts(true,
                    interactable || control is ColliderHandler))
            {
                tally = tally.HiddenControl(false);
                return;
            }
            if (!TryScreenRect(control, out var rect))
            {
                tally = tally.ActiveControl();
                complete = false;
                parentCoverageComplete = false;
                if (reason.Length == 0)
                {
                    reason = "action-bounds-unmeasurable";
                }
                return;
            }

            seen.Add(control.Pointer);
            actions.Add(new ResultActionBounds(rect, !lobby));
            owners.Add(control);
            if (inspectBoard && !client && ResultInteractionStripPolicy.OverlapsBoard(
                    rect, board, BoardStrip.Inset))
            {
                overlaps = true;
                blockers++;
                if (!blocker.Any)
                {
                    blocker = Blocker(control, rect, false);
                }
            }
        }

        // Footer text participates when its own geometry is measurable.
        if (protectedPageText != null)
        {
            try
            {
                if (protectedPageText.gameObject.activeInHierarchy)
                {
                    // Unmeasurable footer text is counted as active but does not mark the scan
                    // incomplete. Measured text is stored with the protected-text flag set.
                    if (!TryScreenRect(protectedPageText, out var rect))
                    {
                        tally = tally.ActiveControl();
                    }
                    else
                    {
                        actions.Add(new ResultActionBounds(
                            rect, true));
                        owners.Add(protectedPageText);
                        // Protected text uses a fixed board inset of 6, not BoardStrip.Inset, when
                        // testing overlap.
                        if (inspectBoard && !client && ResultInteractionStripPolicy.OverlapsBoard(
                                rect, board, 6f))
                        {
                            overlaps = true;
                            blockers++;
                            if (!blocker.Any)
                            {
                                blocker = Blocker(protectedPageText, rect, false);
                            }
                        }
                    }
                }
            }
            catch
            {
                complete = false;
                if (reason.Length == 0) reason = "protected-text-unreadable";
            }
        }

        // The strip is resolved from all measured actions below anchorBottom plus gap. A failure
        // resets the strip to its default value and marks the scan incomplete.
        if (!ResultInteractionStripPolicy.TryResolve(
                anchorBottom, gap, actions, out var strip, column))
        {
            complete = false;
            strip = default;
            if (reason.Length == 0) reason = "strip-unresolved";
        }
        if (!parentCoverageComplete) complete = false;
        // Gives incomplete results a reason even when no specific step recorded one.
        if (!complete && reason.Length == 0) reason = "structural-coverage-unreadable";

        // The fixed-panel evidence cannot be resolved until the footer edge
        // exists.
        ResultBoardBands.TryBelowActions(
            float.IsFinite(strip.BoardTop)
                ? strip.BoardTop
                : anchorBottom + gap,
            Screen.height, actions, gap, out var boardBands);
        // Finds the first measured action whose top lies within half a pixel of the resolved
        // footer top, and describes its owner as the footer's cause. Protected page text is
        // described as not pressable. The loop bounds on both lists keep the parallel indices
        // valid.
        var blockerCause = string.Empty;
        if (float.IsFinite(strip.FooterTop))
        {
            for (var index = 0; index < actions.Count && index < owners.Count; index++)
            {
                var action = actions[index];
                if (Math.Abs(action.Bounds.Y - strip.FooterTop) > .5f)
                {
                    continue;
                }

                var footerBlocker = Blocker(
                    owners[index], action.Bounds,
                    !action.IsProtectedPageText);
                blockerCause = footerBlocker.Describe();
                break;
            }
        }

        // The total control count is hidden plus active. Unmeasurable controls are reported
        // separately through tally.Unmeasurable.
        return new FooterControls(
            strip.FooterTop, strip.BoardTop, tally.Active,
            tally.Hidden + tally.Active, complete, parentCoverageComplete,
            overlaps, tally.Hidden, tally.HiddenPageActions, reason,
            tally.Unmeasurable, boardBands, strip.PressableTop, blocker,
            blockers, strip.BeyondColumn, blockerCause);
    }

    /// <summary>
    /// Builds a blocker record from a control's rectangle. The object name falls back to
    /// "(unnamed)" when there is no GameObject, and to "(unreadable)" when reading it throws. The
    /// same fallback applies to the runtime type name.
    /// </summary>
    private static ResultFixedBlocker Blocker(
        UnityEngine.Component control, LayoutRect rect, bool pressable)
    {
        var name = "(unnamed)";
        var type = "control";
        try
        {
            if (control != null && control.gameObject != null)
            {
                name = control.gameObject.name;
            }
        }
        catch { name = "(unreadable)"; }
        try
        {
            type = control == null ? "control" : control.GetType().Name;
        }
        catch { type = "(unreadable)"; }
        return new ResultFixedBlocker(
            rect, name, type, pressable);
    }

    /// <summary>
    /// Matches the control by native pointer against the success page's leave button or the failure
    /// page's go-to-lobby button. Any exception, including one from a null control, gives false.
    /// </summary>
    private static bool IsKnownClientHiddenLobbyAction(
        UnityEngine.Component page, UnityEngine.Component control)
    {
        try
        {
            var success = page.TryCast<CM_PageExpeditionSuccess>();
            if (success != null && success.m_btnLeaveExpedition != null &&
                success.m_btnLeaveExpedition.Pointer == control.Pointer)
            {
                return true;
            }
            var failure = page.TryCast<CM_PageExpeditionFail>();
            return failure != null && failure.m_btnGoToLobby != null &&
                failure.m_btnGoToLobby.Pointer == control.Pointer;
        }
        catch { return false; }
    }

    /// <summary>
    /// Projects a component to a pointer-window rectangle. When a camera exists and a Renderer has
    /// non-zero world bounds, the 8 corners of that box are used. Otherwise the 4 corners of the
    /// RectTransform's local rect are transformed to world space. If any corner is behind the
    /// camera or outside the pointer window, the whole rectangle fails rather than being clipped.
    /// </summary>
    private static bool TryScreenRect(
        UnityEngine.Component component, out LayoutRect rect)
    {
        rect = default;
        if (component == null)
        {
            return false;
        }

        try
        {
            var camera = PageCamera(component, out var overlay);
            var renderer = component.GetComponent<Renderer>();
            var hasRendererRect = renderer != null && camera != null &&
                renderer.bounds.size.sqrMagnitude > 0.0001f;
            var rectTransform = component.transform.TryCast<RectTransform>();
            if (!hasRendererRect && rectTransform == null)
            {
                return false;
            }
            var bounds = hasRendererRect ? renderer.bounds : default;
            var local = hasRendererRect ? default : rectTransform.rect;
            var count = hasRendererRect ? 8 : 4;
            var xs = new List<float>(count);
            var ys = new List<float>(count);
            for (var corner = 0; corner < count; corner++)
            {
                // Corner bits pick the sides: bit 0 picks x, bit 1 picks y and bit 2 picks z. For
                // example, corner 5 (binary 101) gives +x, -y, +z.
                var point = hasRendererRect
                    ? bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1,
                            (corner & 2) == 0 ? -1 : 1,
                            (corner & 4) == 0 ? -1 : 1))
                    : rectTransform.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? local.xMin : local.xMax,
                        (corner & 2) == 0 ? local.yMin : local.yMax, 0f));
                // A non-positive depth means the point is behind the camera, and its projection
                // would land mirrored on screen.
                if (camera != null && camera.WorldToScreenPoint(point).z <= 0f)
                {
                    return false;
                }
                // With a null camera (an overlay canvas), this Unity call takes the point's x and
                // y as screen coordinates.
                var windows = RectTransformUtility.WorldToScreenPoint(camera, point);
                if (!ResultPointerSpace.TryWindow(
                        PointerViewport(camera, out _), windows.x, windows.y,
                        1f, out var pointerX, out var pointerY,
                        out var viewportCause))
                {
                    return false;
                }
                xs.Add(pointerX);
                ys.Add(pointerY);
            }
            return ScreenBounds.TryFromCorners(
                xs, ys, Screen.width, Screen.height, out rect);
        }
        catch (Exception error)
        {
            // The static flag limits the warning to the first failure, so repeated frames do not
            // flood the log. Nothing in this method resets it.
            if (!_loggedMeasure)
            {
                _loggedMeasure = true;
                Plugin.Logger?.LogWarning("[DIAG] failure heading screen " +
                    "projection failed; the rectangle is unmeasurable this " +
                    "frame, so nothing is placed from it: " + error.Message);
            }
            return false;
        }
    }

    /// <summary>
    /// Chooses the camera that renders the component. It starts from CM_PageBase.Camera. A
    /// non-overlay parent canvas with a world camera overrides it. If no camera is set yet,
    /// Camera.main is tried, then the first active and enabled camera. An overlay canvas always
    /// yields null, which tells the projection calls that points are already in screen space.
    /// </summary>
    private static Camera PageCamera(
        UnityEngine.Component component, out bool overlay)
    {
        var camera = CM_PageBase.Camera;
        var canvas = component.GetComponentInParent<Canvas>();
        overlay = canvas != null &&
            canvas.renderMode == RenderMode.ScreenSpaceOverlay;
        if (canvas != null && !overlay && canvas.worldCamera != null)
        {
            camera = canvas.worldCamera;
        }
        if (!overlay && camera == null)
        {
            camera = Camera.main;
            if (camera == null && Camera.allCameras is { } cameras)
            {
                foreach (var candidate in cameras)
                {
                    if (candidate != null && candidate.isActiveAndEnabled)
                    {
                        camera = candidate;
                        break;
                    }
                }
            }
        }
        if (overlay) camera = null;
        return camera;
    }

    /// <summary>
    /// Caches the slot evidence for one frame and one page pointer, so repeated calls in the same
    /// frame do not measure again. A null page is cached under IntPtr.Zero.
    /// </summary>
    private static ResultClientSlotEvidence ClientSlot(UnityEngine.Component page)
    {
        var frame = Time.frameCount;
        var identity = page == null ? IntPtr.Zero : page.Pointer;
        if (frame == _slotFrame && identity == _slotPage)
        {
            return _slot;
        }

        _slotFrame = frame;
        _slotPage = identity;
        _slot = MeasureClientSlot(page);
        return _slot;
    }

    /// <summary>
    /// The mission-failed text's bottom is the lower limit: the hint glyph top and the host button
    /// top are rejected when they lie above it. Exceptions leave whichever values are still NaN,
    /// and ResultClientSlotPolicy.Authority chooses between the two tops and reports its source.
    /// </summary>
    private static ResultClientSlotEvidence MeasureClientSlot(UnityEngine.Component page)
    {
        var hostTop = float.NaN;
        var textTop = float.NaN;
        var bottom = float.NaN;
        try
        {
            var fail = page == null ? null : page.TryCast<CM_PageExpeditionFail>();
            if (fail != null)
            {
                var message = fail.m_missionFailed_text;
                if (message != null && TryScreenRect(message, out var text))
                {
                    bottom = text.Bottom;
                }

                var header = fail.m_returnToLobby_text;
                var glyphExpected = SlotTextExpected(header);
                textTop = HintGlyphTop(header, bottom);
                hostTop = HostSlotTop(
                    fail, header, bottom, glyphExpected,
                    float.IsFinite(textTop));
            }
        }
        catch { }
        var top = ResultClientSlotPolicy.Authority(hostTop, textTop, out var source);
        return new ResultClientSlotEvidence(hostTop, textTop, top, source);
    }

    /// <summary>
    /// Expects a slot glyph only when the text is active in the hierarchy, its effective alpha
    /// passes the footer text policy, and it holds non-whitespace text.
    /// </summary>
    private static bool SlotTextExpected(TextMeshPro text)
    {
        if (text == null) return false;
        try
        {
            if (!ResultFooterTextPolicy.Counts(
                    text.gameObject.activeInHierarchy, HeadingAlpha(text)))
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(text.text);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the go-to-lobby button's top only when the slot policy authorises it and the
    /// measured rectangle is plausible. The rectangle must be wider and taller than half a pixel.
    /// It must sit at least 8 pixels inside the top and bottom screen edges, and not above the
    /// title. For example, with a 1080 screen, a bottom of 1075 exceeds 1072 and gives NaN.
    /// </summary>
    private static float HostSlotTop(
        CM_PageExpeditionFail fail, TextMeshPro slotText, float titleBottom,
        bool glyphExpected, bool glyphMeasured)
    {
        if (fail == null || fail.m_btnGoToLobby == null)
        {
            return float.NaN;
        }
        try
        {
            var buttonMeasured = EntityBoundsMeasured(fail.m_btnGoToLobby);
            var sameEntity = SameSlotEntity(fail.m_btnGoToLobby, slotText);
            if (!ResultClientSlotPolicy.HostSlotAuthorised(
                    buttonMeasured, glyphExpected, glyphMeasured, sameEntity))
            {
                return float.NaN;
            }
            if (!TryScreenRect(fail.m_btnGoToLobby, out var rect))
            {
                return float.NaN;
            }
            // The negated comparisons also reject NaN sizes, which a plain "<= .5f" test would let
            // through.
            if (!(rect.Height > .5f) || !(rect.Width > .5f)) return float.NaN;
            if (rect.Y < 8f) return float.NaN;
            if (rect.Bottom > Screen.height - 8f) return float.NaN;
            if (float.IsFinite(titleBottom) && rect.Y < titleBottom)
            {
                return float.NaN;
            }
            return rect.Y;
        }
        catch { return float.NaN; }
    }

    /// <summary>
    /// True exactly when TryScreenRect would take its renderer path for this entity: a Renderer
    /// exists, a camera is found and the world bounds are non-zero.
    /// </summary>
    private static bool EntityBoundsMeasured(UnityEngine.Component entity)
    {
        if (entity == null)
        {
            return false;
        }
        try
        {
            var renderer = entity.GetComponent<Renderer>();
            return renderer != null && PageCamera(entity, out _) != null &&
                renderer.bounds.size.sqrMagnitude > 0.0001f;
        }
        catch { return false; }
    }

    /// <summary>
    /// The button and text count as the same slot entity when they share a transform, or when their
    /// transforms belong to the same GameObject.
    /// </summary>
    private static bool SameSlotEntity(UnityEngine.Component button, UnityEngine.Component text)
    {
        if (button == null || text == null) return false;
        try
        {
            var buttonTransform = button.transform;
            var textTransform = text.transform;
            if (buttonTransform == null || textTransform == null) return false;
            if (buttonTransform.Pointer == textTransform.Pointer) return true;
            return buttonTransform.gameObject.Pointer == textTransform.gameObject.Pointer;
        }
        catch { return false; }
    }

    /// <summary>
    /// Measures the top of the text's visible glyphs from TextMeshPro's generated mesh, not from
    /// its layout box. Invisible characters, bad material indices and out-of-range vertices are
    /// skipped. Any corner that is behind the camera or outside the window aborts with NaN. The top
    /// is returned only if it is not above titleBottom.
    /// </summary>
    private static float HintGlyphTop(TextMeshPro text, float titleBottom)
    {
        if (text == null)
        {
            return float.NaN;
        }
        try
        {
            var info = text.textInfo;
            if (info == null || info.characterCount <= 0 || info.meshInfo == null)
            {
                return float.NaN;
            }
            var textTransform = text.transform;
            if (textTransform == null)
            {
                return float.NaN;
            }

            var camera = PageCamera(text, out _);
            var viewport = PointerViewport(camera, out _);
            var xs = new List<float>(8);
            var ys = new List<float>(8);
            for (var index = 0; index < info.characterCount; index++)
            {
                var character = info.characterInfo[index];
                if (!character.isVisible)
                {
                    continue;
                }

                var material = character.materialReferenceIndex;
                if (material < 0 || material >= info.meshInfo.Length)
                {
                    continue;
                }
                var vertices = (Vector3[])info.meshInfo[material].vertices;
                if (vertices == null)
                {
                    continue;
                }

                for (var corner = 0; corner < 4; corner++)
                {
                    // vertexIndex is the first of the character's four quad vertices in its
                    // material's mesh, and the offsets 0 to 3 visit the rest.
                    var vertex = character.vertexIndex + corner;
                    if (vertex < 0 || vertex >= vertices.Length)
                    {
                        continue;
                    }
                    // Mesh vertices are local to the text, so they are moved into world space
                    // before projection.
                    var point = textTransform.TransformPoint(vertices[vertex]);
                    if (camera != null && camera.WorldToScreenPoint(point).z <= 0f)
                    {
                        return float.NaN;
                    }
                    var windows = RectTransformUtility.WorldToScreenPoint(camera, point);
                    if (!ResultPointerSpace.TryWindow(
                            viewport, windows.x, windows.y, 1f,
                            out var pointerX, out var pointerY,
                            out var viewportCause))
                    {
                        return float.NaN;
                    }
                    xs.Add(pointerX);
                    ys.Add(pointerY);
                }
            }
            if (xs.Count == 0)
            {
                return float.NaN;
            }
            return ScreenBounds.TryFromCorners(
                    xs, ys, Screen.width, Screen.height, out var rect) &&
                (!float.IsFinite(titleBottom) || rect.Y >= titleBottom)
                ? rect.Y
                : float.NaN;
        }
        catch { return float.NaN; }
    }

    /// <summary>
    /// Like TryScreenRect, but the rectangle comes from the text's textBounds. These bounds are
    /// local to the text, so each of the 8 box corners is transformed to world space before
    /// projection. Empty bounds, any corner behind the camera, or any corner outside the window
    /// give false.
    /// </summary>
    private static bool TryTextRect(TMP_Text text, out LayoutRect rect)
    {
        rect = default;
        if (text == null)
        {
            return false;
        }
        try
        {
            var bounds = text.textBounds;
            if (!(bounds.size.sqrMagnitude > 0.0001f))
            {
                return false;
            }

            var transform = text.transform;
            if (transform == null)
            {
                return false;
            }

            var camera = PageCamera(text, out _);
            var xs = new List<float>(8);
            var ys = new List<float>(8);
            for (var corner = 0; corner < 8; corner++)
            {
                var point = transform.TransformPoint(bounds.center +
                    Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1,
                        (corner & 4) == 0 ? -1 : 1)));
                if (camera != null && camera.WorldToScreenPoint(point).z <= 0f)
                {
                    return false;
                }
                var windows = RectTransformUtility.WorldToScreenPoint(camera, point);
                if (!ResultPointerSpace.TryWindow(
                        PointerViewport(camera, out _), windows.x, windows.y,
                        1f, out var pointerX, out var pointerY,
                        out var viewportCause))
                {
                    return false;
                }
                xs.Add(pointerX);
                ys.Add(pointerY);
            }
            return ScreenBounds.TryFromCorners(
                xs, ys, Screen.width, Screen.height, out rect);
        }
        catch { return false; }
    }
}
