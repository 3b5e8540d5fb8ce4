/*
 * Small display helpers: the mark-count comparison that ToolScan uses, podium words for ranks one
 * to three, and the kill-tier labels.
 */
using System;
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

public static partial class CombatStrings
{
    /// <summary>
    /// Counts as the same when the text is equal, or when both parse as invariant integers with an
    /// equal non-negative value, so "05" matches "5"; differing text that does not parse counts as
    /// different.
    /// </summary>
    private static bool SameMarkCount(string totalMarks, string marks)
        => string.Equals(totalMarks, marks, StringComparison.Ordinal)
            || long.TryParse(totalMarks, NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)
            && long.TryParse(marks, NumberStyles.Integer, CultureInfo.InvariantCulture, out var first)
            && total == first && total >= 0;

    /// <summary>
    /// Any rank other than 1, 2 or 3 gives an empty word.
    /// </summary>
    public static string RankWord(int rank) => rank == 1 ? Pick("金", "gold")
        : rank == 2 ? Pick("银", "silver")
        : rank == 3 ? Pick("铜", "bronze")
        : string.Empty;

    /// <summary>
    /// Any tier other than Minor or Elite falls through to the boss label.
    /// </summary>
    public static string KillTierLabel(KillTier tier) => tier switch
    {
        KillTier.Minor => Pick("小怪", "minor"),
        KillTier.Elite => Pick("精英", "elite"),
        _ => Pick("BOSS", "boss"),
    };

    public static string KillRowLabel(KillTier tier) => tier switch
    {
        KillTier.Minor => Pick("小怪击杀", "Minor kills"),
        KillTier.Elite => Pick("精英击杀", "Elite kills"),
        _ => Pick("BOSS击杀", "Boss kills"),
    };

    public static string KillTierMark(KillTier tier) => KillTierLabel(tier);
}
