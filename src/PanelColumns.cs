using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

// The per-team board is one row per teammate: the first column is the teammate's name and each remaining column
// is one enabled metric.
public static class PanelColumns
{
    // The ordered list of columns a teammate row renders. The first is always the player name; the rest are the
    // metrics that are switched on.
    public static List<PanelColumn> Compose(bool damage, bool friendlyFire, bool accuracy, bool weakspot, bool projectiles)
    {
        // PlayerName is always index 0. With every metric off, the board is a single name column.
        var columns = new List<PanelColumn> { PanelColumn.PlayerName };
        // The order of these checks fixes the left-to-right column order, whatever order the
        // caller's flags arrive in.
        if (damage)
        {
            columns.Add(PanelColumn.DamageAndShare);
        }
        if (friendlyFire)
        {
            columns.Add(PanelColumn.FriendlyFire);
        }
        if (accuracy)
        {
            columns.Add(PanelColumn.Accuracy);
        }
        if (weakspot)
        {
            columns.Add(PanelColumn.WeakspotAccuracy);
        }
        if (projectiles)
        {
            columns.Add(PanelColumn.Projectiles);
        }
        return columns;
    }
}

// A density preset the panels size from. Every value is a multiplier against the font-based metrics, never an
// absolute pixel size.
public readonly struct PanelDensity
{
    public readonly string Name;
    public readonly float Row;     // multiplies row height
    public readonly float Column;  // multiplies per-column interior padding
    public readonly float Gap;     // multiplies the gaps between columns and between fields
    public readonly float Font;    // the preset's font-size multiplier

    public PanelDensity(string name, float row, float column, float gap, float font)
    {
        Name = name;
        Row = row;
        Column = column;
        Gap = gap;
        Font = font;
    }

    public static readonly PanelDensity Compact = new PanelDensity("compact", 0.8f, 0.88f, 0.5f, 0.9f);
    public static readonly PanelDensity Normal = new PanelDensity("normal", 1f, 1f, 1f, 1f);
    public static readonly PanelDensity Spacious = new PanelDensity("spacious", 1.3f, 1.12f, 1.25f, 1.1f);

    /// <summary>
    /// Any input maps to one of the three preset names. " Normal " gives "normal", and an unknown
    /// word gives "compact".
    /// </summary>
    public static string Normalize(string value) => FromName(value).Name;

    public static PanelDensity FromName(string value)
    {
        // Null, empty or blank text falls back to Compact, not Normal.
        if (string.IsNullOrWhiteSpace(value))
        {
            return Compact;
        }
        var normalized = value.Trim().ToLowerInvariant();
        // Matching uses only the first letter after trimming and lowercasing. Anything starting
        // with "s" or "l" is Spacious.
        if (normalized.StartsWith("n"))
        {
            return Normal;
        }
        if (normalized.StartsWith("s") || normalized.StartsWith("l"))
        {
            return Spacious;
        }
        return Compact;
    }
}
