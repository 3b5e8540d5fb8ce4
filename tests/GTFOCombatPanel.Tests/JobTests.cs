/*
 * Drives the loaded plug-in through scripted game situations and checks what it counts, draws,
 * writes to disk and exchanges with peers, one test per job. Every test shares one PluginFixture
 * through the xUnit collection, so the config file, scoring file, results folder and player rows
 * carry over from test to test. That is why tests reset what they change, as Job6's finally block
 * and Job2's last step do. Each test marks the exception and error counts when it is constructed,
 * and Dispose fails it if anything new was logged. Private helpers at the end turn a game action
 * into frames, wait for a condition, or check the result board's layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Enemies;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SelroTra.GTFOCombatPanel;
using SNetwork;
using UnityEngine;
using Xunit;
using static GTFOCombatPanel.Tests.PluginFixture;

namespace GTFOCombatPanel.Tests;

/// <summary>One test per job of the plug-in, loaded by the chainloader stand-in and played on the game stand-in.</summary>
[Collection(PluginCollection.Name)]
[TestCaseOrderer("GTFOCombatPanel.Tests.ByName", "GTFOCombatPanel.Tests")]
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// One fixture instance for the whole collection: the plug-in, its config and its logs.
    /// </summary>
    private readonly PluginFixture _plugin;
    /// <summary>
    /// Marks the length of EngineHost.Exceptions and of the plug-in's error log at construction, so
    /// Dispose checks only what this test added.
    /// </summary>
    private readonly int _exceptions;
    private readonly int _errors;

    /// <summary>
    /// xUnit builds a new instance for each test, so the marks are taken again before every test.
    /// </summary>
    public JobTests(PluginFixture plugin)
    {
        _plugin = plugin;
        _exceptions = EngineHost.Exceptions.Count;
        _errors = plugin.Errors.Count;
    }

    /// <summary>Every job also runs without an exception in an engine message and without an error logged.</summary>
    public void Dispose()
    {
        // Skip past the mark: anything left is an exception or error raised while this test ran.
        Assert.Empty(EngineHost.Exceptions.Skip(_exceptions));
        Assert.Empty(_plugin.Errors.Skip(_errors));
    }

    [Fact]
    public void Job1_StartLoadsConfigScoringPatchesPanelAndSync()
    {
        // The plug-in must be registered with the chainloader under the fixture's GUID.
        Assert.True(BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.ContainsKey(PluginFixture.Guid));
        Assert.Contains(_plugin.LoadLog, line => line.StartsWith("GTFOCombatPanel 1.19.19 loaded", StringComparison.Ordinal));

        string cfg = File.ReadAllText(_plugin.ConfigPath);
        // A lower bound on bound keys rather than an exact count, so adding a setting does not
        // break the test.
        Assert.True(_plugin.Config.Count >= 40, $"{_plugin.Config.Count} keys bound");
        foreach (string line in new[] { "Language = zh", "ShowPanel = true", "ToggleKey = F8", "ShowImpactBoard = true", "ScoringFile = true", "StaggerNeedsAttack = true" })
        {
            Assert.Contains(line, cfg);
        }

        Assert.True(File.Exists(_plugin.ScoringPath));
        // The scoring file created on first load must parse back to exactly the built-in default
        // weights.
        Assert.Equal(ImpactScoring.DefaultWeights, ScoringSettings.Parse(File.ReadAllText(_plugin.ScoringPath)).EffectiveWeights());
        Assert.Contains(_plugin.LoadLog, line => line.Contains("scoring file created once"));

        // Names are built as "DeclaringType.Method" to match the list below. Each method must both
        // be patched and have its own "[DIAG] patch" line in the load log.
        string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        foreach (string method in new[] { "BulletWeapon.Fire", "Dam_EnemyDamageBase.ReceiveBulletDamage", "GameStateManager.DoChangeState", "SNet_Replication.RecieveBytes", "CM_PageExpeditionSuccess.OnEnable", "ResourcePackFirstPerson.ApplyPack" })
        {
            Assert.Contains(method, patched);
            Assert.Contains(_plugin.LoadLog, line => line.StartsWith("[DIAG] patch " + method + ":", StringComparison.Ordinal));
        }

        // Exactly one panel behaviour may exist, and it must be live.
        PanelBehaviour[] panels = UnityEngine.Object.FindObjectsOfType<PanelBehaviour>().ToArray();
        Assert.Single(panels);
        Assert.True(panels[0].isActiveAndEnabled);

        Assert.Contains(_plugin.LoadLog, line => line.StartsWith("[DIAG] squad sync armed", StringComparison.Ordinal));
        // Compares the replication drop counter before and after each packet: a well-formed hello
        // leaves it unchanged.
        long dropped = SNet.Replication.Dropped;
        byte[] hello = SquadPackets.Hello(42UL, 1, SyncProtocol.Version);
        SNet.Replication.RecieveBytes(new Il2CppStructArray<byte>(hello), (uint)hello.Length, 42UL);
        Assert.Equal(dropped, SNet.Replication.Dropped);
        // The test expects this three-byte packet to be refused, so the counter must rise by
        // exactly one.
        SNet.Replication.RecieveBytes(new Il2CppStructArray<byte>(new byte[] { 0x7F, 1, 2 }), 3, 42UL);
        Assert.Equal(dropped + 1, SNet.Replication.Dropped);
    }

    [Fact]
    public void Job2_ConfigAndScoringFileHotReload()
    {
        // Switches to whichever language is not current, so the config write is a real change and
        // the reload has something to report.
        string language = CombatStrings.Language == "en" ? "zh" : "en";
        int mark = _plugin.LogCount;
        string cfg = File.ReadAllText(_plugin.ConfigPath);
        // The replacement depends on the file writing the setting as "Language = value".
        File.WriteAllText(_plugin.ConfigPath, cfg.Replace("Language = " + CombatStrings.Language, "Language = " + language));
        // Only log lines after the mark count, so an older reload line cannot satisfy the wait.
        Assert.True(FramesUntil(() => _plugin.LogSince(mark).Any(l => l.StartsWith("[HOTRELOAD]") && l.Contains("language=" + language))));
        Assert.Equal(language, CombatStrings.Language);

        JsonNode scoring = JsonNode.Parse(File.ReadAllText(_plugin.ScoringPath));
        // Changes one weight; after the reload the plug-in's private weight array must hold 2.5 at
        // the Stagger index.
        scoring["Weights"]["Stagger"] = 2.5;
        mark = _plugin.LogCount;
        File.WriteAllText(_plugin.ScoringPath, scoring.ToJsonString());
        Assert.True(FramesUntil(() => _plugin.LogSince(mark).Any(l => l.StartsWith("[HOTRELOAD]") && l.Contains("scoring weights=scoring.json"))));
        Assert.Equal(2.5, ScoringWeights()[(int)ImpactMetric.Stagger]);

        mark = _plugin.LogCount;
        // Truncated JSON: the plug-in must log that it could not use the file, keep the last good
        // weights (still 2.5), and leave the broken text on disk.
        File.WriteAllText(_plugin.ScoringPath, "{ \"Weights\": { \"Stagger\": ");
        Assert.True(FramesUntil(() => _plugin.LogSince(mark).Any(l => l.Contains("the scoring file could not be used"))));
        Assert.Equal(2.5, ScoringWeights()[(int)ImpactMetric.Stagger]);
        Assert.Equal("{ \"Weights\": { \"Stagger\": ", File.ReadAllText(_plugin.ScoringPath));

        mark = _plugin.LogCount;
        // Writes the default settings back, so later tests on the shared fixture score with the
        // default weights.
        File.WriteAllText(_plugin.ScoringPath, new ScoringSettings().ToJson());
        Assert.True(FramesUntil(() => _plugin.LogSince(mark).Any(l => l.StartsWith("[HOTRELOAD]"))));
        Assert.Equal(ImpactScoring.DefaultWeights, ScoringWeights());
    }

    [Fact]
    public void Job3_CombatTrackingPerWeaponKillsDownsAndReset()
    {
        var (alice, bob, _, _) = Squad();
        GameHost.StartLevel();
        Frames(3);
        EnemyAgent minor = GameHost.SpawnEnemy("Minor", 100);
        EnemyAgent elite = GameHost.SpawnEnemy("Elite", 500);
        EnemyAgent boss = GameHost.SpawnEnemy("Boss", 1500);
        EnemyAgent small = GameHost.SpawnEnemy("Small", 20);
        Frames(1);
        for (int i = 0; i < 3; i++) Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, minor));
        // The expected WeakspotHits of 1 comes from this shot, the only rifle shot with the last
        // argument true.
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, minor, 0, true));
        // A shot with no target: it adds to ShotsFired but not to Hits.
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard));
        Act(() => GameHost.Fire(alice, InventorySlot.GearSpecial, elite, 0, false, 5));
        // A shot at a squad mate. Hits of 5 (four on the minor, one on the elite) means it is not
        // counted as a hit; its damage is expected among the friendly-fire figures instead.
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, GameHost.Agent(bob)));
        Act(() => GameHost.Melee(alice, small));
        Act(() => GameHost.Push(alice, elite));
        Act(() => { GameHost.Explosion(alice, boss, 40); GameHost.Agent(alice).Damage.ReceiveExplosionDamage(new pExplosionDamageData { damage = 20 }); });
        Act(() => { GameHost.EnemyCharges(elite); GameHost.Fire(alice, InventorySlot.GearStandard, elite); });
        Act(() => GameHost.Burn(alice, elite, 1000));
        Act(() => GameHost.Burn(alice, boss, 2000));
        Act(() => GameHost.EnemyHits(minor, alice, 30));
        // Alice is the source of Bob's down. Bob's row must show one down and 100 health lost.
        Act(() => GameHost.Down(bob, GameHost.Agent(alice)));
        // Bob stays down for one more frame before Alice revives him; her row must count one
        // revive.
        Frames(1);
        Act(() => GameHost.Revive(alice, bob));

        CombatPlayer aliceRow = Row(alice);
        WeaponCombatStats rifle = aliceRow.FindWeapon((int)InventorySlot.GearStandard, 101);
        WeaponCombatStats shotgun = aliceRow.FindWeapon((int)InventorySlot.GearSpecial, 102);
        WeaponCombatStats hammer = aliceRow.Weapons.Single(w => w.Slot == (int)InventorySlot.GearMelee);
        // Each tuple compares several counters at once, so a failure shows every value of the
        // group.
        Assert.Equal((7L, 5L, 1L), (rifle.Counters.ShotsFired, rifle.Counters.Hits, rifle.Counters.WeakspotHits));
        Assert.Equal((16L, 5L, 0L, 20.0 + 40.0), (shotgun.Counters.ShotsFired, shotgun.Counters.Hits, shotgun.Counters.WeakspotHits, shotgun.Counters.EnemyDamage));
        Assert.Equal(20.0 + 2.0, hammer.Counters.EnemyDamage);
        // Totals add up across weapons: 7 rifle + 16 shotgun = 23 shots, 5 + 5 = 10 hits, and the
        // one weakspot hit.
        Assert.Equal((23L, 10L, 1L), (aliceRow.Total.ShotsFired, aliceRow.Total.Hits, aliceRow.Total.WeakspotHits));
        Assert.Equal(60 + 60 + 22 + (500 - 20 - 2 - 10) + (1500 - 40), aliceRow.Total.EnemyDamage, 3);
        Assert.Equal(10.0 + 90.0, aliceRow.Total.FriendlyFireDamage, 3);
        ImpactCounters impact = aliceRow.Impact;
        // Each of the four kill counters must be exactly one.
        Assert.Equal((1L, 1L, 1L, 1L), (impact.MinorKills, impact.EliteKills, impact.BossKills, impact.MeleeKills));
        Assert.Equal((1L, 1L, 1), (impact.Stagger, impact.Revives, impact.FriendlyFireDeaths));
        Assert.Equal(30.0 + 20.0, impact.HealthLost, 3);
        Assert.Equal(1, Row(bob).Impact.Downs);
        Assert.Equal(100.0, Row(bob).Impact.HealthLost, 3);
        // Reads the tracker's private spawn ledger by name. The four enemies spawned in this level
        // must all count in squad scope.
        SpawnTotal spawns = Internal<SquadSpawnLedger>("CombatTracker", "Spawns").Total(true);
        Assert.Equal((4L, SpawnScope.Squad), (spawns.Created, spawns.Scope));

        // Starting another level must clear every player's totals and impact, and empty the spawn
        // ledger.
        GameHost.StartLevel();
        Frames(2);
        Assert.All(Store.Players, p => Assert.Equal((0.0, 0L, 0L, 0), (p.Total.EnemyDamage, p.Total.ShotsFired, p.Impact.Kills, p.Impact.Downs)));
        Assert.Equal(0L, Internal<SquadSpawnLedger>("CombatTracker", "Spawns").Total(true).Created);
    }

    [Fact]
    public void Job4_ToolsSuppliesAndScans()
    {
        var (alice, bob, bot, glueBot) = Squad();
        GameHost.StartLevel();
        Frames(3);
        EnemyAgent big = GameHost.SpawnEnemy("Big", 1500);
        SentryGunInstance sentry = GameHost.PlaceSentry(bob);
        // Two of the three sentry shots pass true as the third argument; the expected 3 shots and
        // 2 hits follow from that.
        Act(() => { GameHost.SentryFire(sentry, big, true); GameHost.SentryFire(sentry, big, false); GameHost.SentryFire(sentry, big, true, true); });
        MineDeployerInstance mine = GameHost.PlaceMine(bot);
        Frames(1);
        EnemyAgent shooter = GameHost.SpawnEnemy("Shooter", 50);
        // A mine laid by the bot goes off on two enemies; the bot's MineTriggers must be 1 and
        // MineDamage 110.
        Act(() => GameHost.TriggerMine(mine, shooter, big));
        MineDeployerInstance spare = GameHost.PlaceMine(bot);
        Frames(1);
        // The second mine is picked up rather than triggered, which must count as a pickup while
        // both mines count as deployments.
        Act(() => GameHost.PickUpMine(bot, spare));
        LevelGeneration.LG_WeakDoorBladeDamage door = GameHost.SpawnDoor();
        // Gluing the same enemy twice and then a door gives three shots and three hits, but only
        // one glued enemy.
        Act(() => { GameHost.GlueEnemy(glueBot, big); GameHost.GlueEnemy(glueBot, big); GameHost.GlueDoor(glueBot, door); });
        Act(() => { GameHost.EnemyHits(big, bob, 40); GameHost.EnemyHits(big, bot, 40); });
        // Each pack given counts one supply use for the giver and one self use of the matching
        // kind for the receiver: ammo for Bob, medical for the bot, tool for Alice.
        Act(() => GameHost.GivePack(alice, bob, ResourcePackType.Ammo));
        Act(() => GameHost.GivePack(alice, bot, ResourcePackType.Health));
        Act(() => GameHost.GivePack(bot, alice, ResourcePackType.Tool));
        EnemyAgent first = GameHost.SpawnEnemy("First", 30);
        EnemyAgent second = GameHost.SpawnEnemy("Second", 30);
        // Alice's one scan tags two untagged enemies, so it counts one use and two first marks.
        Act(() => GameHost.Scan(alice, first, second));
        GameHost.AddPlayer("Bot", false, true, GameHost.ClassTool.Scanner);
        EnemyAgent third = GameHost.SpawnEnemy("Third", 30);
        // The bot's scan covers a new enemy and the one Alice already tagged, so only one first
        // mark is expected.
        Act(() => GameHost.BotScan(bot, third, first));
        Frames(4);
        // A sleeping scout killed by one weakspot shot must count as a scout kill, a sleeping
        // scout kill and a sleeping minor kill.
        EnemyAgent scout = GameHost.SpawnEnemy("Scout", 15, sleeping: true, scout: true);
        Frames(1);
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, scout, 0, true));

        ImpactCounters bobImpact = Row(bob).Impact, botImpact = Row(bot).Impact, glueBotImpact = Row(glueBot).Impact, aliceImpact = Row(alice).Impact;
        Assert.Equal((3L, 2L, 15.0), (bobImpact.SentryShots, bobImpact.SentryHits, bobImpact.SentryDamage));
        Assert.Equal((2L, 1L, 1L, 110.0), (botImpact.MineDeployments, botImpact.MineTriggers, botImpact.MinePickups, botImpact.MineDamage));
        Assert.Equal((3L, 3L, 1L), (glueBotImpact.GlueShots, glueBotImpact.GlueHits, glueBotImpact.GluedEnemies));
        Assert.Equal(2L, aliceImpact.SupplyUses);
        Assert.Equal(1L, botImpact.SupplyUses);
        Assert.Equal((1L, 1L), (bobImpact.SelfSupplyUses, bobImpact.SelfAmmoUses));
        Assert.Equal((1L, 1L), (botImpact.SelfSupplyUses, botImpact.SelfMedicalUses));
        Assert.Equal((1L, 1L), (aliceImpact.SelfSupplyUses, aliceImpact.SelfToolUses));
        Assert.Equal((1L, 2L), (aliceImpact.ScanUses, aliceImpact.ScanFirstMarks));
        Assert.Equal((1L, 1L), (botImpact.ScanUses, botImpact.ScanFirstMarks));
        Assert.True(first.IsTagged && second.IsTagged && third.IsTagged);
        Assert.Equal((1L, 1L, 1L), (aliceImpact.ScoutKills, aliceImpact.SleepingScoutKills, aliceImpact.SleepingMinorKills));
    }

    [Fact]
    public void Job5_InLevelTableDrawsTheRecordedFiguresAndF8TogglesIt()
    {
        // Switch to English first, because the table's text is matched by its English headers.
        English();
        var (alice, bob, _, _) = Squad();
        GameHost.StartLevel();
        Frames(3);
        EnemyAgent enemy = GameHost.SpawnEnemy("Target", 4000);
        Act(() => GameHost.Burn(alice, enemy, 1500));
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, enemy));
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, enemy, 0, true));
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard));
        Act(() => GameHost.Fire(alice, InventorySlot.GearSpecial, enemy, 0, false, 6));
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, GameHost.Agent(bob)));
        // A hundred frames give the panel time to show the latest figures before its rows are
        // read.
        Frames(100);

        PlayerCombatStats total = Row(alice).Total;
        // The header row, matched by its first cell.
        Assert.Equal(new[] { "Player", "Damage", "Share", "FF", "Accuracy", "Weakspot", "Pellets", "Hit", "Weak" }, Line("Player"));
        // Alice's row is built from her stored totals with the same formatting helpers, so the
        // drawn figures must match what was recorded.
        Assert.Equal(new[]
        {
            "Alice", Damage(total.EnemyDamage), "100.0%", Damage(total.FriendlyFireDamage), Percent(total.Hits, total.ShotsFired), Percent(total.WeakspotHits, total.Hits),
            total.ShotsFired.ToString(), total.Hits.ToString(), total.WeakspotHits.ToString(),
        }, Line("Alice"));
        // Pins the recorded figures themselves, so a counting change is caught even when the
        // drawing matches it.
        Assert.Equal((12L, 8L, 1L, 1554.0), (total.ShotsFired, total.Hits, total.WeakspotHits, total.EnemyDamage));

        // F8 hides the table and saves ShowPanel to the config file; a second F8 shows it and
        // saves true again.
        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        Assert.False(Drawn("Alice"));
        Assert.Contains("ShowPanel = false", File.ReadAllText(_plugin.ConfigPath));
        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        Assert.True(Drawn("Alice"));
        Assert.Contains("ShowPanel = true", File.ReadAllText(_plugin.ConfigPath));
    }

    [Fact]
    public void Job6_SettlementBoardOnSuccessAndFailurePages()
    {
        English();
        var (alice, bob, bot, _) = Squad();
        PlayShortExpedition(alice, bob, bot);
        GameHost.ShowResult(true, 2);
        // The board may take up to 400 frames to appear after the result page opens.
        Assert.True(RunUntil(() => Drawn("Score"), 400));
        // After 120 more frames it must still be shown, within another 120.
        Frames(120);
        Assert.True(RunUntil(() => Drawn("Score"), 120));
        AssertBoardScoredRankedTitled();

        // Keeps the exact ShowImpactBoard line so the F8 checks below can prove it never changed.
        string boardSetting = File.ReadAllLines(_plugin.ConfigPath).Single(l => l.StartsWith("ShowImpactBoard"));
        // One wheel step away from the user moves the success page's font scale by 0.1 from 1 and
        // writes it to the file. The failure page's scale stays at 1.
        Wheel(1f);
        float scale = _plugin.Entry<float>("Results", "SuccessFontScale").Value;
        Assert.Equal(0.1f, Math.Abs(scale - 1f), 3);
        Assert.Contains("SuccessFontScale = " + scale.ToString(System.Globalization.CultureInfo.InvariantCulture), File.ReadAllText(_plugin.ConfigPath));
        Assert.Equal(1f, _plugin.Entry<float>("Results", "FailureFontScale").Value);
        // The opposite step must return the value to exactly 1, written as "1" at the end of its
        // line.
        Wheel(-1f);
        Assert.Contains("SuccessFontScale = 1" + Environment.NewLine, File.ReadAllText(_plugin.ConfigPath));

        // F8 on the result page hides the board for this page only; ShowImpactBoard is checked
        // unchanged afterwards.
        EngineHost.PressKey(KeyCode.F8);
        Frames(3);
        Assert.False(Drawn("Score"));
        EngineHost.PressKey(KeyCode.F8);
        Assert.True(RunUntil(() => Drawn("Score"), 60));
        Assert.Equal(boardSetting, File.ReadAllLines(_plugin.ConfigPath).Single(l => l.StartsWith("ShowImpactBoard")));

        // A new expedition, played so the failure page has fresh figures.
        PlayShortExpedition(alice, bob, bot);
        try
        {
            // This F8 is pressed in the level, before the result page, and the file must then hold
            // ShowResultOverlay = false.
            EngineHost.PressKey(KeyCode.F8);
            Frames(2);
            Assert.Contains("ShowResultOverlay = false", File.ReadAllText(_plugin.ConfigPath));
            GameHost.ShowResult(false);
            // With the overlay off, the failure page must not draw the board for 240 frames, until
            // F8 brings it back.
            Assert.False(RunUntil(() => Drawn("Score"), 240));
            EngineHost.PressKey(KeyCode.F8);
            Assert.True(RunUntil(() => Drawn("Score"), 60));
            AssertBoardScoredRankedTitled();
            EngineHost.PressKey(KeyCode.F8);
            Frames(3);
            Assert.False(Drawn("Score"));
            Assert.Equal(boardSetting, File.ReadAllLines(_plugin.ConfigPath).Single(l => l.StartsWith("ShowImpactBoard")));
        }
        finally
        {
            // Restore both settings even when an assertion fails, since later tests share this
            // config.
            _plugin.Entry<bool>("Panel", "ShowPanel").Value = true;
            _plugin.Entry<bool>("Results", "ShowResultOverlay").Value = true;
        }
    }

    [Fact]
    public void Job7_SettlementFileIsWrittenPerResultPage()
    {
        English();
        // The folder the settlement files are expected in, under the plug-in's directory.
        string folder = Path.Combine(_plugin.PluginDirectory, "CombatPanel-results");
        var (alice, bob, bot, _) = Squad();
        PlayShortExpedition(alice, bob, bot);
        // Files already there from earlier tests are noted, so the new one is found as the single
        // file not in this list.
        string[] before = Results(folder);
        NextSecond();
        GameHost.ShowResult(true, 2);
        Assert.True(RunUntil(() => Results(folder).Length > before.Length, 30));
        string first = Results(folder).Except(before).Single();

        // The file must record the result, the version and all four players. Alice's values must
        // match her row as the board formats them.
        using (JsonDocument file = JsonDocument.Parse(File.ReadAllText(first)))
        {
            JsonElement root = file.RootElement;
            Assert.Equal("success", root.GetProperty("result").GetString());
            Assert.Equal("1.19.19", root.GetProperty("version").GetString());
            JsonElement[] players = root.GetProperty("players").EnumerateArray().ToArray();
            Assert.Equal(new[] { "Alice", "Bob", "Bot", "Bot2" }, players.Select(p => p.GetProperty("name").GetString()).OrderBy(n => n));
            JsonElement aliceJson = players.Single(p => p.GetProperty("name").GetString() == "Alice");
            CombatPlayer row = Row(alice);
            Assert.Equal(row.Impact.HealthLost, aliceJson.GetProperty("counters").GetProperty("healthLost").GetDouble(), 1);
            Assert.StartsWith(Damage(row.Total.EnemyDamage) + " / ", aliceJson.GetProperty("Total damage / share").GetString());
            Assert.Equal(row.Impact.MinorKills.ToString(), aliceJson.GetProperty("Minor kills").GetString());
            // Alice did all the damage in the short expedition, so she is expected in first place
            // with a score above zero.
            Assert.Equal(1, aliceJson.GetProperty("place").GetInt32());
            Assert.InRange(aliceJson.GetProperty("score").GetDouble(), 0.1, 100.0);
        }

        before = Results(folder);
        PlayShortExpedition(alice, bob, bot);
        NextSecond();
        GameHost.ShowResult(false);
        Assert.True(RunUntil(() => Results(folder).Length > before.Length, 30));
        string next = Results(folder).Except(before).Single();
        // A second page one second later must produce a separate file, this time marked as a
        // failure.
        Assert.NotEqual(first, next);
        Assert.Contains("\"result\": \"failure\"", File.ReadAllText(next));
    }

    [Fact]
    public void Job8_SquadExchangeCarriesAPeerRowToTheTableAndBoard()
    {
        English();
        var (alice, bob, _, _) = Squad();
        GameHost.StartLevel();
        Frames(3);
        // A snapshot as a peer would send it for Bob: its figures and the flags that mark which of
        // them are present.
        var snapshot = new SyncSnapshot { Owner = bob.Lookup, EnemyDamage = 321f, KillElite = 2, Stagger = 3 };
        snapshot.Set(SyncFlags.EnemyDamageObserved);
        snapshot.Set(SyncFlags.StatisticsAvailable);
        snapshot.Set(SyncFlags.MeleePresent);
        snapshot.Set(SyncFlags.MeleeDamageObserved);
        snapshot.MeleeEnemyDamage = 55f;
        snapshot.MeleeArchetypeId = 3;
        snapshot.SetMeleeName(GameHost.MeleeWeaponName);
        byte[] packet = SquadPackets.Snapshot(snapshot, 1, SyncProtocol.Version);
        // Builds and parses the packet here first, so a framing error shows up apart from the
        // receive path.
        SquadPacket parsed = SquadPackets.Parse(packet, packet.Length);
        Assert.Equal((SquadPacketKind.Snapshot, 1u, bob.Lookup, 321f), (parsed.Kind, parsed.Generation, parsed.Snapshot.Owner, parsed.Snapshot.EnemyDamage));

        long dropped = SNet.Replication.Dropped;
        // Received as sent by Bob's lookup. The drop counter must not move.
        SNet.Replication.RecieveBytes(new Il2CppStructArray<byte>(packet), (uint)packet.Length, bob.Lookup);
        Assert.Equal(dropped, SNet.Replication.Dropped);
        Frames(100);
        // The table's second column, damage, shows the peer's figure.
        Assert.Equal("321.0", Line("Bob").ElementAtOrDefault(1));
        // Bob's locally tracked total did not observe enemy damage, so the 321.0 shown can only
        // come from the snapshot.
        Assert.False(Row(bob).Total.EnemyDamageObserved);

        string folder = Path.Combine(_plugin.PluginDirectory, "CombatPanel-results");
        string[] before = Results(folder);
        NextSecond();
        GameHost.ShowResult(true);
        Assert.True(RunUntil(() => Results(folder).Length > before.Length, 30));
        using JsonDocument file = JsonDocument.Parse(File.ReadAllText(Results(folder).Except(before).Single()));
        JsonElement bobJson = file.RootElement.GetProperty("players").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "Bob");
        // The peer's figures, melee damage included, must also reach the settlement file.
        Assert.StartsWith("321.0 / ", bobJson.GetProperty("Total damage / share").GetString());
        Assert.Equal("2", bobJson.GetProperty("Elite kills").GetString());
        Assert.Equal("3", bobJson.GetProperty("Stagger").GetString());
        Assert.EndsWith("/ 55.0", bobJson.GetProperty("Melee kills / sleeping / damage").GetString());
    }

    [Fact]
    public void Job9_WeaponModEventsAreCountedOnlyWhenItIsLoaded()
    {
        // The weapon mod's assembly must not be loaded yet, and neither bridge may have been
        // armed.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "ExtraWeaponCustomization");
        Assert.DoesNotContain(_plugin.Log, line => line.Contains("EWC projectile bridge armed") || line.Contains("EWC damage bridge armed"));

        var (alice, _, _, _) = Squad();
        GameHost.StartLevel();
        Frames(3);
        EnemyAgent enemy = GameHost.SpawnEnemy("Target", 1000);
        Frames(1);
        WeaponCombatStats rifle = Row(alice).FindWeapon((int)InventorySlot.GearStandard, 101);
        WeaponCombatStats shotgun = Row(alice).FindWeapon((int)InventorySlot.GearSpecial, 102);
        // Counter values before the mod's events, so the checks below see only their effect.
        var before = (rifle.Counters.ShotsFired, rifle.Counters.Hits, RifleDamage: rifle.Counters.EnemyDamage, ShotgunDamage: shotgun.Counters.EnemyDamage);

        int mark = _plugin.LogCount;
        // The bridges must arm once the mod's assembly loads, which happens inside this call.
        PlayWeaponModShots(alice, enemy);
        Assert.Contains(_plugin.LogSince(mark), line => line.Contains("EWC projectile bridge armed"));
        Assert.Contains(_plugin.LogSince(mark), line => line.Contains("EWC damage bridge armed"));
        // The 10-point projectile hit on the rifle slot must add one shot, one hit and 10 damage
        // to the rifle.
        Assert.Equal((before.ShotsFired + 1, before.Hits + 1, before.RifleDamage + 10.0), (rifle.Counters.ShotsFired, rifle.Counters.Hits, rifle.Counters.EnemyDamage));
        // The 25-point explosive hit tagged with GearSpecial must go to the shotgun's damage.
        Assert.Equal(before.ShotgunDamage + 25.0, shotgun.Counters.EnemyDamage, 3);
    }

    /// <summary>Kept apart so the weapon mod's assembly loads only when this runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void PlayWeaponModShots(SNet_Player alice, EnemyAgent enemy)
    {
        // The CLR compiles this method, and loads the assembly of the types it uses, only when it
        // is first called. NoInlining keeps it from being merged into the test.
        Frames(2);
        EWC.CustomWeapon.Projectile projectile = EWC.API.ApiHost.SpawnProjectile(GameHost.Agent(alice), InventorySlot.GearStandard, 10f);
        EWC.API.ApiHost.Hit(projectile, enemy.Damage.DamageLimbs[0]);
        EWC.API.ApiHost.Destroy(projectile);
        Frames(1);
        EWC.API.ApiHost.Damage(EWC.API.DamageSource.Explosive, GameHost.Agent(alice), enemy.Damage.DamageLimbs[0], 25f, InventorySlot.GearSpecial);
        Frames(1);
    }

    /// <summary>
    /// Sets the config entry only when it differs. The assertion right after requires the language
    /// change to apply without waiting for a frame.
    /// </summary>
    private void English()
    {
        BepInEx.Configuration.ConfigEntry<string> language = _plugin.Entry<string>("General", "Language");
        if (language.Value != "en") language.Value = "en";
        Assert.True(CombatStrings.English);
    }

    /// <summary>
    /// Reads the plug-in's private static weight array by reflection. The casts throw if the method
    /// is renamed or returns another type.
    /// </summary>
    private static double[] ScoringWeights() =>
        (double[])typeof(Plugin).GetMethod("ScoringWeights", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);

    /// <summary>
    /// A missing folder counts as no files, so a count compare works before the first file is
    /// written.
    /// </summary>
    private static string[] Results(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder, "CombatPanel-results-*.json") : Array.Empty<string>();

    /// <summary>A settlement file is named to the second, so a new result page waits for the next second.</summary>
    private static void NextSecond()
    {
        // The current whole second since DateTime's epoch.
        long second = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
        // Waits for the second to change, at most 1500 ms. If time is up first, the call returns
        // anyway.
        SpinWait.SpinUntil(() => DateTime.Now.Ticks / TimeSpan.TicksPerSecond != second, 1500);
    }

    /// <summary>One wheel notch with the pointer on the board.</summary>
    private static void Wheel(float delta)
    {
        // First throws when the "Score" label was not drawn in the last frame, so the board must
        // be showing.
        EngineHost.DrawnItem label = EngineHost.Drawn.First(d => d.Text == "Score");
        // Two pixels inside the label's top left corner, in IMGUI's top-left coordinates, puts the
        // pointer on the board.
        EngineHost.MousePosition = new Vector2(label.Rect.x + 2f, label.Rect.y + 2f);
        EngineHost.Scroll(delta);
        // The turn only happens during the next frame; three frames let the plug-in apply it and
        // save it.
        Frames(3);
    }

    private static void Act(Action action)
    {
        // One frame after each action lets the plug-in's per-frame work see it before the next
        // one.
        action();
        Frames(1);
    }

    /// <summary>
    /// Checks the condition after each frame, never before the first, and gives up after the given
    /// count. RunUntil(c, 30) runs at most 30 frames.
    /// </summary>
    private static bool RunUntil(Func<bool> condition, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            EngineHost.Frame();
            if (condition()) return true;
        }
        return false;
    }

    /// <summary>
    /// Starting the level clears the previous figures, so every call leaves the same known state.
    /// This is a kill or two, a hit on Alice, a down and revive, and burn damage.
    /// </summary>
    private static void PlayShortExpedition(SNet_Player alice, SNet_Player bob, SNet_Player bot)
    {
        GameHost.StartLevel();
        Frames(3);
        EnemyAgent minor = GameHost.SpawnEnemy("Minor", 30);
        EnemyAgent elite = GameHost.SpawnEnemy("Elite", 300);
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, minor, 0, true));
        Act(() => GameHost.Fire(alice, InventorySlot.GearStandard, minor));
        Act(() => GameHost.Fire(alice, InventorySlot.GearSpecial, elite));
        Act(() => GameHost.EnemyHits(elite, alice, 25));
        Act(() => GameHost.Down(bob, elite));
        Frames(1);
        Act(() => GameHost.Revive(alice, bob));
        Act(() => GameHost.Burn(alice, elite, 500));
    }

    /// <summary>Every player column: "#rank name", a score out of 100, ranks that follow the scores, and a title.</summary>
    private static void AssertBoardScoredRankedTitled()
    {
        // Each line's first cell is its header, so Skip(1) leaves one cell per player column.
        List<string> players = Line("Player").Skip(1).ToList();
        List<double> scores = Line("Score").Skip(1).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        List<string> titles = Line("Rating").Skip(1).ToList();
        Assert.Equal(4, players.Count);
        // Player cells read "#rank name"; the name is whatever follows the first space.
        Assert.Equal(new[] { "Alice", "Bob", "Bot", "Bot2" }, players.Select(p => p.Substring(p.IndexOf(' ') + 1)).OrderBy(n => n));
        Assert.Equal(4, scores.Count);
        Assert.All(scores, s => Assert.InRange(s, 0.0, 100.0));
        // Columns must run from the highest score down.
        Assert.Equal(scores.OrderByDescending(s => s), scores);
        for (int i = 0; i < players.Count; i++)
        {
            // Rank is one plus the number of strictly higher scores, so ties share a rank: scores
            // 80, 50, 50, 10 give #1, #2, #2, #4.
            Assert.Equal("#" + (1 + scores.Count(s => s > scores[i])), players[i].Substring(0, players[i].IndexOf(' ')));
        }
        Assert.True(scores[0] > 0.0);
        Assert.Equal(4, titles.Count);
        // Every column needs a real title, not blank and not the placeholder text.
        Assert.All(titles, t => Assert.False(string.IsNullOrWhiteSpace(t) || t == CombatStrings.Placeholder));
    }
}
