/*
 * Reroutes the audio of prefabs loaded from the mod's asset bundle into the game's SFX mixer
 * group. Initialize loads the bundle once and starts a coroutine on the plugin. The coroutine
 * records every bundle AudioSource and the mixers they output to, then waits for AudioMan's master
 * mixer. After that it checks once per real-time second, and each time a new master mixer appears
 * it finds that mixer's SFX group and points all recorded sources at it.
 */
using BepInEx;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Producers
{
    public static class ValheimSfxMixerFix
    {
        /// <summary>
        /// Set only after the bundle loads, so a call that fails to get the bundle leaves later
        /// calls free to retry.
        /// </summary>
        private static bool _started;

        public static void Initialize(BaseUnityPlugin plugin)
        {
            // Batch mode is skipped, and a second call after a successful start would otherwise
            // launch a duplicate coroutine.
            if ((plugin == null || Application.isBatchMode) || _started)
                return;

            AssetBundle assetBundle = ItemManager.PrefabManager.RegisterAssetBundle("rd_producers", "assets");

            if (assetBundle == null)
                return;

            _started = true;

            plugin.StartCoroutine(RouteWhenReady(assetBundle));
        }

        private static System.Collections.IEnumerator RouteWhenReady(AssetBundle bundle)
        {
            // Cache bundle AudioSources while bundle is alive
            HashSet<AudioSource> bundleSources = new HashSet<AudioSource>();
            HashSet<AudioMixer> bundleMixers = new HashSet<AudioMixer>();

            GameObject[] roots = bundle.LoadAllAssets<GameObject>();
            for (int r = 0; r < roots.Length; r++)
            {
                GameObject root = roots[r];
                if (root == null)
                    continue;

                AudioSource[] sources = root.GetComponentsInChildren<AudioSource>(true);
                for (int i = 0; i < sources.Length; i++)
                {
                    AudioSource source = sources[i];
                    if (source == null)
                        continue;

                    bundleSources.Add(source);

                    AudioMixerGroup mixerGroup = source.outputAudioMixerGroup;
                    AudioMixer sourceMixer = mixerGroup != null ? mixerGroup.audioMixer : null;
                    if (sourceMixer != null)
                        bundleMixers.Add(sourceMixer);
                }
            }

            // Wait until AudioMan has built its mixer
            while (AudioMan.instance == null || AudioMan.instance.m_masterMixer == null)
                yield return null;

            AudioMixer lastMixer = null;
            // A real-time wait keeps the one-second polling independent of the game's time scale.
            // The one instance is reused on every iteration.
            WaitForSecondsRealtime checkInterval = new WaitForSecondsRealtime(1.0f);

            while (true)
            {
                AudioMan audioMan = AudioMan.instance;
                AudioMixer mixer = audioMan != null ? audioMan.m_masterMixer : null;

                // Comparing with lastMixer runs the rerouting pass once for each distinct master
                // mixer rather than every second.
                if (mixer != null && mixer != lastMixer)
                {
                    AudioMixerGroup sfx = FindSfx(mixer);

                    if (sfx != null)
                    {
                        // 1. Handle already-created AudioSources currently using this bundle's mixer
                        AudioSource[] loadedSources = Resources.FindObjectsOfTypeAll<AudioSource>();
                        for (int i = 0; i < loadedSources.Length; i++)
                        {
                            AudioSource source = loadedSources[i];
                            if (source == null)
                                continue;

                            AudioMixerGroup currentGroup = source.outputAudioMixerGroup;
                            AudioMixer currentMixer = currentGroup != null ? currentGroup.audioMixer : null;

                            // Sources already on the game's mixer are left out. Only sources still
                            // outputting to a bundle mixer join the set, which persists and grows
                            // across passes.
                            if (currentMixer != null
                                && mixer != currentMixer
                                && bundleMixers.Contains(currentMixer))
                            {
                                bundleSources.Add(source);
                            }
                        }

                        // 2. Handle all sources from the bundle, including children currently disabled
                        foreach (AudioSource source in bundleSources)
                        {
                            if (source != null)
                                source.outputAudioMixerGroup = sfx;
                        }

                        // Recorded only after an SFX group is found, so a mixer without one is
                        // retried on every later check.
                        lastMixer = mixer;
                    }
                }

                yield return checkInterval;
            }
        }

        private static AudioMixerGroup FindSfx(AudioMixer mixer)
        {
            // An empty path matches every group in the mixer. The first group named SFX, ignoring
            // case, is returned, or null if there is none.
            AudioMixerGroup[] groups = mixer.FindMatchingGroups(string.Empty);

            for (int i = 0; i < groups.Length; i++)
            {
                AudioMixerGroup group = groups[i];

                if (group != null && string.Equals(group.name, "SFX", System.StringComparison.OrdinalIgnoreCase))
                    return group;
            }

            return null;
        }
    }
}
