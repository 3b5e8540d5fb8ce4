/*
 * Builds the localized compound cells for friendly fire, tool usage, supply and downs. Each method
 * passes already formatted pieces to Compound, so all of them share the " / " separator and the
 * placeholder rule. Counts passed as long are clamped to zero and printed with the invariant
 * culture.
 */
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

public static partial class CombatStrings
{
    public static string FriendlyFireCell(string damage, string deaths) => Compound(damage, deaths);

    /// <summary>
    /// A leading "~" marks an estimate. When SameMarkCount finds total and first marks equal, the
    /// cumulative part is dropped: uses "3", marks "5", total "5" gives "scan 3x / first 5", while
    /// a total of "7" appends " / cumulative 7".
    /// </summary>
    public static string ToolScan(bool estimated, string uses, string marks, string totalMarks)
        => $"{(estimated ? "~" : string.Empty)}{(SameMarkCount(totalMarks, marks) ? Compound(Pick($"扫描 {uses} 次", $"scan {uses}x"), Pick($"首次 {marks} 只", $"first {marks}")) : Compound(Pick($"扫描 {uses} 次", $"scan {uses}x"), Pick($"首次 {marks} 只", $"first {marks}"), Pick($"累计 {totalMarks} 只", $"cumulative {totalMarks}")))}";

    public static string ToolScanUnavailable => Pick("扫描 —", "Scan —");

    public static string ToolSentry(string shots, string hits, string damage) => Compound(Pick($"射击 {shots}", $"shots {shots}"), Pick($"命中 {hits}", $"hits {hits}"), Pick($"伤害 {damage}", $"damage {damage}"));
    public static string ToolMine(string deployed, string triggered, string damage) => Compound(Pick($"部署 {deployed}", $"deployed {deployed}"), Pick($"触发 {triggered}", $"triggered {triggered}"), Pick($"伤害 {damage}", $"damage {damage}"));
    public static string ToolGlue(string shots, string hits, string glued) => Compound(Pick($"射击 {shots}", $"shots {shots}"), Pick($"命中 {hits}", $"hits {hits}"), Pick($"胶住 {glued}", $"stuck {glued}"));

    /// <summary>
    /// When both use counts are zero or negative, only the efficiency string is shown, with no
    /// separators.
    /// </summary>
    public static string SupplyCell(string efficiency, long selfUses, long ammoUses) => selfUses > 0 || ammoUses > 0
        ? Compound(efficiency, Count(selfUses), Count(ammoUses))
        : efficiency;

    /// <summary>
    /// Health lost is appended only when it is finite and positive; NaN, infinity, zero or a
    /// negative value leave just the count.
    /// </summary>
    public static string DownsCell(string count, double healthLost)
        => double.IsFinite(healthLost) && healthLost > 0
            ? Compound(count, CombatStatsFormatter.FormatDamage(healthLost))
            : count;

    /// <summary>
    /// Negative values print as 0, so -2 becomes "0"; culture-neutral digits keep the output the
    /// same on every locale.
    /// </summary>
    private static string Count(long value) => (value < 0 ? 0 : value).ToString(CultureInfo.InvariantCulture);

    public static string SupportMark => Pick(" 支援", " support");
}
