using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CellMenu;
using TMPro;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    private static void ChromeNativeControls(List<LayoutRect> into, Component page, bool succeeded)
    {
        // Cleared before any read, so an early return or a caught throw leaves the list empty.
        into.Clear();
        try
        {
            if (succeeded)
            {
                CM_PageExpeditionSuccess? success = page != null ? page.TryCast<CM_PageExpeditionSuccess>() : null;
                if (success != null && ButtonActive(success.m_btnLeaveExpedition)
                    && TryScreenRect(success.m_btnLeaveExpedition, out LayoutRect leaveRect))
                    into.Add(leaveRect);
                // A success page never has its failure buttons checked.
                return;
            }
            CM_PageExpeditionFail? failed = page != null ? page.TryCast<CM_PageExpeditionFail>() : null;
            if (failed == null) return;
            if (ButtonActive(failed.m_btnRestartCheckpoint)
                && TryScreenRect(failed.m_btnRestartCheckpoint, out LayoutRect restartRect)) into.Add(restartRect);
            if (ButtonActive(failed.m_btnGoToLobby) && TryScreenRect(failed.m_btnGoToLobby, out LayoutRect lobbyRect))
                into.Add(lobbyRect);
            if (failed.m_returnToLobby_text != null && ButtonActive(failed.m_returnToLobby_text)
                && TryChromeTextRect(failed.m_returnToLobby_text, out LayoutRect textRect)) into.Add(textRect);
        }
        catch
        {
            // The drawn footprint simply stays empty; an anchor is still looked for below.
        }
    }

    // Where the settlement page's own line or control sits, on screen. Success: the leave button's own rectangle,
    // or else the topmost of its drawn, fully faded-in labels. Failure, client: the return-to-lobby field. Failure,
    // host: its own button rectangles, with the return-to-lobby field as the fallback. Everything comes from the
    // page itself, and the method is strictly read-only.
    private static bool TryChromeAnchor(Component page, bool succeeded, out LayoutRect anchor,
        out ResultChromeAnchor source, out ResultChromeReveal reveal, out string why)
    {
        anchor = default;
        source = ResultChromeAnchor.None;
        reveal = ResultChromeReveal.Arrived;
        why = "no-page";
        if (page == null) return false;
        try
        {
            if (succeeded)
            {
                CM_PageExpeditionSuccess? success = page.TryCast<CM_PageExpeditionSuccess>();
                if (success == null) { why = "no-success-page"; return false; }
                if (ButtonActive(success.m_btnLeaveExpedition)
                    && TryScreenRect(success.m_btnLeaveExpedition, out anchor))
                {
                    source = ResultChromeAnchor.HostReturnButton;
                    why = "leave-expedition-button";
                    reveal = ResultChromeReveal.Arrived;
                    return true;
                }
                // Reached when the leave button exists but is inactive or could not be measured;
                // only then are its labels searched.
                if (success.m_btnLeaveExpedition == null) { why = "no-leave-button"; return false; }
                try
                {
                    // Inactive children are included and then filtered by activeInHierarchy on the
                    // next line.
                    foreach (TextMeshPro label in success.m_btnLeaveExpedition.GetComponentsInChildren<TextMeshPro>(true))
                    {
                        if (label == null || !label.gameObject.activeInHierarchy) continue;
                        if (string.IsNullOrWhiteSpace(label.text)) continue;
                        float labelAlpha = HeadingAlpha(label);
                        // Written as a negated comparison so a NaN alpha is skipped as well, since
                        // every comparison with NaN is false. Only a label at 0.99 or above counts
                        // as faded in here.
                        if (!(labelAlpha >= 0.99f)) continue;
                        if (!TryChromeTextRect(label, out LayoutRect labelRect)) continue;
                        // Picks the topmost label. A zero width means nothing has been picked yet,
                        // and a smaller Y is higher on screen. For example, labels at Y 700 and Y
                        // 640 leave the one at 640 as the anchor.
                        if (anchor.Width <= 0f || labelRect.Y < anchor.Y) anchor = labelRect;
                    }
                }
                catch { why = "label-walk-failed"; return false; }
                // The topmost label must have both a positive width and a positive height to serve
                // as an anchor.
                if (anchor.Width > 0f && anchor.Height > 0f)
                {
                    reveal = ResultChromeReveal.Arrived;
                    source = ResultChromeAnchor.ClientWaitingStatus;
                    why = "success-footer-label";
                    return true;
                }
                why = "no-drawn-footer-label";
                return false;
            }
            CM_PageExpeditionFail? failPage = page.TryCast<CM_PageExpeditionFail>();
            if (failPage == null) { why = "no-failure-page"; return false; }
            // On a client the failure buttons are never consulted; only the return-to-lobby field
            // can anchor.
            if (ResultPageRolePolicy.IsClient(Role()))
            {
                string statusWhy;
                if (ChromeTextAnchor(failPage.m_returnToLobby_text, out anchor, out reveal, out statusWhy))
                {
                    source = ResultChromeAnchor.ClientWaitingStatus;
                    why = "return-to-lobby-text/" + statusWhy;
                    return true;
                }
                // The reason separates a missing field from a field that failed the arrival test.
                why = failPage.m_returnToLobby_text == null
                    ? "no-waiting-status-field"
                    : "waiting-status-" + statusWhy;
                return false;
            }
            LayoutRect restartRect = default;
            LayoutRect lobbyRect = default;
            bool sawRestart = ButtonActive(failPage.m_btnRestartCheckpoint)
                && TryScreenRect(failPage.m_btnRestartCheckpoint, out restartRect);
            bool sawLobby = ButtonActive(failPage.m_btnGoToLobby) && TryScreenRect(failPage.m_btnGoToLobby, out lobbyRect);
            if (!sawRestart && !sawLobby)
            {
                // With no host button drawn, the host anchors on the page's own return-to-lobby field, read
                // through the same arrival test the client uses.
                string statusWhy;
                if (ChromeTextAnchor(failPage.m_returnToLobby_text, out anchor, out reveal, out statusWhy))
                {
                    source = ResultChromeAnchor.ClientWaitingStatus;
                    why = "return-to-lobby-text-host-fallback/" + statusWhy;
                    return true;
                }
                why = "no-host-action";
                return false;
            }
            // GO TO LOBBY outranks the restart button; the restart button is the fallback.
            anchor = sawLobby ? lobbyRect : restartRect;
            source = ResultChromeAnchor.HostActionButton;
            why = sawLobby ? "go-to-lobby-button" : "restart-checkpoint-button";
            reveal = ResultChromeReveal.Arrived;
            return true;
        }
        catch (Exception e)
        {
            // The exception's type name is kept in the reason so the log shows which read failed.
            why = "anchored-read-failed: " + e.GetType().Name;
            return false;
        }
    }

    // A native status field as an anchor: its own rectangle (or the renderer's own screen bounds when the text
    // measurement misses) plus its own ink alpha.
    private static bool ChromeTextAnchor(TMP_Text? text, out LayoutRect rect, out ResultChromeReveal reveal,
        out string why)
    {
        rect = default;
        reveal = ResultChromeReveal.Arrived;
        why = "no-field";
        if (text == null) return false;
        try
        {
            // A field that is not drawn fails outright. It does not become a Waiting anchor.
            if (!text.gameObject.activeInHierarchy) { why = "not-drawn"; return false; }
            if (!TryChromeTextRect(text, out rect)) { why = "unmeasured"; return false; }
            // The method still returns true when the reveal is Waiting or Unreadable. The caller
            // gets the rectangle together with the reveal and judges arrival itself.
            reveal = ChromeReveal(text);
            why = reveal == ResultChromeReveal.Arrived
                ? "alpha-arrived" : reveal == ResultChromeReveal.Waiting ? "alpha-fading" : "alpha-unreadable";
            return true;
        }
        catch (Exception e)
        {
            why = "read-failed-" + e.GetType().Name;
            return false;
        }
    }

    // Arrival for a native heading field, read through its own current ink alpha, because a renderer can be
    // active while its channel is 0. Anything that is not a TextMeshPro, or whose alpha is not finite, is
    // reported as unreadable.
    private static ResultChromeReveal ChromeReveal(TMP_Text? text)
    {
        // TryCast gives null for any TMP_Text that is not a TextMeshPro, so that field always
        // reports Unreadable.
        TextMeshPro? pro = text != null ? text.TryCast<TextMeshPro>() : null;
        if (pro == null) return ResultChromeReveal.Unreadable;
        float alpha = HeadingAlpha(pro);
        // A NaN or infinite alpha is never read as arrived or as waiting.
        if (!float.IsFinite(alpha)) return ResultChromeReveal.Unreadable;
        // Arrival needs at least 0.999, which is stricter than the 0.99 used for the success
        // labels. Anything below it, including a field that is active but still at 0, stays
        // Waiting.
        return alpha >= 0.999f
            ? ResultChromeReveal.Arrived : ResultChromeReveal.Waiting;
    }

    // A wrapped native text rectangle when its measurement layer holds one; otherwise the renderer's own axis-
    // aligned screen bounds; otherwise a clean miss. Both are reads of the control's own geometry, not a layout,
    // and the rectangle they produce is an anchor for the moving close control, never a surface of its own.
    private static bool TryChromeTextRect(TMP_Text? text, out LayoutRect rect)
    {
        rect = default;
        if (text == null) return false;
        // The text measurement is tried first. The renderer bounds are used only when the
        // component has a Renderer.
        if (TryTextRect(text, out rect)) return true;
        try
        {
            Component? component = text.TryCast<Component>();
            if (component == null) return false;
            if (component.GetComponent<Renderer>() == null) return false;
            return TryScreenRect(component, out rect);
        }
        catch
        {
            // Reset so a throw partway through TryScreenRect cannot hand back a partly written
            // rectangle.
            rect = default;
            return false;
        }
    }

    // The region the board plate occupies this frame: the board around a fixed origin once one was placed, the
    // held rectangle while a hold is valid, the board around the origin while a grid is present, or nothing.
    private static LayoutRect ChromeBoardRect()
    {
        // Order of precedence: a fixed origin beats a held rectangle, and a held rectangle beats a
        // grid. Each branch needs a positive width, so a zero-size origin or hold falls through.
        if (_fixedPlaced && _origin.Width > 0f)
            return ResultChromeLayout.BoardOf(_origin, ChromeMetrics());
        if (_holdValid && _holdBoard.Width > 0f)
            return _holdBoard;
        if (_grid != null && _origin.Width > 0f)
            return ResultChromeLayout.BoardOf(_origin, ChromeMetrics());
        return default;
    }

    private static Component? ChromePage()
    {
        // The remembered page is used while it is still active. Otherwise the page is chosen by
        // the current game state.
        if (_page != null && PageActive(_page)) return _page;
        eGameStateName state = GameStateManager.CurrentStateName;
        if (state == eGameStateName.ExpeditionSuccess)
            return Success != null && PageActive(Success) ? Success : null;
        if (state == eGameStateName.ExpeditionFail)
            return Fail != null && PageActive(Fail) ? Fail : null;
        return null;
    }

    // One plain diagnostic per page and window size - how pointer coordinates are being interpreted on this
    // board, and exactly where the committed control was drawn: the camera's own measurement of its raster, the
    // engine's own GUI mouse position, the physical pointer and the sampled page pointer.
    private static void ReportPointerSpace(Component? page, ResultChromeMetrics metrics)
    {
        try
        {
            // The same page at a new window size gets a new key and a fresh line. With no page the
            // key starts with "none".
            string key = (page != null ? page.Pointer.ToString("X") : "none")
                + "/" + Screen.width + "x" + Screen.height;
            // The key is stored before anything else is read. If a later read throws, the catch
            // swallows it and this page and window pair is not logged again.
            if (key == _spaceReported) return;
            _spaceReported = key;
            ResultPointerViewport viewport = PointerViewport(PointerCamera(page), out bool camera);
            // The engine's own GUI-space mouse position this frame, read defensively, and the raw physical
            // pointer flipped to a top-left origin, so the log carries all readers for the same instant.
            float guiX = float.NaN;
            float guiY = float.NaN;
            try
            {
                // Event.current is null outside a GUI event, so the GUI position stays NaN then.
                if (Event.current != null) { guiX = Event.current.mousePosition.x; guiY = Event.current.mousePosition.y; }
            }
            catch { }
            float physicalX = float.NaN;
            float physicalY = float.NaN;
            try
            {
                Vector3 physical = Input.mousePosition; // bottom-left origin, flipped to top-left
                physicalX = physical.x;
                // Flips the Y axis to a top-left origin. For example, with a height of 1080 a
                // physical y of 80 becomes 1000.
                physicalY = Screen.height - physical.y;
            }
            catch { }
            Plugin.Logger?.LogInfo(
                $"[DIAG] settlement space: window={Screen.width}x{Screen.height},{viewport.Describe()}"
                + $",space=" + (camera ? "direct" : "unproven")
                + $",gui=" + Vector2Text(guiX, guiY)
                + $",physical=" + Vector2Text(physicalX, physicalY)
                + $",{_pointer.Describe()}"
                + $",toggle=" + ChromeRect(_chromeToggleRect) + (_chromeToggleValid ? string.Empty : "(not drawn)")
                + $",toggleFont={metrics.ToggleFont:0}px"
                + $",role={ResultPageRolePolicy.Name(Role())}; one line per page and window - the camera's raster, "
                + "the engine's own GUI mouse position, the sampled page pointer and the rectangle that was "
                + "committed, so a page whose clicks land beside the drawn control says which of the four drifted "
                + "instead of leaving it to be guessed (1.19.55).");
        }
        catch
        {
            // Diagnostics never throw back into the page's own repaint.
        }
    }

    private static string Vector2Text(float x, float y)
    {
        // Whole pixels only. For example, (12.4, 7.6) prints as "(12,8)". If either axis is NaN or
        // infinite, it prints "unreadable".
        return float.IsFinite(x) && float.IsFinite(y) ? "(" + x.ToString("0") + "," + y.ToString("0") + ")" : "unreadable";
    }

    // ---- Drawing --------------------------------------------------------------------------

    // Measures the page, steps the committed placement and prepares the toggle and header rectangles for the
    // draw pass. Nothing is prepared while no results page is active.
    private static void DrawChrome(bool boardUp)
    {
        // Both are reset first, so any early return or throw below leaves the toggle not valid and
        // no drawn frame stamped.
        _chromeToggleValid = false;
        _chromeDrawnFrame = -1;
        try
        {
            // Leaving the results screen forgets all chrome state. A results screen whose page is
            // not active yet only skips this frame.
            if (!ResultsPage())
            {
                ForgetChrome();
                return;
            }
            Component? page = ChromePage();
            if (page == null) return;
            // The outcome comes from the game state, not from which page type was found.
            bool succeeded = GameStateManager.CurrentStateName == eGameStateName.ExpeditionSuccess;
            _chromeScreenWidth = Screen.width;
            _chromeScreenHeight = Screen.height;
            ResultChromeMetrics metrics = ChromeMetrics();
            bool hover = ChromePointer(out float hoverX, out float hoverScreenY);
            bool descending = ChromePlaces.Starts(page.Pointer, succeeded,
                Screen.width, Screen.height, _settlementGeneration);
            if (descending)
                ChromeAnchorSettle.Forget(); // a new page starts from zero arrived observations
            ChromeFrame.Reset();
            ChromeFrame.Page = page.Pointer;
            ChromeFrame.Succeeded = succeeded;
            ChromeFrame.Session = _settlementGeneration;
            ChromeFrame.Frame = Time.frameCount;
            ChromeFrame.ScreenWidth = Screen.width;
            ChromeFrame.ScreenHeight = Screen.height;
            ChromeFrame.BoardUp = boardUp;
            // The list is cleared before it is refilled, so no rectangle from an earlier frame
            // survives into this frame's footprint.
            ChromeNative.Clear();
            ChromeNativeControls(ChromeNative, page, succeeded);
            ChromeFrame.Native = ChromeNative;
            LayoutRect board = ChromeBoardRect();
            _chromeBoardRect = board;
            ChromeFrame.PlateDrawn = board.Width > 0f && board.Height > 0f;
            ChromeFrame.Plate = board;
            // The page is read for an anchor only while the placement still needs one. Once
            // committed, the page is no longer read and the reason is reported as "committed".
            if (ChromePlaces.NeedsAnchor)
            {
                if (TryChromeAnchor(page, succeeded, out LayoutRect anchor, out ResultChromeAnchor source,
                    out ResultChromeReveal reveal, out string anchorWhy))
                {
                    ChromeFrame.AnchorDrawn = true;
                    ChromeFrame.Anchor = anchor;
                    ChromeFrame.Source = source;
                    ChromeFrame.Reveal = reveal;
                    ChromeFrame.AnchorWhy = anchorWhy;
                    _chromeAnchor = source;
                }
                else
                {
                    ChromeFrame.AnchorDrawn = false;
                    ChromeFrame.AnchorWhy = anchorWhy;
                    // A missed anchor clears the recorded source, so a later report does not show
                    // a stale one.
                    _chromeAnchor = ResultChromeAnchor.None;
                }
            }
            else
            {
                ChromeFrame.AnchorDrawn = false;
                ChromeFrame.AnchorWhy = "committed";
            }
            _chromeWhy = ChromeFrame.AnchorWhy;
            ResultChromeDecision decision = ResultChromeLayout.Step(
                ChromePlaces, ChromeAnchorSettle, metrics, ChromeFrame);
            // A new page or new context clears the toggle's gate state, so nothing it holds
            // carries over to a different placement.
            if (descending || decision.NewContext)
                ToggleGate.Reset();
            _chromeToggleRect = decision.ToggleDrawn ? decision.Toggle : default;
            _chromeTogglePending = decision.ToggleDrawn;
            // Only FinishChromeDraw sets this true, and only on a frame it actually draws the
            // toggle.
            _chromeToggleValid = false; // nothing was drawn or hit yet; the draw pass re-earns these
            // The label follows whether the board is up: when it is up, the toggle hides it.
            _chromeToggleHides = boardUp;
            _chromeToggleVisual = ResultChromeLayout.Visual(
                ToggleGate, decision.Toggle, true, hover, hoverX, hoverScreenY);
            _chromeHeaderRect = decision.HeaderDrawn ? decision.Header : default;
            _chromeHeaderPending = decision.HeaderDrawn;
            ReportChrome(decision, metrics);
            ReportPointerSpace(page, metrics);
        }
        catch (Exception exception)
        {
            // Any failure clears the chrome for the frame. The warning is logged only once,
            // guarded by _loggedChromeDraw.
            ForgetChrome();
            if (_loggedChromeDraw) return;
            _loggedChromeDraw = true;
            Plugin.Logger?.LogWarning(
                $"[DIAG] the settlement board's controls could not be drawn this frame and are not clickable: {exception.Message}");
        }
    }

    // Draws the header band (only on a frame the board was drawn) and then the toggle, so the toggle is drawn
    // last and wins any overlapping pixel. The toggle counts as valid only on a frame it was actually drawn.
    private static void FinishChromeDraw()
    {
        try
        {
            // The header band is drawn only on a frame where the board itself was drawn, and
            // before the toggle.
            if (_boardDrawnFrame == Time.frameCount && _chromeHeaderPending && _chromeHeaderRect.Width > 0f)
                DrawChromeHeader(_chromeHeaderRect);
            ResultChromeMetrics metrics = ChromeMetrics();
            // A toggle with a zero or negative width or height is not drawn. Its rectangle is
            // cleared so no stale click box is left behind.
            if (_chromeTogglePending && _chromeToggleRect.Width > 0f && _chromeToggleRect.Height > 0f)
            {
                DrawChromeControl(_chromeToggleRect, metrics.ToggleFont,
                    ResultChromeTheme.ToggleLabel(_chromeToggleHides), _chromeToggleVisual, drawAlpha: 1f);
                _chromeToggleValid = true;
            }
            else
            {
                _chromeToggleValid = false;
                _chromeToggleRect = default;
            }
            // The drawn frame is stamped only when the toggle was drawn this frame.
            if (_chromeToggleValid)
                _chromeDrawnFrame = Time.frameCount;
        }
        catch (Exception exception)
        {
            ForgetChrome();
            if (_loggedChromeDraw) return;
            _loggedChromeDraw = true;
            Plugin.Logger?.LogWarning(
                $"[DIAG] the settlement board's controls could not be drawn this frame and are not clickable: {exception.Message}");
        }
    }

    // INFO lines for field diagnostics: where the toggle and header were committed and why, what covers the spot,
    // and how often the place was revised. Each outcome is reported once per settlement page; a repaint loop never
    // floods the log.
    private static void ReportChrome(ResultChromeDecision decision, ResultChromeMetrics metrics)
    {
        if (decision.ToggleCommitted
            && ResultReportPolicy.OncePerPage(HeadingReports, "chrome-committed", Forced, _forcedOutcomePending))
            Plugin.Logger?.LogInfo(
                $"[DIAG] settlement controls committed: toggle={ChromeRect(ChromePlaces.Toggle.Rect)} "
                + $"(anchor={_chromeAnchor}, {ChromePlaces.Toggle.Why}), "
                + $"header={(decision.HeaderDrawn ? ChromeRect(decision.Header) : "unmeasurable")} "
                + $"inside the board's own plate (titleFont={metrics.HeaderFont:0}px, "
                + $"hintFont={metrics.HeaderHintFont:0}px), "
                + $"placements=toggle{ChromePlaces.Toggle.Placements}, "
                + $"role={ResultPageRolePolicy.Name(Role())}, screen={Screen.width}x{Screen.height}; "
                + $"a place is committed once per page, page flavour and window - a repaint, a key, a pointer "
                + $"or a new figure on the board never moves it, and a native control that later arrives on "
                + $"top of it only pauses the hit until it leaves. There is exactly one control on this page: "
                + $"the toggle at the page's own anchor.");
        if (decision.Pending
            && ResultReportPolicy.OncePerPage(HeadingReports, "chrome-toggle-pending", Forced, _forcedOutcomePending))
            Plugin.Logger?.LogInfo(
                $"[DIAG] settlement toggle pending: {(string.IsNullOrEmpty(decision.ToggleWhy) ? _chromeWhy : decision.ToggleWhy)}, "
                + $"restarts={ChromeAnchorSettle.Restarts}, role={ResultPageRolePolicy.Name(Role())}, "
                + $"screen={Screen.width}x{Screen.height}; the page has not settled the control this toggle stands beside - it has not arrived "
                + $"(reveal={ResultChromeRevealName.Of(ChromeFrame.Reveal)}) or it is still moving - so nothing is drawn and no click box exists "
                + $"for it: no provisional rectangle is ever painted, an alpha that could not be read is never treated as arrived (the settle "
                + $"observation is dropped, so the place has to be earned again from two fresh arrived samples), F8 is untouched, and the page is "
                + $"observed again next repaint.");
        if (decision.ToggleSuspended)
        {
            // The key carries the suspension count, so each new pause logs once, not just the
            // first one on the page.
            if (ResultReportPolicy.OncePerPage(HeadingReports,
                "chrome-toggle-paused-" + ChromePlaces.Toggle.Suspensions,
                Forced, _forcedOutcomePending))
                Plugin.Logger?.LogInfo(
                    $"[DIAG] settlement toggle paused: the page's own control now covers {ChromeRect(ChromePlaces.Toggle.Rect)} "
                    + $"({ChromePlaces.Toggle.Pause}, suspensions={ChromePlaces.Toggle.Suspensions}); the hit and the draw are withheld and the same "
                    + $"rectangle comes back when it leaves - the control is not moved and no second place is measured for it. The pause needs the "
                    + $"overlap to stand for {3} distinct frames, so a single-frame overlap never pauses it; a press that lands on the page's own "
                    + $"control is answered by the page on the first frame, paused or not.");
        }
        else if (decision.ToggleMoved)
        {
            if (ResultReportPolicy.OncePerPage(HeadingReports, "chrome-toggle-moved",
                Forced, _forcedOutcomePending))
                Plugin.Logger?.LogInfo(
                    $"[DIAG] settlement toggle moved aside: a real native rectangle covered the place it was committed to "
                    + $"({decision.ToggleConflict ?? "overlaps=none"}), so the same search the commit ran was asked again with this repaint's "
                    + $"own rectangles and the control now stands at {ChromeRect(ChromePlaces.Toggle.Rect)} (placements="
                    + $"{ChromePlaces.Toggle.Placements}, revisions={ChromePlaces.Toggle.Revisions}, "
                    + $"moves={2} at most per page). The button is never taken away from the pointer: it is re-earned "
                    + $"beside the page's control.");
        }
        else if (decision.ToggleResumed)
        {
            // Keyed by the same suspension count, so each release pairs with its pause.
            if (ResultReportPolicy.OncePerPage(HeadingReports,
                "chrome-toggle-resumed-" + ChromePlaces.Toggle.Suspensions,
                Forced, _forcedOutcomePending))
                Plugin.Logger?.LogInfo(
                    $"[DIAG] settlement toggle released: the conflict left and the control is back at {ChromeRect(ChromePlaces.Toggle.Rect)}, "
                    + $"the same place it was committed to (placements={ChromePlaces.Toggle.Placements}).");
        }
        if (decision.ToggleFlicker
            && ResultReportPolicy.OncePerPage(HeadingReports, "chrome-toggle-flicker", Forced, _forcedOutcomePending))
            Plugin.Logger?.LogInfo(
                $"[DIAG] settlement toggle kept: a native rectangle touched {ChromeRect(ChromePlaces.Toggle.Rect)} "
                + $"({decision.ToggleConflict ?? "overlaps=none"}, streak={ChromePlaces.Toggle.ConflictStreak} of "
                + $"{3} frames); one repaint of overlap is a flicker, not a conflict, so the draw and the hit stay "
                + $"exactly where they are and the button is not taken away from the pointer that is aiming at it.");
    }

    // The helper band: a raised ground across the header rectangle, a thin accent rule, the title on the left,
    // the key hint on the right and the figure label, each only where the plan found room for it.
    private static void DrawChromeHeader(LayoutRect header)
    {
        Texture2D? cap = Texture2D.whiteTexture;
        if (cap == null) return;
        // Negated comparisons, so a NaN size also skips the band.
        if (!(header.Width > 0f) || !(header.Height > 0f)) return;
        ResultChromeMetrics metrics = ChromeMetrics();
        ResultChromeLayout.ResultChromeHeaderPlan plan = ResultChromeLayout.PlanHeader(
            header, metrics, _chromeToggleRect, _chromeToggleValid, _content?.Figure ?? null);
        // Both colours are saved here and restored in the finally block, so a throw mid-draw
        // cannot tint the rest of the GUI.
        Color previousColor = GUI.color;
        Color previousContent = GUI.contentColor;
        try
        {
            GUI.color = ChromeColor(ResultChromeTheme.GroundRaised, 0.92f);
            GUI.DrawTexture(new Rect(header.X, header.Y, header.Width, header.Height), cap);
            if (plan.Rule.Width > 0f && plan.Rule.Height > 0f)
            {
                GUI.color = ChromeColor(ResultChromeTheme.Accent, 1f);
                GUI.DrawTexture(new Rect(plan.Rule.X, plan.Rule.Y, plan.Rule.Width, plan.Rule.Height), cap);
            }
            GUI.contentColor = Color.white;
            if (plan.HasTitle)
                DrawChromeLabel(plan.Title, metrics.HeaderFont, plan.TitleLabel, ResultChromeTheme.HeaderTitle, false);
            if (plan.HasHint)
                DrawChromeLabel(plan.Hint, metrics.HeaderHintFont, ResultChromeTheme.KeyHintLabel,
                    ResultChromeTheme.HeaderHint, true);
            if (plan.HasFigure)
                DrawChromeLabel(plan.Figure, metrics.HeaderHintFont, plan.FigureLabel,
                    ResultChromeTheme.HeaderHint, false);
        }
        finally
        {
            GUI.color = previousColor;
            GUI.contentColor = previousContent;
        }
        // Logged only on the first time the key is added, so a repaint loop writes this line once.
        if (HeadingReports.Add("chrome-header-plan"))
            Plugin.Logger?.LogInfo(
                $"[DIAG] settlement header: {plan.Describe()}, titleFont={metrics.HeaderFont:0}px, hintFont="
                + $"{metrics.HeaderHintFont:0}px, screen={Screen.width}x{Screen.height}, titleLabel="
                + $"{(plan.HasTitle ? plan.TitleLabel : "none")}; the band is a step of tone with one 2 px accent "
                + $"rule, only a control that stands on the band spends its room, the key hint keeps its line first, and the name drops "
                + $"to its short form and then away. The band carries no button of its own since 1.19.45.");
    }

    private static void DrawChromeLabel(LayoutRect rect, float fontPixels, string label, ResultInk ink, bool rightAligned)
    {
        // An empty label or an area with no size draws nothing.
        if (!(rect.Width > 0f) || !(rect.Height > 0f) || string.IsNullOrEmpty(label)) return;
        // The font size is rounded to whole pixels with a floor of 8. For example, 13.6 becomes 14
        // and 6.4 becomes 8.
        GUIStyle? style = ChromeLabelStyle(Mathf.Max(8, Mathf.RoundToInt(fontPixels)), rightAligned);
        if (style == null) return;
        style.normal.textColor = ChromeColor(ink, 1f);
        GUI.Label(new Rect(rect.X, rect.Y, rect.Width, rect.Height), label, style);
    }
}
