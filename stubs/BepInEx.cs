// Stand-in for BepInEx (the Unity mod loader), written for this project, which cannot have the real one:
// the plugin base class, paths, logging and a small working config file. Only what the project uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) =>
            (this.GUID, this.Name, this.Version) = (GUID, Name, new System.Version(Version));

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable and based on the working folder in this stub; in BepInEx the loader sets it
        /// from its own root folder and a plugin cannot assign it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level) => (Data, Level) = (data, level);

        public object Data { get; }
        public LogLevel Level { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Writes to the console itself before the listeners; in BepInEx a log source only
            // raises its log event, and console output comes from a console listener.
            Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            var args = new LogEventArgs(data, level);
            foreach (var listener in Logger.Listeners.ToArray())
                listener.LogEvent(this, args);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
            => (Section, Key) = (section, key);

        public string Section { get; }
        public string Key { get; }

        public override bool Equals(object obj) =>
            obj is ConfigDefinition other && string.Equals(Section, other.Section, StringComparison.Ordinal)
            && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override int GetHashCode() =>
            HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
    }

    public class ConfigDescription
    {
        /// <summary>
        /// A null description is kept here; BepInEx's ConfigDescription throws
        /// ArgumentNullException for it.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description, acceptableValues, tags ?? Array.Empty<object>());

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check of the bounds here; BepInEx throws ArgumentException unless the minimum is
        /// below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// A null or empty list is accepted here; BepInEx throws for either.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    // The value types the plugin's settings use: string, bool and float.
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            return (string)value ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool) && bool.TryParse(value, out var b)) return b;
            if (valueType == typeof(float) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return f;
            throw new FormatException($"'{value}' is not a valid {valueType.Name}.");
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            (ConfigFile, Definition, SettingType) = (configFile, definition, settingType);
            (DefaultValue, Description) = (defaultValue, description ?? ConfigDescription.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (FormatException e) { WarnIgnored(e); }
        }

        private protected void WarnIgnored(FormatException e) =>
            Console.WriteLine($"[Warning:    Config] Ignoring value of [{Definition.Section}] {Definition.Key}: {e.Message}");

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
            => _value = ClampValue(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        // Takes a value read from the file without raising SettingChanged; a bad value keeps the current one.
        internal void LoadSilently(string serialized)
        {
            try { _value = ClampValue((T)TomlTypeConverter.ConvertToValue(serialized, typeof(T))); }
            catch (FormatException e) { WarnIgnored(e); }
        }

        private T ClampValue(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var stored))
            {
                entry.LoadSilently(stored);
                _orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            // Unlike BepInEx's ConfigFile, which raises ConfigReloaded after a reload, this stub
            // raises no event.
            if (!File.Exists(ConfigFilePath)) return;
            _orphans.Clear();
            var section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphans[definition] = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}")
                    .AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section)
                             .OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                        foreach (var descLine in entry.Description.Description.Split('\n'))
                            sb.AppendLine("## " + descLine.TrimEnd('\r'));
                    sb.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    sb.AppendLine($"# Default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)}");
                    if (entry.Description.AcceptableValues != null)
                        sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section)
                             .OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    sb.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        // Called by an entry after its value changed; the file raises nothing itself.
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // BepInEx's ConfigFile also raises its own SettingChanged event here; this stub has no
            // such event.
            if (SaveOnConfigSet) Save();
        }
    }
}
