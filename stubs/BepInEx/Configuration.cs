// Stand-in for BepInEx's configuration (BepInEx.Configuration), a working replacement: ConfigFile
// reads and writes <Paths.ConfigPath>/<GUID>.cfg with sections, descriptions, defaults and
// acceptable values; entries clamp their values and raise SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken as given in this stub, unlike BepInEx, which throws on null
        /// and on characters such as '=', newline, tab or square brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues are for type " + Description.AcceptableValues.ValueType + ", not " + settingType);
            DefaultValue = defaultValue;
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
            catch (Exception e) { Logging.Logger.Warn("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }
        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For a [Flags] enum BepInEx also writes a line saying several values may be given
            // separated by commas; this stub never writes it.
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _v;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            _v = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _v;
            set
            {
                value = ClampValue(value);
                if (Equals(_v, value)) return;
                _v = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        /// <summary>
        /// Nothing here takes a lock, unlike BepInEx's ConfigFile, which guards its entries and
        /// file access with one.
        /// </summary>
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        /// <summary>
        /// This stub returns the dictionary's live key collection, whereas BepInEx returns a copied
        /// array, so here adding or removing an entry while looping over Keys throws.
        /// </summary>
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public bool Remove(ConfigDefinition key) => entries.Remove(key);
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(configDefinition, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (entries.TryGetValue(configDefinition, out var old))
                return old as ConfigEntry<T> ?? throw new InvalidOperationException("Setting " + configDefinition + " is already bound with type " + old.SettingType);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphans.TryGetValue(configDefinition, out var text)) { orphans.Remove(configDefinition); entry.SetSerializedValue(text); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Orphans from earlier reads are kept in this stub and no ConfigReloaded event exists or
        /// is raised, both unlike BepInEx, which clears orphans first and raises that event after
        /// reading.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var val = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerializedValue(val); else orphans[def] = val;
            }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    w.WriteLine("## Plugin GUID: " + owner.GUID);
                    w.WriteLine();
                }
                var all = entries.Select(kv => new { kv.Key, Entry = kv.Value, Text = (string)null })
                    .Concat(orphans.Select(kv => new { kv.Key, Entry = (ConfigEntryBase)null, Text = kv.Value }));
                foreach (var sec in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + sec.Key + "]");
                    foreach (var x in sec)
                    {
                        w.WriteLine();
                        x.Entry?.WriteDescription(w);
                        w.WriteLine(x.Key.Key + " = " + (x.Entry != null ? x.Entry.GetSerializedValue() : x.Text));
                    }
                    w.WriteLine();
                }
            }
        }
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, enums and the numeric types convert in this stub, and there is no
        /// AddConverter; BepInEx 5 also converts Unity colours and vectors and KeyboardShortcut, so
        /// Bind of those types throws here but works there.
        /// </summary>
        static readonly Dictionary<Type, TypeConverter> converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => o.ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(Enum)] = new TypeConverter { ConvertToString = (o, t) => o.ToString(), ConvertToObject = (s, t) => Enum.Parse(t, s, true) },
        };

        static TomlTypeConverter()
        {
            foreach (var t in new[] { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
                converters[t] = new TypeConverter
                {
                    ConvertToString = (o, _) => ((IFormattable)o).ToString(null, NumberFormatInfo.InvariantInfo),
                    ConvertToObject = (s, tt) => Convert.ChangeType(s, tt, NumberFormatInfo.InvariantInfo)
                };
        }

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) valueType = typeof(Enum);
            return converters.TryGetValue(valueType, out var c) ? c : null;
        }
        public static bool CanConvert(Type type) => GetConverter(type) != null;
        public static string ConvertToString(object value, Type valueType)
            => (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType)).ConvertToString(value, valueType);
        public static object ConvertToValue(string value, Type valueType)
            => (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType)).ConvertToObject(value, valueType);
        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        /// <summary>
        /// Only backslash, newline, carriage return and tab are escaped in this stub; BepInEx also
        /// escapes quotes and other control characters such as NUL.
        /// </summary>
        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
        }
        static string Unescape(string s)
        {
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return b.ToString();
        }
    }
}
