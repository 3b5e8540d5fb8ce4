using System;
using System.Globalization;
using GameData;
using SNetwork;

namespace SelroTra.GTFOCombatPanel;

/// Debrief export of the enemy spawns figure, one line per run.
public static class SettlementSpawns
{
    /// <summary>
    /// Key under which the spawns figure is exported.
    /// </summary>
    public const string JsonKey = "spawns";

    /// The last line written for this run; an unchanged line is not written again.
    private static string _written;

    /// <summary>
    /// The run that _written belongs to.
    /// </summary>
    private static uint _run;
    /// <summary>
    /// Tells "no run seen yet" apart from run 0, because _run is also 0 after Reset.
    /// </summary>
    private static bool _started;

    /// Forget the last write, so the next round starts without one.
    public static void Reset()
    {
        _written = null;
        _run = 0;
        _started = false;
    }

    /// The line for this run, or empty when the round's figure is unchanged since the last write.
    public static string Line(ImpactReport report, uint run)
    {
        if (report == null)
        {
            return string.Empty;
        }
        // The first call, or a call for a different run id, drops the remembered line, so a new
        // run always writes its line once even when the text matches the last run's.
        if (!_started || _run != run)
        {
            _written = null;
            _run = run;
            _started = true;
        }
        var line = Describe(report.Spawns);
        // Ordinal match on the whole text. A scope change alone, with the same count, still counts
        // as a change and is written.
        if (string.Equals(_written, line, StringComparison.Ordinal))
        {
            return string.Empty;
        }
        _written = line;
        return line;
    }

    /// The spawns line for a round: the created-enemy count together with its scope, in [DIAG] style.
    public static string Describe(SpawnTotal total)
    {
        switch (total.Scope)
        {
            case SpawnScope.Squad:
                return "[DIAG] settlement spawns: created=" + Count(total.Created) +
                       "; scope=squad; source=the round's own EnemyAgent.Setup edge, counted once per "
                       + "created instance (natural and command spawns alike), independent of kills, "
                       + "scans and who is still alive; this is the round's created-enemy figure, never "
                       + "a kill count and never a scan count.";
            case SpawnScope.Local:
                return "[DIAG] settlement spawns: created=" + Count(total.Created)
                       + "; scope=local; this machine is not the host that owned this round's level "
                       + "start - it joined late, loaded mid-round or its role moved - so the figure is "
                       + "this machine's own observation and never the squad's total; no number is "
                       + "guessed for the rest of the round.";
            default:
                // An unknown scope shows the placeholder, never 0, even when Created holds a
                // number.
                return "[DIAG] settlement spawns: created=" + Placeholder
                       + "; scope=unknown; this machine read no round start and observed no creation it "
                       + "can place in this round, so the figure is unknown rather than zero.";
        }
    }

    /// The created count, or the placeholder when there is none.
    public static string CountText(SpawnTotal total)
    {
        // Goes by Any, not by Scope, so a local figure with any count still prints its number.
        return total.Any ? Count(total.Created) : Placeholder;
    }

    /// The figure as the settlement shows it: the created count, scope-named.
    public static string Figure(SpawnTotal total)
    {
        switch (total.Scope)
        {
            case SpawnScope.Squad:
                return CombatStrings.SpawnFigureLabel + Count(total.Created);
            case SpawnScope.Local:
                return CombatStrings.SpawnFigureLabel + Count(total.Created) + CombatStrings.SpawnFigureLocal;
            default:
                return CombatStrings.SpawnFigureLabel + Placeholder + CombatStrings.SpawnFigureUnknown;
        }
    }

    public static string ScopeName(SpawnScope scope)
    {
        switch (scope)
        {
            case SpawnScope.Squad:
                return "squad";
            case SpawnScope.Local:
                return "local";
            default:
                return "unknown";
        }
    }

    private static string Placeholder => CombatStrings.Placeholder;

    private static string Count(long value)
    {
        // Negative counts print as "0", e.g. -3 gives "0". Invariant culture keeps digits free of
        // locale separators.
        return (value < 0 ? 0 : value).ToString(CultureInfo.InvariantCulture);
    }
}
