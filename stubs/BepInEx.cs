// Stand-in for the BepInEx mod loader: only the members the plugin calls, plus what the example
// host needs to load it. Not the real BepInEx.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx parses it and keeps it as the attribute's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        /// <summary>
        /// Both arguments are ignored in this stub; BepInEx keeps them as DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>
    /// Empty here; BepInEx's PluginInfo carries the plugin's metadata, location and instance.
    /// </summary>
    public class PluginInfo
    {
    }

    /// <summary>Where BepInEx keeps its files.</summary>
    public static class Paths
    {
        /// <summary>Stand-in member: settable, under the working folder by default.</summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>A plugin: gets its own log source and a config file named after its GUID.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plugins by GUID; the example host adds the ones it pretends to load.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four of BepInEx's levels, with the same values; None, Fatal, Message and All are left
    /// out.
    /// </summary>
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
        Debug = 32,
    }

    /// <summary>A named log source; writes each line with its level to the console.</summary>
    public class ManualLogSource
    {
        /// <summary>Stand-in member: every line written by any source, for the tests.</summary>
        public static readonly List<string> History = new List<string>();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console and History. A BepInEx source instead raises LogEvent,
        /// and its listeners decide where the line goes.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (History) History.Add(line);
            Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Accepts any pair here; BepInEx's constructor throws when a bound is null or the minimum
        /// is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Takes any text here; BepInEx rejects a section or key that contains characters the file
        /// format can't hold, such as = or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // An unreadable value keeps the current one, with a warning, as BepInEx does.
                Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition.Section + "." + Definition.Key
                                  + "\" could not be parsed and will be ignored: " + text);
            }
        }
    }

    /// <summary>
    /// There is no per-entry SettingChanged event here; BepInEx's ConfigEntry raises one in
    /// addition to the file's event.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) =>
            Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// A .cfg file of [Section] / Key = Value lines. Values in the file override the defaults on
    /// Bind; the file is saved on every Bind and every change.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key)
            ?? throw new KeyNotFoundException("[" + section + "] " + key);

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (var existing in _entries)
                if (existing.Definition.Section == section && existing.Definition.Key == key)
                    return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (_orphans.Remove((section, key), out var text))
                entry.SetSerializedValue(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Only records the file's values for later Bind calls. BepInEx's Reload also applies them
        /// to entries already bound and raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                        sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
            }
            foreach (var o in _orphans)
                sb.Append('[').Append(o.Key.Item1).AppendLine("]").Append(o.Key.Item2).Append(" = ").AppendLine(o.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
