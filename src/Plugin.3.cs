/*
 * This is the plugin entry point that binds every BepInEx configuration entry and keeps them in
 * static fields that the rest of the panel reads. Load binds the entries, reads the scoring file,
 * starts the file watcher, pushes the settings into the other static classes through ApplyConfig,
 * and then installs the Harmony patches and the panel behaviour. Scoring values come from the
 * scoring file when it is enabled and loads; otherwise the .cfg entries are used. ApplyConfig runs
 * again on every setting change, on every config reload and from PollHotReload. PersistToggle and
 * PersistResultFontScale write values back with auto-save turned off, then save once and tell
 * ConfigWatcher about the save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

[BepInPlugin("SelroTra.GTFOCombatPanel", "GTFOCombatPanel", "1.19.19")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// This text is the bound default of the Weights entry, and it is also the value a legacy
    /// default is migrated to in Load.
    /// </summary>
    private const string DefaultWeights = ImpactScoring.DefaultWeightsText;
    /// <summary>
    /// Fallback support list for IsSupportTool when SupportToolNames is not bound yet. It holds
    /// both English and Chinese names, so the default also matches tools whose names are shown in
    /// Chinese.
    /// </summary>
    private const string DefaultSupportToolNames = "Bio Tracker,Enemy Scanner,生物追踪仪,Glue Gun,Glue Grenade,C-Foam,胶枪,粘胶,泡沫,Lock Melter,开锁器";
    /// <summary>
    /// Fallback exclusion list, used the same way as the support list above.
    /// </summary>
    private const string DefaultSupportExcludedTools = "Sentry,哨戒炮,哨戒,Tripmine,Mine,绊雷,地雷";

    /// <summary>
    /// Set in Load. Static helpers reach the config file through it and check it for null first,
    /// because they may run before Load.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Static methods call this as Logger?. because they may run before Load assigns it.
    /// </summary>
    internal static ManualLogSource Logger;
    /// <summary>
    /// Every entry stays null until Load binds it, so each reader in this class checks for null and
    /// falls back to a default. Booleans fall back to true, font scales to 1, and language to "zh".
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
    internal static ConfigEntry<string> WeightsConfig;
    internal static ConfigEntry<string> SupportToolNames;
    internal static ConfigEntry<bool> ShowResultOverlay;
    internal static ConfigEntry<bool> ShowSuccessArtifacts;
    internal static ConfigEntry<bool> ShowSuccessPlayerReports;
    internal static ConfigEntry<bool> SupportOtherTools;
    internal static ConfigEntry<bool> ScoringFileEnabled;
    internal static ConfigEntry<string> SupportExcludedTools;

    /// <summary>
    /// ApplyConfig clears and refills this list in place rather than replacing it, so every holder
    /// of the reference sees the new columns.
    /// </summary>
    internal static readonly List<PanelColumn> VisibleColumns = new List<PanelColumn>();

    // Set while the toggle writes its own entries, so those writes do not re-apply the whole config.
    private static bool _persistingToggle;

    /// <summary>
    /// Null means the .cfg fallbacks apply. Only a successful load sets it, and disabling the file
    /// clears it. A failed load leaves the previous value in place, so the last good copy keeps
    /// working.
    /// </summary>
    internal static ScoringSettings Scoring { get; private set; }

    /// <summary>
    /// LoadScoringFile resolves this path again on each call, even when the file is disabled, so
    /// the watcher and the load log always have a path.
    /// </summary>
    internal static string ScoringPath { get; private set; }

    /// <summary>
    /// The order matters. The handlers are attached after the legacy migration. The scoring file is
    /// loaded before the watcher starts and before the first ApplyConfig. Patching comes last.
    /// </summary>
    public override void Load()
    {
        Instance = this;
        Logger = Log;
        LanguageConfig = Config.Bind("General", "Language", "zh", "Panel language: zh = Chinese (default), en = English. zh-CN, cn and English are accepted too.");
        DensityConfig = Config.Bind("General", "Density", "compact", "Table compactness: compact (default, smallest footprint), normal, spacious.");
        ShowPanel = Config.Bind("Panel", "ShowPanel", true, "Show the combat table during an expedition.");
        ToggleKey = Config.Bind("Panel", "ToggleKey", KeyCode.F8, "Toggle HUD; None disables the shortcut. The same key hides and shows the settlement board on the result screens, so F8 behaves the same in a level and after one.");
        ShowDamage = Config.Bind("Columns", "ShowDamage", true, "Show the damage / damage-share column.");
        ShowFriendlyFire = Config.Bind("Columns", "ShowFriendlyFire", true, "Show the friendly fire column.");
        ShowAccuracy = Config.Bind("Columns", "ShowAccuracy", true, "Show the hit rate column.");
        ShowWeakspot = Config.Bind("Columns", "ShowWeakspot", true, "Show the weakspot rate column.");
        ShowProjectiles = Config.Bind("Columns", "ShowProjectiles", true, "Show the pellet column (total / hit / weakspot).");
        AnchorToFlashlight = Config.Bind("Layout", "AnchorToFlashlight", true, "Hang the table under the native flashlight icon in the right-hand gear column. The icon's screen rectangle is sampled through the HUD's own camera until it settles, then frozen, so the table follows the icon at any resolution but never inherits the HUD's motion. Set false to use PositionX/PositionY instead.");
        PositionX = Config.Bind("Layout", "PositionX", -0.03f, "Fallback position: a fraction of the window width, or negative to measure from the right edge. Only used when AnchorToFlashlight is off or the icon cannot be measured.");
        PositionY = Config.Bind("Layout", "PositionY", 0.365f, "Table position: a fraction of the window height, or negative to measure from the bottom edge. The default sits just below the flashlight icon in the gear column; the table is clamped so every row stays on screen.");
        OffsetX = Config.Bind("Layout", "OffsetX", 0f, "Pixel offset added to PositionX; positive moves right.");
        OffsetY = Config.Bind("Layout", "OffsetY", 0f, "Pixel offset added to PositionY; positive moves down.");
        FontSize = Config.Bind("Layout", "FontSize", 17f, "Glyph size at 1080p, before the Density factor. 0 hides the columns of text rather than showing unreadable ones.");
        // AcceptableValueRange makes BepInEx clamp the stored value to the range, so readers
        // always see a value from 0 to 1.
        PanelOpacity = Config.Bind("Layout", "PanelOpacity", 0.28f, new ConfigDescription("How heavy the in-level table's own plate is: 0 = the game shows through untouched, 1 = a solid plate. The plate is dark on purpose so a row of figures survives a bright scene; lower this number if the table reads as a black box over the level. Read on every draw, so an edit here or a hot reload is on screen the next frame. The settlement board has its own approved plate and is not affected by this key.", new AcceptableValueRange<float>(0f, 1f)));
        ShowResults = Config.Bind("Results", "ShowResults", true, "Show the settlement board on success/failure screens at all. This is the master switch; the two below choose what it draws.");
        ShowResultOverlay = Config.Bind("Results", "ShowResultOverlay", true, "Draw this mod's board over the result pages. Set false to leave the vanilla result screens exactly as the game drew them, with no board and no legacy table put in their place.");
        ResultsOffsetX = Config.Bind("Results", "OffsetX", 0f, "Pixel offset of the result table from its default place on the page; positive moves right.");
        ResultsOffsetY = Config.Bind("Results", "OffsetY", 0f, "Pixel offset of the result table from its default place on the page; positive moves down.");
        SuccessFontScale = Config.Bind("Results", "SuccessFontScale", 1f, new ConfigDescription("Glyph scale of the settlement board on the SUCCESS screen, changed with the mouse wheel over the board and remembered on its own. 1.0 is the size the page's own strip allows - the strip between the completion section and the button that sends the squad home. Below 1 draws a smaller board; above 1 is clamped back onto the strip's own size, so the wheel can never make the board cover that button. One notch is one step of 0.1.", new AcceptableValueRange<float>(0.5f, 2f)));
        FailureFontScale = Config.Bind("Results", "FailureFontScale", 1f, new ConfigDescription("Glyph scale of the settlement board on the FAILURE screen, changed with the mouse wheel over the board and remembered on its own. 1.0 is the size the page's own strip allows - the strip between the mission-failed message and the buttons below it. Below 1 draws a smaller board; above 1 is clamped back onto the strip's own size, so the wheel can never make the board cover a button. One notch is one step of 0.1.", new AcceptableValueRange<float>(0.5f, 2f)));
        ShowImpactBoard = Config.Bind("Results", "ShowImpactBoard", true, "Draw the influence board (every player scored out of 100, ranked, with a sentence and thirteen metrics) on result screens. Set false and the result page is left exactly as the game drew it: there is no older statistics table to fall back to. The same key that toggles the HUD in a level (ToggleKey, F8 by default) also hides and shows this board on a result screen, but it never writes this key: F8 stores ShowPanel and ShowResultOverlay, and this value stays exactly as it is set here.");
        ShowSuccessArtifacts = Config.Bind("Results", "ShowSuccessArtifacts", false, "Show the vanilla red crystal (artifact) block on the success screen: the artifact inventory, its summary line and the checkpoint usage. Off by default - 建议关闭显示以免影响观感 - so this mod's board owns the page; switch it on to see the game's own artifact figures beside the board. Every block is put back exactly where the game drew it the moment this is switched on, the page changes or the results screen is left.");
        ShowSuccessPlayerReports = Config.Bind("Results", "ShowSuccessPlayerReports", false, "Show the four vanilla prisoner report cards on the success screen, with the anchors they hang on. Off by default - 建议关闭显示以免影响观感 - and kept separate from the artifact block because the two are different pieces of the page; restored exactly when switched on.");
        HideVanillaFailBlocks = Config.Bind("Results", "HideVanillaFailBlocks", true, "On the failure screen, move the artifact inventory and its summary line off the page and switch them off, so the board has the room. The result pages animate their content in and switch it back on as they go, so this is re-applied on every frame the page is up. Set false to put the vanilla blocks back without recompiling.");
        SplitKillTiers = Config.Bind("Scoring", "SplitKillTiers", true, "Legacy setting retained for older configurations. Settlement boards always show Minor, Elite and Boss kills on three explicitly labelled rows; scoring is unchanged.");
        KillMinorMaxHealth = Config.Bind("Scoring", "KillMinorMaxHealth", 120f, "An enemy whose maximum health is below this counts as a minor kill. Graded from the enemy's own health, so a modded enemy is graded by what it is.");
        KillEliteMaxHealth = Config.Bind("Scoring", "KillEliteMaxHealth", 1000f, "An enemy whose maximum health is below this counts as an elite kill; at or above it counts as a boss.");
        MinorKillWeight = Config.Bind("Scoring", "MinorKillWeight", 0.5f, "What one minor kill is worth when the kill row is scored. The three tier weights are relative to each other and must be non-decreasing in tier order (minor <= elite <= boss); the published default is the 1 : 2 : 3 ratio. Used only when the scoring file is switched off or unreadable - the scoring file is the editable surface.");
        EliteKillWeight = Config.Bind("Scoring", "EliteKillWeight", 1f, "What one elite kill is worth. See MinorKillWeight; must be at least MinorKillWeight and at most BossKillWeight.");
        BossKillWeight = Config.Bind("Scoring", "BossKillWeight", 1.5f, "What one boss kill is worth. See MinorKillWeight; must be at least EliteKillWeight.");
        WeightsConfig = Config.Bind("Scoring", "Weights", DefaultWeights, "Fallback weights of thirteen metrics in board order (total damage, stagger, kills, revives, weakspot rate, hit rate, supply, tool efficiency, lone survivor, downs, friendly fire, melee kills, Scout kills). Used only when scoring.json is off or unreadable; invalid lists fall back to the defaults.");
        // Only a stored value that equals a published legacy default is replaced, so a custom list
        // is never touched. The SettingChanged handler is not attached yet, so this write does not
        // run ApplyConfig.
        if (ImpactScoring.IsLegacyDefaultWeights(WeightsConfig.Value))
        {
            WeightsConfig.Value = DefaultWeights;
            Logger.LogInfo($"[DIAG] scoring weights migrated from a published legacy default to the thirteen-metric defaults ({DefaultWeights}); melee and Scout kills now score separately.");
        }
        // Both role bonuses are range-bound, so a value outside 1 to 1.3 in the .cfg is clamped
        // rather than rejected.
        SupportRoleFirepowerBonus = Config.Bind("Scoring", "SupportRoleFirepowerBonus", 1.15f, new ConfigDescription("Multiplier applied to a support player's firepower metrics - total damage and stagger only, never aim or kills. 1.0 disables it; the ceiling is 1.3 whatever the file says.", new AcceptableValueRange<float>(1f, 1.3f)));
        SupportRoleUtilityBonus = Config.Bind("Scoring", "SupportRoleUtilityBonus", 1f, new ConfigDescription("Multiplier applied to a support player's utility metrics (tool efficiency, supply, revives, lone survivor). 1.0 by default; the ceiling is 1.3 whatever the file says.", new AcceptableValueRange<float>(1f, 1.3f)));
        SupportToolNames = Config.Bind("Scoring", "SupportToolNames", DefaultSupportToolNames, "Comma separated tool names, matched case insensitively as a substring against the equipped class tool, that mark a player as support: the bio tracker, glue, C-Foam and the lock melter by default.");
        SupportExcludedTools = Config.Bind("Scoring", "SupportExcludedTools", DefaultSupportExcludedTools, "Comma separated tool names that are never a support kit however they are named: sentries and tripmines by default, because they shoot for their owner rather than being a kit the owner gave their gun up for.");
        SupportOtherTools = Config.Bind("Scoring", "SupportOtherTools", true, "Treat any other non-empty tool as a support kit, so a modded non-damaging tool is included without having to be named. The exclusion list still wins.");
        ScoringFileEnabled = Config.Bind("Scoring", "ScoringFile", true, "Read CombatPanel-config/scoring.json next to this DLL: thirteen weights, enabled metrics, health thresholds, rescue floor, accuracy confidence, role bonuses, the sleeping-kill multiplier and every settlement sentence. ToolEfficiency displays tool-use figures but its score remains scan first-marks. FriendlyFire penalizes friendly damage and lethal incidents. MeleeKills and ScoutKills score their kill counts; melee damage is displayed from the existing GearMelee row. SleepingKillMultiplier (1-10, default 2) rewards a kill landed on an enemy that was still asleep; a kill whose state could not be read is worth an awake one. Titles carries one Title/Description pair per sentence: the three kill classes and total damage each have their own, and a negative sentence (Downs, FriendlyFire) goes to the squad's worst by penalty severity. An entry left exactly as published keeps following the Language setting. Invalid files keep the last good copy and use the .cfg fallback; user files are never overwritten and both sources hot reload on the main thread.");
        // Any bound entry edited at runtime reruns ApplyConfig, except for the writes
        // PersistToggle makes while its flag is set.
        Config.SettingChanged += (sender, args) =>
        {
            if (!_persistingToggle)
            {
                ApplyConfig();
            }
        };
        // A reload rereads every entry, so the derived state is rebuilt as well. PollHotReload
        // relies on this and then also calls ApplyConfig itself.
        Config.ConfigReloaded += (sender, args) => ApplyConfig();
        // This must run before ConfigWatcher.Watch, because it sets ScoringPath, which the watcher
        // is given.
        LoadScoringFile();
        ConfigWatcher.Watch(Config, ScoringPath);
        // This first ApplyConfig sets the language, the columns, the kill weights and the titles
        // from whichever scoring source loaded above.
        ApplyConfig();
        Harmony harmony = new Harmony("SelroTra.GTFOCombatPanel");
        // This entry is bound after ApplyConfig and just before patching, so any code that reads
        // it before this point sees null.
        StaggerNeedsAttack = Config.Bind("Scoring", "StaggerNeedsAttack", true, "Only credit a stagger when the enemy's attack was under way and not yet finished at the moment the damage landed. A kill is never counted as an interrupt, whichever hit react the game reports for it, and neither is a blow that takes the last of the enemy's health. Set false to credit any hit react that reaches the row.");
        // PatchAll applies the attribute-based patches in this assembly. PackApplicationPatches
        // then adds more on the same Harmony instance, so the diagnostic loop below lists both
        // sets.
        harmony.PatchAll();
        PackApplicationPatches.Install(harmony);
        EwcProjectileBridge.EnsureInitialized();
        AddComponent<PanelBehaviour>();
        CombatSync.Register();
        // The instance call returns only the methods patched under this Harmony id. Each line
        // counts that method's prefixes, postfixes and finalizers, from every owner.
        foreach (MethodBase method in harmony.GetPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(method);
            Logger.LogInfo($"[DIAG] patch {method.DeclaringType.Name}.{method.Name}: pre={info.Prefixes.Count},post={info.Postfixes.Count},final={info.Finalizers.Count}");
        }
        Logger.LogInfo($"GTFOCombatPanel 1.19.19 loaded; language={CombatStrings.Language}; density={Density.Name}; columns={DescribeColumns()}; panelOpacity={DescribePanelOpacity()}; the table is drawn by IMGUI in window pixels, so view motion and HUD parallax cannot move it; config hot reload watching {ConfigWatcher.WatchedPath} and {ScoringPath}.");
    }

    /// <summary>
    /// The density is recomputed from the current entry on every access, so a hot reload changes it
    /// with no cache to clear. An unbound entry passes null to FromName.
    /// </summary>
    internal static PanelDensity Density => PanelDensity.FromName(DensityConfig != null ? DensityConfig.Value : null);

    /// <summary>
    /// An unbound opacity entry is passed as NaN. Whatever Plate returns is formatted with the
    /// invariant culture and at most three decimals, so a result of 0.28 logs as "0.28" whatever
    /// the machine's locale.
    /// </summary>
    internal static string DescribePanelOpacity()
    {
        return PanelAppearance.Plate(PanelOpacity != null ? PanelOpacity.Value : float.NaN, false).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The DLL's own folder is preferred. An empty or throwing Assembly.Location falls back to the
    /// BepInEx plugin folder, and null is returned only if that lookup throws too.
    /// </summary>
    internal static string PluginDirectory()
    {
        try
        {
            string location = typeof(Plugin).Assembly.Location;
            if (!string.IsNullOrEmpty(location))
            {
                return Path.GetDirectoryName(location);
            }
        }
        catch
        {
        }
        try
        {
            return Paths.PluginPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This loads scoring.json into Scoring and copies its rescue floor, accuracy confidence,
    /// friendly-fire grace and kill weights into ImpactScoring's static settings. Both Load and
    /// PollHotReload call it.
    /// </summary>
    internal static void LoadScoringFile()
    {
        ScoringPath = ScoringFiles.Resolve(PluginDirectory());
        // An unbound switch counts as enabled. When the file is off, Scoring is cleared and
        // ApplyKillWeights reverts to the .cfg kill weights and the default multipliers.
        if (ScoringFileEnabled != null && !ScoringFileEnabled.Value)
        {
            Scoring = null;
            ApplyKillWeights();
            return;
        }
        ScoringSettings settings = null;
        string error = null;
        bool created = false;
        try
        {
            // Load can report failure by returning null with an error message, or by throwing. A
            // thrown exception's message is handled the same way as a returned error.
            settings = ScoringFiles.Load(ScoringPath, out created, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // When nothing usable loads, the previous Scoring stays active and the method returns
        // before any ImpactScoring value is changed. A null result with no error message produces
        // no log.
        if (settings == null)
        {
            if (!string.IsNullOrEmpty(error))
            {
                Logger?.LogWarning("[DIAG] the scoring file could not be used, so the last good settings (or the .cfg weights) stand and the file was not written over: " + error);
            }
            return;
        }
        Scoring = settings;
        // These three values are set only from the file. The .cfg fallback path resets the
        // friendly-fire grace in ApplyKillWeights, but not these two.
        ImpactScoring.RescueFloor = settings.RescueFloor;
        ImpactScoring.AccuracyConfidence = settings.AccuracyConfidencePellets;
        ImpactScoring.SetFriendlyFireGrace(settings.FriendlyFireGrace);
        // This applies the file's tier weights and sleeping-kill multipliers straight away, so
        // they take effect before the next ApplyConfig.
        ApplyKillWeights();
        if (created)
        {
            Logger?.LogInfo($"[DIAG] scoring file created once from this release's defaults at {ScoringPath}; every weight, threshold and support rule can now be edited there without recompiling.");
        }
        // A non-null result can still carry an error. It is logged as a warning, but the loaded
        // settings are kept.
        if (!string.IsNullOrEmpty(error))
        {
            Logger?.LogWarning("[DIAG] the scoring file was written but could not be reported cleanly: " + error);
        }
    }

    /// <summary>
    /// This returns the metric weights from the file when it loaded; otherwise it parses the
    /// Weights entry. An unbound entry passes null to ParseWeights.
    /// </summary>
    internal static double[] ScoringWeights()
    {
        if (Scoring == null)
        {
            return ImpactScoring.ParseWeights(WeightsConfig != null ? WeightsConfig.Value : null);
        }
        return Scoring.EffectiveWeights();
    }

    /// <summary>
    /// With a file, this sets the tier weights plus three sleeping-kill multipliers: the general
    /// one and the melee and Scout ones. Without a file, it uses the .cfg tier weights, or the
    /// ImpactScoring defaults when unbound, and sets every sleeping multiplier and the
    /// friendly-fire grace to its default.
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
            MinorKillWeight != null ? MinorKillWeight.Value : ImpactScoring.DefaultMinorKillWeight,
            EliteKillWeight != null ? EliteKillWeight.Value : ImpactScoring.DefaultEliteKillWeight,
            BossKillWeight != null ? BossKillWeight.Value : ImpactScoring.DefaultBossKillWeight);
        ImpactScoring.SetSleepingKillMultiplier(ImpactScoring.DefaultSleepingKillMultiplier);
        ImpactScoring.SetSleepingKillMultipliers(ImpactScoring.DefaultSleepingKillMultiplier, ImpactScoring.DefaultSleepingKillMultiplier);
        ImpactScoring.SetFriendlyFireGrace(ImpactScoring.DefaultFriendlyFireGrace);
    }

    /// <summary>
    /// This installs the file's sentence titles and reasons, or clears every override so the
    /// built-in strings for the current language show. ApplyConfig calls it after setting the
    /// language.
    /// </summary>
    internal static void ApplyTitles()
    {
        if (Scoring != null)
        {
            Scoring.ApplyTitles();
            Scoring.ApplyReasons();
            return;
        }
        CombatStrings.ResetTitleOverrides();
        CombatStrings.ClearReasonOverrides();
    }

    /// <summary>
    /// With a file, the file's support rules decide. Otherwise the single tool is wrapped in an
    /// array and checked against the .cfg name and exclusion lists, and an unbound
    /// SupportOtherTools counts as true.
    /// </summary>
    internal static bool IsSupportTool(string tool)
    {
        if (Scoring != null)
        {
            return Scoring.IsSupport(tool);
        }
        return SupportTools.IsSupport(
            new string[] { tool },
            SupportToolNames != null ? SupportToolNames.Value : DefaultSupportToolNames,
            SupportExcludedTools != null ? SupportExcludedTools.Value : DefaultSupportExcludedTools,
            SupportOtherTools == null || SupportOtherTools.Value);
    }

    /// <summary>
    /// An unbound ShowSuccessArtifacts counts as shown. OverlayPolicy turns that choice into the
    /// hide decision.
    /// </summary>
    internal static bool HideVanillaArtifacts => OverlayPolicy.HidesArtifacts(ShowSuccessArtifacts == null || ShowSuccessArtifacts.Value);

    /// <summary>
    /// The same pattern as above, for the prisoner report cards.
    /// </summary>
    internal static bool HideVanillaReports => OverlayPolicy.HidesReports(ShowSuccessPlayerReports == null || ShowSuccessPlayerReports.Value);

    /// <summary>
    /// This writes the F8 visibility back into ShowPanel and ShowResultOverlay. The current
    /// auto-save setting is recorded first and restored in finally, so it survives even a failed
    /// write.
    /// </summary>
    internal static void PersistToggle(bool visible)
    {
        ConfigFile config = Instance?.Config;
        bool saveOnSet = config != null && config.SaveOnConfigSet;
        try
        {
            _persistingToggle = true;
            if (config != null)
            {
                // With auto-save off, the two writes below do not each save the file. At most one
                // explicit save happens, and only when the toggle policy asks for it.
                config.SaveOnConfigSet = false;
            }
            ToggleAction action = TogglePolicy.Apply(visible);
            // An entry is written only when its value actually changes. For example, if ShowPanel
            // already equals action.ShowPanel, no write happens for it.
            if (ShowPanel != null && ShowPanel.Value != action.ShowPanel)
            {
                ShowPanel.Value = action.ShowPanel;
            }
            if (ShowResultOverlay != null && ShowResultOverlay.Value != action.ShowResultOverlay)
            {
                ShowResultOverlay.Value = action.ShowResultOverlay;
            }
            if (action.Save && config != null)
            {
                config.Save();
                // Recorded straight after the save, so ConfigWatcher is told that this write came
                // from the plugin itself.
                ConfigWatcher.RecordOwnSave();
            }
        }
        catch (Exception ex)
        {
            Logger?.LogWarning("the F8 toggle could not be written back to the config file: " + ex.Message);
        }
        finally
        {
            if (config != null)
            {
                config.SaveOnConfigSet = saveOnSet;
            }
            // The flag is cleared in finally, so a thrown exception cannot leave SettingChanged
            // muted for good.
            _persistingToggle = false;
        }
    }

    /// <summary>
    /// This picks the success or failure entry, uses 1 when that entry is unbound, and returns the
    /// value after ResultsZoom.Clamp.
    /// </summary>
    internal static float ResultFontScale(bool succeeded)
    {
        return ResultsZoom.Clamp(succeeded
            ? (SuccessFontScale != null ? SuccessFontScale.Value : 1f)
            : (FailureFontScale != null ? FailureFontScale.Value : 1f));
    }

    /// <summary>
    /// This returns true only when a snapped value differing from the stored one is written. It
    /// returns false for an unbound entry, an unchanged value or a failed write.
    /// </summary>
    internal static bool PersistResultFontScale(ResultPageKind page, float scale)
    {
        ConfigEntry<float> entry = page == ResultPageKind.Success ? SuccessFontScale : FailureFontScale;
        if (entry == null)
        {
            return false;
        }
        float snapped = ResultsZoom.Snap(scale);
        // The 0.0005 tolerance absorbs float noise. For example, a stored 1.1 and a snapped
        // 1.1000001 count as equal, so nothing is written and nothing is saved.
        if (Math.Abs(entry.Value - snapped) <= 0.0005f)
        {
            return false;
        }
        ConfigFile config = Instance?.Config;
        bool saveOnSet = config != null && config.SaveOnConfigSet;
        try
        {
            if (config != null)
            {
                config.SaveOnConfigSet = false;
            }
            // Unlike PersistToggle, this sets no guard flag, so this write raises SettingChanged
            // and ApplyConfig runs before the save below.
            entry.Value = snapped;
            if (config != null)
            {
                config.Save();
                ConfigWatcher.RecordOwnSave();
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger?.LogWarning("the settlement board's wheel scale could not be written back to the config file: " + ex.Message);
            return false;
        }
        finally
        {
            if (config != null)
            {
                config.SaveOnConfigSet = saveOnSet;
            }
        }
    }

    /// <summary>
    /// This pushes the current entries into the language, the visible columns, the cached layouts,
    /// the kill weights and the titles. Unbound column switches count as shown, and an unbound
    /// language counts as "zh".
    /// </summary>
    internal static void ApplyConfig()
    {
        CombatStrings.Language = LanguageConfig != null ? LanguageConfig.Value : "zh";
        List<PanelColumn> columns = PanelColumns.Compose(
            ShowDamage == null || ShowDamage.Value,
            ShowFriendlyFire == null || ShowFriendlyFire.Value,
            ShowAccuracy == null || ShowAccuracy.Value,
            ShowWeakspot == null || ShowWeakspot.Value,
            ShowProjectiles == null || ShowProjectiles.Value);
        VisibleColumns.Clear();
        VisibleColumns.AddRange(columns);
        // Both caches are invalidated after the column list changes, so the next draw measures the
        // new columns and language.
        PanelBehaviour.InvalidateLayout();
        ResultsDisplay.Invalidate();
        ApplyKillWeights();
        // The titles are applied after the language is set on the first line, because clearing
        // overrides falls back to the strings of the current language.
        ApplyTitles();
    }

    private static string DescribeColumns()
    {
        // The columns are joined with "+" for the log lines, so an empty column list logs as an
        // empty string.
        return string.Join("+", VisibleColumns);
    }

    /// <summary>
    /// Nothing is done unless ConfigWatcher has a pending reload, and consuming it clears the flag,
    /// so each detected change reloads once.
    /// </summary>
    internal static void PollHotReload()
    {
        if (!ConfigWatcher.ConsumeReload())
        {
            return;
        }
        try
        {
            ConfigFile config = Instance != null ? Instance.Config : null;
            // Reload raises ConfigReloaded, which already runs ApplyConfig. The scoring file is
            // then reread, and ApplyConfig runs again, so the kill weights and titles reflect the
            // new file.
            config?.Reload();
            LoadScoringFile();
            ApplyConfig();
            Logger?.LogInfo($"[HOTRELOAD] config reloaded; language={CombatStrings.Language}; density={Density.Name}; columns={DescribeColumns()}; panelOpacity={DescribePanelOpacity()}; scoring weights={(Scoring != null ? "scoring.json" : "cfg fallback")}; the table is rebuilt and repositioned from the new settings.");
        }
        catch (Exception ex)
        {
            Logger?.LogWarning("Config hot reload failed: " + ex.Message);
        }
    }
}
