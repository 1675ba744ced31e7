// Stand-in for BepInEx's plug-in base, its attributes and its console logger.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version is accepted but dropped; BepInEx's attribute parses it and exposes it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute {
        /// <summary>
        /// ProcessName is ignored here, while BepInEx loads the plug-in only in a matching process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin() {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ??
                throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            // The config folder: BEPINEX_CONFIG_PATH, else BepInEx/config under the working folder.
            string dir = Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Config = new ConfigFile(Path.Combine(dir, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging {
    // Writes each message to the console with BepInEx's "[Level  :Source]" prefix.
    public class ManualLogSource {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
