/*
 * Turns player statistics and names into display text for the panel. Names are cleaned by
 * FullPlayerName, which removes whole recognised TextMeshPro tags and control characters.
 * VisibleName also cuts off a trailing, clipped tag fragment, and TruncatePlayerName limits the
 * name to whole text elements. Each column produces one or more fields through Fields, and Value
 * joins them with Separator. Missing or unobserved data shows as "—", and estimated values get a
 * "~" prefix.
 */
using System;
using System.Globalization;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

public static class CombatStatsFormatter
{
    /// <summary>
    /// This sets the column order shown on the panel; Fields returns one array per column in this
    /// list.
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
    public const string Separator = " ";
    /// <summary>
    /// This byte limit is compared with the UTF-8 size of the raw name in VisibleName and caps the
    /// length of a dangling fragment.
    /// </summary>
    public const int NameCapacityBytes = 24;
    public static PanelTextRole TextRoleFor(PanelColumn column)
        => column == PanelColumn.PlayerName ? PanelTextRole.PlayerName : PanelTextRole.Neutral;

    /// <summary>
    /// Every column is reported as right-aligned, whatever is passed in.
    /// </summary>
    public static bool IsRightAligned(PanelColumn column) => true;

    // Rich-text tags recognised by TextMeshPro.
    private static readonly string[] RichTextTags =
    {
        "color", "b", "i", "u", "s", "smallcaps", "uppercase", "lowercase", "size",
        "sprite", "align", "indent", "line", "margin", "mark", "mspace", "pos",
        "space", "voffset", "cspace", "font", "gradient", "link", "material",
        "page", "br", "nobr", "style"
    };

    /// <summary>
    /// Takes the text between '&lt;' and '&gt;', drops a leading '/', and reads the leading run of
    /// letters, digits and '-'. It compares that run, lowercased, with the tag list. For example,
    /// "color=red" reads "color" and matches, "/b" reads "b" and matches, and " 5 " reads nothing
    /// and fails. Any body that starts with '#' counts as a colour tag.
    /// </summary>
    private static bool IsRichTextTag(string content)
    {
        string body = content[0] == '/' ? content.Substring(1) : content;
        // Colours may be hexadecimal (#RRGGBB) as well as named.
        if (body.Length > 0 && body[0] == '#') return true;
        int nameEnd = 0;
        while (nameEnd < body.Length && (char.IsLetterOrDigit(body[nameEnd]) || body[nameEnd] == '-'))
            nameEnd++;
        if (nameEnd == 0) return false;
        string name = body.Substring(0, nameEnd).ToLowerInvariant();
        foreach (var tag in RichTextTags)
            if (name == tag) return true;
        return false;
    }

    private static bool LooksLikeRichTextTag(string text, int start, out int end)
    {
        end = start;
        int close = text.IndexOf('>', start + 1);
        // A tag is accepted only if its '>' lies within 64 characters of the '<'. Inner text that
        // is empty or contains another '<' is rejected.
        if (close < 0 || close - start > 64) return false;
        string content = text.Substring(start + 1, close - start - 1);
        if (content.Length == 0 || content.IndexOf('<') >= 0) return false;
        if (!IsRichTextTag(content)) return false;
        end = close;
        return true;
    }

    /// <summary>
    /// Full player display name with rich-text tags and control characters stripped.
    /// </summary>
    public static string FullPlayerName(string name)
    {
        // For example, "<b>Al</b>" becomes "Al", while "x < 5 > y" stays as it is because " 5 " is
        // not a recognised tag.
        if (string.IsNullOrEmpty(name)) return string.Empty;
        StringBuilder sb = new(name.Length);
        for (int i = 0; i < name.Length; i++)
        {
            // An enclosed tag is consumed whole so a non-tag span (for example 'x < 5 > y') remains.
            if (name[i] == '<' && LooksLikeRichTextTag(name, i, out int tagEnd))
            {
                i = tagEnd; // for-loop increment moves past the closing '>'
                continue;
            }
            if (!char.IsControl(name[i])) sb.Append(name[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Stripped player name with a trailing, clipped rich-text tag fragment removed.
    /// </summary>
    public static string VisibleName(string name)
    {
        string stripped = FullPlayerName(name);
        if (string.IsNullOrEmpty(stripped)) return stripped;
        bool atCapacity = false;
        // The raw name, tags included, is measured. If it reaches 24 bytes it may have been
        // clipped, so a trailing '<' alone or an unmatched closing fragment is treated as cut off.
        // If encoding throws, the flag stays false.
        try { atCapacity = Encoding.UTF8.GetByteCount(name) >= NameCapacityBytes; } catch { }
        bool hadOpenTag = HasOpenTag(name);
        // The name is cut at the first '<' that starts a dangling fragment, and trailing spaces
        // are trimmed. For example, "Bob <col" becomes "Bob", because "col" is the start of
        // "color".
        for (int i = 0; i < stripped.Length; i++)
            if (stripped[i] == '<' && IsDanglingTagFragment(stripped, i, atCapacity, hadOpenTag))
                return stripped.Substring(0, i).TrimEnd();
        return stripped;
    }

    /// <summary>
    /// True when the text carries a recognised opening tag.
    /// </summary>
    private static bool HasOpenTag(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // The i + 2 bound ensures that at least one character and a '>' can follow the '<'.
        // Closing tags are skipped, so only an opening tag counts.
        for (int i = 0; i + 2 < name.Length; i++)
        {
            if (name[i] != '<' || name[i + 1] == '/') continue;
            if (!LooksLikeRichTextTag(name, i, out int end)) continue;
            if (IsRichTextTag(name.Substring(i + 1, name.IndexOf('>', i + 1) - i - 1))) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a '<' has no '>' after it and the rest of the text is the start of a tag.
    /// </summary>
    private static bool IsDanglingTagFragment(string text, int start, bool atCapacity, bool hadOpenTag)
    {
        if (text.IndexOf('>', start + 1) >= 0) return false;
        string body = text.Substring(start + 1);
        // A fragment that is longer than the capacity, or that contains another '<' or a space, is
        // treated as ordinary text.
        if (body.Length > NameCapacityBytes || body.IndexOf('<') >= 0 || body.IndexOf(' ') >= 0) return false;
        bool closing = body.Length > 0 && body[0] == '/';
        if (closing) body = body.Substring(1);
        // A clipped closing tag such as "</b" is removed only if the name was at capacity or
        // carried a recognised opening tag.
        if (closing && !atCapacity && !hadOpenTag) return false;

        if (body.Length == 0) return atCapacity || closing;
        if (body[0] == '#') return IsColourPrefix(body.Substring(1));
        int equals = body.IndexOf('=');
        string prefix = equals >= 0 ? body.Substring(0, equals) : body;
        // An opening prefix needs two characters, so "<s" is kept as text, while a closing prefix
        // needs only one, so "</s" can match "s". A prefix that any known tag starts with is
        // treated as a clipped tag.
        if (prefix.Length < (closing ? 1 : 2)) return false;
        foreach (var tag in RichTextTags)
            if (tag.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// True when the text consists only of hexadecimal digits.
    /// </summary>
    private static bool IsColourPrefix(string body)
    {
        // An empty rest, that is "<#" alone, counts as the start of a hex colour.
        if (body.Length == 0) return true;
        const string hex = "0123456789abcdefABCDEF";
        for (int i = 0; i < body.Length; i++)
            if (hex.IndexOf(body[i]) < 0)
                return false;
        return true;
    }

    public static string TruncatePlayerName(string name, int maximumTextElements = 6)
    {
        if (maximumTextElements <= 0) return string.Empty;
        string stripped = FullPlayerName(name);
        if (stripped.Length == 0) return string.Empty;
        // Counting text elements, not chars, means an emoji or a combined accent is never split.
        // With the default of 6, "Alexander" becomes "Alexan".
        StringInfo elements = new(stripped);
        return elements.SubstringByTextElements(0,
            Math.Min(elements.LengthInTextElements, maximumTextElements));
    }

    /// <summary>
    /// Negative, NaN and infinite amounts show as 0.0. Output uses the invariant culture with
    /// thousands separators, so 12345.67 becomes "12,345.7".
    /// </summary>
    public static string FormatDamage(double amount) =>
        (double.IsFinite(amount) && amount >= 0 ? amount : 0).ToString("#,0.0", CultureInfo.InvariantCulture);

    public static string DamageText(PlayerCombatStats stats, bool friendlyFire = false)
    {
        if (stats == null || !(friendlyFire ? stats.FriendlyFireObserved : stats.EnemyDamageObserved)) return "—";
        bool estimated = friendlyFire ? stats.FriendlyFireEstimated : stats.EnemyDamageEstimated;
        double amount = friendlyFire ? stats.FriendlyFireDamage : stats.EnemyDamage;
        return (estimated ? "~" : string.Empty) + FormatDamage(amount);
    }

    public static string FormatPercent(long numerator, long denominator)
    {
        if (denominator <= 0 || numerator < 0) return "—";
        // For example, 3 hits out of 8 shots gives "37.5%". A zero or negative denominator, or a
        // negative numerator, gives "—" instead.
        double percent = numerator * 100.0 / denominator;
        return double.IsFinite(percent) ? percent.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";
    }

    public static string FormatShare(PlayerCombatStats stats, double? squadDamage)
    {
        if (stats == null || !stats.EnemyDamageObserved) return "—";
        if (!squadDamage.HasValue || !double.IsFinite(squadDamage.Value) || squadDamage.Value <= 0) return "—";
        // For example, 250 of a squad total of 1000 gives "25.0%". The "~" appears if either the
        // player's damage or the squad total is estimated.
        double share = stats.EnemyDamage / squadDamage.Value * 100.0;
        if (!double.IsFinite(share) || share < 0) return "—";
        return (stats.EnemyDamageEstimated || stats.SquadDamageEstimated ? "~" : string.Empty) +
            share.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    private static string EstimateMark(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyEstimated) return string.Empty;
        return "~";
    }

    public static string AccuracyText(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyObserved) return "—";
        return EstimateMark(stats) + FormatPercent(stats.Hits, stats.ShotsFired);
    }

    public static string WeakspotText(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyObserved) return "—";
        // Weakspot accuracy is measured against hits, not shots fired.
        return EstimateMark(stats) + FormatPercent(stats.WeakspotHits, stats.Hits);
    }

    public static string[] Fields(PlayerCombatStats stats, PanelColumn column, double? squadDamage = null)
    {
        switch (column)
        {
            case PanelColumn.DamageAndShare:
                return new[] { DamageText(stats), FormatShare(stats, squadDamage) };
            case PanelColumn.FriendlyFire:
                return new[] { FriendlyFireText(stats) };
            case PanelColumn.Accuracy:
                return new[] { AccuracyText(stats) };
            case PanelColumn.WeakspotAccuracy:
                return new[] { WeakspotText(stats) };
            case PanelColumn.Projectiles:
                return ProjectileFields(stats);
            default:
                // PlayerName and any column not listed here give a single empty field. The name
                // itself comes from the name functions, not from this method.
                return new[] { string.Empty };
        }
    }

    public static string FriendlyFireText(PlayerCombatStats stats) => DamageText(stats, true);

    /// <summary>
    /// The fixed projectile grammar is shots, hits, then weakspots.
    /// </summary>
    public static string[] ProjectileFields(PlayerCombatStats stats)
    {
        if (stats == null || !stats.AccuracyObserved) return new[] { "—" };
        // Only the first field carries the "~" mark, so the three values read as one estimated
        // group once joined.
        return new[]
        {
            EstimateMark(stats) + stats.ShotsFired.ToString(CultureInfo.InvariantCulture),
            stats.Hits.ToString(CultureInfo.InvariantCulture),
            stats.WeakspotHits.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static string ProjectilesText(PlayerCombatStats stats)
    {
        return string.Join(Separator, ProjectileFields(stats));
    }

    public static string Value(PlayerCombatStats stats, PanelColumn column, double? squadDamage = null)
    {
        return column == PanelColumn.PlayerName ? string.Empty : string.Join(Separator, Fields(stats, column, squadDamage));
    }

    public static string Summary(PlayerCombatStats stats, double? squadDamage = null, bool includeShare = false)
    {
        // This builds four lines: damage (with the share only when includeShare is set), friendly
        // fire, accuracy with weakspot, and then the projectile counts.
        return CombatStrings.Damage + " " + DamageText(stats) +
            (includeShare ? " " + CombatStrings.Share + " " + FormatShare(stats, squadDamage) : string.Empty) +
            "\n" + CombatStrings.FriendlyFire + " " + DamageText(stats, true) +
            "\n" + CombatStrings.Accuracy + " " + AccuracyText(stats) +
            "  " + CombatStrings.Weakspot + " " + WeakspotText(stats) +
            "\n" + CombatStrings.Pellets + " " + ProjectilesText(stats);
    }
}
