// Stand-in for the BepInEx mod loader: the plugin base, its attribute, config file and log, and the
// loader's start of the plugins in an assembly.
using System;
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
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public readonly string GUID = GUID, Name = Name, Version = Version;
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new(info.Name);
        }
    }
    public static class Chainloader
    {
        /// <summary>As the loader does: each plugin class of the assembly on one kept object, so Unity wakes it.</summary>
        public static void Start(Assembly plugins)
        {
            GameObject manager = new("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plugins are added in the order the assembly lists them, without the dependency
            // sorting BepInEx does before loading.
            foreach (Type type in plugins.GetTypes().Where(type => type.IsDefined(typeof(BepInPlugin)))) manager.AddComponent(type);
        }
    }
}
namespace BepInEx.Configuration
{
    public sealed class ConfigFile(string path)
    {
        readonly List<(string section, string key, string description, Func<string> text)> entries = [];
        // Read once, as saving rewrites the file with the entries bound so far.
        readonly string[] lines = File.Exists(path) ? File.ReadAllLines(path) : [];
        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, while BepInEx
        /// returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null, text = null;
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith('[')) current = trimmed.Trim('[', ']');
                else if (current == section && trimmed.Split('=', 2) is [var name, var value] && name.Trim() == key) text = value.Trim();
            }
            ConfigEntry<T> entry = new(this, text == null ? defaultValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            entries.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture).ToLowerInvariant()));
            Save();
            return entry;
        }
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(entry => entry.section).SelectMany(group =>
                group.SelectMany(entry => new[] { "", "## " + entry.description, $"{entry.key} = {entry.text()}" }).Prepend($"[{group.Key}]")));
        }
    }
    public sealed class ConfigEntry<T>(ConfigFile file, T value)
    {
        T current = value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => current;
            set
            {
                if (EqualityComparer<T>.Default.Equals(current, value)) return;
                current = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}
