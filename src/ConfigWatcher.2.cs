using System;
using System.IO;
using BepInEx.Configuration;

namespace SelroTra.GTFOCombatPanel
{
    // Watches the plugin's config file and the scoring file beside it and
    // arms a settle gate on every change; the panel polls ConsumeReload.
    internal static class ConfigWatcher
    {
        /// <summary>
        /// A second watcher covers the scoring file, which may live in another folder.
        /// </summary>
        private static FileSystemWatcher _watcher;
        private static FileSystemWatcher _scoringWatcher;
        // Complete configuration text of our own last successful save, or null
        // when it has not saved since the last import.
        private static string _ownSavedConfig;
        private static string _scoringAtSave;
        private static readonly ReloadGate Gate = new ReloadGate();
        internal static string WatchedPath { get; private set; }
        internal static string WatchedScoringPath { get; private set; }
        internal static bool Watching => _watcher != null;

        internal static void Watch(ConfigFile config, string extraFile)
        {
            try
            {
                // Old watchers are dropped first so a repeated Watch never leaves two raising
                // events.
                try { _watcher?.Dispose(); } catch { }
                try { _scoringWatcher?.Dispose(); } catch { }
                _watcher = null;
                _scoringWatcher = null;
                string p = config?.ConfigFilePath;
                if (string.IsNullOrEmpty(p)) return;
                string dir = Path.GetDirectoryName(p);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                WatchedPath = p;
                _watcher = new FileSystemWatcher(dir, Path.GetFileName(p));
                // CreationTime and FileName catch editors that save by replacing the file rather
                // than writing in place.
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                                      | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                // Every event only re-arms the gate with the current time; the reload waits for
                // ConsumeReload to see it settle.
                FileSystemEventHandler handler = (_, __) => Gate.Arm(DateTime.UtcNow.Ticks);
                _watcher.Changed += handler;
                _watcher.Created += handler;
                _watcher.Deleted += handler;
                _watcher.Renamed += (_, __) => Gate.Arm(DateTime.UtcNow.Ticks);
                _watcher.EnableRaisingEvents = true;
                string scoringDir = string.IsNullOrEmpty(extraFile) ? null : Path.GetDirectoryName(extraFile);
                if (!string.IsNullOrEmpty(scoringDir) && Directory.Exists(scoringDir))
                {
                    WatchedScoringPath = extraFile;
                    _scoringWatcher = new FileSystemWatcher(scoringDir, Path.GetFileName(extraFile));
                    _scoringWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                    _scoringWatcher.Changed += handler;
                    _scoringWatcher.Created += handler;
                    _scoringWatcher.Deleted += handler;
                    _scoringWatcher.Renamed += (_, __) => Gate.Arm(DateTime.UtcNow.Ticks);
                    _scoringWatcher.EnableRaisingEvents = true;
                }
                // Baseline for the scoring file, so an unchanged scoring file alone does not
                // trigger an import.
                _scoringAtSave = ReadScoring();
            }
            catch (Exception) { _watcher = null; _scoringWatcher = null; /* observer is opportunistic */ }
        }

        // Prime the window-closed acceptance with the bytes of the successful
        // immediate save that just committed.
        internal static void RecordOwnSave()
        {
            // If the read fails the marker stays null, so the next change is always imported.
            try { _ownSavedConfig = File.ReadAllText(WatchedPath); }
            catch { _ownSavedConfig = null; }
        }

        private static string ReadScoring()
        {
            if (string.IsNullOrEmpty(WatchedScoringPath) || !File.Exists(WatchedScoringPath)) return null;
            return File.ReadAllText(WatchedScoringPath);
        }

        /// <summary>Returns true once a settled file change should be imported; false while the gate
        /// has not settled or when both files still hold exactly what our own last save left.</summary>
        internal static bool ConsumeReload()
        {
            // Returns false until the gate reports that changes have settled.
            if (!Gate.Consume(DateTime.UtcNow.Ticks)) return false;
            try
            {
                string scoring = ReadScoring();
                // Both files must match our own save; a change to either forces an import.
                if (_ownSavedConfig != null && File.ReadAllText(WatchedPath) == _ownSavedConfig && scoring == _scoringAtSave)
                {
                    // Unchanged configuration bytes: skip the pointless import.
                    return false;
                }
                // Remembered only on the import path, so the next comparison uses the scoring text
                // just imported.
                _scoringAtSave = scoring;
            }
            catch { }
            // Any import, including one after a read error, clears the own-save marker.
            _ownSavedConfig = null;
            return true;
        }
    }
}
