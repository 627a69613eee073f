// Stand-in for BepInEx, the plug-in loader (none is served): plug-in attributes, logging, and a
// ConfigFile that reads BepInEx/config/<GUID>.cfg in the game's folder, the current directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID = GUID, Name = Name, Version = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID = DependencyGUID;
        public DependencyFlags Flags = Flags;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess(string ProcessName) : Attribute
    {
        public string ProcessName = ProcessName;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info:{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new();

        /// <summary>
        /// This stub only reads the file and never writes it. BepInEx saves the config on Bind by
        /// default, which creates the file with the bound entries.
        /// </summary>
        public ConfigFile(string path)
        {
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (eq > 0 && !line.StartsWith('#'))
                    values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value out of the acceptable range is clamped into it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object value = values.TryGetValue(section + "." + key, out string text)
                ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return new ConfigEntry<T> { Value = (T)(configDescription.AcceptableValues?.Clamp(value) ?? value) };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property in this stub. In BepInEx, setting Value clamps it to the acceptable
        /// values and raises SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public readonly string Description = description;
    public readonly AcceptableValueBase AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
