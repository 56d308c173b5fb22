// Stand-in for the mod loader (BepInEx): plugin attributes, the plugin base class with its logger,
// the loader that creates plugins on a GameObject, and the loader's paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID;
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // A class without [BepInPlugin] still gets a logger named after its type in this stub;
            // real BepInEx refuses to create such a plugin and throws.
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    // Creates each plugin of the given assemblies on one GameObject, dependencies first.
    public static class Chainloader
    {
        public static GameObject ManagerObject;

        public static void Start(params Assembly[] assemblies)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var done = new HashSet<string>();
            while (types.Count > 0)
            {
                // A plugin whose dependencies never load is still created here, as the first type
                // left; real BepInEx skips such a plugin and logs an error.
                var next = types.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => done.Contains(d.DependencyGUID)))
                    ?? types[0];
                types.Remove(next);
                done.Add(next.GetCustomAttribute<BepInPlugin>().GUID);
                ManagerObject.AddComponent(next);
            }
        }
    }
}
