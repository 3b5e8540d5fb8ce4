namespace SelroTra.GTFOCombatPanel;

using UnityEngine;

/// <summary>
/// Which camera, if any, answers for projecting an element. The choice is made on the
/// element's own canvas, not the UI layer. A screen-space overlay canvas needs no camera.
/// A screen-space camera canvas uses its worldCamera, but only when that camera is present,
/// alive and the window's camera. An element without a canvas may use the HUD's manual
/// canvas, and only once that canvas has been verified.
/// </summary>
public static class AnchorElementCanvasPolicy
{
    /// <summary>
    /// None covers three cases: a screen-space camera canvas with no worldCamera, a canvas mode
    /// with no camera rule, and no canvas of any kind.
    /// </summary>
    public enum CameraOrigin
    {
        None,
        Overlay,
        /// The element's own canvas worldCamera, reached and alive.
        ElementCanvas,
        /// The element's own canvas worldCamera: present but not the window's
        /// camera, so an icon's rectangle is not read through it.
        ElementCanvasRefused,
        /// The HUD's own manual canvas, m_cellUICanvas.m_UICamera, at the
        /// window's size.
        ManualCanvas,
        /// A manual canvas whose camera could not be shown to answer in window pixels.
        ManualCanvasRefused,
    }

    /// <summary>
    /// The element's own canvas mode wins whenever it has one. Otherwise the fallback, which
    /// SourceName reports as "layer-property", is used.
    /// </summary>
    public static AnchorCanvasMode Mode(bool ancestorCanvasPresent, AnchorCanvasMode ancestorMode, AnchorCanvasMode fallbackMode)
    {
        if (!ancestorCanvasPresent)
            return fallbackMode;
        return ancestorMode;
    }

    /// <summary>
    /// The policy without a manual canvas.
    /// </summary>
    public static CameraOrigin Project(bool elementCanvasPresent, AnchorCanvasMode elementMode, bool canvasCameraPresent, bool canvasCameraAlive, bool canvasCameraWindow)
    {
        return Project(elementCanvasPresent, elementMode, canvasCameraPresent, canvasCameraAlive, canvasCameraWindow, AnchorManualCanvasFacts.None);
    }

    /// <summary>
    /// Which camera, if any, answers for this element. An element canvas that is present
    /// never falls through to the manual canvas: an overlay canvas answers without a camera,
    /// a screen-space camera canvas answers with its own camera or is refused, and any other
    /// mode answers none.
    /// </summary>
    public static CameraOrigin Project(bool elementCanvasPresent, AnchorCanvasMode elementMode, bool canvasCameraPresent, bool canvasCameraAlive, bool canvasCameraWindow, AnchorManualCanvasFacts manual)
    {
        // A present element canvas settles the answer alone, so the manual canvas is never
        // consulted for it, even when verified.
        if (elementCanvasPresent)
        {
            switch (elementMode)
            {
                case AnchorCanvasMode.Overlay:
                    return CameraOrigin.Overlay;
                case AnchorCanvasMode.ScreenSpaceCamera:
                    // A missing worldCamera answers None rather than a refusal, so the two cases
                    // stay apart in Name's report.
                    if (!canvasCameraPresent)
                        return CameraOrigin.None;
                    // A dead camera, or one that is not the window's, is refused even though
                    // present. The refusal keeps a distinct origin so Name can say why.
                    if (!canvasCameraAlive || !canvasCameraWindow)
                        return CameraOrigin.ElementCanvasRefused;
                    return CameraOrigin.ElementCanvas;
                // World-space and any other render mode answer None.
                default:
                    return CameraOrigin.None;
            }
        }

        // Reached only for an element without a canvas.
        if (manual.CanvasPresent)
        {
            if (!manual.Verified)
                return CameraOrigin.ManualCanvasRefused;
            return CameraOrigin.ManualCanvas;
        }

        return CameraOrigin.None;
    }

    /// <summary>
    /// Whether this origin supplies a camera the projector may use.
    /// </summary>
    public static bool PassesCamera(CameraOrigin origin)
    {
        // Overlay is left out: it projects, but hands the projector no camera. CanProject accepts
        // it.
        return origin == CameraOrigin.ElementCanvas || origin == CameraOrigin.ManualCanvas;
    }

    public static string Name(CameraOrigin origin)
    {
        switch (origin)
        {
            case CameraOrigin.Overlay:
                return "the element's canvas is a screen-space overlay canvas, which is composited without a camera";
            case CameraOrigin.ElementCanvas:
                return "the element's own canvas worldCamera";
            case CameraOrigin.ElementCanvasRefused:
                return "the element's own canvas worldCamera (not a live window camera)";
            case CameraOrigin.ManualCanvas:
                return "the HUD's own manual canvas (GuiLayerBase.m_cellUICanvas.m_UICamera, rendering into a render texture of the window's size)";
            case CameraOrigin.ManualCanvasRefused:
                return "the HUD's own manual canvas, whose camera could not be shown to answer in window pixels";
            default:
                return "none";
        }
    }

    /// <summary>
    /// Mirrors Mode: without an ancestor canvas the fallback mode came from the layer property.
    /// </summary>
    public static string SourceName(bool ancestorCanvasPresent)
    {
        if (!ancestorCanvasPresent)
            return "layer-property";
        return "element-canvas";
    }

    /// <summary>
    /// Whether this origin can project the element: an overlay canvas needs no camera,
    /// and the element canvas and manual canvas origins carry an accepted camera.
    /// </summary>
    public static bool CanProject(CameraOrigin origin)
    {
        return origin == CameraOrigin.Overlay || origin == CameraOrigin.ElementCanvas || origin == CameraOrigin.ManualCanvas;
    }

    /// <summary>
    /// Whether the HUD's own manual canvas may stand in for the element's camera:
    /// only for an element that has no canvas at all, and only when the manual
    /// canvas has been verified.
    /// </summary>
    public static bool ManualAuthorized(bool elementCanvasPresent, AnchorManualCanvasFacts manual)
    {
        return !elementCanvasPresent && manual.Verified;
    }
}
