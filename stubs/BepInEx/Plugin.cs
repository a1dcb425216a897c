// Stand-in for the BepInEx mod loader's plugin side (BepInPlugin, BaseUnityPlugin, PluginInfo,
// Paths, ThreadingHelper, ManualLogSource): not BepInEx. A plugin gets its Info, Logger and its
// Config at BepInEx/config/<GUID>.cfg under the game's folder, the working folder here.
using System;
using System.Collections.Concurrent;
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
    public sealed class BepInPlugin : Attribute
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

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute");
            Info = new PluginInfo(metadata);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// Runs work handed over from other threads on the main thread, at the next frame.
    /// </summary>
    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private static ThreadingHelper _instance;
        private readonly ConcurrentQueue<Task<object>> _queue = new();
        private int _mainThread;

        public static ISynchronizeInvoke SynchronizingObject => _instance ? _instance : _instance = Create();

        private static ThreadingHelper Create()
        {
            ThreadingHelper helper = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
            helper._mainThread = Environment.CurrentManagedThreadId;
            return helper;
        }

        private void Update()
        {
            while (_queue.TryDequeue(out Task<object> work)) work.RunSynchronously();
        }

        public bool InvokeRequired => Environment.CurrentManagedThreadId != _mainThread;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            Task<object> work = new(() => method.DynamicInvoke(args));
            _queue.Enqueue(work);
            return work;
        }

        public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

        public object Invoke(Delegate method, object[] args) =>
            InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// This writes straight to the console, while BepInEx hands each message to its log
        /// listeners, such as its console and log file.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
