/*
 * Locates, loads and saves the scoring settings file under the plugin directory, creating it with
 * defaults the first time. Load returns null with an error only when the path is empty or reading
 * or parsing fails. A missing file yields defaults even if writing them fails.
 */
using System;
using System.IO;

namespace SelroTra.GTFOCombatPanel
{
    public static class ScoringFiles
    {
        public const string DirectoryName = "CombatPanel-config";
        public const string FileName = "scoring.json";

        public static string Resolve(string pluginDirectory)
        {
            // Null for an empty plugin directory, which Load then reports as a missing path.
            return string.IsNullOrEmpty(pluginDirectory) ? null : Path.Combine(pluginDirectory, DirectoryName, FileName);
        }

        public static ScoringSettings Defaults()
        {
            return new ScoringSettings();
        }

        public static ScoringSettings Load(string path, out bool created, out string error)
        {
            created = false;
            error = null;
            if (string.IsNullOrEmpty(path)) { error = "no scoring file path"; return null; }
            try
            {
                if (!File.Exists(path))
                {
                    var defaults = Defaults();
                    // A write failure is recorded in error, but the defaults are still returned,
                    // with created left false.
                    try { Write(path, defaults); created = true; }
                    catch (Exception writeError) { error = "default file could not be written: " + writeError.Message; }
                    return defaults;
                }
                return ScoringSettings.Parse(File.ReadAllText(path));
            }
            catch (Exception walkerError)
            {
                error = walkerError.Message;
                return null;
            }
        }

        public static void Write(string path, ScoringSettings settings)
        {
            if (string.IsNullOrEmpty(path) || settings == null) return;
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Text goes to a sibling .tmp file first, so a failed write leaves the existing file
            // untouched.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, settings.ToJson());
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        public static bool Matches(string path, ScoringSettings settings)
        {
            try
            {
                // Compares trimmed text ordinally, so any formatting difference counts as a
                // mismatch; read errors give false.
                return !string.IsNullOrEmpty(path) && settings != null && File.Exists(path)
                    && string.Equals(File.ReadAllText(path).Trim(), settings.ToJson().Trim(), StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}
