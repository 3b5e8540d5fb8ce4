/*
 * Holds the language setting and the shared label text for the combat panel. Every localized
 * getter goes through Pick, which returns the English string only when the normalized language is
 * "en" and the Chinese string otherwise. Compound joins field strings into one cell using
 * CellSeparator and falls back to Placeholder. The header and metric helpers map enum values to
 * one or more localized labels. The three override dictionaries are static state read and written
 * by the reason and title parts of this class, so changing Language or an override affects every
 * later call.
 */
using System;
using System.Collections.Generic;

namespace SelroTra.GTFOCombatPanel;

public static partial class CombatStrings
{
    /// <summary>
    /// Separator inside a compound cell, so Compound("1.2k", "34%") gives "1.2k / 34%".
    /// </summary>
    public const string CellSeparator = " / ";
    /// <summary>
    /// Only ever assigned through the setter, which normalizes it, so it is always "zh" or "en"; it
    /// starts as Chinese.
    /// </summary>
    private static string _language = "zh";

    public static string Language
    {
        get => _language;
        // Any value is accepted; Normalize reduces it to exactly "en" or "zh" so English and Pick
        // can compare with a plain equality.
        set => _language = Normalize(value);
    }

    public static bool English => _language == "en";

    /// <summary>
    /// Keyed by ImpactRating and static, so overrides persist for the life of the process until
    /// they are removed or cleared.
    /// </summary>
    private static readonly Dictionary<ImpactRating, string> CustomTitles = new();
    private static readonly Dictionary<ImpactRating, string> CustomDescriptions = new();
    private static readonly Dictionary<ImpactRating, string> CustomReasons = new();

    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "zh";
        }

        // Only the prefix matters after trimming and lowercasing, so " EN-us" becomes "en", while
        // "fr" or "e" falls back to "zh".
        return value.Trim().ToLowerInvariant().StartsWith("en") ? "en" : "zh";
    }

    private static string Pick(string chinese, string english)
    {
        return _language == "en" ? english : chinese;
    }

    public static string Header(PanelColumn column)
    {
        // Joins the column's fields with single spaces, so DamageAndShare in English gives "Damage
        // Share".
        return string.Join(" ", HeaderFields(column));
    }

    // 拆成字段，供聊天按“一列一字段”做对齐；Header 的单行版保持不变。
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

    /// <summary>
    /// These getters re-run Pick on every read, so they follow a Language change immediately
    /// without being rebuilt.
    /// </summary>
    public static string Damage => Pick("伤害", "Damage");
    public static string Share => Pick("占比", "Share");
    public static string FriendlyFire => Pick("友伤", "Friendly fire");
    public static string Accuracy => Pick("命中率", "Accuracy");
    public static string Weakspot => Pick("弱点率", "Weakspot");
    public static string Pellets => Pick("弹丸", "Pellets");
    public static string TotalHeader => Pick("综合统计", "TOTAL");
    public static string WeaponsHeader => Pick("武器", "WEAPONS");
    public static string SquadHeader => Pick("玩家/综合", "Player/TOTAL");

    // 把若干字段并成一个复合单元格。null 元素不参与拼接。
    public static string Compound(params string[] fields)
    {
        // A null or empty argument array gives the placeholder dash instead of an empty cell.
        if (fields == null || fields.Length == 0)
        {
            return Placeholder;
        }

        var parts = new List<string>(fields.Length);
        foreach (var field in fields)
        {
            if (field != null)
            {
                parts.Add(field);
            }
        }

        // Null elements are skipped, so Compound("120", null, "3") gives "120 / 3"; if every
        // element was null the result is the placeholder.
        return parts.Count > 0 ? string.Join(CellSeparator, parts) : Placeholder;
    }
    /// <summary>
    /// Builds a fresh array of fourteen labels in a fixed order on each call, localized at the
    /// moment of the call.
    /// </summary>
    public static string[] ImpactRowLabels() => new[]
    {
        Pick("玩家", "Player"),
        Pick("综合评分", "Score"),
        Pick("评价", "Rating"),
        Pick("说明", "Reason"),
        Pick("主武器", "Primary"),
        Pick("副武器", "Secondary"),
        Pick("近战", "Melee"),
        Pick("工具", "Tool"),
        Pick("主武器 · 伤害 / 占比", "Primary · damage / share"),
        Pick("主武器 · 命中 / 弱命", "Primary · hit / weak"),
        Pick("主武器 · 弹丸", "Primary · pellets"),
        Pick("副武器 · 伤害 / 占比", "Secondary · damage / share"),
        Pick("副武器 · 命中 / 弱命", "Secondary · hit / weak"),
        Pick("副武器 · 弹丸", "Secondary · pellets"),
    };

    public static string ImpactMetricHeader => Pick("指标", "Metrics");

    /// <summary>
    /// Metrics not listed map to an empty string instead of throwing.
    /// </summary>
    public static string MetricLabel(ImpactMetric metric) => metric switch
    {
        ImpactMetric.TotalDamage => Pick("总伤害 / 占比", "Total damage / share"),
        ImpactMetric.Stagger => Pick("硬直阻止", "Stagger"),
        ImpactMetric.Kills => Pick("击杀", "Kills"),
        ImpactMetric.Revives => Pick("救援队友", "Revives"),
        ImpactMetric.WeakspotRate => Pick("弱点命中率", "Weakspot rate"),
        ImpactMetric.Accuracy => Pick("命中率", "Hit rate"),
        ImpactMetric.SupplyEfficiency => Pick("补给效率 / 本人 / 弹药", "Supply efficiency / self / ammo"),
        ImpactMetric.ToolEfficiency => Pick("工具效率", "Tool efficiency"),
        ImpactMetric.LoneSurvivor => Pick("单人存活", "Lone survivor"),
        ImpactMetric.Downs => Pick("阵亡 / 失血", "Downs / health lost"),
        ImpactMetric.FriendlyFire => Pick("友伤 / 致倒", "Friendly fire / downs"),
        ImpactMetric.MeleeKills => Pick("近战击杀 / 沉睡 / 伤害", "Melee kills / sleeping / damage"),
        ImpactMetric.ScoutKills => Pick("触手击杀 / 沉睡 / 伤害", "Scout kills / sleeping / damage"),
        _ => string.Empty,
    };
}
