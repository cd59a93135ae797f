using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The cast motions of skills on a character's animator: which clip a skill plays
    /// ("Skill{sub}" for its animation sub-type, else the plain "Skill") and how long it runs.
    /// Lookups are cached per controller; the cache is dropped with the world it was built in.
    /// </summary>
    public static class RanSkillAnimation
    {
        /// <summary>A cast whose clip is not found lasts this long.</summary>
        public const float DefaultLength = 1f;

        /// <summary>No cast motion is shorter than this, however short its clip.</summary>
        public const float MinLength = 0.3f;

        private static readonly Dictionary<(RuntimeAnimatorController controller, int subType), (string name, float length)> cache =
            new Dictionary<(RuntimeAnimatorController, int), (string, float)>();

        public static void FlushCache()
        {
            cache.Clear();
        }

        /// <summary>The clip name a skill plays on this animator; null when it has none of its own.</summary>
        public static string ClipOf(Animator animator, RanSkillTable.Skill skill)
        {
            return Lookup(animator, skill).name;
        }

        /// <summary>Seconds the skill's cast motion runs at normal speed.</summary>
        public static float LengthOf(Animator animator, RanSkillTable.Skill skill)
        {
            return Lookup(animator, skill).length;
        }

        private static (string name, float length) Lookup(Animator animator, RanSkillTable.Skill skill)
        {
            int sub = skill != null ? skill.AnimSubType : 0;
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller == null) return (null, DefaultLength);
            var key = (controller, sub);
            if (cache.TryGetValue(key, out var found)) return found;

            string own = "Skill" + sub;
            AnimationClip exact = null, plain = null;
            foreach (AnimationClip clip in controller.animationClips)
            {
                if (clip == null) continue;
                if (clip.name == own) exact = clip;
                else if (clip.name == "Skill") plain = clip;
            }
            AnimationClip use = exact ?? plain;
            var result = use != null
                ? (use.name, Mathf.Max(MinLength, use.length))
                : ((string)null, DefaultLength);
            cache[key] = result;
            return result;
        }
    }
}
