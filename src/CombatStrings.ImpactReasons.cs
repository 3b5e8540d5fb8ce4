/*
 * Produces the one-line reason text for each impact rating. A user template stored in
 * CustomReasons is preferred; otherwise the method falls back to built-in Chinese or English
 * wording chosen by Pick. SetReasonOverride stores templates trimmed, TryReason looks them up, and
 * Substitute fills named {placeholders} with the call's values. Counts pass through Count first,
 * so negative counts appear as 0. Kill reasons first map the KillTier to its own rating. An
 * override stored as an empty string yields empty text, which ReasonOverrideSuppressed reports.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

public static partial class CombatStrings
{
    /// <summary>
    /// A null template removes the override. An empty or whitespace template is kept as "" after
    /// trimming, which suppresses the reason instead of restoring the default.
    /// </summary>
    public static void SetReasonOverride(ImpactRating rating, string? template)
    {
        if (template is null)
        {
            CustomReasons.Remove(rating);
            return;
        }
        CustomReasons[rating] = template.Trim();
    }

    public static void ClearReasonOverrides() => CustomReasons.Clear();

    public static bool HasReasonOverride(ImpactRating rating) => CustomReasons.ContainsKey(rating);

    /// <summary>
    /// True only when an override exists and is empty; a rating with no entry is not suppressed.
    /// </summary>
    public static bool ReasonOverrideSuppressed(ImpactRating rating)
        => CustomReasons.TryGetValue(rating, out var template) && string.IsNullOrEmpty(template);

    // 只替换模板里出现过的已知占位符，并处理同一话术内的重复占位符；未知占位符原样保留。
    private static string Substitute(string template, params (string Name, string Value)[] values)
    {
        // A null or empty template, or no values, returns the template unchanged (null becomes
        // empty), so placeholders such as "{count}" then stay as literal text.
        if (template is not { Length: > 0 } || values is null || values.Length == 0)
        {
            return template ?? string.Empty;
        }

        var built = new StringBuilder(template.Length + 16);
        var index = 0;
        while (index < template.Length)
        {
            // Finds the next "{" and then the first "}" after it; without a complete pair, the
            // rest of the template is copied verbatim.
            var open = template.IndexOf('{', index);
            var close = open < 0 ? -1 : template.IndexOf('}', open + 1);
            if (open < 0 || close < 0)
            {
                built.Append(template, index, template.Length - index);
                break;
            }

            // Text before the brace is copied as is, so "dealt {damage} ({share})" with damage
            // "1.2k" and share "40%" becomes "dealt 1.2k (40%)".
            built.Append(template, index, open - index);
            // The key is the raw text between the braces, matched ordinally and case-sensitively;
            // the first tuple with that name wins.
            var key = template.Substring(open + 1, close - open - 1);
            string? value = null;
            for (var i = 0; i < values.Length; i++)
            {
                if (string.Equals(values[i].Name, key, StringComparison.Ordinal))
                {
                    value = values[i].Value;
                    break;
                }
            }
            if (value is not null)
            {
                built.Append(value);
            }
            else
            {
                // Unknown keys are copied back with their braces, so "{foo}" stays "{foo}".
                built.Append(template, open, close - open + 1);
            }
            // Resumes after the closing brace, so a substituted value is never rescanned for
            // placeholders of its own.
            index = close + 1;
        }
        return built.ToString();
    }

    /// <summary>
    /// On a miss the out value is null despite its type; every caller reads it only in the true
    /// branch.
    /// </summary>
    private static bool TryReason(ImpactRating rating, out string template)
        => CustomReasons.TryGetValue(rating, out template!);

    /// <summary>
    /// The no-score, unavailable and all-round templates get no values, so Substitute returns them
    /// verbatim.
    /// </summary>
    public static string ReasonNoScore => TryReason(ImpactRating.ZeroScore, out var zeroScore)
        ? Substitute(zeroScore)
        : Pick("本局没有任何计分贡献", "no scoring contribution this run");

    public static string ReasonUnavailable => TryReason(ImpactRating.Unavailable, out var unavailable)
        ? Substitute(unavailable)
        : Placeholder;

    public static string ReasonDamage(string damage, string share) => TryReason(ImpactRating.Damage, out var damageT)
        ? Substitute(damageT, ("damage", damage), ("share", share))
        : Pick($"伤害 {damage}，占全队 {share}", $"damage {damage}, {share} of the squad");

    /// <summary>
    /// The template can use {damage} and {count}; here {count} carries the kill total.
    /// </summary>
    public static string ReasonTeam(string damage, long kills) => TryReason(ImpactRating.TeamPillar, out var team)
        ? Substitute(team, ("damage", damage), ("count", Count(kills)))
        : Pick($"伤害 {damage}，击杀 {Count(kills)} 只", $"damage {damage}, {Count(kills)} kills");

    public static string ReasonStagger(long count) => TryReason(ImpactRating.Stagger, out var stagger)
        ? Substitute(stagger, ("count", Count(count)))
        : Pick($"打断敌人攻击 {Count(count)} 次", $"interrupted {Count(count)} attacks");

    public static string ReasonKills(KillTier tier, long count)
    {
        // Minor, Elite and all other tiers each look up their own rating's template, and the
        // built-in text below follows the same three-way split.
        if (TryReason(ReasonRatingOf(tier), out var killsT))
        {
            return Substitute(killsT, ("count", Count(count)));
        }
        return tier switch
        {
            KillTier.Minor => Pick($"击杀小怪 {Count(count)} 只", $"{Count(count)} minor kills"),
            KillTier.Elite => Pick($"击杀精英 {Count(count)} 只", $"{Count(count)} elite kills"),
            _ => Pick($"击杀 BOSS {Count(count)} 只", $"{Count(count)} boss kills"),
        };
    }

    public static string ReasonRevives(long count) => TryReason(ImpactRating.Revives, out var revives)
        ? Substitute(revives, ("count", Count(count)))
        : Pick($"救起队友 {Count(count)} 次", $"picked up {Count(count)} teammates");

    /// <summary>
    /// Placeholder names differ per reason, and a template only fills the names its reason passes,
    /// here {weakspots} and {hits}.
    /// </summary>
    public static string ReasonWeakspot(long weakspots, long hits) => TryReason(ImpactRating.Weakspot, out var weakspot)
        ? Substitute(weakspot, ("weakspots", Count(weakspots)), ("hits", Count(hits)))
        : Pick($"弱点命中 {Count(weakspots)}/{Count(hits)} 发", $"{Count(weakspots)}/{Count(hits)} weakspot pellets");

    public static string ReasonAccuracy(long hits, long shots) => TryReason(ImpactRating.Accuracy, out var accuracy)
        ? Substitute(accuracy, ("hits", Count(hits)), ("shots", Count(shots)))
        : Pick($"命中 {Count(hits)}/{Count(shots)} 发", $"{Count(hits)}/{Count(shots)} pellets on target");

    /// <summary>
    /// The efficiency string is inserted as given, while the use count is clamped and formatted.
    /// </summary>
    public static string ReasonSupply(long uses, string efficiency) => TryReason(ImpactRating.Supply, out var supply)
        ? Substitute(supply, ("uses", Count(uses)), ("efficiency", efficiency))
        : Pick($"补给 {Count(uses)} 次，有效 {efficiency}", $"{Count(uses)} resupply uses, {efficiency} effective");

    public static string ReasonScan(long uses, long firstMarks) => TryReason(ImpactRating.Scan, out var scan)
        ? Substitute(scan, ("uses", Count(uses)), ("firstMarks", Count(firstMarks)))
        : Pick($"扫描 {Count(uses)} 次，首次标记 {Count(firstMarks)} 只", $"scanned {Count(uses)}x, first-marked {Count(firstMarks)} enemies");

    public static string ReasonLoneSurvivor(long count) => TryReason(ImpactRating.LoneSurvivor, out var lone)
        ? Substitute(lone, ("count", Count(count)))
        : Pick($"独自存活 {Count(count)} 次", $"last one standing {Count(count)}x");

    public static string ReasonDowns(long count) => TryReason(ImpactRating.Downs, out var downs)
        ? Substitute(downs, ("count", Count(count)))
        : Pick($"阵亡 {Count(count)} 次", $"downed {Count(count)}x");

    public static string ReasonFriendlyFire(string damage, long deaths) => TryReason(ImpactRating.FriendlyFire, out var friendlyFire)
        ? Substitute(friendlyFire, ("damage", damage), ("deaths", Count(deaths)))
        : Pick($"友伤 {damage}，致倒 {Count(deaths)} 次", $"friendly fire {damage}, downed teammates {Count(deaths)}x");

    public static string ReasonMeleeKills(long kills, string damage) => TryReason(ImpactRating.MeleeKills, out var melee)
        ? Substitute(melee, ("kills", Count(kills)), ("damage", damage))
        : Pick($"近战击杀 {Count(kills)} 次，伤害 {damage}", $"{Count(kills)} melee kills, damage {damage}");

    public static string ReasonScoutKills(long kills) => TryReason(ImpactRating.ScoutKills, out var scout)
        ? Substitute(scout, ("kills", Count(kills)))
        : Pick($"触手击杀 {Count(kills)} 只", $"{Count(kills)} Scouts killed");

    public static string ReasonAllRound => TryReason(ImpactRating.AllRound, out var allRound)
        ? Substitute(allRound)
        : Pick("综合评分全队第一，无单项领先", "top composite score, no single row led");

    /// <summary>
    /// Any tier other than Minor or Elite maps to BossKills, matching the fallthrough in
    /// KillTierLabel.
    /// </summary>
    private static ImpactRating ReasonRatingOf(KillTier tier) => tier switch
    {
        KillTier.Minor => ImpactRating.MinorKills,
        KillTier.Elite => ImpactRating.EliteKills,
        _ => ImpactRating.BossKills,
    };
}
