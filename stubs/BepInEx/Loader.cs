// Stand-in for the BepInEx 6 IL2CPP loader: plug-in metadata, the plug-in base class, the folder layout
// (Paths) and the chainloader that finds, creates and loads plug-ins from BepInEx/plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public object Instance { get; internal set; }

        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>The loader's folders under the game root the host gives to Init.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string PluginPath { get; private set; }

        /// <summary>root/BepInEx, root/BepInEx/config and root/BepInEx/plugins; the folders are created.</summary>
        public static void Init(string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot)) throw new ArgumentNullException(nameof(gameRoot));
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Log and Config come from the class's [BepInPlugin], as the loader makes them.</summary>
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            if (Paths.ConfigPath == null) throw new InvalidOperationException("Paths.Init must run before a plug-in is created");
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component on its own GameObject named after the type, kept across scenes; injected types are registered first.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase => IL2CPPChainloader.AddUnityComponent<T>();
    }

    public sealed class IL2CPPChainloader
    {
        private static readonly object s_gate = new();
        private static bool s_resolverInstalled;

        public static IL2CPPChainloader Instance { get; private set; } = new IL2CPPChainloader();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public ManualLogSource Log { get; } = new ManualLogSource("BepInEx");

        public static T AddUnityComponent<T>() where T : Il2CppObjectBase
        {
            if (!typeof(Component).IsAssignableFrom(typeof(T)))
                throw new ArgumentException($"{typeof(T).FullName} is not a Unity component");
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T))) ClassInjector.RegisterTypeInIl2Cpp(typeof(T));
            var holder = new GameObject(typeof(T).Name) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return (T)(object)holder.AddComponent(typeof(T));
        }

        /// <summary>
        /// Loads every *.dll under Paths.PluginPath, creates each [BepInPlugin] BasePlugin it holds and calls
        /// Load, recording it in Plugins by GUID. A plug-in that fails is logged and skipped, as the loader does.
        /// </summary>
        public void LoadPlugins()
        {
            if (Paths.PluginPath == null) throw new InvalidOperationException("Paths.Init must run before the chainloader");
            ManualLogSource.StartLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            InstallResolver();
            Log.LogMessage("Chainloader ready");
            // Plug-ins load in ordinal file-path order only. This stub reads no [BepInDependency],
            // [BepInIncompatibility] or [BepInProcess] attributes, unlike BepInEx, which sorts
            // plug-ins by their declared dependencies and skips any whose hard dependencies are
            // missing.
            foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                Type[] types;
                try
                {
                    assembly = LoadAssembly(file);
                    // Every DLL is loaded and its types are reflected here. BepInEx instead scans
                    // plug-in metadata with Mono.Cecil and loads only the assemblies that hold
                    // plug-ins.
                    types = assembly.GetTypes();
                }
                catch (Exception error)
                {
                    Log.LogWarning($"Skipping {Path.GetFileName(file)}: {error.Message}");
                    continue;
                }
                foreach (Type type in types.Where(t => !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    if (Plugins.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = metadata, Location = file };
                    Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    try
                    {
                        var plugin = (BasePlugin)Activator.CreateInstance(type);
                        info.Instance = plugin;
                        Plugins[metadata.GUID] = info;
                        plugin.Load();
                    }
                    catch (Exception error)
                    {
                        Exception cause = error is TargetInvocationException { InnerException: not null } ? error.InnerException : error;
                        Plugins.Remove(metadata.GUID);
                        Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {cause}");
                    }
                }
            }
            Log.LogMessage($"Chainloader startup complete: {Plugins.Count} plug-in(s) loaded");
        }

        /// <summary>An assembly already in the process (the host may reference it) is used as it is, not loaded twice.</summary>
        private static Assembly LoadAssembly(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name) && a.GetName().Name == name.Name) ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
        }

        /// <summary>Dependencies that sit beside the plug-ins are found there.</summary>
        private static void InstallResolver()
        {
            lock (s_gate)
            {
                if (s_resolverInstalled) return;
                s_resolverInstalled = true;
            }
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                if (Paths.PluginPath == null || !Directory.Exists(Paths.PluginPath)) return null;
                string candidate = Directory.EnumerateFiles(Paths.PluginPath, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                return candidate != null ? context.LoadFromAssemblyPath(Path.GetFullPath(candidate)) : null;
            };
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        /// <summary>Starts a managed routine on the behaviour through its IL2CPP enumerator wrapper.</summary>
        public static Coroutine StartCoroutine(this MonoBehaviour self, System.Collections.IEnumerator coroutine) =>
            self.StartCoroutine(new Il2CppSystem.Collections.IEnumerator(coroutine));
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator self) =>
            new Il2CppSystem.Collections.IEnumerator(self);
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's marker that a patch's exceptions are logged, not thrown. Lib.Harmony does not read it.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class HarmonyWrapSafe : Attribute
    {
    }
}
