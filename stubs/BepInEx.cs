// Stand-in for the mod loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging), which
// can't be had here: the plug-in attribute and base class, the settings file under
// BepInEx/config/, a log source that prints to standard output, and the loader's one call that
// adds each plug-in of an assembly to a new GameObject, as the loader does when the game starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The version is dropped here, unlike BepInEx, whose attribute keeps it as Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    public static class PluginLoader
    {
        /// <summary>Adds each plug-in class of the assembly to a new GameObject.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type t in assembly.GetTypes())
            {
                BepInPlugin info = t.GetCustomAttribute<BepInPlugin>();
                if (info == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                loaded.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(t));
            }
            return loaded;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it, and the file is rewritten only by a later Bind. In
        /// BepInEx the setter raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
        internal override object BoxedValue { get { return Value; } }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fromFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> bound = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    fromFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            string text;
            if (fromFile.TryGetValue(section + "." + key, out text))
            {
                try { entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            bound.Add(entry);
            Save();
            return entry;
        }

        private static string Format(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Writes every bound setting under its section, with its description, for the user to edit.
        private void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase e in bound) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            var w = new StringWriter(CultureInfo.InvariantCulture);
            foreach (string s in sections)
            {
                w.WriteLine("[" + s + "]");
                w.WriteLine();
                foreach (ConfigEntryBase e in bound)
                {
                    if (e.Section != s) continue;
                    w.WriteLine("## " + e.Description);
                    w.WriteLine(e.Key + " = " + Format(e.BoxedValue));
                    w.WriteLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, w.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + sourceName + "] " + data); }
    }
}
