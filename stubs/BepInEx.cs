// Stand-in for the plugin loader: the plugin attributes, the plugin base class, its config file and its log.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, whereas BepInEx parses it into the
        /// attribute's Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
        }
    }

    public static class Paths
    {
        /// <summary>Where the plugins' config files go; the host may set another folder.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Value can only be read in this stub; in BepInEx it also has a setter that changes the
        /// entry and by default saves the config file.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string Section, string Lines)> _bound = new List<(string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']', ' ');
                }
                else if (pair.Length == 2 && !line.StartsWith("#"))
                {
                    _read[section + "." + pair[0].Trim()] = pair[1].Trim();
                }
            }
        }

        /// <summary>The file's value where it holds one, else the default; the file is then written with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _read.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            _bound.Add((section, $"## {description}\n{key} = {Convert.ToString(value, CultureInfo.InvariantCulture)}\n"));

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _bound.GroupBy(b => b.Section).Select(g => $"[{g.Key}]\n\n" + string.Join("\n", g.Select(b => b.Lines))));
            return new ConfigEntry<T>(value);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        public void LogInfo(object message) => Write("Info", message);

        public void LogWarning(object message) => Write("Warning", message);

        public void LogError(object message) => Write("Error", message);

        /// <summary>
        /// Messages go straight to the console here; in BepInEx a log source hands them to the
        /// registered log listeners instead.
        /// </summary>
        private void Write(string level, object message) => Console.WriteLine($"[{level}:{_source}] {message}");
    }
}
