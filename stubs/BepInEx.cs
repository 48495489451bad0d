// Stand-in for BepInEx, which does not run here: the plugin attribute, base class, logger and
// paths the loader uses, and a chainloader that starts the plugins found under a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location;
    }

    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _sourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + _sourceName + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Chainloader.Loading;
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string CachePath;
    }

    public static class Chainloader
    {
        internal static PluginInfo Loading;

        // Starts each plugin class of the DLLs under the folder on a GameObject of its own.
        public static List<BaseUnityPlugin> LoadPlugins(string pluginsPath)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (var path in Directory.GetFiles(pluginsPath, "*.dll", SearchOption.AllDirectories))
            {
                foreach (var type in PluginAssembly.Load(path).GetTypes())
                {
                    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                    {
                        Loading = new PluginInfo { Location = path };
                        plugins.Add((BaseUnityPlugin)new GameObject(type.Name).AddComponent(type));
                    }
                }
            }
            return plugins;
        }
    }
}
