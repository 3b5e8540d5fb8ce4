/*
 * Computes screen geometry for a scoreboard panel and finds where it may sit on the results page.
 * PanelColumns and PanelDensity choose the columns and the spacing multipliers. PanelGeometry
 * estimates text widths from per-character em values and sets content floors, and its Build scales
 * measured field widths into a PanelGrid, which reports cell and field rectangles and a fit
 * factor. ResultsPlacement, ResultsRegion, ResultInteractionStripPolicy and ResultBoardBands take
 * measured edges of the page and its controls and return rectangles, strips or bands. They answer
 * false or a default value when inputs are non-finite or no room remains. The types here hold only
 * readonly fields or no state at all.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    /// Axis aligned rectangle in screen space, with its top left at X, Y.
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

        /// True when the rectangles overlap, after growing this one by gap.
        public bool Overlaps(LayoutRect other, float gap = 0f)
        {
            // Strict comparisons mean rectangles that only share an edge do not overlap at gap 0:
            // with X 0 and Width 10 against another at X 10, Right 10 > 10 fails, while a gap of 1
            // makes it 10 > 9 and counts as overlap. The gap applies on all four sides.
            return X < other.Right + gap
                && Right > other.X - gap
                && Y < other.Bottom + gap
                && Bottom > other.Y - gap;
        }
    }

    /// Which scoreboard columns join the player name column, in display order.
    public static class PanelColumns
    {
        public static List<PanelColumn> Compose(
            bool damage,
            bool friendlyFire,
            bool accuracy,
            bool weakspot,
            bool projectiles)
        {
            // PlayerName is always first, and the optional columns follow in this fixed order
            // whatever flags are set; with every flag false the list holds only PlayerName.
            var columns = new List<PanelColumn> { PanelColumn.PlayerName };
            if (damage) columns.Add(PanelColumn.DamageAndShare);
            if (friendlyFire) columns.Add(PanelColumn.FriendlyFire);
            if (accuracy) columns.Add(PanelColumn.Accuracy);
            if (weakspot) columns.Add(PanelColumn.WeakspotAccuracy);
            if (projectiles) columns.Add(PanelColumn.Projectiles);
            return columns;
        }
    }

    /// Row and column spacing for a chosen panel size.
    public readonly struct PanelDensity
    {
        /// <summary>
        /// Canonical lowercase name, returned by Normalize.
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// Row multiplies the row pitch in PanelGeometry.Build, Column multiplies cell padding, and
        /// Gap multiplies both the column gap and FieldGap.
        /// </summary>
        public readonly float Row;
        public readonly float Column;
        public readonly float Gap;
        public readonly float Font;

        public PanelDensity(string name, float row, float column, float gap, float font)
        {
            Name = name;
            Row = row;
            Column = column;
            Gap = gap;
            Font = font;
        }

        /// <summary>
        /// Normal's multipliers are all 1; Compact shortens rows to 0.8 and halves gaps, and
        /// Spacious raises every multiplier.
        /// </summary>
        public static readonly PanelDensity Compact = new PanelDensity("compact", 0.8f, 0.88f, 0.5f, 0.9f);
        public static readonly PanelDensity Normal = new PanelDensity("normal", 1.0f, 1.0f, 1.0f, 1.0f);
        public static readonly PanelDensity Spacious = new PanelDensity("spacious", 1.3f, 1.12f, 1.25f, 1.1f);

        /// <summary>
        /// Maps any spelling onto a canonical name, for example " Normal " to "normal" and "Large"
        /// to "spacious".
        /// </summary>
        public static string Normalize(string? value) => FromName(value).Name;

        public static PanelDensity FromName(string? value)
        {
            // Null, empty or whitespace falls back to Compact, as does any word not matched below.
            if (string.IsNullOrWhiteSpace(value)) return Compact;

            var name = value.Trim().ToLowerInvariant();
            // Only the first letter of the trimmed, lowercased text decides: "n" gives Normal, "s"
            // or "l" gives Spacious, so "medium" ends as Compact.
            if (name.StartsWith("n")) return Normal;
            if (name.StartsWith("s") || name.StartsWith("l")) return Spacious;
            return Compact;
        }
    }

    /// Horizontal budget carried by one visual column.
    public sealed class PanelColumnMetrics
    {
        public readonly float[] FieldWidths;

        public PanelColumnMetrics(float[] fieldWidths)
        {
            // A null or empty width list becomes a single zero-width field, so each column has at
            // least one field and later slot lookups have an index to clamp to.
            FieldWidths = fieldWidths == null || fieldWidths.Length == 0
                ? new[] { 0f }
                : fieldWidths;
        }

        public float Total(float separatorWidth)
        {
            float width = 0f;
            for (var index = 0; index < FieldWidths.Length; index++)
            {
                width += FieldWidths[index];
            }
            // Separators sit between fields only: widths {10, 20, 30} with separator 4 give 60 + 2
            // × 4 = 68, and a single field adds no separator.
            return width + separatorWidth * Math.Max(0, FieldWidths.Length - 1);
        }
    }

    /// Outside the settlement table every column is right aligned; inside it
    /// each column decides for itself.
    public static class PanelAlignmentPolicy
    {
        public static bool IsRightAligned(bool settlementTable, bool columnRightAligned)
        {
            return !settlementTable || columnRightAligned;
        }
    }

    /// Grid geometry: columns of fields, each field with its own width
    /// budget, so the gap is really the space between two values.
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

        /// null centres every column.
        public readonly bool[] RightAligned;

        public PanelGrid(
            float[] cellWidths,
            float[][] fieldWidths,
            float separatorWidth,
            float gap,
            float rowHeight,
            float fontPixels,
            int rows,
            PanelDensity density,
            bool[]? rightAligned = null)
        {
            // Null arrays become empty, leaving a grid with zero columns and zero Width instead of
            // failing.
            CellWidths = cellWidths ?? Array.Empty<float>();
            FieldWidths = fieldWidths ?? Array.Empty<float[]>();
            SeparatorWidth = separatorWidth;
            Gap = gap;
            RowHeight = rowHeight;
            FontPixels = fontPixels;
            // At least one row, so Height is one row pitch even for an empty board.
            Rows = Math.Max(1, rows);
            Density = density;
            // Kept as given; an array shorter than the columns leaves the remaining columns
            // centred as well.
            RightAligned = rightAligned;
        }

        public int Columns => CellWidths.Length;

        /// Width of the whole block, gaps included.
        public float Width
        {
            get
            {
                var width = 0f;
                for (var index = 0; index < CellWidths.Length; index++)
                {
                    width += CellWidths[index];
                }
                // Gaps go between columns only: cells {100, 50} with gap 5 give 155.
                return width + Gap * Math.Max(0, CellWidths.Length - 1);
            }
        }

        public float Height => RowHeight * Rows;

        /// Left edge of a column relative to the block's left edge.
        public float ColumnOffset(int column)
        {
            // Column 0 or below starts at the block edge, and an index past the end is clamped to
            // the last column. With cells {100, 50, 30} and gap 5, column 2 starts at 100 + 5 + 50
            // + 5 = 160.
            if (column <= 0) return 0f;
            if (column >= CellWidths.Length) column = CellWidths.Length - 1;

            var offset = 0f;
            for (var index = 0; index < column; index++)
            {
                offset += CellWidths[index] + Gap;
            }
            return offset;
        }

        /// The full cell.
        public LayoutRect Cell(int row, int column)
        {
            // The x offset comes from the clamped ColumnOffset, but an out-of-range column gets
            // width 0, so it yields an empty rectangle at the first or last column's left edge.
            return new LayoutRect(
                ColumnOffset(column),
                row * RowHeight,
                column >= 0 && column < CellWidths.Length ? CellWidths[column] : 0f,
                RowHeight);
        }

        public int FieldCount(int column)
        {
            // At least 1 even for an empty field list, and 1 for a column index outside the grid.
            return FieldWidths != null && column >= 0 && column < FieldWidths.Length
                ? Math.Max(1, FieldWidths[column].Length)
                : 1;
        }

        public int SlotFor(int column, int fieldCount, int field)
        {
            // Aligns a group of fieldCount values to the column's last slots: in a three-slot
            // column, fieldCount 2 maps field 0 to slot 1 and field 1 to slot 2. When fieldCount
            // exceeds the slots, the result is clamped at 0 rather than going negative.
            return Math.Max(0, FieldCount(column) - fieldCount + field);
        }

        /// The field at a slot inside a column.
        public LayoutRect FieldRect(int row, int column, int slot)
        {
            // A column without field widths falls back to the whole cell.
            if (FieldWidths == null || column < 0 || column >= FieldWidths.Length)
            {
                return Cell(row, column);
            }

            var fields = FieldWidths[column];
            // Slots outside the field list are clamped to the first or last field.
            if (slot < 0) slot = 0;
            if (slot >= fields.Length) slot = fields.Length - 1;

            // Walks from the group's inset past each earlier field and its separator. Example:
            // cell 100, fields {20, 30} and separator 4 give a group of 54 and slack 46; centred,
            // the inset is 23, so slot 1 starts 23 + 20 + 4 = 47 past the column's left edge.
            var x = ColumnOffset(column) + GroupInset(column);
            for (var index = 0; index < slot; index++)
            {
                x += fields[index] + SeparatorWidth;
            }
            return new LayoutRect(x, row * RowHeight, fields[slot], RowHeight);
        }

        /// Places fieldCount fields in the column's trailing slots.
        public LayoutRect FieldRectAligned(int row, int column, int fieldCount, int field)
        {
            return FieldRect(row, column, SlotFor(column, fieldCount, field));
        }

        /// Room left over in a column: all of it before right aligned fields,
        /// half of it otherwise.
        float GroupInset(int column)
        {
            var fields = FieldWidths[column];
            // Group width counts separators between fields only, as PanelColumnMetrics.Total does.
            var groupWidth = SeparatorWidth * Math.Max(0, fields.Length - 1);
            for (var index = 0; index < fields.Length; index++)
            {
                groupWidth += fields[index];
            }
            // Slack is clamped at zero, so a group wider than its cell starts at the cell's left
            // edge and runs past its right.
            var slack = Math.Max(0f, CellWidths[column] - groupWidth);
            return IsRightAligned(column) ? slack : slack * 0.5f;
        }

        public bool IsRightAligned(int column)
        {
            return RightAligned != null
                && column >= 0 && column < RightAligned.Length
                && RightAligned[column];
        }

        /// Scales the grid down to fit the room it is given, never below
        /// 0.45 and never above 1.
        public float FitFactor(float maxWidth, float maxHeight)
        {
            const float floor = 0.45f;
            var factor = 1f;
            // A non-positive limit or an empty grid leaves that axis unconstrained. Example: Width
            // 800 in 600 gives 0.75; Height 300 in 100 gives 0.33, which the floor lifts to 0.45.
            if (Width > 0f && maxWidth > 0f) factor = Math.Min(factor, maxWidth / Width);
            if (Height > 0f && maxHeight > 0f) factor = Math.Min(factor, maxHeight / Height);
            return factor < floor ? floor : (factor > 1f ? 1f : factor);
        }
    }

    /// How a requested grid becomes one that the screen can hold.
    public static class PanelGeometry
    {
        /// Row pitch in multiples of the font size.
        public const float RowFactor = 1.45f;
        /// <summary>
        /// Lowest row pitch in multiples of the scaled font, used as Build's default minimumRowEm.
        /// </summary>
        public const float MinimumRowEm = 1.5f;

        /// Column gap in multiples of the font size.
        public const float GapFactor = 0.22f;

        /// Cell padding on each side, in multiples of the font size.
        public const float PaddingFactor = 0.2f;

        /// Smallest font shrink Build accepts.
        public const float MinimumShrink = 0.45f;

        /// Gap between fields in a column, in multiples of the font size.
        public const float FieldGapFactor = 0.6f;

        /// Estimated width of a string, from per-character widths in
        /// multiples of the font size.
        public static float EstimateTextWidth(string text, float fontSizePixels)
        {
            // Null or empty text, or a font size that is zero, negative or NaN, measures 0; the
            // negated comparison is what catches NaN.
            if (string.IsNullOrEmpty(text) || !(fontSizePixels > 0f)) return 0f;

            var em = 0f;
            // Sums em widths per UTF-16 char. Example: "Ab 1" at 20 px is 0.66 + 0.55 + 0.30 +
            // 0.58 = 2.09 em, or 41.8 px.
            for (var index = 0; index < text.Length; index++)
            {
                em += CharacterWidth(text[index]);
            }
            return em * fontSizePixels;
        }

        static float CharacterWidth(char glyph)
        {
            // The wide check runs first, then digits, ASCII letters and the listed punctuation;
            // any other character is 0.56 em.
            if (IsWide(glyph)) return 1.0f;
            if (glyph >= '0' && glyph <= '9') return 0.58f;
            if (glyph >= 'A' && glyph <= 'Z') return 0.66f;
            if (glyph >= 'a' && glyph <= 'z') return 0.55f;
            switch (glyph)
            {
                case ' ': return 0.30f;
                case '.': case ',': case ';': case ':': case '\'': case '|': return 0.28f;
                case '(': case ')': case '[': case ']': case '/': case '\\': return 0.34f;
                case '%': return 0.66f;
                case '-': case '+': case '<': case '=': case '>': case '~': return 0.42f;
                // '#' takes FieldGapFactor's value, 0.6 em.
                case '#': return FieldGapFactor;
            }
            return 0.56f;
        }

        static bool IsWide(char glyph)
        {
            // The listed code points and ranges are each estimated at a full em.
            return (glyph >= '\u1100' && glyph <= '\u115F')
                || glyph == '\u2010' || glyph == '\u2013' || glyph == '\u2014'
                || glyph == '\u2018' || glyph == '\u2019'
                || glyph == '\u201C' || glyph == '\u201D'
                || glyph == '\u2026' || glyph == '\u203C' || glyph == '\u2049'
                || (glyph >= '\u2190' && glyph <= '\u2193')
                || glyph == '\u2460' || glyph == '\u2469'
                || (glyph >= '\u2E80' && glyph <= '\u303E')
                || (glyph >= '\u3041' && glyph <= '\u33FF')
                || (glyph >= '\u3400' && glyph <= '\u4DBF')
                || (glyph >= '\u4E00' && glyph <= '\u9FFF')
                || (glyph >= '\uA000' && glyph <= '\uA4CF')
                || (glyph >= '\uAC00' && glyph <= '\uD7A3')
                || (glyph >= '\uF900' && glyph <= '\uFAFF')
                || (glyph >= '\uFE30' && glyph <= '\uFE6F')
                || (glyph >= '\uFF00' && glyph <= '\uFF60')
                || (glyph >= '\uFFE0' && glyph <= '\uFFE6');
        }

        /// Content-driven floor: the header word or the widest name in a
        /// variable-width column must always fit on one line.
        public static float ColumnContentWidth(
            string[] cells,
            PanelColumn column,
            float fontSizePixels)
        {
            // Starts from the column's em floor and widens to the widest cell; a null array or
            // null cells leave the floor in place. Example: PlayerName at 20 px has a floor of 108
            // px, so a 90 px name still gets 108.
            var width = MinimumWidth(column, fontSizePixels);
            if (cells != null)
            {
                for (var index = 0; index < cells.Length; index++)
                {
                    width = Math.Max(width, EstimateTextWidth(cells[index], fontSizePixels));
                }
            }
            return width;
        }

        /// Content floor of a column, in pixels.
        public static float MinimumWidth(PanelColumn column, float fontSizePixels)
        {
            return MinimumEm(column) * fontSizePixels;
        }

        public static float FieldGap(float fontPixels, PanelDensity density)
        {
            // Negative font sizes clamp to 0. At 20 px this is 12 px for Normal and 6 px for
            // Compact.
            return Math.Max(0f, fontPixels) * FieldGapFactor * density.Gap;
        }

        public static PanelGrid Build(
            System.Collections.Generic.IReadOnlyList<PanelColumnMetrics> columns,
            float separatorWidth,
            float fontPixels,
            int rows,
            PanelDensity density,
            float fontShrink = 1f,
            bool[]? rightAligned = null,
            float minimumRowEm = MinimumRowEm)
        {
            // Shrink is held between 0.45 and 1 and scales the font, field widths, separators and
            // cell widths alike.
            var shrink = Clamp(fontShrink, MinimumShrink, 1f);
            var scaledFont = Math.Max(0f, fontPixels) * shrink;
            // A null column list builds a grid with no columns.
            var columnCount = columns == null ? 0 : columns.Count;
            var cellWidths = new float[columnCount];
            var fieldWidths = new float[columnCount][];
            // Padding covers both sides of a cell: at 20 px and Normal, 0.2 × 20 × 2 = 8 px.
            var padding = PaddingFactor * scaledFont * 2f * density.Column;
            for (var index = 0; index < columnCount; index++)
            {
                var measured = columns[index].FieldWidths;
                var scaled = new float[measured.Length];
                for (var field = 0; field < measured.Length; field++)
                {
                    // Negative measured widths are clamped to 0 per field.
                    scaled[field] = Math.Max(0f, measured[field]) * shrink;
                }
                fieldWidths[index] = scaled;
                // Cell width is the column's fields plus separators, scaled, plus padding: fields
                // {40, 60} with separator 6 at shrink 1 give 106 + 8 = 114.
                cellWidths[index] = columns[index].Total(separatorWidth) * shrink + padding;
            }

            // The row floor is at least one em, so a row is never shorter than the scaled font.
            var floorEm = Math.Max(1f, minimumRowEm);
            // Takes the larger of the density pitch and the floor: at 20 px with the default floor
            // of 1.5 em, Normal gives max(29, 30) = 30 and Spacious gives max(37.7, 30) = 37.7.
            var rowHeight = Math.Max(scaledFont * RowFactor * density.Row, scaledFont * floorEm);
            // At 20 px and Normal the column gap is 4.4 px.
            var gap = scaledFont * GapFactor * density.Gap;
            // The separator is scaled by the same shrink, so field positions stay in proportion to
            // the scaled widths.
            return new PanelGrid(cellWidths, fieldWidths, separatorWidth * shrink, gap, rowHeight, scaledFont, rows, density, rightAligned);
        }

        /// One field per column.
        public static PanelGrid Build(
            System.Collections.Generic.IReadOnlyList<float> contentWidths,
            float fontPixels,
            int rows,
            PanelDensity density,
            float fontShrink = 1f,
            float minimumRowEm = MinimumRowEm)
        {
            var count = contentWidths == null ? 0 : contentWidths.Count;
            var columns = new PanelColumnMetrics[count];
            for (var index = 0; index < count; index++)
            {
                // Each width becomes a one-field column; with separator 0 and no alignment array,
                // every column is centred.
                columns[index] = new PanelColumnMetrics(new[] { contentWidths[index] });
            }
            return Build(columns, 0f, fontPixels, rows, density, fontShrink, rightAligned: null, minimumRowEm: minimumRowEm);
        }

        /// Every settlement column shares the widest content width, except
        /// the impact label, which takes its own.
        public static float[] SettlementColumnWidths(
            System.Collections.Generic.IReadOnlyList<PanelColumn> columns,
            System.Collections.Generic.IReadOnlyList<float> measuredWidths,
            float fontSizePixels)
        {
            var count = columns == null ? 0 : columns.Count;
            var widths = new float[count];
            var maximumLabel = 0f;
            var maximumOtherContent = 0f;
            for (var index = 0; index < count; index++)
            {
                // Missing measured entries count as 0, so their columns still receive the shared
                // width.
                var measured = measuredWidths != null && index < measuredWidths.Count
                    ? measuredWidths[index]
                    : 0f;
                if (columns[index] == PanelColumn.ImpactLabel)
                {
                    maximumLabel = Math.Max(maximumLabel, measured);
                }
                else
                {
                    // Non-label columns are first floored at their own em minimum, and then the
                    // widest value is shared.
                    maximumOtherContent = Math.Max(
                        maximumOtherContent,
                        Math.Max(measured, MinimumWidth(columns[index], fontSizePixels)));
                }
            }

            for (var index = 0; index < count; index++)
            {
                // Example at 20 px: PlayerName 90, Accuracy 70 and ImpactLabel 50 give a non-label
                // width of max(108, 70, 61) = 108. The label width is max(50, 80) = 80, because
                // ImpactLabel falls to the 4 em default floor.
                widths[index] = columns[index] == PanelColumn.ImpactLabel
                    ? Math.Max(maximumLabel, MinimumWidth(PanelColumn.ImpactLabel, fontSizePixels))
                    : maximumOtherContent;
            }
            return widths;
        }

        /// Per-column content floors, in multiples of the font size.
        static float MinimumEm(PanelColumn column)
        {
            switch (column)
            {
                case PanelColumn.PlayerName:
                    return 5.4f;
                case PanelColumn.DamageAndShare:
                    return 6.0f;
                case PanelColumn.FriendlyFire:
                    return 2.65f;
                case PanelColumn.Accuracy:
                    return 3.05f;
                case PanelColumn.WeakspotAccuracy:
                    return 3.05f;
                case PanelColumn.Projectiles:
                    return 6.8f;
            }
            // Any column not listed, including ImpactLabel, gets a 4 em floor.
            return 4f;
        }

        static float Clamp(float value, float low, float high)
        {
            return value < low ? low : (value > high ? high : value);
        }
    }

    /// Results-screen panel placement, in pixels: below the completion
    /// heading, and a margin above the screen's bottom edge.
    public static class ResultsPlacement
    {
        /// Panel top: a gap below the heading, pushed down by a non-negative
        /// offset.
        public static float Top(float headingBottom, float offsetY, float gap = 16f)
        {
            // Both terms are clamped at zero and a non-finite offset is ignored, so the offset can
            // only move the panel down: a heading bottom of 200 with offset -30 gives 216.
            return Math.Max(0f, headingBottom + gap)
                + Math.Max(0f, float.IsFinite(offsetY) ? offsetY : 0f);
        }

        /// Fits a width by height panel horizontally centered (moved by
        /// offsetX, kept on screen) at Top.
        public static bool TryFit(
            float screenWidth,
            float screenHeight,
            float top,
            float width,
            float height,
            float offsetX,
            out LayoutRect rect)
        {
            rect = default;
            // Rejects a non-finite or negative top and a size that is non-finite or not positive.
            if (!float.IsFinite(top) || !float.IsFinite(width) || !float.IsFinite(height)
                || top < 0f || width <= 0f || height <= 0f)
            {
                return false;
            }

            // Keep a margin above the screen's bottom edge.
            const float margin = 8f;
            // The panel must fit the screen width and end at least 8 px above the bottom; nothing
            // is shrunk here, and a panel that does not fit returns false.
            if (width > screenWidth || top + height > screenHeight - margin)
            {
                return false;
            }

            // Centred, shifted by a finite offsetX, then clamped on screen: screen 1920, width 800
            // and offset 700 give 560 + 700 = 1260, clamped to 1120.
            var x = (screenWidth - width) * 0.5f
                + (float.IsFinite(offsetX) ? offsetX : 0f);
            x = Math.Max(0f, Math.Min(x, screenWidth - width));
            rect = new LayoutRect(x, top, width, height);
            return true;
        }

        /// Fits a panel inside the strip between stripTop and stripBottom.
        public static bool TryFitBetween(
            float screenWidth,
            float screenHeight,
            float stripTop,
            float stripBottom,
            float width,
            float height,
            float offsetX,
            out LayoutRect rect,
            float slack = 0f)
        {
            rect = default;
            if (!float.IsFinite(screenWidth) || !float.IsFinite(screenHeight)
                || !float.IsFinite(width) || !float.IsFinite(height))
            {
                return false;
            }
            // Also rejects a panel wider than the screen or a screen with no height.
            if (width <= 0f || height <= 0f || width > screenWidth || screenHeight <= 0f)
            {
                return false;
            }

            if (!float.IsFinite(stripTop) || !float.IsFinite(stripBottom))
            {
                return false;
            }

            // Negative or non-finite slack is treated as 0.
            if (!float.IsFinite(slack) || slack < 0f)
            {
                slack = 0f;
            }

            // Never above the top of the screen.
            var top = Math.Max(0f, stripTop);

            // Keep a margin above the screen's bottom edge, as TryFit does;
            // slack may extend the strip's bottom edge.
            const float margin = 8f;
            // Example: screen 1080, strip 300 to 1200 and slack 0 give a bottom of 1072; a 700 px
            // panel ends at 1000 and fits, while an 800 px one ends at 1100 and fails.
            var bottom = Math.Min(stripBottom, screenHeight - margin) + slack;
            if (!(bottom > top) || top + height > bottom)
            {
                return false;
            }

            var x = (screenWidth - width) * 0.5f
                + (float.IsFinite(offsetX) ? offsetX : 0f);
            rect = new LayoutRect(x, top, width, height);
            return true;
        }
    }

    /// Vertical space the results panel may use.
    public readonly struct ResultsSafeArea
    {
        public readonly float Top;
        public readonly float Bottom;

        public ResultsSafeArea(float top, float bottom)
        {
            Top = top;
            Bottom = bottom;
        }

        /// <summary>
        /// An inverted or empty span reports height 0, so Fits is false; the default value is such
        /// a span.
        /// </summary>
        public float Height => Bottom > Top ? Bottom - Top : 0f;

        public bool Fits => Height > 0f;
    }

    /// Screen bounds of one result page control.
    public readonly struct ResultActionBounds
    {
        public readonly LayoutRect Bounds;
        /// <summary>
        /// Page text flagged as protected still sets the footer edge in TryResolve but is not
        /// counted as a footer action.
        /// </summary>
        public readonly bool IsProtectedPageText;

        public ResultActionBounds(LayoutRect bounds, bool protectedPageText = false)
        {
            Bounds = bounds;
            IsProtectedPageText = protectedPageText;
        }
    }

    /// Where the board starts, and the footer of controls below it.
    public readonly struct ResultInteractionStrip
    {
        public readonly float BoardTop;
        public readonly float FooterTop;
        public readonly int FooterActionCount;

        /// <summary>
        /// TryResolve stores NaN in FooterTop when no control lies in the footer, which makes
        /// HasFooter false.
        /// </summary>
        public bool HasFooter => float.IsFinite(FooterTop);

        public ResultInteractionStrip(float boardTop, float footerTop, int footerActionCount)
        {
            BoardTop = boardTop;
            FooterTop = footerTop;
            FooterActionCount = footerActionCount;
        }
    }

    public static class ResultInteractionStripPolicy
    {
        /// The board starts a gap below the anchor and below every control
        /// that reaches across that line; controls at or below the board's
        /// top form the footer.
        public static bool TryResolve(
            float anchorBottom,
            float gap,
            IReadOnlyList<ResultActionBounds> controls,
            out ResultInteractionStrip strip)
        {
            strip = default;
            if (!float.IsFinite(anchorBottom) || anchorBottom < 0f
                || !float.IsFinite(gap) || gap < 0f || controls == null)
            {
                return false;
            }

            // Starts one gap below the anchor; the loop below pushes it down past controls that
            // straddle it.
            var boardTop = anchorBottom + gap;
            // A push can bring another control into range, so passes repeat until none moves the
            // line, up to Count + 1 passes. Example: anchor 100 and gap 10 start at 110; a control
            // at 105 to 130 pushes it to 140, and a control at 135 to 150 then straddles and
            // pushes it to 160.
            for (var pass = 0; pass <= controls.Count; pass++)
            {
                var moved = false;
                for (var index = 0; index < controls.Count; index++)
                {
                    var bounds = controls[index].Bounds;
                    // Any control with non-finite or non-positive bounds fails the whole resolve.
                    if (!Valid(bounds)) return false;
                    // Controls ending at or above the anchor, or starting at or below the current
                    // line, do not move it.
                    if (bounds.Bottom <= anchorBottom || bounds.Y >= boardTop) continue;

                    var below = bounds.Bottom + gap;
                    // The 0.5 px tolerance keeps sub-pixel moves from counting as progress.
                    if (below > boardTop + 0.5f)
                    {
                        boardTop = below;
                        moved = true;
                    }
                }
                if (!moved) break;
            }

            var footerTop = float.NaN;
            var footerActions = 0;
            for (var index = 0; index < controls.Count; index++)
            {
                var control = controls[index];
                var bounds = control.Bounds;
                // A footer control starts no more than 0.5 px above the board line and extends
                // below it.
                if (bounds.Y < boardTop - 0.5f || bounds.Bottom <= boardTop) continue;

                // Keeps the highest top among footer controls, starting from NaN, which means none
                // yet.
                footerTop = ResultsRegion.HighestTop(bounds.Y, footerTop);
                if (!control.IsProtectedPageText) footerActions++;
            }

            strip = new ResultInteractionStrip(boardTop, footerTop, footerActions);
            return float.IsFinite(boardTop);
        }

        /// True when the control overlaps the board, its top grown upward by
        /// clearance; a rectangle that cannot be measured counts as overlap.
        public static bool OverlapsBoard(LayoutRect control, LayoutRect board, float clearance)
        {
            if (!Valid(control) || !Valid(board)) return true;

            // Non-positive or non-finite clearance is 0. Example: with a board from 300 to 500, a
            // control starting at 510 with clearance 15 gives 500 > 495, so it overlaps.
            var margin = float.IsFinite(clearance) && clearance > 0f ? clearance : 0f;
            return control.Right > board.X
                && board.Right > control.X
                && control.Bottom > board.Y
                && board.Bottom > control.Y - margin;
        }

        static bool Valid(LayoutRect rect)
        {
            // Requires finite coordinates and a positive width and height.
            return float.IsFinite(rect.X) && float.IsFinite(rect.Y)
                && float.IsFinite(rect.Width) && float.IsFinite(rect.Height)
                && rect.Width > 0f && rect.Height > 0f;
        }
    }

    /// A vertical band of the results page the board may occupy.
    public readonly struct ResultBoardBand
    {
        public readonly float Top;
        public readonly float Bottom;
        public readonly ResultBoardBandKind Kind;

        public ResultBoardBand(float top, float bottom, ResultBoardBandKind kind)
        {
            Top = top;
            Bottom = bottom;
            Kind = kind;
        }

        public float Height => Bottom > Top ? Bottom - Top : 0f;

        /// <summary>
        /// The default kind marks no band, so None, and any band built with that kind, never fits.
        /// </summary>
        public bool Fits => Height > 0f && Kind != default(ResultBoardBandKind);

        public static ResultBoardBand None => default;
    }

    public static class ResultBoardBands
    {
        public const float ScreenMargin = 8f;

        /// The tallest free band below a control, between the anchor and a
        /// margin above the screen's bottom edge.
        public static bool TryBelowActions(
            float anchorTop,
            float screenHeight,
            IReadOnlyList<ResultActionBounds> controls,
            float gap,
            out ResultBoardBand band)
        {
            band = default;
            if (!float.IsFinite(anchorTop) || !float.IsFinite(screenHeight))
            {
                return false;
            }
            // A screen no taller than the margin plus one pixel leaves nothing usable.
            if (screenHeight <= ScreenMargin + 1f)
            {
                return false;
            }
            if (!float.IsFinite(gap) || gap < 0f)
            {
                gap = 0f;
            }

            // A negative anchor is clamped to the page top, and the usable page ends 8 px above
            // the bottom.
            var top = Math.Max(0f, anchorTop);
            var bottom = screenHeight - ScreenMargin;
            if (!(bottom > top + 0.5f))
            {
                return false;
            }

            // Each control blocks its own rows, grown by gap and clipped to
            // the usable page.
            var blocked = new List<(float Top, float Bottom)>();
            if (controls != null)
            {
                for (var index = 0; index < controls.Count; index++)
                {
                    var bounds = controls[index].Bounds;
                    // Controls with non-finite vertical bounds or a non-positive size are skipped.
                    if (float.IsFinite(bounds.Y) && float.IsFinite(bounds.Height)
                        && bounds.Width > 0f && bounds.Height > 0f)
                    {
                        var from = Math.Max(top, bounds.Y - gap);
                        var to = Math.Min(bottom, bounds.Bottom + gap);
                        if (to > from) blocked.Add((from, to));
                    }
                }
            }

            // Without a blocking control there is no band below one, so the search fails.
            if (blocked.Count == 0)
            {
                return false;
            }

            // Sorted by top so that the sweep walks down the page once.
            blocked.Sort((left, right) => left.Top.CompareTo(right.Top));

            var found = false;
            var cursor = top;
            // Sweeps the free gaps between blocked spans, then the gap after the last one; a gap
            // starting within 0.5 px of top is skipped, so the band lies below a control. Example:
            // anchor 0, screen 1080, gap 10, and controls at 100 to 140 and 900 to 940 block 90 to
            // 150 and 890 to 950. The free spans are 150 to 890 and 950 to 1072, and 150 to 890
            // wins.
            for (var index = 0; index <= blocked.Count; index++)
            {
                var freeTop = cursor;
                var freeBottom = index < blocked.Count ? Math.Min(blocked[index].Top, bottom) : bottom;
                if (freeBottom > freeTop && freeTop > top + 0.5f)
                {
                    var height = freeBottom - freeTop;
                    // A later span must be taller by more than 0.5 px to win, so near ties keep
                    // the higher band.
                    if (!found || height > band.Height + 0.5f)
                    {
                        band = new ResultBoardBand(freeTop, freeBottom, ResultBoardBandKind.BelowActions);
                        found = true;
                    }
                }

                if (index < blocked.Count)
                {
                    // Taking the maximum merges overlapping spans, so a short span inside a longer
                    // one cannot move the cursor back up.
                    cursor = Math.Max(cursor, blocked[index].Bottom);
                }
            }

            return found && band.Fits;
        }
    }

    /// Counts of result page controls by what a scan found.
    public readonly struct ResultInteractionTally
    {
        public readonly int Active;
        public readonly int Hidden;
        public readonly int HiddenPageActions;
        public readonly int Unmeasurable;

        public ResultInteractionTally(int active, int hidden, int hiddenPageActions, int unmeasurable)
        {
            Active = active;
            Hidden = hidden;
            HiddenPageActions = hiddenPageActions;
            Unmeasurable = unmeasurable;
        }

        public ResultInteractionTally ActiveControl()
        {
            // Each method returns a new tally with one count raised, leaving the receiver
            // unchanged.
            return new ResultInteractionTally(Active + 1, Hidden, HiddenPageActions, Unmeasurable);
        }

        public ResultInteractionTally HiddenControl(bool pageAction)
        {
            // A hidden page action raises both Hidden and HiddenPageActions.
            return new ResultInteractionTally(Active, Hidden + 1, HiddenPageActions + (pageAction ? 1 : 0), Unmeasurable);
        }

        public ResultInteractionTally UnmeasurableControl()
        {
            return new ResultInteractionTally(Active, Hidden, HiddenPageActions, Unmeasurable + 1);
        }
    }

    public static class ResultInteractionScanPolicy
    {
        /// A complete scan found no active and no unmeasurable control.
        public static bool ProvenEmpty(bool complete, bool parentCoverageComplete, ResultInteractionTally tally)
        {
            // Hidden controls do not affect the verdict, and both scan flags must be true.
            return complete && parentCoverageComplete
                && tally.Active == 0 && tally.Unmeasurable == 0;
        }

        /// A complete scan found a control it could not measure.
        public static bool DowngradeIsWhy(bool complete, bool parentCoverageComplete, ResultInteractionTally tally)
        {
            // Cannot be true together with ProvenEmpty, which requires zero unmeasurable controls.
            return complete && parentCoverageComplete && tally.Unmeasurable > 0;
        }
    }

    /// Page space resolved before placing the settlement details: below the
    /// completion heading and above the result buttons, with fractions of
    /// the screen standing in for an edge that was not measured.
    public static class ResultsRegion
    {
        public const float FallbackTopFraction = 0.16f;
        public const float FallbackBottomFraction = 0.66f;

        public static ResultsSafeArea Resolve(
            bool completionMeasured,
            float completionBottom,
            bool buttonMeasured,
            float buttonTop,
            float screenHeight,
            float gap)
        {
            // An unusable screen height returns the default area, whose Fits is false.
            if (!float.IsFinite(screenHeight) || screenHeight <= 0f)
            {
                return default;
            }

            if (!float.IsFinite(gap) || gap < 0f)
            {
                gap = 0f;
            }

            // Example: a 1080 px screen with neither edge measured gives 172.8 to 712.8;
            // completion at 150 and button at 900 with gap 12 give 162 to 888.
            var top = completionMeasured && float.IsFinite(completionBottom)
                ? completionBottom + gap
                : screenHeight * FallbackTopFraction;
            var bottom = buttonMeasured && float.IsFinite(buttonTop)
                ? buttonTop - gap
                : screenHeight * FallbackBottomFraction;

            // An inverted span fails before clamping, and clamping can empty it again, so the
            // check repeats after it.
            if (!(bottom > top))
            {
                return default;
            }

            // Clamp to the page.
            top = Math.Max(0f, top);
            bottom = Math.Min(screenHeight, bottom);
            return bottom > top
                ? new ResultsSafeArea(top, bottom)
                : default;
        }

        public static float LowestBottom(float candidate, float best)
        {
            // Keeps the larger finite value; a non-finite best means no value yet, and a
            // non-finite candidate never replaces best.
            return float.IsFinite(candidate) && (!float.IsFinite(best) || candidate > best)
                ? candidate
                : best;
        }

        public static float HighestTop(float candidate, float best)
        {
            // Keeps the smaller finite value: HighestTop(300, NaN) is 300, then HighestTop(250,
            // 300) is 250.
            return float.IsFinite(candidate) && (!float.IsFinite(best) || candidate < best)
                ? candidate
                : best;
        }

        /// Top edge of the lobby: the measured top when it lands on the page,
        /// otherwise the band's top.
        public static float LobbyEdge(bool lobbyMeasured, float lobbyTop, float bandTop, float screenHeight)
        {
            // The measured top must be finite, above zero and at most screenHeight; otherwise
            // bandTop is returned without any check.
            return lobbyMeasured
                && float.IsFinite(lobbyTop)
                && lobbyTop > 0f
                && lobbyTop <= screenHeight
                ? lobbyTop
                : bandTop;
        }

        /// Source of a lobby reading, strongest first.
        public enum LobbyEdgeSource
        {
            /// <summary>
            /// Default value, paired with a NaN top when nothing landed on the page.
            /// </summary>
            None,
            Pressable,
            Layout,
            Band,
        }

        /// One lobby reading: its top edge and the source that produced it.
        public readonly struct LobbyEdgeReading
        {
            public readonly float Top;
            public readonly LobbyEdgeSource Source;

            public LobbyEdgeReading(float top, LobbyEdgeSource source)
            {
                Top = top;
                Source = source;
            }

            /// <summary>
            /// Requires a real source and a finite top; readings with source None carry NaN.
            /// </summary>
            public bool Measured => Source != LobbyEdgeSource.None && float.IsFinite(Top);

            /// The reading came from the pressable control.
            public bool Pressable => Source == LobbyEdgeSource.Pressable;

            /// The reading came from the pressable control or the layout,
            /// not from the band.
            public bool FromButton =>
                Source == LobbyEdgeSource.Pressable || Source == LobbyEdgeSource.Layout;
        }

        /// Reading order while active: the pressable control, then the
        /// layout reading; the band otherwise. A candidate only counts when
        /// it lands on the page (finite, above zero, on screen).
        public static LobbyEdgeReading ResolveLobbyEdge(
            bool active,
            bool pressable,
            float pressableTop,
            bool layoutRead,
            float layoutTop,
            float bandTop,
            float screenHeight)
        {
            if (!float.IsFinite(screenHeight) || screenHeight <= 0f)
            {
                return new LobbyEdgeReading(float.NaN, LobbyEdgeSource.None);
            }

            // When inactive, the pressable and layout readings are ignored even if present.
            if (active)
            {
                // A pressable top off the page falls through to the layout reading, and then to
                // the band.
                if (pressable && OnPage(pressableTop, screenHeight))
                {
                    return new LobbyEdgeReading(pressableTop, LobbyEdgeSource.Pressable);
                }

                if (layoutRead && OnPage(layoutTop, screenHeight))
                {
                    return new LobbyEdgeReading(layoutTop, LobbyEdgeSource.Layout);
                }
            }

            // The band fallback must land on the page as well.
            if (OnPage(bandTop, screenHeight))
            {
                return new LobbyEdgeReading(bandTop, LobbyEdgeSource.Band);
            }

            return new LobbyEdgeReading(float.NaN, LobbyEdgeSource.None);
        }

        static bool OnPage(float top, float screenHeight)
        {
            // Zero itself counts as off the page, while screenHeight counts as on it.
            return float.IsFinite(top) && top > 0f && top <= screenHeight;
        }
    }
}
