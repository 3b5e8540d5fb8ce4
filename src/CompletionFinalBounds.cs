using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

// What the completion geometry has to guarantee before the board may be called
// final. Each rule is a piece of measured evidence, not a percentage.
public static class CompletionFinalBounds {
    // True only when the page's own content answers completely: every row the
    // page builds is present, measured, none of them is one the page kept
    // hidden or left unmeasured, and the page actually drew one.
    public static bool ContentComplete(in CompletionPart part) {
        if (!part.Present || !part.Active) return false;
        if (!part.Measured || part.Hidden > 0 || part.Unmeasured > 0) return false;
        if (part.Drawn <= 0) return false;
        // A slot whose own colour has dropped to nothing shows nothing to
        // anyone, whatever it measured while it was climbing back or fading
        // away.
        if (float.IsFinite(part.Alpha) && part.Alpha <= 0.02f) return false;
        return float.IsFinite(part.VisualBottom);
    }

    // The one edge a part is allowed to say its screen reached. Its content's
    // bottom once that content has finished answering; before that, the slot's
    // own measured edge. An active slot that answers nothing is "unmeasured", not zero.
    public static float FinalEdge(in CompletionPart part, out bool fromContent) {
        fromContent = false;
        // && binds tighter than ||, so this returns NaN when the part is absent, or when it is
        // neither active nor scheduled.
        if (!part.Present || !part.Active && !part.Scheduled) return float.NaN;
        if (ContentComplete(in part)) {
            fromContent = true;
            return part.VisualBottom;
        }
        // Content that has not finished answering falls back to the slot's own edge, or to
        // unmeasured.
        return float.IsFinite(part.OwnBottom) ? part.OwnBottom : float.NaN;
    }

    // The edge a part's own slot has claimed, and whether nothing drawn backs it.
    public static float PartBottom(in CompletionPart part, out bool laidOutOnly) {
        laidOutOnly = false;
        if (!part.Present || !part.Active && !part.Scheduled) return float.NaN;
        if (!float.IsFinite(part.OwnBottom)) return float.NaN;
        // A slot edge with no finite visual bottom behind it is counted as laid out only.
        laidOutOnly = !float.IsFinite(part.VisualBottom);
        return part.OwnBottom;
    }

    // The deepest edge any part claims; unmeasured when none does.
    public static float Bottom(IReadOnlyList<CompletionPart>? parts, out int deepest,
        out int laidOut) {
        deepest = -1;
        laidOut = 0;
        float bottom = float.NaN;
        if (parts is null) return bottom;
        for (int i = 0; i < parts.Count; i++) {
            CompletionPart part = parts[i];
            float edge = PartBottom(in part, out bool laidOnly);
            if (!float.IsFinite(edge)) continue;
            if (laidOnly) laidOut++;
            // The first finite edge is always taken. On ties the earlier index stays deepest.
            if (!float.IsFinite(bottom) || edge > bottom) {
                bottom = edge;
                deepest = i;
            }
        }
        return bottom;
    }

    public static float Bound(IReadOnlyList<CompletionPart>? parts,
        float drawnBottom, out int deepest, out int laidOut) {
        float layout = Bottom(parts, out deepest, out laidOut);
        // The result is the deeper of the two edges. If either one is unmeasured the other is
        // used, and if both are unmeasured the result is NaN.
        if (!float.IsFinite(layout)) return drawnBottom;
        if (!float.IsFinite(drawnBottom)) return layout;
        return layout > drawnBottom ? layout : drawnBottom;
    }

    public static float Placed(IReadOnlyList<CompletionPart>? parts, bool revealFinished,
        out int deepest, out int laidOut) {
        return Placed(parts, revealFinished, false, out deepest, out laidOut);
    }

    // The bottom given out at the end of the scene. Once the reveal has finished
    // or the content has settled, the deepest FinalEdge is the section. Until then
    // the slots' own edges are used, so nothing moving is cut.
    public static float Placed(IReadOnlyList<CompletionPart>? parts, bool revealFinished,
        bool contentSettled, out int deepest, out int laidOut) {
        float layout = Bottom(parts, out deepest, out laidOut);
        // While the reveal is running and the content is unsettled, slot edges are used so that
        // nothing still moving is cut.
        if (parts is null || !revealFinished && !contentSettled) return layout;
        float bottom = float.NaN;
        int deepestFinal = -1;
        for (int i = 0; i < parts.Count; i++) {
            CompletionPart part = parts[i];
            float edge = FinalEdge(in part, out bool _);
            if (!float.IsFinite(edge)) continue;
            if (!float.IsFinite(bottom) || edge > bottom) {
                bottom = edge;
                deepestFinal = i;
            }
        }
        // If no part gives a final edge, the layout bottom and its deepest index from Bottom
        // stand.
        if (!float.IsFinite(bottom)) return layout;
        deepest = deepestFinal;
        return bottom;
    }

    // The lowest edge anything drawn and visible on the page has settled at.
    public static float DrawnFloor(IReadOnlyList<CompletionPart>? parts) {
        float floor = float.NaN;
        if (parts is null) return floor;
        for (int i = 0; i < parts.Count; i++) {
            CompletionPart part = parts[i];
            // A part counts only when it is present, active, measured and actually drew something.
            if (!part.Present || !part.Active || !part.Measured || part.Drawn <= 0)
                continue;
            if (float.IsFinite(part.Alpha) && part.Alpha <= 0.02f) continue;
            if (!float.IsFinite(part.VisualBottom)) continue;
            if (!float.IsFinite(floor) || part.VisualBottom > floor)
                floor = part.VisualBottom;
        }
        return floor;
    }

    public static string Describe(in CompletionPart part, string name, bool revealFinished,
        bool contentSettled = false) {
        bool settled = revealFinished || contentSettled;
        float edge = settled ? FinalEdge(in part, out bool _) : PartBottom(in part, out bool _);
        return name + ": present=" + part.Present.ToString().ToLowerInvariant() +
            ", active=" + part.Active.ToString().ToLowerInvariant() +
            ", scheduled=" + part.Scheduled.ToString().ToLowerInvariant() +
            ", alpha=" + (float.IsFinite(part.Alpha)
                ? part.Alpha.ToString("0.00")
                : "unreadable") +
            ", own=" + Edge(part.OwnBottom) + ", visual=" + Edge(part.VisualBottom) +
            ", measured=" + part.Measured.ToString().ToLowerInvariant() +
            ", hidden=" + part.Hidden + ", unmeasured=" + part.Unmeasured +
            ", drawn=" + part.Drawn + ", complete=" +
            ContentComplete(in part).ToString().ToLowerInvariant() +
            ", edge=" + Edge(edge) + ", source=" +
            (settled
                ? (ContentComplete(in part) ? "content" : "container(incomplete)")
                : "container(reveal-running)");
    }

    private static string Edge(float value) {
        return float.IsFinite(value)
            ? value.ToString("0")
            : "unmeasured";
    }
}
