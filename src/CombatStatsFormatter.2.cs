/*
 * Turns PlayerCombatStats into display text for the fixed panel columns and a multi-line summary.
 * Every value that was never observed shows an em dash. Estimated values get a "~" prefix. Numbers
 * are formatted with the invariant culture. Player names are cleaned by removing recognised
 * rich-text tags and control characters, then cut by text element so that no character sequence is
 * split.
 */
using System;
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

public static class CombatStatsFormatter
{
    public const string Separator = " ";
    /// <summary>
    /// Sets the display order of the panel columns. Value and Fields give each column its text.
    /// </summary>
    public static readonly PanelColumn[] Columns =
    {
        PanelColumn.PlayerName,
        PanelColumn.DamageAndShare,
        PanelColumn.FriendlyFire,
        PanelColumn.Accuracy,
        PanelColumn.WeakspotAccuracy,
        PanelColumn.Projectiles
    };

    /// <summary>Decides the text role of a column; the renderer never has to inspect data text.</summary>
    public static PanelTextRole TextRoleFor(PanelColumn column) =>
        column == PanelColumn.PlayerName
            ? PanelTextRole.PlayerName
            : PanelTextRole.Neutral;

    /// <summary>
    /// Every column, the player name column included, reports right alignment.
    /// </summary>
    public static bool IsRightAligned(PanelColumn column)
    {
        return true;
    }

    // Tag names recognized as rich-text markup; the tag token is compared in lower case.
    private static readonly string[] RichTextTags =
    {
        "color","b","i","u","s","smallcaps","uppercase","lowercase","size","sprite","align",
        "indent","line","margin","mark","mspace","pos","space","voffset","cspace","font",
        "gradient","link","material","page","br","nobr","style"
    };

    private static bool IsRichTextTag(string content)
    {
        // Check the tag token, not arbitrary trailing attribute text. This keeps the target
        // grammar broad while a bare spelling such as `<color` remains literal text.
        string body = content[0] == '/' ? content.Substring(1) : content;
        // After an optional leading slash, a '#' body such as "#f00" is accepted as a colour tag
        // without a name check.
        if (body.Length > 0 && body[0] == '#') return true;

        // Reads the leading run of letters, digits and hyphens. From "color=red" this gives
        // "color", and attribute text after it is ignored.
        int tagLength = 0;
        while (tagLength < body.Length &&
               (char.IsLetterOrDigit(body[tagLength]) || body[tagLength] == '-')) tagLength++;
        if (tagLength == 0) return false;

        string name = body.Substring(0, tagLength).ToLowerInvariant();
        foreach (string tag in RichTextTags)
            if (name == tag) return true;
        return false;
    }

    private static bool LooksLikeRichTextTag(string text, int start, out int end)
    {
        end = start;
        // The closing '>' must come within 64 characters of '<'. Otherwise the '<' stays as
        // literal text.
        int close = text.IndexOf('>', start + 1);
        if (close < 0 || close - start > 64) return false;
        string content = text.Substring(start + 1, close - start - 1);
        // Empty brackets and a second '<' inside the brackets make the text literal, so "<<b>"
        // keeps its first '<'.
        if (content.Length == 0 || content.IndexOf('<') >= 0) return false;
        if (!IsRichTextTag(content)) return false;
        end = close;
        return true;
    }

    /// <summary>
    /// Removes rich-text markup and control characters while preserving every remaining
    /// Unicode scalar value and authored white-space.
    /// </summary>
    public static string FullPlayerName(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;

        var builder = new System.Text.StringBuilder(name.Length);
        for (int i = 0; i < name.Length; i++)
        {
            if (name[i] == '<' && LooksLikeRichTextTag(name, i, out int end))
            {
                // Jumps to the '>' and the loop increment then steps past it. For example,
                // "<b>Ann</b>" becomes "Ann".
                i = end;
                continue;
            }

            // Surrogate halves are not control characters, so emoji and other non-BMP characters
            // survive.
            if (char.IsControl(name[i])) continue;
            builder.Append(name[i]);
        }
        return builder.ToString();
    }

    /// <summary>Returns up to the requested number of complete legible characters.</summary>
    public static string TruncatePlayerName(string name, int maximumTextElements = 6)
    {
        if (maximumTextElements <= 0) return string.Empty;
        string legible = FullPlayerName(name);
        if (legible.Length == 0) return string.Empty;

        // Counts grapheme-style text elements, so a combining sequence or a surrogate pair counts
        // as one element and is never cut in half.
        var info = new System.Globalization.StringInfo(legible);
        return info.SubstringByTextElements(
            0,
            Math.Min(info.LengthInTextElements, maximumTextElements));
    }

    public static string FormatDamage(double amount)
    {
        // NaN, infinity and negative values print as 0.0. For example, 12345.67 prints as
        // "12,345.7".
        double clamped = double.IsFinite(amount) && amount >= 0 ? amount : 0;
        return clamped.ToString("#,0.0", CultureInfo.InvariantCulture);
    }

    public static string DamageText(PlayerCombatStats stats, bool friendlyFire = false)
    {
        if (stats == null) return "—";
        bool observed = friendlyFire ? stats.FriendlyFireObserved : stats.EnemyDamageObserved;
        // The flags are read from the enemy or friendly-fire pair that was asked for, never mixed.
        if (!observed) return "—";
        bool estimated = friendlyFire ? stats.FriendlyFireEstimated : stats.EnemyDamageEstimated;
        double damage = friendlyFire ? stats.FriendlyFireDamage : stats.EnemyDamage;
        return (estimated ? "~" : string.Empty) + FormatDamage(damage);
    }

    public static string FormatPercent(long numerator, long denominator)
    {
        // A zero denominator gives an em dash, not 0%. For example, 3 of 8 gives "37.5%".
        if (denominator <= 0 || numerator < 0) return "—";
        double percent = numerator * 100.0 / denominator;
        if (!double.IsFinite(percent)) return "—";
        return percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    public static string FormatShare(PlayerCombatStats stats, double? squadDamage)
    {
        if (stats == null || !stats.EnemyDamageObserved) return "—";
        if (squadDamage == null || !double.IsFinite(squadDamage.Value) || squadDamage.Value <= 0) return "—";

        // 250 of a 1000 squad total gives "25.0%". It is marked "~" if either this player's damage
        // or the squad total is estimated.
        double percent = stats.EnemyDamage / squadDamage.Value * 100.0;
        if (!double.IsFinite(percent) || percent < 0) return "—";
        return (stats.EnemyDamageEstimated || stats.SquadDamageEstimated ? "~" : string.Empty) + percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    private static string EstimateMark(PlayerCombatStats stats) =>
        stats != null && stats.AccuracyEstimated ? "~" : string.Empty;

    public static string AccuracyText(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyObserved) return "—";
        return EstimateMark(stats) + FormatPercent(stats.Hits, stats.ShotsFired);
    }

    public static string WeakspotText(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyObserved) return "—";
        // Uses hits, not shots, as the denominator, so the figure is the weakspot rate among hits.
        return EstimateMark(stats) + FormatPercent(stats.WeakspotHits, stats.Hits);
    }

    public static string[] Fields(PlayerCombatStats stats, PanelColumn column, double? squadDamage = null)
    {
        switch (column)
        {
            case PanelColumn.DamageAndShare: return new[] { DamageText(stats), FormatShare(stats, squadDamage) };
            case PanelColumn.FriendlyFire:   return new[] { FriendlyFireText(stats) };
            case PanelColumn.Accuracy:       return new[] { AccuracyText(stats) };
            case PanelColumn.WeakspotAccuracy: return new[] { WeakspotText(stats) };
            case PanelColumn.Projectiles:    return ProjectileFields(stats);
            // Columns without values, including PlayerName, give a single empty field.
            default:                         return new[] { string.Empty };
        }
    }

    public static string FriendlyFireText(PlayerCombatStats stats) => DamageText(stats, true);

    public static string[] ProjectileFields(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyObserved) return new[] { "—" };
        string mark = EstimateMark(stats);
        // Gives shots, hits and weakspot hits. Only the first field carries the estimate mark.
        return new[] { mark + stats.ShotsFired.ToString(CultureInfo.InvariantCulture), stats.Hits.ToString(CultureInfo.InvariantCulture), stats.WeakspotHits.ToString(CultureInfo.InvariantCulture) };
    }
    public static string ProjectilesText(PlayerCombatStats stats) => string.Join(Separator, ProjectileFields(stats));

    public static string Value(PlayerCombatStats stats, PanelColumn column, double? squadDamage = null)
    {
        // The PlayerName column always returns empty text here.
        return column == PanelColumn.PlayerName ? string.Empty :
            string.Join(Separator, Fields(stats, column, squadDamage));
    }

    public static string Summary(PlayerCombatStats stats, double? squadDamage = null, bool includeShare = false)
    {
        // Labels come from CombatStrings, and the share part appears only when includeShare is
        // set.
        return CombatStrings.Damage + " " + DamageText(stats) +
               (includeShare ? " " + CombatStrings.Share + " " + FormatShare(stats, squadDamage) : string.Empty) +
               "\n" + CombatStrings.FriendlyFire + " " + DamageText(stats, true) +
               "\n" + CombatStrings.Accuracy + " " + AccuracyText(stats) +
               "  " + CombatStrings.Weakspot + " " + WeakspotText(stats) +
               "\n" + CombatStrings.Pellets + " " + ProjectilesText(stats);
    }
}
