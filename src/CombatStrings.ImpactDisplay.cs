/*
 * Dash used wherever a cell or text has no value.
 */
namespace SelroTra.GTFOCombatPanel;

public static partial class CombatStrings
{
        public static string Placeholder => "—";
}
