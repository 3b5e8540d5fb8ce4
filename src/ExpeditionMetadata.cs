using System;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Compact names for the journal header and sidecar. The level name is the
/// prefix joined to the public name, unless the public name already starts
/// with that prefix.
/// </summary>
public readonly struct ExpeditionMetadata
{
    public readonly string Rundown;
    public readonly string LevelName;
    private ExpeditionMetadata(string rundown, string levelName)
    {
        Rundown = Clean(rundown);
        // levelName arrives already composed by Create; with an empty prefix this call only trims
        // it again.
        LevelName = ComposeLevelName(string.Empty, levelName);
    }

    public static ExpeditionMetadata Create(string rundown, string prefix, string publicName)
    {
        return new ExpeditionMetadata(rundown, ComposeLevelName(prefix, publicName));
    }

    public static string ComposeLevelName(string prefix, string publicName)
    {
        string cleanPrefix = Clean(prefix);
        string cleanName = Clean(publicName);
        if (cleanPrefix.Length == 0)
        {
            return cleanName;
        }

        if (cleanName.Length == 0)
        {
            return cleanPrefix;
        }

        // The prefix counts as already present only when followed by a space or colon, ignoring
        // case. "A1" with "a1: Deep Dive" is kept as is, but "A1Deep" becomes "A1 A1Deep".
        if (cleanName.Equals(cleanPrefix, StringComparison.OrdinalIgnoreCase)
            || cleanName.StartsWith(cleanPrefix + " ", StringComparison.OrdinalIgnoreCase)
            || cleanName.StartsWith(cleanPrefix + ":", StringComparison.OrdinalIgnoreCase))
        {
            return cleanName;
        }

        return cleanPrefix + " " + cleanName;
    }

    private static string Clean(string value)
    {
        // Null, empty and whitespace-only input all become the empty string.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
