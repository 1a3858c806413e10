// Stand-in for BepInEx, the plug-in loader: plug-in attribute and base class, paths, loggers, the
// config file and a loader that starts plug-ins. Written for this project from the calls its code
// makes, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = "BepInEx";
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Sets the BepInEx root, loads the named plug-in assemblies and puts each [BepInPlugin]
        /// class on one persistent GameObject, as the loader does at game start.
        /// </summary>
        public static List<BaseUnityPlugin> Start(string root, params string[] assemblies)
        {
            Paths.BepInExRootPath = root;
            Directory.CreateDirectory(Paths.ConfigPath);
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var plugins = new List<BaseUnityPlugin>();
            // Assemblies load in the order named, with none of the dependency sorting or
            // dependency and process checks that BepInEx's loader makes.
            foreach (string name in assemblies)
                foreach (Type t in Assembly.Load(name).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin info = t.GetCustomAttribute<BepInPlugin>();
                    if (info == null) continue;
                    log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(t));
                }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Engine.Write("Info", SourceName, data); }
        public void LogWarning(object data) { Engine.Write("Warning", SourceName, data); }
        public void LogError(object data) { Engine.Write("Error", SourceName, data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here raises no change event and writes nothing, while in BepInEx setting
        /// it raises SettingChanged and, by default, saves the file; here a new value reaches disk
        /// only at the next Save.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// An ini-like file: "[Section]" lines, "Key = value" lines, "#" comments. Values found in the
    /// file win over the defaults; the file is written back with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<Func<string>> entries = new List<Func<string>>();

        /// <summary>
        /// saveOnInit is ignored, so nothing is written until the first Bind; BepInEx saves the
        /// file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('='))
                {
                    int eq = l.IndexOf('=');
                    read[section + "\n" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry, and both are written to the
        /// file; BepInEx returns the existing entry instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue(section + "\n" + key, out string text))
                try { e.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entries.Add(() => section + "\n## " + description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: "
                + Show(defaultValue) + "\n" + key + " = " + Show(e.Value) + "\n");
            Save();
            return e;
        }

        static string Show(object v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var text = new System.Text.StringBuilder();
            foreach (var group in entries.Select(f => f()).GroupBy(s => s.Substring(0, s.IndexOf('\n'))))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (string s in group) text.Append(s.Substring(s.IndexOf('\n') + 1)).Append('\n');
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
