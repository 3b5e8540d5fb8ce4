/*
 * Supplies every label, title, description and reason sentence of the combat panel in Chinese or
 * English. Pick chooses the language on each call from the static language setting, so any text
 * built after a language change comes out in the new language. Rating titles, rating descriptions
 * and reason sentences can each be replaced by authored overrides held in static dictionaries.
 * Each lookup checks the override first and falls back to the built-in text. Reason overrides are
 * templates whose {name} tokens Substitute fills with values the Reason methods have already
 * formatted. Multi-value cells are joined by Compound, and counts go through Count, which turns
 * negatives into zero.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SelroTra.GTFOCombatPanel;

public static class CombatStrings
{
    // Separator for merged table cells.
    public const string CellSeparator = " / ";
    /// <summary>
    /// IsPreviousDefaultReason and IsPreviousDefaultDescription compare text against these four
    /// strings. They differ from the sentences ReasonAllRound and DescriptionText now produce for
    /// AllRound.
    /// </summary>
    public const string PreviousReasonAllRoundZh = "综合评分全队第一，无单项领先";
    public const string PreviousReasonAllRoundEn = "top composite score, no single row led";
    public const string PreviousDescriptionAllRoundZh = "综合评分全队第一，各项没有单独领先。";
    public const string PreviousDescriptionAllRoundEn = "First on the composite score without leading a single row.";
    public const string Unknown = "?";

    /// <summary>
    /// Starts as "zh", and the Language setter passes every new value through Normalize, so this
    /// field only ever holds "zh" or "en".
    /// </summary>
    static string _language = "zh";

    // Authored overrides, keyed by rating.
    static readonly Dictionary<ImpactRating, string> CustomTitles = new();
    /// <summary>
    /// Authored descriptions are keyed independently of titles, so a rating can have an overridden
    /// description while keeping its default title, or the reverse.
    /// </summary>
    static readonly Dictionary<ImpactRating, string> CustomDescriptions = new();
    /// <summary>
    /// Authored reason templates. Unlike titles, an empty string here is a real entry: it makes the
    /// reason blank instead of falling back to the built-in sentence.
    /// </summary>
    static readonly Dictionary<ImpactRating, string> CustomReasons = new();

    // "zh" or "en"; anything unrecognized falls back to Chinese.
    public static string Language
    {
        get => _language;
        set => _language = Normalize(value);
    }

    public static bool English => _language == "en";

    /// <summary>
    /// Only the start of the trimmed, invariant-lowercased text matters. For example, " EN-us "
    /// gives "en" and "english" gives "en", while "fr", "" and null all give "zh".
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "zh";
        return value.Trim().ToLowerInvariant().StartsWith("en") ? "en" : "zh";
    }

    /// <summary>
    /// Both strings are built before the choice is made. Because this runs on every access,
    /// properties such as Damage follow Language changes without any cache.
    /// </summary>
    static string Pick(string chinese, string english) => _language == "en" ? english : chinese;

    /// <summary>
    /// Joins the sub-column names with a space. For example, DamageAndShare in English gives
    /// "Damage Share", and an unlisted column gives an empty string.
    /// </summary>
    public static string Header(PanelColumn column) => string.Join(" ", HeaderFields(column));

    /// <summary>
    /// Returns one entry per sub-column: DamageAndShare has two and Projectiles has three. An
    /// unlisted column returns a single empty string, not an empty array.
    /// </summary>
    public static string[] HeaderFields(PanelColumn column) => column switch
    {
        PanelColumn.PlayerName => new[] { Pick("玩家", "Player") },
        PanelColumn.DamageAndShare => new[] { Pick("伤害", "Damage"), Pick("占比", "Share") },
        PanelColumn.FriendlyFire => new[] { Pick("友伤", "FF") },
        PanelColumn.Accuracy => new[] { Pick("命中率", "Accuracy") },
        PanelColumn.WeakspotAccuracy => new[] { Pick("弱点率", "Weakspot") },
        PanelColumn.Projectiles => new[] { Pick("总弹丸", "Pellets"), Pick("命中", "Hit"), Pick("弱点", "Weak") },
        _ => new[] { string.Empty },
    };

    public static string Damage => Pick("伤害", "Damage");
    public static string Share => Pick("占比", "Share");
    public static string FriendlyFire => Pick("友伤", "Friendly fire");
    public static string Accuracy => Pick("命中率", "Accuracy");
    public static string Weakspot => Pick("弱点率", "Weakspot");
    /// <summary>
    /// The English text matches the header field, but the Chinese text here is shorter than the
    /// Projectiles header "总弹丸".
    /// </summary>
    public static string Pellets => Pick("弹丸", "Pellets");

    // Labels for the spawn figure.
    public static string SpawnFigureLabel => Pick("累计刷怪量：", "Spawned: ");
    public static string SpawnFigureLocal => Pick("（本机观测）", " (this machine)");
    public static string SpawnFigureUnknown => Pick("（未知）", " (unknown)");

    // Section headers.
    public static string TotalHeader => Pick("综合统计", "TOTAL");
    public static string WeaponsHeader => Pick("武器", "WEAPONS");
    public static string SquadHeader => Pick("玩家/综合", "Player/TOTAL");

    // Joins the non-null fields into one cell; a placeholder when none remain.
    public static string Compound(params string[] fields)
    {
        // A null or empty argument list yields the dash placeholder instead of an empty cell.
        if (fields is null || fields.Length == 0) return Placeholder;
        var kept = new List<string>(fields.Length);
        for (var i = 0; i < fields.Length; i++)
        {
            // Only null entries are dropped; empty strings are kept, so Compound("1", "", "3")
            // gives "1 /  / 3".
            if (fields[i] is not null) kept.Add(fields[i]);
        }
        // For example, Compound("1", null, "3") gives "1 / 3", and Compound(null, null) gives "—".
        return kept.Count == 0 ? Placeholder : string.Join(CellSeparator, kept);
    }

    /// <summary>
    /// Fourteen labels in a fixed order: eight summary rows, then three per-weapon rows for the
    /// primary and three for the secondary. A new array is built on each call, so a caller may
    /// change it freely.
    /// </summary>
    public static string[] ImpactRowLabels() => new[]
    {
        Pick("玩家", "Player"), Pick("综合评分", "Score"), Pick("评价", "Rating"), Pick("说明", "Reason"),
        Pick("主武器", "Primary"), Pick("副武器", "Secondary"), Pick("近战", "Melee"), Pick("工具", "Tool"),
        Pick("主武器 · 伤害 / 占比", "Primary · damage / share"),
        Pick("主武器 · 命中 / 弱命", "Primary · hit / weak"),
        Pick("主武器 · 弹丸", "Primary · pellets"),
        Pick("副武器 · 伤害 / 占比", "Secondary · damage / share"),
        Pick("副武器 · 命中 / 弱命", "Secondary · hit / weak"),
        Pick("副武器 · 弹丸", "Secondary · pellets"),
    };

    public static string ImpactMetricHeader => Pick("指标", "Metrics");

    /// <summary>
    /// SupplyEfficiency reuses SupplyRowLabel so this label and the supply row label stay the same
    /// text. An unlisted metric gives an empty string.
    /// </summary>
    public static string MetricLabel(ImpactMetric metric) => metric switch
    {
        ImpactMetric.TotalDamage => Pick("总伤害 / 占比", "Total damage / share"),
        ImpactMetric.Stagger => Pick("硬直阻止", "Stagger"),
        ImpactMetric.Kills => Pick("击杀", "Kills"),
        ImpactMetric.Revives => Pick("救援队友", "Revives"),
        ImpactMetric.WeakspotRate => Pick("弱点命中率", "Weakspot rate"),
        ImpactMetric.Accuracy => Pick("命中率", "Hit rate"),
        ImpactMetric.SupplyEfficiency => SupplyRowLabel,
        ImpactMetric.ToolEfficiency => Pick("工具效率", "Tool efficiency"),
        ImpactMetric.LoneSurvivor => Pick("单人存活", "Lone survivor"),
        ImpactMetric.Downs => Pick("阵亡 / 失血", "Downs / health lost"),
        ImpactMetric.FriendlyFire => Pick("友伤 / 致倒", "Friendly fire / downs"),
        ImpactMetric.MeleeKills => Pick("近战击杀 / 沉睡 / 伤害", "Melee kills / sleeping / damage"),
        ImpactMetric.ScoutKills => Pick("触手击杀 / 沉睡 / 伤害", "Scout kills / sleeping / damage"),
        _ => string.Empty,
    };

    // A blank title or description restores the default.
    public static void SetTitleOverride(ImpactRating rating, string? title, string? description)
    {
        // The title and description are handled independently. Passing a blank description with a
        // non-blank title stores the title and clears only the description.
        if (!string.IsNullOrWhiteSpace(title)) CustomTitles[rating] = title.Trim();
        else CustomTitles.Remove(rating);
        if (!string.IsNullOrWhiteSpace(description)) CustomDescriptions[rating] = description.Trim();
        else CustomDescriptions.Remove(rating);
    }

    /// <summary>
    /// Only the title and description overrides are cleared; reason templates stay until
    /// ClearReasonOverrides is called.
    /// </summary>
    public static void ResetTitleOverrides()
    {
        CustomTitles.Clear();
        CustomDescriptions.Clear();
    }

    /// <summary>
    /// Checks only for a title; a rating with just an authored description returns false.
    /// </summary>
    public static bool HasTitleOverride(ImpactRating rating) => CustomTitles.ContainsKey(rating);

    // The authored title for a rating, else the default in the current language.
    public static string Title(ImpactRating rating) =>
        CustomTitles.TryGetValue(rating, out var title) ? title : TitleText(rating, English);

    public static string TitleDescription(ImpactRating rating) =>
        CustomDescriptions.TryGetValue(rating, out var text) ? text : DescriptionText(rating, English);

    /// <summary>
    /// These pass false for english, so they always return the Chinese built-in text whatever
    /// Language is set to, and they ignore any override.
    /// </summary>
    public static string DefaultTitle(ImpactRating rating) => TitleText(rating, false);
    public static string DefaultTitleDescription(ImpactRating rating) => DescriptionText(rating, false);

    internal static bool IsPreviousDefaultReason(ImpactRating rating, string? text)
    {
        // Only AllRound has earlier default texts, so any other rating returns false without
        // looking at the text.
        if (rating != ImpactRating.AllRound || text is null) return false;
        // Surrounding whitespace is ignored, but the comparison is ordinal and exact, so any inner
        // change of spacing or punctuation makes it fail.
        var trimmed = text.Trim();
        return string.Equals(trimmed, PreviousReasonAllRoundZh, System.StringComparison.Ordinal)
            || string.Equals(trimmed, PreviousReasonAllRoundEn, System.StringComparison.Ordinal);
    }

    internal static bool IsPreviousDefaultDescription(ImpactRating rating, string? text)
    {
        if (rating != ImpactRating.AllRound || text is null) return false;
        var trimmed = text.Trim();
        return string.Equals(trimmed, PreviousDescriptionAllRoundZh, System.StringComparison.Ordinal)
            || string.Equals(trimmed, PreviousDescriptionAllRoundEn, System.StringComparison.Ordinal);
    }

    static string TitleText(ImpactRating rating, bool english) =>
        english ? TitleTextEnglish(rating) : TitleTextChinese(rating);

    /// <summary>
    /// Unavailable maps to the dash placeholder. Any rating not listed falls through to the same
    /// word as TeamPillar.
    /// </summary>
    static string TitleTextEnglish(ImpactRating rating) => rating switch
    {
        ImpactRating.TeamPillar => "Unremarkable",
        ImpactRating.ZeroScore => "Battlefield tourist",
        ImpactRating.Unavailable => Placeholder,
        ImpactRating.Damage => "Firepower core",
        ImpactRating.Stagger => "Interrupter",
        ImpactRating.MinorKills => "Sweeper",
        ImpactRating.EliteKills => "Giant hunter",
        ImpactRating.BossKills => "Dragonslayer",
        ImpactRating.Weakspot => "Weakspot adept",
        ImpactRating.Accuracy => "Dead eye",
        ImpactRating.Revives => "Lifesaver",
        ImpactRating.Supply => "Quartermaster",
        ImpactRating.Scan => "Scout",
        ImpactRating.LoneSurvivor => "Last stand",
        ImpactRating.Downs => "Frequent faller",
        ImpactRating.FriendlyFire => "Friendly-fire hazard",
        ImpactRating.MeleeKills => "Melee ace",
        ImpactRating.ScoutKills => "Scout hunter",
        ImpactRating.AllRound => "All-round anchor",
        _ => "Unremarkable",
    };

    /// <summary>
    /// Has the same cases as the English table, including the Unavailable placeholder and the
    /// TeamPillar fallback.
    /// </summary>
    static string TitleTextChinese(ImpactRating rating) => rating switch
    {
        ImpactRating.TeamPillar => "平平无奇",
        ImpactRating.ZeroScore => "战地游客",
        ImpactRating.Unavailable => Placeholder,
        ImpactRating.Damage => "火力核心",
        ImpactRating.Stagger => "寸止大师",
        ImpactRating.MinorKills => "清道夫",
        ImpactRating.EliteKills => "巨兽猎人",
        ImpactRating.BossKills => "屠龙者",
        ImpactRating.Weakspot => "弱点专精",
        ImpactRating.Accuracy => "弹无虚发",
        ImpactRating.Revives => "妙手回春",
        ImpactRating.Supply => "后勤大师",
        ImpactRating.Scan => "侦察之眼",
        ImpactRating.LoneSurvivor => "背水一战",
        ImpactRating.Downs => "仰卧起坐",
        ImpactRating.FriendlyFire => "敌我不分",
        ImpactRating.MeleeKills => "近战强袭",
        ImpactRating.ScoutKills => "触手猎手",
        ImpactRating.AllRound => "全能中坚",
        _ => "平平无奇",
    };

    /// <summary>
    /// The default branch returns the same sentence as TeamPillar, so an unlisted rating reads like
    /// a steady, unremarkable run.
    /// </summary>
    static string DescriptionText(ImpactRating rating, bool english)
    {
        switch (rating)
        {
            case ImpactRating.TeamPillar:
                return english
                    ? "No single lead this run; steady work."
                    : "本局没有单项领先，稳定完成本职。";
            case ImpactRating.ZeroScore:
                return english
                    ? "No scoring contribution this run."
                    : "本局没有任何计分贡献。";
            case ImpactRating.Unavailable:
                return english ? "This run's figures could not be read." : "本局数据不可用。";
            case ImpactRating.Damage:
                return english
                    ? "Highest total damage in the squad."
                    : "全队总伤害最高。";
            case ImpactRating.Stagger:
                return english
                    ? "Most enemy attacks interrupted."
                    : "打断敌人攻击次数最多。";
            case ImpactRating.MinorKills:
                return english
                    ? "Most minor kills in the squad."
                    : "小怪击杀数全队最高。";
            case ImpactRating.EliteKills:
                return english
                    ? "Most elite kills in the squad."
                    : "精英击杀数全队最高。";
            case ImpactRating.BossKills:
                return english
                    ? "Most boss kills in the squad."
                    : "BOSS 击杀数全队最高。";
            case ImpactRating.Weakspot:
                return english
                    ? "Highest weakspot share of the pellets that hit."
                    : "弱点命中占全部命中的比例最高。";
            case ImpactRating.Accuracy:
                return english
                    ? "Highest hit rate in the squad."
                    : "命中率全队最高。";
            case ImpactRating.Revives:
                return english
                    ? "Most teammates picked up."
                    : "救起队友次数最多。";
            case ImpactRating.Supply:
                return english
                    ? "Best resupply utilization in the squad."
                    : "补给利用率全队最高。";
            case ImpactRating.Scan:
                return english
                    ? "Most enemies first-marked by scanning."
                    : "扫描首次标记数全队最高。";
            case ImpactRating.LoneSurvivor:
                return english
                    ? "Last one standing more often than anyone."
                    : "独自存活次数全队最多。";
            case ImpactRating.Downs:
                return english
                    ? "Most downs in the squad: a penalty sentence, decided by penalty severity."
                    : "阵亡次数全队最多：负面称号，按惩罚严重度评选。";
            case ImpactRating.FriendlyFire:
                return english
                    ? "Worst friendly fire in the squad: a penalty sentence."
                    : "友伤与友伤致倒最严重：负面称号。";
            case ImpactRating.MeleeKills:
                return english
                    ? "Most melee kills; a sleeping kill counts double."
                    : "近战击杀数全队最高，沉睡击杀加倍计入。";
            case ImpactRating.ScoutKills:
                return english
                    ? "Most Scouts killed in the squad; a sleeping kill counts double."
                    : "触手击杀数全队最高，沉睡击杀加倍计入。";
            case ImpactRating.AllRound:
                return english
                    ? "Top overall composite score; no category title."
                    : "综合得分居首，未获单项称号。";
            default:
                return english
                    ? "No single lead this run; steady work."
                    : "本局没有单项领先，稳定完成本职。";
        }
    }

    // A null template removes the override; a blank one suppresses the reason.
    public static void SetReasonOverride(ImpactRating rating, string? template)
    {
        // Only null removes the entry. Both "" and "   " trim to "" and are stored, which
        // ReasonOverrideSuppressed then reports as suppressed.
        if (template is null) { CustomReasons.Remove(rating); return; }
        CustomReasons[rating] = template.Trim();
    }

    public static void ClearReasonOverrides() => CustomReasons.Clear();

    /// <summary>
    /// Also true for a suppressed entry, because a blank template is still a stored key.
    /// </summary>
    public static bool HasReasonOverride(ImpactRating rating) => CustomReasons.ContainsKey(rating);

    // An empty authored string means "show nothing".
    // A missing entry falls back to the built-in sentence.
    public static bool ReasonOverrideSuppressed(ImpactRating rating) =>
        CustomReasons.TryGetValue(rating, out var template) && string.IsNullOrEmpty(template);

    /// <summary>
    /// Tokens are {name} with an ordinal, case-sensitive name match, and the first tuple with a
    /// matching name wins. For example, "{damage} ({share})" with damage "1.2k" and share "30%"
    /// gives "1.2k (30%)".
    /// </summary>
    static string Substitute(string template, params (string Name, string Value)[] values)
    {
        // One pass, so a placeholder value containing another placeholder name
        // cannot be substituted twice.
        if (string.IsNullOrEmpty(template)) return template ?? string.Empty;
        // With no values, the template comes back unchanged, tokens included. This is why
        // ReasonNoScore and ReasonAllRound show any {name} in their templates literally.
        if (values is null || values.Length == 0) return template;

        var builder = new System.Text.StringBuilder(template.Length + 16);
        var index = 0;
        while (index < template.Length)
        {
            var open = template.IndexOf('{', index);
            // The closing brace is searched for after the opening one. In "{a{b}", the name
            // becomes "a{b", which matches nothing and is kept as written.
            var close = open < 0 ? -1 : template.IndexOf('}', open + 1);
            if (open < 0 || close < 0)
            {
                // A '{' with no later '}' is not a token, so the rest of the template is copied
                // unchanged.
                builder.Append(template, index, template.Length - index);
                break;
            }

            builder.Append(template, index, open - index);
            // "{}" gives an empty name, which only a tuple named "" would match.
            var name = template.Substring(open + 1, close - open - 1);
            string? replacement = null;
            for (var i = 0; i < values.Length; i++)
            {
                if (string.Equals(values[i].Name, name, System.StringComparison.Ordinal))
                {
                    replacement = values[i].Value;
                    break;
                }
            }
            if (replacement is not null) builder.Append(replacement);
            else builder.Append(template, open, close - open + 1); // keep tokens we don't know, so typos stay visible
            // Scanning resumes after the closing brace. This is how an inserted value is never
            // scanned again.
            index = close + 1;
        }

        return builder.ToString();
    }

    /// <summary>
    /// When no entry exists, template is left null despite the null-forgiving operator, so callers
    /// read it only on the true branch.
    /// </summary>
    static bool TryReason(ImpactRating rating, out string template) =>
        CustomReasons.TryGetValue(rating, out template!);

    // The formula reasons below are the fallback when no authored sentence
    // is configured.
    public static string ReasonNoScore => TryReason(ImpactRating.ZeroScore, out var template)
        ? Substitute(template)
        : Pick("本局没有任何计分贡献", "no scoring contribution this run");

    /// <summary>
    /// With no override, this gives the dash placeholder rather than a sentence.
    /// </summary>
    public static string ReasonUnavailable => TryReason(ImpactRating.Unavailable, out var template)
        ? Substitute(template)
        : Placeholder;

    /// <summary>
    /// The damage and share strings are inserted as given; only long counts pass through Count.
    /// </summary>
    public static string ReasonDamage(string damage, string share) => TryReason(ImpactRating.Damage, out var template)
        ? Substitute(template, ("damage", damage), ("share", share))
        : Pick($"伤害 {damage}，占全队 {share}", $"damage {damage}, {share} of the squad");

    /// <summary>
    /// Reads the TeamPillar template, which offers {damage} and {count}. A negative kill count
    /// shows as "0".
    /// </summary>
    public static string ReasonTeam(string damage, long kills) => TryReason(ImpactRating.TeamPillar, out var template)
        ? Substitute(template, ("damage", damage), ("count", Count(kills)))
        : Pick($"伤害 {damage}，击杀 {Count(kills)} 只", $"damage {damage}, {Count(kills)} kills");

    public static string ReasonStagger(long count) => TryReason(ImpactRating.Stagger, out var template)
        ? Substitute(template, ("count", Count(count)))
        : Pick($"打断敌人攻击 {Count(count)} 次", $"interrupted {Count(count)} attacks");

    public static string ReasonKills(KillTier tier, long count)
    {
        // An authored sentence for the tier's rating wins; otherwise the
        // built-in sentence for the tier.
        if (TryReason(ReasonRatingOf(tier), out var template))
        {
            // Every tier offers the same single {count} token. For example, Elite with 7 gives "7
            // elite kills" in English when no template is set.
            return Substitute(template, ("count", Count(count)));
        }

        // Any tier other than Minor or Elite uses the boss wording, which matches ReasonRatingOf
        // mapping it to BossKills.
        return tier switch
        {
            KillTier.Minor => Pick($"击杀小怪 {Count(count)} 只", $"{Count(count)} minor kills"),
            KillTier.Elite => Pick($"击杀精英 {Count(count)} 只", $"{Count(count)} elite kills"),
            _ => Pick($"击杀 BOSS {Count(count)} 只", $"{Count(count)} boss kills"),
        };
    }

    public static string ReasonRevives(long count) => TryReason(ImpactRating.Revives, out var template)
        ? Substitute(template, ("count", Count(count)))
        : Pick($"救起队友 {Count(count)} 次", $"picked up {Count(count)} teammates");

    /// <summary>
    /// The template tokens are {weakspots} and {hits}. For example, 12 and 40 give "12/40 weakspot
    /// pellets".
    /// </summary>
    public static string ReasonWeakspot(long weakspots, long hits) => TryReason(ImpactRating.Weakspot, out var template)
        ? Substitute(template, ("weakspots", Count(weakspots)), ("hits", Count(hits)))
        : Pick($"弱点命中 {Count(weakspots)}/{Count(hits)} 发", $"{Count(weakspots)}/{Count(hits)} weakspot pellets");

    public static string ReasonAccuracy(long hits, long shots) => TryReason(ImpactRating.Accuracy, out var template)
        ? Substitute(template, ("hits", Count(hits)), ("shots", Count(shots)))
        : Pick($"命中 {Count(hits)}/{Count(shots)} 发", $"{Count(hits)}/{Count(shots)} pellets on target");

    /// <summary>
    /// The efficiency value is already formatted text; uses is clamped by Count.
    /// </summary>
    public static string ReasonSupply(long uses, string efficiency) => TryReason(ImpactRating.Supply, out var template)
        ? Substitute(template, ("uses", Count(uses)), ("efficiency", efficiency))
        : Pick($"补给 {Count(uses)} 次，有效 {efficiency}", $"{Count(uses)} resupply uses, {efficiency} effective");

    public static string ReasonScan(long uses, long firstMarks) => TryReason(ImpactRating.Scan, out var template)
        ? Substitute(template, ("uses", Count(uses)), ("firstMarks", Count(firstMarks)))
        : Pick($"扫描 {Count(uses)} 次，首次标记 {Count(firstMarks)} 只", $"scanned {Count(uses)}x, first-marked {Count(firstMarks)} enemies");

    /// <summary>
    /// Shares the Scan template with ReasonScan but has no use count, so {uses} is filled with the
    /// dash. For example, "scanned {uses}x" becomes "scanned —x".
    /// </summary>
    public static string ReasonScanMarks(long firstMarks) => TryReason(ImpactRating.Scan, out var template)
        ? Substitute(template, ("uses", Placeholder), ("firstMarks", Count(firstMarks)))
        : Pick($"首次标记 {Count(firstMarks)} 只", $"first-marked {Count(firstMarks)} enemies");

    public static string ReasonLoneSurvivor(long count) => TryReason(ImpactRating.LoneSurvivor, out var template)
        ? Substitute(template, ("count", Count(count)))
        : Pick($"独自存活 {Count(count)} 次", $"last one standing {Count(count)}x");

    public static string ReasonDowns(long count) => TryReason(ImpactRating.Downs, out var template)
        ? Substitute(template, ("count", Count(count)))
        : Pick($"阵亡 {Count(count)} 次", $"downed {Count(count)}x");

    /// <summary>
    /// Uses {damage} as given and {deaths} as a clamped count.
    /// </summary>
    public static string ReasonFriendlyFire(string damage, long deaths) => TryReason(ImpactRating.FriendlyFire, out var template)
        ? Substitute(template, ("damage", damage), ("deaths", Count(deaths)))
        : Pick($"友伤 {damage}，致倒 {Count(deaths)} 次", $"friendly fire {damage}, downed teammates {Count(deaths)}x");

    public static string ReasonMeleeKills(long kills, string damage) => TryReason(ImpactRating.MeleeKills, out var template)
        ? Substitute(template, ("kills", Count(kills)), ("damage", damage))
        : Pick($"近战击杀 {Count(kills)} 次，伤害 {damage}", $"{Count(kills)} melee kills, damage {damage}");

    public static string ReasonScoutKills(long kills) => TryReason(ImpactRating.ScoutKills, out var template)
        ? Substitute(template, ("kills", Count(kills)))
        : Pick($"触手击杀 {Count(kills)} 只", $"{Count(kills)} Scouts killed");

    /// <summary>
    /// No values are passed, so a template for AllRound is used exactly as authored.
    /// </summary>
    public static string ReasonAllRound => TryReason(ImpactRating.AllRound, out var template)
        ? Substitute(template)
        : Pick("综合分居首，未获单项称号", "top overall; no category title");

    /// <summary>
    /// An unlisted tier maps to BossKills, in line with the boss fallback in ReasonKills and the
    /// tier labels.
    /// </summary>
    static ImpactRating ReasonRatingOf(KillTier tier) => tier switch
    {
        KillTier.Minor => ImpactRating.MinorKills,
        KillTier.Elite => ImpactRating.EliteKills,
        _ => ImpactRating.BossKills,
    };

    // Damage and downs share one cell; the header alone carries the name.
    public static string FriendlyFireCell(string damage, string deaths) => Compound(damage, deaths);
    /// <summary>
    /// Each field comes from Pick and is never null, so Compound keeps all three. The "~" goes in
    /// front of the whole cell. For example, ToolScan(true, "3", "5", "9") in English gives "~scan
    /// 3x / first 5 / cumulative 9".
    /// </summary>
    public static string ToolScan(bool estimated, string uses, string marks, string totalMarks) =>
        (estimated ? "~" : string.Empty) + Compound(Pick($"扫描 {uses} 次", $"scan {uses}x"), Pick($"首次 {marks} 只", $"first {marks}"), Pick($"累计 {totalMarks} 只", $"cumulative {totalMarks}"));
    /// <summary>
    /// Gives "scan —x / first — / cumulative —" in English.
    /// </summary>
    public static string ToolScanUnavailable => ToolScan(false, Placeholder, Placeholder, Placeholder);

    // Sentry-only facts, so its row does not carry Scan's first-mark count.
    public static string ToolSentry(string shots, string hits, string damage) =>
        Compound(Pick($"射击 {shots}", $"shots {shots}"), Pick($"命中 {hits}", $"hits {hits}"), Pick($"伤害 {damage}", $"damage {damage}"));
    /// <summary>
    /// The English text starts with a space so it can follow a weapon name directly. A negative
    /// count shows as "+0".
    /// </summary>
    public static string SlotOthers(int others) =>
        Pick($"（另有 {Count(others)} 把）", $" (+{Count(others)} more)");
    /// <summary>
    /// As with the other tool cells, the three values are already-formatted strings and are shown
    /// as given.
    /// </summary>
    public static string ToolMine(string deployed, string triggered, string damage) =>
        Compound(Pick($"部署 {deployed}", $"deployed {deployed}"), Pick($"触发 {triggered}", $"triggered {triggered}"), Pick($"伤害 {damage}", $"damage {damage}"));
    public static string ToolGlue(string shots, string hits, string glued) =>
        Compound(Pick($"射击 {shots}", $"shots {shots}"), Pick($"命中 {hits}", $"hits {hits}"), Pick($"胶住 {glued}", $"stuck {glued}"));
    // Efficiency first, then ammo, tool and medical uses; "?" where a kind
    // can't be told apart.
    public static string SupplyCell(
        string efficiency,
        long totalUses,
        long ammoUses,
        long toolUses,
        long medicalUses,
        bool kindsKnown,
        bool medicalKnown = true)
    {
        // Negative counts are treated as zero before any of the checks below.
        var total = totalUses > 0 ? totalUses : 0L;
        var ammo = ammoUses > 0 ? ammoUses : 0L;
        var tool = toolUses > 0 ? toolUses : 0L;
        var medical = medicalUses > 0 ? medicalUses : 0L;

        // When there are no uses at all, the cell shows only the efficiency text, with no count
        // fields.
        if (total == 0 && ammo == 0 && tool == 0 && medical == 0)
        {
            return efficiency;
        }

        // An exact split needs both the kindsKnown flag and the three kinds adding up to the
        // total. For example, total 5 with ammo 3, tool 1 and medical 1 gives "eff / 3 / 1 / 1".
        var classifiedExactly = kindsKnown && ammo + tool + medical == total;
        if (classifiedExactly)
        {
            return Compound(efficiency, Count(ammo), Count(tool), Count(medical));
        }

        // When ammo accounts for the whole total, the other kinds were zero.
        if (total - ammo == 0)
        {
            // This branch is also reached when kindsKnown is true but the kinds over-count. For
            // example, total 4 with ammo 4 gives "eff / 4 / 0 / 0", or "eff / 4 / 0 / ?" when
            // medicalKnown is false.
            return Compound(efficiency, Count(ammo), Count(0), medicalKnown ? Count(0) : "?");
        }

        // Only the ammo count is shown; the total itself never appears. For example, total 5 and
        // ammo 3 with unknown kinds gives "eff / 3 / ? / ?".
        return Compound(efficiency, Count(ammo), "?", "?");
    }
    /// <summary>
    /// The order of the label parts matches the four fields of SupplyCell.
    /// </summary>
    public static string SupplyRowLabel => Pick("补给效率 / 弹药包 / 工具包 / 血包", "Supply efficiency / ammo / tool / med");
    /// <summary>
    /// Matches the three fields of the two-count SupplyCell overload.
    /// </summary>
    public static string SupplyRowLabelLegacy => Pick("补给效率 / 本人 / 弹药", "Supply efficiency / self / ammo");
    // Legacy two-count form, kept for callers that only know the split count.
    public static string SupplyCell(string efficiency, long selfUses, long ammoUses) =>
        selfUses <= 0 && ammoUses <= 0
            ? efficiency
            : Compound(efficiency, Count(selfUses), Count(ammoUses));
    /// <summary>
    /// A non-finite health loss, or one that is not positive, leaves only the count. Otherwise the
    /// formatted loss is appended as a second field.
    /// </summary>
    public static string DownsCell(string count,double healthLost)=>!double.IsFinite(healthLost)||healthLost<=0d?count:Compound(count,
        CombatStatsFormatter.FormatDamage(healthLost));

    /// <summary>
    /// Invariant formatting gives plain digits with no grouping, whatever the culture. For example,
    /// 1200 gives "1200" and -3 gives "0".
    /// </summary>
    static string Count(long value) => (value > 0 ? value : 0L).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Both language forms start with a space so the mark can be appended directly to a name.
    /// </summary>
    public static string SupportMark => Pick(" 支援", " support");

    // Medal word for ranks 1 to 3; any other rank is blank.
    public static string RankWord(int rank) =>
        rank == 1 ? Pick("金", "gold")
        : rank == 2 ? Pick("银", "silver")
        : rank == 3 ? Pick("铜", "bronze")
        : string.Empty;

    // Short name of an enemy tier.
    public static string KillTierLabel(KillTier tier) => tier switch
    {
        KillTier.Minor => Pick("小怪", "minor"),
        KillTier.Elite => Pick("精英", "elite"),
        _ => Pick("BOSS", "boss"),
    };

    // Row label for a tier's kills.
    public static string KillRowLabel(KillTier tier) => tier switch
    {
        KillTier.Minor => Pick("小怪击杀", "Minor kills"),
        KillTier.Elite => Pick("精英击杀", "Elite kills"),
        _ => Pick("BOSS击杀", "Boss kills"),
    };

    // Alias of KillTierLabel.
    public static string KillTierMark(KillTier tier) => KillTierLabel(tier);

    /// <summary>
    /// The same dash fills empty Compound results, the Unavailable title and reason, and unknown
    /// scan use counts.
    /// </summary>
    public static string Placeholder => "—";
}
