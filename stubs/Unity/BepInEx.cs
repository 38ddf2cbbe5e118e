// Stand-in for the BepInEx plug-in loader's BepInEx and BepInEx.Configuration namespaces: the
// plug-in attribute, its base class, a logger and a config kept in a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    /// <summary>The loader hands in Config and Logger before it calls Awake.</summary>
    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; set; }
        public ManualLogSource Logger { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        /// <summary>Each line logged, for the loader to print.</summary>
        public event Action<string> LogEvent;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => LogEvent?.Invoke("[Info   :" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract string DefaultText { get; }
        public abstract string ValueText { get; }
        internal abstract void Load(string text);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T defaultValue;

        public T Value { get; set; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            Section = section;
            Key = key;
            Description = description;
            this.defaultValue = defaultValue;
            Value = defaultValue;
        }

        public override string DefaultText => Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
        public override string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture);

        /// <summary>Text that does not parse as T keeps the value as it was.</summary>
        internal override void Load(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException) { }
        }
    }

    /// <summary>
    /// Sections of "Key = Value" lines, each after its description ("## ...") and default ("# ...").
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            this.path = path;
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text)) entry.Load(text);
            else Save();
            return entry;
        }

        public void Reload()
        {
            stored = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            foreach (var entry in entries)
            {
                if (stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.Load(text);
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    sb.Append("[").Append(section).Append("]\n\n");
                }
                sb.Append("## ").Append(entry.Description).Append('\n');
                sb.Append("# Default value: ").Append(entry.DefaultText).Append('\n');
                sb.Append(entry.Key).Append(" = ").Append(entry.ValueText).Append("\n\n");
            }
            // Keys in the file that nothing has bound yet are kept as they are.
            foreach (var pair in stored)
            {
                if (entries.Exists(e => e.Section == pair.Key.Item1 && e.Key == pair.Key.Item2)) continue;
                sb.Append("[").Append(pair.Key.Item1).Append("]\n").Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
