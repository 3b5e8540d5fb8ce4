using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

// The one-off import of settlement records from the old plugin folder into the archive. A marker
// file in the archive records that the import ran; the old folder is only ever read.
public static class SettlementImportPolicy
{
    public const string MarkerFileName = ".legacy-import-completed";

    public static LegacyImportReport ImportLegacyRecords(string archiveFolder, string legacyArchiveFolder)
    {
        if (string.IsNullOrEmpty(archiveFolder))
        {
            return new LegacyImportReport { Copied = 0, Ran = false, Message = null };
        }
        try
        {
            // If the archive folder cannot be created or checked, the outer catch returns Ran
            // false with no message.
            Directory.CreateDirectory(archiveFolder);
            string marker = Path.Combine(archiveFolder, MarkerFileName);
            if (File.Exists(marker))
            {
                return new LegacyImportReport { Copied = 0, Ran = false, Message = null };
            }
            int copied = 0;
            // The marker write sits inside this try. If listing the legacy folder throws, no
            // marker is written and the import runs again on the next launch.
            try
            {
                // Copying a folder onto itself would add a suffixed duplicate of every record,
                // because CopyCreateNew never overwrites.
                if (!string.IsNullOrEmpty(legacyArchiveFolder) && Directory.Exists(legacyArchiveFolder)
                    && !SameFolder(archiveFolder, legacyArchiveFolder))
                {
                    // Only top-level "*.json" files are read. The marker file does not match.
                    foreach (string source in Directory.GetFiles(legacyArchiveFolder, "*.json"))
                    {
                        try
                        {
                            SettlementRecordFiles.CopyCreateNew(source, Path.Combine(archiveFolder, Path.GetFileName(source)));
                            copied++;
                        }
                        catch
                        {
                            // A record that cannot be copied is skipped.
                        }
                    }
                }
                // The marker is written even when nothing was copied or no legacy folder exists,
                // so the import is attempted once, not once per record.
                try
                {
                    File.WriteAllText(marker, "The legacy plugin-folder records were imported once into this archive. The old folder is read-only to this mod from now on; nothing here is ever deleted automatically." + Environment.NewLine);
                }
                catch
                {
                    // Without the marker the import simply runs again next time.
                }
            }
            catch
            {
                // The legacy folder could not be read; the report still says what was copied.
            }
            // Ran is true even when nothing was copied. Ran false with a null Message means there
            // is nothing to log.
            return new LegacyImportReport
            {
                Copied = copied,
                Ran = true,
                Message = "[DIAG] legacy settlement records: " + copied + " record(s) were copied once from " + (legacyArchiveFolder ?? "(no legacy folder)") + " into " + archiveFolder + "; the old folder was left untouched and is read-only to this mod from here on; settlement records are never deleted by this mod."
            };
        }
        catch
        {
            return new LegacyImportReport { Copied = 0, Ran = false, Message = null };
        }
    }

    private static bool SameFolder(string first, string second)
    {
        try
        {
            // Both paths are resolved to full form, then compared ignoring case. A path that
            // cannot be resolved counts as a different folder.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

public sealed class LegacyImportReport
{
    public int Copied;
    public bool Ran;
    public string Message;
}

// Naming for settlement result files: timestamp to the millisecond, run counter, level key and outcome.
public static class SettlementRecordNamer
{
    public const string Prefix = "CombatPanel-results-";
    public const int LevelKeyLimit = 40;
    private const string IllegalFileNameCharacters = "<>:\"/\\|?*";

    public static string BuildFileName(DateTime writtenAt, uint run, string rundown, string levelName, bool succeeded)
    {
        DateTime stamp = TruncateToMilliseconds(writtenAt);
        // The layout is Prefix, "yyyyMMdd-HHmmss-fff", "-r7", the level key, then "-success.json".
        // The stamp's own two hyphens make it three of the six fields TryParse expects.
        return Prefix + stamp.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
            + "-r" + run.ToString(CultureInfo.InvariantCulture)
            + "-" + LevelKey(rundown, levelName)
            + "-" + (succeeded ? "success" : "failure") + ".json";
    }

    public static string LevelKey(string rundown, string levelName)
    {
        // Without a rundown the level name is used alone, with no leading '_'.
        string key = Sanitize(string.IsNullOrEmpty(rundown) ? levelName : rundown + "_" + levelName);
        if (key.Length > LevelKeyLimit)
        {
            // Example: a 45-character key keeps its first 40, and any '_' or space left at the cut
            // is dropped. A key that ends up empty becomes "unknown".
            key = key.Substring(0, LevelKeyLimit).TrimEnd('_', ' ');
        }
        return key.Length != 0 ? key : "unknown";
    }

    // Collapses whitespace runs to one space and replaces control characters, the name separator
    // '-' and characters a file name cannot hold with '_'.
    public static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        var builder = new StringBuilder(value.Length);
        bool inWhitespace = false;
        foreach (char c in value)
        {
            // char.IsWhiteSpace includes tab and newline, so those collapse into the single space
            // here rather than becoming '_'.
            if (char.IsWhiteSpace(c))
            {
                if (!inWhitespace)
                {
                    builder.Append(' ');
                }
                inWhitespace = true;
            }
            else
            {
                inWhitespace = false;
                // '-' must become '_' because TryParse splits the name on '-' and expects exactly
                // six fields. A hyphen left in the level key would make seven fields, and the file
                // would no longer parse.
                if (c < ' ' || c == '-' || IllegalFileNameCharacters.IndexOf(c) >= 0)
                {
                    builder.Append('_');
                }
                else
                {
                    builder.Append(c);
                }
            }
        }
        // Windows does not keep a trailing dot in a file name, so dots are dropped after the outer
        // spaces.
        return builder.ToString().Trim().TrimEnd('.');
    }

    public static bool TryParse(string fileName, out DateTime writtenAt, out uint run, out string levelKey, out bool succeeded)
    {
        writtenAt = default;
        run = 0;
        levelKey = null;
        succeeded = false;
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }
        // The extension is matched ignoring case, but the prefix must match exactly.
        string stem = fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? fileName.Substring(0, fileName.Length - ".json".Length)
            : fileName;
        if (!stem.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        // With the prefix removed, six fields remain: date, time, milliseconds, "r" with the run,
        // level key and outcome.
        string[] parts = stem.Substring(Prefix.Length).Split('-', StringSplitOptions.None);
        if (parts.Length != 6)
        {
            return false;
        }
        // Only the time and millisecond lengths are checked. The exact 17-digit format then forces
        // the date field to 8 digits.
        if (parts[1].Length != 6 || parts[2].Length != 3)
        {
            return false;
        }
        if (!DateTime.TryParseExact(parts[0] + parts[1] + parts[2], "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture, DateTimeStyles.None, out writtenAt))
        {
            return false;
        }
        if (!parts[3].StartsWith("r", StringComparison.Ordinal)
            || !uint.TryParse(parts[3].Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out run))
        {
            return false;
        }
        levelKey = parts[4];
        if (parts[5] == "success")
        {
            succeeded = true;
        }
        else if (parts[5] != "failure")
        {
            return false;
        }
        return true;
    }

    private static DateTime TruncateToMilliseconds(DateTime when)
    {
        // This drops the sub-millisecond ticks. TicksPerMillisecond is 10,000, so 12,345,678 ticks
        // become 12,340,000. TryParse returns this truncated value, never the original ticks.
        return when.AddTicks(-(when.Ticks % TimeSpan.TicksPerMillisecond));
    }
}

// The collision-safe create, copy and replace for settlement record files: an existing record is
// never overwritten by a new one, a taken name gets a numbered suffix instead.
public static class SettlementRecordFiles
{
    public const int MaximumSuffixedCopies = 1024;

    public static string WriteCreateNew(string folder, string requestedName, string content)
    {
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(requestedName))
        {
            return null;
        }
        Directory.CreateDirectory(folder);
        string requestedPath = Path.Combine(folder, requestedName);
        string candidate = requestedPath;
        // The requested name is tried first, then "-2", "-3" and so on. FileMode.CreateNew checks
        // and creates in one step, so a file created meanwhile is never overwritten. The filter
        // only swallows the error when the candidate exists; access or disk failures propagate to
        // the caller.
        for (int suffix = 2; suffix <= MaximumSuffixedCopies; suffix++)
        {
            try
            {
                using (var stream = new FileStream(candidate, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(content ?? string.Empty);
                }
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
                // Example: "x.json" becomes "x-2.json", then "x-3.json".
                candidate = SuffixedPath(requestedPath, suffix);
            }
        }
        throw new IOException("No free file name was left for a settlement record; existing records were not touched.");
    }

    public static void CopyCreateNew(string sourceFile, string targetPath)
    {
        string candidate = targetPath;
        int suffix = 2;
        // File.Copy without the overwrite flag throws if the target appears between this check and
        // the copy, so an existing file is still never replaced.
        while (File.Exists(candidate))
        {
            if (suffix > MaximumSuffixedCopies)
            {
                throw new IOException("No free file name was left to import a legacy record; the existing records were not touched.");
            }
            candidate = SuffixedPath(targetPath, suffix++);
        }
        File.Copy(sourceFile, candidate);
    }

    public static void ReplaceAtomically(string existingPath, string content)
    {
        // Refresh reads FileNotFoundException as the mirror having disappeared.
        if (string.IsNullOrEmpty(existingPath) || !File.Exists(existingPath))
        {
            throw new FileNotFoundException("The current settlement record is gone.", existingPath);
        }
        // The temporary file sits next to the record, so the move stays on the same volume.
        // Readers see the old or the new content, never a half-written record. A leftover ".tmp"
        // is simply overwritten next time.
        string temporaryPath = existingPath + ".tmp";
        File.WriteAllText(temporaryPath, content ?? string.Empty, new UTF8Encoding(false));
        File.Move(temporaryPath, existingPath, true);
    }

    public static string SuffixedPath(string basePath, int suffix)
    {
        string extension = Path.GetExtension(basePath);
        string stem = extension.Length == 0 ? basePath : basePath.Substring(0, basePath.Length - extension.Length);
        return stem + "-" + suffix.ToString(CultureInfo.InvariantCulture) + extension;
    }
}

// The optional second copy of the current settlement record: created at most once per screen
// within a small number of attempts, then kept up to date until the file disappears.
internal sealed class SettlementMirror
{
    internal const int MaximumAttempts = 3;

    private string _path;
    private int _attempts;
    private bool _gone;

    internal string Path => _path;
    internal bool HasCopy => !_gone && !string.IsNullOrEmpty(_path);
    internal bool CanRetry => !_gone && string.IsNullOrEmpty(_path) && _attempts < MaximumAttempts;

    internal void BeginScreen()
    {
        _path = null;
        _attempts = 0;
        _gone = false;
    }

    internal string Create(string archiveFolder, string mirrorFolder, string requestedName, string json, out string reason)
    {
        reason = string.Empty;
        // Marking the mirror gone keeps HasCopy and CanRetry false until BeginScreen, so no second
        // file is created in the record folder.
        if (SettlementArchiveLocation.SameFolder(archiveFolder, mirrorFolder))
        {
            _gone = true;
            reason = "the record folder and the copy folder are the same directory, so no second file was written";
            return null;
        }
        if (_attempts >= MaximumAttempts)
        {
            reason = "the " + MaximumAttempts + " attempts this screen is allowed have been spent";
            return null;
        }
        // The attempt is counted only after the same-folder and budget checks. A missing folder or
        // name still uses up an attempt.
        _attempts++;
        if (string.IsNullOrEmpty(mirrorFolder))
        {
            reason = "this mod's own folder could not be read, so the copy has no place to go";
            return null;
        }
        if (string.IsNullOrEmpty(requestedName))
        {
            reason = "the record has no file name to copy";
            return null;
        }
        try
        {
            string written = SettlementRecordFiles.WriteCreateNew(mirrorFolder, requestedName, json);
            if (string.IsNullOrEmpty(written))
            {
                reason = "the copy could not be written";
                return null;
            }
            _path = written;
            _gone = false;
            return written;
        }
        catch (Exception exception)
        {
            reason = "the copy could not be written: " + exception.Message;
            return null;
        }
    }

    internal bool Refresh(string json, out bool gone)
    {
        gone = false;
        if (string.IsNullOrEmpty(_path))
        {
            return false;
        }
        if (_gone)
        {
            gone = true;
            return false;
        }
        try
        {
            // A missing file ends refreshing for this screen. Other failures fall to the catch
            // below and keep the path, so the next Refresh tries again.
            if (!File.Exists(_path))
            {
                _gone = true;
                gone = true;
                return false;
            }
            SettlementRecordFiles.ReplaceAtomically(_path, json);
            return true;
        }
        catch (FileNotFoundException)
        {
            _gone = true;
            gone = true;
            return false;
        }
        catch
        {
            return false;
        }
    }
}

// Where the scoring file lives: the game's persistent-data location, with a legacy copy from the
// plugin folder imported once, and the plugin folder itself as the fallback.
public static class ScoringFileLocation
{
    public static ScoringFilePlan Resolve(string persistentDataPath, string pluginFolder)
    {
        string root = ResolveRoot(persistentDataPath, pluginFolder, out bool persistentUsed);
        string inUse = root == null ? null : Path.Combine(root, "CombatPanel-config", "scoring.json");
        string legacy = string.IsNullOrEmpty(pluginFolder) ? null : Path.Combine(pluginFolder, "CombatPanel-config", "scoring.json");
        // Without the persistent location, the file in use is the plugin-folder path itself, so
        // there is nothing to import.
        if (!persistentUsed)
        {
            return new ScoringFilePlan
            {
                Path = inUse,
                ImportedFromLegacy = false,
                Message = "[DIAG] scoring file: the persistent data path is unavailable on this machine, so the file falls back to the plugin folder: " + inUse + "."
            };
        }
        // An existing copy in the persistent location always wins over the legacy file.
        if (inUse != null && File.Exists(inUse))
        {
            return new ScoringFilePlan
            {
                Path = inUse,
                ImportedFromLegacy = false,
                Message = "[DIAG] scoring file: " + inUse + " (this is the player's own copy in the game's persistent-data location; a package install or update never replaces it)."
            };
        }
        // SameFile covers a persistent location that resolves to the plugin folder. Importing a
        // file onto itself would only add a "-2" copy.
        if (legacy == null || SameFile(inUse, legacy) || !File.Exists(legacy))
        {
            return new ScoringFilePlan
            {
                Path = inUse,
                ImportedFromLegacy = false,
                Message = "[DIAG] scoring file: no scoring file existed anywhere, so this build's shipped defaults are written once to the game's persistent-data location: " + inUse + " - a package install or update never replaces an existing file there."
            };
        }
        try
        {
            string folder = Path.GetDirectoryName(inUse);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // The target did not exist just above, so the copy normally lands on the exact name.
            SettlementRecordFiles.CopyCreateNew(legacy, inUse);
            return new ScoringFilePlan
            {
                Path = inUse,
                ImportedFromLegacy = true,
                Message = "[DIAG] scoring file: the plugin folder carried " + legacy + " and it was imported once into " + inUse + "; it is kept as the player's copy from now on - whatever it contained, the freshly extracted package default never replaces it."
            };
        }
        catch (Exception exception)
        {
            // On failure the legacy path stays in use, so the player's settings still apply.
            // Nothing records the attempt, so the next Resolve tries the import again.
            return new ScoringFilePlan
            {
                Path = legacy,
                ImportedFromLegacy = false,
                Message = "[DIAG] scoring file: the legacy copy at " + legacy + " could not be imported (" + exception.Message + ") and was left untouched; it is still the file in use - no defaults are written, and the import is retried on the next launch."
            };
        }
    }

    private static string ResolveRoot(string persistentDataPath, string pluginFolder, out bool persistentUsed)
    {
        persistentUsed = true;
        if (SettlementArchiveLocation.UsableDirectory(persistentDataPath))
        {
            // The path is trimmed before being resolved, so surrounding whitespace does not form
            // part of the folder name.
            return Path.GetFullPath(persistentDataPath.Trim());
        }
        persistentUsed = false;
        return !string.IsNullOrEmpty(pluginFolder) ? pluginFolder : null;
    }

    private static bool SameFile(string first, string second)
    {
        try
        {
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}

// The resolved scoring file for this session: `ImportedFromLegacy` records the one-off copy from an
// old plugin folder, and `Message` is the diagnostics line describing the choice.
public sealed class ScoringFilePlan
{
    public string Path;
    public bool ImportedFromLegacy;
    public string Message;
}

// Which squad peers this machine may send panel packets to: peers that proved they run this build
// by sending their own packet, allowlisted lookups, and - while broadcasting - a bounded probe of
// greetings per unknown peer. A peer heard speaking another protocol version is sent nothing.
public sealed class SquadCapability
{
    public const int MaxAllowlistEntries = 64;
    public const int MaxLookupDigits = 20;

    // Greetings an unknown peer may be sent per expedition while broadcasting.
    public const int ProbeBudget = 3;
    public const int LateProbeBudget = 1;

    public bool Broadcast { get; private set; }

    // Turning sharing off forgets every unproven peer's spent probes immediately. Proven and
    // allowlisted peers and the incompatibility verdict are untouched.
    public void SetBroadcast(bool broadcast)
    {
        // Only a true-to-false change clears anything; turning sharing on, or repeating the same
        // value, leaves every counter as it is.
        bool changed = Broadcast != broadcast;
        Broadcast = broadcast;
        if (broadcast || !changed)
        {
            return;
        }

        // The peers are collected first because a Dictionary cannot be modified while its keys are
        // enumerated.
        var spent = new List<ulong>();
        foreach (ulong peer in _probes.Keys)
        {
            if (!_evidence.TryGetValue(peer, out SquadEvidence evidence) || evidence == SquadEvidence.Nothing)
            {
                if (!_allowlist.Contains(peer)) // the allowlist is configuration, not a probe
                {
                    spent.Add(peer);
                }
            }
        }
        // A peer can hold only a late greeting, so this dictionary is scanned as well.
        foreach (ulong peer in _lateProbes.Keys)
        {
            if (!_evidence.TryGetValue(peer, out SquadEvidence evidence) || evidence == SquadEvidence.Nothing)
            {
                if (!_allowlist.Contains(peer) && !spent.Contains(peer))
                {
                    spent.Add(peer);
                }
            }
        }
        // Sent and delivered counters are dropped together, so delivered never ends up ahead of
        // sent.
        foreach (ulong peer in spent)
        {
            _probes.Remove(peer);
            _delivered.Remove(peer);
            _lateProbes.Remove(peer);
            _lateDelivered.Remove(peer);
        }
    }

    public int ProbesSent(ulong peer)
    {
        return peer != 0 && _probes.TryGetValue(peer, out int sent) ? sent : 0;
    }

    public int ProbesDelivered(ulong peer)
    {
        return peer != 0 && _delivered.TryGetValue(peer, out int delivered) ? delivered : 0;
    }

    // Records one greeting spent on `peer` and returns whether it was the last one the budget allows.
    public bool NoteProbeSent(ulong peer)
    {
        if (peer == 0)
        {
            return false;
        }
        _probes.TryGetValue(peer, out int sent);
        // Example with ProbeBudget 3: calls return false, false, true. Later calls return false
        // and leave the count at 3.
        if (sent >= ProbeBudget)
        {
            return false;
        }
        sent++;
        _probes[peer] = sent;
        return sent >= ProbeBudget;
    }

    // The dispatch gate: proven and allowlisted peers pass for every packet; otherwise only a
    // Hello may go out, and only against a probe that was recorded and not yet delivered.
    public SquadEvidence MayPutOnWire(ulong peer, SquadPacketKind kind)
    {
        return MayPutOnWire(peer, kind, out _);
    }

    public SquadEvidence MayPutOnWire(ulong peer, SquadPacketKind kind, out SquadEvidence why)
    {
        // EvidenceOf already yields Nothing for an incompatible peer. So a peer that was proven
        // and later refused skips the first branch and is stopped by the check below.
        why = EvidenceOf(peer);
        if (why == SquadEvidence.Proven || why == SquadEvidence.Allowlisted)
        {
            return why;
        }
        if (kind != SquadPacketKind.Hello)
        {
            return SquadEvidence.Nothing;
        }
        if (peer == 0 || !Broadcast || IsIncompatible(peer))
        {
            return SquadEvidence.Nothing;
        }
        // This has a side effect: each call that passes uses up one recorded greeting. Call it
        // once per Hello actually written. For example, with 2 sent and 1 delivered the call
        // passes and delivered becomes 2; the next call falls through to the late greeting.
        if (ProbesDelivered(peer) < ProbesSent(peer))
        {
            _delivered[peer] = ProbesDelivered(peer) + 1;
            why = SquadEvidence.Probe;
            return SquadEvidence.Probe;
        }
        // The one late greeting, if it was recorded and not yet delivered.
        if (LateProbesDelivered(peer) < LateProbesSent(peer))
        {
            _lateDelivered[peer] = LateProbesDelivered(peer) + 1;
            why = SquadEvidence.Probe;
            return SquadEvidence.Probe;
        }
        return SquadEvidence.Nothing;
    }

    public int LateProbesSent(ulong peer)
    {
        return peer != 0 && _lateProbes.TryGetValue(peer, out int sent) ? sent : 0;
    }

    public int LateProbesDelivered(ulong peer)
    {
        return peer != 0 && _lateDelivered.TryGetValue(peer, out int delivered) ? delivered : 0;
    }

    // Records the one late greeting for `peer`: true means the caller should write it now.
    public bool NoteLateProbe(ulong peer)
    {
        if (peer == 0 || !Broadcast || IsIncompatible(peer))
        {
            return false;
        }
        _lateProbes.TryGetValue(peer, out int sent);
        // At most one late greeting per peer until ResetProbes, Forget or SetBroadcast(false). It
        // does not require the regular budget to be spent.
        if (sent >= LateProbeBudget)
        {
            return false;
        }
        _lateProbes[peer] = sent + 1;
        return true;
    }

    // A new expedition has started: every probe budget is fresh.
    public void ResetProbes()
    {
        _probes.Clear();
        _delivered.Clear();
        _lateProbes.Clear();
        _lateDelivered.Clear();
    }

    public int Allowlisted => _allowlist.Count;

    public int Proven
    {
        get
        {
            int count = 0;
            foreach (SquadEvidence evidence in _evidence.Values)
            {
                // Only Proven is ever stored, so this counts proven peers, including any later
                // marked incompatible.
                if (evidence != SquadEvidence.Nothing)
                {
                    count++;
                }
            }
            return count;
        }
    }

    // Replaces the allowlist with the given lookups, skipping zero and keeping at most
    // MaxAllowlistEntries.
    public void SetAllowlist(IEnumerable<ulong> lookups)
    {
        _allowlist.Clear();
        if (lookups == null)
        {
            return;
        }
        foreach (ulong lookup in lookups)
        {
            if (lookup == 0)
            {
                continue;
            }
            // Skipped zeros do not count toward the limit, and HashSet ignores repeats, so this
            // caps distinct lookups.
            if (_allowlist.Count >= MaxAllowlistEntries)
            {
                return;
            }
            _allowlist.Add(lookup);
        }
    }

    // Parses a comma, semicolon or whitespace separated list of decimal lookups into `into`,
    // ignoring zero, duplicates and unparseable entries, and stopping after the first
    // MaxAllowlistEntries. Returns how many were taken.
    public static int ParseAllowlist(string text, List<ulong> into)
    {
        if (into == null)
        {
            return 0;
        }
        into.Clear();
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        int parsed = 0;
        int start = 0;
        for (int index = 0; index <= text.Length; index++)
        {
            // A virtual ',' one past the end flushes the last token, which has no separator after
            // it.
            char c = index == text.Length ? ',' : text[index];
            if (c != ',' && c != ';' && !char.IsWhiteSpace(c))
            {
                continue;
            }
            string token = text.Substring(start, index - start);
            start = index + 1;
            // Example: "12, 34;;12 x 56" yields 12, 34 and 56. Empty tokens between adjacent
            // separators, the repeated 12 and "x" are skipped, and skipped tokens do not count
            // toward the limit.
            if (token.Length == 0 || !TryParseLookup(token, out ulong lookup) || Contains(into, lookup))
            {
                continue;
            }
            if (into.Count >= MaxAllowlistEntries)
            {
                break;
            }
            into.Add(lookup);
            parsed++;
        }
        return parsed;
    }

    // At most MaxLookupDigits ASCII digits, parsed overflow-checked with the invariant culture.
    // Anything else names nobody.
    public static bool TryParseLookup(string text, out ulong lookup)
    {
        lookup = 0;
        // Twenty digits is the length of ulong's maximum, 18446744073709551615. Twenty-digit
        // values above it fail the overflow check below.
        if (string.IsNullOrEmpty(text) || text.Length > MaxLookupDigits)
        {
            return false;
        }
        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];
            // Only ASCII digits pass, so signs, spaces and other scripts' digits are rejected
            // before parsing.
            if (c < '0' || c > '9')
            {
                return false;
            }
        }
        if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out lookup))
        {
            return false; // overflow: 2^64 and beyond name nobody
        }
        return lookup != 0;
    }

    // Records a packet from `peer` as proof it runs this build. True the first time only.
    public bool NoteInbound(ulong peer)
    {
        if (peer == 0)
        {
            return false;
        }
        // The incompatibility verdict is not checked here. A refused peer can be recorded as
        // proven, but EvidenceOf still gives it Nothing.
        if (_evidence.TryGetValue(peer, out SquadEvidence current) && current != SquadEvidence.Nothing)
        {
            return false;
        }
        _evidence[peer] = SquadEvidence.Proven;
        return true;
    }

    // Records that `peer` speaks another protocol version. True on the first refusal of this peer.
    public bool NoteIncompatible(ulong peer)
    {
        // HashSet.Add returns false for a peer already refused, so only the first refusal reports
        // true.
        return peer != 0 && _incompatible.Add(peer);
    }

    public bool IsIncompatible(ulong peer)
    {
        return peer != 0 && _incompatible.Contains(peer);
    }

    // A peer left: its evidence, verdict and probes are gone.
    public void Forget(ulong peer)
    {
        if (peer != 0)
        {
            _evidence.Remove(peer);
            _incompatible.Remove(peer);
            _probes.Remove(peer);
            _delivered.Remove(peer);
            _lateProbes.Remove(peer);
            _lateDelivered.Remove(peer);
        }
    }

    // Clears all evidence, verdicts and probes; the allowlist and the mode keep their values.
    public void ResetEvidence()
    {
        _evidence.Clear();
        _incompatible.Clear();
        _probes.Clear();
        _delivered.Clear();
        _lateProbes.Clear();
        _lateDelivered.Clear();
    }

    public bool MaySend(ulong peer)
    {
        return MaySend(peer, out _);
    }

    public bool MaySend(ulong peer, out SquadEvidence why)
    {
        why = EvidenceOf(peer);
        return why != SquadEvidence.Nothing;
    }

    // Where `peer` currently stands, with the incompatibility verdict winning.
    public SquadEvidence EvidenceOf(ulong peer)
    {
        // The verdict overrides proof and the allowlist. Zero names nobody.
        if (peer == 0 || _incompatible.Contains(peer))
        {
            return SquadEvidence.Nothing;
        }
        if (_evidence.TryGetValue(peer, out SquadEvidence stored) && stored != SquadEvidence.Nothing)
        {
            return stored;
        }
        if (_allowlist.Contains(peer))
        {
            return SquadEvidence.Allowlisted;
        }
        // Broadcast mode: an unknown lookup gets the bounded probe, everyone else gets nothing.
        return Broadcast && ProbesSent(peer) < ProbeBudget ? SquadEvidence.Probe : SquadEvidence.Nothing;
    }

    // A sentence describing how the gate currently treats `peer`, for diagnostic lines.
    public string Describe(ulong peer)
    {
        if (peer == 0)
        {
            return "a lookup of zero names nobody";
        }
        if (IsIncompatible(peer))
        {
            return "it speaks another protocol version, so nothing is sent to it";
        }
        switch (EvidenceOf(peer))
        {
            case SquadEvidence.Allowlisted: return "it is named in this machine's AllowlistedPeers";
            case SquadEvidence.Proven: return "it proved it runs this build by sending this machine its own packet";
            case SquadEvidence.Probe: return "this machine shares with every player in its slot list, and this peer is still inside the bounded probe of " + ProbeBudget + " greeting(s)";
            default:
                // Reaching this branch with Broadcast on means the regular budget is spent, since
                // EvidenceOf returns Probe while it is not.
                return Broadcast && ProbesSent(peer) >= ProbeBudget
                    ? "the bounded probe of " + ProbeBudget + " greeting(s) for this peer is spent, so nothing more is sent"
                    + (LateProbesSent(peer) >= LateProbeBudget ? " - the late greeting for a host is spent as well -" : " except the one late greeting this machine reserves for this expedition's host")
                    + " until it answers, a new expedition starts or the seat changes hands"
                    : "there is no evidence it runs this build, so it is sent nothing";
        }
    }

    private static bool Contains(List<ulong> values, ulong lookup)
    {
        for (int index = 0; index < values.Count; index++)
        {
            if (values[index] == lookup)
            {
                return true;
            }
        }
        return false;
    }

    private readonly Dictionary<ulong, SquadEvidence> _evidence = new();

    // Bounded probing: `_probes` counts the greetings spent on a lookup (cap ProbeBudget),
    // `_delivered` counts the ones that passed the dispatch gate.
    // `_lateProbes`/`_lateDelivered` are the separate one-shot late greeting.
    private readonly Dictionary<ulong, int> _probes = new();
    private readonly Dictionary<ulong, int> _lateProbes = new();
    private readonly Dictionary<ulong, int> _lateDelivered = new();
    private readonly Dictionary<ulong, int> _delivered = new();
    private readonly HashSet<ulong> _allowlist = new();
    private readonly HashSet<ulong> _incompatible = new();
}

// The diagnostics clock for one level's lifetime: whether anyone answered us and whether anything
// was written, each reported once per level.
public sealed class LevelDiagnosticClock
{
    public const float NoInboundSeconds = 20f;

    public LevelPhase Phase { get; private set; }
    public bool InLevel => Phase == LevelPhase.InLevel;
    public bool Running => _since >= 0f;
    public bool NoInboundReported { get; private set; }
    public bool OutboundReported { get; private set; }

    public float Seconds(float now)
    {
        // NaN, the stopped value -1, and a clock reading before the anchor all give 0.
        return !float.IsFinite(_since) || _since < 0f || !float.IsFinite(now) || now < _since
            ? 0f
            : now - _since;
    }

    // Moves the clock to `phase`. True when a new level started, which also re-arms both reports.
    public bool Enter(LevelPhase phase, float now)
    {
        if (phase == Phase)
        {
            // Same-phase raise with an unanchored clock: anchor it.
            if (phase == LevelPhase.InLevel && float.IsNaN(_since) && float.IsFinite(now))
            {
                _since = now;
            }
            return false;
        }
        Phase = phase;
        if (phase != LevelPhase.InLevel)
        {
            // -1 means stopped. The reports are re-armed only on entering InLevel, so a phase
            // other than Outside still owes the outbound report if it was not written.
            _since = -1f;
            return false;
        }
        // NaN marks a level entered with an unusable time. Running stays false, and the next
        // same-phase Enter with a finite time anchors the clock.
        _since = float.IsFinite(now) ? now : float.NaN;
        NoInboundReported = false;
        OutboundReported = false;
        return true;
    }

    // True when the once-per-level outbound report is owed: outside a level it never is.
    public bool OutboundOwed => Phase != LevelPhase.Outside && !OutboundReported;

    public void OutboundWritten()
    {
        OutboundReported = true;
    }

    // True exactly once per level: inside a level for at least NoInboundSeconds, with at least one
    // human peer and none heard from.
    public bool NoInboundOwed(float now, int humanPeers, int heardPeers)
    {
        if (NoInboundReported || !InLevel || !float.IsFinite(_since) || _since < 0f)
        {
            return false;
        }
        // Example: entered at 100, with one human peer and none heard, this is owed at 120 or
        // later, and it returns true only once.
        if (humanPeers <= 0 || heardPeers > 0)
        {
            return false;
        }
        if (!float.IsFinite(now) || now < _since)
        {
            return false;
        }
        if (now - _since < NoInboundSeconds)
        {
            return false;
        }
        NoInboundReported = true;
        return true;
    }

    // Returning to the lobby: the next level starts with a fresh clock.
    public void Forget()
    {
        Phase = LevelPhase.Outside;
        _since = -1f;
        NoInboundReported = false;
        OutboundReported = false;
    }

    /// <summary>
    /// -1 means stopped, NaN means in a level but unanchored, and a finite non-negative value is
    /// the level's start time.
    /// </summary>
    private float _since = -1f;
}

// A view of a squad member: its platform lookup, its seat in the lobby's slot list, whether it is
// this machine, whether it is a bot, and whether it is the lobby's master player.
public readonly struct SquadPeer
{
    public readonly ulong Lookup;
    public readonly int Slot;
    public readonly bool IsLocal;
    public readonly bool IsBot;
    public readonly bool IsMaster;

    public SquadPeer(ulong lookup, int slot, bool isLocal, bool isBot, bool isMaster)
    {
        Lookup = lookup;
        Slot = slot;
        IsLocal = isLocal;
        IsBot = isBot;
        IsMaster = isMaster;
    }

    // A seat the sync travels to: not a bot and with a known lookup.
    public bool IsHuman => !IsBot && Lookup != 0;
}

// One thing the panel wants put on the wire; sending it is the caller's.
public readonly struct SquadSend
{
    public readonly SquadSendKind Kind;
    public readonly ulong Target;
    public readonly SyncSnapshot Snapshot;
    public readonly SyncProtocol.SupplyKinds Kinds;
    public readonly uint Generation;

    /// <summary>
    /// This constructor leaves Kinds at its default. OfSupplyKinds is the only way to set it, and
    /// it always uses SupplyRequest.
    /// </summary>
    public SquadSend(SquadSendKind kind, ulong target, in SyncSnapshot snapshot, uint generation)
    {
        Kind = kind;
        Target = target;
        Snapshot = snapshot;
        Kinds = default;
        Generation = generation;
    }

    private SquadSend(SquadSendKind kind, ulong target, in SyncSnapshot snapshot, in SyncProtocol.SupplyKinds kinds, uint generation)
    {
        Kind = kind;
        Target = target;
        Snapshot = snapshot;
        Kinds = kinds;
        Generation = generation;
    }

    // A supply request naming the demanded kinds, carrying no snapshot.
    public static SquadSend OfSupplyKinds(ulong target, in SyncProtocol.SupplyKinds kinds, uint generation)
    {
        // A supply request carries a default snapshot.
        return new SquadSend(SquadSendKind.SupplyRequest, target, default, kinds, generation);
    }
}

// The verdict on one squad packet: accepted or refused, why, who it came from, and both generations.
public readonly struct SquadDecision
{
    public readonly bool Accepted;
    public readonly string Reason;
    public readonly ulong Peer;
    public readonly uint PeerGeneration;
    public readonly uint LocalGeneration;

    public SquadDecision(bool accepted, string reason, ulong peer, uint peerGeneration, uint localGeneration)
    {
        Accepted = accepted;
        Reason = reason;
        Peer = peer;
        PeerGeneration = peerGeneration;
        LocalGeneration = localGeneration;
    }

    public string Line(string what)
    {
        return "[DIAG] squad sync " + what + ": " + (Accepted ? "accepted" : "refused")
            + "; peer=" + Peer + "; reason=" + Reason
            + "; peerGeneration=" + PeerGeneration + "; localGeneration=" + LocalGeneration + ";";
    }
}
