// Stand-in for the BepInEx mod loader: the plug-in base class and its attributes, the loader's paths
// below the game's folder (the working directory), the plug-in's .cfg file and its log.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx's attribute parses it into a
        /// Version property.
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
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored in this stub, so nothing checks that the dependency is loaded,
        /// unlike BepInEx, which skips a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored in this stub, unlike BepInEx, which loads the plug-in only
        /// in a process of that name.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        public static string PluginPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>Takes its log name and config file from the class's BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Read-only in this stub; in BepInEx, Value can be set, which raises SettingChanged.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>A .cfg file of [Section] headers, '## description' lines and 'Key = Value' lines.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<string[]> entries = new List<string[]>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty, description = null;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.StartsWith("##")) description = line.Substring(2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    entries.Add(new[] { section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim(), description });
                    description = null;
                }
            }
        }

        /// <summary>The value set in the file; a key not there yet is written with its default and description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = entries.Find(e => e[0] == section && e[1] == key);
            if (entry == null)
            {
                entries.Add(entry = new[] { section, key, defaultValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture), description });
                Save();
            }
            var value = typeof(T).IsEnum ? Enum.Parse(typeof(T), entry[2], true) : Convert.ChangeType(entry[2], typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T>((T)value);
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.Select(e => e[0]).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in entries.Where(e => e[0] == section))
                {
                    if (entry[3] != null) text.AppendLine("## " + entry[3]);
                    text.AppendLine(entry[1] + " = " + entry[2]).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line logged in this process, for the host to read.</summary>
        public static readonly List<string> Lines = new List<string>();
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            var line = "[" + level.PadRight(7) + ":" + sourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
