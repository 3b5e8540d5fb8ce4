/*
 * Paints the settlement board's single toggle control and its overflow hint on the result page. It
 * also turns each frame's pointer and left-button sample into at most one toggle press. Draw
 * clears the control's hit state before painting. PollChromeInput asks DispatchPressFrame, which
 * caches one evaluation per Time.frameCount, so repeated polls in one frame see the same sample.
 * EvaluatePressFrame builds a pointer session, resets the gate and press ownership when that
 * session changes, and lets ToggleGate decide whether the press fires; a fired press flips
 * visibility through PressChromeControl. ForgetChrome wipes the chrome and pointer state whenever
 * the page stops being live, keeping only _pressAnswer.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SNetwork;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class ResultsDisplay
{
    /// <summary>
    /// Paints a flat button: the face fills the rect, a 2-pixel accent strip along the bottom marks
    /// the Pressed state, and the label sits inset 6 pixels from each side. GUI.color and
    /// contentColor are restored in finally, so the caller's tint survives the early return below
    /// or an exception.
    /// </summary>
    static void DrawChromeControl(LayoutRect rect, float fontPixels, string label,
        ResultChromeVisual state, float opacity)
    {
        Texture2D fill = Texture2D.whiteTexture;
        if (fill == null) return;
        ResultInk face, ink;
        ResultChromeLayout.Visuals(state, out face, out ink);
        Color savedColor = GUI.color;
        Color savedContent = GUI.contentColor;
        try
        {
            GUI.color = ChromeColor(face, opacity);
            GUI.DrawTexture(new Rect(rect.X, rect.Y, rect.Width, rect.Height), fill);
            if (state == ResultChromeVisual.Pressed)
            {
                GUI.color = ChromeColor(ResultChromeTheme.Accent, opacity);
                GUI.DrawTexture(new Rect(rect.X, rect.Bottom - 2f, rect.Width, 2f), fill);
            }
            // The font size is rounded and floored at 8, so 6.4 becomes 8 and 11.6 becomes 12.
            GUIStyle style = ChromeStyle(Mathf.Max(8, Mathf.RoundToInt(fontPixels)));
            if (style == null || string.IsNullOrEmpty(label)) return;
            // GUI.color tints text drawn after it, so it is reset to white and the ink colour with
            // its opacity alone decides the label's look.
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            // This writes into the cached shared style, so the text colour stays on it until the
            // next caller sets its own.
            style.normal.textColor = ChromeColor(ink, opacity);
            // The width is floored at 1 so a control narrower than 12 pixels never yields a
            // negative label rect.
            GUI.Label(new Rect(rect.X + 6f, rect.Y, Mathf.Max(1f, rect.Width - 12f), rect.Height), label, style);
        }
        finally
        {
            GUI.color = savedColor;
            GUI.contentColor = savedContent;
        }
    }

    /// <summary>
    /// Keeps one cached style keyed by size; a request at another size builds a new style and
    /// replaces the cache, so alternating sizes rebuild every call. Returns null when HudTable
    /// gives no base style.
    /// </summary>
    static GUIStyle ChromeStyle(int size)
    {
        if (_toggleStyle != null && _toggleStyleSize == size) return _toggleStyle;
        GUIStyle basis = HudTable.Style(size);
        if (basis == null) return null;
        GUIStyle style = new GUIStyle(basis) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0),
            clipping = TextClipping.Clip, wordWrap = false, richText = false };
        _toggleStyle = style;
        _toggleStyleSize = size;
        return style;
    }

    /// <summary>
    /// Two single-entry caches, one for right-aligned hint labels and one for left-aligned titles,
    /// each replaced when a different size is asked for; null when HudTable has no base style.
    /// </summary>
    static GUIStyle ChromeLabelStyle(int size, bool rightAligned)
    {
        if (rightAligned)
        {
            if (_hintStyle != null && _hintStyleSize == size) return _hintStyle;
        }
        else if (_titleStyle != null && _titleStyleSize == size) return _titleStyle;
        GUIStyle basis = HudTable.Style(size);
        if (basis == null) return null;
        GUIStyle style = new GUIStyle(basis);
        style.alignment = rightAligned ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
        style.padding = new RectOffset(0, 0, 0, 0);
        style.clipping = TextClipping.Clip;
        style.wordWrap = false;
        style.richText = false;
        if (rightAligned) { _hintStyle = style; _hintStyleSize = size; }
        else { _titleStyle = style; _titleStyleSize = size; }
        return style;
    }

    /// The board is one window-sized panel, so a result list is clipped at the plate.
    /// When that happens, a result page with no modifier held shows no clue that the
    /// clipped rows exist, so the edge carries a triangle pointing to where more of
    /// the list is.
    /// Read-only overlay: the same scroll slice the board draws from, never written,
    /// and it never takes a control.
    static void DrawOverflowHint()
    {
        if (FixedLayoutActive()) return;
        // Needs a grid, a positive plate height and at least one visible row; otherwise there is
        // no clipped list to hint at.
        if (_grid == null || _scrollPlate <= 0f || _scrollVisible < 1) return;
        // The viewport is measured over the grid's rows from the current first row; when every row
        // fits, no hint is drawn.
        ScrollViewport view = ResultsScroll.Viewport(_grid.Rows, 1, _scrollPlate,
            _grid.RowHeight, _scrollFirst);
        if (!view.Overflows) return;
        bool moreBelow = !view.AtEnd;
        bool moreAbove = !view.AtStart;
        if (!moreBelow && !moreAbove) return;
        Texture2D fill = Texture2D.whiteTexture;
        if (fill == null) return;
        ResultChromeMetrics chrome = ChromeMetrics();
        // The hint font is rounded and floored at 9 pixels.
        int size = Mathf.Max(9, Mathf.RoundToInt(chrome.HeaderHintFont));
        GUIStyle style = ChromeLabelStyle(size, rightAligned: true);
        if (style == null) return;
        Color savedColor = GUI.color;
        Color savedContent = GUI.contentColor;
        try
        {
            GUI.color = ChromeColor(ResultChromeTheme.Accent, 1f);
            // A 2-pixel accent line marks the bottom edge of the plate across the grid's width,
            // whichever direction the hidden rows lie.
            GUI.DrawTexture(new Rect(_origin.X, _origin.Y + _scrollPlate - 2f, _grid.Width, 2f), fill);
            GUI.contentColor = Color.white;
            style.normal.textColor = ChromeColor(ResultChromeTheme.HeaderHint, 1f);
            // Below wins when rows are hidden both ways. With origin Y 100, plate 400 and size 12
            // the down arrow sits at 100 + 400 - 12 - 4 = 484; an up arrow sits 2 pixels under the
            // top.
            float below = moreBelow ? _origin.Y + _scrollPlate - size - 4f : _origin.Y + 2f;
            // The arrow is placed 18 pixels in from the grid's right edge, MessageGap wide and two
            // pixels taller than the font.
            GUI.Label(new Rect(_origin.X + _grid.Width - 18f, below, MessageGap, size + 2f),
                moreBelow ? "▼" : "▲", style);
        }
        finally
        {
            GUI.color = savedColor;
            GUI.contentColor = savedContent;
        }
    }

    /// <summary>
    /// Opacity is clamped to 0..1 and scales the ink's alpha, while NaN or infinity counts as fully
    /// opaque. Alpha 0.8 with opacity 0.5 gives 0.4; with opacity 1.5 it stays 0.8.
    /// </summary>
    static Color ChromeColor(ResultInk ink, float opacity)
    {
        return new Color(ink.R, ink.G, ink.B,
            ink.A * (float.IsFinite(opacity) ? Mathf.Clamp01(opacity) : 1f));
    }

    /// <summary>
    /// Each channel is clamped, scaled to 0..255 and rounded, and alpha is dropped. R 1, G 0.5, B 0
    /// gives 255, 128, 0, written as "#FF8000".
    /// </summary>
    static string ChromeHex(ResultInk ink)
    {
        return "#" + Mathf.RoundToInt(Mathf.Clamp01(ink.R) * 255f).ToString("X2") +
            Mathf.RoundToInt(Mathf.Clamp01(ink.G) * 255f).ToString("X2") +
            Mathf.RoundToInt(Mathf.Clamp01(ink.B) * 255f).ToString("X2");
    }

    static string ChromeRect(LayoutRect rect)
    {
        // A zero or negative size reads "none"; otherwise the rect prints as "(x,y,wxh)" in whole
        // pixels.
        if (rect.Width <= 0f || rect.Height <= 0f) return "none";
        return "(" + rect.X.ToString("0") + "," + rect.Y.ToString("0") + "," + rect.Width.ToString("0") + "x" +
            rect.Height.ToString("0") + ")";
    }

    /// Called on the transition into the board being off the page, so a stale
    /// rectangle can never be clicked.
    internal static void ForgetChrome()
    {
        // With the toggle marked invalid and the drawn frame at -1, EvaluatePressFrame treats the
        // control as absent and stale until Draw paints it again.
        _chromeToggleValid = false;
        _chromeTogglePending = false;
        _chromeDrawnFrame = -1;
        _chromePressProbes = 0;
        _chromeAnchor = ResultChromeAnchor.None;
        _chromeWhy = string.Empty;
        _chromeBoardRect = default;
        ChromePlaces.Forget();
        ChromeAnchorSettle.Forget();
        ChromeFrame.Reset();
        ToggleGate.Reset();
        PointerFrame.Forget();
        // Clearing the session makes the next live evaluation open a new session, which resets the
        // gate and press ownership again.
        _pointer = ResultPointerSample.None;
        _pointerSession = ResultPointerSession.None;
        _pointerSessionValid = false;
        _pressSource = ResultPressSource.None;
        _pressDown = false;
        _pressFrame = -1;
        _pressFrameValue = ResultPressFrame.Unavailable;
        _dispatchFrame = -1;
        _dispatchValue = ResultPressDispatch.None;
        _pointerNote = string.Empty;
        _pointerLogged = string.Empty;
        // _pressAnswer survives the forget.
    }

    /// Once per rendered frame the result page is alive: read the pointer and the
    /// left button ONCE, and judge this page's one toggle control from that single
    /// sample.
    /// Read-only against the host, the input is the game's own.
    internal static void PollChromeInput()
    {
        try
        {
            ResultPressDispatch dispatch = DispatchPressFrame();
            // Anything but a live dispatch, the off-page case included, wipes the chrome so no
            // stale rectangle survives.
            if (!dispatch.Live) { ForgetChrome(); return; }

            ReportPointerState(dispatch.Session, dispatch.Press, dispatch.NewSession);
            ReportChromeClick(dispatch.ToggleInside, false, dispatch.Down, dispatch.Held, dispatch.Up,
                dispatch.Fresh, dispatch.Focused, dispatch.SameWindow, dispatch.Toggle, false,
                dispatch.PointerValid, dispatch.PointerX, dispatch.PointerY);
            ReportChromePressProbe(dispatch.ToggleInside, false, dispatch.Down, dispatch.Fresh,
                dispatch.Focused, dispatch.SameWindow, dispatch.PointerValid, dispatch.PointerX,
                dispatch.PointerY);
            // Only a dispatch marked Mine goes on to press the control; the reports above run
            // either way.
            if (!dispatch.Mine) return;
            if (_pressAnswer.Covers(dispatch.Frame)) return;   // a later poll this frame says nothing the first did not
            // Recording the frame makes the toggle act once for this press even if the page polls
            // again.
            _pressAnswer = _pressAnswer.Take(dispatch.Frame);
            PressChromeControl("toggle");
        }
        catch (System.Exception ex)
        {
            // Any failure also wipes the chrome, and the warning is written once, since nothing
            // here clears _loggedChromeInput.
            ForgetChrome();
            if (_loggedChromeInput) return;
            _loggedChromeInput = true;
            Plugin.Logger?.LogWarning("[DIAG] the settlement board's controls could not read the pointer and are not clickable this frame: " +
                                      ex.Message);
        }
    }

    static ResultPressDispatch DispatchPressFrame()
    {
        int frame = Time.frameCount;
        // A repeat call in the same frame returns the stored dispatch, so one frame yields one
        // decision.
        if (frame == _dispatchFrame) return _dispatchValue;
        ResultPressDispatch value = EvaluatePressFrame(frame);
        _dispatchFrame = frame;
        _dispatchValue = value;
        return value;
    }

    static ResultPressDispatch EvaluatePressFrame(int frame)
    {
        // Off the result page the dispatch is None, which PollChromeInput treats as not live.
        if (!ResultsPage()) return ResultPressDispatch.None;
        bool sameScreen = _chromeScreenWidth == Screen.width && _chromeScreenHeight == Screen.height;
        // Fresh needs the policy to accept the drawn frame within a 6-frame window and the screen
        // size to match the one the control was drawn against.
        bool fresh = ResultChromeInputPolicy.Fresh(_chromeDrawnFrame, frame, 6) && sameScreen;
        bool focused = true;
        // If reading focus throws, the window is taken as focused.
        try { focused = Application.isFocused; } catch { focused = true; }
        bool pointerValid = ChromePointer(out float mouseX, out float mouseY);
        nint page = ChromePagePointer();
        ResultPointerSession session = new ResultPointerSession(
            page, _pointer.Source, focused, Screen.width, Screen.height);
        ResultPressFrame press = SamplePress();
        bool newSession = !_pointerSessionValid || !session.Equals(_pointerSession);
        // A changed session is adopted, the gate and ownership are reset, and a readable press is
        // rebuilt through ResultPressFrame.Of from its current Down value alone.
        if (newSession) { _pointerSession = session; _pointerSessionValid = true; ToggleGate.Reset(); _pressOwned.Clear(); if (press.Available) press = ResultPressFrame.Of(true, press.Down, press.Down, press.Source); }
        else _pressOwned.Observe(press.Available && press.Down);
        bool pressed = press.Pressed;
        bool held = press.Down;
        bool up = press.Released;
        // The pointer counts as inside only when it and the button are readable and the toggle
        // rect was drawn this pass.
        bool toggleInside = pointerValid && press.Available && _chromeToggleValid &&
            ResultChromeLayout.Inside(_chromeToggleRect, mouseX, mouseY);
        bool nativeOwns = PointerOverNative();
        // The gate may fire only with a readable button, a fresh drawn control and the pointer not
        // over native UI.
        bool toggle = ToggleGate.Fire(focused, press.Available & fresh & _chromeToggleValid && !nativeOwns, toggleInside, pressed, held, up);
        ResultPressDispatch dispatch = new ResultPressDispatch(frame, press, session, newSession,
            pointerValid, mouseX, mouseY, fresh, focused, sameScreen, toggleInside, false, toggle, false);
        // Ownership is armed with the page pointer and the real time only for a press this control
        // claimed.
        if (dispatch.Mine && !nativeOwns) _pressOwned.Arm(page, Time.realtimeSinceStartup);
        return dispatch;
    }

    static void ReportPointerState(ResultPointerSession session, ResultPressFrame press, bool newSession)
    {
        uint generation = CombatSync.Generation;
        // The failure budget starts over whenever CombatSync.Generation changes.
        if (_pointerReportGeneration != generation)
        {
            _pointerReportGeneration = generation;
            _pointerFailures = 0;
        }
        // At most 6 lines are written per generation.
        if (_pointerFailures >= 6) return;
        string line = _pointer.Describe() +
            ", press=" + ResultPressFrame.Name(press.Available ? press.Source : _pressSource) +
            (string.IsNullOrEmpty(_pointerNote) ? string.Empty : ", sampled=" + _pointerNote) +
            (press.Available ? (press.Down ? " (down)" : " (up)") : " (unreadable)");
        bool failed = !_pointer.Valid || !press.Available;
        bool write = newSession || line != _pointerLogged;
        _pointerLogged = line;
        // A new session or a changed line with an unreadable pointer or button is written and
        // spends one unit of the budget; a changed line in a healthy state is only remembered.
        if (!write || !failed && !newSession) return;   // the live state is sampled every render frame
        _pointerFailures++;
        Plugin.Logger?.LogInfo("[DIAG] settlement pointer: " + line + ", " + session.Describe() +
            "; the page's own cursor and the page's own main button are asked first, the " +
            "physical mouse is only the labelled fallback, and this line is written when " +
            "the answer changes or is refused (" + _pointerFailures + "/" +
            6 + " per expedition).");
    }

    static void ReportChromeClick(bool toggleInside, bool closeInside, bool down, bool held, bool up,
        bool fresh, bool focused, bool sameWindow, bool toggle, bool close,
        bool pointerValid, float pointerX, float pointerY)
    {
        // Only frames with the down or up flag set are logged.
        if (!down && !up) return;
        bool inside = toggleInside || closeInside;
        bool request = toggle || close;
        if (!inside && !request) return;
        // PollChromeInput always passes the close flags as false, so the toggle is the only
        // control named.
        string control = toggleInside ? "toggle" : "none";
        string why = request || inside ? ToggleGate.LastWhy : "page";
        string point = pointerValid ? "(" + pointerX.ToString("0") + "," + pointerY.ToString("0") + ")" : "unreadable";
        Plugin.Logger?.LogInfo("[DIAG] settlement board click: control=" + control +
            ", pointer=" + point + ", down=" + down + ", held=" + held + ", up=" + up + ", " +
            "frameAge=" + (fresh ? (Time.frameCount - _chromeDrawnFrame).ToString() : "stale") + ", windowSame=" +
            sameWindow + ", focused=" + focused + ", " +
            "toggleRect=" + ChromeRect(_chromeToggleRect) + (_chromeToggleValid ? string.Empty : "(not drawn)") + ", " +
            "decision=" + why + (request ? " - the request is issued next, and the repaint answers it" : string.Empty) +
            "; this is the bounded click decision, never a claim that a board was painted, and there is one control on this page.");
    }

    // Bounded diagnosis, written for the first few presses of a result page: when the
    // left button came down on this frame outside the board's one control, say where
    // the pointer and the rectangle were, and whether the control was drawn against
    // the same window on that frame.
    static void ReportChromePressProbe(bool toggleInside, bool closeInside, bool down, bool fresh,
        bool focused, bool sameWindow, bool pointerValid, float pointerX, float pointerY)
    {
        // Only a down frame outside the control is probed, at most 4 times until ForgetChrome
        // resets the counter.
        if (!down || toggleInside || closeInside) return;
        if (_chromePressProbes >= 4) return;
        _chromePressProbes++;
        string point = pointerValid ? "(" + pointerX.ToString("0") + "," + pointerY.ToString("0") + ")" : "unreadable";
        Plugin.Logger?.LogInfo("[DIAG] settlement board press probe " + _chromePressProbes + "/" +
            4 + ": pointer=" + point + ", " +
            "toggleRect=" + ChromeRect(_chromeToggleRect) + (_chromeToggleValid ? string.Empty : "(not drawn)") + ", " +
            "frameAge=" + (fresh ? (Time.frameCount - _chromeDrawnFrame).ToString() : "stale") + ", windowSame=" +
            sameWindow + ", focused=" + focused + "; " +
            "the left button came down outside this board's one control, so the click is the page's and nothing here has taken it - the line says only whether the pointer and that rectangle were live on that frame, and it is " +
            "written for the first " + 4 + " presses of a result page and never again.");
    }

    static void PressChromeControl(string control)
    {
        // The press carries the intent of the label it was drawn with: a hiding label passes
        // false, a showing one true. The result says whether the board now shows.
        bool nowShows = ApplyBoardVisibility(!_chromeToggleHides);
        ToggleGate.Reset();
        // Resetting the gate with the control invalid keeps the old label's rectangle from firing
        // a second time before the redraw.
        _chromeToggleValid = false;        // the control is redrawn with the new label before it can be hit again
        _chromeDrawnFrame = -1;
        Plugin.Logger?.LogInfo("[DIAG] settlement board toggle pressed: board=" + (nowShows ? "shown" : "hidden") +
            ", label=" + (_chromeToggleHides ? "hide" : "show") + "; role=" + ResultPageRolePolicy.Name(Role()) +
            ", anchor=" + _chromeAnchor + ", screen=" + Screen.width + "x" + Screen.height + "; the press takes the intent of the label it was drawn with " +
            "(a 显示看板 shows, a 隐藏看板 hides), F8 answers through the same switch, and the vanilla result page is restored on the frame the board is hidden.");
    }

    internal static void Draw()
    {
        // The hit state is cleared before painting, so only what DrawBoard redraws in this pass
        // can be clicked; FinishChromeDraw runs even if DrawBoard throws.
        _chromeToggleValid = false;
        _chromeHeaderPending = false;
        _chromeTogglePending = false;
        _chromeDrawnFrame = -1;
        try { DrawBoard(); }
        finally { FinishChromeDraw(); }
    }
}
