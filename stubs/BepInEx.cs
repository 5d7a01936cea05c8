// Stand-in for BepInEx 5, the plugin loader that the game runs: the plugin attribute, the plugin base
// class with its config file and log source. The host program (example/) does the loader's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID { get; } public string Name { get; }
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx parses it and keeps it as the
        /// plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public sealed class PluginInfo { public string Location { get; internal set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            // The config folder lies under the game's folder, the one that holds its executable.
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly string configPath;
        public ConfigFile(string configPath) {
            this.configPath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath)) {
                string line = raw.Trim(); int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#")) values[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        /// <summary>
        /// Unlike BepInEx, Bind here writes nothing to the file and ignores the description.
        /// Binding the same key twice makes a fresh entry, where BepInEx returns the existing one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            string id = section + "/" + key, text; ConfigEntry<T> entry = new ConfigEntry<T>();
            entry.Value = values.TryGetValue(id, out text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            // Like BepInEx, setting a value writes the file at once.
            entry.Saved = delegate(T value) { values[id] = Convert.ToString(value, CultureInfo.InvariantCulture); Save(); };
            return entry;
        }
        void Save() {
            List<string> lines = new List<string>(); string section = null;
            foreach (string key in values.Keys.OrderBy(key => key, StringComparer.Ordinal)) {
                int slash = key.IndexOf('/');
                if (key.Substring(0, slash) != section) { section = key.Substring(0, slash); lines.Add("[" + section + "]"); }
                lines.Add(key.Substring(slash + 1) + " = " + values[key]);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(configPath)); File.WriteAllLines(configPath, lines);
        }
    }

    public sealed class ConfigEntry<T> {
        T value; internal Action<T> Saved;
        public T Value { get { return value; } set { this.value = value; if (Saved != null) Saved(value); } }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data); }
    }
}
