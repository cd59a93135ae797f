// Stand-in for the Unity engine (not the engine): audio sources, clips and the listener, holding the values set on them (nothing is heard).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    /// <summary>isPlaying is true from Play until Stop (or until an unlooped clip's length has passed).</summary>
    public sealed partial class AudioSource : Behaviour
    {
        float startedAt = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying
        {
            get
            {
                if (startedAt < 0f) return false;
                if (!loop && clip != null && Time.realtimeSinceStartup - startedAt >= clip.length) startedAt = -1f;
                return startedAt >= 0f;
            }
        }

        public void Play() { if (clip != null) startedAt = Time.realtimeSinceStartup; }
        public void Stop() => startedAt = -1f;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed partial class AudioListener : Behaviour { }
}
