using System;

namespace SelroTra.GTFOCombatPanel;

// The HUD's manual canvas (GuiLayerBase.m_cellUICanvas) and its camera (m_UICamera) as an
// authority for an element's position. This record and its policy are the pure, window-argument
// account of that authority.
public readonly struct AnchorManualCanvasFacts
{
    // `CanvasPresent` - the canvas is non-null. `CameraPresent` - its camera is non-null.
    // `ElementInsideCanvas` - the element is a descendant of that canvas' own RectTransform.
    // `CameraDrawsLayer` - that camera's culling mask contains the element's layer.
    // `CameraPixelWidth/Height` - the camera's render target, in pixels. `WindowWidth/Height` - the
    // game's own window. `CanvasPixelWidth/Height` - the canvas' own layout surface.
    // `Viewport*` - `Camera.rect`, whole window when all four are 0/0/1/1. `CameraEnabled` and
    // `CameraActive` name the camera component's enabled state and its GameObject's active hierarchy.
    // `default` is what every one of these fields means when nothing was wired into the display.
    public readonly bool CanvasPresent;
    public readonly bool CameraPresent;
    public readonly bool ElementInsideCanvas;
    public readonly int ElementLayer;
    public readonly int CameraMask;
    public readonly bool CameraDrawsLayer;
    public readonly int CameraPixelWidth;
    public readonly int CameraPixelHeight;
    public readonly int WindowWidth;
    public readonly int WindowHeight;
    public readonly float CanvasPixelWidth;
    public readonly float CanvasPixelHeight;
    public readonly float ViewportX;
    public readonly float ViewportY;
    public readonly float ViewportWidth;
    public readonly float ViewportHeight;
    public readonly bool CameraEnabled;
    public readonly bool CameraActive;
    public readonly bool CameraOrthographic;
    public readonly float CameraOrthographicSize;

    public AnchorManualCanvasFacts(
        bool canvasPresent, bool cameraPresent, bool elementInsideCanvas, int elementLayer,
        bool cameraDrawsLayer, int cameraMask, int cameraPixelWidth, int cameraPixelHeight,
        float canvasPixelWidth, float canvasPixelHeight, int windowWidth, int windowHeight,
        float viewportX, float viewportY, float viewportWidth, float viewportHeight,
        bool cameraEnabled = false, bool cameraActive = false,
        bool cameraOrthographic = false, float cameraOrthographicSize = 0f)
    {
        CanvasPresent = canvasPresent;
        CameraPresent = cameraPresent;
        ElementInsideCanvas = elementInsideCanvas;
        ElementLayer = elementLayer;
        CameraDrawsLayer = cameraDrawsLayer;
        CameraMask = cameraMask;
        CameraPixelWidth = cameraPixelWidth;
        CameraPixelHeight = cameraPixelHeight;
        CanvasPixelWidth = canvasPixelWidth;
        CanvasPixelHeight = canvasPixelHeight;
        WindowWidth = windowWidth;
        WindowHeight = windowHeight;
        ViewportX = viewportX;
        ViewportY = viewportY;
        ViewportWidth = viewportWidth;
        ViewportHeight = viewportHeight;
        CameraEnabled = cameraEnabled;
        CameraActive = cameraActive;
        CameraOrthographic = cameraOrthographic;
        CameraOrthographicSize = cameraOrthographicSize;
    }

    /// <summary>
    /// default leaves every flag false, every size 0 and the viewport 0/0/0/0, so FullViewport and
    /// Verified are both false.
    /// </summary>
    public static AnchorManualCanvasFacts None => default;

    /// <summary>
    /// Absolute tolerance of 1e-4 per component. NaN or infinity never passes.
    /// </summary>
    public bool FullViewport =>
        About(ViewportX, 0f) && About(ViewportY, 0f) && About(ViewportWidth, 1f) && About(ViewportHeight, 1f);

    /// <summary>
    /// Exact integer match. A zero-sized target is refused even when the window is also reported as
    /// 0x0.
    /// </summary>
    public bool RenderTargetMatchesWindow =>
        CameraPresent && CameraPixelWidth > 0 && CameraPixelHeight > 0
        && CameraPixelWidth == WindowWidth && CameraPixelHeight == WindowHeight;

    /// <summary>
    /// Each axis must be within half a pixel: 1919.6 against 1920 passes, 1919.5 fails because the
    /// test is strict. The window must have positive size.
    /// </summary>
    public bool CanvasPixelsMatchWindow =>
        CanvasPresent && WindowWidth > 0 && WindowHeight > 0
        && Near(CanvasPixelWidth, WindowWidth) && Near(CanvasPixelHeight, WindowHeight);

    // All clauses must hold: the canvas exists, it has a camera, that camera draws this element,
    // and it renders to all of this window.
    public bool Verified =>
        CanvasPresent && CameraPresent && ElementInsideCanvas && CameraDrawsLayer
        && FullViewport && RenderTargetMatchesWindow && CanvasPixelsMatchWindow;

    /// <summary>
    /// A NaN or infinite value never counts as close, whatever the expected value is.
    /// </summary>
    private static bool About(float value, float expected) =>
        float.IsFinite(value) && Math.Abs(value - expected) <= 1e-4f;

    // The canvas was laid out for exactly this window, to a float's slop.
    private static bool Near(float value, float expected) =>
        float.IsFinite(value) && Math.Abs(value - expected) < 0.5f;
}

public static class AnchorManualCanvasPolicy
{
    // Names the first clause that fails, in the order the clauses are checked.
    public static string Refusal(AnchorManualCanvasFacts facts)
    {
        // Clauses are checked in the same order as Verified, so "none" is returned exactly when
        // Verified is true.
        if (!facts.CanvasPresent) return "GuiLayerBase.m_cellUICanvas is absent, so this HUD names no manual canvas at all";
        if (!facts.CameraPresent) return "GuiLayerBase.m_cellUICanvas names no m_UICamera, so the manual canvas has no camera";
        if (!facts.ElementInsideCanvas) return "the element is not a descendant of GuiLayerBase.m_cellUICanvas.m_rectTransform,"
            + " so that canvas' camera cannot be shown to draw it";
        if (!facts.CameraDrawsLayer) return "the manual canvas' camera does not draw the element's layer " + facts.ElementLayer
            + " (culling mask 0x" + facts.CameraMask.ToString("X8") + ")";
        if (!facts.FullViewport) return "the manual canvas' camera renders into part of its texture (viewport "
            + "(" + Number(facts.ViewportX) + "," + Number(facts.ViewportY) + "," + Number(facts.ViewportWidth) + "," + Number(facts.ViewportHeight) + ")),"
            + " so its pixels are not this window's";
        // 1280x720 against a 1920x1080 window is refused here, with no scaling attempted.
        if (!facts.RenderTargetMatchesWindow) return "the manual canvas' camera renders into a " + facts.CameraPixelWidth + "x" + facts.CameraPixelHeight
            + " texture while the window is " + facts.WindowWidth + "x" + facts.WindowHeight
            + ", and no conversion from that texture's pixels has been verified";
        if (!facts.CanvasPixelsMatchWindow) return "the manual canvas is laid out for " + Number(facts.CanvasPixelWidth)
            + "x" + Number(facts.CanvasPixelHeight) + " pixels while the window is " + facts.WindowWidth
            + "x" + facts.WindowHeight;
        return "none";
    }

    public static string Describe(AnchorManualCanvasFacts facts)
    {
        var viewport = "(" + Number(facts.ViewportX) + "," + Number(facts.ViewportY) + ","
            + Number(facts.ViewportWidth) + "," + Number(facts.ViewportHeight) + ")";
        // The refusal reason is appended only when not verified, so a verified readout ends with
        // origin=manual-canvas.
        return "verified=" + (facts.Verified ? "yes" : "no")
            + ",canvas=" + (facts.CanvasPresent ? "present" : "missing")
            + ",camera=" + (facts.CameraPresent ? "present" : "missing")
            + ",inside=" + (facts.ElementInsideCanvas ? "yes" : "no")
            + ",layer=" + facts.ElementLayer + ",mask=0x" + facts.CameraMask.ToString("X8")
            + ",drawsLayer=" + (facts.CameraDrawsLayer ? "yes" : "no") + ",viewport=" + viewport
            + ",target=" + facts.CameraPixelWidth + "x" + facts.CameraPixelHeight
            + ",canvasPixels=" + Number(facts.CanvasPixelWidth) + "x" + Number(facts.CanvasPixelHeight)
            + ",window=" + facts.WindowWidth + "x" + facts.WindowHeight
            + ",targetMatchesWindow=" + (facts.RenderTargetMatchesWindow ? "yes" : "no")
            + ",canvasPixelsMatchWindow=" + (facts.CanvasPixelsMatchWindow ? "yes" : "no")
            + ",enabled=" + (facts.CameraEnabled ? "yes" : "no")
            + ",activeInHierarchy=" + (facts.CameraActive ? "yes" : "no")
            + ",orthographic=" + (facts.CameraOrthographic ? "yes" : "no")
            + ",orthographicSize=" + Number(facts.CameraOrthographicSize)
            + (facts.Verified ? ",origin=manual-canvas" : ",origin=refused(" + Refusal(facts) + ")");
    }

    // `observed` distinguishes a readout that was handed no canvas at all from one that was handed a
    // known-absent canvas.
    public static string Field(bool observed, AnchorManualCanvasFacts facts)
    {
        // The default facts have CanvasPresent false, so an observed default reads "absent", not a
        // full description.
        if (!observed) return "not-observed";
        return !facts.CanvasPresent ? "absent" : Describe(facts);
    }

    // Non-finite values are named rather than formatted.
    private static string Number(float value)
    {
        // NaN is tested first: it is not finite, and NaN > 0 is false, so it would otherwise print
        // as "-inf".
        if (float.IsNaN(value)) return "NaN";
        if (!float.IsFinite(value)) return value > 0 ? "+inf" : "-inf";
        // At most two decimals: 1919.567 prints "1919.57", and 1920 prints "1920".
        return value.ToString("0.##");
    }
}
