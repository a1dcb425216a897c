using System;
using System.IO;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Producers.Tests
{
    /// <summary>
    /// One world for every test, started as the example starts it, in a fresh game folder so that
    /// the plugin writes its config file anew.
    /// </summary>
    public sealed class World
    {
        public World()
        {
            string folder = Path.Combine(Path.GetTempPath(), "producers-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Host.Boot();
        }

        /// <summary>Sets a setting until the result is disposed.</summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        /// <summary>Lets a placed producer's ownership and production ticks start.</summary>
        public static void StartTicks() => EngineLoop.Run(2.5f);

        /// <summary>ZNet time jumps by the seconds, then one production tick runs.</summary>
        public static void JumpAndTick(double seconds)
        {
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
            EngineLoop.Run(1f);
        }

        public static Container Filled(string piece, Vector3 point, params (string Item, int Amount)[] contents)
        {
            Container container = Host.Place(piece, point);
            foreach (var (item, amount) in contents) Assert.True(Host.Put(container, item, amount));
            return container;
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;

            public Restore(Action undo) => _undo = undo;

            public void Dispose() => _undo();
        }
    }

    [CollectionDefinition(nameof(World))]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}
