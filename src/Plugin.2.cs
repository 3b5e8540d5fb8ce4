/*
 * Registers the plugin's BepInEx settings, applies them to the in-level panel, the results board
 * and the scoring code, and keeps them applied as they change. Load binds every entry, hooks the
 * config events, reads scoring.json, starts the file watcher, runs ApplyConfig once, and only then
 * installs the Harmony patches and the per-frame PanelBehaviour. Scoring lookups consult Scoring
 * first and use the .cfg entries only while it is null, so the answers from ApplyKillWeights,
 * ScoringWeights, ApplyTitles and IsSupportTool depend on LoadScoringFile having run. Later edits
 * arrive through the SettingChanged or ConfigReloaded events or through PollHotReload, and each of
 * these paths ends in ApplyConfig.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SelroTra.GTFOCombatPanel.Scoring;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel
{
    /// <summary>
    /// BepInEx constructs this class and calls Load once. Apart from Load, every member is static
    /// and reads the shared fields that Load fills in.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance ID in Load, so the patch list logged at the end of
        /// Load is tied to this plugin.
        /// </summary>
        internal const string PluginGuid = "SelroTra.GTFOCombatPanel";
        internal const string PluginName = "GTFOCombatPanel";
        internal const string PluginVersion = "1.19.71";

        /// <summary>
        /// True only while PersistToggle writes ShowPanel and ShowResultOverlay. The SettingChanged
        /// handler checks it and skips ApplyConfig, so those two writes do not each trigger a full
        /// re-apply.
        /// </summary>
        private static bool _persistingToggle;

        // The columns the panel draws, in order. Rebuilt whenever their visibility changes.
        internal static readonly List<PanelColumn> VisibleColumns = new List<PanelColumn>();

        /// <summary>
        /// Set at the very start of Load. PersistToggle and PollHotReload reach the ConfigFile
        /// through it, and they skip the file work while it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Copy of the plugin's log source. The static helpers call it with ?. because it stays
        /// null until Load runs.
        /// </summary>
        internal static ManualLogSource Logger;

        /// <summary>
        /// Every entry below is null until Load binds it. The getters in this class treat an
        /// unbound bool entry as true (shown or enabled) and an unbound number as its bind default,
        /// so code that runs early still sees the defaults.
        /// </summary>
        internal static ConfigEntry<bool> ShowPanel;
        internal static ConfigEntry<bool> ShowResults;
        internal static ConfigEntry<bool> AnchorToFlashlight;
        internal static ConfigEntry<float> PositionX;
        internal static ConfigEntry<float> PositionY;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;
        internal static ConfigEntry<float> FontSize;
        internal static ConfigEntry<float> PanelOpacity;
        internal static ConfigEntry<float> ResultsOffsetX;
        internal static ConfigEntry<float> ResultsOffsetY;
        internal static ConfigEntry<bool> ShowDamage;
        internal static ConfigEntry<bool> ShowFriendlyFire;
        internal static ConfigEntry<bool> ShowAccuracy;
        internal static ConfigEntry<bool> ShowWeakspot;
        internal static ConfigEntry<bool> ShowProjectiles;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<string> LanguageConfig;
        internal static ConfigEntry<string> DensityConfig;
        internal static ConfigEntry<bool> ShowImpactBoard;
        internal static ConfigEntry<bool> SplitKillTiers;
        internal static ConfigEntry<bool> StaggerNeedsAttack;
        internal static ConfigEntry<bool> HideVanillaFailBlocks;
        internal static ConfigEntry<float> KillMinorMaxHealth;
        internal static ConfigEntry<float> KillEliteMaxHealth;
        internal static ConfigEntry<float> SupportRoleFirepowerBonus;
        internal static ConfigEntry<float> SupportRoleUtilityBonus;
        internal static ConfigEntry<float> MinorKillWeight;
        internal static ConfigEntry<float> EliteKillWeight;
        internal static ConfigEntry<float> BossKillWeight;
        internal static ConfigEntry<float> SuccessFontScale;
        internal static ConfigEntry<float> FailureFontScale;
        internal static ConfigEntry<bool> FixedLayoutConfig;
        internal static ConfigEntry<float> FixedFontPixelsConfig;
        internal static ConfigEntry<float> FixedAnchorXConfig;
        internal static ConfigEntry<float> FixedAnchorYConfig;
        internal static ConfigEntry<string> WeightsConfig;
        internal static ConfigEntry<string> SupportToolNames;
        internal static ConfigEntry<bool> ShowResultOverlay;
        internal static ConfigEntry<bool> ShowSuccessArtifacts;
        internal static ConfigEntry<bool> ShowSuccessPlayerReports;
        internal static ConfigEntry<bool> SupportOtherTools;
        internal static ConfigEntry<bool> ScoringFileEnabled;
        internal static ConfigEntry<string> SupportExcludedTools;

        // The settings behind the percentage view (scoring.json). Null until the file has
        // been read, or while it is disabled: the .cfg keys above stay the fallback.
        internal static ScoringSettings Scoring { get; private set; }
        /// <summary>
        /// Recomputed on every LoadScoringFile, even when the scoring file is disabled, so the
        /// watcher and the log lines always have a path to name.
        /// </summary>
        internal static string ScoringPath { get; private set; }

        /// <summary>
        /// Instance and Logger are assigned first because LoadScoringFile and the weight migration
        /// below both log through Logger.
        /// </summary>
        public override void Load()
        {
            Instance = this;
            Logger = Log;

            // Config.Bind returns the value already stored in the .cfg when one exists, and
            // otherwise writes this default there. Each description becomes the comment above its
            // key in the file.
            LanguageConfig = Config.Bind("General", "Language", "zh",
                "面板语言：zh = 中文（默认），en = 英文。zh-CN、cn 与 English 等拼写同样接受。");
            DensityConfig = Config.Bind("General", "Density", "compact",
                "表格紧凑度：compact（默认，占地最小）、normal、spacious。");
            ShowPanel = Config.Bind("Panel", "ShowPanel", true, "远征期间显示战斗表格。");
            ToggleKey = Config.Bind("Panel", "ToggleKey", KeyCode.F8,
                "切换 HUD 显隐；None 关闭该快捷键。同一个键在结算页隐藏与显示结算板，因此 F8 在关卡内与结算后的行为一致。");

            ShowDamage = Config.Bind("Columns", "ShowDamage", true, "显示伤害 / 伤害占比列。");
            ShowFriendlyFire = Config.Bind("Columns", "ShowFriendlyFire", true, "显示友伤列。");
            ShowAccuracy = Config.Bind("Columns", "ShowAccuracy", true, "显示命中率列。");
            ShowWeakspot = Config.Bind("Columns", "ShowWeakspot", true, "显示弱点率列。");
            ShowProjectiles = Config.Bind("Columns", "ShowProjectiles", true, "显示弹丸列（总弹丸 / 命中 / 弱点）。");

            AnchorToFlashlight = Config.Bind("Layout", "AnchorToFlashlight", true,
                "把表格挂在右侧装备栏原生手电筒图标下方。图标的屏幕矩形用 HUD 自己的相机采样，直至"
                + "稳定后冻结，因此表格在任何分辨率下都跟随图标、但从不继承 HUD 的运动。"
                + "设 false 改用 PositionX/PositionY。");
            PositionX = Config.Bind("Layout", "PositionX", -0.030f,
                "回退位置：窗口宽度的分数，负数表示从右边缘起算。仅在 AnchorToFlashlight 关闭"
                + "或图标无法测量时使用。");
            PositionY = Config.Bind("Layout", "PositionY", 0.365f,
                "表格位置：窗口高度的分数，负数表示从下边缘起算。默认值正好位于装备栏手电筒图标下方；"
                + "表格会被夹住，保证每一行都显示在屏幕上。");
            OffsetX = Config.Bind("Layout", "OffsetX", 0f,
                "加在 PositionX 上的像素偏移；正数向右移。");
            OffsetY = Config.Bind("Layout", "OffsetY", 0f,
                "加在 PositionY 上的像素偏移；正数向下移。");
            FontSize = Config.Bind("Layout", "FontSize", 17f,
                "1080p 基准字号（乘 Density 系数之前）。0 表示隐藏文字列，而不是显示无法辨认的小字。");
            // With AcceptableValueRange, BepInEx clamps an out-of-range value into 0–1 when it
            // reads the entry, so a file value of 1.5 is read as 1.
            PanelOpacity = Config.Bind("Layout", "PanelOpacity", 0.28f,
                new ConfigDescription(
                    "局内表格自身底板的浓淡：0 = 完全透出游戏画面，1 = 实心底板。底板做成深色是有意的，"
                    + "好让一排数字在明亮场景下也看得清；若表格看起来像压在关卡上的黑块，就把这个数调低。"
                    + "每次绘制都重新读取，所以改这里或一次热重载下一帧就会上屏。"
                    + "结算板有自己的底板取值，不受这个键影响。",
                    new AcceptableValueRange<float>(0f, 1f)));

            ShowResults = Config.Bind("Results", "ShowResults", true,
                "成功/失败结算页上是否显示结算板。这是总开关；下面两个键决定它画什么。");
            ShowResultOverlay = Config.Bind("Results", "ShowResultOverlay", true,
                "把本模组的板子画在结算页之上。设 false 则结算页保持游戏原样：不画板，也不放回旧统计表。");
            ResultsOffsetX = Config.Bind("Results", "OffsetX", 0f,
                "结算表相对页面默认位置的像素偏移；正数向右移。");
            ResultsOffsetY = Config.Bind("Results", "OffsetY", 0f,
                "旧版垂直偏移，保留已有配置；默认统一条带不使用此键。手动位置请用 FixedLayout / FixedAnchorY。");
            FixedLayoutConfig = Config.Bind("Results", "FixedLayout", false,
                "固定模式（兜底，默认关闭）：打开后结算板不再按页面自适应，而由下面三个键指定的字号与"
                + "「表格底边中点」决定大小和位置，成功页与失败页共用这一组值。关着时这三个键一个都不读，"
                + "自适应与两页各自的滚轮缩放照旧。固定模式不等待页面的下界墙（那行等待文字/按钮），"
                + "但每一帧仍会做真实的二维控件相交检查："
                + "表格压在一个真可按的控件上时**照样画**（降到 0.55 不透明度降低遮挡，"
                + "日志写清相交的是哪个控件与 opacity，X 错开就不算冲突）；只有画不出来的输入"
                + "（非数字、越界、量不出表格、跑出屏幕）才不画板、不改你的数字、保留原版页面"
                + "并写一行 fixed-layout-* 诊断；扫描证据不足时淡画但保留原版块。"
                + "固定模式下滚轮不会改字号。例：FixedLayout = true");
            FixedFontPixelsConfig = Config.Bind("Results", "FixedFontPixels", 18f,
                "固定模式的字号，单位是**实际屏幕像素**（1080p 下 18 左右是正文可读尺寸，1440p 可以用 24）。"
                + "绘制时就是这个像素值：不乘 Density、不乘滚轮缩放、不按页面条带缩小。有效范围 "
                + 1f.ToString("0") + "-" + 240f.ToString("0")
                + "（IMGUI 的整数像素）：写 5 就是 5px，不会为了「可读」抬到更大的字号、也不会因此整块拒绘；"
                + "写成非数字、0 或负数、或越界时不夹、不缩，整块保留原版页面并写诊断"
                + "（日志里 fixed-layout-input-invalid）。小数会四舍五入到整数像素，"
                + "因为 IMGUI 的字号是整数（日志 actualglyph= 就是真正画出来的那个值）。例：FixedFontPixels = 18");
            FixedAnchorXConfig = Config.Bind("Results", "FixedAnchorX", 0.5f,
                "固定模式下**表格底边中点**的横向位置：窗口宽度的比例。左上角是 (0,0)，X 向右增大；"
                + "0 = 窗口左边缘，1 = 右边缘，0.5 = 水平居中（默认）。表格按这个点居中："
                + "左边缘 = FixedAnchorX × 窗口宽度 − 表格宽度 ÷ 2。所以表格变宽、玩家变多时，"
                + "底边中点仍然钉在这条竖线上。允许 0-1；越界或非数字时不夹，保留原版并写诊断。"
                + "例：FixedAnchorX = 0.5");
            FixedAnchorYConfig = Config.Bind("Results", "FixedAnchorY", 0.8f,
                "固定模式下**表格底边中点**的纵向位置：窗口高度的比例。左上角是 (0,0)，Y 向下增大；"
                + "0 = 窗口顶端，1 = 底端，0.80 = 屏幕下方五分之一处（默认）。表格向上生长、底边落在"
                + "这条横线上：上边缘 = FixedAnchorY × 窗口高度 − 表格高度。所以字号或行数变化时，"
                + "底边中点不动，只有顶边跟着长。允许 0-1"
                + "；越界或非数字时不夹，保留原版并写诊断。例：FixedAnchorY = 0.80");
            SuccessFontScale = Config.Bind("Results", "SuccessFontScale", 1f,
                new ConfigDescription("旧版成功页字号倍率，保留已有配置；统一结算布局不使用此键。手动字号请用 FixedLayout / FixedFontPixels。",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            FailureFontScale = Config.Bind("Results", "FailureFontScale", 1f,
                new ConfigDescription("旧版失败页字号倍率，保留已有配置；统一结算布局不使用此键。手动字号请用 FixedLayout / FixedFontPixels。",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            ShowImpactBoard = Config.Bind("Results", "ShowImpactBoard", true,
                "在结算页画影响力看板（每位玩家按 100 分制打分并排名，配一句称号与十三项指标）。"
                + "设 false 则结算页保持游戏原样：没有旧统计表可回落。"
                + "在关卡内切换 HUD 的同一个键（ToggleKey，默认 F8）在结算页也用于隐藏与显示这块板，"
                + "但它从不写这个键：F8 保存的是 ShowPanel 和 ShowResultOverlay，此值始终保持这里设置的样子。");
            ShowSuccessArtifacts = Config.Bind("Results", "ShowSuccessArtifacts", false,
                "显示成功页原版红晶（神器）块：神器清单、总结行与检查点消耗。默认关闭 - 建议关闭显示以免影响观感 - 好让本模组的板子独占页面；"
                + "打开后可在板子旁边看到游戏自己的神器数字。打开、换页或离开结算页的瞬间，每一块都会精确放回游戏原来绘制的位置。");
            ShowSuccessPlayerReports = Config.Bind("Results", "ShowSuccessPlayerReports", false,
                "显示成功页四张原版囚犯报告卡及它们悬挂的锚点。默认关闭 - 建议关闭显示以免影响观感 -，"
                + "并与神器块分开控制，因为两者是页面上不同的部件；打开时精确还原。");
            HideVanillaFailBlocks = Config.Bind("Results", "HideVanillaFailBlocks", true,
                "失败页上把神器清单与总结行移出页面并关闭，为板子腾出空间。结算页会一边播动画一边把内容再打开，因此页面在的每一帧都会重新应用这个设置；"
                + "设 false 则无需重新编译即可恢复原版块。");

            SplitKillTiers = Config.Bind("Scoring", "SplitKillTiers", true,
                "为旧配置保留的遗留设置。结算板始终把小怪、精英与 BOSS 击杀显示在三行带明确标签的行上；"
                + "评分不变。");
            KillMinorMaxHealth = Config.Bind("Scoring", "KillMinorMaxHealth", 120f,
                "生命上限低于此值的敌人按小怪击杀计。按敌人自己的生命上限分级，模改敌人也按其真实属性分级。");
            KillEliteMaxHealth = Config.Bind("Scoring", "KillEliteMaxHealth", 1000f,
                "生命上限低于此值的敌人按精英击杀计；达到或超过则按 BOSS 计。");
            MinorKillWeight = Config.Bind("Scoring", "MinorKillWeight", 0.5f,
                "击杀行计分时一个小怪击杀的价值。三档权重彼此相对，且必须按档位顺序非递减（小怪 <= 精英 <= BOSS）；"
                + "发布默认是 1 : 2 : 3 比例。仅在评分文件关闭或不可读时使用——评分文件才是可编辑的界面。");
            EliteKillWeight = Config.Bind("Scoring", "EliteKillWeight", 1f,
                "一个精英击杀的价值。见 MinorKillWeight；必须不小于 MinorKillWeight 且不大于 BossKillWeight。");
            BossKillWeight = Config.Bind("Scoring", "BossKillWeight", 1.5f,
                "一个 BOSS 击杀的价值。见 MinorKillWeight；必须不小于 EliteKillWeight。");
            WeightsConfig = Config.Bind("Scoring", "Weights",
                "0.95,1.4,0.7,0.28,0.44,0.28,0.78,0.8,1.6,0.55,0.75,0.55,0.6",
                "十三项指标的备用权重，按看板顺序（总伤害、硬直、击杀、救援、弱点率、命中率、补给、工具效率、独自存活、倒地、友伤、近战击杀、触手击杀）。"
                + "仅在 scoring.json 关闭或不可读时使用；非法列表回退默认值。");
            // The migration runs before the SettingChanged handler is attached, so overwriting the
            // value here does not start an ApplyConfig; the assignment still changes the stored
            // entry.
            if (ImpactScoring.IsLegacyDefaultWeights(WeightsConfig.Value))
            {
                // A published legacy default is replaced by the current one; a list the
                // player actually typed is kept.
                WeightsConfig.Value = "0.95,1.4,0.7,0.28,0.44,0.28,0.78,0.8,1.6,0.55,0.75,0.55,0.6";
                Logger.LogInfo("[DIAG] scoring weights migrated from a published legacy default to the "
                    + "thirteen-metric defaults (" + "0.95,1.4,0.7,0.28,0.44,0.28,0.78,0.8,1.6,0.55,0.75,0.55,0.6" + "); melee and Scout kills now score separately.");
            }
            // BepInEx clamps this entry into 1–1.3 whenever it reads it, so a file value of 1.5
            // comes back as 1.3.
            SupportRoleFirepowerBonus = Config.Bind("Scoring", "SupportRoleFirepowerBonus", 1.15f,
                new ConfigDescription("辅助玩家火力指标上的乘数——只作用于总伤害与硬直，绝不作用于瞄准或击杀。"
                    + "1.0 表示关闭；无论文件里写多少，上限都是 1.3。",
                    new AcceptableValueRange<float>(1f, 1.3f)));
            SupportRoleUtilityBonus = Config.Bind("Scoring", "SupportRoleUtilityBonus", 1.0f,
                new ConfigDescription("辅助玩家效用指标上的乘数（工具效率、补给、救援、独自存活）。"
                    + "默认 1.0；无论文件里写多少，上限都是 1.3。",
                    new AcceptableValueRange<float>(1f, 1.3f)));
            SupportToolNames = Config.Bind("Scoring", "SupportToolNames",
                "Bio Tracker,Enemy Scanner,生物追踪仪,Glue Gun,Glue Grenade,C-Foam,胶枪,粘胶,泡沫,Lock Melter,开锁器",
                "逗号分隔的工具名，不区分大小写、按子串匹配装备的职业工具，命中即把该玩家记为辅助："
                + "默认是生物追踪仪、胶枪、C-Foam 与开锁器。");
            SupportExcludedTools = Config.Bind("Scoring", "SupportExcludedTools",
                "Sentry,哨戒炮,哨戒,Tripmine,Mine,绊雷,地雷",
                "逗号分隔的工具名，无论如何命名都永不算辅助套件：默认是哨戒炮与绊雷，因为它们是替主人"
                + "开枪的，而不是主人为套件让出自己那把枪换来的。");
            SupportOtherTools = Config.Bind("Scoring", "SupportOtherTools", true,
                "把任何其它非空工具都当作辅助套件，模改的无伤害工具无需点名即可纳入。排除名单仍然优先。");
            ScoringFileEnabled = Config.Bind("Scoring", "ScoringFile", true,
                "从游戏自身持久数据目录读取 CombatPanel-config/scoring.json"
                + "（仅当那里没有时才会一次性导入插件目录里的副本）："
                + "十三项权重、启用指标、血量阈值、救援下限、命中率置信、角色加成、睡眠击杀倍率与每句结算称号。"
                + "ToolEfficiency 显示工具使用数据，但评分仍然是扫描首次标记数。"
                + "FriendlyFire 惩罚友伤伤害与致倒事故。MeleeKills 与 ScoutKills 按其击杀数计分；近战伤害仍显示在既有 GearMelee 行。"
                + "SleepingKillMultiplier（1-10，默认 2）奖励打在仍沉睡敌人身上的击杀；状态读不出的击杀按清醒计。"
                + "Titles 为每句称号携带一对 Title/Description：三档击杀与总伤害各有独立称号，负面称号（Downs、FriendlyFire）按惩罚严重度授予全队最严重者。"
                + "与出厂完全一致的条目继续跟随 Language 设置。无效文件保留上一次有效副本并回退 .cfg 值；用户文件从不被覆盖——包更新也绝不替换稳定副本——两个来源都在主线程热重载。");

            // External .cfg edits and the console command both feed the same reload.
            Config.SettingChanged += (sender, args) => { if (!_persistingToggle) ApplyConfig(); };
            // This handler is not gated by _persistingToggle. PersistToggle never reloads the
            // file, so the two handlers cannot collide.
            Config.ConfigReloaded += (sender, args) => ApplyConfig();

            // ScoringPath must be resolved before ConfigWatcher.Watch receives it. The first
            // ApplyConfig comes last so that language, columns, kill weights and titles reflect
            // both the .cfg and the scoring file.
            LoadScoringFile();
            ResultsSaver.Initialize();
            ConfigWatcher.Watch(Config, ScoringPath);
            ApplyConfig();

            // Bound after the first ApplyConfig but before any patch is installed, so patched code
            // never finds this entry null.
            StaggerNeedsAttack = Config.Bind("Scoring", "StaggerNeedsAttack", true,
                "仅当伤害落下的瞬间敌人的攻击正在进行且尚未结束时才计一次硬直。"
                + "击杀绝不算作打断——无论游戏为它报告哪种受击反应——夺走敌人最后一滴血的一击也不算。"
                + "设 false 则计入任何到达该行的受击反应。");

            // PatchAll applies the attribute-declared patches of this assembly. The extra pack
            // patches are installed through the same instance, so they also appear in the
            // diagnostic loop below.
            var harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
            PackApplicationPatches.Install(harmony);
            // Runs only after the patches are in place.
            EwcProjectileBridge.EnsureInitialized();
            AddComponent<PanelBehaviour>();
            CombatSync.Register();

            // GetPatchInfo counts every owner's prefixes, postfixes and finalizers on the method,
            // so other plugins' patches on the same method are included in these numbers.
            foreach (var method in harmony.GetPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(method);
                Logger.LogInfo($"[DIAG] patch {method.DeclaringType.Name}.{method.Name}: pre={info.Prefixes.Count},post={info.Postfixes.Count},final={info.Finalizers.Count}");
            }

            // A single startup summary that reports the resolved language, density, visible
            // columns, plate opacity and the two watched paths.
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded; language=" + CombatStrings.Language + "; density=" + Density.Name + "; columns=" + DescribeColumns()
                + "; panelOpacity=" + DescribePanelOpacity()
                + "; the table is drawn by IMGUI in window pixels, so view motion and HUD parallax cannot move it"
                + "; config hot reload watching " + ConfigWatcher.WatchedPath + " and " + ScoringPath + ".");
        }

        // Resolved from the Density setting on every read.
        internal static PanelDensity Density => PanelDensity.FromName(DensityConfig?.Value);

        // The panel's own plate opacity, as the text will draw it.
        internal static string DescribePanelOpacity() =>
            PanelAppearance.Plate(PanelOpacity?.Value ?? float.NaN, false)
                .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // The directory that holds the plugin's DLL, or the BepInEx plugin path when the
        // host exposes no assembly location.
        internal static string PluginDirectory()
        {
            // Assembly.Location can throw or come back empty on some hosts; in both cases control
            // falls through to the BepInEx plugin path.
            try
            {
                string location = typeof(Plugin).Assembly.Location;
                if (!string.IsNullOrEmpty(location)) return System.IO.Path.GetDirectoryName(location);
            }
            catch
            {
                // Some BepInEx/IL2CPP hosts do not expose an assembly location; the plugin
                // path below is the fallback.
            }
            // If the BepInEx path is unavailable too, callers receive null and must be able to
            // handle it.
            try { return BepInEx.Paths.PluginPath; }
            catch { return null; }
        }

        /// <summary>
        /// Picks the scoring file location, honours the ScoringFile switch, and on a successful
        /// read copies the file's values into ImpactScoring. A failed read leaves the previous
        /// Scoring object in place, so the last good settings keep applying. Only the very first
        /// failure leaves Scoring null, which puts the .cfg values in charge.
        /// </summary>
        internal static void LoadScoringFile()
        {
            // Ask the game for its own persistent data path (Application.persistentDataPath),
            // never the relative string "CombatPanel-config": the game's working directory
            // moves with its shortcut and would leave the file under the wrong root.
            string persistent = null;
            // Any exception while reading the persistent data path leaves it null, and
            // ScoringFileLocation.Resolve then receives a null root.
            try { persistent = Application.persistentDataPath; } catch { }
            ScoringFilePlan plan = ScoringFileLocation.Resolve(persistent, PluginDirectory());
            // The path is recorded before the enabled check, so a disabled file is still watched,
            // and switching it back on finds the right place.
            ScoringPath = plan.Path;

            // A missing entry counts as enabled. When the file is disabled, Scoring is cleared and
            // the kill weights are re-applied at once so they switch to the .cfg values.
            if (ScoringFileEnabled != null && !ScoringFileEnabled.Value)
            {
                Scoring = null;
                ApplyKillWeights();
                return;
            }

            // The location plan's message is logged only when the file is actually going to be
            // used.
            if (!string.IsNullOrEmpty(plan.Message)) Logger?.LogInfo(plan.Message);

            ScoringSettings loaded = null;
            string error = null;
            bool seeded = false;
            // ScoringFiles.Load reports through out parameters whether it seeded a new file and
            // any error text. An exception thrown here is turned into the same error text.
            try { loaded = ScoringFiles.Load(ScoringPath, out seeded, out error); }
            catch (Exception ex) { error = ex.Message; }

            // A null result changes nothing: Scoring, the ImpactScoring values and the kill
            // weights all keep their previous state. A null result with no error text returns
            // without logging.
            if (loaded == null)
            {
                if (!string.IsNullOrEmpty(error))
                    Logger?.LogWarning("[DIAG] the scoring file could not be used, so the last good "
                        + "settings (or the .cfg weights) stand and the file was not written over: " + error);
                return;
            }

            // The order matters. Rescue floor, accuracy confidence and friendly-fire grace are
            // pushed before ApplyKillWeights, whose file branch does not set the grace itself.
            Scoring = loaded;
            ImpactScoring.RescueFloor = loaded.RescueFloor;
            ImpactScoring.AccuracyConfidence = loaded.AccuracyConfidencePellets;
            ImpactScoring.SetFriendlyFireGrace(loaded.FriendlyFireGrace);
            ApplyKillWeights();
            // seeded is true only when this call created the file.
            if (seeded)
                Logger?.LogInfo("[DIAG] scoring file created once from this release's defaults at " + ScoringPath
                    + "; every weight, threshold and support rule can now be edited there without recompiling.");
            // A non-null result that still carries error text means the settings were loaded and
            // applied, but the load did not report cleanly; the warning is logged after everything
            // has been applied.
            if (!string.IsNullOrEmpty(error))
                Logger?.LogWarning("[DIAG] the scoring file was written but could not be reported cleanly: " + error);
        }

        /// <summary>
        /// Without a scoring file, the comma list from the .cfg is parsed. With one, the file
        /// decides through EffectiveWeights.
        /// </summary>
        internal static double[] ScoringWeights()
        {
            if (Scoring == null) return ImpactScoring.ParseWeights(WeightsConfig?.Value);
            return Scoring.EffectiveWeights();
        }

        /// <summary>
        /// In the file branch, tier weights and sleeping-kill multipliers come from Scoring, and
        /// the friendly-fire grace was already set by LoadScoringFile. In the .cfg branch, unbound
        /// entries fall back to 0.5, 1 and 1.5, and the sleeping multipliers are pinned to 2 while
        /// the grace is pinned to 10, because the .cfg has no keys for them.
        /// </summary>
        internal static void ApplyKillWeights()
        {
            if (Scoring != null)
            {
                ImpactScoring.SetKillWeights(Scoring.MinorKillWeight, Scoring.EliteKillWeight, Scoring.BossKillWeight);
                ImpactScoring.SetSleepingKillMultiplier(Scoring.SleepingKillMultiplier);
                ImpactScoring.SetSleepingKillMultipliers(Scoring.SleepingMeleeKillMultiplier, Scoring.SleepingScoutKillMultiplier);
                return;
            }
            ImpactScoring.SetKillWeights(
                MinorKillWeight?.Value ?? 0.5f, EliteKillWeight?.Value ?? 1f, BossKillWeight?.Value ?? 1.5f);
            ImpactScoring.SetSleepingKillMultiplier(2d);
            ImpactScoring.SetSleepingKillMultipliers(2d, 2d);
            ImpactScoring.SetFriendlyFireGrace(10d);
        }

        /// <summary>
        /// With a file, its titles and reasons are applied. Without one, the overrides that an
        /// earlier file may have installed are cleared, so switching the file off also drops its
        /// text.
        /// </summary>
        internal static void ApplyTitles()
        {
            if (Scoring != null)
            {
                Scoring.ApplyTitles();
                Scoring.ApplyReasons();
            }
            else
            {
                CombatStrings.ResetTitleOverrides();
                CombatStrings.ClearReasonOverrides();
            }
        }

        /// <summary>
        /// The file's support rule wins when it is loaded. Otherwise the .cfg lists are used, the
        /// literals below repeat the bind defaults for unbound entries, and an unbound
        /// SupportOtherTools counts as true.
        /// </summary>
        internal static bool IsSupportTool(string tool)
        {
            if (Scoring != null) return Scoring.IsSupport(tool);
            return SupportTools.IsSupport(
                new[] { tool },
                SupportToolNames != null ? SupportToolNames.Value : "Bio Tracker,Enemy Scanner,生物追踪仪,Glue Gun,Glue Grenade,C-Foam,胶枪,粘胶,泡沫,Lock Melter,开锁器",
                SupportExcludedTools != null ? SupportExcludedTools.Value : "Sentry,哨戒炮,哨戒,Tripmine,Mine,绊雷,地雷",
                SupportOtherTools == null || SupportOtherTools.Value);
        }

        // Whether the native artifact and player-report blocks are moved out of the way
        // on the success page.
        internal static bool HideVanillaArtifacts => OverlayPolicy.HidesArtifacts(ShowSuccessArtifacts == null || ShowSuccessArtifacts.Value);

        /// <summary>
        /// The show flag is passed through, with an unbound entry counting as shown; OverlayPolicy
        /// turns that flag into the hide decision.
        /// </summary>
        internal static bool HideVanillaReports => OverlayPolicy.HidesReports(ShowSuccessPlayerReports == null || ShowSuccessPlayerReports.Value);

        // Persist the HUD shortcut through the framework ConfigFile API. SaveOnConfigSet is
        // held off so each entry change does not serialise the whole file, and one explicit
        // Save follows instead.
        internal static void PersistToggle(bool visible)
        {
            // Without a ConfigFile, the two entries are still updated in memory, but nothing is
            // saved.
            var file = Instance?.Config;
            // The original SaveOnConfigSet value is captured before the try block, so the finally
            // block can restore it even if something below throws.
            bool saveOnConfigSet = file != null && file.SaveOnConfigSet;
            try
            {
                // Set before any assignment, so the SettingChanged events raised by the writes
                // below do not run ApplyConfig.
                _persistingToggle = true;
                if (file != null) file.SaveOnConfigSet = false;
                // TogglePolicy decides the target values of both entries and whether to save them.
                // Each entry is assigned only when its current value differs from that target.
                ToggleAction action = TogglePolicy.Apply(visible);
                // Move both F8 entries together through BepInEx ConfigEntry.Value, so the
                // visible state and the saved state agree.
                if (ShowPanel != null && ShowPanel.Value != action.ShowPanel) ShowPanel.Value = action.ShowPanel;
                if (ShowResultOverlay != null && ShowResultOverlay.Value != action.ShowResultOverlay) ShowResultOverlay.Value = action.ShowResultOverlay;
                // An explicit Save writes both changes in one go, replacing the per-assignment
                // saves that were turned off above.
                if (action.Save && file != null)
                {
                    file.Save();
                    // Tells ConfigWatcher about the write right after the plugin has made it.
                    ConfigWatcher.RecordOwnSave();
                }
            }
            catch (Exception ex)
            {
                // When saving fails, the in-memory values may already have changed; only a warning
                // is logged, and the finally block still restores both flags.
                Logger?.LogWarning("the F8 toggle could not be written back to the config file: " + ex.Message);
            }
            finally
            {
                // Restoring the captured value, rather than forcing true, keeps whatever
                // SaveOnConfigSet setting the file had before the toggle.
                if (file != null) file.SaveOnConfigSet = saveOnConfigSet;
                _persistingToggle = false;
            }
        }

        /// <summary>
        /// succeeded picks the success-page entry, otherwise the failure-page entry. An unbound
        /// entry gives 1, and ResultsZoom.Clamp bounds the final value.
        /// </summary>
        internal static float ResultFontScale(bool succeeded)
        {
            return ResultsZoom.Clamp(succeeded
                ? SuccessFontScale?.Value ?? 1f
                : FailureFontScale?.Value ?? 1f);
        }

        internal static void ApplyConfig()
        {
            // An unbound language entry falls back to "zh", the same as the bind default.
            CombatStrings.Language = LanguageConfig != null ? LanguageConfig.Value : "zh";
            // Each column flag counts as shown while its entry is unbound.
            List<PanelColumn> composed = PanelColumns.Compose(
                ShowDamage == null || ShowDamage.Value,
                ShowFriendlyFire == null || ShowFriendlyFire.Value,
                ShowAccuracy == null || ShowAccuracy.Value,
                ShowWeakspot == null || ShowWeakspot.Value,
                ShowProjectiles == null || ShowProjectiles.Value);
            // The list is cleared and refilled rather than replaced, because it is a readonly
            // field and anything that holds a reference to it sees the new columns.
            VisibleColumns.Clear();
            VisibleColumns.AddRange(composed);

            // The caches are rebuilt lazily, so a change made by hand-editing the config file
            // or by the console command takes effect on the next frame.
            PanelBehaviour.InvalidateLayout();
            // After both caches are invalidated, the kill weights and titles are re-applied, so a
            // language change also resets the title text.
            ResultsDisplay.Invalidate();
            ApplyKillWeights();
            ApplyTitles();
        }

        /// <summary>
        /// Joins the visible columns with "+" for the log lines and gives an empty string when no
        /// column is shown.
        /// </summary>
        private static string DescribeColumns() => string.Join("+", VisibleColumns);

        // Called once per frame from PanelBehaviour.Update. Any external edit of either
        // watched file is noticed there, re-read and applied, so nothing under BepInEx/config
        // needs a restart.
        internal static void PollHotReload()
        {
            // Does nothing unless ConfigWatcher has a pending reload; consuming it means each
            // detected change is handled once.
            if (!ConfigWatcher.ConsumeReload()) return;
            try
            {
                // Reload raises ConfigReloaded, whose handler runs ApplyConfig while the old
                // Scoring object is still in place. It comes first so that LoadScoringFile sees
                // the freshly read ScoringFile switch.
                Instance?.Config?.Reload();
                LoadScoringFile();
                // Runs a second time, after LoadScoringFile, so the kill weights, titles and
                // columns pick up the newly loaded scoring file.
                ApplyConfig();
                Logger?.LogInfo("[HOTRELOAD] config reloaded; language=" + CombatStrings.Language + "; density=" + Density.Name + "; columns=" + DescribeColumns()
                    + "; panelOpacity=" + DescribePanelOpacity()
                    + "; scoring weights=" + (Scoring != null ? "scoring.json" : "cfg fallback")
                    + "; the table is rebuilt and repositioned from the new settings.");
            }
            catch (Exception ex)
            {
                // An exception anywhere in the reload is logged as a warning and goes no further,
                // so the per-frame caller keeps running on whatever settings were already applied.
                Logger?.LogWarning("Config hot reload failed: " + ex.Message);
            }
        }
    }
}
