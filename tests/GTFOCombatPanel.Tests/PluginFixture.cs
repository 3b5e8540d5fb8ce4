using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SelroTra.GTFOCombatPanel;
using SNetwork;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTFOCombatPanel.Tests;

[CollectionDefinition(Name)]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
    public const string Name = "plug-in";
}

/// <summary>Runs the tests of a class in the order of their names (Job1 ... Job9).</summary>
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(test => test.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>
/// One BepInEx tree in a temp folder, the plug-in DLL in its plugins folder, the chainloader's
/// load of it, and the game host made ready. Every line the plug-in logs is kept.
/// </summary>
public sealed class PluginFixture : IDisposable
{
    public const string Guid = "SelroTra.GTFOCombatPanel";
    private readonly List<string> _log = new();
    private readonly List<string> _errors = new();

    public PluginFixture()
    {
        Root = Path.Combine(Path.GetTempPath(), "combatpanel-tests-" + Environment.ProcessId);
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        PluginDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        foreach (string folder in new[] { "CombatPanel-config", "CombatPanel-results" })
        {
            string path = Path.Combine(PluginDirectory, folder);
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        Paths.Init(Root);
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(Paths.PluginPath, "GTFOCombatPanel.dll"), true);
        ManualLogSource.Written += (_, entry) =>
        {
            lock (_log)
            {
                _log.Add(entry.Data?.ToString() ?? string.Empty);
                if (entry.Level is LogLevel.Error or LogLevel.Fatal) _errors.Add(entry.Data?.ToString());
            }
        };
        IL2CPPChainloader.Instance.LoadPlugins();
        LoadLog = Log.ToList();
        GameHost.Init();
    }

    public string Root { get; }

    /// <summary>The folder of the loaded plug-in DLL: scoring.json and the settlement files go beside it.</summary>
    public string PluginDirectory { get; }

    /// <summary>The lines logged while the chainloader loaded the plug-in.</summary>
    public IReadOnlyList<string> LoadLog { get; }

    public IReadOnlyList<string> Log
    {
        get
        {
            lock (_log) return _log.ToList();
        }
    }

    /// <summary>Error and fatal lines logged by anyone since the load.</summary>
    public IReadOnlyList<string> Errors
    {
        get
        {
            lock (_log) return _errors.ToList();
        }
    }

    public string ConfigPath => Path.Combine(Paths.ConfigPath, Guid + ".cfg");

    public string ScoringPath => Path.Combine(PluginDirectory, "CombatPanel-config", "scoring.json");

    public ConfigFile Config => ((BasePlugin)IL2CPPChainloader.Instance.Plugins[Guid].Instance).Config;

    public ConfigEntry<T> Entry<T>(string section, string key) => (ConfigEntry<T>)Config[section, key];

    /// <summary>The tracker's own store of measured players (internal to the plug-in).</summary>
    public static CombatStatsStore Store => Internal<CombatStatsStore>("CombatTracker", "Store");

    public static T Internal<T>(string type, string member)
    {
        Type owner = typeof(Plugin).Assembly.GetType("SelroTra.GTFOCombatPanel." + type, true);
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        return (T)(owner.GetField(member, flags)?.GetValue(null) ?? owner.GetProperty(member, flags)?.GetValue(null));
    }

    public static CombatPlayer Row(SNet_Player player) => Store.TryGet(player.Lookup, out CombatPlayer row) ? row : null;

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.Frame();
    }

    /// <summary>Runs frames in real time until the condition holds (file watchers need the clock to move).</summary>
    public static bool FramesUntil(Func<bool> condition, int milliseconds = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < end)
        {
            EngineHost.Frame();
            if (condition()) return true;
            Thread.Sleep(15);
        }
        return condition();
    }

    public int LogCount => Log.Count;

    public IEnumerable<string> LogSince(int mark) => Log.Skip(mark);

    /// <summary>The squad every job plays with: the local host, a remote human and two bots.</summary>
    public static (SNet_Player Alice, SNet_Player Bob, SNet_Player Bot, SNet_Player GlueBot) Squad()
    {
        GameHost.ResetToLobby();
        return (GameHost.AddPlayer("Alice", true, false, GameHost.ClassTool.Scanner),
            GameHost.AddPlayer("Bob", false, false, GameHost.ClassTool.Sentry),
            GameHost.AddPlayer("Bot", false, true, GameHost.ClassTool.Mines),
            GameHost.AddPlayer("Bot2", false, true, GameHost.ClassTool.Glue));
    }

    /// <summary>The labels on one drawn line (same top edge as the first label with this text), left to right.</summary>
    public static List<string> Line(string first)
    {
        EngineHost.DrawnItem head = EngineHost.Drawn.FirstOrDefault(d => d.Kind == "Label" && d.Text == first);
        if (head == null) return new List<string>();
        return EngineHost.Drawn.Where(d => d.Kind == "Label" && Math.Abs(d.Rect.y - head.Rect.y) < 0.5f)
            .OrderBy(d => d.Rect.x).Select(d => d.Text).ToList();
    }

    public static bool Drawn(string text) => EngineHost.Drawn.Any(d => d.Kind == "Label" && d.Text == text);

    public static string Damage(double amount) => amount.ToString("#,0.0", CultureInfo.InvariantCulture);

    public static string Percent(long part, long whole) => (part * 100.0 / whole).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}
