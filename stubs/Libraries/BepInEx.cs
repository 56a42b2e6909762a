// Stand-in for BepInEx: plugin attributes, the plugin base class, config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The plugin's GameObject gets this component; the constructor reads the plugin's own [BepInPlugin].</summary>
    public partial class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            // When the type has no [BepInPlugin], this stub falls back to the type's full name as
            // the GUID, its short name as the name and "0.0.0" as the version, where BepInEx
            // throws an InvalidOperationException instead.
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = new PluginInfo { Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
    public partial class PluginInfo
    {
        /// <summary>The plugin assembly's path; the host may set it.</summary>
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
    public static partial class Paths
    {
        /// <summary>Where config files live; the host sets it before the plugin is created.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(".", "BepInEx", "config");
    }
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }
}
namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: read once when created, written whole whenever a new key is bound or a value changes.</summary>
    public partial class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by "section\nkey"; kept and written back even when never bound.</summary>
        readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        readonly List<(string section, string key)> fileOrder = new List<(string, string)>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            fileValues.Clear(); fileOrder.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq).Trim();
                if (!fileValues.ContainsKey(section + "\n" + key)) fileOrder.Add((section, key));
                fileValues[section + "\n" + key] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in entries)
                if (fileValues.TryGetValue(e.Definition.Section + "\n" + e.Definition.Key, out var v)) e.SetSerializedValue(v);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// Any T is accepted here and left to TypeConverter, where BepInEx throws an
        /// ArgumentException at bind time for a type its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            var found = entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? ConfigDescription.Empty);
            entries.Add(entry);
            if (fileValues.TryGetValue(definition.Section + "\n" + definition.Key, out var v)) entry.SetSerializedValue(v);
            // This stub saves on every new binding whether or not SaveOnConfigSet is set, where
            // BepInEx saves here only when SaveOnConfigSet is true.
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Definition.Section).Concat(fileOrder.Select(f => f.section)).Distinct().ToList();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        foreach (var l in e.Description.Description.Replace("\r", "").Split('\n')) sb.Append("## ").Append(l).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TypeConverter.ToText(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append("# ").Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                // Keys found in the file but not bound (yet) keep their value.
                foreach (var (s, key) in fileOrder)
                    if (s == section && !entries.Any(e => e.Definition.Section == s && e.Definition.Key == key))
                        sb.Append(key).Append(" = ").Append(fileValues[s + "\n" + key]).Append("\n\n");
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc;
        }
        public string GetSerializedValue() => TypeConverter.ToText(BoxedValue, SettingType);
        /// <summary>A value that does not parse leaves the current one.</summary>
        public void SetSerializedValue(string text)
        {
            // Only format, overflow and argument errors are caught here, and nothing is logged,
            // where BepInEx catches any exception and logs a warning naming the setting and the
            // value that was ignored.
            try { BoxedValue = TypeConverter.FromText(text, SettingType); } catch (FormatException) { } catch (OverflowException) { } catch (ArgumentException) { }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { value = Clamp(defaultValue); }
        public T Value
        {
            get => value;
            set
            {
                var v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public partial class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            "Acceptable value range: From " + TypeConverter.ToText(MinValue, typeof(T)) + " to " + TypeConverter.ToText(MaxValue, typeof(T));
    }

    /// <summary>How values are written in the file: invariant culture, lower-case booleans, enum names, escaped strings.</summary>
    static class TypeConverter
    {
        internal static string ToText(object v, Type t)
        {
            if (t == typeof(string)) return Escape((string)v ?? "");
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (v is IFormattable f) return t.IsEnum ? v.ToString() : f.ToString(null, CultureInfo.InvariantCulture);
            return v?.ToString() ?? "";
        }
        internal static object FromText(string s, Type t)
        {
            if (t == typeof(string)) return Unescape(s);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n");
        static string Unescape(string s) => string.Join("\\", s.Split(new[] { "\\\\" }, StringSplitOptions.None).Select(p => p.Replace("\\n", "\n")));
    }
}
namespace BepInEx.Logging
{
    /// <summary>A named log source. Every line goes to <see cref="Listeners"/> and, unless turned off, to the console.</summary>
    public partial class ManualLogSource
    {
        /// <summary>Called with (level, source name, message) for every line logged by any source.</summary>
        public static Action<string, string, string> Listeners;
        public static bool WriteToConsole = true;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// The level is plain text in this stub, where BepInEx takes a LogLevel value.
        /// </summary>
        public void Log(string level, object data)
        {
            var msg = data?.ToString() ?? "";
            Listeners?.Invoke(level, SourceName, msg);
            if (WriteToConsole) Console.WriteLine("[" + level + ":" + SourceName + "] " + msg);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}
