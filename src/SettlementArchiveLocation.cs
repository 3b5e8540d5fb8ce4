/*
 * Chooses the result folders. The archive goes under the persistent data path when that directory
 * exists or can be created, and under the plugin folder otherwise. The legacy and mirror folders
 * always sit under the plugin folder. SameFolder lets callers detect when two of these resolve to
 * one place.
 */
using System;
using System.IO;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Keeps archive destination policy separate from GTFO's page callback so persistent data,
/// old plugin-folder recovery and same-folder mirroring can be tested independently.
/// </summary>
public static class SettlementArchiveLocation
{
    /// <summary>Flat archive folder directly under the chosen root.</summary>
    public const string ArchiveFolderName = "CombatPanel-results";

    /// <summary>The copy folder under the plugin folder; never a second archive root.</summary>
    public const string MirrorFolderName = "Results";

    /// <summary>
    /// If "/data/game" is usable, this gives "/data/game/CombatPanel-results" with
    /// persistentUsed=true. If it is not and the plugin folder is "/p", it gives
    /// "/p/CombatPanel-results", the same as LegacyArchiveFolder("/p"), with persistentUsed=false.
    /// </summary>
    public static string? ResolveArchiveFolder(string? persistentDataPath, string? pluginFolder,
        out bool persistentUsed)
    {
        string? root = ResolveRoot(persistentDataPath, pluginFolder, out persistentUsed);
        return root == null ? null : Path.Combine(root, ArchiveFolderName);
    }

    public static string? LegacyArchiveFolder(string? pluginFolder)
    {
        return string.IsNullOrEmpty(pluginFolder)
            ? null
            : Path.Combine(pluginFolder!, ArchiveFolderName);
    }

    public static string? MirrorArchiveFolder(string? pluginFolder)
    {
        return string.IsNullOrEmpty(pluginFolder)
            ? null
            : Path.Combine(pluginFolder!, MirrorFolderName);
    }

    /// <summary>
    /// Paths are compared as full paths, with trailing separators removed and case ignored, so
    /// "C:\A\" equals "c:\a". Any path that cannot be resolved gives false.
    /// </summary>
    public static bool SameFolder(string? first, string? second)
    {
        if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return false;
        try
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            return string.Equals(
                Path.GetFullPath(first!).TrimEnd(separators),
                Path.GetFullPath(second!).TrimEnd(separators),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// This creates the directory as a side effect. Null, empty or whitespace-only paths are
    /// refused.
    /// </summary>
    public static bool UsableDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            if (Directory.Exists(path)) return true;
            Directory.CreateDirectory(path!);
            return Directory.Exists(path);
        }
        catch { return false; }
    }

    private static string? ResolveRoot(string? persistentDataPath, string? pluginFolder,
        out bool persistentUsed)
    {
        // persistentUsed stays true only when the persistent path is chosen. The plugin folder is
        // returned as given, without being checked or expanded.
        persistentUsed = true;
        if (UsableDirectory(persistentDataPath))
            return Path.GetFullPath(persistentDataPath!.Trim());
        persistentUsed = false;
        return string.IsNullOrEmpty(pluginFolder) ? null : pluginFolder;
    }
}
