using System;
using System.IO;
using Player;
using GameData;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

// Writes one result screen's settlement record as JSON. There is one dated file
// per result screen, written with Create-New under the game's own persistent
// data path rather than next to this mod's DLL. While that page lives, the same
// file is refreshed in place whenever the record changes. A copy of the record
// is also kept next to the mod's DLL. Every failure is logged once and never
// reaches the panel itself.
internal static class ResultsSaver
{
    /// <summary>
    /// Both live for the whole process. Archive is asked, with the page's native pointer and the
    /// run, whether to write a new file or refresh the current one.
    /// </summary>
    private static readonly SettlementArchive Archive = new SettlementArchive();
    private static readonly SettlementMirror Mirror = new SettlementMirror();

    private static string? _archiveFolder;
    private static string? _lastPath;
    private static string? _lastName;
    /// <summary>
    /// The time of this screen's first write. Refreshes reuse it, so the record's time does not
    /// move.
    /// </summary>
    private static DateTime _writtenAt;
    private static bool _initialized;
    private static bool _importRan;
    private static bool _loggedLocation;
    private static bool _loggedFailure;

    // The settlement copy's outcomes are logged once each per result screen.
    private static bool _mirrorLogged;
    private static bool _mirrorRefreshLogged;
    private static bool _mirrorGoneLogged;

    /// <summary>
    /// Set when the location is first logged. Later Folder calls report this value instead of
    /// resolving again.
    /// </summary>
    private static bool _usedPersistent;

    internal static void Initialize()
    {
        // Later calls do nothing, even when the first one could not resolve the folder. Save
        // resolves the folder again on its own.
        if (_initialized)
            return;
        _initialized = true;

        try
        {
            // Resolves the archive folder and imports the records of the superseded
            // DLL-directory folder before the first save is written.
            string? folder = Folder(out bool persistentUsed, out string? legacyArchive);
            if (string.IsNullOrEmpty(folder))
            {
                Warn("the settlement archive folder could not be resolved, so settlement records cannot be written");
                return;
            }
            LogLocationOnce(folder, persistentUsed);
            ImportLegacyOnce(folder, legacyArchive);
        }
        catch (Exception ex)
        {
            Warn("the settlement archive root could not be prepared: " + ex.Message);
        }
    }

    // The caller hands the same board and report to both the visible grid and
    // the archive, so the two never disagree.
    internal static void Save(
        UnityEngine.Component page,
        bool succeeded,
        ImpactBoardLayout board,
        ImpactReport report,
        uint run,
        bool isMaster)
    {
        try
        {
            // This is Unity's null check, so a destroyed page also compares equal to null and
            // nothing is built for it.
            if (page == null)
                return;

            bool writeDisk = Archive.ShouldWrite(page.Pointer, run);
            // The settlement moment, not later repaints: refreshes while the page lives keep
            // the time the record was first written.
            DateTime writtenAt = writeDisk ? DateTime.Now : _writtenAt;

            // The record holds the run and the running expedition's rundown and level.
            ExpeditionMetadata metadata = CurrentMetadata();
            string json = ResultsLog.Build(
                succeeded, writtenAt, "1.19.71", board, report,
                metadata, run);
            // An empty build writes nothing and logs nothing, not even the log lines below.
            if (json.Length == 0)
                return;

            // The same settlement as a structured line in BepInEx's own log.
            string chances = SettlementSpawns.Line(report, run);
            if (chances.Length > 0)
                Plugin.Logger?.LogInfo(chances);

            // The run comparison lines for the settled run, in the BepInEx log.
            foreach (string diagnostic in ScanRoundComparison.Lines(report, run, isMaster))
            {
                Plugin.Logger?.LogInfo(diagnostic);
            }

            if (writeDisk)
            {
                string? folder = Folder(out bool persistentUsed, out string? legacyArchive);
                if (string.IsNullOrEmpty(folder))
                {
                    Warn("the settlement archive folder could not be resolved, so the settlement file was not written");
                    return;
                }
                LogLocationOnce(folder, persistentUsed);
                // This runs at most once per process. If Initialize could not resolve the folder,
                // the import happens here, still before this first file is written.
                ImportLegacyOnce(folder, legacyArchive);
                // Created on every new file, so a folder that no longer exists does not fail the
                // write. An existing folder is left as it is.
                Directory.CreateDirectory(folder);

                string name = SettlementRecordNamer.BuildFileName(
                    writtenAt, run, metadata.Rundown, metadata.LevelName, succeeded);

                string? path = SettlementRecordFiles.WriteCreateNew(folder, name, json);
                // Null means no file was created. Nothing below runs, so nothing is marked written
                // and the last path stays as it was.
                if (path == null)
                {
                    Warn("the settlement file could not be written");
                    return;
                }

                // Kept only after a successful write. The refresh branch rewrites _lastPath, and a
                // retried copy takes _lastName.
                _lastPath = path;
                _lastName = name;
                _writtenAt = writtenAt;
                // Marked only once the file exists, so a failed write never counts as written.
                Archive.MarkWritten(page.Pointer, run, json);
                Plugin.Logger?.LogInfo(
                    "[DIAG] settlement saved: " + path +
                    " (" + (succeeded ? "success" : "failure") +
                    ", " + report.Entries.Count + " players" +
                    ", run " + run + ", " + name + ").");

                // The copy goes out from this same settlement, once - the same JSON, under
                // the name the record itself was written under. Repaints do not reach here
                // once a file exists for this screen.
                Mirror.BeginScreen();
                // These per-screen log flags are reset before the copy, so this screen's first
                // copy outcome is logged even if an earlier screen's was.
                _mirrorLogged = false;
                _mirrorRefreshLogged = false;
                _mirrorGoneLogged = false;
                MirrorRecord(folder, name, json, path);
            }
            else if (Archive.ShouldRefresh(page.Pointer, run, json))
            {
                // Same page: the stored record is refreshed in place.
                if (string.IsNullOrEmpty(_lastPath) || !File.Exists(_lastPath))
                {
                    Warn("the current settlement file could not be found for an in-place data refresh");
                    return;
                }

                SettlementRecordFiles.ReplaceAtomically(_lastPath, json);
                // Marked only after the replace returns without throwing.
                Archive.MarkWritten(page.Pointer, run, json);
                Plugin.Logger?.LogInfo(
                    "[DIAG] settlement refreshed: " + _lastPath +
                    " (" + report.Entries.Count + " players" +
                    ", run " + run + "); newly accepted rows changed the board data.");

                // The copy follows the refreshed record.
                RefreshTheCopy(json, _lastPath);
            }
        }
        catch (Exception ex)
        {
            // Every failure in a save ends here, so no exception reaches the panel's drawing.
            Warn("the settlement file could not be written: " + ex.Message);
        }
    }

    // Writes the copy next to this mod's DLL and says where it is. A copy that
    // could not be written is logged once per screen; the record is unaffected.
    private static void MirrorRecord(string archiveFolder, string requestedName, string json, string recordPath)
    {
        try
        {
            string? copyFolder = SettlementArchiveLocation.MirrorArchiveFolder(Plugin.PluginDirectory());
            string? result = Mirror.Create(archiveFolder,
                copyFolder,
                requestedName, json, out string? reason);
            if (result != null)
            {
                // A successful copy is logged every time, unlike the failures below.
                Plugin.Logger?.LogInfo(
                    "[DIAG] settlement copy: " + result +
                    " (the same bytes as the record at " + recordPath +
                    "; this is the copy next to this mod's DLL, and the record is the one " +
                    "an install or update never touches).");
                return;
            }

            // Both failure paths share one flag, so only the first copy failure of a screen is
            // logged.
            if (_mirrorLogged)
                return;
            _mirrorLogged = true;
            Plugin.Logger?.LogWarning(
                "[DIAG] the visible copy of this settlement record was not written (" + reason +
                "); the record itself is at " + recordPath + " and is unaffected.");
        }
        catch (Exception ex)
        {
            if (_mirrorLogged)
                return;
            _mirrorLogged = true;
            Plugin.Logger?.LogWarning(
                "[DIAG] the visible copy of this settlement record could not be prepared (" + ex.Message +
                "); the record itself is at " + recordPath + " and is unaffected.");
        }
    }

    // Refreshes the copy. A copy removed outside this mod is not written again,
    // and each outcome is logged once per screen.
    private static void RefreshTheCopy(string json, string recordPath)
    {
        try
        {
            string? archiveFolder = Folder(out _, out _);
            // A copy that failed earlier is created afresh under the record's file name, not
            // refreshed.
            if (Mirror.CanRetry)
            {
                MirrorRecord(archiveFolder!, _lastName!, json, recordPath);
                return;
            }

            // With no copy and nothing to retry, there is nothing to refresh.
            if (!Mirror.HasCopy)
                return;

            bool goneForKeeps;
            if (Mirror.Refresh(json, out goneForKeeps))
            {
                if (_mirrorRefreshLogged)
                    return;
                _mirrorRefreshLogged = true;
                Plugin.Logger?.LogInfo(
                    "[DIAG] settlement copy refreshed: " + Mirror.Path +
                    " (the same bytes as the record at " + recordPath + ").");
            }
            else if (goneForKeeps && !_mirrorGoneLogged)
            {
                _mirrorGoneLogged = true;
                Plugin.Logger?.LogInfo(
                    "[DIAG] the settlement copy " + Mirror.Path +
                    " is gone - it was removed outside this mod, so it is not written again; the record itself is at " +
                    recordPath + ".");
            }
        }
        catch (Exception ex)
        {
            // This shares its flag with the success message. Once either one is logged for this
            // screen, the other is not.
            if (_mirrorRefreshLogged)
                return;
            _mirrorRefreshLogged = true;
            Plugin.Logger?.LogWarning(
                "[DIAG] the settlement copy could not be refreshed (" + ex.Message +
                "); the record at " + recordPath + " is unaffected.");
        }
    }

    // The folder is resolved once, under the game's own persistent data path when
    // that can be used. The legacy folder next to the DLL is reported for the import.
    private static string? Folder(out bool persistentUsed, out string? legacyArchive)
    {
        // The folder is cached only once resolution gives a non-null result. A null result is
        // tried again on the next call.
        if (_archiveFolder == null)
        {
            string? persistent = null;
            // Reading the path can throw. Null is then passed on, as when the path cannot be used.
            try { persistent = Application.persistentDataPath; }
            catch {}
            _archiveFolder = SettlementArchiveLocation.ResolveArchiveFolder(
                persistent,
                Plugin.PluginDirectory(),
                out persistentUsed);
        }
        else
        {
            persistentUsed = _usedPersistent;
        }

        // Recomputed on every call, unlike the archive folder.
        legacyArchive = SettlementArchiveLocation.LegacyArchiveFolder(Plugin.PluginDirectory());
        return _archiveFolder;
    }

    private static void LogLocationOnce(string folder, bool persistentUsed)
    {
        if (_loggedLocation)
            return;
        _loggedLocation = true;
        _usedPersistent = persistentUsed;

        if (persistentUsed)
            Plugin.Logger?.LogInfo(
                "[DIAG] settlement records are stored under the game's own persistent data path in " +
                folder +
                "; one file per result screen, refreshed in place as accepted squad rows arrive. A package " +
                "install or update never touches this folder, and this mod never deletes anything in it.");
        else
            Plugin.Logger?.LogWarning(
                "[DIAG] the game's persistent data path could not be used on this machine, so settlement " +
                "records fall back to the old folder next to this mod's DLL in " + folder +
                "; that folder is deleted and re-extracted by every package install or update, so records " +
                "stored there are not safe from the very defect this fallback is trying to avoid.");
    }

    private static void ImportLegacyOnce(string folder, string? legacyArchive)
    {
        if (_importRan)
            return;
        // Marked before the import runs, so an import that throws is not tried again.
        _importRan = true;

        LegacyImportReport report = SettlementImportPolicy.ImportLegacyRecords(folder, legacyArchive);
        // Nothing is logged when the import did not run or left no message.
        if (report.Ran && !string.IsNullOrEmpty(report.Message))
            Plugin.Logger?.LogInfo(report.Message!);
    }

    // The running expedition's own rundown key, prefix and public name.
    private static ExpeditionMetadata CurrentMetadata()
    {
        try
        {
            DescriptiveData? descriptive = RundownManager.ActiveExpedition?.Descriptive;
            return ExpeditionMetadata.Create(
                RundownKey(), descriptive?.Prefix, descriptive?.PublicName);
        }
        catch
        {
            // Any failure reading the expedition gives empty metadata, and the record is still
            // written.
            return default(ExpeditionMetadata);
        }
    }

    // The game's own rundown key, resolved with the rundown's data block name where it has one.
    private static string RundownKey() => RundownKeyResolver.Resolve(
        RundownManager.ActiveRundownKey,
        LocalRundownName);

    private static string? LocalRundownName(uint id)
    {
        return RundownDataBlock.HasBlock(id) ? RundownDataBlock.GetBlockName(id) : null;
    }

    private static void Warn(string message)
    {
        // One flag for the whole process, not per screen, so only the first warning is ever
        // logged.
        if (_loggedFailure)
            return;
        _loggedFailure = true;
        Plugin.Logger?.LogWarning("[DIAG] " + message +
            " (the panel itself is unaffected and keeps drawing).");
    }
}
