// Stand-in for BepInEx: the plug-in attribute, BaseUnityPlugin with its Logger, and the Chainloader that starts
// each plug-in of an assembly by adding it to a GameObject, so that its Awake runs.
using System;
using System.Linq;
using System.Reflection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        protected ManualLogSource Logger { get; }
    }

    public static class Chainloader
    {
        /// <summary>
        /// Unlike the BepInEx chainloader, this one makes no GUID, dependency or load-order checks:
        /// each attributed plug-in type is added in the order GetTypes gives.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) continue;
                Console.WriteLine($"[Info   :BepInEx] Loading [{info.Name} {info.Version}]");
                manager.AddComponent(type);
            }
        }
    }
}
