namespace SelroTra.GTFOCombatPanel;

// The results board and the result screen's action controls it must stay clear of.
#region Results panel and action clearance
public readonly struct ResultsSafeArea
{
    public readonly float Top;
    public readonly float Bottom;

    public ResultsSafeArea(float top, float bottom)
    {
        Top = top;
        Bottom = bottom;
    }

    // The usable span. A reversed or NaN bound lands on zero here, so it can never pass as a fit.
    public float Height => Bottom > Top ? Bottom - Top : 0f;
    /// <summary>
    /// NaN bounds fail every comparison in Height, so they never fit.
    /// </summary>
    public bool Fits => Height > 0f;
}

// One control's bounds on screen. `IsProtectedPageText` marks page text, which does not count as a footer action.
public readonly struct ResultActionBounds
{
    public readonly LayoutRect Bounds;
    public readonly bool IsProtectedPageText;

    public ResultActionBounds(LayoutRect bounds, bool protectedPageText = false)
    {
        Bounds = bounds;
        IsProtectedPageText = protectedPageText;
    }
}

// The board's horizontal column, used to decide whether a control reaches the board.
public readonly struct LayoutColumn
{
    public readonly float Left;
    public readonly float Right;
    // A column that cannot be read confines nothing: every control is then assumed to reach the board.
    public readonly bool Known;

    public LayoutColumn(float left, float right)
    {
        Left = left;
        Right = right;
        // A column must be finite and wider than half a pixel to count as known.
        Known = float.IsFinite(left) && float.IsFinite(right) && right > left + 0.5f;
    }

    /// <summary>
    /// The default value is unknown, so None reaches every control.
    /// </summary>
    public static LayoutColumn None => default;

    // Any overlap beyond half a pixel counts.
    public bool Reaches(LayoutRect rect) => !Known || (rect.Right > Left + 0.5f && Right > rect.X + 0.5f);
}

// The strip a Results board must stay above, and what lies below it.
public readonly struct ResultInteractionStrip
{
    public readonly float BoardTop;
    // `NaN` when no control in the column lies at or below the strip.
    public readonly float FooterTop;
    // Footer controls in the column that are not protected page text.
    public readonly int FooterActionCount;
    // The highest top among those footer actions; `NaN` when there are none.
    public readonly float PressableTop;
    // Controls whose bounds were valid yet lay wholly outside the column.
    public readonly int BeyondColumn;

    public bool HasFooter => float.IsFinite(FooterTop);

    public ResultInteractionStrip(float boardTop, float footerTop, int footerActionCount, float pressableTop = float.NaN, int beyondColumn = 0)
    {
        BoardTop = boardTop;
        FooterTop = footerTop;
        FooterActionCount = footerActionCount;
        PressableTop = pressableTop;
        BeyondColumn = beyondColumn;
    }
}

public static class ResultInteractionStripPolicy
{
    // `controls` are the result controls, in the same screen space as the board. The strip top starts one gap below
    // `anchorBottom` and is pushed below every control in the column that straddles it, until no control moves it.
    // Returns false when an input or any control's bounds is invalid.
    public static bool TryResolve(float anchorBottom, float gap,
        System.Collections.Generic.IReadOnlyList<ResultActionBounds> controls, out ResultInteractionStrip strip,
        LayoutColumn column = default)
    {
        strip = default;
        // A negative or non-finite anchor or gap fails the whole resolve.
        if (!float.IsFinite(anchorBottom) || anchorBottom < 0f || !float.IsFinite(gap) || gap < 0f || controls == null)
        {
            return false;
        }
        var beyondColumn = 0;
        for (var index = 0; index < controls.Count; index++)
        {
            var rect = controls[index].Bounds;
            if (!Valid(rect))
            {
                // A single invalid control fails the resolve instead of being skipped.
                return false;
            }
            if (!column.Reaches(rect))
            {
                // Controls outside the column are only counted; they never move the strip or join
                // the footer.
                beyondColumn++;
            }
        }
        // Repeat until stable: growing the strip can bring another control into it.
        var top = anchorBottom + gap;
        // The pass count is bounded by the control count plus one, so the loop always ends.
        for (var pass = 0; pass <= controls.Count; pass++)
        {
            var grew = false;
            for (var index = 0; index < controls.Count; index++)
            {
                var rect = controls[index].Bounds;
                // With an anchor of 100 and a gap of 10, the top starts at 110. A control spanning
                // 105–130 pushes it to 140, and one spanning 135–160 then pushes it to 170.
                if (!column.Reaches(rect) || rect.Bottom <= anchorBottom || rect.Y >= top)
                {
                    continue;
                }
                var candidate = rect.Bottom + gap;
                // Growth within 0.5 px is rounding, not a new control to chase.
                if (candidate > top + 0.5f)
                {
                    top = candidate;
                    grew = true;
                }
            }
            if (!grew)
            {
                break;
            }
        }
        // The footer is every control in the column at or below the strip; page text counts toward its top but
        // not toward its actions.
        var footerTop = float.NaN;
        var pressableTop = float.NaN;
        var footerActions = 0;
        for (var index = 0; index < controls.Count; index++)
        {
            var active = controls[index];
            var rect = active.Bounds;
            // The footer takes controls starting no more than 0.5 px above the strip top and
            // ending below it.
            if (!column.Reaches(rect) || rect.Y < top - 0.5f || rect.Bottom <= top)
            {
                continue;
            }
            footerTop = ResultsRegion.HighestTop(rect.Y, footerTop);
            if (!active.IsProtectedPageText)
            {
                footerActions++;
                pressableTop = ResultsRegion.HighestTop(rect.Y, pressableTop);
            }
        }
        strip = new ResultInteractionStrip(top, footerTop, footerActions, pressableTop, beyondColumn);
        // A finite sum is the only failure left here, so this returns false only when the top
        // overflows.
        return float.IsFinite(top);
    }

    // A control the board would draw over. Touching is not a collision; the clearance keeps a margin above the
    // controls.
    public static bool OverlapsBoard(LayoutRect control, LayoutRect board, float clearance)
    {
        if (!Valid(control) || !Valid(board))
        {
            // An unreadable control or board counts as a collision.
            return true;
        }
        var inset = float.IsFinite(clearance) && clearance > 0f ? clearance : 0f;
        // The clearance extends the board downward only. A board ending at 500 with a clearance of
        // 16 collides with a control starting at 510.
        return control.Right > board.X && board.Right > control.X &&
            control.Bottom > board.Y && board.Bottom > control.Y - inset;
    }

    // Finite bounds with a positive size; anything else is treated as overlapping by the callers.
    private static bool Valid(LayoutRect rect) =>
        float.IsFinite(rect.X) && float.IsFinite(rect.Y) && float.IsFinite(rect.Width) &&
        float.IsFinite(rect.Height) && rect.Width > 0f && rect.Height > 0f;
}
#endregion
