// Stand-in for the BepInEx 5 mod loader's plug-in surface (BepInEx, BepInEx.Configuration,
// BepInEx.Logging, BepInEx.Bootstrap). Plain: only what src/ calls. Paths.BepInExRootPath is the
// run's loader folder (default ./BepInEx, settable by the program that plays the loader).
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Without a BepInPlugin attribute, the log source and config file name fall back to the
        /// type name here, whereas BepInEx 5 throws when such a plug-in is built.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"));
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A bound setting; setting its value writes the settings file again.</summary>
    public sealed class ConfigEntry<T>
    {
        private readonly Action<T> changed;
        private T value;
        internal ConfigEntry(T value, Action<T> changed) { this.value = value; this.changed = changed; }
        /// <summary>
        /// Each set saves the settings file, even when the value is unchanged; BepInEx returns
        /// early on an equal value and raises nothing.
        /// </summary>
        public T Value { get => value; set { this.value = value; changed(value); } }
    }

    /// <summary>A settings file of [Section] blocks with "Key = value" lines; Bind reads a kept value or writes the default.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<(string section, string key, string value, string description)> entries = new();
        private readonly Dictionary<string, string> stored = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Stored text that Convert.ChangeType cannot read, or any enum setting, throws here;
            // BepInEx logs a warning and keeps the default instead.
            var value = stored.TryGetValue(section + "." + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                : defaultValue;
            int index = entries.Count;
            // Binding the same section and key twice adds a second entry and a second line in the
            // file; BepInEx returns the entry already bound.
            entries.Add((section, key, null, description));
            Store(index, value);
            return new ConfigEntry<T>(value, changed => Store(index, changed));
        }

        private void Store(int index, object value)
        {
            var entry = entries[index];
            entry.value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            entries[index] = entry;
            Save();
        }

        /// <summary>
        /// Values read from the file but never bound are left out of the rewritten file, whereas
        /// BepInEx writes such orphaned values back too.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group) lines.AddRange(new[] { "", "## " + entry.description, entry.key + " = " + entry.value });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console and to LogOutput.log in the loader's folder.</summary>
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = "[" + level + ":" + source + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            // Lines are appended across runs, whereas BepInEx by default starts LogOutput.log
            // afresh each run.
            lock (typeof(ManualLogSource)) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Holds the namespace that src/ imports; the program that plays the loader adds the plug-in itself.</summary>
    public static class Chainloader { }
}
