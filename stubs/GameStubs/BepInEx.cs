// Stand-in for BepInEx 5, the plug-in loader, which NuGet does not serve: the plug-in's base class
// with its Config, Logger and Info, the folders under BepInEx/ in the game's (working) folder, and
// settings that raise SettingChanged when their value changes. Settings are kept in memory only.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        /// <summary>
        /// Only Name is kept; BepInEx's attribute also keeps GUID and Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        /// <summary>The path of the plug-in's DLL.</summary>
        public string Location { get; internal set; } = "";
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogMessage(object data) => Console.WriteLine($"[Message:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType) { Definition = definition; SettingType = settingType; }

        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Sets the value from its text, as the config file writes it.</summary>
        public void SetSerializedValue(string value)
        {
            // Text that does not convert throws here; BepInEx logs a warning and keeps the old
            // value.
            BoxedValue = SettingType.IsEnum
                ? Enum.Parse(SettingType, value, true)
                : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public ConfigEntry(ConfigDefinition definition, T defaultValue) : base(definition, typeof(T)) { value = defaultValue; }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => value!; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        /// <summary>
        /// Every call makes a new entry held only in memory, and the description is dropped;
        /// BepInEx returns the existing entry for a section and key already bound, and writes the
        /// config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string? description = null)
            => new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue);
    }
}
