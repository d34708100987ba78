// Stand-in for BepInEx, the plug-in loader: the plug-in attributes and base class, the log, the
// Chainloader that puts each plug-in on a GameObject, and the settings file: a plain text .cfg
// file under Paths.ConfigPath, read when the plug-in starts, taken at each Bind and written back on
// every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub and the Chainloader never looks at dependencies.
        /// BepInEx stores the GUID and flags, orders plug-ins by them and skips a plug-in whose
        /// hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths
    {
        // Where each plug-in's GUID.cfg is kept, relative to the working folder unless set.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        // Each [BepInPlugin] class of the assembly goes on a GameObject of its own, which runs its Awake.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                PluginInfo info = new PluginInfo();
                PluginInfos[metadata.GUID] = info;
                // Here every plug-in gets a GameObject of its own. BepInEx adds all plug-ins as
                // components of its single manager object.
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
                loaded.Add(info.Instance);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, which rejects a minimum greater than the maximum, this stub accepts any
        /// pair.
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
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;

        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            if (value is Vector2 v) return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", v.x, v.y);
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Throws when the text is not a value of the entry's type.
        public void SetSerializedValue(string text)
        {
            // Here a bad value throws, and Host.Set relies on that. BepInEx's SetSerializedValue
            // logs a warning instead and keeps the old value.
            Type type = BoxedValue.GetType();
            text = text.Trim();
            if (type.IsEnum) BoxedValue = Enum.Parse(type, text, true);
            else if (type == typeof(KeyboardShortcut)) BoxedValue = KeyboardShortcut.Deserialize(text);
            else if (type == typeof(Vector2))
            {
                float[] parts = text.Trim('(', ')').Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                BoxedValue = new Vector2(parts[0], parts[1]);
            }
            else BoxedValue = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(T value) => this.value = value;

        // Clamped to the acceptable values; a change is saved and reported by the file.
        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                file?.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        private readonly Dictionary<string, string> saved;

        internal ConfigFile(string path)
        {
            ConfigFilePath = path;
            saved = Read();
        }

        public string ConfigFilePath { get; }

        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value already in the file wins over the default; one that does not parse is ignored.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind makes and lists a new entry, even for a section and key already bound.
            // BepInEx returns the existing entry for a definition it already holds.
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue)
            {
                Definition = new ConfigDefinition(section, key),
                Description = configDescription,
            };
            try
            {
                if (saved.TryGetValue(section + "\n" + key, out string text)) entry.SetSerializedValue(text);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is IndexOutOfRangeException) { }
            entry.file = this;
            entries.Add(entry);
            Save();
            return entry;
        }

        // The values in the file when the plug-in started, by section and key.
        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string section = null;
            foreach (string line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Contains('='))
                    values[section + "\n" + text.Substring(0, text.IndexOf('=')).Trim()] = text.Substring(text.IndexOf('=') + 1);
            }
            return values;
        }

        internal void Changed()
        {
            Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using (StreamWriter writer = new StreamWriter(ConfigFilePath))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (ConfigEntryBase entry in section)
                    {
                        writer.WriteLine();
                        writer.WriteLine("## " + entry.Description.Description);
                        writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    }
                    writer.WriteLine();
                }
            }
        }

        public IEnumerator<ConfigEntryBase> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A main key with the modifiers held with it, written as "S + LeftControl".
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString()
            => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object other) => other is KeyboardShortcut shortcut && shortcut.ToString() == ToString();

        public override int GetHashCode() => ToString().GetHashCode();
    }
}
