using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Reuse delays of the player's skills, counted on unscaled time. A cooldown starts when a
    /// cast goes out (<see cref="Begin"/>), and the server may correct it: the real remaining
    /// delay after a cast (<see cref="Resync"/>) or a debuff that stretches running delays
    /// (<see cref="ScaleRunning"/>).
    /// </summary>
    public static class RanSkillCooldowns
    {
        private sealed class Running
        {
            public float EndsAt;
            public float Length;
        }

        private static readonly Dictionary<long, Running> running = new Dictionary<long, Running>();

        /// <summary>Main id, sub id, and the seconds the cooldown now runs for.</summary>
        public static event Action<int, int, float> Started;

        private static long Key(int mainId, int subId) => ((long)mainId << 32) | (uint)subId;

        private static float Now => Time.unscaledTime;

        /// <summary>Forgets every cooldown (a new character enters the world).</summary>
        public static void Clear()
        {
            running.Clear();
        }

        /// <summary>The skill's table delay at a learned rank (1-based); 0 with no level data.</summary>
        public static float BaseLengthOf(RanSkillTable.Skill skill, int rank)
        {
            if (skill == null) return 0f;
            RanSkillTable.LevelData level = skill.At(rank);
            return level != null ? Mathf.Max(0f, level.Delay) : 0f;
        }

        /// <summary>
        /// What a full sweep stands for: the length the running cooldown started with (it may
        /// differ from the table after a server correction), else the table delay.
        /// </summary>
        public static float SweepLengthOf(RanSkillTable.Skill skill, int level)
        {
            if (skill == null) return 0f;
            if (running.TryGetValue(Key(skill.MainId, skill.SubId), out Running r) && r.EndsAt > Now)
                return Mathf.Max(r.Length, 0.01f);
            return BaseLengthOf(skill, level);
        }

        public static float Remaining(int mainId, int subId)
        {
            if (!running.TryGetValue(Key(mainId, subId), out Running r)) return 0f;
            float left = r.EndsAt - Now;
            if (left > 0f) return left;
            running.Remove(Key(mainId, subId));
            return 0f;
        }

        public static bool IsReady(int mainId, int subId) => Remaining(mainId, subId) <= 0f;

        /// <summary>Starts the skill's cooldown at the table delay of the level cast.</summary>
        public static void Begin(RanSkillTable.Skill skill, int level)
        {
            if (skill == null) return;
            float length = BaseLengthOf(skill, level);
            // A skill without a reuse delay has nothing to show.
            if (length <= 0f) return;
            Set(skill.MainId, skill.SubId, length, length);
        }

        /// <summary>
        /// The server's remaining delay for the skill replaces the local count. 0 or less ends
        /// it. The sweep keeps its longer length, so the gauge does not jump to full.
        /// </summary>
        public static void Resync(int mainId, int subId, float seconds)
        {
            if (seconds <= 0f)
            {
                running.Remove(Key(mainId, subId));
                Started?.Invoke(mainId, subId, 0f);
                return;
            }
            float length = seconds;
            if (running.TryGetValue(Key(mainId, subId), out Running r) && r.Length > seconds) length = r.Length;
            Set(mainId, subId, seconds, length);
        }

        /// <summary>
        /// Stretches (factor above 1) or shortens the remaining time of running cooldowns: one
        /// skill, or every running one when the main id is negative.
        /// </summary>
        public static void ScaleRunning(float factor, int mainId, int subId)
        {
            if (factor <= 0f || float.IsNaN(factor)) return;
            float now = Now;
            var changed = new List<(int, int, float)>();
            foreach (KeyValuePair<long, Running> pair in running)
            {
                int m = (int)(pair.Key >> 32), s = (int)(uint)pair.Key;
                if (mainId >= 0 && (m != mainId || s != subId)) continue;
                float left = pair.Value.EndsAt - now;
                if (left <= 0f) continue;
                float scaled = left * factor;
                pair.Value.EndsAt = now + scaled;
                pair.Value.Length = Mathf.Max(pair.Value.Length * factor, scaled);
                changed.Add((m, s, scaled));
            }
            foreach (var (m, s, left) in changed) Started?.Invoke(m, s, left);
        }

        private static void Set(int mainId, int subId, float seconds, float length)
        {
            running[Key(mainId, subId)] = new Running { EndsAt = Now + seconds, Length = length };
            Started?.Invoke(mainId, subId, seconds);
        }
    }
}
