/*
 * Covers work the plugin does on real time rather than game time. On a server only, it reloads a
 * hand-edited config after a quiet spell. It keeps bundle sounds on the SFX group of whatever
 * master mixer is current, and it refreshes shown names from the language and the ObjectDB.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Producers.Tests
{
    [Collection(nameof(World))]
    public sealed class ReloadSoundAndNameTests
    {
        /// <summary>
        /// Uses short frames that also sleep, so anything waiting on WaitForSecondsRealtime is
        /// resumed against the real clock.
        /// </summary>
        private static void RunRealtime(float seconds) => EngineLoop.Run(seconds, 0.05f, realtime: true);

        [Fact]
        public void ASavedConfigIsReloadedAfterQuietOnAServerButNotOnAClient()
        {
            string path = Host.Plugin.Config.ConfigFilePath;
            string saved = File.ReadAllText(path);
            string Edited(int maxHoney) => saved.Replace("02.04 - MaxHoney = 250", $"02.04 - MaxHoney = {maxHoney}") + "# edited by hand\n";
            try
            {
                // A client ignores the edited file.
                ZNet.instance.m_isServer = false;
                File.WriteAllText(path, Edited(7));
                RunRealtime(1.5f);
                Assert.Equal(250, ProducersPlugin.CE_BeeHive_MaxHoney.Value);

                ZNet.instance.m_isServer = true;
                File.WriteAllText(path, Edited(9));
                // The edit is not picked up within 0.3 seconds but is within 1.5, and the file
                // keeps the hand-written text, comment included.
                RunRealtime(0.3f);
                Assert.Equal(250, ProducersPlugin.CE_BeeHive_MaxHoney.Value);
                RunRealtime(1.2f);
                Assert.Equal(9, ProducersPlugin.CE_BeeHive_MaxHoney.Value);
                Assert.Equal(Edited(9), File.ReadAllText(path));
            }
            finally
            {
                // Puts the server flag and the value back for later tests.
                ZNet.instance.m_isServer = true;
                ProducersPlugin.CE_BeeHive_MaxHoney.Value = 250;
            }
        }

        [Fact]
        public void BundleSoundsMoveToTheSfxGroupOfEachMasterMixer()
        {
            AudioSource[] bundleSources = { Source("sfx_build_hammer_wood_rd_producers"), Source("sfx_wood_destroyed_rd_producers") };
            AudioMixer first = AudioMan.instance.m_masterMixer;
            RunRealtime(1.2f);
            // Both bundle sources end on the SFX group of the current master mixer.
            Assert.All(bundleSources, s => Assert.Same(first.FindMatchingGroups("SFX").Single(), s.outputAudioMixerGroup));

            AudioMixer bundleMixer = Resources.FindObjectsOfTypeAll<AudioMixer>().Single(m => m.name == "rd_producers_mixer");
            AudioSource copy = new GameObject("sfx copy").AddComponent<AudioSource>();
            copy.outputAudioMixerGroup = bundleMixer.FindMatchingGroups("Master").Single();
            AudioSource music = new GameObject("music").AddComponent<AudioSource>();
            music.outputAudioMixerGroup = first.FindMatchingGroups("Music").Single();
            // The new master mixer's effects group is named sfx. The copy routed to the bundle
            // mixer must follow to that group, while the music source keeps the original mixer.
            AudioMixer swapped = new("NewMasterMix", "Master", "sfx");
            try
            {
                AudioMan.instance.m_masterMixer = swapped;
                RunRealtime(1.2f);

                AudioMixerGroup sfx = swapped.FindMatchingGroups("sfx").Single();
                Assert.All(bundleSources.Append(copy), s => Assert.Same(sfx, s.outputAudioMixerGroup));
                Assert.Same(first, music.outputAudioMixerGroup.audioMixer);
            }
            finally
            {
                AudioMan.instance.m_masterMixer = first;
            }
        }

        [Fact]
        public void ShownNamesFollowTheLanguageAndTheObjectDB()
        {
            Container hive = Host.Place("RDP_beehive", new Vector3(-10f, 31f, 0f));
            string Recipe() => hive.GetHoverText().Split('\n')[1];
            ItemDrop.ItemData.SharedData honey = ObjectDB.instance.GetItemPrefab("Honey").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("<color=yellow>Honey</color>: 1x Dandelion", Recipe());
            try
            {
                Localization.instance.LoadCSV("Language,English\nitem_honey,Golden honey", "English");
                // Loaded translations show at once, and SetupLanguage brings back the stock text.
                Assert.Equal("<color=yellow>Golden honey</color>: 1x Dandelion", Recipe());
                Localization.instance.SetupLanguage("English");
                Assert.Equal("<color=yellow>Honey</color>: 1x Dandelion", Recipe());

                honey.m_name = "$item_feathers";
                // Renaming the shared item data and rerunning Awake changes the shown name too;
                // the finally block restores it.
                ObjectDB.instance.Awake();
                Assert.Equal("<color=yellow>Feathers</color>: 1x Dandelion", Recipe());
            }
            finally
            {
                honey.m_name = "$item_honey";
                ObjectDB.instance.Awake();
            }
        }

        private static AudioSource Source(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<AudioSource>();
    }
}
