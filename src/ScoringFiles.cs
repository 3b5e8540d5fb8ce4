/*
 * Locates, creates, reads and compares the scoring settings file kept in a config folder beside
 * the plugin. Load writes the defaults when the file is missing and parses the file otherwise.
 * Write replaces the file through a temporary file, and Matches compares the file's trimmed text
 * with the serialized settings.
 */
using System;
using System.IO;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Creates, strictly reads and validates the externally editable scoring file.
/// </summary>
public static class ScoringFiles
{
    public const string DirectoryName = "CombatPanel-config";
    public const string FileName = "scoring.json";

    public static string? Resolve(string? pluginDirectory)
    {
        // An empty or null directory gives null; otherwise the result is
        // directory/CombatPanel-config/scoring.json.
        return string.IsNullOrEmpty(pluginDirectory)
            ? null
            : Path.Combine(pluginDirectory!, DirectoryName, FileName);
    }

    public static ScoringSettings Defaults()
    {
        return new ScoringSettings();
    }

    /// <summary>
    /// There are four outcomes. A missing path returns null with an error. A missing file returns
    /// defaults, with created=true only if they could be saved. A readable file returns the parsed
    /// settings. Any exception from reading or parsing returns null with its message. A non-null
    /// error therefore does not always mean a null result.
    /// </summary>
    public static ScoringSettings? Load(string? path, out bool created, out string? error)
    {
        created = false;
        error = null;
        if (string.IsNullOrEmpty(path))
        {
            error = "no scoring file path";
            return null;
        }

        try
        {
            if (!File.Exists(path))
            {
                var defaults = Defaults();
                try
                {
                    Write(path, defaults);
                    created = true;
                }
                catch (Exception e)
                {
                    // A read-only installation still gets the real defaults.
                    error = "default file could not be written: " + e.Message;
                }
                return defaults;
            }
            return ScoringSettings.Parse(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    public static void Write(string? path, ScoringSettings? settings)
    {
        // A null path or null settings does nothing. IO exceptions propagate, and Load catches
        // them.
        if (string.IsNullOrEmpty(path) || settings == null) return;
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The full text goes to path + ".tmp" first and then replaces the target, so an
        // interrupted write leaves the previous file in place.
        string temp = path + ".tmp";
        File.WriteAllText(temp, settings.ToJson());
        File.Move(temp, path, true);
    }

    public static bool Matches(string? path, ScoringSettings? settings)
    {
        try
        {
            // Trimming ignores leading and trailing whitespace. Any other text difference,
            // including formatting, counts as a mismatch, and any IO error gives false.
            return !string.IsNullOrEmpty(path) && settings != null && File.Exists(path)
                && string.Equals(File.ReadAllText(path).Trim(), settings.ToJson().Trim(),
                    StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}
