// Stand-in for the BepInEx plug-in loader (BepInEx.dll), which no registry serves: a plain replacement
// with only the members that the plug-ins call, plus Chainloader.Load, which does the loading.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The Version argument is dropped here; BepInEx's attribute keeps it as a Version
        /// property.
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored here, so dependencies never change the load order, unlike
        /// BepInEx's chainloader, which sorts plug-ins by them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Creates each plug-in type in the order given, as a component, and registers it under its GUID.</summary>
        public static void Load(params Type[] plugins)
        {
            foreach (Type type in plugins)
            {
                var plugin = (BaseUnityPlugin)Engine.AddComponent(type);
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings read from a .cfg file: `Key = Value` lines under `[Section]` headers.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) _values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Nothing is written back here; BepInEx's Bind adds the entry, with its default, to the
        /// .cfg file and saves it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_values.TryGetValue(section + "\n" + key, out string text))
            {
                // A value that does not parse leaves the default, as the loader does.
                try { value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { Console.WriteLine("[Warning:BepInEx] " + key + ": '" + text + "' is not a " + typeof(T).Name + ", default used."); }
            }
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property here: setting it neither clamps to the acceptable values nor saves the
        /// file, as BepInEx's entry does.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            return _max.CompareTo(value) < 0 ? _max : value;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        // One line each, level and source first, as the loader's console shows them.
        void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
    }
}
