/*
 * Lays out and paints tables with Unity's immediate-mode GUI, using one cached label style for
 * both measuring and drawing. BuildGrid measures every cell with Measure and PanelGeometry's
 * text-width estimate, passes per-column field widths to PanelGeometry.Build, then shrinks the
 * font until the grid meets the width and height budgets. Draw takes that grid and paints a plate,
 * bands, dividers and a frame, then labels each cell. Style, Measure and Draw all change the same
 * cached GUIStyle, so alignment, colour and font style set by one call carry into the next;
 * Measure restores only the font style. The font helpers walk TextMeshPro font assets and their
 * fallbacks and can create a dynamic font from family names.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Shared IMGUI renderer for tabular panel content: weapon damage tables and the
/// end-of-level settlement board. Both use the same font measure/draw pair and the same
/// <see cref="PanelGeometry"/> column solver.
/// </summary>
internal static partial class HudTable
{
    /// <summary>
    /// A single label style shared by every caller, rebuilt only when the requested size differs
    /// from _styleFontSize.
    /// </summary>
    private static GUIStyle _style;
    /// <summary>
    /// Starts at -1, which no clamped size can equal, so the first call always builds a style.
    /// </summary>
    private static int _styleFontSize = -1;
    /// <summary>
    /// Cached row height in em, handed to PanelGeometry.Build as the minimum row height.
    /// </summary>
    private static float _rowEm = 1.5f;
    private static Font _font;
    private static Texture2D _backdrop;
    /// <summary>
    /// Set by the first LogFont call so that later messages are dropped.
    /// </summary>
    private static bool _loggedFont;

    internal static GUIStyle Style(int fontSize)
    {
        // Sizes of zero or below become 1, so they still produce a usable style and share its
        // cache key.
        if (fontSize < 1) fontSize = 1;
        if (_style != null && _styleFontSize == fontSize) return _style;
        _styleFontSize = fontSize;

        // GUI.skin is only available while Unity's GUI is being drawn, so this must be reached
        // from OnGUI code.
        var style = new GUIStyle(GUI.skin.label);
        style.richText = false;
        style.wordWrap = false;
        style.clipping = TextClipping.Clip;
        // TextAnchor cell alignment is the right/centre alignment mechanism; uGUI padding would move the cell rectangle.
        style.alignment = TextAnchor.UpperRight;
        style.fontSize = fontSize;
        // The 4 px right padding keeps right-anchored text off the cell's right edge.
        style.padding = new RectOffset(0, 4, 0, 0);
        var font = FontFor(fontSize);
        // If FontFor yields nothing, the style keeps the skin label's font.
        if (font != null) style.font = font;
        _style = style;
        return _style;
    }

    // One line's height in em, taken from the font's own metrics (lineHeight over pointSize).
    // Values outside 1.02..2.5 keep the default row height.
    internal static float RowEm(int fontSize)
    {
        // Once a row height above 1 em is cached, it is returned without asking the font again.
        if (_rowEm > 1f) return _rowEm;
        // Any exception from the font lookup leaves the cached value as it was.
        try
        {
            var font = FontFor(fontSize < 1 ? 1 : fontSize);
            if (font != null)
            {
                var point = font.fontSize;
                // Example: lineHeight 24 at point size 16 gives 1.5 em and is kept; 16 over 16
                // gives 1.0 and is rejected.
                var lineEm = point > 0 ? font.lineHeight / point : 0f;
                if (lineEm >= 1.02f && lineEm <= 2.5f) _rowEm = lineEm;
            }
        }
        catch
        {
        }
        return _rowEm;
    }

    private static TMP_FontAsset FindNativeCjkFontAsset()
    {
        // Walks the default TMP font asset and its fallbacks for one that holds CJK glyphs.
        var seen = new HashSet<IntPtr>();
        // seeds also serves as a breadth-first queue, because the loop appends each asset's
        // fallbacks to its end. seen is keyed by native pointer, so an asset reachable by two
        // paths is queued only once.
        var seeds = new List<TMP_FontAsset>();
        var defaultAsset = TMP_Settings.defaultFontAsset;
        // When the settings have no default asset, GetFontAsset supplies the starting asset.
        if (defaultAsset == null) defaultAsset = TMP_Settings.GetFontAsset();
        AddFontAsset(seeds, seen, defaultAsset);
        if (defaultAsset != null) AddFontAssets(seeds, seen, defaultAsset.fallbackFontAssetTable);
        AddFontAssets(seeds, seen, TMP_Settings.fallbackFontAssets);

        // Bound the traversal independently of the size of the fallback lists.
        for (var index = 0; index < seeds.Count && index < 128; index++)
        {
            var asset = seeds[index];
            if (asset == null) continue;
            try
            {
                if (asset.HasCharacter('任', searchFallbacks: false, tryAddCharacter: false) &&
                    asset.HasCharacter('务', searchFallbacks: false, tryAddCharacter: false))
                    return asset;
            }
            catch
            {
                // A partially initialized fallback shell may not expose HasCharacter.
            }

            // Fallbacks are queued even when the glyph check threw, so the walk can continue past
            // a broken asset.
            AddFontAssets(seeds, seen, asset.fallbackFontAssetTable);
        }

        // Null means none of the first 128 distinct assets reached holds both glyphs.
        return null;
    }

    private static void AddFontAssets(List<TMP_FontAsset> target, HashSet<IntPtr> seen, Il2CppSystem.Collections.Generic.List<TMP_FontAsset> source)
    {
        if (source == null) return;
        var enumerator = source.GetEnumerator();
        while (enumerator.MoveNext()) AddFontAsset(target, seen, enumerator.Current);
    }

    private static void AddFontAsset(List<TMP_FontAsset> target, HashSet<IntPtr> seen, TMP_FontAsset asset)
    {
        // Wrappers with a zero native pointer are skipped, because the pointer is the identity key
        // in seen.
        if (asset == null || asset.Pointer == IntPtr.Zero) return;
        // The 128 cap matches the loop bound in FindNativeCjkFontAsset, so the queue never grows
        // beyond what the loop can visit.
        if (target.Count >= 128 || !seen.Add(asset.Pointer)) return;
        target.Add(asset);
    }

    private static Font CreateDynamicFont(string[] familyNames, int fontSize)
    {
        var font = new Font();
        var names = new Il2CppStringArray(familyNames);
        // The size is raised to at least 8; a request for 6 px creates an 8 px font.
        Font.Internal_CreateDynamicFont(font, names, Math.Max(8, fontSize));
        return font;
    }

    private static void LogFont(string message)
    {
        // Logs once per process, since the static flag is never reset.
        if (_loggedFont) return;
        _loggedFont = true;
        Plugin.Logger?.LogInfo("[DIAG] table font: " + message + "; shared by the in-level HUD and settlement board.");
    }

    internal static float Measure(string text, int fontSize, bool includeBold = false)
    {
        // Null or empty text returns zero without touching the shared style.
        if (string.IsNullOrEmpty(text)) return 0f;
        var style = Style(fontSize);
        if (style == null) return 0f;
        try
        {
            // These GUIStyle calls are only a measuring probe and must not leave the shared label mutated.
            var originalWeight = style.fontStyle;
            try
            {
                style.fontStyle = FontStyle.Normal;
                var normal = style.CalcSize(new GUIContent(text)).x;
                style.fontStyle = FontStyle.Bold;
                // Example: a normal width of 40 and a bold width of 43 give 43 when includeBold is
                // set and 40 otherwise. Bold is applied either way but is undone in the finally
                // block.
                var width = includeBold ? Mathf.Max(normal, style.CalcSize(new GUIContent(text)).x) : normal;
                return width > 0f && float.IsFinite(width) ? width : 0f;
            }
            finally
            {
                style.fontStyle = originalWeight;
            }
        }
        catch
        {
            // A failure counts as zero width; BuildGrid takes the larger of this and the estimate,
            // so the estimate still applies.
            return 0f;
        }
    }

    // ---------- Shared grid build ----------------------------------------------------

    /// <summary>The build pass both table renderers share: measure → the shared
    /// column solver → shrink-to-fit. Separator-joined tables (weapon damage)
    /// fit as single full-width cells that shrink until the table fits both budgets;
    /// fielded tables (settlement) measure per-field. Returns null for an empty content.</summary>
    internal static PanelGrid BuildGrid(TableContent content, int fontSize, PanelDensity density,
        float maxWidth, float maxHeight, int minimumPixels = 6)
    {
        // Returns null when there are no columns or no rows; callers must handle a null grid.
        if (content == null || content.ColumnCount == 0 || content.Rows == 0) return null;
        var unitGap = PanelGeometry.FieldGap(fontSize, density);

        // Per-column measurement for the shared solver.
        var metrics = new PanelColumnMetrics[content.ColumnCount];
        bool[] rightColumns = null;
        if (content.FieldSeparator != null)
        {
            // Each data cell is measured as its joined token sequence.
            var separatorColumnWidths = new float[content.ColumnCount];
            for (var c = 0; c < content.ColumnCount; c++)
            {
                var cellWidth = 0f;
                for (var r = 0; r < content.Rows; r++)
                {
                    // The cell's width is its widest row, measured in bold so that bold header or
                    // score rows still fit.
                    var joined = string.Join(content.FieldSeparator!, content.Cell(r, c));
                    cellWidth = Mathf.Max(cellWidth, Mathf.Max(
                        PanelGeometry.EstimateTextWidth(joined, fontSize), Measure(joined, fontSize, includeBold: true)));
                }
                separatorColumnWidths[c] = cellWidth;
            }
            // The measured widths pass through SettlementColumnWidths, and each column then
            // becomes a single field of the returned width.
            var budgetWidths = PanelGeometry.SettlementColumnWidths(content.Columns, separatorColumnWidths, fontSize);
            for (var c = 0; c < content.ColumnCount; c++)
                metrics[c] = new PanelColumnMetrics(new[] { budgetWidths[c] });
        }
        else
        {
            for (var c = 0; c < content.ColumnCount; c++)
            {
                // fieldCount is never below 1, so the division below is safe even when every cell
                // in the column is empty.
                var fieldCount = 1;
                for (var r = 0; r < content.Rows; r++) fieldCount = Mathf.Max(fieldCount, content.Cell(r, c).Length);
                var minimum = PanelGeometry.MinimumWidth(content.Columns[c], fontSize);
                // The column minimum is split evenly as a floor for each field; a minimum of 60
                // over 3 fields gives each field at least 20.
                var fieldMinimum = minimum / fieldCount;
                var widths = new float[fieldCount];
                for (var f = 0; f < fieldCount; f++) widths[f] = fieldMinimum;
                for (var r = 0; r < content.Rows; r++)
                {
                    var tokens = content.Cell(r, c);
                    for (var f = 0; f < tokens.Length; f++)
                    {
                        // Cells with fewer tokens fill the trailing fields. With fieldCount 3, a
                        // two-token cell maps token 0 to field 1 and token 1 to field 2.
                        var target = fieldCount - tokens.Length + f;
                        if (target < 0 || target >= fieldCount) continue;
                        // The wider of the estimate and the real measurement wins, which also
                        // covers Measure returning 0.
                        var read = Mathf.Max(
                            PanelGeometry.EstimateTextWidth(tokens[f], fontSize),
                            Measure(tokens[f], fontSize));
                        widths[target] = Mathf.Max(widths[target], read);
                    }
                }
                metrics[c] = new PanelColumnMetrics(widths);
            }
        }
        if (content.Kinds != null)
        {
            // Only board tables (Kinds set) get an alignment array, with every column except
            // ImpactLabel marked right-aligned; other tables pass null.
            rightColumns = new bool[content.ColumnCount];
            for (var c = 0; c < content.ColumnCount; c++)
                rightColumns[c] = content.Columns[c] != PanelColumn.ImpactLabel;
        }

        // The first build uses scale 1 and the row height for the requested size; fit is its
        // shrink ratio against both budgets.
        var grid = PanelGeometry.Build(metrics, unitGap, fontSize, content.Rows, density, 1f, rightColumns, minimumRowEm: RowEm(fontSize));
        var fit = grid.FitFactor(maxWidth, maxHeight);
        // The 0.999 threshold keeps rounding noise from triggering a rebuild.
        if (fit < 0.999f)
        {
            if (content.FieldSeparator != null)
            {
                // Separator-joined tables fit as ONE full-width cell: shrink the font until
                // the rebuilt grid honours BOTH budgets.
                var floorPixels = minimumPixels < 1 ? 1 : minimumPixels;
                // Example: with fontSize 20 and fit 0.7 the trial starts at 14. With fit 0.3 the
                // clamp lifts the factor to 0.45, so the trial starts at 9, or at the floor if
                // that is higher.
                var trialFontSize = Mathf.Max(
                    floorPixels,
                    Mathf.FloorToInt(fontSize * Mathf.Clamp(fit, 0.45f, 1f)));
                var iterations = 0;
                while (true)
                {
                    // The base fontSize stays fixed and only the scale changes, while the row
                    // height comes from the trial size.
                    grid = PanelGeometry.Build(metrics, unitGap, fontSize, content.Rows, density, trialFontSize / (float)fontSize, rightColumns, minimumRowEm: RowEm(trialFontSize));
                    if (Fits(grid, maxWidth, maxHeight)) break;
                    trialFontSize--;
                    // Stops once the trial size reaches the floor or after 400 steps, whichever
                    // comes first; the grid from the last build is kept.
                    if (trialFontSize <= floorPixels || iterations++ >= 400) break;
                }
            }
            else
            {
                // Fielded tables are rebuilt once at the fit scale, with no further search.
                grid = PanelGeometry.Build(metrics, unitGap, fontSize, content.Rows, density, fit, rightColumns, minimumRowEm: RowEm(fontSize));
            }
        }
        // A finite, nonempty height budget gets a height-only descent, one pixel of font size per step.
        if (content.FieldSeparator == null && maxHeight > 0f && !float.IsNaN(maxHeight) && !float.IsInfinity(maxHeight))
        {
            var iterations = 0;
            var fittedFontSize = fontSize;
            // Runs only while the grid is too tall. Each step rebuilds at scale 1 with one pixel
            // less, stopping at 6 px or after 40 steps. A pass that runs replaces the fit-scaled
            // grid from above.
            while (grid.Height > maxHeight && fittedFontSize > 6 &&
                   iterations++ < 40)
            {
                fittedFontSize--;
                grid = PanelGeometry.Build(metrics, unitGap, fittedFontSize, content.Rows, density, 1f, rightColumns, minimumRowEm: RowEm(fittedFontSize));
            }
        }
        return grid;
    }

    private static bool Fits(PanelGrid grid, float maxWidth, float maxHeight)
    {
        if (grid == null) return false;
        // A non-positive, NaN or infinite budget counts as unbounded, and a 0.01 px overshoot
        // still fits.
        if (maxWidth > 0f && !float.IsNaN(maxWidth) && !float.IsInfinity(maxWidth) && grid.Width > maxWidth + 0.01f) return false;
        if (maxHeight > 0f && !float.IsNaN(maxHeight) && !float.IsInfinity(maxHeight) && grid.Height > maxHeight + 0.01f) return false;
        return true;
    }

    // ---------- Shared draw: plate + per-cell toned text -----------------------------

    /// <summary>Draws a laid-out grid: the shared near-black plate, alternating bands and
    /// divider rules on board tables, a hairline frame, then one cell per grid slot. Score,
    /// header and separator rows of board tables are drawn bold.</summary>
    internal static void Draw(PanelGrid grid, float originX, float originY, TableContent content, float opacity = 1f)
    {
        if (grid == null || grid.Columns == 0 || content == null) return;
        // Draws only rows that exist in both the grid and the content.
        var rows = System.Math.Min(grid.Rows, content.Rows);
        // The shared style is resized to the grid's rounded pixel size (13.6 becomes 14), which
        // replaces the cache entry other callers see.
        var style = Style(Mathf.Max(1, Mathf.RoundToInt(grid.FontPixels)));
        if (style == null) return;

        var backdrop = Backdrop();
        if (backdrop != null)
        {
            var saved = GUI.color;
            // When no opacity setting is configured, NaN is passed on to PanelAppearance.Plate.
            var plateAlpha = PanelAppearance.Plate(
                Plugin.PanelOpacity != null ? Plugin.PanelOpacity.Value : float.NaN,
                content.Kinds != null);
            GUI.color = content.Kinds != null
                ? new Color(0.035f, 0.045f, 0.055f, plateAlpha * opacity)
                : new Color(0.04f, 0.05f, 0.06f, plateAlpha * opacity);
            GUI.DrawTexture(new Rect(originX, originY, grid.Width, grid.Height), backdrop);
            // Band alternation on board tables only.
            for (var r = 1; content.Kinds != null && r < rows; r += 2)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.02f * opacity);
                // Odd rows get a 2% white band scaled by opacity.
                GUI.DrawTexture(new Rect(originX, originY + r * grid.RowHeight, grid.Width, grid.RowHeight), backdrop);
            }
            for (var r = 0; r < rows; r++)
            {
                if (content.Dividers != null && r < content.Dividers.Length && content.Dividers[r])
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.12f * opacity);
                    // A flagged row gets a 1 px rule along its top edge.
                    GUI.DrawTexture(new Rect(originX, originY + r * grid.RowHeight, grid.Width, 1f), backdrop);
                }
            }
            GUI.color = new Color(1f, 1f, 1f, (content.Kinds != null ? 0.12f : PanelAppearance.Frame(plateAlpha)) * opacity);
            var hairline = 1f;
            // Four hairlines frame the plate.
            GUI.DrawTexture(new Rect(originX, originY, grid.Width, hairline), backdrop);
            GUI.DrawTexture(new Rect(originX, originY + grid.Height - hairline, grid.Width, hairline), backdrop);
            GUI.DrawTexture(new Rect(originX, originY, hairline, grid.Height), backdrop);
            GUI.DrawTexture(new Rect(originX + grid.Width - hairline, originY, hairline, grid.Height), backdrop);
            // Restoring GUI.color keeps the plate tints off the text and any later GUI calls.
            GUI.color = saved;
        }

        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < grid.Columns; c++)
            {
                var tokens = content.Cell(r, c);
                var tone = content.Colors != null ? content.Colors[r, c] : Color.white;
                // The panel opacity multiplies each cell's own alpha.
                tone.a *= opacity;
                style.normal.textColor = tone;
                // Alignment is reset for every cell because the style is shared across columns.
                style.alignment = PanelAlignmentPolicy.IsRightAligned(content.Kinds != null, grid.IsRightAligned(c))
                    ? TextAnchor.UpperRight
                    : TextAnchor.UpperLeft;
                style.fontStyle = content.Kinds != null && r < content.Kinds.Length &&
                                  (content.Kinds[r] == ImpactRowKind.Score || content.Kinds[r] == ImpactRowKind.Header || content.Kinds[r] == ImpactRowKind.Separator)
                    ? FontStyle.Bold
                    : FontStyle.Normal;
                if (content.FieldSeparator != null)
                {
                    // The whole joined text goes into field 0, matching the single-field metrics
                    // BuildGrid built for separator tables.
                    var cell = grid.FieldRect(r, c, 0);
                    GUI.Label(new Rect(originX + cell.X, originY + cell.Y, cell.Width, cell.Height),
                        string.Join(content.FieldSeparator, tokens), style);
                    continue;
                }
                for (var f = 0; f < tokens.Length; f++)
                {
                    var text = tokens[f];
                    // Empty tokens are not drawn but still count in tokens.Length, so the other
                    // tokens keep their slots.
                    if (string.IsNullOrEmpty(text)) continue;
                    var cell = grid.FieldRectAligned(r, c, tokens.Length, f);
                    GUI.Label(new Rect(originX + cell.X, originY + cell.Y, cell.Width, cell.Height), text, style);
                }
            }
        }
    }
}
