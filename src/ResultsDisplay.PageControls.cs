/*
 * Measures and tidies the expedition success and failure results pages. It works out a heading's
 * effective opacity and the top edge of the page's action controls, and moves chosen vanilla
 * blocks off the page while remembering how to put them back. ScanFooterControls threads one
 * FooterScan value by ref through AddControl and AddActionParent. Those steps dedupe controls by
 * native pointer, so a control reached from the menu registry, the child search and an action's
 * parent is counted once. Hide and RestoreHidden share the Hidden dictionary and the _applied
 * flags. The Harmony patches hook page enabling and the failure sequence's start and end.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    // A heading's own opacity multiplied by the alpha of every canvas group above it. A missing or non-finite
    // heading alpha is NaN so its caller owns the fallback; a missing parent canvas-group alpha remains unity,
    // while a non-finite group alpha is NaN.
    private static float HeadingAlpha(TextMeshPro heading)
    {
        // A missing heading gives NaN straight away, before any component is read.
        if (heading == null) return float.NaN;
        float own;
        float group = 1f;
        try
        {
            own = heading.alpha;
            // A non-finite own alpha gives NaN rather than being clamped, so the caller can tell
            // an unreadable heading from a transparent one.
            if (!float.IsFinite(own)) return float.NaN;
            own = Mathf.Clamp01(own);
        }
        catch { return float.NaN; }

        try
        {
            Transform t = heading.transform;
            // Starts at the heading's own transform and visits at most 32 transforms upward, so a
            // deep or looping chain still ends. For example, own 0.8 under groups of 0.5 and 0.5
            // gives 0.8 × 0.25 = 0.2.
            for (int d = 0; t != null && d++ < 32; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null)
                {
                    float a = g.alpha;
                    if (!float.IsFinite(a)) return float.NaN;
                    // Each group's alpha is clamped to 0..1 before multiplying, so the product
                    // never exceeds 1.
                    group *= Mathf.Clamp01(a);
                }
            }
        }
        catch { return float.NaN; }
        return Mathf.Clamp01(own * group);
    }

    // The top of the result controls: the higher of the failure page's registered Lobby/Reboot pair and the
    // scanned footer controls. The registered pair is dropped when it lies above the scanned board top.
    private static bool LobbyButtonTop(Component page, out float top)
    {
        top = float.NaN;
        try
        {
            // Title's edge is preferred, with FailureLayoutTitle's as the fallback. With neither
            // finite there is no anchor for the scan, so this returns false and leaves top as NaN.
            float titleEdge = float.IsFinite(Title.Edge) ? Title.Edge : FailureLayoutTitle.Edge;
            if (!float.IsFinite(titleEdge)) return false;

            // Only the failure page has a registered pair. On the success page this stays NaN and
            // the scanned footer alone decides.
            CM_PageExpeditionFail fail = page != null ? page.TryCast<CM_PageExpeditionFail>() : null;
            float registeredActionTop = fail != null
                ? ResultsRegion.HighestTop(
                    VisibleTop(fail.m_btnRestartCheckpoint), VisibleTop(fail.m_btnGoToLobby))
                : float.NaN;

            FooterControls controls = ScanFooterControls(page, titleEdge, MessageGap);
            // Screen rectangles here are top-down, so a smaller value is higher. With BoardTop
            // 700, a registered top of 650 is dropped, while 699.7 survives the half-pixel
            // tolerance.
            if (float.IsFinite(registeredActionTop)
                && registeredActionTop < controls.BoardTop - 0.5f)
                registeredActionTop = float.NaN;
            float interactionTop = ResultsRegion.HighestTop(registeredActionTop, controls.FooterTop);
            top = ResultsRegion.LobbyEdge(
                float.IsFinite(interactionTop), interactionTop, float.NaN, Screen.height);
            // top may already hold a finite value when this returns false because the scan was
            // incomplete; callers should rely only on the returned flag.
            return controls.Complete && float.IsFinite(top);
        }
        catch { return false; }
    }

    private static void ApplyVanillaBlocks(Component page, bool succeeded)
    {
        if (page == null) return;

        // Artifact and report hiding apply only to success pages, and fail-block hiding only to
        // failure pages. The fail setting counts as off when its entry is absent.
        bool artifacts = succeeded && Plugin.HideVanillaArtifacts;
        bool reports = succeeded && Plugin.HideVanillaReports;
        bool failBlocks = !succeeded && Plugin.HideVanillaFailBlocks != null && Plugin.HideVanillaFailBlocks.Value;

        // A block hidden under a changed setting is put back before the new answer is applied, so flipping a
        // setting between two results restores exactly what was moved rather than rediscovering it half finished.
        if (_appliedAny && (artifacts != _appliedArtifacts || reports != _appliedPrisonerReports
                            || failBlocks != _appliedFailBlocks))
        {
            RestoreHidden();
        }
        // The new answer is recorded before the page casts below. A page that fails to cast still
        // leaves these flags matching the settings, so the next call does not restore needlessly.
        _appliedArtifacts = artifacts;
        _appliedPrisonerReports = reports;
        _appliedFailBlocks = failBlocks;
        _appliedAny = artifacts || reports || failBlocks;
        // With nothing to hide, earlier hides were already restored above, because the answer
        // changed from at least one true.
        if (!_appliedAny) return;

        if (succeeded)
        {
            CM_PageExpeditionSuccess success = page.TryCast<CM_PageExpeditionSuccess>();
            if (success == null) return;

            // When the settings are unchanged, these calls repeat on blocks already hidden; Hide
            // re-parks them at the first remembered position.
            if (artifacts)
            {
                Hide(success.m_ArtifactInventoryDisplay, "artifact inventory");
                Hide(success.m_artifactInfo_text, "artifact summary");
                Hide(success.m_checkpointUsage, "checkpoint usage");
            }
            if (reports)
            {
                if (success.m_playerReports != null)
                {
                    // Report sheets and their alignment anchors are hidden as separate arrays,
                    // each entry labelled with its index for the log.
                    int sheets = success.m_playerReports.Length;
                    for (int idx = 0; idx < sheets; idx++)
                        Hide(success.m_playerReports[idx], "prisoner report " + idx);
                }
                if (success.m_playerReportAligns != null)
                {
                    int anchors = success.m_playerReportAligns.Length;
                    for (int idx = 0; idx < anchors; idx++)
                        Hide(success.m_playerReportAligns[idx], "prisoner report anchor " + idx);
                }
            }
        }
        else
        {
            CM_PageExpeditionFail failed = page.TryCast<CM_PageExpeditionFail>();
            if (failed == null) return;

            // The failure page hides only its artifact inventory and summary; it has no
            // checkpoint-usage or report blocks handled here.
            Hide(failed.m_ArtifactInventoryDisplay, "artifact inventory");
            Hide(failed.m_artifactInfo_text, "artifact summary");
        }
    }

    // Put every block this mod moved away back exactly where it was.
    private static void RestoreHidden()
    {
        // Each block is restored inside its own try, so one destroyed or unreadable block cannot
        // stop the rest from being put back.
        foreach (KeyValuePair<nint, HiddenBlock> entry in Hidden)
        {
            HiddenBlock block = entry.Value;
            try
            {
                // Position is restored before the host is reactivated.
                if (block.Target != null) block.Target.localPosition = block.Position;
                if (block.Host != null) block.Host.SetActive(block.Active);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger?.LogWarning("[DIAG] a vanilla block could not be put back where it was: " + ex.Message);
            }
        }
        // Clearing the table lets the next Hide capture a fresh position. Resetting the flags
        // stops the next ApplyVanillaBlocks from restoring a second time.
        Hidden.Clear();
        _appliedAny = _appliedArtifacts = _appliedPrisonerReports = _appliedFailBlocks = false;
    }

    // Remember where a block is, then move it off the page and switch its host off. The remembering is what makes the
    // mod's own calls idempotent: a block already moved is only re-parked at the position it was first remembered at,
    // which is why this reads the position before moving and never reads it afterwards.
    private static void Hide(Component block, string what)
    {
        if (block == null) return;
        try
        {
            Transform target = block.transform;
            GameObject host = block.gameObject;
            // Keyed by the component's native pointer, so hiding the same component again finds
            // its first record instead of capturing the already-moved position.
            nint key = block.Pointer;

            if (!Hidden.TryGetValue(key, out HiddenBlock? remembered))
            {
                // activeSelf is stored rather than activeInHierarchy, so restoring sets back the
                // block's own flag and leaves its parents alone.
                remembered = new HiddenBlock { Target = target, Host = host, Position = target != null ? target.localPosition : Vector3.zero, Active = host != null && host.activeSelf };
                Hidden[key] = remembered;
            }

            // Only the y coordinate changes; x and z keep their remembered values.
            if (target != null) target.localPosition = new Vector3(remembered.Position.x, AwayY, remembered.Position.z);
            if (host != null && host.activeSelf) host.SetActive(false);

            // This flag is static and not cleared by RestoreHidden, so the explanation is logged
            // once per process, not once per page.
            if (!_loggedHidden)
            {
                _loggedHidden = true;
                Plugin.Logger.LogInfo("[DIAG] the vanilla " + what + " block was moved off the page and switched off so the board "
                    + "has the room; its exact original position and active state are remembered and put back the moment hiding is switched off, the page "
                    + "changes or the results screen is left. The mod never touches the text inside it.");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger?.LogWarning("[DIAG] the vanilla " + what + " block could not be hidden: " + ex.Message);
        }
    }

    private static int _hitFrame = -1;
    private static int _fontFloor = ResultsFontGrowth.MinimumReadablePixels;
    private static readonly HashSet<string> HeadingReports = new();
    private static readonly ResultNoFooterGate SuccessNoFooter = new();
    private static readonly ResultNoFooterGate FailureNoFooter = new();

    /// <summary>
    /// Snapshot taken by Hide before it moves a block; RestoreHidden writes Position and Active
    /// back.
    /// </summary>
    private sealed class HiddenBlock
    {
        public Transform? Target;
        public GameObject? Host;
        public Vector3 Position;
        public bool Active;
    }
    /// <summary>
    /// Native component pointer to its HiddenBlock. Filled only by Hide and emptied only by
    /// RestoreHidden.
    /// </summary>
    private static readonly Dictionary<nint, HiddenBlock> Hidden = new();
    private static readonly ResultEdgeGate Footer = new();
    private static float _boardFloor = float.NaN;
    private static float _fallbackOpacity = 1f;
    /// <summary>
    /// LobbyButtonTop reads this gate's Edge first and falls back to FailureLayoutTitle's.
    /// </summary>
    private static readonly ResultTitleGate Title = new();
    private static readonly ResultEdgeGate FailureLayoutTitle = new();
    private static float _fallbackFloorScale = 1f;
    private static readonly FailureSequenceReadiness FailureSequence = new();
    private static readonly ResultEdgeGate Completion = new();
    private static readonly ResultRetryCadence Retry = new();
    private static readonly ResultAnchorDrift Drift = new();
    private static readonly CompletionReadiness Readiness = new();
    private static float _iconRowBottom = float.NaN;
    private static readonly string[] CompletionNames = new[]
        {"sectorsWhiteBox", "sectorHeader", "sectorIconMain", "sectorIconSecond",
         "sectorIconThird", "sectorIconAllCompleted"};

    /// <summary>
    /// Result of one ScanFooterControls pass. Count is the active controls; ScannedCount is hidden
    /// plus active, leaving unmeasurable ones out.
    /// </summary>
    private readonly struct FooterControls
    {
        public readonly float FooterTop, BoardTop;
        public readonly int Count, ScannedCount, Hidden, HiddenPageActions, Unmeasurable;
        public readonly bool Complete, ParentCoverageComplete, OverlapsBoard;
        public readonly string Reason;
        public readonly ResultInteractionTally Tally;
        public readonly ResultBoardBand BelowActions;
        public bool ProvenEmpty => ResultInteractionScanPolicy.ProvenEmpty(
            Complete, ParentCoverageComplete, Tally);
        public FooterControls(float footerTop, float boardTop, int count, int scannedCount,
                              bool complete, bool parentCoverageComplete, bool overlapsBoard,
                              int hidden = 0, int hiddenPageActions = 0, string reason = "",
                              int unmeasurable = 0, ResultBoardBand belowActions = default)
        {
            FooterTop = footerTop; BoardTop = boardTop; Count = count; ScannedCount = scannedCount;
            Complete = complete; ParentCoverageComplete = parentCoverageComplete; OverlapsBoard = overlapsBoard;
            Hidden = hidden; HiddenPageActions = hiddenPageActions;
            // A null reason becomes empty, so readers can test Length without a null check.
            Reason = reason ?? string.Empty;
            Unmeasurable = unmeasurable;
            // The tally is rebuilt from the stored counts, so ProvenEmpty judges the same numbers
            // the fields expose.
            Tally = new ResultInteractionTally(count, hidden, hiddenPageActions, unmeasurable);
            BelowActions = belowActions;
        }
    }

    private static bool IsKnownClientHiddenLobbyAction(
        Component page, Component control)
    {
        try
        {
            CM_PageExpeditionSuccess? success = page.TryCast<CM_PageExpeditionSuccess>();
            // Matches by native pointer: the success page's leave button or the failure page's
            // lobby button. Any exception means no match.
            if (success?.m_btnLeaveExpedition != null && success.m_btnLeaveExpedition.Pointer == control.Pointer)
                return true;
            CM_PageExpeditionFail? fail = page.TryCast<CM_PageExpeditionFail>();
            return fail?.m_btnGoToLobby != null && fail.m_btnGoToLobby.Pointer == control.Pointer;
        }
        catch { return false; }
    }

    private static FooterControls ScanFooterControls(Component page, float anchorBottom, float gap,
                                                     Component? protectedPageText = null,
                                                     LayoutRect board = default, bool inspectBoard = false)
    {
        FooterScan scan = default;
        scan.page = page;
        scan.inspectBoard = inspectBoard;
        scan.board = board;
        // With no page, the result is incomplete and both edges are NaN, so no placement can be
        // made from it.
        if (scan.page == null)
            return new FooterControls(float.NaN, float.NaN, 0, 0, false, false, false,
                                      reason: "page-missing");
        scan.actions = new List<ResultActionBounds>();
        scan.seen = new HashSet<nint>();
        scan.parentSeen = new HashSet<nint>();
        scan.tally = new ResultInteractionTally(0, 0, 0, 0);
        // Only the first failure's reason is kept; every later step writes reason only while it is
        // still empty.
        scan.reason = string.Empty;
        scan.complete = true;
        scan.overlaps = false;
        scan.client = false;
        scan.parentCoverageComplete = true;
        // An unreadable network role does not stop the scan; it only marks the result incomplete.
        try { scan.client = ResultPageRolePolicy.IsClient(ResultPageRolePolicy.Of(SNetwork.SNet.IsMaster)); }
        catch { scan.complete = false; scan.reason = "client-state-unreadable"; }

        try
        {
            CM_PageBase? basePage = scan.page.TryCast<CM_PageBase>();
            if (basePage == null)
            {
                scan.complete = false;
                if (scan.reason.Length == 0) scan.reason = "page-type-unreadable";
            }
            else
            {
                var registry = basePage.m_allItems;
                if (registry == null)
                {
                    scan.complete = false;
                    if (scan.reason.Length == 0) scan.reason = "registry-unreadable";
                }
                else
                {
                    // A registry entry that is not a CM_Item cannot be measured. It is counted as
                    // active, so the page can never be proven clear while it exists.
                    for (int i = 0; i < registry.Length; i++)
                    {
                        iCellMenuCursorItem? item = registry[i];
                        if (item == null) continue;
                        CM_Item? typedItem = item.TryCast<CM_Item>();
                        if (typedItem == null)
                        {
                            scan.tally = scan.tally.ActiveControl();
                            scan.complete = false;
                            if (scan.reason.Length == 0) scan.reason = "registry-entry-unreadable";
                            continue;
                        }
                        AddControl(typedItem, ref scan);
                    }
                }
            }
            // The child searches include inactive objects, so hidden controls are tallied too.
            // Anything the registry already reached is skipped by the seen set in AddControl.
            foreach (CM_Item item in scan.page.GetComponentsInChildren<CM_Item>(true)) AddControl(item, ref scan);
            foreach (Button button in scan.page.GetComponentsInChildren<Button>(true))
                if (button != null) AddControl(button.TryCast<Component>(), ref scan);

            CM_PageExpeditionSuccess? success = scan.page.TryCast<CM_PageExpeditionSuccess>();
            if (success != null)
            {
                // The page's own action parent is required on both page types; the failure page's
                // restart button is optional.
                AddActionParent(success.m_btnLeaveExpedition, true, ref scan);
            }
            else
            {
                CM_PageExpeditionFail? fail = scan.page.TryCast<CM_PageExpeditionFail>();
                if (fail == null)
                {
                    scan.complete = false;
                    scan.parentCoverageComplete = false;
                    if (scan.reason.Length == 0) scan.reason = "failure-page-type-unreadable";
                }
                else
                {
                    AddActionParent(fail.m_btnGoToLobby, true, ref scan);
                    AddActionParent(fail.m_btnRestartCheckpoint, false, ref scan);
                }
            }
        }
        catch { scan.complete = false; scan.parentCoverageComplete = false; if (scan.reason.Length == 0) scan.reason = "page-scan-failed"; }
        // Page text the caller protects is treated as one more action rectangle. If it is active
        // but unmeasurable, it counts as an active control, not an unmeasurable one.
        if (protectedPageText != null)
        {
            try
            {
                if (protectedPageText.gameObject.activeInHierarchy)
                {
                    if (!TryScreenRect(protectedPageText, out LayoutRect textRect))
                        scan.tally = scan.tally.ActiveControl();
                    else
                    {
                        scan.actions.Add(new ResultActionBounds(textRect, protectedPageText: true));
                        // Unlike AddControl, this overlap test does not skip clients, and it uses
                        // the same 6-unit margin.
                        if (scan.inspectBoard && ResultInteractionStripPolicy.OverlapsBoard(textRect, scan.board, 6f))
                            scan.overlaps = true;
                    }
                }
            }
            catch
            {
                scan.complete = false;
                if (scan.reason.Length == 0) scan.reason = "protected-text-unreadable";
            }
        }

        // The strip is resolved from the anchor bottom, the gap and every collected rectangle. If
        // that fails, the strip is reset to its default and the scan is incomplete.
        if (!ResultInteractionStripPolicy.TryResolve(anchorBottom, gap, scan.actions, out ResultInteractionStrip strip))
        {
            scan.complete = false;
            strip = default;
            if (scan.reason.Length == 0) scan.reason = "strip-unresolved";
        }
        // A page whose action parents were not fully covered is never reported complete, even if
        // every control read cleanly.
        if (!scan.parentCoverageComplete) scan.complete = false;
        if (!scan.complete && scan.reason.Length == 0) scan.reason = "structural-coverage-unreadable";
        // The band below the actions starts at the strip's board top when finite, or else at the
        // anchor bottom plus the gap. The call's success flag is ignored, and whatever it writes
        // to below is returned.
        ResultBoardBands.TryBelowActions(float.IsFinite(strip.BoardTop) ? strip.BoardTop : anchorBottom + gap,
            Screen.height, scan.actions, gap, out ResultBoardBand below);
        return new FooterControls(strip.FooterTop, strip.BoardTop,
            scan.tally.Active, scan.tally.Hidden + scan.tally.Active,
            scan.complete, scan.parentCoverageComplete, scan.overlaps,
            scan.tally.Hidden, scan.tally.HiddenPageActions, scan.reason, scan.tally.Unmeasurable, below);
    }

    // Project a component's renderer bounds, or otherwise its RectTransform rectangle, to a top-down screen
    // rectangle. Any corner behind the camera or not finite leaves the rectangle unmeasurable.
    private static bool TryScreenRect(Component component, out LayoutRect rect)
    {
        rect = default;
        if (component == null) return false;
        try
        {
            // The camera is chosen in this order: the menu page camera, then the canvas's world
            // camera for a non-overlay canvas, then Camera.main, then the first active and enabled
            // camera. An overlay canvas forces no camera.
            Camera? camera = CM_PageBase.Camera;
            Canvas? canvas = component.GetComponentInParent<Canvas>();
            bool overlay = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay;
            if (canvas != null && !overlay && canvas.worldCamera != null) camera = canvas.worldCamera;
            if (!overlay && camera == null)
            {
                camera = Camera.main;
                if (camera == null)
                {
                    var cameras = Camera.allCameras;
                    if (cameras != null)
                    {
                        foreach (Camera candidate in cameras)
                        {
                            if (candidate != null && candidate.isActiveAndEnabled)
                            {
                                camera = candidate;
                                break;
                            }
                        }
                    }
                }
            }
            if (overlay) camera = null;

            Renderer? renderer = component.GetComponent<Renderer>();
            // Renderer bounds are used only with a camera and a box whose squared size exceeds
            // 0.0001, a diagonal over 0.01 units. Otherwise the RectTransform rectangle is
            // projected.
            bool useBounds = renderer != null && camera != null && renderer.bounds.size.sqrMagnitude > 0.0001f;
            RectTransform? rectTransform = component.transform.TryCast<RectTransform>();
            if (!useBounds && rectTransform == null) return false;
            Bounds bounds = useBounds ? renderer!.bounds : default;
            Rect local = useBounds ? default : rectTransform!.rect;
            // Corner i picks each axis from its bits: bit 0 for x, bit 1 for y and bit 2 for z. So
            // i = 5 is +x, −y, +z, and a flat rectangle uses only the first two bits.
            int corners = useBounds ? 8 : 4;
            var xs = new List<float>(corners);
            var ys = new List<float>(corners);
            for (int i = 0; i < corners; i++)
            {
                Vector3 world = useBounds
                    ? bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))
                    : rectTransform!.TransformPoint(new Vector3((i & 1) == 0 ? local.xMin : local.xMax,
                                                                (i & 2) == 0 ? local.yMin : local.yMax, 0f));
                // A corner on or behind the camera plane would project mirrored, so the whole
                // rectangle is refused.
                if (camera != null && camera.WorldToScreenPoint(world).z <= 0f) return false;
                Vector2 screen = RectTransformUtility.WorldToScreenPoint(camera, world);
                if (!float.IsFinite(screen.x) || !float.IsFinite(screen.y)) return false;
                xs.Add(screen.x);
                // Unity screen y grows upward; it is flipped to top-down, so y 100 on a 1080-pixel
                // screen becomes 980.
                ys.Add(Screen.height - screen.y);
            }
            return ScreenBounds.TryFromCorners(xs, ys, Screen.width, Screen.height, out rect);
        }
        catch (System.Exception ex)
        {
            // The warning is logged once, through a static flag; later failures return false
            // silently.
            if (!_loggedMeasure)
            {
                _loggedMeasure = true;
                Plugin.Logger?.LogWarning("[DIAG] failure heading screen projection failed; the rectangle is unmeasurable this frame, "
                    + "so nothing is placed from it: " + ex.Message);
            }
            return false;
        }
    }

    // Count one control of the page once, however many sources reach it: a hidden control is tallied as hidden (a
    // page action when the success page hides it, or when it is the lobby action a client is known not to be
    // shown), an active one as active with its rectangle added to the actions, and an active one whose rectangle
    // cannot be read as unmeasurable.
    private static void AddControl(Component? control, ref FooterScan scan)
    {
        if (control == null) return;
        nint pointer = control.Pointer;
        // A zero pointer, or one already seen this scan, is ignored, which is what makes repeated
        // sources harmless.
        if (pointer == IntPtr.Zero || !scan.seen.Add(pointer)) return;

        bool active;
        try { active = control.gameObject.activeInHierarchy; }
        catch
        {
            // A control whose state cannot be read counts as active, and the scan can no longer
            // prove the page clear.
            scan.tally = scan.tally.ActiveControl();
            scan.complete = false;
            if (scan.reason.Length == 0) scan.reason = "active-read-failed";
            return;
        }
        if (!active)
        {
            bool pageAction;
            // On the success page any hidden control counts as a page action. On the failure page
            // only the lobby button does.
            try { pageAction = scan.page.TryCast<CM_PageExpeditionSuccess>() != null || IsKnownClientHiddenLobbyAction(scan.page, control); }
            catch { pageAction = false; }
            scan.tally = scan.tally.HiddenControl(pageAction);
            return;
        }
        // An active control that cannot be projected adds no rectangle and no overlap, but the
        // unmeasurable count keeps it visible to the tally.
        if (!TryScreenRect(control, out LayoutRect rect))
        {
            scan.tally = scan.tally.UnmeasurableControl();
            return;
        }

        scan.tally = scan.tally.ActiveControl();
        scan.actions.Add(new ResultActionBounds(rect));
        // As with an incomplete scan, only a local page defers on an overlapping control.
        if (scan.inspectBoard && !scan.client && ResultInteractionStripPolicy.OverlapsBoard(rect, scan.board, 6f))
            scan.overlaps = true;
    }

    // Scan every control under the parent of a page's own action once, so the whole action group is counted.
    private static void AddActionParent(Component? source, bool required, ref FooterScan scan)
    {
        if (source == null)
        {
            // A missing optional source, such as the restart button, is skipped without harm. A
            // missing required one breaks parent coverage.
            if (!required) return;
            scan.parentCoverageComplete = false;
            scan.complete = false;
            if (scan.reason.Length == 0) scan.reason = "action-source-missing";
            return;
        }
        try
        {
            Transform? parent = source.transform.parent;
            if (parent == null)
            {
                scan.parentCoverageComplete = false;
                scan.complete = false;
                if (scan.reason.Length == 0) scan.reason = "action-parent-missing";
                return;
            }
            nint parentPointer = parent.Pointer;
            if (parentPointer == IntPtr.Zero)
            {
                scan.parentCoverageComplete = false;
                scan.complete = false;
                if (scan.reason.Length == 0) scan.reason = "action-parent-unreadable";
                return;
            }
            // A parent already scanned is skipped, so lobby and restart buttons sharing one parent
            // are scanned once.
            if (!scan.parentSeen.Add(parentPointer)) return;
            // Every CM_Item and Button under the parent is counted, including inactive ones, so
            // the whole action group is tallied.
            foreach (CM_Item item in parent.GetComponentsInChildren<CM_Item>(true)) AddControl(item, ref scan);
            foreach (Button button in parent.GetComponentsInChildren<Button>(true))
                if (button != null) AddControl(button.TryCast<Component>(), ref scan);
        }
        catch
        {
            scan.parentCoverageComplete = false;
            scan.complete = false;
            if (scan.reason.Length == 0) scan.reason = "action-parent-scan-failed";
        }
    }

    // State shared by one footer-control scan and the steps it hands each control to.
    private struct FooterScan
    {
        /// <summary>
        /// Starts true and is only ever cleared during a scan, so any single failure makes the
        /// result incomplete.
        /// </summary>
        public bool complete;
        public string reason;
        public HashSet<nint> seen;
        public ResultInteractionTally tally;
        public bool client;
        public Component page;
        public List<ResultActionBounds> actions;
        public bool inspectBoard;
        public LayoutRect board;
        public bool overlaps, parentCoverageComplete;
        public HashSet<nint> parentSeen;
    }
}

/// <summary>
/// On success-page enable, the first-priority prefix starts page handling before other prefixes and
/// before the game's OnEnable runs. The postfix then stores the instance.
/// </summary>
[HarmonyPatch(typeof(CellMenu.CM_PageExpeditionSuccess), nameof(CellMenu.CM_PageExpeditionSuccess.OnEnable))]
internal static class SuccessResultsPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Prefix(CellMenu.CM_PageExpeditionSuccess __instance) => ResultsDisplay.BeginSuccessPage(__instance);

    [HarmonyPostfix]
    private static void Postfix(CellMenu.CM_PageExpeditionSuccess __instance)
    {
        ResultsDisplay.Success = __instance;
    }
}

/// <summary>
/// Same pairing for the failure page: begin before OnEnable, then store the instance once it has
/// run.
/// </summary>
[HarmonyPatch(typeof(CellMenu.CM_PageExpeditionFail), nameof(CellMenu.CM_PageExpeditionFail.OnEnable))]
internal static class FailureResultsPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void Prefix(CellMenu.CM_PageExpeditionFail __instance) => ResultsDisplay.BeginFailurePage(__instance);

    [HarmonyPostfix]
    private static void Postfix(CellMenu.CM_PageExpeditionFail __instance) => ResultsDisplay.Fail = __instance;
}

/// <summary>
/// Receives the coroutine enumerator the failure sequence method returned. HarmonyWrapSafe keeps an
/// exception in this postfix from reaching the game's call.
/// </summary>
[HarmonyPatch(typeof(CellMenu.CM_PageExpeditionFail), nameof(CellMenu.CM_PageExpeditionFail.ExpeditionFailedSequence))]
internal static class FailureSequenceStartedPatch
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(CellMenu.CM_PageExpeditionFail __instance, Il2CppSystem.Collections.IEnumerator __result) =>
        ResultsDisplay.FailureSequenceStarted(__instance, __result);
}

[HarmonyPatch(typeof(CellMenu.CM_PageExpeditionFail._ExpeditionFailedSequence_d__18), nameof(CellMenu.CM_PageExpeditionFail._ExpeditionFailedSequence_d__18.MoveNext))]
internal static class FailureSequenceFinishedPatch
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(
        CellMenu.CM_PageExpeditionFail._ExpeditionFailedSequence_d__18 __instance, bool __result)
    {
        // MoveNext returns true while the coroutine still has steps. Only its final false call
        // reports the sequence finished, with the owning page and the enumerator's native pointer.
        if (__result) return;
        ResultsDisplay.FailureSequenceFinished(__instance.__4__this,
            ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)__instance).Pointer);
    }
}
