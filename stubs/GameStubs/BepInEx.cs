// Stand-in for BepInEx: plugin attributes, the chainloader, config files and log sources.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        public BepInPlugin(string guid, string name, string version) => (GUID, Name) = (guid, name);
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public readonly string DependencyGUID;
        /// <summary>
        /// The flags are ignored in this stub, so every listed dependency blocks loading when
        /// missing; BepInEx lets a plugin load when only a soft dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) => DependencyGUID = guid;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new();
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin))))
            {
                var loaded = Plugins.Select(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID).Append(Jotunn.Main.ModGuid);
                string missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Except(loaded).FirstOrDefault();
                if (missing != null) new ManualLogSource("BepInEx").LogError($"Could not load {type.Name}: missing {missing}");
                else Plugins.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;
        public ManualLogSource(string sourceName) => m_name = sourceName;
        /// <summary>
        /// Logs go straight to the console in this stub; BepInEx passes them to its log listeners,
        /// which decide where they appear.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{m_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{m_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{m_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_read = new();
        public readonly List<ConfigEntryBase> Entries = new();
        public ConfigFile(string path)
        {
            string section = "";
            foreach (string line in File.Exists(m_path = path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (eq > 0 && !line.StartsWith("#")) m_read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (m_read.TryGetValue(section + "." + key, out string text)) entry.SetSerializedValue(text);
            Entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, Entries.GroupBy(e => e.Section).SelectMany(g => g.SelectMany(e =>
                new[] { "# " + e.Description.Description, e.Key + " = " + e.GetSerializedValue(), "" }).Prepend($"[{g.Key}]")));
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string text) => BoxedValue = Convert.ChangeType(text, BoxedValue.GetType(), CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        /// <summary>
        /// Setting Value here only clamps; BepInEx also raises SettingChanged when the value
        /// changes and, by default, saves the file.
        /// </summary>
        public T Value { get => m_value; set => m_value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public readonly object[] Tags;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
            (Description, AcceptableValues, Tags) = (description, acceptableValues, tags);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;
        public AcceptableValueRange(T minValue, T maxValue) => (m_min, m_max) = (minValue, maxValue);
        public override object Clamp(object value) => m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
    }
}
