/*
 * Defines the value types behind one result-page input frame. These cover the identity of the page
 * and pointer session, the press and release edges of the main button, and hit testing against the
 * drawn close, toggle and board rectangles. They also cover a marker that a page owns a button
 * already held down, the combined dispatch record, and a frame-tagged asynchronous reply.
 * ResultPressFrame.Of derives edges from the current and previous down state, ResultPointerHit
 * picks the surface under the pointer, and ResultPressDispatch bundles them with the session.
 * ResultPressAnswer then accepts a reply only for the exact frame number it holds.
 */
using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>Pointer/page session identity.  Any field change invalidates old pointer claims.</summary>
public readonly struct ResultPointerSession : IEquatable<ResultPointerSession>
{
    /// <summary>
    /// None has a zero page and a 0x0 window, so it never equals a session whose page is non-zero.
    /// </summary>
    public static readonly ResultPointerSession None =
        new ResultPointerSession(IntPtr.Zero, ResultPointerSource.None, false, 0, 0);

    public readonly IntPtr Page;
    public readonly ResultPointerSource Source;
    public readonly bool Focused;
    public readonly int Width;
    public readonly int Height;

    public ResultPointerSession(IntPtr page, ResultPointerSource source, bool focused,
        int width, int height)
    {
        Page = page;
        Source = source;
        Focused = focused;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// All five fields must match. A change of focus or a resize alone makes a different session.
    /// </summary>
    public bool Equals(ResultPointerSession other)
    {
        return Page == other.Page && Source == other.Source && Focused == other.Focused
            && Width == other.Width && Height == other.Height;
    }

    public override bool Equals(object? obj)
    {
        return obj is ResultPointerSession other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Source is shifted into the high byte so it is less likely to cancel the small focus and
        // size terms. Equal sessions always hash alike, but unequal ones can still collide.
        return Page.GetHashCode() ^ ((int)Source << 24)
            ^ (Focused ? 1 : 0) ^ (Width * 31) ^ (Height * 17);
    }

    public string Describe()
    {
        // The page handle is printed in hexadecimal, and a zero handle prints as "none".
        return "page=" + (Page == IntPtr.Zero ? "none" : Page.ToString("X"))
            + ", source=" + ResultPointerSample.Name(Source)
            + ", focused=" + (Focused ? "yes" : "no")
            + ", window=" + Width + "x" + Height;
    }
}

/// <summary>One already-sampled edge for the main button; unavailable is intentionally distinct.</summary>
public readonly struct ResultPressFrame
{
    /// <summary>
    /// Available=false separates "no input could be read" from an available frame whose button is
    /// simply up.
    /// </summary>
    public static readonly ResultPressFrame Unavailable =
        new ResultPressFrame(false, false, false, false, ResultPressSource.None);

    public readonly bool Available;
    public readonly bool Down;
    public readonly bool Pressed;
    public readonly bool Released;
    public readonly ResultPressSource Source;

    public ResultPressFrame(bool available, bool down, bool pressed, bool released,
        ResultPressSource source)
    {
        Available = available;
        Down = down;
        Pressed = pressed;
        Released = released;
        Source = source;
    }

    public static ResultPressFrame Of(bool available, bool down, bool previousDown,
        ResultPressSource source)
    {
        // When input is unavailable, the down states passed in are discarded entirely.
        if (!available) return Unavailable;
        // An edge appears only when the state changes: up then down gives Pressed, down then up
        // gives Released, and the same state twice gives neither. Pressed and Released are never
        // both true.
        bool pressed = down && !previousDown;
        bool released = !down && previousDown;
        return new ResultPressFrame(true, down, pressed, released, source);
    }

    public static string Name(ResultPressSource source)
    {
        switch (source)
        {
            case ResultPressSource.Page: return "page-main-button";
            case ResultPressSource.Physical: return "physical-mouse";
            default: return "none";
        }
    }
}

/// <summary>Exact positive pixels only; close wins overlap over toggle, toggle over board.</summary>
public static class ResultPointerHit
{
    /// <summary>
    /// The test is half-open: points on the X and Y edges are inside, points on Right and Bottom
    /// are outside. Zero or negative sizes and NaN coordinates never hit.
    /// </summary>
    public static bool Inside(LayoutRect rect, float x, float y)
    {
        return rect.Width > 0f && rect.Height > 0f
            && x >= rect.X && x < rect.Right
            && y >= rect.Y && y < rect.Bottom;
    }

    public static ResultPointerSurface SurfaceOf(LayoutRect plate, bool plateDrawn,
        LayoutRect toggle, bool toggleDrawn, LayoutRect close, bool closeDrawn, float x, float y)
    {
        // The order sets priority, so a point where close overlaps toggle or the board resolves to
        // Close.
        if (closeDrawn && Inside(close, x, y)) return ResultPointerSurface.Close;
        if (toggleDrawn && Inside(toggle, x, y)) return ResultPointerSurface.Toggle;
        if (plateDrawn && Inside(plate, x, y)) return ResultPointerSurface.Board;
        return ResultPointerSurface.None;
    }
}

/// <summary>Suppresses the native release that follows an Enter/open-page edge.</summary>
public struct ResultPressOwnership
{
    public const double MaxSeconds = 1d;

    public bool Armed { get; private set; }
    public IntPtr Page { get; private set; }
    public double ArmedAt { get; private set; }

    /// <summary>
    /// A zero page clears the marker instead of arming it. A non-finite time is stored as 0.
    /// </summary>
    public void Arm(IntPtr page, double now)
    {
        if (page == IntPtr.Zero) { Clear(); return; }
        Armed = true;
        Page = page;
        ArmedAt = double.IsFinite(now) ? now : 0d;
    }

    /// <summary>
    /// Observe looks at neither the page nor the time. The first report of the button not being
    /// down disarms the marker.
    /// </summary>
    public void Observe(bool confirmedDown)
    {
        if (!Armed) return;
        if (!confirmedDown) Clear();
    }

    public void Clear()
    {
        Armed = false;
        Page = IntPtr.Zero;
        ArmedAt = 0d;
    }
}

/// <summary>
/// Immutable result-page input frame.  The Update edge is retained for repaint of the same
/// source; held motion belongs to the pointer presence and is never a second frame/event.
/// </summary>
public readonly struct ResultPressDispatch
{
    /// <summary>
    /// Default leaves Live false, so Mine is false, and Press is the default frame whose Available
    /// is false.
    /// </summary>
    public static readonly ResultPressDispatch None = default;

    public readonly int Frame;
    public readonly bool Live;
    public readonly ResultPressFrame Press;
    public readonly ResultPointerSession Session;
    public readonly bool NewSession;
    public readonly bool PointerValid;
    public readonly float PointerX;
    public readonly float PointerY;
    public readonly bool Fresh;
    public readonly bool Focused;
    public readonly bool SameWindow;
    public readonly bool ToggleInside;
    public readonly bool CloseInside;
    public readonly bool Toggle;
    public readonly bool Close;

    public ResultPressDispatch(int frame, ResultPressFrame press, ResultPointerSession session,
        bool newSession, bool pointerValid, float pointerX, float pointerY, bool fresh,
        bool focused, bool sameWindow, bool toggleInside, bool closeInside, bool toggle, bool close)
    {
        Frame = frame;
        // Only this constructor sets Live, which separates a real frame from None or default.
        Live = true;
        Press = press;
        Session = session;
        NewSession = newSession;
        PointerValid = pointerValid;
        PointerX = pointerX;
        PointerY = pointerY;
        Fresh = fresh;
        Focused = focused;
        SameWindow = sameWindow;
        ToggleInside = toggleInside;
        CloseInside = closeInside;
        Toggle = toggle;
        Close = close;
    }

    /// <summary>
    /// Down is the press edge of this frame, not the level. Held reports that the button is
    /// currently down.
    /// </summary>
    public bool Down => Press.Pressed;
    public bool Held => Press.Down;
    public bool Up => Press.Released;
    public bool Mine => Live && (Toggle || Close);
}

/// <summary>Page-local async reply; exact frame identity rejects callbacks from older frames.</summary>
public struct ResultPressAnswer
{
    /// <summary>
    /// Covers rejects every negative frame, so None never covers any frame.
    /// </summary>
    public static readonly ResultPressAnswer None = new ResultPressAnswer(-1);

    public int Frame { get; private set; }

    public ResultPressAnswer(int frame)
    {
        Frame = frame;
    }

    /// <summary>
    /// Equality must be exact: an answer for frame 5 covers neither 4 nor 6.
    /// </summary>
    public bool Covers(int frame)
    {
        return frame >= 0 && Frame == frame;
    }

    /// <summary>
    /// Take ignores the current value and returns a new answer, so the caller must store the
    /// result.
    /// </summary>
    public ResultPressAnswer Take(int frame)
    {
        return new ResultPressAnswer(frame);
    }
}
