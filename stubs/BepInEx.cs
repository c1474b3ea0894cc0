// Stand-in for the mod loader (BepInEx): the plugin attribute and base class, the console log and the
// .cfg config file, plus the two Harmony members that the loader's Harmony has and the served Lib.Harmony
// lacks (handed on to Lib.Harmony). StandIn.Loader (StandIn.cs) does the loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) { _name = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected init; }
        public string Description { get; protected init; }
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value, string description)
        {
            _file = file;
            Definition = definition;
            Description = description;
            _value = value;
        }

        // Every change is saved at once, as the loader does by default.
        public T Value
        {
            get => _value;
            // The file is saved even when the new value equals the old one; BepInEx returns early
            // on an equal value and only otherwise raises SettingChanged.
            set { _value = value; _file.Save(); }
        }

        internal override string Serialized => _value switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Convert.ToString(_value, CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Only string, float, bool and defined enum values parse here, so for any other T, Bind
        /// keeps the default without a word; BepInEx's Bind throws for a type it cannot convert.
        /// </summary>
        internal static bool TryParse(string text, out T value)
        {
            value = default;
            object parsed = null;
            if (typeof(T) == typeof(string)) parsed = text;
            else if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) parsed = f;
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) parsed = b;
            else if (typeof(T).IsEnum && Enum.TryParse(typeof(T), text, true, out object e) && Enum.IsDefined(typeof(T), e)) parsed = e;
            if (parsed == null) return false;
            value = (T)parsed;
            return true;
        }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, string> _stored = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        _stored[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.FirstOrDefault(e => e.Definition == def) is ConfigEntry<T> bound) return bound;
            T value = defaultValue;
            if (_stored.TryGetValue(def, out string text) && ConfigEntry<T>.TryParse(text, out T stored)) value = stored;
            var entry = new ConfigEntry<T>(this, def, value, description);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            _stored.Remove(key);
            return _entries.RemoveAll(e => e.Definition == key) > 0;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but not yet bound disappear
        /// from it (they stay in _stored), and the constructor's save with no entries empties the
        /// file; BepInEx writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                    sb.Append("## ").Append(e.Description).Append('\n').Append(e.Definition.Key).Append(" = ").Append(e.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}

namespace HarmonyLib
{
    // The loader's Harmony has these; the served Lib.Harmony does not, so they hand on to it.
    public static class LoaderHarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
