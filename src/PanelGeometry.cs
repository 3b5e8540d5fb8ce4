namespace SelroTra.GTFOCombatPanel;

// An axis-aligned rectangle in screen pixels; grid cells and measured controls both use it.
public readonly struct LayoutRect
{
    public readonly float X;
    public readonly float Y;
    public readonly float Width;
    public readonly float Height;

    public float Right => X + Width;
    public float Bottom => Y + Height;

    public LayoutRect(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Edges that only touch do not overlap. `gap` widens `other` on every side, so with A at X 0,
    /// width 10 and B at X 12, a gap of 2 still reports no overlap.
    /// </summary>
    public bool Overlaps(LayoutRect other, float gap = 0f) =>
        X < other.Right + gap && Right > other.X - gap &&
        Y < other.Bottom + gap && Bottom > other.Y - gap;
}

// The measured widths of one column's fields, in pixels, before any shrink.
public sealed class PanelColumnMetrics
{
    public readonly float[] FieldWidths;

    public PanelColumnMetrics(float[] fieldWidths) =>
        FieldWidths = fieldWidths == null || fieldWidths.Length == 0 ? new[] { 0f } : fieldWidths;

    public float Total(float separatorWidth)
    {
        var width = 0f;
        for (var field = 0; field < FieldWidths.Length; field++)
        {
            width += FieldWidths[field];
        }
        // Separators sit only between fields. Three fields of 20 with a separator of 5 give 60 +
        // 2·5 = 70.
        return width + separatorWidth * System.Math.Max(0, FieldWidths.Length - 1);
    }
}

public sealed class PanelGrid
{
    public readonly float[] CellWidths;
    public readonly float[][] FieldWidths;
    public readonly float SeparatorWidth;
    public readonly float Gap;
    public readonly float RowHeight;
    public readonly float FontPixels;
    public readonly int Rows;
    public readonly PanelDensity Density;

    // Which columns hug the right edge of their cell. Absent (or every entry false) when the board pins no
    // columns, in which case each column's fields are centred in their cell.
    public readonly bool[] RightAligned;

    public PanelGrid(float[] cellWidths, float[][] fieldWidths, float separatorWidth, float gap,
        float rowHeight, float fontPixels, int rows, PanelDensity density, bool[] rightAligned = null)
    {
        CellWidths = cellWidths ?? System.Array.Empty<float>();
        FieldWidths = fieldWidths ?? System.Array.Empty<float[]>();
        SeparatorWidth = separatorWidth;
        Gap = gap;
        RowHeight = rowHeight;
        FontPixels = fontPixels;
        Rows = System.Math.Max(1, rows);
        Density = density;
        RightAligned = rightAligned;
    }

    public int Columns => CellWidths.Length;

    public float Width
    {
        get
        {
            var width = 0f;
            for (var column = 0; column < CellWidths.Length; column++)
            {
                width += CellWidths[column];
            }
            // Gaps sit only between cells. Cells of 100 and 80 with a gap of 4 give 184.
            return width + Gap * System.Math.Max(0, CellWidths.Length - 1);
        }
    }

    public float Height => RowHeight * Rows;

    // Left edge of a column; a column past the end is treated as the last one.
    public float ColumnOffset(int column)
    {
        // With no columns at all, the clamp below yields -1, the loop never runs, and the offset
        // is 0.
        if (column <= 0)
        {
            return 0f;
        }
        if (column >= CellWidths.Length)
        {
            column = CellWidths.Length - 1;
        }
        var offset = 0f;
        for (var finished = 0; finished < column; finished++)
        {
            offset += CellWidths[finished] + Gap;
        }
        return offset;
    }

    /// <summary>
    /// An out-of-range column still gets a position but has zero width.
    /// </summary>
    public LayoutRect Cell(int row, int column) =>
        new LayoutRect(ColumnOffset(column), row * RowHeight,
            column >= 0 && column < CellWidths.Length ? CellWidths[column] : 0f, RowHeight);

    // A row with fewer fields than its column fills the rightmost slots, so its fields line up with the
    // column header above them.
    public int FieldCount(int column)
    {
        return FieldWidths != null && column >= 0 && column < FieldWidths.Length
            ? System.Math.Max(1, FieldWidths[column].Length)
            : 1;
    }

    /// <summary>
    /// A column of 3 slots holding a row of 2 fields puts field 0 in slot 1 and field 1 in slot 2.
    /// A row wider than its column is floored at slot 0.
    /// </summary>
    public int SlotFor(int column, int fieldCount, int field) =>
        System.Math.Max(0, FieldCount(column) - fieldCount + field);

    // One word's slot in one column, located from the left edge through the widths that precede it. A cell and its
    // header therefore place their words with the same arithmetic rather than agreeing on a fixed split.
    public LayoutRect FieldRect(int row, int column, int slot)
    {
        if (FieldWidths == null || column < 0 || column >= FieldWidths.Length)
        {
            return Cell(row, column);
        }
        var fields = FieldWidths[column];
        if (slot < 0)
        {
            slot = 0;
        }
        if (slot >= fields.Length)
        {
            slot = fields.Length - 1;
        }
        var x = ColumnOffset(column) + GroupInset(column);
        for (var finished = 0; finished < slot; finished++)
        {
            x += fields[finished] + SeparatorWidth;
        }
        return new LayoutRect(x, row * RowHeight, fields[slot], RowHeight);
    }

    public LayoutRect FieldRectAligned(int row, int column, int fieldCount, int field) =>
        FieldRect(row, column, SlotFor(column, fieldCount, field));

    // The slack a column's fields leave in its cell: all of it before the fields when the column is right-aligned,
    // half of it otherwise.
    private float GroupInset(int column)
    {
        var fields = FieldWidths[column];
        var groups = SeparatorWidth * System.Math.Max(0, fields.Length - 1);
        for (var field = 0; field < fields.Length; field++)
        {
            groups += fields[field];
        }
        var slack = System.Math.Max(0f, CellWidths[column] - groups);
        // With a cell of 100 and fields totalling 60, the inset is 40 when right-aligned and 20
        // when centred.
        return IsRightAligned(column) ? slack : slack * 0.5f;
    }

    public bool IsRightAligned(int column) =>
        RightAligned != null && column >= 0 && column < RightAligned.Length && RightAligned[column];

    // The uniform factor that keeps the board inside its width and height bounds: never above 1, never below
    // `MinimumShrink`.
    public float FitFactor(float maxWidth, float maxHeight)
    {
        var factor = 1f;
        // A non-positive bound leaves that axis unconstrained.
        if (Width > 0f && maxWidth > 0f)
        {
            factor = System.Math.Min(factor, maxWidth / Width);
        }
        if (Height > 0f && maxHeight > 0f)
        {
            factor = System.Math.Min(factor, maxHeight / Height);
        }
        // A board of 1000 px in a 400 px bound wants 0.4. The clamp raises this to 0.45, so the
        // result can still overflow the bound.
        return System.Math.Clamp(factor, PanelGeometry.MinimumShrink, 1f);
    }
}

// The layout policy shared by both panels. The caller supplies the measured font size and the density; this type
// supplies the clamps.
public static class PanelGeometry
{
    // The row is the font times `RowFactor`, floored at `MinimumRowEm` em.
    public const float RowFactor = 1.45f;
    public const float MinimumRowEm = 1.5f;

    // The gap between columns and the padding inside each column scale with the font.
    public const float GapFactor = 0.22f;
    public const float PaddingFactor = 0.2f;

    // How small a board may shrink.
    public const float MinimumShrink = 0.45f;

    // The gap between two fields of one column, in em.
    public const float FieldGapFactor = 0.6f;

    // Character-class estimate, so no Unity font metrics are needed.
    public static float EstimateTextWidth(string text, float fontSizePixels)
    {
        // The negated test also returns 0 for a NaN font size.
        if (string.IsNullOrEmpty(text) || !(fontSizePixels > 0f))
        {
            return 0f;
        }
        var units = 0f;
        for (var index = 0; index < text.Length; index++)
        {
            units += CharacterWidth(text[index]);
        }
        // "Ab1" is 0.66 + 0.55 + 0.58 = 1.79 em, or 35.8 px at a 20 px font.
        return units * fontSizePixels;
    }

    // The advance of one character, in em.
    private static float CharacterWidth(char glyph)
    {
        if (IsWide(glyph))
        {
            return 1f; // CJK and fullwidth forms advance a full em
        }
        if (glyph >= '0' && glyph <= '9')
        {
            return 0.58f;
        }
        if (glyph >= 'A' && glyph <= 'Z')
        {
            return 0.66f;
        }
        if (glyph >= 'a' && glyph <= 'z')
        {
            return 0.55f;
        }
        switch (glyph)
        {
            case ' ':
                return 0.3f;
            case '|':
            case ':':
            case '\'':
            case ',':
            case '.':
            case ';':
                return 0.28f;
            case '/':
            case '\\':
            case '(':
            case ')':
            case '[':
            case ']':
                return 0.34f;
            case '%':
                return 0.66f;
            case '+':
            case '-':
            case '<':
            case '=':
            case '>':
            case '~':
                return 0.42f;
            case '#':
                return 0.6f;
            default:
                return 0.56f;
        }
    }

    private static bool IsWide(char glyph) =>
        glyph >= 0x1100 && (glyph <= 0x115F
            || glyph == 0x2010 || glyph == 0x2013 || glyph == 0x2014 || glyph == 0x2018 || glyph == 0x2019
            || glyph == 0x201C || glyph == 0x201D || glyph == 0x2026 || glyph == 0x203C || glyph == 0x2049
            || (glyph >= 0x2190 && glyph <= 0x2193) || glyph == 0x2460 || glyph == 0x2469
            || (glyph >= 0x2E80 && glyph <= 0x303E)
            || (glyph >= 0x3041 && glyph <= 0x33FF)
            || (glyph >= 0x3400 && glyph <= 0x4DBF)
            || (glyph >= 0x4E00 && glyph <= 0x9FFF)
            || (glyph >= 0xA000 && glyph <= 0xA4CF)
            || (glyph >= 0xAC00 && glyph <= 0xD7A3)
            || (glyph >= 0xF900 && glyph <= 0xFAFF)
            || (glyph >= 0xFE30 && glyph <= 0xFE6F)
            || (glyph >= 0xFF00 && glyph <= 0xFF60)
            || (glyph >= 0xFFE0 && glyph <= 0xFFE6));

    // Smallest width a column's content allows, so a labelled value is never truncated below its label.
    public static float MinimumWidth(PanelColumn column, float fontSizePixels) => MinimumEm(column) * fontSizePixels;

    /// <summary>
    /// Minimum widths are in em. Any column not listed, ImpactLabel included, gets 4 em.
    /// </summary>
    private static float MinimumEm(PanelColumn column) => column switch
    {
        PanelColumn.PlayerName => 5.4f,
        PanelColumn.DamageAndShare => 6.0f,
        PanelColumn.FriendlyFire => 2.65f,
        PanelColumn.Accuracy => 3.05f,
        PanelColumn.WeakspotAccuracy => 3.05f,
        PanelColumn.Projectiles => 6.8f,
        _ => 4f,
    };

    // The gap between two fields of one column, from the font and the density's gap multiplier.
    public static float FieldGap(float fontPixels, PanelDensity density) =>
        System.Math.Max(0f, fontPixels) * FieldGapFactor * density.Gap;

    // The widest estimated cell of a column, never below the column's minimum width.
    public static float ColumnContentWidth(string[] cells, PanelColumn column, float fontSizePixels)
    {
        // The content can only widen a column past its minimum. A null list yields the minimum
        // itself.
        var width = MinimumWidth(column, fontSizePixels);
        if (cells != null)
        {
            for (var index = 0; index < cells.Length; index++)
            {
                width = System.Math.Max(width, EstimateTextWidth(cells[index], fontSizePixels));
            }
        }
        return width;
    }

    public static PanelGrid Build(System.Collections.Generic.IReadOnlyList<PanelColumnMetrics> columns,
        float separatorWidth, float fontPixels, int rows, PanelDensity density,
        float fontShrink = 1f, bool[] rightAligned = null, float minimumRowEm = MinimumRowEm)
    {
        // A shrink below 0.45 is raised to 0.45 and one above 1 is lowered to 1. The same factor
        // scales the font, the field widths and the separator.
        var size = Clamp(fontShrink, MinimumShrink, 1f);
        var font = System.Math.Max(0f, fontPixels) * size;
        var count = columns != null ? columns.Count : 0;
        var widths = new float[count];
        var fields = new float[count][];
        for (var index = 0; index < count; index++)
        {
            var column = columns[index];
            var fieldWidths = column.FieldWidths;
            var shrunk = new float[fieldWidths.Length];
            for (var field = 0; field < fieldWidths.Length; field++)
            {
                shrunk[field] = System.Math.Max(0f, fieldWidths[field]) * size;
            }
            fields[index] = shrunk;
            // The padding counts on both sides of the cell. Fields of 70 at shrink 1 with a 20 px
            // font and Normal density give 70 + 2·20·0.2·1 = 78.
            widths[index] = column.Total(separatorWidth) * size + 2f * font * PaddingFactor * density.Column;
        }
        // At a 20 px font the floor is 30. Compact gives max(23.2, 30) = 30, and Spacious gives
        // max(37.7, 30) = 37.7. `minimumRowEm` is never taken below 1 em.
        var rowHeight = System.Math.Max(font * RowFactor * density.Row, font * System.Math.Max(1f, minimumRowEm));
        // The separator follows only the shrink. The column gap also follows the shrunk font and
        // the density's gap.
        return new PanelGrid(widths, fields, separatorWidth * size, font * GapFactor * density.Gap,
            rowHeight, font, rows, density, rightAligned);
    }

    public static PanelGrid Build(System.Collections.Generic.IReadOnlyList<float> contentWidths,
        float fontPixels, int rows, PanelDensity density, float fontShrink = 1f, float minimumRowEm = MinimumRowEm)
    {
        var count = contentWidths != null ? contentWidths.Count : 0;
        var columns = new PanelColumnMetrics[count];
        for (var index = 0; index < count; index++)
        {
            columns[index] = new PanelColumnMetrics(new[] { contentWidths[index] });
        }
        // Each column is a single field with no separator or pinned alignment, so every column
        // centres its content.
        return Build(columns, 0f, fontPixels, rows, density, fontShrink, null, minimumRowEm);
    }

    // Every metric column shares one width: the widest measured width or minimum among them. The impact label
    // column sizes to its own widest entry, floored at its minimum.
    public static float[] SettlementColumnWidths(System.Collections.Generic.IReadOnlyList<PanelColumn> columns,
        System.Collections.Generic.IReadOnlyList<float> measuredWidths, float fontSizePixels)
    {
        var count = columns != null ? columns.Count : 0;
        var widths = new float[count];
        var impact = 0f;
        var measure = 0f;
        for (var index = 0; index < count; index++)
        {
            // A missing measurement counts as 0, which leaves the column at its minimum.
            var width = measuredWidths != null && index < measuredWidths.Count ? measuredWidths[index] : 0f;
            if (columns[index] == PanelColumn.ImpactLabel)
            {
                impact = System.Math.Max(impact, width);
            }
            else
            {
                // Metric columns of 50, 70 and 40 px with minimums of 61 px all become 70 px wide.
                measure = System.Math.Max(measure, System.Math.Max(width, MinimumWidth(columns[index], fontSizePixels)));
            }
        }
        for (var index = 0; index < count; index++)
        {
            widths[index] = columns[index] == PanelColumn.ImpactLabel
                ? System.Math.Max(impact, MinimumWidth(PanelColumn.ImpactLabel, fontSizePixels))
                : measure;
        }
        return widths;
    }

    private static float Clamp(float value, float low, float high)
    {
        if (value < low)
        {
            return low;
        }
        return value > high ? high : value;
    }
}
