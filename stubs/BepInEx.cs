// Stand-in for BepInEx (the mod loader): the plug-in attributes, BaseUnityPlugin with its logger,
// the paths, the log source and the settings file. Loading is done by the host program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the host sets it before it loads plug-ins.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }
        /// <summary>
        /// Unlike BepInEx's BaseUnityPlugin, this one offers plug-ins no Config or Info property,
        /// only the Logger.
        /// </summary>
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only two levels exist in this stub; BepInEx's LogLevel also has Fatal, Error, Message and
    /// Debug, with the same values for these two.
    /// </summary>
    public enum LogLevel { Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        /// <summary>Every line any source logs, for the host to show.</summary>
        public static event Action<string> LineLogged;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            if (LineLogged != null) LineLogged(line); else Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }
        internal abstract void SetSerialized(string text);
        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        {
            this.file = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
            value = defaultValue;
        }
        public T Value
        {
            get => value;
            // The whole file is saved on every assignment, even when SaveOnConfigSet is false or
            // the value is unchanged; BepInEx saves on set only when SaveOnConfigSet is true.
            set { this.value = value; file.Save(); }
        }
        public override object BoxedValue => value;
        internal override void SetSerialized(string text)
        {
            // Convert.ChangeType cannot turn text into an enum, and any text that fails to convert
            // silently becomes the default; BepInEx reads through its TOML type converter, which
            // handles enums, and logs a warning for text it cannot parse.
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { value = (T)DefaultValue; }
        }
    }

    /// <summary>
    /// A settings file: sections of "Key = value" lines with their descriptions. Values already
    /// saved win over defaults; entries it does not know are kept.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            // The host is a Windows program; its paths may use backslashes.
            ConfigFilePath = configPath.Replace('\\', Path.DirectorySeparatorChar);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (saved.TryGetValue((section, key), out string text)) entry.SetSerialized(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Definition.Section)
                .Concat(saved.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries.Where(e => e.Definition.Section == section))
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(ConfigEntryBase.Serialize(e.BoxedValue)).Append("\n\n");
                }
                foreach (var orphan in saved.Where(p => p.Key.Item1 == section && !entries.Any(e => e.Definition.Section == section && e.Definition.Key == p.Key.Item2)))
                    sb.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
