// Stand-in for the BepInEx mod loader, which cannot be had here: the plug-in
// attribute and base class, settings kept in memory, a logger writing to the
// console, and HarmonyX's UnpatchSelf handed on to Lib.Harmony. The host loads
// a plug-in as BepInEx does: AddComponent on a GameObject, which runs Awake.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Config = new ConfigFile();
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Configuration
{
    // Settings kept in memory; binding a key again gives its entry.
    public class ConfigFile
    {
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object entry;
            if (!m_entries.TryGetValue(section + "." + key, out entry))
                m_entries[section + "." + key] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        private T m_value;

        internal ConfigEntry(T value) { m_value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase { }

    // Kept for whoever reads the setting; values are not clamped here.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) { m_source = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + m_source + "] " + data); }
    }
}

namespace HarmonyLib
{
    // HarmonyX, which BepInEx ships, has UnpatchSelf; Lib.Harmony unpatches by id.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
