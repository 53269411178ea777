// A small working replacement for BepInEx 5, which is not served here: the plug-in attribute,
// BaseUnityPlugin, Paths, a real config file (sections, "Key = value", descriptions as comments,
// read on construction and Reload, written by Bind) and a log source that prints its lines and
// writes them to BepInEx/LogOutput.log under the game folder.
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
        /// <summary>
        /// BepInEx's attribute parses the version into a System.Version, but here it stays the
        /// string as given.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder; the loader (here the start) sets it.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// A class without BepInPlugin fails here with a NullReferenceException, whereas BepInEx
        /// throws an InvalidOperationException naming the missing attribute.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false, info);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written, with its level; the start and tests may listen.</summary>
        public static event Action<string, string> LineWritten;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(level, data?.ToString());
            try
            {
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
                // As in BepInEx, a log file that can't be written never stops the game.
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _raw = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Reads the file again; bound entries take its values.</summary>
        public void Reload()
        {
            _raw.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) _raw[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            foreach (var entry in _entries)
                if (_raw.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // An entry with the same section and key but another type is not found here, so a
            // second entry is made. BepInEx looks up by section and key alone, returns the first
            // entry and fails on the cast.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_raw.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.Append($"[{section.Key}]\n\n");
                foreach (var entry in section)
                {
                    text.Append($"## {entry.Description.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {entry.Serialize(entry.DefaultValue)}\n");
                    if (entry.Description.AcceptableValues != null)
                        text.Append($"# {entry.Description.AcceptableValues.ToDescriptionString()}\n");
                    text.Append($"{entry.Key} = {entry.Serialize(entry.BoxedValue)}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue is below maxValue, whereas BepInEx's constructor throws
        /// ArgumentException when it isn't.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// A bool isn't IFormattable, so it is written as True or False, whereas BepInEx writes
        /// true or false in lower case.
        /// </summary>
        public string Serialize(object value)
            => value is KeyboardShortcut shortcut ? shortcut.Serialize()
                : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        /// <summary>Takes the file's text; text that does not parse keeps the current value.</summary>
        public void SetSerializedValue(string text)
        {
            // Text that fails to convert is dropped silently, whereas BepInEx logs a warning that
            // the value will be ignored.
            try
            {
                object value = SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : SettingType == typeof(string) ? text
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
                BoxedValue = value;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
            }
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                // Every set rewrites the file, even when the value is unchanged. BepInEx returns
                // early on an equal value, and otherwise raises SettingChanged before saving, an
                // event this stub lacks.
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => _value = Clamp((T)value);
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>The main key went down this frame with every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>"Main + Modifier + ..."; text that names no key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (var part in text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
