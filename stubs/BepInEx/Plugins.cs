/*
 * Stand-in for the BepInEx plug-in loader's plug-in side (BepInEx): the plug-in base class, its
 * attributes, and a chainloader step with which the host loads plug-in types onto a game object in
 * dependency order and registers them, as the loader does at game start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host points it where it likes.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Adds each plug-in after the plug-ins among them that it depends on, registering it
        /// before its Awake runs.
        /// </summary>
        public static void Load(GameObject manager, params Type[] plugins)
        {
            List<Type> pending = plugins.ToList();
            while (pending.Count > 0)
            {
                Type next = pending.Find(plugin => !plugin.GetCustomAttributes<BepInDependency>()
                    .Any(dependency => pending.Exists(other => Guid(other) == dependency.DependencyGUID))) ?? pending[0];
                pending.Remove(next);
                PluginInfo info = new PluginInfo();
                PluginInfos[Guid(next)] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }

        private static string Guid(Type plugin) => plugin.GetCustomAttribute<BepInPlugin>().GUID;
    }
}
