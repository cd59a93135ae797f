using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Assets;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Sounds tied to animation clips: a swing, a hit reaction ("shock"), a death, a creature's
    /// reaction or cast clip each carry one or more sound cues at a fraction of the clip's
    /// length. Read from Resources/Data/clip-sounds, one cue per line:
    /// <c>key|wav|fraction|length</c>, where key is "swing|sex|subtype|variant",
    /// "shock|sex|subtype", "death|sex", "crow|crowId|reaction" or "clip|clipName".
    /// When the table is absent, <see cref="Available"/> is false and callers use the plain
    /// sound table instead.
    /// </summary>
    public static class RanClipSound
    {
        /// <summary>One clip's sound cues.</summary>
        public sealed class Clip
        {
            public struct Cue
            {
                public string Wav;
                public float Fraction;
            }

            /// <summary>Length of the animation clip in seconds at speed 1.</summary>
            public float Length = 1f;
            public readonly List<Cue> Cues = new List<Cue>();
        }

        static Dictionary<string, Clip> table;

        /// <summary>True when the clip-sound table is loaded and holds at least one cue.</summary>
        public static bool Available
        {
            get { Load(); return table.Count > 0; }
        }

        /// <summary>The swing clip of a sex, weapon kind and attack variant; variant 0 stands in for a missing variant.</summary>
        public static Clip ForSwing(int sex, int subtype, int variant)
        {
            return Find("swing|" + sex + "|" + subtype + "|" + variant) ?? Find("swing|" + sex + "|" + subtype + "|0");
        }

        /// <summary>The hit-reaction clip of a sex holding a weapon kind; kind 0 stands in.</summary>
        public static Clip ForShock(int sex, int subtype)
        {
            return Find("shock|" + sex + "|" + subtype) ?? Find("shock|" + sex + "|0");
        }

        public static Clip ForDeath(int sex)
        {
            return Find("death|" + sex);
        }

        /// <summary>A creature's reaction clip (5 hurt, 6 death...); <paramref name="hasClip"/> tells whether it has one.</summary>
        public static Clip ForCrowReaction(int crowId, int reaction, out bool hasClip)
        {
            Clip clip = Find("crow|" + crowId + "|" + reaction);
            hasClip = clip != null;
            return clip;
        }

        /// <summary>The cues of a named animation clip (a creature's skill action), or null.</summary>
        public static Clip ForCrowClip(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return null;
            return Find("clip|" + clipName.Trim().ToLowerInvariant());
        }

        /// <summary>Plays each cue of the clip at its point in the clip, at <paramref name="speed"/> times normal speed.</summary>
        public static IEnumerator Play(Transform at, Clip clip, float speed, float volume)
        {
            if (clip == null || clip.Cues.Count == 0) yield break;
            if (speed <= 0.01f) speed = 1f;
            float elapsed = 0f;
            // Cues are sorted by fraction when loaded, so one pass waits for each in turn.
            foreach (var cue in clip.Cues)
            {
                float due = cue.Fraction * clip.Length / speed;
                if (due > elapsed)
                {
                    yield return new WaitForSeconds(due - elapsed);
                    elapsed = due;
                }
                if (at == null || !RanAudioManager.HasInstance) yield break;
                RanAudioManager.Instance.PlaySFXAt(cue.Wav, at.position, volume, 200f, 2000f);
            }
        }

        /// <summary>Starts <see cref="Play"/> on the host; a null or inactive host plays nothing.</summary>
        public static void PlayReaction(MonoBehaviour host, Transform at, Clip clip, float speed, float volume)
        {
            if (host == null || clip == null || !host.isActiveAndEnabled) return;
            host.StartCoroutine(Play(at, clip, speed, volume));
        }

        static Clip Find(string key)
        {
            Load();
            return table.TryGetValue(key, out Clip clip) ? clip : null;
        }

        static void Load()
        {
            if (table != null) return;
            table = new Dictionary<string, Clip>();
            var asset = Resources.Load<TextAsset>("Data/clip-sounds");
            if (asset == null) return;
            foreach (var raw in asset.text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split('|');
                if (p.Length < 4) continue;
                // The key is every field but the last three (wav, fraction, length).
                string key = string.Join("|", p, 0, p.Length - 3).ToLowerInvariant();
                string wav = p[p.Length - 3];
                if (string.IsNullOrEmpty(wav)) continue;
                float fraction = float.TryParse(p[p.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? Mathf.Clamp01(f) : 0f;
                float length = float.TryParse(p[p.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float l) && l > 0.05f ? l : 1f;
                if (!table.TryGetValue(key, out Clip clip)) table[key] = clip = new Clip();
                clip.Length = length;
                clip.Cues.Add(new Clip.Cue { Wav = wav, Fraction = fraction });
            }
            foreach (var clip in table.Values) clip.Cues.Sort((a, b) => a.Fraction.CompareTo(b.Fraction));
        }
    }
}
