/*
 * Resolves the title and description shown for each impact rating. SetTitleOverride stores trimmed
 * custom text per rating in CustomTitles and CustomDescriptions. Title and TitleDescription return
 * an override when one exists, and otherwise the built-in text in the current Language.
 * DefaultTitle and DefaultTitleDescription ignore both the overrides and Language and return the
 * Chinese built-in text. Unlike reason overrides, blank input removes the entry, so a stored title
 * or description is never empty.
 */
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public static partial class CombatStrings
{
    /// <summary>
    /// Title and description are set independently, so passing a title with a null description sets
    /// the title and also clears any existing description override.
    /// </summary>
    public static void SetTitleOverride(ImpactRating rating, string? title, string? description)
    {
        // Null, empty or whitespace means no override, so the built-in text is used again.
        if (!string.IsNullOrWhiteSpace(title))
        {
            CustomTitles[rating] = title.Trim();
        }
        else
        {
            CustomTitles.Remove(rating);
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            CustomDescriptions[rating] = description.Trim();
        }
        else
        {
            CustomDescriptions.Remove(rating);
        }
    }

    /// <summary>
    /// Clears titles and descriptions together; reason overrides live in a separate dictionary and
    /// are left untouched.
    /// </summary>
    public static void ResetTitleOverrides()
    {
        CustomTitles.Clear();
        CustomDescriptions.Clear();
    }

    /// <summary>
    /// Checks titles only, so a rating with only a description override reports false.
    /// </summary>
    public static bool HasTitleOverride(ImpactRating rating) => CustomTitles.ContainsKey(rating);

    /// <summary>
    /// Evaluated on each call, so a Language switch changes non-overridden titles at once, while an
    /// override stays in whatever language it was written.
    /// </summary>
    public static string Title(ImpactRating rating) => CustomTitles.TryGetValue(rating, out var title)
        ? title
        : TitleText(rating, english: English);

    public static string TitleDescription(ImpactRating rating)
        => CustomDescriptions.TryGetValue(rating, out var description)
            ? description
            : DescriptionText(rating, english: English);

    /// <summary>
    /// Always Chinese, whatever Language is set to.
    /// </summary>
    public static string DefaultTitle(ImpactRating rating) => TitleText(rating, english: false);

    public static string DefaultTitleDescription(ImpactRating rating) => DescriptionText(rating, english: false);

    /// <summary>
    /// Unavailable maps to the placeholder dash in both languages; any rating not listed gets the
    /// TeamPillar wording.
    /// </summary>
    private static string TitleText(ImpactRating rating, bool english)
    {
        if (english)
        {
            return rating switch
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
        }

        // Lists the same ratings as the English table above; a rating missing from one table would
        // get the fallback in that language only.
        return rating switch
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
    }

    /// <summary>
    /// One switch serves both languages by choosing per case; unlisted ratings get the TeamPillar
    /// wording.
    /// </summary>
    private static string DescriptionText(ImpactRating rating, bool english)
    {
        return rating switch
        {
            ImpactRating.TeamPillar => english ? "No single lead this run; steady work." : "本局没有单项领先，稳定完成本职。",
            ImpactRating.ZeroScore => english ? "No scoring contribution this run." : "本局没有任何计分贡献。",
            ImpactRating.Unavailable => english ? "This run's figures could not be read." : "本局数据不可用。",
            ImpactRating.Damage => english ? "Highest total damage in the squad." : "全队总伤害最高。",
            ImpactRating.Stagger => english ? "Most enemy attacks interrupted." : "打断敌人攻击次数最多。",
            ImpactRating.MinorKills => english ? "Most minor kills in the squad." : "小怪击杀数全队最高。",
            ImpactRating.EliteKills => english ? "Most elite kills in the squad." : "精英击杀数全队最高。",
            ImpactRating.BossKills => english ? "Most boss kills in the squad." : "BOSS 击杀数全队最高。",
            ImpactRating.Weakspot => english ? "Highest weakspot share of the pellets that hit." : "弱点命中占全部命中的比例最高。",
            ImpactRating.Accuracy => english ? "Highest hit rate in the squad." : "命中率全队最高。",
            ImpactRating.Revives => english ? "Most teammates picked up." : "救起队友次数最多。",
            ImpactRating.Supply => english ? "Best resupply utilization in the squad." : "补给利用率全队最高。",
            ImpactRating.Scan => english ? "Most enemies first-marked by scanning." : "扫描首次标记数全队最高。",
            ImpactRating.LoneSurvivor => english ? "Last one standing more often than anyone." : "独自存活次数全队最多。",
            ImpactRating.Downs => english ? "Most downs in the squad: a penalty sentence, decided by penalty severity." : "阵亡次数全队最多：负面称号，按惩罚严重度评选。",
            ImpactRating.FriendlyFire => english ? "Worst friendly fire in the squad: a penalty sentence." : "友伤与友伤致倒最严重：负面称号。",
            ImpactRating.MeleeKills => english ? "Most melee kills; a sleeping kill counts double." : "近战击杀数全队最高，沉睡击杀加倍计入。",
            ImpactRating.ScoutKills => english ? "Most Scouts killed in the squad; a sleeping kill counts double." : "触手击杀数全队最高，沉睡击杀加倍计入。",
            ImpactRating.AllRound => english ? "First on the composite score without leading a single row." : "综合评分全队第一，各项没有单独领先。",
            _ => english ? "No single lead this run; steady work." : "本局没有单项领先，稳定完成本职。",
        };
    }

}
