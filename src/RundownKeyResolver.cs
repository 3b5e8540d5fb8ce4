using System;
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

// Resolve "Local_<id>" text keys through a caller-supplied lookup; any other
// key is returned trimmed and unchanged.
public static class RundownKeyResolver
{
    const string LocalPrefix = "Local_";

    // A lookup that throws or returns empty text leaves the original.
    public static string Resolve(string key, Func<uint, string> lookup)
    {
        // Null and whitespace-only keys become an empty string.
        var source = Trim(key);
        if (lookup == null || source.Length == 0)
        {
            return source;
        }

        if (!TryReadLocalId(source, out var id))
        {
            return source;
        }

        try
        {
            // A null lookup result is trimmed to empty and so keeps the key.
            var text = Trim(lookup(id));
            return text.Length == 0 ? source : text;
        }
        catch
        {
            return source;
        }
    }

    // Accept only a key that starts with Local_ followed by nothing but a
    // decimal unsigned 32-bit number.
    public static bool TryReadLocalId(string key, out uint id)
    {
        id = 0;
        var source = Trim(key);
        // Ordinal comparison makes the prefix case-sensitive.
        if (!source.StartsWith(LocalPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var tail = source.Substring(LocalPrefix.Length);
        // NumberStyles.None rejects signs, spaces and separators; values above uint.MaxValue fail
        // to parse.
        return tail.Length != 0
               && uint.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }

    static string Trim(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
