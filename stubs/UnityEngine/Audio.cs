// Stand-in for Unity's audio: sources, clips and mixer groups hold their fields and play nothing;
// Play only marks the source playing.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }

    public sealed class AudioClip : Object
    {
        public float length;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public bool ignoreListenerPause;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float pitch = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float volume = 1f;
        /// <summary>
        /// Starts at 0, which names no member here. In Unity 0 is Logarithmic, the AudioSource
        /// default.
        /// </summary>
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        /// <summary>Stand-in: a mixer with groups of these names.</summary>
        public AudioMixer(params string[] groupNames)
        {
            foreach (string groupName in groupNames)
                _groups.Add(new AudioMixerGroup(this) { name = groupName });
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.FindAll(g => g.name.StartsWith(subPath, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public sealed class AudioMixerGroup : Object
    {
        internal AudioMixerGroup(AudioMixer mixer) => audioMixer = mixer;

        public AudioMixer audioMixer { get; }
    }
}
