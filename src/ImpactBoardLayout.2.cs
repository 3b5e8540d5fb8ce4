using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Rendering-agnostic value description of the end-of-level settlement table.
/// </summary>
public sealed class ImpactBoardLayout
{
    /// <summary>Column contract shared by all rows.</summary>
    public PanelColumn[]? Columns;
    /// <summary>
    /// Text is indexed [row][column] and yields the formatted tokens of one cell; a null row or
    /// null cell reads as empty.
    /// </summary>
    public string[][]?[]? Text;         // board.Rows × [column → formatted tokens]
    public ImpactTone[][]? Tones;       // [row][column]
    // Optional typed render kind for every row.
    public ImpactRowKind[]? Kinds;

    /// <summary>
    /// The row count comes from Text alone; Tones and Kinds may be shorter and are bounds-checked
    /// where they are read.
    /// </summary>
    public int Rows => Text?.Length ?? 0;
    public int ColumnCount => Columns?.Length ?? 0;

    public string[] Cell(int row, int column)
    {
        // Out-of-range or missing indices always return an empty array and never null, so callers
        // can iterate without a check.
        if (Text == null || row < 0 || row >= Text.Length) return Array.Empty<string>();
        var cells = Text![row];
        if (cells == null || column < 0 || column >= cells.Length) return Array.Empty<string>();
        return cells![column] ?? Array.Empty<string>();
    }

    public ImpactTone Tone(int row, int column)
    {
        // Missing tone rows or entries fall back to Neutral.
        if (Tones == null || row < 0 || row >= Tones.Length) return ImpactTone.Neutral;
        var tones = Tones![row];
        if (tones == null || column < 0 || column >= tones.Length) return ImpactTone.Neutral;
        return tones[column];
    }

    /// <summary>The formatted fields of one cell joined with " / ".</summary>
    public string Joined(int row, int column)
        => string.Join(" / ", Cell(row, column));
}
