using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public readonly struct ResultRow {
    public readonly ResultRowKind Kind;
    public readonly string Label;
    // Which player this row belongs to, and which weapon slot of that player. Both
    // are -1 where they would not mean anything, so a reader can tell a weapon row
    // from the name it is indented under without parsing the label itself.
    public readonly int Squad;
    public readonly int Weapon;

    public ResultRow(ResultRowKind kind, string label, int squad, int weapon) {
        Kind = kind;
        // A null label becomes empty, so readers never see null.
        Label = label ?? string.Empty;
        Squad = squad;
        Weapon = weapon;
    }
}

// The results page is one column. Each player is a block - a name followed by the
// weapons they carried - and a single blank line separates one block from the next
// so two adjacent players can never be read as one run of text.
public static class ResultLayout {
    // A header, then one block per player, with a blank row between blocks.
    public static List<ResultRow> Plan(string header, IReadOnlyList<string> names,
        IReadOnlyList<IReadOnlyList<string>> weapons) {
        List<ResultRow> rows = new() {
            new ResultRow(ResultRowKind.Header, header, -1, -1),
        };

        if (names is null) return rows;

        for (int player = 0; player < names.Count; player++) {
            // Spacers go only between blocks, never before the first player or after the last.
            if (player > 0)
                rows.Add(new ResultRow(ResultRowKind.Spacer, string.Empty, -1, -1));

            rows.Add(new ResultRow(ResultRowKind.Total, names[player], player, -1));
            // A player with no weapon list, or a null list, gets only the name row. Two players
            // with 2 and 1 weapons give 7 rows: header, name, weapon, weapon, spacer, name,
            // weapon.
            if (weapons is not null && player < weapons.Count &&
                    weapons[player] is not null) {
                IReadOnlyList<string> loadout = weapons[player];
                for (int slot = 0; slot < loadout.Count; slot++) {
                    rows.Add(new ResultRow(ResultRowKind.Weapon, loadout[slot],
                        player, slot));
                }
            }
        }

        return rows;
    }

    // Weapon rows are marked with a leading dot under the name above them.
    public static string WeaponLabel(string? name) => "· " + (name ?? string.Empty);
}
