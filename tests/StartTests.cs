/*
 * Checks that the started plugin wrote its config with every expected section and setting,
 * registered each setting with ServerSync's ConfigSync under the expected identity, and attached
 * its component to a game prefab. The file is read from disk first, then the private sync object
 * is read by reflection.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using ServerSync;
using Xunit;

namespace Producers.Tests
{
    [Collection(nameof(World))]
    public sealed class StartTests
    {
        [Fact]
        public void StartWritesEverySyncedSettingRegistersThemAndPatches()
        {
            string text = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "caldebex.Producers.cfg"));

            // Multiline lets ^ and $ match on every line, so bracketed section headers are
            // collected in file order.
            string[] sections = Regex.Matches(text, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "01 - General", "02 - BeeHive", "03 - BirdHouse", "04 - FishTrap", "05 - CompostBin", "06 - Vanilla BeeHive", "07 - FishingItems" }, sections);
            string[] descriptions = text.Split('\n').Where(l => l.StartsWith("## ")).ToArray();
            string[] keys = text.Split('\n').Where(l => l.Contains(" = ")).Select(l => l[..l.IndexOf(" = ")]).ToArray();
            Assert.Equal(29, keys.Length);
            // One description per key lets Zip pair them by position.
            Assert.Equal(keys.Length, descriptions.Length);
            Assert.All(descriptions.Zip(keys).Where(d => d.Second != "LockConfiguration"), d => Assert.EndsWith(" [Synced with Server]", d.First));

            // The field is private and static, so GetValue takes null as the instance.
            ConfigSync sync = (ConfigSync)typeof(ProducersPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            Assert.Equal(("caldebex.Producers", "Producers", "1.0.9"), (sync.Name, sync.DisplayName, sync.CurrentVersion));
            Assert.Equal("LockConfiguration", sync.LockingEntry.BaseConfig.Key);
            // Sorting both sides compares the key sets regardless of registration order.
            Assert.Equal(keys.OrderBy(k => k), sync.Entries.Select(e => e.BaseConfig.Key).OrderBy(k => k));
            Assert.All(sync.Entries, e => Assert.True(e.SynchronizedConfig));

            Assert.IsType<ProducersPlugin>(Host.Plugin);
            Assert.NotNull(ZNetScene.instance.GetPrefab("RDP_beehive").GetComponent<RD_BeeHive>());
        }
    }
}
