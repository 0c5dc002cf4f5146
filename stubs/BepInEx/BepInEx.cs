// Small working replacement for BepInEx's loader side: the plug-in base class with its metadata, logger and config
// file, the config folder, and the helper that hands background events to the frame loop. The chainloader itself is
// the host's part (example/).
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BaseUnityPlugin Instance { get; internal set; } = null!;
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs [BepInPlugin].");
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameInvoker();

        // Runs delegates from other threads at the start of the next frame, on the thread that runs the frames.
        private sealed class FrameInvoker : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
            {
                var task = new Task<object?>(() => method.DynamicInvoke(args));
                PlayerLoop.s_mainThread.Enqueue(() => task.RunSynchronously());
                return task;
            }

            public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;
            public object? Invoke(Delegate method, object?[]? args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
