/*
 * Turns one settlement's results into a hand-built, indented JSON string. The string holds header
 * fields, a settlement-wide spawn total, then one object per report entry. Each entry object
 * combines that entry's counters, the board's labelled rows for its column, and its slotted
 * weapons. Entries are matched to board columns by index, because column 0 holds the row labels.
 * Text passes through Escape and numbers use the invariant culture, so the output does not depend
 * on the machine's locale.
 */
using System;
using System.Globalization;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// Builds a compact per-settlement JSON diagnostic covering every player column
/// of the results board.
/// </summary>
public static class ResultsLog
{
    public static string Build(
        bool succeeded,
        DateTime writtenAt,
        string version,
        ImpactBoardLayout board,
        ImpactReport report,
        ExpeditionMetadata metadata = default,
        uint run = 0)
    {
        // A null board, a null report or a report with no entries returns an empty string, not a
        // JSON document with an empty players array.
        if (board == null || report == null || report.Entries.Count == 0)
            return string.Empty;

        // 4096 is only a starting capacity; the builder grows past it when a large board needs
        // more.
        StringBuilder text = new(4096);
        text.Append("{\n");
        text.Append("  \"mod\": \"CombatPanel\",\n");
        text.Append("  \"version\": \"").Append(Escape(version)).Append("\",\n");
        text.Append("  \"writtenAt\": \"")
            .Append(writtenAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            .Append("\",\n");
        text.Append("  \"result\": \"").Append(succeeded ? "success" : "failure").Append("\",\n");
        // The record's identity, so a line can be sorted into its run.
        text.Append("  \"run\": ").Append(run.ToString(CultureInfo.InvariantCulture)).Append(",\n");
        text.Append("  \"rundown\": \"").Append(Escape(metadata.Rundown)).Append("\",\n");
        text.Append("  \"levelName\": \"").Append(Escape(metadata.LevelName)).Append("\",\n");
        // The spawns object is written even when the settlement could not be read; its known flag
        // carries that distinction.
        AppendSpawns(text, report.Spawns);
        text.Append("  \"players\": [\n");

        for (int i = 0; i < report.Entries.Count; i++)
        {
            ImpactEntry entry = report.Entries[i];

            // Entry i is printed from board column i + 1. For example, with 4 entries and
            // ColumnCount 3, entries 0 and 1 use columns 1 and 2, and entry 2 would need column 3,
            // so the loop stops there.
            int column = i + 1;
            if (column >= board.ColumnCount)
                break;

            text.Append("    {\n");
            text.Append("      \"place\": ")
                .Append(entry.Rank.ToString(CultureInfo.InvariantCulture))
                .Append(",\n");
            text.Append("      \"name\": \"").Append(Escape(entry.Name)).Append("\",\n");
            text.Append("      \"score\": ").Append(Decimal(entry.Score)).Append(",\n");
            // The counters block is left out when the entry has no input or its input has no
            // counters.
            AppendCounters(text, entry.Input == null ? null : entry.Input.Counters);

            // Row 0 is the player-name header, printed separately below.
            for (int row = 1; row < board.Rows; row++)
            {
                // Each row's label becomes a JSON key whose value is this column's joined cell
                // text; rows with no readable label are skipped.
                string label = Label(board, row);
                if (string.IsNullOrEmpty(label))
                    continue;

                text.Append("      \"").Append(Escape(label)).Append("\": \"")
                    .Append(Escape(board.Joined(row, column))).Append("\",\n");
            }

            AppendSlotWeapons(text, entry.Input);

            // nameCell is the only field written without a trailing comma, so it must stay last
            // for the object to remain valid JSON.
            text.Append("      \"nameCell\": \"").Append(Escape(board.Joined(0, column))).Append("\"\n");
            // Only the object for the final report entry closes without a comma.
            text.Append(i + 1 == report.Entries.Count ? "    }\n" : "    },\n");
        }

        text.Append("  ]\n}\n");
        return text.ToString();
    }

    // Every kill bucket and self-healing count, as the whole integers the
    // settlement provided, with no tone thresholds applied: what was read.
    private static void AppendCounters(StringBuilder text, ImpactCounters counters)
    {
        if (counters == null)
            return;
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
        text.Append("        \"selfToolUses\": ").Append(Count(counters.SelfToolUses)).Append(",\n");
        text.Append("        \"selfMedicalUses\": ").Append(Count(counters.SelfMedicalUses)).Append(",\n");
        // Whether the ammo and tool split was genuine. When false the two
        // counts above are the one combined value; a reader that sums them cannot
        // tell unknown from none.
        text.Append("        \"selfSupplyKindsKnown\": ")
            .Append(counters.SelfSupplyKindsKnown ? "true" : "false").Append(",\n");
        text.Append("        \"selfMedicalKnown\": ")
            .Append(counters.SelfMedicalKnown ? "true" : "false").Append(",\n");
        // healthLost is the last counter and takes no comma, closing the counters object cleanly.
        text.Append("        \"healthLost\": ").Append(Decimal(counters.HealthLost)).Append("\n");
        text.Append("      },\n");
    }

    // One object per slotted weapon, with null where a source had nothing.
    private static void AppendSlotWeapons(StringBuilder text, ImpactInput input)
    {
        // The weapons array is left out entirely when there is no input or no slotted weapon.
        if (input == null || input.SlotWeapons == null || input.SlotWeapons.Count == 0)
            return;
        text.Append("      \"weapons\": [\n");
        for (int i = 0; i < input.SlotWeapons.Count; i++)
        {
            SlotWeapon w = input.SlotWeapons[i];
            text.Append("        { \"slot\": ").Append(w.Slot.ToString(CultureInfo.InvariantCulture));
            text.Append(", \"name\": \"").Append(Escape(w.Name)).Append('"');
            text.Append(", \"shown\": ").Append(w.Shown ? "true" : "false");
            text.Append(", \"damage\": ").Append(
                w.Damage.HasValue ? Decimal(w.Damage.Value) : "null");
            text.Append(", \"damageEstimated\": ").Append(
                w.DamageEstimated ? "true" : "false");
            // Shots, hits and weakspots go through the Count overloads, so negative values print
            // as 0.
            text.Append(", \"shots\": ").Append(Count(w.Shots));
            text.Append(", \"hits\": ").Append(Count(w.Hits));
            text.Append(", \"weakspots\": ").Append(Count(w.Weakspots));
            text.Append(", \"accuracyEstimated\": ").Append(
                w.AccuracyEstimated ? "true" : "false");
            text.Append(i + 1 == input.SlotWeapons.Count ? " }\n" : " },\n");
        }
        text.Append("      ],\n");
    }

    // Settlement totals recorded once per settlement, distinct from the
    // per-player counters above. The scope names which population this is;
    // `known` separates an observed zero from a settlement that could not be read.
    private static void AppendSpawns(StringBuilder text, SpawnTotal total)
    {
        text.Append("  \"").Append("spawns").Append("\": {\n");
        // created is null whenever total.Any is false, whatever Created holds.
        text.Append("    \"created\": ").Append(total.Any ? Count(total.Created) : "null").Append(",\n");
        text.Append("    \"scope\": \"").Append(SettlementSpawns.ScopeName(total.Scope)).Append("\",\n");
        text.Append("    \"known\": ").Append(total.Known ? "true" : "false").Append("\n");
        text.Append("  },\n");
    }

    // Invariant culture, so no culture-specific separators reach the log;
    // negative counts are clamped to zero.
    private static string Count(long value)
        => (value < 0 ? 0L : value).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing nullable count prints as JSON null; a present one is clamped and formatted like
    /// any other count.
    /// </summary>
    private static string Count(long? value)
        => value == null ? "null" : Count(value.Value);

    private static string Label(ImpactBoardLayout board, int row)
    {
        try
        {
            // The label is the first string of the row's column-0 cell. Any exception from Cell is
            // caught and treated as no label, so that row is skipped.
            string[] cell = board.Cell(row, 0);
            return cell == null || cell.Length == 0 ? string.Empty : cell[0];
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// NaN and infinities print as 0.0, since JSON has no literal for them. Other values are
    /// rounded to one decimal place, so 12.345 prints as 12.3.
    /// </summary>
    private static string Decimal(double value)
        => (double.IsFinite(value) ? value : 0.0).ToString("0.0", CultureInfo.InvariantCulture);

    private static string Escape(string value)
    {
        // A null or empty value gives an empty string, so the field renders as "" in the JSON.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // The extra capacity of 8 leaves room for a few escapes before the builder has to grow.
        StringBuilder escaped = new(value.Length + 8);
        foreach (char character in value)
        {
            switch (character)
            {
                case '"':
                    escaped.Append("\\\"");
                    break;
                case '\\':
                    escaped.Append("\\\\");
                    break;
                case '\n':
                    escaped.Append("\\n");
                    break;
                case '\r':
                    escaped.Append("\\r");
                    break;
                case '\t':
                    escaped.Append("\\t");
                    break;
                default:
                    if (character < ' ')
                        escaped.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        escaped.Append(character);
                    break;
            }
        }

        return escaped.ToString();
    }
}
