// Stand-in for the BepInEx loader, written for this project: the plugin base class, its attribute and logger, and
// the chain loader that finds a plugin class and adds it as a component. Only what the plugin and the example call.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name); }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogDebug(object data) { Write("Debug  ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        private void Write(string level, object data) { Console.WriteLine("[" + level + ":" + _source + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Each class marked [BepInPlugin] in the assembly is added as a component of its own object, so its Awake runs.
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                if (plugin == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Console.WriteLine("[Info   :   BepInEx] Loading [" + plugin.Name + " " + plugin.Version + "]");
                new GameObject(plugin.GUID).AddComponent(type);
            }
        }
    }
}
