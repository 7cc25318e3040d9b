// Stand-in for the plugin API of the BepInEx mod loader, which can't be had here: only the members
// that the plug-in and ESP's replacement call. A plug-in's config file is kept for real, so a value
// that is set is saved and read back at the next start; the log is a line on the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Mimics BepInEx's plug-in attributes, config and log: a plug-in's constructor takes its log
    /// name and config path from its BepInPlugin attribute, Bind reads that file, and setting a
    /// value rewrites it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it as the plug-in's version.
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
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// This stub keeps neither argument, while BepInEx stores both.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plug-in's settings, saved as "[section]" headers and "key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Makes the entry, with the value saved in the file if there is one, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a key twice adds a second entry here, while BepInEx returns the entry
            // already bound.
            string saved = Read(section, key);
            T value = saved == null ? defaultValue
                : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(saved);
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        private string Read(string section, string key)
        {
            string current = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                if (line.StartsWith("["))
                {
                    current = line.Trim('[', ']');
                }
                else if (current == section && line.StartsWith(key + " = "))
                {
                    return line.Substring(key.Length + 3);
                }
            }
            return null;
        }

        internal void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    object value = entry.BoxedValue is bool on ? (on ? "true" : "false") : entry.BoxedValue;
                    lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + value, "" });
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
            : base(section, key, description)
        {
            this.file = file;
            this.value = value;
        }

        /// <summary>
        /// Setting the value saves the file.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                // This stub saves even when the value is unchanged and raises no change event,
                // unlike BepInEx.
                this.value = value;
                file.Save();
            }
        }

        public override object BoxedValue => Value;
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

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }
    }
}
