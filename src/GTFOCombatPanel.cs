/*
 * Builds a hand-written JSON results record from an impact board and report, and writes it next to
 * the plugin assembly once per result screen, rewriting that file in place when the board data
 * changes. Most of the types are small per-frame policies for the results overlay. They choose a
 * font scale from mouse-wheel input, decide whether a title or edge reading has held still long
 * enough, whether a client page has gone quiet with no footer, when retries are due, and when the
 * anchor has drifted far enough to place the board again. The gates take a frame number and treat
 * a repeated frame as the same sample. A frame lower than the last one resets them.
 */
using BepInEx;
using GameData;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Serializes one result screen to JSON with a StringBuilder rather than a serializer, so field
/// order and formatting are fixed by the code below.
/// </summary>
public static class ResultsLog
{
    /// <summary>
    /// Returns an empty string when the board or report is null or the report has no entries, and
    /// callers treat that as nothing to save. Entry i is read from board column i + 1, because
    /// column 0 holds the row labels. Row 0 of each column is the name cell, so label rows start at
    /// 1.
    /// </summary>
    public static string Build(
        bool succeeded,
        DateTime writtenAt,
        string version,
        ImpactBoardLayout board,
        ImpactReport report,
        ExpeditionMetadata metadata = default,
        uint run = 0u)
    {
        if (board == null || report == null || report.Entries.Count == 0) return string.Empty;

        StringBuilder json = new StringBuilder(4096);
        json.Append("{\n");
        json.Append("  \"mod\": \"CombatPanel\",\n");
        json.Append("  \"version\": \"").Append(Escape(version)).Append("\",\n");
        // Formatted with the invariant culture to whole seconds, so the text is the same on any
        // system locale.
        json.Append("  \"writtenAt\": \"").Append(writtenAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("\",\n");
        json.Append("  \"result\": \"").Append(succeeded ? "success" : "failure").Append("\",\n");
        json.Append("  \"run\": ").Append(run.ToString(CultureInfo.InvariantCulture)).Append(",\n");
        json.Append("  \"rundown\": \"").Append(Escape(metadata.Rundown)).Append("\",\n");
        json.Append("  \"levelName\": \"").Append(Escape(metadata.LevelName)).Append("\",\n");
        json.Append("  \"players\": [\n");
        for (int index = 0; index < report.Entries.Count; index++)
        {
            ImpactEntry entry = report.Entries[index];
            int column = index + 1;
            // Entries beyond the board's columns are dropped. For example, with 4 entries and
            // ColumnCount 3, only columns 1 and 2 are written and the loop stops at the third
            // entry.
            if (column >= board.ColumnCount) break;
            json.Append("    {\n");
            json.Append("      \"place\": ").Append(entry.Rank.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            json.Append("      \"name\": \"").Append(Escape(entry.Name)).Append("\",\n");
            json.Append("      \"score\": ").Append(Decimal(entry.Score)).Append(",\n");
            // The counters object is written only when the entry has input counters. It ends with
            // a comma because nameCell always follows.
            AppendCounters(json, entry.Input == null ? null : entry.Input.Counters);
            for (int row = 1; row < board.Rows; row++)
            {
                string label = Label(board, row);
                // Rows whose label cell is empty or unreadable are skipped. The label text itself
                // becomes the JSON key, so two rows with the same label write the same key twice.
                if (string.IsNullOrEmpty(label)) continue;
                json.Append("      \"").Append(Escape(label)).Append("\": \"").Append(Escape(board.Joined(row, column))).Append("\",\n");
            }
            // nameCell is the last property of every player object, which is why it carries no
            // trailing comma.
            json.Append("      \"nameCell\": \"").Append(Escape(board.Joined(0, column))).Append("\"\n");
            // Mirrors both ways the loop can end, so the final object has no trailing comma. With
            // 4 entries and ColumnCount 3, index 1 gives column 2, and 2 + 1 >= 3 marks it last
            // even though entries remain.
            bool last = index + 1 == report.Entries.Count || column + 1 >= board.ColumnCount;
            json.Append(last ? "    }\n" : "    },\n");
        }
        json.Append("  ]\n}\n");
        return json.ToString();
    }

    /// <summary>
    /// Writes the fixed set of counters. healthLost is last and has no comma, and the closing brace
    /// ends with a comma for the properties that follow.
    /// </summary>
    static void AppendCounters(StringBuilder text, ImpactCounters counters)
    {
        if (counters == null) return;
        text.Append("      \"counters\": {\n");
        text.Append("        \"sleepingMinorKills\": ").Append(Count(counters.SleepingMinorKills)).Append(",\n");
        text.Append("        \"sleepingEliteKills\": ").Append(Count(counters.SleepingEliteKills)).Append(",\n");
        text.Append("        \"sleepingBossKills\": ").Append(Count(counters.SleepingBossKills)).Append(",\n");
        text.Append("        \"sleepingMeleeKills\": ").Append(Count(counters.SleepingMeleeKills)).Append(",\n");
        text.Append("        \"sleepingScoutKills\": ").Append(Count(counters.SleepingScoutKills)).Append(",\n");
        text.Append("        \"unknownStateMinorKills\": ").Append(Count(counters.UnknownStateMinorKills)).Append(",\n");
        text.Append("        \"unknownStateEliteKills\": ").Append(Count(counters.UnknownStateEliteKills)).Append(",\n");
        text.Append("        \"unknownStateBossKills\": ").Append(Count(counters.UnknownStateBossKills)).Append(",\n");
        text.Append("        \"unknownStateMeleeKills\": ").Append(Count(counters.UnknownStateMeleeKills)).Append(",\n");
        text.Append("        \"unknownStateScoutKills\": ").Append(Count(counters.UnknownStateScoutKills)).Append(",\n");
        text.Append("        \"selfSupplyUses\": ").Append(Count(counters.SelfSupplyUses)).Append(",\n");
        text.Append("        \"selfAmmoUses\": ").Append(Count(counters.SelfAmmoUses)).Append(",\n");
        text.Append("        \"healthLost\": ").Append(Decimal(counters.HealthLost)).Append("\n");
        text.Append("      },\n");
    }

    /// <summary>
    /// Negative counts are written as 0, so -3 becomes "0".
    /// </summary>
    static string Count(long value)
    {
        return (value < 0L ? 0L : value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the first string of the column-0 cell in the row. A null or empty cell, or any
    /// exception from the board, yields an empty label, which makes Build skip the row.
    /// </summary>
    static string Label(ImpactBoardLayout board, int row)
    {
        try
        {
            string[] cell = board.Cell(row, 0);
            return cell == null || cell.Length == 0 ? string.Empty : cell[0];
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Always one decimal place with a dot separator, so 12.34 becomes "12.3" and 2.96 becomes
    /// "3.0". NaN and infinities become "0.0", which keeps the JSON valid.
    /// </summary>
    static string Decimal(double value)
    {
        return (double.IsFinite(value) ? value : 0d).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Escapes text for use inside a JSON string. Null or empty gives an empty string.
    /// </summary>
    static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        StringBuilder escaped = new StringBuilder(value.Length + 8);
        foreach (char character in value)
        {
            switch (character)
            {
                case '"':
                    escaped.Append("\\\"");
                    continue;
                case '\\':
                    escaped.Append("\\\\");
                    continue;
                case '\n':
                    escaped.Append("\\n");
                    continue;
                case '\r':
                    escaped.Append("\\r");
                    continue;
                case '\t':
                    escaped.Append("\\t");
                    continue;
            }
            if (character < ' ')
                escaped.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
            else
                escaped.Append(character);
        }
        return escaped.ToString();
    }
}

/// <summary>
/// Font-scale rules for the results board, kept separately for success and failure pages. Scales
/// run from 0.5 to 2 in steps of 0.1.
/// </summary>
public static class ResultsZoom
{
    /// <summary>
    /// Section and key names under which the two scales are stored in the configuration.
    /// </summary>
    public const string Section = "Results";
    public const string SuccessKey = "SuccessFontScale";
    public const string FailureKey = "FailureFontScale";
    public const float Default = 1f;
    public const float Minimum = 0.5f;
    public const float Maximum = 2f;
    public const float Step = 0.1f;
    public const float WheelDeadZone = 0.0001f;
    public const bool WheelUpIsNegative = true;
    /// <summary>
    /// Upper bound on how many sizes ScaleSize tries while shrinking to fit.
    /// </summary>
    public const int MaximumScaleSteps = 512;

    public static ResultPageKind Page(bool succeeded)
    {
        return succeeded ? ResultPageKind.Success : ResultPageKind.Failure;
    }

    public static string KeyFor(ResultPageKind page)
    {
        // Every page kind other than Success shares the failure key.
        return page != ResultPageKind.Success ? FailureKey : SuccessKey;
    }

    public static bool Accepts(float wheelDelta)
    {
        return float.IsFinite(wheelDelta) && Math.Abs(wheelDelta) > WheelDeadZone;
    }

    /// <summary>
    /// Wheel input at or inside the dead zone, or NaN, gives 0. A negative delta gives +1 (larger
    /// text) and a positive delta gives -1.
    /// </summary>
    public static int Direction(float wheelDelta)
    {
        if (!Accepts(wheelDelta)) return 0;
        return wheelDelta < 0f ? 1 : -1;
    }

    public static float Clamp(float scale)
    {
        // A non-finite stored scale falls back to the default of 1 rather than to a bound.
        if (!float.IsFinite(scale)) return Default;
        if (scale < Minimum) return Minimum;
        if (scale > Maximum) return Maximum;
        return scale;
    }

    /// <summary>
    /// Rounds to the nearest 0.1 step counted from the minimum. For example, 1.234 gives (1.234 -
    /// 0.5) / 0.1 = 7.34, which rounds to 7 steps, so 0.5 + 0.7 = 1.2. The final round to three
    /// decimals removes binary noise from steps * 0.1.
    /// </summary>
    public static float Snap(float scale)
    {
        double steps = Math.Round((Clamp(scale) - Minimum) / (double)Step, MidpointRounding.AwayFromZero);
        return Clamp((float)Math.Round(Minimum + steps * (double)Step, 3));
    }

    /// <summary>
    /// Without a usable wheel delta the current scale is only snapped. Otherwise it moves one step
    /// and is clamped, so 1.0 with a negative delta becomes 1.1, and 2.0 with a negative delta
    /// stays 2.0.
    /// </summary>
    public static float Next(float current, float wheelDelta)
    {
        int direction = Direction(wheelDelta);
        if (direction == 0) return Snap(current);
        return Snap(Clamp(current) + direction * Step);
    }

    public static int ScaleSize(int fittedPixels, float scale)
    {
        return ScaleSize(fittedPixels, scale, 0f, 0f, null);
    }

    /// <summary>
    /// Turns a fitted font size in pixels into the size to draw at the given scale. Sizes never go
    /// below 6. Without a measure callback and a finite, positive strip height and board width, the
    /// result never exceeds the fitted size: fitted 20 gives 10 at scale 0.5 but stays 20 at scale
    /// 1.5. With measurement, the scaled size may exceed the fitted one if it fits.
    /// </summary>
    public static int ScaleSize(int fittedPixels, float scale, float stripHeight, float boardWidth, Func<int, ResultTableSize> measure)
    {
        int fitted = fittedPixels < 1 ? 1 : fittedPixels;
        if (fitted < 6) fitted = 6;
        int scaled = (int)Math.Round((double)fitted * (double)Clamp(scale), MidpointRounding.AwayFromZero);
        if (scaled < 6) scaled = 6;
        bool canMeasure = measure != null &&
            float.IsFinite(stripHeight) && stripHeight > 0f &&
            float.IsFinite(boardWidth) && boardWidth > 0f;
        if (!canMeasure) return scaled <= fitted ? scaled : fitted;

        int size = scaled;
        int steps = 0;
        // Shrinks one pixel at a time from the scaled size until the measured table fits the strip
        // height and board width within half a pixel. It stops at 6 or after 512 tries, and then
        // returns the last size tried even if that size does not fit.
        while (size > 6 && steps++ < MaximumScaleSteps)
        {
            ResultTableSize measured;
            try
            {
                measured = measure(size);
            }
            catch
            {
                // A throwing measurement falls back to the unmeasured rule, the smaller of the
                // scaled and fitted sizes.
                return scaled > fitted ? fitted : scaled;
            }
            // An unusable measurement abandons scaling and returns the fitted size.
            if (!measured.Usable) return fitted;
            if (measured.Height <= stripHeight + 0.5f && measured.Width <= boardWidth + 0.5f) break;
            size--;
        }
        return size;
    }
}

/// <summary>
/// Limits how often board placement is retried after it lands on a fallback anchor. One recovery is
/// allowed.
/// </summary>
public static class ResultAnchorRecovery
{
    public const int MaximumRecoveries = 1;

    /// <summary>
    /// Retries only when the board went to the fallback, the real anchor can now be read, and the
    /// count is 0.
    /// </summary>
    public static bool ShouldRetry(int recoveries, bool placedOnFallback, bool anchorReadable)
    {
        return placedOnFallback && anchorReadable && recoveries >= 0 && recoveries < MaximumRecoveries;
    }

    public static int Record(int recoveries)
    {
        // A negative count is reset to 0 rather than incremented. Otherwise the count rises to the
        // limit and stays there, so 0 becomes 1 and 1 stays 1.
        if (recoveries < 0) return 0;
        return recoveries < MaximumRecoveries ? recoveries + 1 : recoveries;
    }

    /// <summary>
    /// Keeps the fallback position only before any recovery, and only while the strip is still
    /// unmeasured.
    /// </summary>
    public static bool LatchFallback(int recoveries, bool stripMeasured)
    {
        return !stripMeasured && recoveries == 0;
    }
}

/// <summary>
/// Tracks whether the failure sequence running on one native page has ended. State is keyed by page
/// and sequence pointers, so events from any other page or sequence are ignored.
/// </summary>
public sealed class FailureSequenceReadiness
{
    nint _page;
    nint _sequence;
    bool _finished;

    public nint Page => _page;
    public nint Sequence => _sequence;
    public bool Finished => _finished;

    /// <summary>
    /// Switching to a page clears any sequence and finished flag held for the previous page.
    /// </summary>
    public void BeginPage(nint page)
    {
        _page = page;
        _sequence = IntPtr.Zero;
        _finished = false;
    }

    public void Forget()
    {
        _page = _sequence = IntPtr.Zero;
        _finished = false;
    }

    public void BindSequence(nint page, nint sequence)
    {
        if (page == IntPtr.Zero || sequence == IntPtr.Zero) return;
        // A sequence started on a page this tracker has not begun yet starts that page.
        if (page != _page) BeginPage(page);
        // A restarted sequence replaces the one before it, and is unfinished until it ends.
        _sequence = sequence;
        _finished = false;
    }

    public void MarkFinished(nint page, nint sequence)
    {
        // Only the end of the sequence bound to this very page counts.
        if (page == IntPtr.Zero || page != _page || sequence == IntPtr.Zero || sequence != _sequence) return;
        _finished = true;
    }

    /// <summary>
    /// A zero pointer or any page other than the tracked one is never reported as finished.
    /// </summary>
    public bool IsFinished(nint page)
    {
        return page != IntPtr.Zero && page == _page && _finished;
    }
}

public static class FailureTitleAnchorPolicy
{
    /// <summary>
    /// Chooses where the failure title is anchored. A present, active mission-failed text wins for
    /// host and client alike. The layout left after the sequence is used only on a client, with the
    /// native lobby hidden, the mission text inactive but present and measured, and the failure
    /// sequence finished. Any other combination gives None.
    /// </summary>
    public static FailureTitleAnchorKind Select(
        bool client,
        bool nativeLobbyVisible,
        bool missionPresent,
        bool missionActive,
        bool missionTextPresent,
        bool missionGeometryMeasured,
        bool failureSequenceFinished)
    {
        if (missionPresent && missionActive && missionTextPresent)
            return FailureTitleAnchorKind.MissionFailed;
        if (client && !nativeLobbyVisible && !missionActive && missionPresent && missionTextPresent &&
            missionGeometryMeasured && failureSequenceFinished)
            return FailureTitleAnchorKind.MissionTitleLayoutAfterSequence;
        return FailureTitleAnchorKind.None;
    }
}

/// <summary>
/// Decides per frame whether the result title has settled. It settles when the title is active, at
/// least 0.99 opaque, and its edge is measured within 1 pixel of the previous frame's reading. It
/// also keeps the last measured edge, and its age in frames, as an anchor.
/// </summary>
public sealed class ResultTitleGate
{
    public const float OpaqueAlpha = 0.99f;
    public const float VisibleAlpha = 0.02f;
    public const float EdgeTolerance = 1f;
    public const int EdgeFrames = 2;

    int _edgeSteady;
    int _misses;
    int _opaque;
    int _syntheticFrame;
    bool _settled;
    int _sameFrameInvalidations;
    /// <summary>
    /// Edge read on the previous distinct frame. NaN means no reading to compare with.
    /// </summary>
    float _reading = float.NaN;
    float _anchor = float.NaN;
    /// <summary>
    /// Frames since the anchor edge was last measured, and -1 when there is none.
    /// </summary>
    int _anchorAge = -1;
    int _lastFrame = int.MinValue;

    public int Misses => _misses;
    public int OpaqueFrames => _opaque;
    public float Edge => _anchor;
    public int EdgeAge => _anchorAge;
    public int SameFrameInvalidations => _sameFrameInvalidations;

    /// <summary>
    /// For callers without a frame number, each call counts as a new frame from a private counter.
    /// </summary>
    public bool Observe(bool active, float alpha, bool measured, float edge)
    {
        return Observe(_syntheticFrame++, active, alpha, measured, edge);
    }

    public bool Observe(int frame, bool active, float alpha, bool measured, float edge)
    {
        // Alpha is clamped to 0..1. A non-finite alpha makes the title count as not visible.
        float clamped = float.IsFinite(alpha) ? Math.Min(1f, Math.Max(0f, alpha)) : float.NaN;
        bool visible = active && float.IsFinite(clamped) && clamped > VisibleAlpha;
        bool opaque = visible && clamped >= OpaqueAlpha;
        bool edgeMeasured = visible && measured && float.IsFinite(edge);

        // A second call in the same frame can only revoke the result. If the title is no longer
        // opaque and measured, or its edge moved more than 1 pixel from this frame's reading, the
        // streak is cleared. Otherwise the cached result stands.
        if (frame == _lastFrame)
        {
            if (!opaque || !edgeMeasured || (float.IsFinite(_reading) && Math.Abs(edge - _reading) > EdgeTolerance))
            {
                if (_sameFrameInvalidations < int.MaxValue) _sameFrameInvalidations++;
                _reading = float.NaN;
                _edgeSteady = 0;
                _opaque = 0;
                _settled = false;
            }
            return _settled;
        }

        // A lower frame number than before is taken as a new timeline, so all state is forgotten
        // first.
        if (_lastFrame != int.MinValue && frame < _lastFrame) Forget();
        _lastFrame = frame;

        // An inactive title drops the anchor as well as the streak, and counts as a miss.
        if (!active)
        {
            _reading = _anchor = float.NaN;
            _edgeSteady = 0;
            _opaque = 0;
            _settled = false;
            _anchorAge = -1;
            _misses++;
            return false;
        }

        _opaque = opaque ? _opaque + 1 : 0;
        // Needs a reading from the previous frame. Example: edge 100 on frame 10 gives a streak of
        // 0 and no settle, edge 100.5 on frame 11 gives a streak of 1 and a settle, and edge 104
        // on frame 12 restarts at 0.
        bool steady = edgeMeasured && float.IsFinite(_reading) && Math.Abs(edge - _reading) <= EdgeTolerance;
        _edgeSteady = edgeMeasured && steady ? _edgeSteady + 1 : 0;
        if (edgeMeasured)
        {
            _reading = edge;
            _anchor = edge;
            _anchorAge = 0;
        }
        else
        {
            _reading = float.NaN;
            if (_anchorAge >= 0) _anchorAge++;
        }

        _settled = opaque && edgeMeasured && _edgeSteady + 1 >= EdgeFrames;
        // Misses count frames since the title last settled.
        _misses = _settled ? 0 : _misses + 1;
        return _settled;
    }

    public void Forget()
    {
        _reading = _anchor = float.NaN;
        _edgeSteady = 0;
        _misses = 0;
        _anchorAge = -1;
        _opaque = 0;
        _lastFrame = int.MinValue;
        _syntheticFrame = 0;
        _settled = false;
        _sameFrameInvalidations = 0;
    }
}

/// <summary>
/// Settles an edge position once two consecutive usable readings on distinct frames lie within 1
/// pixel. Misses count consecutive unusable frames and reset on a usable one. Attempts count usable
/// frames until Forget.
/// </summary>
public sealed class ResultEdgeGate
{
    public const float Tolerance = 1f;
    public const int SettleFrames = 2;
    public const int SettleAttempts = 120;

    int _steady;
    int _attempts;
    int _misses;
    int _syntheticFrame;
    bool _settled;
    float _edge = float.NaN;
    int _lastFrame = int.MinValue;

    public float Edge => _edge;
    public int Misses => _misses;
    public int Attempts => _attempts;
    /// <summary>
    /// Gives up after 120 combined frames. For example, 100 unsettled usable frames followed by 20
    /// misses exhaust it.
    /// </summary>
    public bool Exhausted => _misses + _attempts >= SettleAttempts;

    public bool Observe(bool measured, float edge)
    {
        return Observe(_syntheticFrame++, measured, edge);
    }

    public bool Observe(int frame, bool measured, float edge)
    {
        bool usable = measured && float.IsFinite(edge);
        // A repeated frame can only invalidate a settled edge, never confirm a new one.
        if (frame == _lastFrame)
        {
            if (!usable || (float.IsFinite(_edge) && Math.Abs(edge - _edge) > Tolerance))
            {
                _steady = 0;
                _edge = float.NaN;
                _settled = false;
            }
            return _settled;
        }

        if (_lastFrame != int.MinValue && frame < _lastFrame) Forget();
        _lastFrame = frame;

        if (!usable)
        {
            _steady = 0;
            _edge = float.NaN;
            _settled = false;
            if (_misses < int.MaxValue) _misses++;
            return false;
        }

        _misses = 0;
        if (_attempts < int.MaxValue) _attempts++;
        bool steady = float.IsFinite(_edge) && Math.Abs(edge - _edge) <= Tolerance;
        _steady = steady ? _steady + 1 : 0;
        _edge = edge;
        // A single usable reading has a streak of 0, so it never settles alone with SettleFrames
        // at 2.
        _settled = _steady + 1 >= SettleFrames;
        return _settled;
    }

    public void Forget()
    {
        _edge = float.NaN;
        _steady = 0;
        _attempts = 0;
        _misses = 0;
        _lastFrame = int.MinValue;
        _syntheticFrame = 0;
        _settled = false;
    }
}

/// <summary>
/// Confirms on a client that the result page really has no footer. It needs 3 distinct consecutive
/// frames that are quiet.
/// </summary>
public sealed class ResultNoFooterGate
{
    public const int RequiredSamples = 3;

    int _samples;
    int _lastFrame = int.MinValue;

    public int Samples => _samples;
    public bool Ready => _samples >= RequiredSamples;

    public bool Observe(
        int frame,
        bool client,
        bool anchorSettled,
        bool nativeStateKnown,
        bool nativeFooterVisible,
        bool interactionScanComplete,
        int interactionCount,
        int unmeasurableCount = 0)
    {
        // Quiet needs a client, a settled anchor, a known native state with no visible footer, and
        // a finished interaction scan that found no interactions and no unmeasurable ones.
        bool quiet = client && anchorSettled && nativeStateKnown && !nativeFooterVisible &&
            interactionScanComplete && interactionCount == 0 && unmeasurableCount == 0;
        if (!quiet)
        {
            // Any non-quiet call clears the count and claims the frame, so a later quiet call in
            // that same frame returns not ready without counting. For example, quiet frames 5, 6
            // and 7 make it ready, and a noisy frame 8 starts over.
            Forget();
            _lastFrame = frame;
            return false;
        }

        // Repeated calls in one frame add no sample.
        if (frame == _lastFrame) return Ready;
        if (_lastFrame != int.MinValue && frame < _lastFrame) Forget();
        _lastFrame = frame;
        if (_samples < RequiredSamples) _samples++;
        return Ready;
    }

    public void Forget()
    {
        _samples = 0;
        _lastFrame = int.MinValue;
    }
}

public static class ResultNoFooterSafeArea
{
    /// <summary>
    /// Builds the area the board may use on a page without a footer. It runs from the measured top,
    /// floored at 0, down to the screen height less ResultsBounds.ScreenMargin, raised to
    /// lowerWallTop minus gap when a wall is given. For example, top 600 on a 1080 screen with a
    /// wall at 900 and gap 10 gives the smaller of that bottom and 890.
    /// </summary>
    public static bool TryResolve(float measuredTop, float screenHeight, out ResultsSafeArea area, float lowerWallTop = float.NaN, float gap = 0f)
    {
        area = default;
        if (!float.IsFinite(measuredTop) || !float.IsFinite(screenHeight) || screenHeight <= ResultsBounds.ScreenMargin) return false;
        // NaN means no lower wall. An infinite wall, or a gap that is non-finite or negative,
        // rejects the input.
        if (!float.IsNaN(lowerWallTop) && (!float.IsFinite(lowerWallTop) || !float.IsFinite(gap) || gap < 0f)) return false;

        float top = Math.Max(0f, measuredTop);
        float bottom = screenHeight - ResultsBounds.ScreenMargin;
        if (float.IsFinite(lowerWallTop)) bottom = Math.Min(bottom, lowerWallTop - gap);
        // Written so that NaN also fails; an empty or inverted area is refused.
        if (!(bottom > top)) return false;

        area = new ResultsSafeArea(top, bottom);
        return true;
    }
}

/// <summary>
/// Paces retries: every frame for the first 120 distinct frames, then once every 30 frames.
/// </summary>
public sealed class ResultRetryCadence
{
    public const int EveryFrameFrames = 120;
    public const int RetryEveryFrames = 30;

    int _waits;
    bool _lastDecision;
    int _lastSampleFrame = int.MinValue;
    int _lastObservedFrame = int.MinValue;

    public int Waits => _waits;
    public bool Throttled => _waits >= EveryFrameFrames;

    public bool Due(int frame)
    {
        // Repeated calls in one frame return that frame's decision.
        if (frame == _lastObservedFrame) return _lastDecision;
        // A lower frame number restarts the every-frame phase. The last decision is kept.
        if (_lastObservedFrame != int.MinValue && frame < _lastObservedFrame)
        {
            _waits = 0;
            _lastSampleFrame = int.MinValue;
        }
        _lastObservedFrame = frame;

        if (_waits < EveryFrameFrames)
        {
            _waits++;
            _lastSampleFrame = frame;
            return _lastDecision = true;
        }
        // Example: with the every-frame phase spent and the last sample at frame 200, frames 201
        // to 229 are not due and frame 230 is.
        if (_lastSampleFrame != int.MinValue && frame >= _lastSampleFrame && frame - _lastSampleFrame < RetryEveryFrames)
            return _lastDecision = false;

        if (_waits < int.MaxValue) _waits++;
        _lastSampleFrame = frame;
        return _lastDecision = true;
    }

    public void Forget()
    {
        _waits = 0;
        _lastSampleFrame = int.MinValue;
        _lastObservedFrame = int.MinValue;
        _lastDecision = false;
    }
}

/// <summary>
/// Watches the board's recorded anchor top and available room. A recovery is due when either has
/// moved by more than the larger of 12 pixels and 8% of its recorded value on 2 consecutive
/// distinct frames. At most 2 recoveries are allowed.
/// </summary>
public sealed class ResultAnchorDrift
{
    public const float MinimumPixels = 12f;
    public const float Share = 0.08f;
    public const int Frames = 2;
    public const int MaximumRecoveries = 2;

    int _frames;
    int _recoveries;
    int _syntheticFrame;
    float _top = float.NaN;
    float _room = float.NaN;
    int _lastFrame = int.MinValue;

    /// <summary>
    /// Stays false until a Record call with finite values and positive room.
    /// </summary>
    public bool Armed => float.IsFinite(_top) && float.IsFinite(_room);
    public int Recoveries => _recoveries;
    public bool Exhausted => _recoveries >= MaximumRecoveries;

    public void Record(float top, float room)
    {
        Record(_syntheticFrame++, top, room);
    }

    /// <summary>
    /// Invalid input leaves the previous record untouched. Recording claims the frame, so a Due
    /// call in the same frame returns false.
    /// </summary>
    public void Record(int frame, float top, float room)
    {
        if (!float.IsFinite(top) || !float.IsFinite(room) || !(room > 0f)) return;
        _top = top;
        _room = room;
        _frames = 0;
        _lastFrame = frame;
    }

    public void Forget()
    {
        _top = _room = float.NaN;
        _frames = 0;
        _recoveries = 0;
        _lastFrame = int.MinValue;
        _syntheticFrame = 0;
    }

    public bool Due(float top, float room)
    {
        return Due(_syntheticFrame++, top, room);
    }

    public bool Due(int frame, float top, float room)
    {
        if (frame == _lastFrame) return false;
        // A lower frame number forgets the record, which disarms the check until the next Record.
        if (_lastFrame != int.MinValue && frame < _lastFrame) Forget();
        _lastFrame = frame;
        if (!Armed) return false;
        // One frame back inside the threshold clears the streak.
        if (!Moved(top, _top) && !Moved(room, _room))
        {
            _frames = 0;
            return false;
        }
        // The streak is capped at Frames, so once due it stays due on every moved frame until
        // Spent or a new Record.
        if (_frames < Frames) _frames++;
        return _frames >= Frames && !Exhausted;
    }

    public void Spent()
    {
        if (_recoveries < MaximumRecoveries) _recoveries++;
        _frames = 0;
    }

    public static bool Moved(float now, float recorded)
    {
        // Example: recorded top 400 gives a threshold of max(12, 32) = 32, so a top of 440 counts
        // as moved and 430 does not. NaN on either side never counts.
        return float.IsFinite(now) && float.IsFinite(recorded) &&
            Math.Abs(now - recorded) > Math.Max(MinimumPixels, Math.Abs(recorded) * Share);
    }
}

/// <summary>
/// Writes one settlement file per result screen and run, then rewrites that same file when the JSON
/// changes. Outcomes are reported once through the plugin logger.
/// </summary>
internal static class ResultsSaver
{
    static string _directory;
    static string _lastPath;
    static DateTime _writtenAt;
    static bool _loggedDirectory;
    static bool _loggedFailure;
    static readonly SettlementArchive Archive = new SettlementArchive();

    /// <summary>
    /// Prefers the folder holding the plugin assembly, and otherwise a folder under the plugin
    /// path. A null result is not cached, so resolution is tried again on the next call.
    /// </summary>
    internal static string Directory
    {
        get
        {
            if (_directory != null) return _directory;
            string folder = null;
            try
            {
                string location = typeof(Plugin).Assembly.Location;
                if (!string.IsNullOrEmpty(location))
                {
                    string parent = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(parent) && System.IO.Directory.Exists(parent)) folder = parent;
                }
            }
            catch
            {
            }
            if (folder == null)
            {
                try
                {
                    folder = Path.Combine(Paths.PluginPath, "GTFOCombatPanel");
                }
                catch
                {
                    folder = null;
                }
            }
            _directory = folder;
            return _directory;
        }
    }

    internal static void Save(UnityEngine.Component page, bool succeeded, ImpactBoardLayout board, ImpactReport report, uint run)
    {
        try
        {
            if ((UnityEngine.Object)page == (UnityEngine.Object)null) return;
            bool fresh = Archive.ShouldWrite(page.Pointer, run);
            // A refresh reuses the first write's timestamp. The rebuilt JSON then differs only
            // where the board data changed.
            DateTime writtenAt = fresh ? DateTime.Now : _writtenAt;
            string json = ResultsLog.Build(succeeded, writtenAt, "1.19.19", board, report, CurrentMetadata(), run);
            // Empty JSON means Build had no board, report or entries, so nothing is written.
            if (json.Length == 0) return;

            if (fresh)
            {
                string folder = Directory;
                if (string.IsNullOrEmpty(folder))
                {
                    Warn("the mod's own folder could not be resolved, so the settlement file was not written");
                    return;
                }
                string resultsFolder = Path.Combine(folder, "CombatPanel-results");
                System.IO.Directory.CreateDirectory(resultsFolder);
                // File names carry the write time to the second.
                string fileName = $"CombatPanel-results-{writtenAt:yyyyMMdd-HHmmss}.json";
                string path = Path.Combine(resultsFolder, fileName);
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(path, json, new UTF8Encoding(false));
                _lastPath = path;
                _writtenAt = writtenAt;
                Archive.MarkWritten(page.Pointer, run, json);
                if (!_loggedDirectory)
                {
                    _loggedDirectory = true;
                    Plugin.Logger?.LogInfo($"[DIAG] settlement files are written next to this mod's DLL, in {folder}; one file per result screen, refreshed in place as accepted squad rows arrive.");
                }
                Plugin.Logger?.LogInfo($"[DIAG] settlement saved: {path} ({(succeeded ? "success" : "failure")}, {report.Entries.Count} players, run {run}).");
                return;
            }

            // Refreshes overwrite the remembered path and never create a new file. If that file
            // has gone, the refresh is skipped with a warning.
            if (!Archive.ShouldRefresh(page.Pointer, run, json)) return;
            if (string.IsNullOrEmpty(_lastPath) || !File.Exists(_lastPath))
            {
                Warn("the current settlement file could not be found for an in-place data refresh");
                return;
            }
            File.WriteAllText(_lastPath, json, new UTF8Encoding(false));
            Archive.MarkWritten(page.Pointer, run, json);
            Plugin.Logger?.LogInfo($"[DIAG] settlement refreshed: {_lastPath} ({report.Entries.Count} players, run {run}); newly accepted rows changed the board data.");
        }
        catch (Exception failure)
        {
            Warn("the settlement file could not be written: " + failure.Message);
        }
    }

    static ExpeditionMetadata CurrentMetadata()
    {
        try
        {
            // Any failure reading the active expedition gives default metadata.
            DescriptiveData descriptive = RundownManager.ActiveExpedition?.Descriptive;
            return ExpeditionMetadata.Create(RundownKey(), descriptive?.Prefix, descriptive?.PublicName);
        }
        catch
        {
            return default;
        }
    }

    static string RundownKey()
    {
        return RundownKeyResolver.Resolve(RundownManager.ActiveRundownKey, LocalRundownName);
    }

    /// <summary>
    /// Returns null when no rundown data block exists for the id.
    /// </summary>
    static string LocalRundownName(uint id)
    {
        if (!GameDataBlockBase<RundownDataBlock>.HasBlock(id)) return null;
        return GameDataBlockBase<RundownDataBlock>.GetBlockName(id);
    }

    static void Warn(string message)
    {
        // The flag is never cleared, so only the first warning in the process is logged.
        if (_loggedFailure) return;
        _loggedFailure = true;
        Plugin.Logger?.LogWarning("[DIAG] " + message + " (the panel itself is unaffected and keeps drawing).");
    }
}

public static class ResultVisibility
{
    /// <summary>
    /// The board shows only when all four switches are on.
    /// </summary>
    public static bool Shows(bool masterSwitch, bool overlaySwitch, bool boardSwitch, bool toggled)
    {
        return masterSwitch && overlaySwitch && boardSwitch && toggled;
    }

    /// <summary>
    /// Two native page pointers name the same page; a zero pointer names none.
    /// </summary>
    public static bool SamePage(nint held, nint current)
    {
        return held != IntPtr.Zero && held == current;
    }
}

public static class ResultPageRolePolicy
{
    public static ResultPageRole Of(bool isMaster)
    {
        return isMaster ? ResultPageRole.Host : ResultPageRole.Client;
    }

    /// <summary>
    /// A page whose role cannot be read is treated as a host page.
    /// </summary>
    public static ResultPageRole Unreadable => ResultPageRole.Host;

    public static bool IsClient(ResultPageRole role)
    {
        return role == ResultPageRole.Client;
    }

    public static string Name(ResultPageRole role)
    {
        return role == ResultPageRole.Client ? "client" : "host";
    }

    public static bool UsesNoFooterSafeArea(ResultPageRole role)
    {
        return role == ResultPageRole.Client;
    }

    /// <summary>
    /// Host pages only. The action floor must be positive, the strip must end more than half a
    /// pixel above it, and the band must reach it within half a pixel. For example, strip 80, floor
    /// 120 and band 119.6 qualify.
    /// </summary>
    public static bool UsesBandBelowActions(ResultPageRole role, float stripHeight, float floorHeight, float bandHeight)
    {
        return role == ResultPageRole.Host &&
            float.IsFinite(stripHeight) && float.IsFinite(floorHeight) && float.IsFinite(bandHeight) &&
            floorHeight > 0f &&
            stripHeight + 0.5f < floorHeight &&
            bandHeight + 0.5f >= floorHeight;
    }
}

public static class ResultBoardLatch
{
    /// <summary>
    /// A board counts as placed only once its fit is confirmed and both the grid and its content
    /// are ready.
    /// </summary>
    public static bool Placed(bool fitConfirmed, bool gridReady, bool contentReady)
    {
        return fitConfirmed && gridReady && contentReady;
    }

    public static bool HidesVanilla(bool placed)
    {
        return placed;
    }

    /// <summary>
    /// The board is attached again when it is not placed, or when it was built for the other
    /// outcome.
    /// </summary>
    public static bool NeedsAttach(bool placed, bool succeededMatches)
    {
        return !placed || !succeededMatches;
    }
}

/// <summary>
/// Records what was seen of one completion entry's name and icon. It counts as complete only when
/// both are present and drawn, and the icon is readable.
/// </summary>
public readonly struct CompletionEvidence
{
    public readonly bool NamePresent;
    public readonly bool NameDrawn;
    public readonly bool IconPresent;
    public readonly bool IconDrawn;
    public readonly bool IconReadable;

    public CompletionEvidence(bool namePresent, bool nameDrawn, bool iconPresent, bool iconDrawn, bool iconReadable)
    {
        NamePresent = namePresent;
        NameDrawn = nameDrawn;
        IconPresent = iconPresent;
        IconDrawn = iconDrawn;
        IconReadable = iconReadable;
    }

    public bool Complete => NamePresent && NameDrawn && IconPresent && IconDrawn && IconReadable;
}
