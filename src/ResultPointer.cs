/*
 * Holds one sampled pointer position and converts projected camera coordinates into IMGUI window
 * coordinates, whose Y axis runs down from the top edge. ResultPointerSample carries a position
 * together with a validity flag, a source and a diagnostic note. ResultPointerMath and
 * ResultPointerSpace both reject non-finite input, zero or negative depth and an unusable height,
 * and then flip Y against the window height without scaling X. ResultPointerViewport bundles
 * camera, viewport and window sizes. Its Whole check is reported back by ResultPointerSpace as
 * "proven", but a failed check does not stop the conversion.
 */
using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>Pointer in GUI space, or none when the page has no trustworthy cursor.</summary>
public readonly struct ResultPointerSample
{
    /// <summary>
    /// None has zero coordinates, so callers must test Valid before using X and Y; otherwise it
    /// reads like a real pointer at the top-left corner.
    /// </summary>
    public static readonly ResultPointerSample None =
        new ResultPointerSample(false, 0f, 0f, ResultPointerSource.None, "not sampled");

    public readonly bool Valid;
    public readonly float X;
    public readonly float Y;
    public readonly ResultPointerSource Source;
    public readonly string Note;

    public ResultPointerSample(bool valid, float x, float y, ResultPointerSource source, string? note)
    {
        Valid = valid;
        X = x;
        Y = y;
        Source = source;
        // A null note becomes empty, so Note is never null and Describe can test it with
        // IsNullOrEmpty.
        Note = note ?? string.Empty;
    }

    /// <summary>
    /// Unlike None, this keeps the source and the reason, so diagnostics can show which sampling
    /// path failed.
    /// </summary>
    public static ResultPointerSample Invalid(ResultPointerSource source, string? note)
    {
        return new ResultPointerSample(false, 0f, 0f, source, note);
    }

    /// <summary>Diagnostic text only.</summary>
    public string Describe()
    {
        // Coordinates are rounded to whole pixels: X=12.6, Y=40.2 from PageCursor with note "ok"
        // gives "pointer=(13,40), source=page-cursor (ok)".
        return (Valid ? "pointer=(" + X.ToString("0") + "," + Y.ToString("0") + ")" : "pointer=none")
            + ", source=" + Name(Source) + (string.IsNullOrEmpty(Note) ? string.Empty : " (" + Note + ")");
    }

    public static string Name(ResultPointerSource source)
    {
        // Every value other than the two named sources, including None, prints as "none".
        switch (source)
        {
            case ResultPointerSource.PageCursor: return "page-cursor";
            case ResultPointerSource.PhysicalMouse: return "physical-mouse";
            default: return "none";
        }
    }
}

public static class ResultPointerMath
{
    /// <summary>
    /// Screen Y climbs from the bottom edge, GUI-Y runs from the top edge.  The depth is the
    /// distance in front of the camera; behind-camera points are rejected rather than mirrored.
    /// </summary>
    public static bool TryFromWorldProjection(float screenX, float screenYFromBottom,
        float depth, float screenHeight, out float guiX, out float guiY, out string note)
    {
        guiX = 0f;
        guiY = 0f;
        // The checks run in a fixed order (height, then projection, then depth), so the note names
        // the first failure found. When it returns false, guiX and guiY stay 0.
        if (!float.IsFinite(screenHeight) || screenHeight <= 0f)
        {
            note = "no usable window height";
            return false;
        }
        if (!float.IsFinite(screenX) || !float.IsFinite(screenYFromBottom))
        {
            note = "the projection is not a number";
            return false;
        }
        // A depth of exactly 0 lies on the camera plane and is rejected together with every
        // negative depth and NaN.
        if (!float.IsFinite(depth) || depth <= 0f)
        {
            note = "the cursor is at or behind the menu camera (z<=0)";
            return false;
        }

        guiX = screenX;
        // Only Y is flipped. With height 1080 and screenYFromBottom 100, guiY is 980. X passes
        // through unchanged, so any viewport offset or scale is not corrected here.
        guiY = screenHeight - screenYFromBottom;
        note = string.Empty;
        return true;
    }
}

/// <summary>Facts needed to prove that sampled page coordinates are whole-window coordinates.</summary>
public readonly struct ResultPointerViewport
{
    /// <summary>
    /// The constructor accepts any values, including NaN or negative sizes. Whole and Usable are
    /// where they get judged.
    /// </summary>
    public readonly float CameraWidth;
    public readonly float CameraHeight;
    public readonly float ViewportX;
    public readonly float ViewportY;
    public readonly float ViewportWidth;
    public readonly float ViewportHeight;
    public readonly float ScreenWidth;
    public readonly float ScreenHeight;

    public ResultPointerViewport(float cameraWidth, float cameraHeight,
        float viewportX, float viewportY, float viewportWidth, float viewportHeight,
        float screenWidth, float screenHeight)
    {
        CameraWidth = cameraWidth;
        CameraHeight = cameraHeight;
        ViewportX = viewportX;
        ViewportY = viewportY;
        ViewportWidth = viewportWidth;
        ViewportHeight = viewportHeight;
        ScreenWidth = screenWidth;
        ScreenHeight = screenHeight;
    }

    /// <summary>
    /// The camera size and the viewport rectangle must match the window within half a pixel, and
    /// the viewport origin must lie within half a pixel of (0,0). For example, a 1920x1080 camera
    /// with viewport (0,0,1920,1080) in a 1920x1080 window is Whole, while a viewport 1600 wide is
    /// not. Any NaN field makes a comparison false, so Whole is false.
    /// </summary>
    public bool Whole
    {
        get
        {
            return CameraWidth > 0f && CameraHeight > 0f
                && Math.Abs(ViewportX) <= 0.5f && Math.Abs(ViewportY) <= 0.5f
                && Math.Abs(ViewportWidth - ScreenWidth) <= 0.5f
                && Math.Abs(ViewportHeight - ScreenHeight) <= 0.5f
                && Math.Abs(CameraWidth - ScreenWidth) <= 0.5f
                && Math.Abs(CameraHeight - ScreenHeight) <= 0.5f;
        }
    }

    /// <summary>
    /// Usable is independent of Whole, and ResultPointerSpace.TryWindow does not read it.
    /// </summary>
    public bool Usable
    {
        get
        {
            return float.IsFinite(CameraWidth)
                && float.IsFinite(CameraHeight)
                && float.IsFinite(ViewportX)
                && float.IsFinite(ViewportY)
                && float.IsFinite(ViewportWidth)
                && float.IsFinite(ViewportHeight)
                && float.IsFinite(ScreenWidth)
                && float.IsFinite(ScreenHeight)
                && CameraWidth > 0f && CameraHeight > 0f
                && ViewportWidth > 0f && ViewportHeight > 0f
                && ScreenWidth > 0f && ScreenHeight > 0f;
        }
    }

    /// <summary>
    /// IMGUI is window-relative; the mapping from camera coordinates is only a flip of the
    /// Y axis against the window height.
    /// </summary>
    public bool TryWindow(float cameraX, float cameraYFromBottom, out float x, out float y)
    {
        x = 0f; y = 0f;
        // On every false return, x and y are left at 0.
        if (!float.IsFinite(cameraX) || !float.IsFinite(cameraYFromBottom)) return false;
        if (!float.IsFinite(ScreenHeight) || !(ScreenHeight > 0f)) return false;
        x = cameraX;
        y = ScreenHeight - cameraYFromBottom;
        // The last check catches float overflow: two finite values such as 3e38 and -3e38 subtract
        // to infinity.
        return float.IsFinite(x) && float.IsFinite(y);
    }

    public string Describe()
    {
        return "camera=" + CameraWidth.ToString("0") + "x" + CameraHeight.ToString("0")
            + ",viewport=(" + ViewportX.ToString("0") + "," + ViewportY.ToString("0")
            + "," + ViewportWidth.ToString("0") + "x" + ViewportHeight.ToString("0")
            + "),window=" + ScreenWidth.ToString("0") + "x" + ScreenHeight.ToString("0")
            + ",space=" + (Whole ? "direct" : "unproven");
    }
}

/// <summary>Window-relative camera-to-window conversion.</summary>
public static class ResultPointerSpace
{
    /// <summary>
    /// Depth is checked before the projection and the height here, which is the reverse of
    /// ResultPointerMath, so the same bad input can produce a different note. On an early false
    /// return, proven stays false.
    /// </summary>
    public static bool TryWindow(ResultPointerViewport viewport, float cameraX,
        float cameraYFromBottom, float depth, out float x, out float y, out bool proven, out string note)
    {
        x = 0f; y = 0f; proven = false;
        if (!float.IsFinite(depth) || depth <= 0f) { note = "the point is at or behind the camera (z<=0)"; return false; }
        if (!float.IsFinite(cameraX) || !float.IsFinite(cameraYFromBottom)) { note = "the projection is not a number"; return false; }
        if (!float.IsFinite(viewport.ScreenHeight) || !(viewport.ScreenHeight > 0f)) { note = "the window height could not be read"; return false; }
        // The method can still return true when the viewport is not Whole. Callers that need
        // trustworthy coordinates must read proven, not just the return value.
        proven = viewport.Whole;
        note = proven ? "direct" : "unproven";
        // If this final conversion returns false, note still reads "direct" or "unproven" from the
        // line above.
        return viewport.TryWindow(cameraX, cameraYFromBottom, out x, out y);
    }

    public static bool TryWindow(ResultPointerViewport viewport, float cameraX,
        float cameraYFromBottom, float depth, out float x, out float y, out string note)
    {
        // Callers that do not care whether the mapping is proven use this overload, which discards
        // the proven flag.
        return TryWindow(viewport, cameraX, cameraYFromBottom, depth, out x, out y, out _, out note);
    }
}
