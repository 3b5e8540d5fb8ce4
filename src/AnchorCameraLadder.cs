using System.Collections.Generic;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

// The anchor feature turns the position of a HUD element into panel pixels. This type is the
// shared account of which camera or canvas is allowed to project that element.
public readonly struct AnchorCameraCandidate
{
    public readonly AnchorCameraSource Source;
    public readonly bool Alive;
    public readonly int CullingMask;
    public readonly int Depth;
    /// <summary>
    /// True when the camera renders into a texture rather than the window. Select never picks such
    /// a camera.
    /// </summary>
    public readonly bool TargetTexture;
    public AnchorCameraCandidate(AnchorCameraSource source, bool alive, int cullingMask, int depth,
        bool targetTexture = false)
    {
        Source = source;
        Alive = alive;
        CullingMask = cullingMask;
        Depth = depth;
        TargetTexture = targetTexture;
    }

    /// <summary>
    /// Source None ranks last and the candidate is never alive, so it is never selected.
    /// </summary>
    public static AnchorCameraCandidate None => new(AnchorCameraSource.None, false, 0, 0);
}

// `Source` is the winner's provenance. `Index` names the winner inside the read-only chain, for
// logging only.
public readonly struct AnchorCameraChoice
{
    public readonly AnchorProjection Projection;
    public readonly AnchorCameraSource Source;
    public readonly int Index;
    public readonly string Reason;

    public AnchorCameraChoice(AnchorProjection projection, AnchorCameraSource source, int index,
        string reason)
    {
        Projection = projection;
        Source = source;
        Index = index;
        // A null reason becomes empty, so Describe can test Length without a null check.
        Reason = reason ?? string.Empty;
    }

    public bool Usable => Projection != AnchorProjection.None;

    /// <summary>
    /// Index -1 marks that no candidate in the chain won.
    /// </summary>
    public static AnchorCameraChoice Unusable(string reason) =>
        new(AnchorProjection.None, AnchorCameraSource.None, -1, reason);

    public static string Describe(AnchorCameraChoice choice) => choice.Projection switch
    {
        AnchorProjection.Camera =>
            "projected through " + Name(choice.Source),
        AnchorProjection.CameraLessOverlay =>
            "projected without a camera (screen-space overlay canvas)",
        AnchorProjection.Rect =>
            "the element's own RectTransform layout rectangle, projected by the camera that "
            + "draws its canvas (or without one, inside a real screen-space overlay canvas)",
        _ => "no projection: " + (choice.Reason.Length > 0 ? choice.Reason : "no candidate camera"),
    };

    // Where the usable position came from: a camera, a camera-less overlay canvas, the canvas
    // layout rectangle, or the user's configured position.
    public static string Provenance(AnchorProjection projection) => projection switch
    {
        AnchorProjection.Camera => "camera",
        AnchorProjection.CameraLessOverlay => "canvas-overlay",
        AnchorProjection.Rect => "canvas-geometry",
        _ => "config",
    };

    // An unmeasured position falls back to the configured one, whatever authority was eligible.
    public static string Provenance(AnchorProjection projection, bool measured) =>
        !measured ? Provenance(AnchorProjection.None) : Provenance(projection);

    // Names the eligible authority and marks it as refused when its geometry was not measured.
    public static string Authorization(AnchorProjection projection, bool measured) =>
        projection switch
        {
            AnchorProjection.None => "none",
            _ when measured => Provenance(projection),
            _ => Provenance(projection) + "(refused)",
        };

    public static string Describe(AnchorCameraChoice choice, bool measured)
    {
        // A usable choice is authorized; an unusable one authorizes nothing, and
        // the refusal is the answer no matter what the measurement test said.
        if (choice.Projection == AnchorProjection.None || measured) return Describe(choice);
        return choice.Projection switch
        {
            AnchorProjection.Camera =>
                "authorized by " + Name(choice.Source) + ", but that projection answered no usable rectangle",
            AnchorProjection.CameraLessOverlay =>
                "authorized by the screen-space overlay canvas, but that projection answered no usable rectangle",
            _ => "the canvas-geometry authorization (the element's own RectTransform, projected by the"
                + " camera that draws its canvas or without one inside a real screen-space overlay canvas)"
                + " was granted, but there was no camera to project it with, so it refused",
        };
    }

    // The choice used when the element has no ancestor canvas but the HUD's manual canvas is verified.
    public static AnchorCameraChoice ManualCanvas() => new AnchorCameraChoice(
        AnchorProjection.Rect, AnchorCameraSource.None, -1,
        "the element has no ancestor Canvas, so the ladder's refusal rests on the layer's own mode;"
        + " this HUD's manual canvas is verified for this window and is the object that composites"
        + " the element");

    /// <summary>
    /// Compact form of Name, used in the Detail readout.
    /// </summary>
    public static string Token(AnchorCameraSource source) => source switch
    {
        AnchorCameraSource.HudWorldCamera => "hud",
        AnchorCameraSource.CanvasWorldCamera => "canvas",
        AnchorCameraSource.CellUiCamera => "cellui",
        AnchorCameraSource.ElementCanvas => "element-canvas",
        AnchorCameraSource.PageCamera => "page",
        AnchorCameraSource.MainCamera => "main",
        AnchorCameraSource.AllCameras => "all",
        _ => "none",
    };

    public static string Name(AnchorCameraSource source) => source switch
    {
        AnchorCameraSource.HudWorldCamera => "the HUD's own world camera",
        AnchorCameraSource.CanvasWorldCamera => "the icon canvas' worldCamera",
        AnchorCameraSource.PageCamera => "the game's GUI camera",
        AnchorCameraSource.MainCamera => "Camera.main",
        AnchorCameraSource.AllCameras => "the deepest camera that draws the icon's layer",
        AnchorCameraSource.ElementCanvas => "the element's own ancestor canvas worldCamera",
        AnchorCameraSource.CellUiCamera => "the CellUI canvas' own camera (GuiLayerBase.m_cellUICanvas.m_UICamera)",
        _ => "no camera",
    };
}

// Pure choice of the camera that authorizes a position whose corners were projected with
// Camera.WorldToScreenPoint.
public static class AnchorCameraLadder
{
    /// <summary>
    /// Layers outside 0..31 render on no camera. The range check also matters because C# masks an
    /// int shift count to five bits, so without it 1 &lt;&lt; 32 would equal 1 and test layer 0.
    /// </summary>
    public static bool Renders(int cullingMask, int layer) =>
        layer >= 0 && layer < 32 && (cullingMask & (1 << layer)) != 0;

    // Lower is searched first. Selection is source provenance, then output target, then depth,
    // then the caller's order.
    public static int Rank(AnchorCameraSource source) => source switch
    {
        AnchorCameraSource.ElementCanvas => 1,
        AnchorCameraSource.HudWorldCamera => 2,
        AnchorCameraSource.CanvasWorldCamera => 3,
        AnchorCameraSource.CellUiCamera => 4,
        AnchorCameraSource.PageCamera => 5,
        AnchorCameraSource.MainCamera => 6,
        AnchorCameraSource.AllCameras => 7,
        _ => 8,
    };

    // Equal-rank tie-break: window/backbuffer outranks a target texture, a deeper camera outranks
    // a shallower one, and remaining ties keep the caller's order.
    public static List<int> Order(IReadOnlyList<AnchorCameraCandidate>? candidates)
    {
        // Order returns positions in the caller's list, not copies, so a choice's Index points
        // back into that list.
        var indexes = new List<int>();
        if (candidates == null) return indexes;
        for (var index = 0; index < candidates.Count; index++) indexes.Add(index);
        // List.Sort is not stable. The final comparison of positions makes the order total, so
        // equal candidates keep the caller's order.
        indexes.Sort((left, right) =>
        {
            var lhs = candidates[left];
            var rhs = candidates[right];
            var bySource = Rank(lhs.Source).CompareTo(Rank(rhs.Source));
            if (bySource != 0) return bySource;
            // false sorts before true, so window cameras come before texture cameras of the same
            // rank.
            var byTarget = lhs.TargetTexture.CompareTo(rhs.TargetTexture);
            if (byTarget != 0) return byTarget;
            // The operands are swapped so that higher depth comes first: depths 0 and 5 order as
            // 5, then 0.
            var byDepth = rhs.Depth.CompareTo(lhs.Depth);
            return byDepth != 0 ? byDepth : left.CompareTo(right);
        });
        return indexes;
    }

    public static AnchorCameraChoice Select(IReadOnlyList<AnchorCameraCandidate>? candidates,
        int elementLayer, AnchorCanvasMode mode, bool canvasDrawn, out int inspected)
        => Select(candidates, elementLayer, mode, canvasDrawn, false, out inspected);

    // Camera-space Unity canvases are drawn by Canvas.worldCamera rather than by the culling-mask
    // camera enumerated in the generic ladder. Overlay canvases carry no such camera. Either path
    // refuses the case where no camera can be shown to draw the element.
    public static AnchorCameraChoice Select(IReadOnlyList<AnchorCameraCandidate>? candidates,
        int elementLayer, AnchorCanvasMode mode, bool canvasDrawn, bool hasRectTransform, out int inspected)
    {
        // inspected counts every ordered candidate, not just those tested. It is 0 when candidates
        // is null.
        inspected = 0;
        var order = Order(candidates);
        inspected = order.Count;
        // This path runs before the culling-mask ladder, so a live canvas camera wins even when a
        // higher-ranked camera draws the layer.
        if (canvasDrawn && mode == AnchorCanvasMode.ScreenSpaceCamera)
        {
            // The canvas' own camera draws the canvas regardless of its culling mask.
            foreach (var candidateIndex in order)
            {
                // candidates is non-null here, because Order returns an empty list for null and
                // the loop then does not run.
                var candidate = candidates![candidateIndex];
                if (candidate.Source is not (AnchorCameraSource.CanvasWorldCamera or AnchorCameraSource.ElementCanvas))
                    continue;
                if (!candidate.Alive || candidate.TargetTexture) continue;
                return new AnchorCameraChoice(AnchorProjection.Camera, candidate.Source, candidateIndex,
                    "the element is drawn by Unity's canvas, which a screen-space-camera canvas projects"
                    + " through its own worldCamera; a canvas draw is not culled through the camera's"
                    + " culling mask");
            }
        }

        // Generic ladder: the first candidate in search order that is alive, draws the layer and
        // renders to the window.
        foreach (var candidateIndex in order)
        {
            var candidate = candidates![candidateIndex];
            if (!candidate.Alive || !Renders(candidate.CullingMask, elementLayer)) continue;
            if (candidate.TargetTexture) continue;
            return new AnchorCameraChoice(AnchorProjection.Camera, candidate.Source, candidateIndex,
                "the camera's culling mask contains the element's layer");
        }

        // A camera-less overlay is accepted only after no camera could be shown to draw the layer,
        // so a drawing camera wins over it.
        if (canvasDrawn && mode == AnchorCanvasMode.Overlay)
            return new AnchorCameraChoice(AnchorProjection.CameraLessOverlay, AnchorCameraSource.None, -1,
                "the element is drawn by Unity's canvas inside a screen-space overlay canvas");

        // A RectTransform inside a screen-space canvas carries its own drawn rectangle; measured
        // acceptance still decides whether that rectangle is used.
        if (AnchorCanvasProjection.Authorized(hasRectTransform, mode))
            return new AnchorCameraChoice(AnchorProjection.Rect, AnchorCameraSource.None, -1,
                "the element carries a RectTransform inside a screen-space canvas, so Unity's own"
                + " canvas layout is the drawn rectangle and no camera has to prove anything");

        // Refusals from here on are tried in order, and the first that applies names the reason.
        // The canvas-camera refusal comes first because that canvas names its own camera.
        if (canvasDrawn && mode == AnchorCanvasMode.ScreenSpaceCamera && CanvasCameraOffered(candidates, out var textureOnly))
            return AnchorCameraChoice.Unusable(textureOnly
                ? "the element's canvas is screen-space-camera and its own worldCamera renders into a"
                    + " RenderTexture, whose pixels are not window pixels, and no other live camera could"
                    + " be shown to draw the element"
                : "the element's canvas is screen-space-camera but its own worldCamera is not a live"
                    + " window camera, and no other live camera could be shown to draw the element");
        // A layer outside 0..31 cannot be tested against any culling mask.
        if (elementLayer < 0 || elementLayer >= 32)
            return AnchorCameraChoice.Unusable("the element's layer could not be read, so no camera"
                + " can be shown to draw it");
        if (mode == AnchorCanvasMode.Overlay)
            return AnchorCameraChoice.Unusable(OnlyRenderTextures(candidates, elementLayer)
                ? "the element's canvas is screen-space overlay, which draws no world geometry, and the"
                    + " only cameras that could draw its layer render into a RenderTexture, whose pixels"
                    + " are not window pixels"
                : "the element's canvas is screen-space overlay - which draws no camera - while the"
                    + " element is world geometry; nothing can be shown to draw it");
        // Also reached when candidates is null or empty. OnlyRenderTextures is then false, so the
        // generic refusal is reported.
        return AnchorCameraChoice.Unusable(OnlyRenderTextures(candidates, elementLayer)
            ? "the only live cameras whose culling mask contains the element's layer render into a"
                + " RenderTexture, whose pixels are not window pixels"
            : "no live camera in the read chain has the element's layer in its culling mask");
    }

    /// <summary>
    /// True when any canvas-type camera is offered, whether alive or not. textureOnly is set only
    /// when every offered one renders into a texture.
    /// </summary>
    private static bool CanvasCameraOffered(IReadOnlyList<AnchorCameraCandidate>? candidates, out bool textureOnly)
    {
        textureOnly = false;
        if (candidates == null) return false;
        var offered = false;
        foreach (var candidate in candidates)
            if (candidate.Source is AnchorCameraSource.CanvasWorldCamera or AnchorCameraSource.ElementCanvas)
            {
                offered = true;
                if (!candidate.TargetTexture) return true;
            }

        if (offered) textureOnly = true;
        return offered;
    }

    /// <summary>
    /// True only when at least one live camera draws the layer and every such camera renders into a
    /// texture. It is false when none draws it.
    /// </summary>
    private static bool OnlyRenderTextures(IReadOnlyList<AnchorCameraCandidate>? candidates, int layer)
    {
        if (candidates == null) return false;
        var any = false;
        foreach (var candidate in candidates)
        {
            if (!candidate.Alive || !Renders(candidate.CullingMask, layer)) continue;
            any = true;
            if (!candidate.TargetTexture) return false;
        }

        return any;
    }

    public static string Inspect(IReadOnlyList<AnchorCameraCandidate>? candidates)
    {
        if (candidates == null || candidates.Count == 0) return "candidates=0";
        var alive = 0;
        foreach (var candidate in candidates) if (candidate.Alive) alive++;
        return "candidates=" + candidates.Count + ",alive=" + alive;
    }

    // Per-candidate reasoning for the display readout (Inspect is its compact form).
    public static string Detail(IReadOnlyList<AnchorCameraCandidate>? candidates, int elementLayer)
    {
        // Entries follow search order but carry their position in the caller's list, so "#2:hud"
        // is the third candidate given.
        if (candidates == null || candidates.Count == 0) return "each=none";
        var order = Order(candidates);
        var text = new StringBuilder("each=");
        for (var position = 0; position < order.Count; position++)
        {
            var index = order[position];
            var candidate = candidates[index];
            if (position > 0) text.Append(';');
            // mask is eight hex digits: a camera drawing only layer 5 reads 0x00000020.
            text.Append('#').Append(index).Append(':').Append(AnchorCameraChoice.Token(candidate.Source))
                .Append(",alive=").Append(candidate.Alive ? "yes" : "no")
                .Append(",mask=0x").Append(candidate.CullingMask.ToString("X8"))
                .Append(",rendersLayer=").Append(Renders(candidate.CullingMask, elementLayer) ? "yes" : "no")
                .Append(",depth=").Append(candidate.Depth)
                .Append(",texture=").Append(candidate.TargetTexture ? "yes" : "no");
        }

        return text.ToString();
    }
}

// This is the camera-less proof object. Its `Rect` arm is reserved for geometry that is already
// the drawn object.
public static class AnchorCanvasProjection
{
    // A RectTransform inside a screen-space (overlay or camera) canvas carries the drawn rectangle.
    public static bool Authorized(bool hasRectTransform, AnchorCanvasMode mode) =>
        hasRectTransform && mode is AnchorCanvasMode.Overlay or AnchorCanvasMode.ScreenSpaceCamera;

    // A candidate needs a camera, unless its canvas is a camera-less screen-space overlay.
    public static bool CameraLegitimate(bool hasCamera, AnchorCanvasMode mode) =>
        hasCamera || mode == AnchorCanvasMode.Overlay;
}
