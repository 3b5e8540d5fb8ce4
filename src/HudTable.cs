/*
 * Builds and draws a text table with Unity's immediate-mode GUI, sized from measured glyph widths.
 * BuildGrid turns a TableContent into per-column slot widths, hands them to PanelGeometry, then
 * shrinks the font or scale until the grid fits the given bounds. Draw later paints that grid over
 * a backdrop plate, either whole or as a clipped scrolling window. Measuring and drawing share one
 * cached GUIStyle, so a draw at a different pixel size rebuilds it, and every cell draw overwrites
 * its colour, alignment and weight. Content with a field separator is laid out as one joined
 * string per cell; otherwise each cell's parts are stacked into right-aligned slots.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>The shared data-board renderer: one engine-measured grid, the in-level HUD and the settlement screen both draw it.</summary>
    internal static partial class HudTable
    {
        /// <summary>
        /// The one cached cell style; Style replaces it whenever a different font size is
        /// requested, and Measure and Draw both mutate it in place.
        /// </summary>
        private static GUIStyle _style;
        private static Font _font;
        private static Texture2D _backdrop;
        private static bool _loggedFont;
        /// <summary>
        /// Row height in ems; starts at 1.5 and is only overwritten by a font-derived ratio between
        /// 1.02 and 2.5.
        /// </summary>
        private static float _rowEm = 1.5f;

        /// <summary>
        /// The size _style was built for; -1 makes the first Style call build one.
        /// </summary>
        private static int _styleFontSize = -1;

        /// <summary>The retained cell style, rebuilt when the requested font size changes.</summary>
        internal static GUIStyle Style(int fontSize)
        {
            // Sizes below 1, including 0 and negatives, are treated as 1.
            if (fontSize < 1)
            {
                fontSize = 1;
            }
            // Only one size is kept, so alternating Style(14) and Style(16) rebuilds the style on
            // every call.
            if (_style != null && _styleFontSize == fontSize)
            {
                return _style;
            }
            _styleFontSize = fontSize;

            // Starts from a copy of the active skin's label, so the skin itself is not changed;
            // GUI.skin can only be read inside OnGUI, so this must run during a GUI pass.
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.richText = false;
            style.wordWrap = false;
            style.clipping = TextClipping.Clip;
            // Draw sets the alignment again for every cell, so this is only the starting value.
            style.alignment = TextAnchor.UpperRight;
            style.fontSize = fontSize;
            // Four pixels of right padding keep right-aligned text off the next column's edge.
            style.padding = new RectOffset(0, 4, 0, 0);
            Font font = FontFor(fontSize);
            // When no font resolves for the size, the skin label's own font stays in use.
            if (font != null)
            {
                style.font = font;
            }
            _style = style;
            return _style;
        }

        /// <summary>The row height as a multiple of the font size.</summary>
        internal static float RowEm(int fontSize)
        {
            // A held ratio above 1 is returned without probing the font.
            if (_rowEm > 1f)
            {
                return _rowEm;
            }
            // Any failure while reading the font leaves _rowEm as it was.
            try
            {
                Font font = FontFor(fontSize < 1 ? 1 : fontSize);
                if (font != null)
                {
                    int size = font.fontSize;
                    // Line height over nominal size gives the ratio: a font of size 16 with
                    // lineHeight 22 yields 1.375.
                    float em = size > 0 ? (float) font.lineHeight / size : 0f;
                    // Ratios outside this band are treated as bad metrics and the previous value
                    // is kept.
                    if (em >= 1.02f && em <= 2.5f)
                    {
                        _rowEm = em;
                    }
                }
            }
            catch
            {
            }
            return _rowEm;
        }

        /// <summary>
        /// Searches TextMeshPro's font assets breadth-first for one that has glyphs for two
        /// particular CJK characters, returning the first match or null.
        /// </summary>
        private static TMP_FontAsset FindNativeCjkFontAsset()
        {
            List<TMP_FontAsset> assets = new List<TMP_FontAsset>();
            HashSet<nint> seen = new HashSet<nint>();
            // Starting points: the default font asset (or TMP_Settings.GetFontAsset when it is
            // unset), its fallback table, then the global fallback list.
            TMP_FontAsset primary = TMP_Settings.defaultFontAsset;
            if (primary == null)
            {
                primary = TMP_Settings.GetFontAsset();
            }
            AddFontAsset(assets, seen, primary);
            if (primary != null)
            {
                AddFontAssets(assets, seen, primary.fallbackFontAssetTable);
            }
            AddFontAssets(assets, seen, TMP_Settings.fallbackFontAssets);

            // The list grows while it is walked, since each visited asset's fallbacks are appended
            // at the end; the 128 cap bounds both the list and the loop.
            for (int index = 0; index < assets.Count && index < 128; index++)
            {
                TMP_FontAsset asset = assets[index];
                if (asset == null)
                {
                    continue;
                }

                try
                {
                    // Asks the asset alone, without searching its fallbacks (the walk visits those
                    // itself) and without trying to add missing glyphs.
                    if (asset.HasCharacter('任', false, false) && asset.HasCharacter('务', false, false))
                    {
                        return asset;
                    }
                }
                catch
                {
                }
                // Reached after a failed or throwing check, so an asset that throws still
                // contributes its fallbacks to the walk.
                AddFontAssets(assets, seen, asset.fallbackFontAssetTable);
            }
            return null;
        }

        /// <summary>
        /// The source is an Il2Cpp list from the game's runtime; null is skipped.
        /// </summary>
        private static void AddFontAssets(List<TMP_FontAsset> target, HashSet<nint> seen, Il2CppSystem.Collections.Generic.List<TMP_FontAsset> source)
        {
            if (source == null)
            {
                return;
            }
            foreach (TMP_FontAsset asset in source)
            {
                AddFontAsset(target, seen, asset);
            }
        }

        private static void AddFontAsset(List<TMP_FontAsset> target, HashSet<nint> seen, TMP_FontAsset asset)
        {
            // Entries are keyed by native pointer, so an asset reachable through several fallback
            // tables, or a fallback chain that loops back, is added only once; once the list is
            // full, the rest are dropped.
            if (asset == null || asset.Pointer == IntPtr.Zero || target.Count >= 128 || !seen.Add(asset.Pointer))
            {
                return;
            }
            target.Add(asset);
        }

        /// <summary>
        /// Builds a Unity dynamic font over the given OS family names at no less than 8 pixels: a
        /// request for 6 gets 8.
        /// </summary>
        private static Font CreateDynamicFont(string[] familyNames, int fontSize)
        {
            Font dynamicFont = new Font();
            // The native call takes an Il2Cpp string array, so the managed names are wrapped in
            // one first.
            Il2CppStringArray names = new Il2CppStringArray(familyNames);
            Font.Internal_CreateDynamicFont(dynamicFont, names, Math.Max(8, fontSize));
            return dynamicFont;
        }

        private static void LogFont(string message)
        {
            // Only the first message is logged; _loggedFont is never cleared here, so later calls
            // are dropped.
            if (_loggedFont)
            {
                return;
            }
            _loggedFont = true;
            Plugin.Logger?.LogInfo("[DIAG] table font: " + message + "; shared by the in-level HUD and settlement board.");
        }

        /// <summary>The cell's measured width in pixels, or 0 when the style has not resolved.</summary>
        internal static float Measure(string text, int fontSize, bool includeBold = false)
        {
            // Null or empty text has zero width without touching the style.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            GUIStyle style = Style(fontSize);
            if (style == null)
            {
                return 0;
            }
            try
            {
                // The style is the shared cached one, so its weight is restored in finally
                // whatever the measurement does.
                FontStyle original = style.fontStyle;
                try
                {
                    // Bold text is wider than its regular state; measure the cell that can
                    // actually be drawn, or a grid sized on its longest line clips its other lines.
                    style.fontStyle = FontStyle.Normal;
                    float regular = style.CalcSize(new GUIContent(text)).x;
                    // Switched to bold even when includeBold is false; the finally restores the
                    // caller's weight either way.
                    style.fontStyle = FontStyle.Bold;
                    float measured = includeBold ? Mathf.Max(regular, style.CalcSize(new GUIContent(text)).x) : regular;
                    // NaN, infinite or non-positive results collapse to 0, the same unmeasured
                    // value callers get on failure.
                    return float.IsFinite(measured) && measured > 0 ? measured : 0;
                }
                finally
                {
                    style.fontStyle = original;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Measures, fits and returns a grid, or null when the data is absent.</summary>
        internal static PanelGrid BuildGrid(TableContent content, int fontSize, PanelDensity density, float maxWidth, float maxHeight,
                                            int minimumPixels = 6)
        {
            // No columns or no rows means there is nothing to lay out, and null is returned rather
            // than an empty grid.
            if (content == null || content.ColumnCount == 0 || content.Rows == 0)
            {
                return null;
            }
            float pitch = PanelGeometry.FieldGap(fontSize, density);
            PanelColumnMetrics[] columns = new PanelColumnMetrics[content.ColumnCount];
            // Stays null unless the content carries row kinds.
            bool[] digits = null;

            // Joined mode: every cell's parts are joined with the separator and measured as one
            // string, giving one width per column.
            if (content.FieldSeparator != null)
            {
                float[] joinedWidths = new float[content.ColumnCount];
                for (int column = 0; column < content.ColumnCount; column++)
                {
                    float widest = 0f;
                    for (int row = 0; row < content.Rows; row++)
                    {
                        string cell = String.Join(content.FieldSeparator, content.Cell(row, column));
                        // The text estimate backs up a measurement that came back as 0.
                        widest = Mathf.Max(widest, Mathf.Max(PanelGeometry.EstimateTextWidth(cell, fontSize), Measure(cell, fontSize, includeBold: true)));
                    }
                    joinedWidths[column] = widest;
                }
                // Final widths come from PanelGeometry's settlement rules, which see the column
                // kinds and measured widths; each column then has a single slot.
                float[] settlementWidths = PanelGeometry.SettlementColumnWidths(content.Columns, joinedWidths, fontSize);
                for (int column = 0; column < content.ColumnCount; column++)
                {
                    columns[column] = new PanelColumnMetrics(new[] { settlementWidths[column] });
                }
            }
            else
            {
                for (int column = 0; column < content.ColumnCount; column++)
                {
                    // Stacked mode: a column gets as many slots as its longest cell has parts, and
                    // at least 1 even when every cell is empty.
                    int maxParts = 1;
                    for (int row = 0; row < content.Rows; row++)
                    {
                        maxParts = Mathf.Max(maxParts, content.Cell(row, column).Length);
                    }

                    // The column minimum is shared evenly across slots: a minimum of 60 pixels
                    // over 3 slots gives each slot a 20-pixel floor.
                    float minimum = PanelGeometry.MinimumWidth(content.Columns[column], fontSize) / maxParts;
                    float[] widths = new float[maxParts];
                    for (int part = 0; part < maxParts; part++)
                    {
                        widths[part] = minimum;
                    }

                    // A row's values are right-aligned within a shared stack: a cell with fewer
                    // parts fills the last slots of its column.
                    for (int row = 0; row < content.Rows; row++)
                    {
                        string[] cell = content.Cell(row, column);
                        for (int part = 0; part < cell.Length; part++)
                        {
                            // Example: a 2-part cell in a 3-slot column fills slots 1 and 2,
                            // leaving slot 0 to be sized by cells with more parts.
                            int slot = maxParts - cell.Length + part;
                            if (slot < 0 || slot >= maxParts)
                            {
                                continue;
                            }
                            // Regular weight only here; the estimate covers a measurement of 0.
                            float cellWidth = Mathf.Max(PanelGeometry.EstimateTextWidth(cell[part], fontSize), Measure(cell[part], fontSize, includeBold: false));
                            widths[slot] = Mathf.Max(widths[slot], cellWidth);
                        }
                    }

                    columns[column] = new PanelColumnMetrics(widths);
                }
            }

            if (content.Kinds != null)
            {
                digits = new bool[content.ColumnCount];
                for (int column = 0; column < content.ColumnCount; column++)
                {
                    // With row kinds present, every column except ImpactLabel is flagged as
                    // digits.
                    digits[column] = content.Columns[column] != PanelColumn.ImpactLabel;
                }
            }

            // First pass at full scale (1f) and the requested size.
            PanelGrid grid = PanelGeometry.Build(columns, pitch, fontSize, content.Rows, density, 1f, digits, RowEm(fontSize));
            // A factor below 0.999 means the grid is larger than the bounds; the small margin
            // ignores rounding.
            float factor = grid.FitFactor(maxWidth, maxHeight);
            if (factor < 0.999f)
            {
                if (content.FieldSeparator != null)
                {
                    int minimum = Math.Max(1, minimumPixels);
                    // The starting size is the scaled size floored, with the factor held to at
                    // least 0.45 and the result to at least the minimum: 20 pixels at factor 0.6
                    // starts at 12, at factor 0.3 at 9.
                    int fitted = Mathf.Max(minimum, Mathf.FloorToInt(fontSize * Mathf.Clamp(factor, 0.45f, 1f)));
                    // Each pass rebuilds at fitted/fontSize scale with the row height of the
                    // smaller size, then steps down one pixel; it stops on the first fit or when
                    // the decrement reaches the minimum, returning the last grid built even if
                    // that one does not fit.
                    for (int safety = 0; safety <= 400; safety++)
                    {
                        grid = PanelGeometry.Build(columns, pitch, fontSize, content.Rows, density, fitted / (float) fontSize, digits, RowEm(fitted));
                        if (Fits(grid, maxWidth, maxHeight))
                        {
                            break;
                        }
                        fitted--;
                        if (fitted <= minimum)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Stacked mode scales once by the raw factor, without the 0.45 floor.
                    grid = PanelGeometry.Build(columns, pitch, fontSize, content.Rows, density, factor, digits, RowEm(fontSize));
                }
            }
            // Height-only pass for stacked mode: while the grid is taller than maxHeight it
            // rebuilds one pixel smaller at scale 1f, dropping any factor scaling, down to 6
            // pixels and at most 40 times; starting at 14 pixels, 8 steps reach the floor.
            if (content.FieldSeparator == null && maxHeight > 0f && float.IsFinite(maxHeight))
            {
                int attempts = 0;
                int pixels = fontSize;
                while (grid.Height > maxHeight && pixels > 6 && attempts++ < 40)
                {
                    pixels--;
                    grid = PanelGeometry.Build(columns, pitch, pixels, content.Rows, density, 1f, digits, RowEm(pixels));
                }
            }
            return grid;
        }

        private static bool Fits(PanelGrid grid, float maxWidth, float maxHeight)
        {
            if (grid == null)
            {
                return false;
            }
            // Zero, negative or non-finite bounds leave that direction unbounded; the 0.01 slack
            // absorbs float rounding.
            if (maxWidth > 0 && float.IsFinite(maxWidth) && grid.Width > maxWidth + 0.01f)
            {
                return false;
            }
            if (maxHeight > 0 && float.IsFinite(maxHeight) && grid.Height > maxHeight + 0.01f)
            {
                return false;
            }
            return true;
        }

        /// <summary>Draws a grid with its top-left corner at the given origin; cells follow each column's own alignment.</summary>
        internal static void Draw(PanelGrid grid, float originX, float originY, TableContent content, float opacity = 1f)
        {
            // Whole-grid draw: a visibleRows of 0 keeps it off the windowed path.
            Draw(grid, originX, originY, content, opacity, firstRow: 0, visibleRows: 0, plateHeight: 0f);
        }

        /// <summary>
        /// Draws a grid, optionally as a window onto a taller one: when only part of the rows is visible,
        /// the rows starting at firstRow render inside a clipped plate of plateHeight.
        /// </summary>
        internal static void Draw(PanelGrid grid, float originX, float originY, TableContent content, float opacity,
                                  int firstRow, int visibleRows, float plateHeight)
        {
            if (grid == null || grid.Columns == 0 || content == null)
            {
                return;
            }

            // Only rows present in both the grid and the content are drawn.
            int rows = Math.Min(grid.Rows, content.Rows);
            // The windowed path runs when visible rows are given and either the window starts past
            // row 1 or it shows fewer rows than exist; otherwise the whole grid is drawn and
            // firstRow is ignored.
            if (visibleRows > 0 && (firstRow > 1 || visibleRows < rows))
            {
                DrawWindow(grid, originX, originY, content, opacity, firstRow, visibleRows, plateHeight, rows);
                return;
            }
            // Rebuilds the shared style at the grid's fitted pixel size, so the text matches the
            // size BuildGrid settled on.
            GUIStyle label = Style(Mathf.Max(1, Mathf.RoundToInt(grid.FontPixels)));
            if (label == null)
            {
                return;
            }

            // Without a backdrop texture the plate is skipped, but the text is still drawn.
            Texture2D backdrop = Backdrop();
            if (backdrop != null)
            {
                Color saved = GUI.color;
                // Plate alpha comes from the configured opacity, or NaN when there is no config
                // entry, and is chosen differently for settlement content, which carries row
                // kinds.
                float surface = PanelAppearance.Plate(Plugin.PanelOpacity != null ? Plugin.PanelOpacity.Value : float.NaN, content.Kinds != null);
                if (content.Kinds != null)
                {
                    SettlementSurface(backdrop, grid, rows, content, originX, originY, surface * opacity);
                }
                else
                {
                    // HUD look: a near-black plate, a faint 2% stripe on odd rows, a 1-pixel line
                    // at the top of each divider row and a 1-pixel frame on all four edges.
                    GUI.color = new Color(0.04f, 0.05f, 0.06f, surface * opacity);
                    GUI.DrawTexture(new Rect(originX, originY, grid.Width, grid.Height), backdrop);
                    for (int row = 1; row < rows; row += 2)
                    {
                        GUI.color = new Color(1f, 1f, 1f, 0.02f * opacity);
                        GUI.DrawTexture(new Rect(originX, originY + row * grid.RowHeight, grid.Width, grid.RowHeight), backdrop);
                    }
                    for (int row = 0; row < rows; row++)
                    {
                        if (content.Dividers != null && row < content.Dividers.Length && content.Dividers[row])
                        {
                            GUI.color = new Color(1f, 1f, 1f, 0.12f * opacity);
                            GUI.DrawTexture(new Rect(originX, originY + row * grid.RowHeight, grid.Width, 1f), backdrop);
                        }
                    }
                    GUI.color = new Color(1f, 1f, 1f, PanelAppearance.Frame(surface) * opacity);
                    GUI.DrawTexture(new Rect(originX, originY, grid.Width, 1f), backdrop);
                    GUI.DrawTexture(new Rect(originX, originY + grid.Height - 1f, grid.Width, 1f), backdrop);
                    GUI.DrawTexture(new Rect(originX, originY, 1f, grid.Height), backdrop);
                    GUI.DrawTexture(new Rect(originX + grid.Width - 1f, originY, 1f, grid.Height), backdrop);
                }

                // Restoring GUI.color keeps the tint from leaking into later GUI draws.
                GUI.color = saved;
            }

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < grid.Columns; column++)
                {
                    string[] parts = content.Cell(row, column);
                    Color resolved = content.Colors != null ? content.Colors[row, column] : Color.white;
                    // Opacity fades the text as well as the plate.
                    resolved.a *= opacity;
                    // These assignments overwrite the shared style for every cell, so after the
                    // draw it keeps the last cell's colour, alignment and weight.
                    label.normal.textColor = resolved;
                    label.alignment = PanelAlignmentPolicy.IsRightAligned(content.Kinds != null, grid.IsRightAligned(column)) ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
                    // Score, heading and separator rows of settlement content are bold; every
                    // other row, and all HUD rows, are regular.
                    label.fontStyle = content.Kinds != null && row < content.Kinds.Length &&
                                      (content.Kinds[row] == ImpactRowKind.Score ||
                                       content.Kinds[row] == ImpactRowKind.Heading ||
                                       content.Kinds[row] == ImpactRowKind.Separator)
                            ? FontStyle.Bold : FontStyle.Normal;
                    if (content.FieldSeparator != null)
                    {
                        // Joined mode draws one label per cell, in field 0.
                        LayoutRect field = grid.FieldRect(row, column, 0);
                        GUI.Label(new Rect(originX + field.X, originY + field.Y, field.Width, field.Height),
                                  String.Join(content.FieldSeparator, parts), label);
                        continue;
                    }

                    for (int part = 0; part < parts.Length; part++)
                    {
                        string text = parts[part];
                        // Empty parts leave their slot blank.
                        if (String.IsNullOrEmpty(text))
                        {
                            continue;
                        }

                        // Passing the part count repeats the right-aligned slot mapping BuildGrid
                        // used, so a short cell lands in the column's last slots.
                        LayoutRect field = grid.FieldRectAligned(row, column, parts.Length, part);
                        GUI.Label(new Rect(originX + field.X, originY + field.Y, field.Width, field.Height), text, label);
                    }
                }
            }
        }

        private static void DrawWindow(PanelGrid grid, float originX, float originY, TableContent content,
                                       float opacity, int firstRow, int visibleRows, float plateHeight, int rows)
        {
            float rowHeight = grid.RowHeight;
            // Also rejects NaN, since every comparison with NaN is false.
            if (!(rowHeight > 0f))
            {
                return;
            }

            // The viewport decides which content rows fill the visible slots; RowAt gives a
            // negative row for a slot with nothing to show.
            ScrollViewport viewport = new ScrollViewport(rows, 1, visibleRows, firstRow);
            // A positive plateHeight can cut the window short of whole rows: a row height of 20, 5
            // visible rows and a plate of 90 clip at 90, halving the last row.
            float clipHeight = plateHeight > 0f ? Mathf.Min(plateHeight, viewport.Visible * rowHeight) : viewport.Visible * rowHeight;
            if (!(clipHeight > 0f) || !(grid.Width > 0f))
            {
                return;
            }

            GUIStyle label = Style(Mathf.Max(1, Mathf.RoundToInt(grid.FontPixels)));
            if (label == null)
            {
                return;
            }

            Texture2D backdrop = Backdrop();
            // Inside BeginClip, coordinates are relative to the clip rect, hence the zero local
            // origin; EndClip sits in finally so the clip stack stays balanced if drawing throws.
            GUI.BeginClip(new Rect(originX, originY, grid.Width, clipHeight));
            try
            {
                float localX = 0f;
                float localY = 0f;
                if (backdrop != null)
                {
                    Color saved = GUI.color;
                    // The window always uses the settlement colours, whether or not the content
                    // has row kinds.
                    float plate = PanelAppearance.Plate(Plugin.PanelOpacity != null ? Plugin.PanelOpacity.Value : float.NaN, true);
                    GUI.color = ToColor(ResultChromeTheme.Ground, plate * opacity);
                    GUI.DrawTexture(new Rect(localX, localY, grid.Width, clipHeight), backdrop);
                    Color striped = ToColor(ResultChromeTheme.GroundRaised, 0.03f * plate * opacity);
                    Color divided = ToColor(ResultChromeTheme.GroundRaised, 0.085f * plate * opacity);
                    for (int visible = 0; visible < viewport.Visible; visible++)
                    {
                        int row = viewport.RowAt(visible);
                        if (row < 0)
                        {
                            continue;
                        }
                        bool separated = content.Dividers != null && row < content.Dividers.Length && content.Dividers[row];
                        // Striping follows the content row index rather than the slot, so stripes
                        // stay with their rows while scrolling; divider rows get the stronger fill
                        // instead.
                        if (separated || (row & 1) != 0)
                        {
                            GUI.color = separated ? divided : striped;
                            GUI.DrawTexture(new Rect(localX, localY + visible * rowHeight, grid.Width, rowHeight), backdrop);
                        }
                    }
                    GUI.color = ToColor(ResultChromeTheme.Accent, 0.55f * plate * opacity);
                    // The accent rule runs along the bottom of the clipped area, not of the full
                    // grid.
                    GUI.DrawTexture(new Rect(localX, localY + clipHeight - 2f, grid.Width, 2f), backdrop);
                    GUI.color = saved;
                }

                for (int visible = 0; visible < viewport.Visible; visible++)
                {
                    int row = viewport.RowAt(visible);
                    if (row < 0)
                    {
                        continue;
                    }
                    // Rows are placed by their visible slot; the field's own Y is not used here.
                    float baseY = visible * rowHeight;
                    for (int column = 0; column < grid.Columns; column++)
                    {
                        string[] parts = content.Cell(row, column);
                        Color resolved = content.Colors != null ? content.Colors[row, column] : Color.white;
                        resolved.a *= opacity;
                        label.normal.textColor = resolved;
                        label.alignment = PanelAlignmentPolicy.IsRightAligned(content.Kinds != null, grid.IsRightAligned(column)) ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
                        label.fontStyle = content.Kinds != null && row < content.Kinds.Length &&
                                          (content.Kinds[row] == ImpactRowKind.Score ||
                                           content.Kinds[row] == ImpactRowKind.Heading ||
                                           content.Kinds[row] == ImpactRowKind.Separator)
                                ? FontStyle.Bold : FontStyle.Normal;
                        if (content.FieldSeparator != null)
                        {
                            LayoutRect field = grid.FieldRect(row, column, 0);
                            GUI.Label(new Rect(localX + field.X, localY + baseY, field.Width, field.Height),
                                      String.Join(content.FieldSeparator, parts), label);
                            continue;
                        }

                        for (int part = 0; part < parts.Length; part++)
                        {
                            string text = parts[part];
                            if (String.IsNullOrEmpty(text))
                            {
                                continue;
                            }
                            LayoutRect field = grid.FieldRectAligned(row, column, parts.Length, part);
                            GUI.Label(new Rect(localX + field.X, localY + baseY, field.Width, field.Height), text, label);
                        }
                    }
                }
            }
            finally
            {
                GUI.EndClip();
            }
        }

        /// <summary>
        /// The settlement's own frame: one ground plate, raised alternate and divider rows,
        /// and an accent rule along the bottom edge.
        /// </summary>
        private static void SettlementSurface(Texture2D backdrop, PanelGrid grid, int rows, TableContent content,
                                              float originX, float originY, float plate)
        {
            // Callers pass a plate already multiplied by opacity; GUI.color is left changed here
            // and restored by Draw.
            GUI.color = ToColor(ResultChromeTheme.Ground, plate);
            GUI.DrawTexture(new Rect(originX, originY, grid.Width, grid.Height), backdrop);

            Color striped = ToColor(ResultChromeTheme.GroundRaised, 0.03f * plate);
            for (int row = 1; row < rows; row += 2)
            {
                GUI.color = striped;
                GUI.DrawTexture(new Rect(originX, originY + row * grid.RowHeight, grid.Width, grid.RowHeight), backdrop);
            }

            Color divided = ToColor(ResultChromeTheme.GroundRaised, 0.085f * plate);
            // Divider rows take a full-row fill drawn over any stripe, bounded by both rows and
            // the divider array's length.
            for (int row = 0; content.Dividers != null && row < rows && row < content.Dividers.Length; row++)
            {
                if (!content.Dividers[row])
                {
                    continue;
                }
                GUI.color = divided;
                GUI.DrawTexture(new Rect(originX, originY + row * grid.RowHeight, grid.Width, grid.RowHeight), backdrop);
            }

            GUI.color = ToColor(ResultChromeTheme.Accent, 0.55f * plate);
            GUI.DrawTexture(new Rect(originX, originY + grid.Height - 2f, grid.Width, 2f), backdrop);
        }

        private static Color ToColor(ResultInk ink, float alpha)
        {
            // The alpha scales the ink's own alpha after being clamped to 0..1, and a non-finite
            // alpha leaves the ink alpha unchanged: ink alpha 0.8 with 1.4 gives 0.8, with 0.5
            // gives 0.4.
            return new Color(ink.R, ink.G, ink.B, ink.A * (float.IsFinite(alpha) ? Mathf.Clamp01(alpha) : 1f));
        }
    }
}
