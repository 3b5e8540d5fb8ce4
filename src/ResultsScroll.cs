using System;

namespace SelroTra.GTFOCombatPanel;

// The scroll geometry of the results board: a viewport with frozen top rows and
// a scrolling part that the wheel and keys move one row at a time.
public readonly struct ScrollViewport
{
    // `first` is the first row of the scrolling part. `frozen` rows are never
    // scrolled: they hold the top of the viewport, and the scrolling part shows
    // the `visible - frozen` rows after `first`.
    public ScrollViewport(int rows, int frozen, int visible, int first)
    {
        // Rows is clamped first because Frozen and Visible are bounded by it. With Rows at 0, a
        // positive visible becomes 0 and a non-positive one becomes 1.
        Rows = rows < 0 ? 0 : rows;
        Frozen = frozen < 0 ? 0 : (frozen > Rows ? Rows : frozen);
        Visible = visible < 1 ? 1 : (visible > Rows ? Rows : visible);
        // For example, rows 10, frozen 1 and visible 4 give 3 slots, and First is held between 1
        // and 7.
        First = ResultsScroll.Clamp(first, Rows, Frozen, Math.Max(1, Visible - Frozen));
    }

    public readonly int Rows;
    public readonly int Frozen;
    public readonly int Visible;
    public readonly int First;

    /// <summary>
    /// This is at least 1 even when every visible row is frozen, so the clamp always has a slot to
    /// work with.
    /// </summary>
    public int ScrollSlots => Math.Max(1, Visible - Frozen);
    public int Scrollable => Math.Max(0, Rows - Frozen);
    public bool Overflows => Scrollable > ScrollSlots;
    public int MaximumFirst => ResultsScroll.MaximumFirst(Rows, Frozen, ScrollSlots);
    public bool AtEnd => First >= MaximumFirst;
    public bool AtStart => First <= 1;

    // The model row drawn at a viewport slot, or -1 where nothing is.
    public int RowAt(int slot)
    {
        if (slot < 0)
            return -1;
        if (slot < Frozen)
            return slot;
        // For example, with frozen 1 and First 7 out of 10 rows, slots 1 to 3 draw rows 7, 8 and
        // 9.
        int row = First + (slot - Frozen);
        return row >= Rows ? -1 : row;
    }

    // The first row below the frozen rows, or `First` when none are frozen.
    public int TopRow => Frozen > 0 ? Frozen : First;

    // The same geometry at another offset.
    public ScrollViewport At(int first)
    {
        return new ScrollViewport(Rows, Frozen, Visible, first);
    }
}

// The scroll arithmetic for the results board, kept free of the game.
public static class ResultsScroll
{
    public const int FrozenRows = 1;
    public const int MinimumVisibleRows = 2;

    // One notch moves one row.
    public const int WheelRowsPerNotch = 1;

    // A free-spin wheel can report a fraction; anything at or below this is ignored.
    public const float WheelDeadZone = 0.0001f;

    public const bool WheelUpIsNegative = true;

    public static bool Accepts(float wheelDelta)
    {
        return float.IsFinite(wheelDelta) && Math.Abs(wheelDelta) > WheelDeadZone;
    }

    // -1 = towards the end, 1 = towards the start,
    // 0 = nothing to do with it.
    public static int Direction(float wheelDelta)
    {
        if (!Accepts(wheelDelta))
            return 0;
        // A negative delta gives 1, which Next subtracts, so First drops by one row.
        return wheelDelta < 0f ? 1 : -1;
    }

    // The number of text rows a room of that height holds at one row's height.
    // Non-finite numbers and non-positive sizes read as the minimum.
    public static int VisibleRows(float room, float rowHeight)
    {
        if (!float.IsFinite(room) || room <= 0f)
            return MinimumVisibleRows;
        if (!float.IsFinite(rowHeight) || rowHeight <= 0f)
            return MinimumVisibleRows;
        // The small addend keeps a room that should be an exact multiple but falls just short in
        // float, such as 299.99998 over 30, from losing a row.
        int rows = (int)Math.Floor(room / rowHeight + WheelDeadZone);
        return rows < 1 ? 1 : rows;
    }

    // The height the plate is given for that many rows, never more than the
    // room holds in whole rows.
    public static float PlateHeight(int visibleRows, float rowHeight, float room)
    {
        if (!float.IsFinite(rowHeight) || rowHeight <= 0f)
            return 0f;
        int rows = visibleRows < 1 ? 1 : visibleRows;
        if (float.IsFinite(room) && room > 0f)
        {
            int fits = (int)Math.Floor(room / rowHeight + WheelDeadZone);
            if (fits < 1)
                fits = 1;
            if (rows > fits)
                rows = fits;
        }
        // For example, 5 rows of 30 in a room of 100 give 90, since only 3 whole rows fit. A
        // non-finite or non-positive room sets no cap.
        return rows * rowHeight;
    }

    // The room left for rows once the header is taken off.
    public static float RowRoom(float room, float header)
    {
        // A non-finite or negative header counts as 0. The result can still be negative.
        return room - (float.IsFinite(header) && header > 0f ? header : 0f);
    }

    // True when the room below the header holds at least `minimumRows` rows
    // at `rowHeight`.
    public static bool PlateFits(float room, float rowHeight, float header, int minimumRows)
    {
        if (!float.IsFinite(room) || !float.IsFinite(rowHeight) || rowHeight <= 0f)
            return false;
        int need = minimumRows < 1 ? 1 : minimumRows;
        // This allows half a unit of slack. Room 100, header 40, row 30 and 2 rows need 60, and
        // 60.5 passes. A non-finite header counts as none.
        return RowRoom(room, header) + 0.5f >= need * rowHeight;
    }

    // A viewport being rebuilt keeps the offset it was scrolled to, held inside
    // the new viewport. A new page starts at the top - `frozen`, otherwise 0.
    public static int OffsetAfterReset(int first, bool samePage, int rows, int frozen, int slots)
    {
        // A new page's offset is not clamped against the row count.
        return samePage ? Clamp(first, rows, frozen, slots) : (frozen >= 0 ? frozen : 0);
    }

    public static int MaximumFirst(int rows, int frozen, int slots)
    {
        if (rows < 0)
            rows = 0;
        if (frozen < 0)
            frozen = 0;
        if (slots < 1)
            slots = 1;
        int last = rows - slots;
        // The result never goes below frozen. Rows 10 with 3 slots give 7, but rows 2, frozen 1
        // and 3 slots give 1, not -1.
        return last >= frozen ? last : frozen;
    }

    public static int Clamp(int first, int rows, int frozen, int slots)
    {
        int lowest = frozen < 0 ? 0 : frozen;
        int highest = MaximumFirst(rows, frozen, slots);
        if (!float.IsFinite(first))
            return lowest;
        if (first < lowest)
            return lowest;
        if (first > highest)
            return highest;
        return first;
    }

    public static int Next(int first, int rows, int frozen, int slots, float wheelDelta)
    {
        int start = Clamp(first, rows, frozen, slots);
        int direction = Direction(wheelDelta);
        if (direction == 0)
            return start;
        // Each accepted event moves exactly one row, whatever the size of the delta.
        return Clamp(start - direction, rows, frozen, slots);
    }

    // Moves by whole rows on the same clamp the wheel and keys use.
    public static int ByRows(int first, int rows, int frozen, int slots, int step)
    {
        int lowest = frozen < 0 ? 0 : frozen;
        int start = Clamp(first, rows, frozen, slots);
        if (step == 0)
            return start;
        // Widened to long so that start plus a large step cannot wrap. A result below the lowest
        // stops there, and one above int.MaxValue is capped before Clamp.
        long moved = (long)start + step;
        if (moved < lowest)
            return lowest;
        if (moved > int.MaxValue)
            moved = int.MaxValue;
        return Clamp((int)moved, rows, frozen, slots);
    }

    // The text size for a fitted size under a manual scale, never below 6.
    public static int FontFor(int fitted, float manualScale)
    {
        int floor = fitted < 6 ? 6 : fitted;
        float scale = float.IsFinite(manualScale) && manualScale > 0f ? manualScale : 1f;
        // Rounded half away from zero, so fitted 14 at scale 1.25 gives 17.5, which becomes 18. An
        // invalid scale counts as 1.
        int font = (int)Math.Round((double)floor * scale, MidpointRounding.AwayFromZero);
        if (font < 6)
            font = 6;
        return font;
    }

    public static ScrollViewport Viewport(int rows, int frozen, float room, float rowHeight, int first)
    {
        return new ScrollViewport(rows, frozen, VisibleRows(room, rowHeight), first);
    }
}

// Accepts one scroll step per frame: a frame is claimed once, and only a later
// frame can claim again.
public sealed class ResultScrollLatch
{
    /// <summary>
    /// int.MinValue means nothing is claimed. In that state any frame can claim, and SameFrame is
    /// false.
    /// </summary>
    private int _frame = int.MinValue;

    public int Frame => _frame;

    public bool Claim(int frame)
    {
        if (frame <= _frame && _frame != int.MinValue)
            return false;
        _frame = frame;
        return true;
    }

    public bool SameFrame(int frame) =>
        _frame != int.MinValue && frame == _frame;

    public void Forget()
    {
        // After this any frame can claim, even one earlier than the last frame claimed.
        _frame = int.MinValue;
    }
}
