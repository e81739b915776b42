// Stand-in for the BepInEx 5 loader (BepInEx.dll): plugin metadata, settings, logs and the chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        public Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID;
        /// <summary>
        /// The flags argument is dropped here, whereas the BepInEx attribute keeps it in a Flags
        /// property.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
        public BaseUnityPlugin Instance;
        internal Type type;
    }

    public static class Paths
    {
        public static string PluginPath, ConfigPath;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        public void LogError(object data) { Console.WriteLine("[Error  :" + name + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + name + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) { this.path = path; }

        // the value under [section] as "key = value" in the cfg file, else the default
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T> { Value = defaultValue };
            // This Bind only reads: a missing file or key gives the default and nothing is
            // written, while BepInEx's Bind saves the file with its defaults; each call also makes
            // a new entry, where BepInEx returns the one already bound.
            if (!File.Exists(path)) return e;
            string sec = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[")) sec = l.Trim('[', ']');
                else if (sec == section && eq > 0 && l.Substring(0, eq).Trim() == key)
                {
                    string v = l.Substring(eq + 1).Trim();
                    e.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), v, true) : Convert.ChangeType(v, typeof(T)));
                }
            }
            return e;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly Dictionary<string, PluginInfo> found = new Dictionary<string, PluginInfo>();
        private static GameObject manager;

        // loads every plugin below Paths.PluginPath, each after the plugins it depends on
        public static void Start()
        {
            foreach (string f in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                foreach (Type t in Assembly.LoadFrom(f).GetTypes())
                {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta != null) found[meta.GUID] = new PluginInfo { Metadata = meta, Location = f, type = t };
                }
            manager = new GameObject("BepInEx_Manager");
            foreach (string guid in found.Keys.OrderBy(g => g)) load(found[guid]);
        }

        private static void load(PluginInfo p)
        {
            if (PluginInfos.ContainsKey(p.Metadata.GUID)) return;
            foreach (BepInDependency d in p.type.GetCustomAttributes<BepInDependency>())
                if (found.ContainsKey(d.DependencyGUID)) load(found[d.DependencyGUID]);
            PluginInfos[p.Metadata.GUID] = p;
            p.Instance = (BaseUnityPlugin)manager.AddComponent(p.type);
        }
    }
}
