/*
 * Hides the game's own result-page blocks in one of two ways and keeps what is needed to undo it.
 * MoveOffPage shifts a block to AwayY and deactivates it. SuppressVisual leaves the block in place
 * and zeroes only its drawing. Both store the prior state in the shared Hidden ledger, keyed by
 * native pointer. ScanActionParent walks the pressable items under a control's parent into a
 * by-ref ActionScan, while snapshots like FooterControls hold a scan's totals. Harmony patches
 * pass ResultsDisplay the success and failure pages, the start and end of the failure sequence and
 * each CM_PageBase.UpdateButtonPress call, and ResultInk, ResultChromeTheme and
 * ResultChromeMetrics supply colours, a luminance contrast ratio, labels and screen-scaled sizes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay {
    /// <summary>
    /// Records the block's local position and active flag through Hidden.HoldMove before changing
    /// anything, so the restore has the state from before hiding. The new X and Z come from the
    /// returned hold rather than the live position, and only Y is replaced with AwayY. Any
    /// exception, a null block included, is caught and logged as a warning.
    /// </summary>
    private static void MoveOffPage(Component block, string what) {
        try {
            Transform transform = block.transform;
            GameObject gameObject = block.gameObject;
            nint pointer = block.Pointer;
            // The pointer and game object are read before this check, but a missing transform
            // returns before anything is recorded or moved.
            if (transform == null) {
                return;
            }
            Vector3 position = transform.localPosition;
            ResultVanillaHold hold = Hidden.HoldMove(pointer, transform, gameObject, position.x, position.y, position.z,
                gameObject != null && gameObject.activeSelf);
            transform.localPosition = new Vector3(hold.X, AwayY, hold.Z);
            // Deactivation happens after HoldMove, so the active flag passed to the ledger is the
            // one from before hiding.
            if (gameObject != null && gameObject.activeSelf) {
                gameObject.SetActive(false);
            }
            // _loggedHidden keeps this explanation to a single log line while the flag stays set,
            // rather than one per block or call.
            if (!_loggedHidden) {
                _loggedHidden = true;
                Plugin.Logger.LogInfo("[DIAG] the vanilla " + what + " block was moved off the page and switched off so the board has the room; its exact original position and active state are remembered and put back the moment hiding is switched off, the page changes or the results screen is left. The mod never touches the text inside it.");
            }
        } catch (Exception ex) {
            Plugin.Logger?.LogWarning("[DIAG] the vanilla " + what + " block could not be hidden: " + ex.Message);
        }
    }

    /// <summary>
    /// Switches a block off at the drawing level only. When the ledger has no hold for this
    /// pointer, or its hold has no visual part yet, it snapshots the CanvasGroup alpha and every
    /// child renderer that is currently drawing, inactive children included. Later calls reuse the
    /// stored hold. ReapplyDrawing runs on every call, so each call pushes the hidden state again.
    /// </summary>
    private static void SuppressVisual(Component block, string what) {
        try {
            nint pointer = block.Pointer;
            ResultVanillaHold hold;
            if (!Hidden.TryGetValue(pointer, out hold) || !hold.VisualHeld) {
                CanvasGroup group;
                try {
                    group = block.GetComponent<CanvasGroup>();
                } catch {
                    group = null;
                }
                Renderer[] renderers = block.GetComponentsInChildren<Renderer>(true);
                List<Renderer> enabledRenderers = new List<Renderer>();
                if (renderers != null) {
                    for (int i = 0; i < renderers.Length; i++) {
                        Renderer renderer = renderers[i];
                        if (renderer == null) {
                            continue;
                        }
                        bool isEnabled;
                        try {
                            isEnabled = renderer.enabled;
                        } catch {
                            // A renderer whose flag cannot be read is treated as off. It stays out
                            // of the hold, so it is never switched off or restored.
                            isEnabled = false;
                        }
                        if (isEnabled) {
                            enabledRenderers.Add(renderer);
                        }
                    }
                }
                CanvasRenderer[] canvasRenderers = block.GetComponentsInChildren<CanvasRenderer>(true);
                List<CanvasRenderer> visibleCanvasRenderers = new List<CanvasRenderer>();
                List<float> alphas = new List<float>();
                if (canvasRenderers != null) {
                    for (int i = 0; i < canvasRenderers.Length; i++) {
                        CanvasRenderer canvasRenderer = canvasRenderers[i];
                        if (canvasRenderer == null) {
                            continue;
                        }
                        float alpha;
                        try {
                            alpha = canvasRenderer.GetAlpha();
                        } catch {
                            // An unreadable alpha is taken as 1, so the renderer is still recorded
                            // as visible and restored at full opacity.
                            alpha = 1f;
                        }
                        // Only renderers with nonzero alpha are kept, paired index for index with
                        // their alphas, so restoring never raises one that was already invisible.
                        if (alpha != 0f) {
                            visibleCanvasRenderers.Add(canvasRenderer);
                            alphas.Add(alpha);
                        }
                    }
                }
                // Every collected renderer was enabled, so each saved state is true. The array
                // only has to line up with enabledRenderers.
                bool[] rendererStates = new bool[enabledRenderers.Count];
                for (int i = 0; i < rendererStates.Length; i++) {
                    rendererStates[i] = true;
                }
                // ToArray hands the ledger new arrays, so the local lists are not shared with the
                // hold.
                hold = Hidden.HoldVisual(pointer, group, group != null ? group.alpha : 1f,
                    enabledRenderers.ToArray(), rendererStates, visibleCanvasRenderers.ToArray(), alphas.ToArray());
            }
            // Runs whether the hold was just built or found in the ledger.
            ReapplyDrawing(hold);
            // The key joins a fixed prefix to the block name, so OncePerPage can tell blocks apart
            // in HeadingReports.
            if (ResultReportPolicyStrict.OncePerPage(HeadingReports, "vanilla-block-drawing-" + what)) {
                Plugin.Logger?.LogInfo("[DIAG] the vanilla block '" + what + "' was switched off at the drawing only: it is still on the page, still registered and still pressable where the game put it - only its pixels are gone (alpha 0, its own renderers off) - because moving or deactivating it would take a control the page hung inside it with it. The exact alpha and renderer states are recorded and put back the moment hiding is switched off, the page changes or the results screen is left; no CanvasGroup was added to the game's object and no raycast flag was touched (1.19.59).");
            }
        } catch (Exception ex) {
            Plugin.Logger?.LogWarning("[DIAG] the vanilla " + what + " block could not have its drawing switched off: " + ex.Message);
        }
    }

    /// <summary>
    /// Frame markers start at -1, which Unity's frame counter never reports, so they match no real
    /// frame until set.
    /// </summary>
    private static int _hitFrame = -1;
    private static int _fontFloor = 6;
    private static readonly HashSet<string> HeadingReports = new HashSet<string>();
    private static readonly ResultNoFooterGate SuccessNoFooter = new ResultNoFooterGate();
    private static readonly ResultNoFooterGate FailureNoFooter = new ResultNoFooterGate();
    private static readonly ResultClientWallGate ClientWall = new ResultClientWallGate();
    private static int _slotFrame = -1;
    /// <summary>
    /// A single ledger, keyed by the block's native pointer, holds both the moved position from
    /// MoveOffPage and the drawing snapshot from SuppressVisual.
    /// </summary>
    private static readonly ResultVanillaHoldLedger Hidden = new ResultVanillaHoldLedger();
    /// <summary>
    /// Negative infinity makes any elapsed time measured from this value infinite until a real time
    /// is stored.
    /// </summary>
    private static float _vanillaHiddenAt = float.NegativeInfinity;
    private static int _vanillaRefusalFrame = -1;
    private static int _scrollFirst = 1;
    private static readonly ResultScrollLatch _scrollLatch = new ResultScrollLatch();
    private static readonly ResultWheelRouter _wheel = new ResultWheelRouter();
    private static readonly ResultWheelSteps _wheelSteps = new ResultWheelSteps();
    private static readonly ResultEdgeGate Footer = new ResultEdgeGate();
    private static readonly ResultTitleGate Title = new ResultTitleGate();
    private static readonly ResultEdgeGate FailureLayoutTitle = new ResultEdgeGate();
    private static readonly FailureSequenceReadiness FailureSequence = new FailureSequenceReadiness();
    private static readonly ResultEdgeGate Completion = new ResultEdgeGate();
    private static readonly ResultRetryCadence Retry = new ResultRetryCadence();
    private static readonly ResultAnchorDrift Drift = new ResultAnchorDrift();
    private static string _relayoutReason = string.Empty;
    /// <summary>
    /// NaN compares false with every number, so no threshold test on these measurements passes
    /// until a value is stored.
    /// </summary>
    private static float _widthProbe = float.NaN;
    private static float _drawnFloorCompletion = float.NaN;
    private static readonly ResultFinalGate FinalLayout = new ResultFinalGate();
    private static int _finalFirstFrame = -1;
    private static readonly RevealProgressClock RevealClock = new RevealProgressClock();
    private static string _completionPartSignature = string.Empty;
    private static int _failureWallFirstFrame = -1;
    private static readonly CompletionReadiness Readiness = new CompletionReadiness();
    private static float _readableFloor = float.NaN;
    private static float _boardFloor = float.NaN;
    private static float _fallbackOpacity = 1f;
    private static float _fallbackFloorScale = 1f;
    private static int _boardDrawnFrame = -1;
    private static float _iconRowBottom = float.NaN;
    private static readonly ResultSettlementSession Session = new ResultSettlementSession();
    private static readonly ResultChromeInputGate ToggleGate = new ResultChromeInputGate();
    private static readonly ResultChromeCommit ChromePlaces = new ResultChromeCommit();
    private static readonly ResultChromeSettle ChromeAnchorSettle = new ResultChromeSettle();
    private static readonly ResultChromeProbe ChromeFrame = new ResultChromeProbe();
    private static readonly List<LayoutRect> ChromeNative = new List<LayoutRect>(8);
    private static int _chromeDrawnFrame = -1;
    private static string _chromeWhy = string.Empty;
    private static ResultPointerSample _pointer = ResultPointerSample.None;
    private static readonly ResultPointerFrameCache PointerFrame = new ResultPointerFrameCache();
    private static ResultPointerSession _pointerSession = ResultPointerSession.None;
    private static ResultPressSource _pressSource = ResultPressSource.None;
    private static int _pressFrame = -1;
    private static ResultPressFrame _pressFrameValue = ResultPressFrame.Unavailable;
    private static int _dispatchFrame = -1;
    private static ResultPressDispatch _dispatchValue = ResultPressDispatch.None;
    private static ResultPressAnswer _pressAnswer = ResultPressAnswer.None;
    private static string _pointerNote = string.Empty;
    private static int _toggleStyleSize = -1;
    private static int _titleStyleSize = -1;
    private static int _hintStyleSize = -1;
    private static string _spaceReported = string.Empty;
    private static string _pointerLogged = string.Empty;
    private static bool _roleReadable = true;
    private static int _safeFrame = -1;
    private static readonly string[] CompletionNames = new string[] {
        "sectorHeader", "sectorIconMain", "sectorIconSecond", "sectorIconThird", "sectorIconAllCompleted"
    };

    /// <summary>
    /// Collects the pressable items under the parent of source into scan. A null source is ignored
    /// when optional. When it is required, or when the parent is missing or has a zero pointer,
    /// both completeness flags drop and reason is filled. Only the first reason written is kept.
    /// </summary>
    private static void ScanActionParent(Component source, bool required, ref ActionScan scan) {
        if (source == null) {
            if (!required) {
                return;
            }
            scan.parentCoverageComplete = false;
            scan.complete = false;
            if (scan.reason.Length == 0) {
                scan.reason = "action-source-missing";
            }
            return;
        }
        try {
            Transform parent = source.transform.parent;
            if (parent == null) {
                scan.parentCoverageComplete = false;
                scan.complete = false;
                if (scan.reason.Length == 0) {
                    scan.reason = "action-parent-missing";
                }
                return;
            }
            nint parentPointer = parent.Pointer;
            if (parentPointer == IntPtr.Zero) {
                scan.parentCoverageComplete = false;
                scan.complete = false;
                if (scan.reason.Length == 0) {
                    scan.reason = "action-parent-unreadable";
                }
                return;
            }
            // Add returns false for a parent already scanned through a sibling, so each parent's
            // subtree is walked once per scan.
            if (!scan.parentSeen.Add(parentPointer)) {
                return;
            }
            // Passing true includes inactive children, and GetComponentsInChildren also returns
            // components on the parent itself.
            foreach (CM_Item item in parent.GetComponentsInChildren<CM_Item>(true)) {
                ScanActionItem(item, ref scan);
            }
            foreach (Button button in parent.GetComponentsInChildren<Button>(true)) {
                if (button != null) {
                    ScanActionItem(button.TryCast<Component>(), ref scan);
                }
            }
        } catch {
            scan.parentCoverageComplete = false;
            scan.complete = false;
            if (scan.reason.Length == 0) {
                scan.reason = "action-parent-scan-failed";
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of one footer scan. The constructor turns a null reason or wall into
    /// empty text and builds Tally from count, hidden, hiddenPageActions and unmeasurable.
    /// ProvenEmpty judges those four together with the two completeness flags. PressableTop
    /// defaults to NaN when not given.
    /// </summary>
    private readonly struct FooterControls {
        public readonly float FooterTop;
        public readonly float BoardTop;
        public readonly int Count;
        public readonly int ScannedCount;
        public readonly int Hidden;
        public readonly int HiddenPageActions;
        public readonly int Unmeasurable;
        public readonly bool Complete;
        public readonly bool ParentCoverageComplete;
        public readonly bool OverlapsBoard;
        public readonly string Reason;
        public readonly ResultInteractionTally Tally;
        public readonly ResultBoardBand BelowActions;
        public readonly float PressableTop;
        public readonly int BeyondColumn;
        public readonly string Wall;
        public readonly ResultFixedBlocker Blocker;
        public readonly int Blockers;

        public bool ProvenEmpty => ResultInteractionScanPolicy.ProvenEmpty(Complete, ParentCoverageComplete, Tally);

        public FooterControls(float footerTop, float boardTop, int count, int scannedCount, bool complete,
            bool parentCoverageComplete, bool overlapsBoard, int hidden = 0, int hiddenPageActions = 0,
            string reason = "", int unmeasurable = 0, ResultBoardBand belowActions = default,
            float pressableTop = float.NaN, ResultFixedBlocker blocker = default, int blockers = 0,
            int beyondColumn = 0, string wall = "") {
            FooterTop = footerTop;
            BoardTop = boardTop;
            Count = count;
            ScannedCount = scannedCount;
            Complete = complete;
            ParentCoverageComplete = parentCoverageComplete;
            OverlapsBoard = overlapsBoard;
            Hidden = hidden;
            HiddenPageActions = hiddenPageActions;
            Reason = reason ?? string.Empty;
            Unmeasurable = unmeasurable;
            BeyondColumn = beyondColumn;
            Wall = wall ?? string.Empty;
            Tally = new ResultInteractionTally(count, hidden, hiddenPageActions, unmeasurable);
            BelowActions = belowActions;
            PressableTop = pressableTop;
            Blocker = blocker;
            Blockers = blockers;
        }
    }

    /// <summary>
    /// Where the client wall can sit: the host slot top, the hint glyph top, the chosen Top and the
    /// source that supplied it. Fits is false when Top is NaN or infinite.
    /// </summary>
    private readonly struct ResultClientSlotEvidence {
        public readonly float HostSlotTop;
        public readonly float HintGlyphTop;
        public readonly float Top;
        public readonly ResultClientWallSource Source;

        public ResultClientSlotEvidence(float hostSlotTop, float hintGlyphTop, float top, ResultClientWallSource source) {
            HostSlotTop = hostSlotTop;
            HintGlyphTop = hintGlyphTop;
            Top = top;
            Source = source;
        }

        public bool Fits => float.IsFinite(Top);
    }

    /// <summary>
    /// Mutable scan state passed by ref, so every helper writes into the caller's copy. Its sets
    /// and lists are references, so a copied struct still shares them with the original.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ActionScan {
        public bool complete;
        public string reason;
        public HashSet<nint> seen;
        public ResultInteractionTally tally;
        public bool client;
        public Component page;
        public bool succeeded;
        public List<ResultActionBounds> actions;
        public List<Component> owners;
        public bool inspectBoard;
        public LayoutRect board;
        public bool overlaps;
        public int blockers;
        public ResultFixedBlocker blocker;
        public bool parentCoverageComplete;
        public HashSet<nint> parentSeen;
    }
}

/// <summary>
/// BeginSuccessPage runs ahead of other prefixes and the page's own OnEnable. The page is stored in
/// ResultsDisplay.Success only after OnEnable has finished.
/// </summary>
[HarmonyPatch(typeof(CM_PageExpeditionSuccess), "OnEnable")]
internal static class SuccessResultsPatch {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(CM_PageExpeditionSuccess __instance) {
        ResultsDisplay.BeginSuccessPage(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(CM_PageExpeditionSuccess __instance) {
        ResultsDisplay.Success = __instance;
    }
}

/// <summary>
/// Same order as the success page: BeginFailurePage first, then ResultsDisplay.Fail once OnEnable
/// has finished.
/// </summary>
[HarmonyPatch(typeof(CM_PageExpeditionFail), "OnEnable")]
internal static class FailureResultsPatch {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(CM_PageExpeditionFail __instance) {
        ResultsDisplay.BeginFailurePage(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(CM_PageExpeditionFail __instance) {
        ResultsDisplay.Fail = __instance;
    }
}

/// <summary>
/// Receives the enumerator the game returns for the failure sequence before it is stepped.
/// HarmonyWrapSafe keeps an exception from this postfix out of the game's call.
/// </summary>
[HarmonyPatch(typeof(CM_PageExpeditionFail), "ExpeditionFailedSequence")]
internal static class FailureSequenceStartedPatch {
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(CM_PageExpeditionFail __instance, Il2CppSystem.Collections.IEnumerator __result) {
        ResultsDisplay.FailureSequenceStarted(__instance, __result);
    }
}

/// <summary>
/// MoveNext returns false once the sequence has run out, so FailureSequenceFinished is called only
/// on that last step. It gets the page from __4__this and the iterator's own pointer.
/// </summary>
[HarmonyPatch(typeof(CM_PageExpeditionFail._ExpeditionFailedSequence_d__18), "MoveNext")]
internal static class FailureSequenceFinishedPatch {
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(CM_PageExpeditionFail._ExpeditionFailedSequence_d__18 __instance, bool __result) {
        if (__result) {
            return;
        }
        ResultsDisplay.FailureSequenceFinished(__instance.__4__this, __instance.Pointer);
    }
}

/// <summary>
/// Returning false skips the game's UpdateButtonPress for that call. If ShouldSuppressNativePress
/// throws, the press runs as normal.
/// </summary>
[HarmonyPatch(typeof(CM_PageBase), "UpdateButtonPress", new Type[] { })]
internal static class SettlementPressPatch {
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(CM_PageBase __instance) {
        try {
            return !ResultsDisplay.ShouldSuppressNativePress(__instance);
        } catch {
            return true;
        }
    }
}

/// <summary>
/// A colour as four floats, stored without clamping. FromRgb splits a 24-bit value into bytes and
/// divides each by 255, so 0x336699 gives R 51/255 = 0.2, G 102/255 = 0.4 and B 153/255 = 0.6.
/// WithAlpha passes alpha through unchanged, while Quiet clamps it to 0..1.
/// </summary>
public readonly struct ResultInk {
    public readonly float R;
    public readonly float G;
    public readonly float B;
    public readonly float A;
    public ResultInk(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    /// <summary>A colour from a 0xRRGGBB value.</summary>
    public static ResultInk FromRgb(uint rgb, float alpha = 1f) => new ResultInk(
        (float)(rgb >> 16 & 0xFFu) / 255f,
        (float)(rgb >> 8 & 0xFFu) / 255f,
        (float)(rgb & 0xFFu) / 255f,
        alpha);

    public ResultInk WithAlpha(float alpha) => new ResultInk(R, G, B, alpha);

    /// <summary>The same colour with its alpha set to the share, clamped to 0..1.</summary>
    public ResultInk Quiet(float share) => new ResultInk(
        R, G, B, Math.Max(0f, Math.Min(1f, share)));
}

/// <summary>State palettes, centralized contrast, and the localized chrome labels.</summary>
public static class ResultChromeTheme {
    public const float RowBandShare = 0.03f;
    public const float SectionBandShare = 0.085f;
    public const float FocusRule = 2f;
    public const float ControlPadX = 6f;
    public const float HeaderRule = 2f;
    public const float HeaderBandAlpha = 0.92f;
    public const string FigureStyleLabel = "spawn-figure";
    /// <summary>
    /// Anything other than exactly "en" gets the non-English label. The check runs on every read,
    /// so a language change shows on the next read.
    /// </summary>
    public static string TitleLabel => CombatStrings.Language == "en" ? "COMBAT BOARD" : "战斗结算看板";
    public static string ShortTitleLabel => CombatStrings.Language == "en" ? "BOARD" : "结算";
    public static string KeyHintLabel => CombatStrings.Language == "en"
        ? "F8 show/hide  wheel scroll"
        : "F8 显示/隐藏  滚轮 滚动";

    /// <summary>
    /// The lighter luminance plus 0.05 is divided by the darker plus 0.05, so argument order does
    /// not matter. The result runs from 1 for equal luminance to 21 for white against black (1.05 /
    /// 0.05). Alpha is ignored.
    /// </summary>
    public static float Contrast(ResultInk a, ResultInk b) {
        float la = RelativeLuminance(a), lb = RelativeLuminance(b);
        float bright = Math.Max(la, lb), dim = Math.Min(la, lb);
        return (bright + 0.05f) / (dim + 0.05f);
    }
    /// <summary>
    /// A weighted sum of the linearised channels. The weights add to 1, so white gives 1 and black
    /// gives 0.
    /// </summary>
    public static float RelativeLuminance(ResultInk ink) =>
        0.2126f * Channel(ink.R) + 0.7152f * Channel(ink.G) + 0.0722f * Channel(ink.B);
    /// <summary>
    /// NaN or infinite channels count as 0, and the rest are clamped to 0..1 before the sRGB curve.
    /// Values up to 0.03928 scale linearly by 1/12.92, while higher ones use the 2.4 power, so 0.5
    /// becomes about 0.214.
    /// </summary>
    private static float Channel(float value) {
        float c = float.IsFinite(value) ? Math.Max(0f, Math.Min(1f, value)) : 0f;
        return c <= 0.03928f
            ? c / 12.92f
            : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    public static string ToggleLabel(bool boardUp) {
        if (CombatStrings.Language == "en") {
            return boardUp ? "HIDE" : "SHOW";
        }
        return boardUp ? "隐藏看板" : "显示看板";
    }

    /// <summary>
    /// Every palette entry is opaque, since FromRgb is called here without an alpha.
    /// </summary>
    public static readonly ResultInk Ground = ResultInk.FromRgb(0x21_25_22);
    public static readonly ResultInk GroundRaised = ResultInk.FromRgb(0x2B_2D_2F);
    public static readonly ResultInk Ink = ResultInk.FromRgb(0xFF_FF_FF);
    public static readonly ResultInk Ivory = ResultInk.FromRgb(0xE1_E5_E1);
    public static readonly ResultInk Accent = ResultInk.FromRgb(0xF5_DE_36);
    public static readonly ResultInk AccentIdle = ResultInk.FromRgb(0x33_33_2B);
    public static readonly ResultInk AccentHover = ResultInk.FromRgb(0x6B_57_1C);
    public static readonly ResultInk AccentPressed = ResultInk.FromRgb(0x8F_7A_29);
    /// <summary>
    /// Static initialisers run top to bottom, so HeaderTitle and HeaderHint copy Ink and Ivory only
    /// because those are declared above them. Moved higher, they would copy the default ResultInk.
    /// </summary>
    public static readonly ResultInk HeaderTitle = Ink;
    public static readonly ResultInk HeaderHint = Ivory;
}

/// <summary>
/// Chrome sizes all derived from one scale factor. Instances carrying values come from For, because
/// the constructor is private.
/// </summary>
public readonly struct ResultChromeMetrics {
    public readonly float Scale, ToggleHeight, ToggleWidth, ToggleMinWidth, ToggleGap, ToggleFont;
    public readonly float HeaderHeight, HeaderFont, HeaderHintFont;
    public const float HeaderInset = 5f;
    private const int ToggleLabelGlyphs = 4;
    private const float GlyphEm = 1.15f;

    private static float Min(float a, float b) => a < b ? a : b;

    /// <summary>
    /// HeaderHintFont is derived here, not passed in: 0.82 of the header font with a floor of 9. At
    /// scale 1 the header font of 12 gives 9.84, and at scale 0.75 the floor of 9 beats 7.38.
    /// </summary>
    private ResultChromeMetrics(float scale, float toggleHeight, float toggleWidth,
        float toggleMinWidth, float toggleGap, float toggleFont,
        float headerHeight, float headerFont) {
        Scale = scale;
        ToggleHeight = toggleHeight;
        ToggleWidth = toggleWidth;
        ToggleMinWidth = toggleMinWidth;
        ToggleGap = toggleGap;
        ToggleFont = toggleFont;
        HeaderHeight = headerHeight;
        HeaderFont = headerFont;
        HeaderHintFont = Math.Max(9f, headerFont * 0.82f);
    }

    /// <summary>
    /// Returns the smaller of a height ratio to 1080 and a width ratio to 1920. Zero, negative or
    /// non-finite sizes fall back to those bases, giving 1. The height ratio is held to 0.75..1.34
    /// and the width ratio only floored at 0.75, so the result stays within 0.75..1.34. For
    /// example, 2560x1440 gives 1.333, 3840x2160 gives 1.34, and 1280x1024 gives 0.75 because its
    /// width ratio of 0.667 is floored.
    /// </summary>
    public static float ScaleFor(float screenWidth, float screenHeight) {
        float hy = screenHeight > 0f && float.IsFinite(screenHeight) ? screenHeight : 1080f;
        float wy = hy / 1080f;
        if (wy < 0.75f) wy = 0.75f;
        if (wy > 1.34f) wy = 1.34f;
        float hx = screenWidth > 0f && float.IsFinite(screenWidth) ? screenWidth : 1920f;
        float wx = hx / 1920f;
        if (wx < 0.75f) wx = 0.75f;
        return Min(wy, Math.Max(0.75f, wx));
    }

    /// <summary>
    /// Header height is the inset on each side of a band of 32 times the scale, never below 26.
    /// Scale 1 gives 5 + 32 + 5 = 42, and scale 0.75 gives 5 + 26 + 5 = 36. The toggle sizes, gap
    /// and fonts are plain multiples of the scale.
    /// </summary>
    public static ResultChromeMetrics For(float screenWidth, float screenHeight) {
        float s = ScaleFor(screenWidth, screenHeight);
        float tH = Math.Max(26f, 32f * s);
        float headerH = HeaderInset + tH + HeaderInset;
        return new ResultChromeMetrics(s, 22f * s, 78f * s, 60f * s,
            4f * s, 13f * s, headerH, 12f * s);
    }

    /// <summary>
    /// Height is three quarters of a finite positive anchor height, otherwise ToggleHeight, then
    /// clamped to ToggleHeight..28 times the scale. Width starts at 3.25 times the height, is held
    /// to 68..92 times the scale, then raised to ToggleMinWidth and to room for four glyphs of 1.15
    /// em plus 12. At scale 1 an anchor of 40 gives height 28 and width 91. At scale 0.75 with no
    /// anchor, height is 16.5 and width 53.6, but the label room of 56.85 wins.
    /// </summary>
    public float ToggleBox(float anchorHeight, out float width, out float height) {
        float h = float.IsFinite(anchorHeight) && anchorHeight > 0f ? anchorHeight * 0.75f : ToggleHeight;
        if (h < ToggleHeight) h = ToggleHeight;
        if (h > 28f * Scale) h = 28f * Scale;
        float w = 3.25f * h; if (w < 68f * Scale) w = 68f * Scale; if (w > 92f * Scale) w = 92f * Scale;
        if (w < ToggleMinWidth) w = ToggleMinWidth;
        float labelNeed = ToggleLabelGlyphs * GlyphEm * ToggleFont + 12f;
        if (w < labelNeed) w = labelNeed;
        width = w; height = h; return h;
    }
}
