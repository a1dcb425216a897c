// Stand-in for Unity's audio routing (AudioSource, UnityEngine.Audio.AudioMixer and
// AudioMixerGroup): not Unity. There is no sound; a source only says which mixer group it outputs
// to, and a mixer only holds its named groups.
using System;
using System.Linq;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] _groups;

        public AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            _groups = groupNames.Select(g => new AudioMixerGroup(this, g)).ToArray();
        }

        /// <summary>The groups whose name holds subPath, ignoring case; an empty subPath gives all.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.Where(g => g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    public sealed class AudioMixerGroup : Object
    {
        internal AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
        }

        public AudioMixer audioMixer { get; }
    }
}
