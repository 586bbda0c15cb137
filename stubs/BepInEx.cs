// Stand-in for the BepInEx 5 plug-in loader: the attribute, base class, settings file and log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, whereas BepInEx keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        protected Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here changes only this object; in BepInEx it raises SettingChanged and by
        /// default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string path;

        public ConfigFile(string path) => this.path = path;

        // Reads `key = value` under [section]; a missing key is written with its default so the user can edit it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int i = lines.IndexOf($"[{section}]");
            if (i < 0)
            {
                lines.Add($"[{section}]");
                i = lines.Count - 1;
            }
            for (i++; i < lines.Count && !lines[i].StartsWith('['); i++)
            {
                string[] kv = lines[i].Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(kv[1].Trim(), typeof(T)) };
            }
            lines.InsertRange(i, new[] { "# " + description, $"{key} = {defaultValue}", "" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) => this.source = source;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level}: {source}] {data}");
    }
}
