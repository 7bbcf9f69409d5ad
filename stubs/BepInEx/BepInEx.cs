// Stand-in for the BepInEx loader: the attributes, paths and plugin base class that the plugin uses.
// The game with BepInEx can't be had here; the host (example/ or a test) loads the plugin instead.
using System;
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
        public enum DependencyFlags { HardDependency = 1 }

        // The host here loads only this plugin, so the dependency is not looked up.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    /// <summary>The folders BepInEx uses; the host sets them before it loads a plugin.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    /// <summary>The base class of a plugin: its config file and log source come from its BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = Logging.Logger.CreateLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
