/*
 * Draws a combat results board onto the game's expedition success or failure page, keeping all of
 * its placement and measurement state in static fields. Draw first checks the visibility settings,
 * then needs a captured grid, content and live page. On failure pages it either keeps a held board
 * clear of the lobby button or measures the failure strip and places the board inside it. It then
 * checks safety, puts the vanilla blocks back and draws the table, recording the drawn rectangle
 * as the hit area. ForgetPage clears everything tied to one screen, and ResetPlacement and
 * Invalidate drop only the captured placement.
 */
using UnityEngine;
using CellMenu;
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;
using TMPro;
using BepInEx.Core.Logging.Interpolation;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    internal static CM_PageExpeditionSuccess? Success;
    internal static CM_PageExpeditionFail? Fail;

    /// <summary>
    /// Draw needs _content, _grid and a live _page before it draws. _origin is the board's top-left
    /// corner, and a failure page without a held board overwrites it with a freshly placed
    /// rectangle.
    /// </summary>
    private static TableContent? _content;
    private static PanelGrid? _grid;
    private static LayoutRect _origin;
    /// <summary>
    /// The hit area is set only after a successful draw and is wiped at the start of every Draw, so
    /// a frame that returns early leaves nothing clickable.
    /// </summary>
    private static LayoutRect _hitRect;
    private static bool _hitSucceeded;
    private static bool _hitValid;
    private static Component? _page;
    private static bool _succeeded;
    /// <summary>
    /// Each flag lets a diagnostic be logged once. Only _loggedDraw is cleared per page in
    /// ForgetPage.
    /// </summary>
    private static bool _loggedError;
    private static bool _loggedDraw;
    private static bool _loggedHidden;
    private static bool _loggedMeasure;
    private static bool _appliedArtifacts;
    private static bool _appliedPrisonerReports;
    private static bool _appliedFailBlocks;
    private static bool _appliedAny;

    private const float MessageGap = 16f;
    private const float MinimumGuestStripHeight = 96f;

    /// <summary>
    /// This slack is handed to ResultBoardHold.TryPlace when a failure board is fitted into its
    /// strip.
    /// </summary>
    internal const float BoardSlack = 2f;

    /// <summary>
    /// _holdValid picks the held-board branch of Draw. _holdOpacity is recomputed on every draw in
    /// that branch rather than carried over between frames.
    /// </summary>
    private static IntPtr _holdPage;
    private static bool _holdValid;
    private static LayoutRect _holdBoard;
    private static float _holdOpacity;

    internal static bool Forced;

    private static bool _placed;
    private static bool _placedSucceeded;

    private static string? _completionState;

    private const int CompletionParts = 6;
    private const float AwayY = 6000f;

    private static bool _placedOnFallback;
    private static int _fallbackRecoveries;
    private static int _strictMisses;
    private static BoardStrip _holdStrip;
    private static bool _fallbackPlaced;
    private static int _fallbackMisses;

    /// <summary>
    /// After this, Draw reports "no-live-page" and returns until a placement is captured again.
    /// Held-board state and the hit area are left to ForgetPage and ClearHit.
    /// </summary>
    private static void ResetPlacement()
    {
        _grid = null;
        _content = null;
        _page = null;
        _succeeded = false;
        _placed = false;
        _placedSucceeded = false;
    }

    /// <summary>
    /// The only difference from InvalidateHitForRepaint is that this also resets _hitFrame to -1.
    /// </summary>
    private static void ClearHit()
    {
        _hitRect = default;
        _hitValid = false;
        _hitSucceeded = false;
        _hitFrame = -1;
    }

    /// <summary>
    /// Used at the top of each Draw, so the frame counter survives an ordinary repaint.
    /// </summary>
    private static void InvalidateHitForRepaint()
    {
        _hitRect = default;
        _hitValid = false;
        _hitSucceeded = false;
    }

    // Every fact below is about one specific result screen, and a screen is allocated,
    // torn down and built again many times over a single run. A fact that outlives its
    // page answers the next page's question with this page's answer, so everything
    // that belongs to a screen is cleared with it.
    private static void ForgetPage()
    {
        _holdPage = IntPtr.Zero;
        _holdValid = false;
        _holdBoard = default;
        _holdOpacity = 0f;
        Footer.Forget();
        Title.Forget();
        FailureLayoutTitle.Forget();
        Completion.Forget();
        FailureSequence.Forget();
        Retry.Forget();
        SuccessNoFooter.Forget();
        FailureNoFooter.Forget();
        _holdStrip = default;
        Drift.Forget();
        _placedOnFallback = false;
        _fallbackRecoveries = 0;
        _boardFloor = float.NaN;
        _strictMisses = 0;
        _fallbackPlaced = false;
        _fallbackOpacity = 1f;
        _fallbackMisses = 0;
        _fallbackFloorScale = 1f;
        _iconRowBottom = float.NaN;
        ClearHit();
        Readiness.Forget();
        _loggedDraw = false;
    }

    /// <summary>
    /// Returns NaN when the page is not a success page, or when any read throws.
    /// </summary>
    private static float IconRowBottom(Component page)
    {
        try
        {
            CM_PageExpeditionSuccess? success =
                page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
            if (success == null) return float.NaN;

            // Deepest of the sector header and all four sector readouts.
            return CompletionBounds.Deepest(new List<CompletionPart>
            {
                Read(success.m_sectorHeader),
                Read(success.m_sectorIconMain),
                Read(success.m_sectorIconSecond),
                Read(success.m_sectorIconThird),
                Read(success.m_sectorIconAllCompleted),
            }, out _);
        }
        catch
        {
            return float.NaN;
        }
    }

    /// <summary>
    /// Scans every TextMeshPro under the leave button, including inactive ones, and keeps the
    /// highest top among those the footer policy counts and that give a screen rect. It starts from
    /// NaN, so "no qualifying text" stays NaN. If nothing qualifies, the button's own rect is used
    /// instead, and source reports which measure won. A missing page or button, or any exception,
    /// gives NaN with source None.
    /// </summary>
    private static float FooterTextTop(Component page, out ResultBoundSource source)
    {
        source = ResultBoundSource.None;
        try
        {
            CM_PageExpeditionSuccess? success =
                page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
            if (success == null || success.m_btnLeaveExpedition == null) return float.NaN;

            float footerTextTop = float.NaN;
            foreach (TextMeshPro text in
                     success.m_btnLeaveExpedition.GetComponentsInChildren<TextMeshPro>(true))
            {
                if (text == null) continue;

                bool active;
                // A text whose game object cannot be read is skipped, so the scan is not
                // abandoned.
                try { active = text.gameObject.activeInHierarchy; }
                catch { continue; }

                if (!ResultFooterTextPolicy.Counts(
                        active,
                        HeadingAlpha(text)) ||
                    !TryScreenRect(text, out LayoutRect textRect)) continue;

                footerTextTop = ResultsRegion.HighestTop(
                    textRect.Y,
                    footerTextTop);
            }
            if (float.IsFinite(footerTextTop))
            {
                source = ResultBoundSource.FooterText;
                return footerTextTop;
            }

            // A prompt composed outside the hierarchy may measure only as the control
            // containing it.
            if (TryScreenRect(success.m_btnLeaveExpedition, out LayoutRect controlRect))
            {
                source = ResultBoundSource.FooterTextControl;
                return controlRect.Y;
            }

            return float.NaN;
        }
        catch { return float.NaN; }
    }

    /// <summary>
    /// Logs only when HeadingReports.Add accepts this location's key. Every value prints as
    /// "unmeasurable" when the band does not fit or the input is not finite.
    /// </summary>
    private static void ReportBand(
        string where, ResultsBand band, float iconRow, float footerText, float floor)
    {
        if (!HeadingReports.Add("band-" + where)) return;

        Plugin.Logger?.LogInfo($"[DIAG] {where} band: top={(band.Fits ? band.Top.ToString("0") : "unmeasurable")} (source={ResultsBounds.Name(band.TopSource)}, iconRow={(float.IsFinite(iconRow) ? iconRow.ToString("0") : "unmeasurable")}), " +
            $"bottom={(band.Fits ? band.Bottom.ToString("0") : "unmeasurable")} (source={ResultsBounds.Name(band.BottomSource)}, waitingText={(float.IsFinite(footerText) ? footerText.ToString("0") : "unmeasurable")}), " +
            $"room={(band.Fits ? band.Height.ToString("0") : "unmeasurable")}px, clearance={ResultsBounds.Clearance(Screen.height):0.#}px, clamped={band.Clamped.ToString().ToLowerInvariant()}, " +
            $"boardFloor={floor:0}px, screen={Screen.width}x{Screen.height}, role={ResultPageRolePolicy.Name(Role())}; the board hangs from the top edge and is fitted into the room below it.");
    }

    internal static void Invalidate()
    {
        ResetPlacement();
        // A redraw rebuilds on its own schedule, so the completion earns a fresh
        // cadence rather than resuming one clocked against the superseded screen.
        Retry.Forget();
    }

    /// <summary>
    /// The hit area is dropped first, so any early return below leaves no stale clickable
    /// rectangle.
    /// </summary>
    internal static void Draw()
    {
        InvalidateHitForRepaint();
        // When this panel is off, vanilla's result page is about to be shown, so pull back
        // whatever was moved rather than leaving the placement frozen for next time.
        if (!ResultVisibility.Shows(Plugin.ShowResults == null || Plugin.ShowResults.Value,
                true,
                Plugin.ShowImpactBoard == null || Plugin.ShowImpactBoard.Value,
                PanelBehaviour.ToggleState) && !Forced)
        {
            // Restoring is only needed when a page was captured and may have been altered.
            if (_page != null)
            {
                RestoreHidden();
                ResetPlacement();
            }
            ClearHit();
            return;
        }

        // The reason separates a missing or inactive page from a live page whose grid or content
        // has not been built.
        if (_grid == null || _content == null || _page == null || !PageActive(_page))
        {
            ReportHeldBack("draw", _page == null || !PageActive(_page) ?
                "no-live-page" : "no-placement",
                $"grid={(_grid == null ? "none" : _grid.Width.ToString("0") + "x" + _grid.Height.ToString("0"))}," +
                $"content={_content != null},boardFloor={_boardFloor:0}");
            return;
        }

        // Success pages draw opaque at _origin unless the fallback branch below changes the
        // opacity.
        float opacity = 1f;
        // The failure-page handling runs only when the content carries Kinds.
        if (!_succeeded && _content.Kinds != null)
        {
            if (_holdValid)
            {
                // A board placed by the fallback layout keeps its fallback opacity, and any other
                // board is drawn opaque.
                _holdOpacity = _fallbackPlaced ? _fallbackOpacity : 1f;
                opacity = _holdOpacity;
                bool buttonMeasured = LobbyButtonTop(_page, out float buttonTop);
                // Only a fallback-placed board must stay above the held strip's top.
                float keepOut = _fallbackPlaced ? _holdStrip.Top : float.NaN;
                // The strip is built from the held board's own top and bottom plus the measured
                // button. If this fails, the frame draws nothing. The resulting held rectangle is
                // used below only for the overlap test.
                if (!ResultBoardHold.TryHold(
                        new BoardStrip(_holdBoard.Y, _holdBoard.Bottom, buttonMeasured, buttonTop,
                            float.NaN, true, ResultFooterSource.None),
                        _holdBoard, Screen.height, out LayoutRect held, keepOut))
                {
                    ReportHeldBack("failure-hold", "held-board-unreadable",
                        "buttonMeasured=" + buttonMeasured + ",buttonTop=" +
                        (float.IsFinite(buttonTop) ? buttonTop.ToString("0") : "unmeasurable"));
                    return;
                }

                // When a fallback-placed board still reaches into the button's
                // clearance, fade the board rather than move the page.
                if (_fallbackPlaced && buttonMeasured && float.IsFinite(buttonTop)
                    && held.Bottom > (buttonTop - ResultBoardHold.ButtonClearance) + 0.5f)
                {
                    _holdOpacity = Math.Min(_holdOpacity, ResultFallbackLayout.OverlapOpacity);
                }

                opacity = _holdOpacity;
            }
            else
            {
                // If the failure strip cannot be measured, nothing is drawn this frame.
                if (!FailureStrip(
                        _page, out float failTop, out float failBottom,
                        out opacity, out bool failSelectable,
                        out float failWaitingTop, out float failWaitingBottom,
                        out bool failMeasured,
                        out FooterControls failFooter, out bool failFooterMeasured,
                        out ResultFooterSource failFooterSource,
                        default, false)) return;
                // The board is fitted into the measured strip using the grid size and the user's X
                // offset. When it fits, the placed rectangle becomes the new origin.
                if (!ResultBoardHold.TryPlace(
                        Screen.width, Screen.height,
                        new BoardStrip(failTop, failBottom, failSelectable,
                            failWaitingTop, failWaitingBottom, true, ResultFooterSource.None),
                        _grid.Width, _grid.Height,
                        Plugin.ResultsOffsetX.Value,
                        out LayoutRect failRect, BoardSlack, false))
                {
                    if (HeadingReports.Add("fail-no-room"))
                        Plugin.Logger?.LogInfo($"[DIAG] failure board held back: strip=({failTop:0}..{failBottom:0}) cannot hold a {_grid.Width:0}x{_grid.Height:0} board, so the vanilla screen is left alone rather than a button covered.");
                    return;
                }
                _origin = failRect;
            }
        }

        // A normally placed board must still pass BoardStillSafe, or it is deferred. A fallback
        // board instead refreshes its safety, and the opacity drawn becomes whatever
        // _fallbackOpacity holds afterwards.
        if (!_fallbackPlaced)
        {
            if (!BoardStillSafe()) { DeferBoardForInteraction(); return; }
        }
        else
        {
            RefreshFallbackSafety();
            opacity = _fallbackOpacity;
        }

        // A redraw, or an internal failure-to-success page replacement, can turn
        // the captured component into a stale Il2Cpp proxy before this draw call
        // reaches it. Release the page so this frame falls back to waiting rather
        // than retaining a throwing handle; a live page is acquired next frame.
        try { ApplyVanillaBlocks(_page, _succeeded); }
        catch (Exception ex)
        {
            _page = null;
            if (!_loggedMeasure)
            {
                _loggedMeasure = true;
                Plugin.Logger?.LogWarning("[DIAG] the result page went away while its blocks were" +
                    " being put back, so the board stops touching it: " + ex.Message);
            }
        }
        // Covers the catch above, which releases the page instead of drawing over it.
        if (_page == null) return;

        HudTable.Draw(_grid, _origin.X, _origin.Y, _content, opacity);
        // The hit rectangle matches exactly what was drawn, and _hitSucceeded records which kind
        // of page it was drawn on.
        _hitRect = new LayoutRect(_origin.X, _origin.Y, _grid.Width, _grid.Height);
        _hitSucceeded = _succeeded;
        _hitValid = true;
        if (!_succeeded && HeadingReports.Add("failure-board-placed"))
            Plugin.Logger?.LogInfo($"[DIAG] failure board placed: board=({_origin.X:0},{_origin.Y:0},{_grid.Width:0}x{_grid.Height:0}), failureTitleEdge={(float.IsFinite(Title.Edge) ? Title.Edge.ToString("0") : (float.IsFinite(FailureLayoutTitle.Edge) ? FailureLayoutTitle.Edge.ToString("0") : "unseen"))}, titleSource=mission-title-only; this page's native title/layout and interaction lower wall were measured before drawing.");
    }

    /// <summary>
    /// If the network role cannot be read, the policy's Unreadable role is used rather than
    /// throwing.
    /// </summary>
    private static ResultPageRole Role()
    {
        try { return ResultPageRolePolicy.Of(SNet.IsMaster); }
        catch { return ResultPageRolePolicy.Unreadable; }
    }

    private static bool GuestClient() => ResultPageRolePolicy.IsClient(Role());

    /// <summary>
    /// A stale or destroyed page proxy throws here, and that counts as inactive.
    /// </summary>
    private static bool PageActive(Component? page)
    {
        if (page == null) return false;
        try { return page.gameObject.activeInHierarchy; } catch { return false; }
    }

    /// <summary>
    /// Anything not strictly positive and finite becomes 0. For example, -12 or NaN gives 0, while
    /// 30 stays 30.
    /// </summary>
    private static float OffsetY()
    {
        float offset = Plugin.ResultsOffsetY.Value;
        return (!float.IsFinite(offset) || !(offset > 0f)) ? 0f : offset;
    }

    /// <summary>
    /// Logs once per location and reason pair. The held strip is described only when its bottom is
    /// below its top, so a strip from 700 to 820 reads "heldStrip=700..820 (120px)".
    /// </summary>
    private static void ReportHeldBack(string where, string reason, string detail)
    {
        if (!HeadingReports.Add("held-back-" + where + "-" + reason)) return;
        string strip = _holdStrip.Bottom > _holdStrip.Top
            ? "heldStrip=" + _holdStrip.Top.ToString("0") + ".." + _holdStrip.Bottom.ToString("0") +
              " (" + (_holdStrip.Bottom - _holdStrip.Top).ToString("0") + "px), have=" +
              (_holdStrip.Bottom - _holdStrip.Top).ToString("0") + "px, top=" + _holdStrip.Top.ToString("0") +
              ", bottom=" + _holdStrip.Bottom.ToString("0") + ","
            : "heldStrip=none, have=unmeasurable, top=unmeasurable, bottom=unmeasurable,";
        Plugin.Logger?.LogInfo($"[DIAG] {where} board not drawn: reason={reason}, role={ResultPageRolePolicy.Name(Role())}, {strip} need={_boardFloor:0}px, " +
            $"screen={Screen.width}x{Screen.height}, detail={detail}; the vanilla result page is left exactly as the game drew it and the page is measured again.");
    }
}
