/*
 * Builds display strings for an expedition: the rundown is trimmed, and the level name joins a
 * mission prefix with its public title without repeating the prefix. The private constructor only
 * cleans the level name, which Create has already composed.
 */
using System;

namespace SelroTra.GTFOCombatPanel
{
    public readonly struct ExpeditionMetadata
    {
        public readonly string Rundown;
        public readonly string LevelName;
        private ExpeditionMetadata(string rundown, string levelName) { Rundown = Clean(rundown); LevelName = ComposeLevelName(string.Empty, levelName); }

        /// <summary>Provider order is mission prefix first, then its public title.</summary>
        public static ExpeditionMetadata Create(string rundown, string prefix, string publicName) { return new ExpeditionMetadata(rundown, ComposeLevelName(prefix, publicName)); }

        public static string ComposeLevelName(string prefix, string publicName)
        {
            string prefixed = Clean(prefix), name = Clean(publicName);
            // A blank or null part yields the other part trimmed; if both are blank, the result is
            // empty.
            if (prefixed.Length == 0) return name;
            if (name.Length == 0) return prefixed;
            // With prefix "A1", a title of "a1", "A1 Vault" or "A1: Vault" is kept as it is, while
            // "Vault" becomes "A1 Vault".
            if (name.Equals(prefixed, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(prefixed + " ", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(prefixed + ":", StringComparison.OrdinalIgnoreCase))
                return name;
            return prefixed + " " + name;
        }

        private static string Clean(string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim(); }
    }
}
