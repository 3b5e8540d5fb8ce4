using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel
{
    // What a result-panel row is, so the drawer can colour it without guessing from its index. Carrying the
    // kind in the plan is what lets two players share one weapon name: identity lives on the plan, where the
    // names are known, not in the text that gets displayed.
    public enum ResultRowKind { Header, Total, Weapon, Spacer }

    public readonly struct ResultRow
    {
        public readonly ResultRowKind Kind;
        public readonly string Label;
        public readonly int Squad; // -1 for the header and spacer rows
        public readonly int Weapon; // -1 for anything that is not a weapon row

        public ResultRow(ResultRowKind kind, string label, int squad, int weapon)
        {
            Kind = kind;
            Label = label ?? string.Empty;
            Squad = squad;
            Weapon = weapon;
        }
    }

    // The results panel's row list as pure data, so its shape is testable without the game assemblies: a
    // header, then for every player a summary row followed by that player's weapon rows, with a spacer
    // between players.
    public static class ResultLayout
    {
        // `weapons[squad]` is that slot's rows, in stat order; null or a short list adds no weapon rows
        // for that player.
        public static List<ResultRow> Plan(string header, IReadOnlyList<string> names,
                                           IReadOnlyList<IReadOnlyList<string>> weapons)
        {
            var rows = new List<ResultRow>() { new ResultRow(ResultRowKind.Header, header, -1, -1) };
            if (names == null)
            {
                return rows;
            }

            for (int squad = 0; squad < names.Count; squad++)
            {
                // Adding the spacer before each later player, not after each player, leaves no
                // trailing spacer.
                if (squad > 0)
                {
                    // Air above every player but the first.
                    rows.Add(new ResultRow(ResultRowKind.Spacer, string.Empty, -1, -1));
                }
                // The summary row always appears, even when the player has no weapon list.
                rows.Add(new ResultRow(ResultRowKind.Total, names[squad], squad, -1));

                // Missing or null weapon lists are tolerated so fewer lists than names still plan
                // every player.
                if (weapons != null && squad < weapons.Count && weapons[squad] != null)
                {
                    var list = weapons[squad];
                    for (int wi = 0; wi < list.Count; wi++)
                    {
                        // The weapon index is the row's position within that player's list, so
                        // equal names under different players stay distinct.
                        rows.Add(new ResultRow(ResultRowKind.Weapon, list[wi], squad, wi));
                    }
                }
            }

            return rows;
        }

        // One presentation for a weapon-owned row, shared by both result panels.
        public static string WeaponLabel(string name) => "· " + (name ?? string.Empty);
    }
}
