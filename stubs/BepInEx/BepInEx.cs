// Stand-in for BepInEx 5 (BepInEx, BepInEx.Logging, BepInEx.Bootstrap), a working replacement:
// plug-ins are MonoBehaviours with Config, Logger and Info ready before Awake, listed in
// Chainloader.PluginInfos; logs, Unity's own too, go to the console as "[Info   :Source] text". StandIn is the driver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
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
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; set; } = Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
        public static string PluginPath { get; set; } = Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without [BepInPlugin] gets a made-up GUID, name and version 1.0.0 in
            // this stub, unlike BepInEx 5, which throws when such a plug-in is constructed.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? new BepInPlugin(GetType().FullName, GetType().Name, "1.0.0");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Instance != null)
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class StandIn
    {
        public static readonly List<string> Log = new List<string>();
        static GameObject manager;

        public static BaseUnityPlugin Load(Type pluginType, string root)
        {
            root = Path.GetFullPath(root);
            Paths.GameRootPath = root;
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException(pluginType + " has no [BepInPlugin]");
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            if (manager == null) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            UnityLogSource.Hook();
            return (BaseUnityPlugin)manager.AddComponent(pluginType);
        }

        public static void Reset() { Chainloader.PluginInfos.Clear(); Log.Clear(); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            // Each line goes straight into StandIn.Log and the console in this stub, whereas
            // BepInEx raises a log event that its registered listeners write out.
            var line = "[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data;
            lock (StandIn.Log) StandIn.Log.Add(line);
            Console.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // Unity's own log as BepInEx takes it in: each message of Application.logMessageReceived is
    // written to the log under the source "Unity Log".
    public class UnityLogSource
    {
        static readonly ManualLogSource unity = new ManualLogSource("Unity Log");
        internal static void Hook() { Application.logMessageReceived -= OnUnityLogMessageReceived; Application.logMessageReceived += OnUnityLogMessageReceived; }
        static void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
            => unity.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, message);
    }

    public static class Logger
    {
        static readonly ManualLogSource config = new ManualLogSource("BepInEx");
        /// <summary>
        /// The new source is not added to any list of sources in this stub, unlike BepInEx, whose
        /// CreateLogSource registers it in Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Warn(string s) => config.LogWarning(s);
    }
}
