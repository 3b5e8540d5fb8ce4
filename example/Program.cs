// The start: lays out a BepInEx folder tree, loads the plug-in from it through the loader stand-in,
// plays a short expedition on the game stand-in and prints what the plug-in drew, logged and wrote.
// The host never names the plug-in's types: the plug-in runs only as the loader loaded it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Enemies;
using Gear;
using Player;
using SNetwork;
using UnityEngine;

namespace Example;

internal static class Program
{
    private enum Role
    {
        Solo,
        Host,
        Client,
    }

    private const string PluginFile = "GTFOCombatPanel.dll";
    private const string HarmonyFile = "0Harmony.dll";
    private const string WeaponModFile = "ExtraWeaponCustomization.dll";
    private const float FrameSeconds = 1f / 60f;
    private const int SteadyFrames = 10;

    private const string Usage =
        "Usage: dotnet run --project example -- [options]\n" +
        "  --root DIR                  game root to lay the BepInEx folders out in (default ./run,\n" +
        "                              ./run-host or ./run-client)\n" +
        "  --ewc                       load the weapon-mod stand-in too and fire one of its projectile weapons\n" +
        "  --fail                      end on the failure page instead of the success page\n" +
        "  --host LOCALPORT PEERPORT   play Alice, the host, with a second process over UDP on 127.0.0.1\n" +
        "  --client LOCALPORT PEERPORT play Bob, the client, with a second process over UDP on 127.0.0.1\n" +
        "  --help                      this text\n" +
        "A pair is two processes started together from one build, for example:\n" +
        "  dotnet build example && { dotnet run --no-build --project example -- --host 47101 47102 \\\n" +
        "  < /dev/null > host.log & dotnet run --no-build --project example -- --client 47102 47101; wait; }\n" +
        "After the play the last page stays up until standard input ends (Ctrl-D); each line is a key for one\n" +
        "frame (F8, any KeyCode name) or a turn of the wheel over the board (wheel +1, wheel -1).";

    private static readonly ConcurrentQueue<string> _lines = new();
    private static readonly HashSet<string> _listed = new(StringComparer.Ordinal);
    private static volatile bool _inputEnded;
    private static string _root;
    private static bool _ewc;
    private static bool _fail;
    private static Role _role = Role.Solo;
    private static int _localPort;
    private static int _peerPort;
    private static DateTime _started;

    private static int Main(string[] args)
    {
        if (!ParseOptions(args, out bool help))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        if (help)
        {
            Console.WriteLine(Usage);
            return 0;
        }
        _root ??= _role switch
        {
            Role.Host => "run-host",
            Role.Client => "run-client",
            _ => "run",
        };
        _started = DateTime.Now.AddSeconds(-1);
        if (!LoadPlugins()) return 1;

        // Alice is the host; alone, this game is hers and Bob's game does not run the plug-in.
        if (_role != Role.Solo) GameHost.SetLoopback(_localPort, _peerPort);
        SNet_Player alice = GameHost.AddPlayer("Alice", _role != Role.Client, tool: GameHost.ClassTool.Scanner);
        SNet_Player bob = GameHost.AddPlayer("Bob", _role == Role.Client, tool: GameHost.ClassTool.Sentry);
        GameHost.SetMaster(alice);
        SNet_Player mineBot = GameHost.AddPlayer("Bot Cora", false, true, GameHost.ClassTool.Mines);
        SNet_Player glueBot = GameHost.AddPlayer("Bot Dax", false, true, GameHost.ClassTool.Glue);

        PlayFirstExpedition(alice, bob, mineBot, glueBot);
        PlaySecondExpedition(alice, bob);
        KeepPageUp();

        if (EngineHost.Exceptions.Count > 0)
        {
            Section("Exceptions the engine caught");
            foreach (Exception exception in EngineHost.Exceptions) Console.WriteLine(exception);
        }
        return 0;
    }

    private static bool ParseOptions(string[] args, out bool help)
    {
        help = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--help":
                case "-h":
                    help = true;
                    break;
                case "--root" when i + 1 < args.Length:
                    _root = args[++i];
                    break;
                case "--ewc":
                    _ewc = true;
                    break;
                case "--fail":
                    _fail = true;
                    break;
                case "--host" or "--client" when i + 2 < args.Length:
                    _role = args[i] == "--host" ? Role.Host : Role.Client;
                    if (!int.TryParse(args[++i], out _localPort) || !int.TryParse(args[++i], out _peerPort)) return false;
                    break;
                default:
                    Console.Error.WriteLine($"unknown or incomplete option: {args[i]}");
                    return false;
            }
        }
        return true;
    }

    /// <summary>The mod loader's part: the folders, the plug-in files in BepInEx/plugins, then the chainloader.</summary>
    private static bool LoadPlugins()
    {
        Section("Loading the plug-in");
        Paths.Init(_root);
        Console.WriteLine($"game root: {Paths.GameRootPath}");
        CopyToPlugins(PluginFile);
        // Harmony is found beside the host when the host carries it; otherwise the loader finds it among the plug-ins.
        if (!HostCarries(HarmonyFile)) CopyToPlugins(HarmonyFile);
        if (_ewc) CopyToPlugins(WeaponModFile);
        else File.Delete(Path.Combine(Paths.PluginPath, WeaponModFile));
        Console.WriteLine($"plug-in folder: {string.Join(", ", Directory.EnumerateFiles(Paths.PluginPath, "*.dll").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal))}");
        // Files load in name order, so the weapon mod is loaded before the plug-in, as it is in the game.
        IL2CPPChainloader.Instance.LoadPlugins();
        if (IL2CPPChainloader.Instance.Plugins.Count == 0)
        {
            Console.Error.WriteLine("the plug-in did not load; see the log above");
            return false;
        }
        foreach (PluginInfo plugin in IL2CPPChainloader.Instance.Plugins.Values) Console.WriteLine($"loaded {plugin} from {plugin.Location}");
        return true;
    }

    private static void CopyToPlugins(string file)
    {
        string source = Path.Combine(AppContext.BaseDirectory, file);
        if (!File.Exists(source)) throw new FileNotFoundException($"{file} is not beside the host", source);
        File.Copy(source, Path.Combine(Paths.PluginPath, file), true);
    }

    private static bool HostCarries(string file)
    {
        string assemblies = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty;
        return assemblies.Split(Path.PathSeparator).Any(path => string.Equals(Path.GetFileName(path), file, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// One expedition with everything the plug-in counts. Both games of a pair play the same script,
    /// as every game of a session sees the whole squad: the game stand-in runs the local player
    /// through its own gear and bots on the master, and every other player through what its
    /// machine would send. Alone, Bob is such a squad mate whose game does not run the plug-in.
    /// </summary>
    private static void PlayFirstExpedition(SNet_Player alice, SNet_Player bob, SNet_Player mineBot, SNet_Player glueBot)
    {
        Section("Expedition 1: the level loads");
        GameHost.StartLevel("A1", "Stand-in Expedition");
        WaitForPeer();
        // Minor, elite and boss by HealthMax against KillMinorMaxHealth (120) and KillEliteMaxHealth (1000).
        EnemyAgent minor = GameHost.SpawnEnemy("Striker", 100f);
        EnemyAgent elite = GameHost.SpawnEnemy("Shooter", 400f);
        EnemyAgent boss = GameHost.SpawnEnemy("Tank", 1000f);
        EnemyAgent sleeper = GameHost.SpawnEnemy("Sleeper", 60f, sleeping: true);
        EnemyAgent scout = GameHost.SpawnEnemy("Scout", 40f, sleeping: true, scout: true);
        Frames(2);
        Console.WriteLine("enemies: Striker 100 (minor), Shooter 400 (elite), Tank 1000 (boss), Sleeper 60 (asleep), Scout 40 (asleep)");

        Console.WriteLine("Alice: rifle at the Striker: body, weakspot, a miss, body, weakspot (60); shotgun, 8 of 8 pellets (32); a rifle round kills it");
        GameHost.Fire(alice, InventorySlot.GearStandard, minor);
        GameHost.Fire(alice, InventorySlot.GearStandard, minor, weakspot: true);
        GameHost.Fire(alice, InventorySlot.GearStandard);
        GameHost.Fire(alice, InventorySlot.GearStandard, minor);
        GameHost.Fire(alice, InventorySlot.GearStandard, minor, weakspot: true);
        GameHost.Fire(alice, InventorySlot.GearSpecial, minor);
        GameHost.Fire(alice, InventorySlot.GearStandard, minor);
        Console.WriteLine("Alice: shotgun at the Tank, 5 of 8 pellets land (20); the Tank winds up an attack and her rifle round interrupts it");
        GameHost.Fire(alice, InventorySlot.GearSpecial, boss, pelletsOnTarget: 5);
        GameHost.EnemyCharges(boss);
        GameHost.Fire(alice, InventorySlot.GearStandard, boss);
        Frames(2);
        Console.WriteLine("Alice: a melee blow on the sleeping Scout's head kills it (40)");
        GameHost.Melee(alice, scout, weakspot: true);
        Console.WriteLine("Alice: a scanner sweep tags the Shooter and the Tank");
        GameHost.Scan(alice, elite, boss);
        Console.WriteLine("Alice: gives Bob an ammo pack");
        GameHost.GivePack(alice, bob, ResourcePackType.Ammo);
        Frames(2);

        Console.WriteLine("Bob: rifle 3 hits on the Shooter, shotgun 8/8 pellets, one rifle round into Alice (friendly fire)");
        for (int i = 0; i < 3; i++) GameHost.Fire(bob, InventorySlot.GearStandard, elite);
        GameHost.Fire(bob, InventorySlot.GearSpecial, elite);
        GameHost.Fire(bob, InventorySlot.GearStandard, GameHost.Agent(alice));
        Console.WriteLine("Bob: places a sentry; it fires three rounds into the Shooter and misses once");
        SentryGunInstance sentry = GameHost.PlaceSentry(bob);
        for (int i = 0; i < 3; i++) GameHost.SentryFire(sentry, elite);
        GameHost.SentryFire(sentry, elite, hit: false);
        Console.WriteLine("Bob: an explosive shotgun round finishes the Shooter (350)");
        GameHost.Explosion(bob, elite, 350f);
        Frames(2);

        Console.WriteLine("Bot Cora: a mine blows up under the Sleeper and the Tank; a second mine is picked up again; rifle and shotgun at the Tank");
        MineDeployerInstance mine = GameHost.PlaceMine(mineBot);
        GameHost.TriggerMine(mine, sleeper, boss);
        GameHost.PickUpMine(mineBot, GameHost.PlaceMine(mineBot));
        GameHost.Fire(mineBot, InventorySlot.GearStandard, boss);
        GameHost.Fire(mineBot, InventorySlot.GearSpecial, boss);
        Frames(2);

        Console.WriteLine("Bot Dax: glue on the Tank and on a door the Tank then beats on; rifle and shotgun at the Tank");
        GameHost.GlueEnemy(glueBot, boss);
        LevelGeneration.LG_WeakDoorBladeDamage door = GameHost.SpawnDoor();
        GameHost.GlueDoor(glueBot, door);
        GameHost.EnemyHitsDoor(boss, door, 30f);
        GameHost.Fire(glueBot, InventorySlot.GearStandard, boss);
        GameHost.Fire(glueBot, InventorySlot.GearSpecial, boss);
        Frames(2);

        if (_ewc)
        {
            Console.WriteLine("Alice: the weapon mod's projectile shotgun: one projectile hits the Tank (15), then its explosive damage (25)");
            FireProjectileWeapon(alice, boss);
            Frames(2);
        }

        Console.WriteLine("The Tank hits Alice (30), Bob gives her a medical pack; the Tank downs Bob and Alice revives him");
        GameHost.EnemyHits(boss, alice, 30f);
        GameHost.GivePack(bob, alice, ResourcePackType.Health);
        GameHost.Down(bob, boss);
        Frames(2);
        GameHost.Revive(alice, bob);
        Console.WriteLine("Alice: fire (20) and an explosive shotgun round (1000) kill the Tank");
        GameHost.Burn(alice, boss, 20f);
        GameHost.Explosion(alice, boss, 1000f);
        Settle();
        Print("In level");

        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        Print("In level, after F8 (hidden)");
        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        Print("In level, after F8 again (shown)");

        ShowResult();
        Files();
    }

    /// <summary>A second, short expedition: the counters start from zero and the result page writes its own file.</summary>
    private static void PlaySecondExpedition(SNet_Player alice, SNet_Player bob)
    {
        Section("Expedition 2: back to the lobby, the next level loads");
        GameHost.StartLevel("A2", "Second Stand-in Expedition");
        WaitForPeer();
        EnemyAgent enemy = GameHost.SpawnEnemy("Striker", 100f);
        Frames(2);
        Console.WriteLine("Alice: two rifle hits on a Striker; Bob: one rifle hit and one miss");
        GameHost.Fire(alice, InventorySlot.GearStandard, enemy);
        GameHost.Fire(alice, InventorySlot.GearStandard, enemy);
        GameHost.Fire(bob, InventorySlot.GearStandard, enemy);
        GameHost.Fire(bob, InventorySlot.GearStandard);
        Settle();
        Print("Expedition 2: in level");
        ShowResult();
        Files();
    }

    /// <summary>Only the weapon-mod stand-in's calls, so its assembly is touched only with --ewc.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void FireProjectileWeapon(SNet_Player owner, EnemyAgent enemy)
    {
        PlayerAgent agent = GameHost.Agent(owner);
        Dam_EnemyDamageLimb limb = enemy.Damage.DamageLimbs[0];
        EWC.CustomWeapon.Projectile projectile = EWC.API.ApiHost.SpawnProjectile(agent, InventorySlot.GearSpecial, 15f);
        EWC.API.ApiHost.Hit(projectile, limb);
        EWC.API.ApiHost.Destroy(projectile);
        EWC.API.ApiHost.Damage(EWC.API.DamageSource.Explosive, agent, limb, 25f, InventorySlot.GearSpecial);
    }

    private static void ShowResult()
    {
        GameHost.ShowResult(!_fail, 2);
        // Real time passes on the page, so the board settles, the file is written (one a second at
        // most) and, in a pair, the last snapshots arrive.
        RunFor(_role == Role.Solo ? 2.5 : 6);
        Print(_fail ? "Result page (failure)" : "Result page (success)");
    }

    /// <summary>
    /// The last page stays up, running frames in real time (so an edit of the .cfg or scoring.json
    /// is picked up), until standard input ends; each line is a key for one frame or a turn of the wheel.
    /// </summary>
    private static void KeepPageUp()
    {
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) _lines.Enqueue(line);
            _inputEnded = true;
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();
        Thread.Sleep(100);
        if (_inputEnded && _lines.IsEmpty) return;

        Section("The page stays up until standard input ends (Ctrl-D); a line: F8, any KeyCode name, wheel +1, wheel -1");
        // A screen is printed once it has held for a few frames, so a frame or two the board is
        // rebuilt in does not print a page each time.
        string shown = EngineHost.Screen();
        string last = shown;
        int steady = SteadyFrames;
        while (!_inputEnded || !_lines.IsEmpty || steady < SteadyFrames)
        {
            if (_lines.TryDequeue(out string line)) Apply(line.Trim());
            EngineHost.Frame(FrameSeconds);
            string screen = EngineHost.Screen();
            steady = screen == last ? steady + 1 : 0;
            last = screen;
            if (steady == SteadyFrames && screen != shown)
            {
                shown = screen;
                Print("The page changed");
            }
            Thread.Sleep((int)(FrameSeconds * 1000));
        }
        Files();
    }

    private static void Apply(string line)
    {
        if (line.Length == 0) return;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words[0].Equals("wheel", StringComparison.OrdinalIgnoreCase) && words.Length == 2 && float.TryParse(words[1], out float notches))
        {
            EngineHost.MousePosition = DrawnCentre();
            EngineHost.Scroll(notches);
            Console.WriteLine($"> wheel {notches:+0;-0} at {EngineHost.MousePosition}");
        }
        else if (Enum.TryParse(line, true, out KeyCode key) && Enum.IsDefined(key))
        {
            EngineHost.PressKey(key);
            Console.WriteLine($"> key {key}");
        }
        else
        {
            Console.WriteLine($"> not a key or a wheel turn: {line}");
        }
    }

    /// <summary>The centre of what the last frame drew: the board, on a result page.</summary>
    private static Vector2 DrawnCentre()
    {
        IReadOnlyList<EngineHost.DrawnItem> drawn = EngineHost.Drawn;
        if (drawn.Count == 0) return new Vector2(Screen.width / 2f, Screen.height / 2f);
        float left = drawn.Min(d => d.Rect.x);
        float top = drawn.Min(d => d.Rect.y);
        float right = drawn.Max(d => d.Rect.x + d.Rect.width);
        float bottom = drawn.Max(d => d.Rect.y + d.Rect.height);
        return new Vector2((left + right) / 2f, (top + bottom) / 2f);
    }

    /// <summary>In a pair, both games run frames until the other one is surely up and the handshake is done.</summary>
    private static void WaitForPeer()
    {
        if (_role != Role.Solo) RunFor(5);
        else Frames(2);
    }

    /// <summary>
    /// Frames until the table stands: it hangs under the flashlight icon once the icon has been
    /// measured steadily for a second. In a pair this is real time, so the snapshots cross over too.
    /// </summary>
    private static void Settle()
    {
        if (_role != Role.Solo) RunFor(4);
        else Frames(150);
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineHost.Frame(FrameSeconds);
    }

    private static void RunFor(double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            EngineHost.Frame(FrameSeconds);
            Thread.Sleep((int)(FrameSeconds * 1000));
        }
    }

    private static void Print(string title)
    {
        Section(title);
        string screen = EngineHost.Screen();
        Console.Write(screen.Length == 0 ? "(nothing drawn)\n" : screen);
    }

    /// <summary>
    /// The files not listed yet: the .cfg and scoring.json (written by this run or kept from an
    /// earlier one), the settlement files this run wrote, the log.
    /// </summary>
    private static void Files()
    {
        var files = new List<string>(Directory.EnumerateFiles(Paths.ConfigPath, "*.cfg"));
        files.Add(Path.Combine(Paths.PluginPath, "CombatPanel-config", "scoring.json"));
        string results = Path.Combine(Paths.PluginPath, "CombatPanel-results");
        if (Directory.Exists(results))
            files.AddRange(Directory.EnumerateFiles(results, "*.json").Where(f => File.GetLastWriteTime(f) >= _started).OrderBy(f => f, StringComparer.Ordinal));
        files.Add(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        List<string> shown = files.Where(f => File.Exists(f) && _listed.Add(f)).ToList();
        if (shown.Count == 0) return;
        Section("Files");
        foreach (string file in shown) Console.WriteLine(File.GetLastWriteTime(file) >= _started ? file : file + " (kept from an earlier run)");
    }

    private static void Section(string title)
    {
        Console.WriteLine();
        Console.WriteLine($"=== {title} ===");
    }
}
