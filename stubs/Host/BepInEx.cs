// Stand-in for the BepInEx mod loader: the plugin attribute and base class, logging to the console,
// the plugin's config file, and the Chainloader step that creates each plugin.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it on the attribute as a parsed
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject managerObject;

        /// <summary>
        /// Puts each BepInPlugin type of the assembly on the manager GameObject, so that its Awake runs.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            managerObject ??= new GameObject("BepInEx_Manager");
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                managerObject.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogDebug(object data) => Log("Debug", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This stub writes each entry straight to the console, where BepInEx hands it to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "Key = Value" lines under "[Section]" headers; a key the file lacks is added with its
    /// default and description, and the file written again.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly SortedDictionary<string, SortedDictionary<string, (string value, string comment)>> sections =
            new SortedDictionary<string, SortedDictionary<string, (string value, string comment)>>();

        public ConfigFile(string path)
        {
            this.path = path;
            var section = Section("");
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = Section(line.Substring(1, line.Length - 2));
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    section[parts[0].Trim()] = (parts[1].Trim(), null);
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var settings = Section(section);
            bool lacking = !settings.TryGetValue(key, out var setting);
            string text = lacking ? Text(defaultValue) : setting.value;
            settings[key] = (text, configDescription.Comment(Text(defaultValue)));
            if (lacking) Save();
            // No acceptable-values check is made here, while BepInEx replaces a value outside an
            // AcceptableValueList with the list's first entry.
            return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
        }

        private SortedDictionary<string, (string value, string comment)> Section(string name)
        {
            if (!sections.TryGetValue(name, out var settings)) sections[name] = settings = new SortedDictionary<string, (string value, string comment)>();
            return settings;
        }

        private static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var file = new StringBuilder();
            foreach (var section in sections.Where(s => s.Value.Count > 0))
            {
                file.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var setting in section.Value)
                {
                    file.AppendLine(setting.Value.comment).AppendLine($"{setting.Key} = {setting.Value.value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }

    /// <summary>
    /// Setting Value changes it in memory only; the file keeps what the user wrote.
    /// </summary>
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        private readonly string description;
        private readonly AcceptableValueBase acceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            this.description = description;
            this.acceptableValues = acceptableValues;
        }

        internal string Comment(string defaultValue) =>
            $"## {description}\n# Default value: {defaultValue}" + (acceptableValues == null ? "" : $"\n# Acceptable values: {acceptableValues}");
    }

    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        public override string ToString() => string.Join(", ", acceptableValues);
    }
}
