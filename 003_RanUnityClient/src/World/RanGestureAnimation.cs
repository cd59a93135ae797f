using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Gestures (emotes) of character bodies. A gesture plays its clip
    /// Animations/Gestures/{m|w}-gesture{NN} through the body animator's "Gesture" integer and
    /// trigger, and the body counts as held in the pose for the clip's length (a few seconds
    /// when the clip is not built). Movement cancels a held gesture.
    /// </summary>
    public static class RanGestureAnimation
    {
        private const string ClipRoot = "Animations/Gestures/";
        private const string Parameter = "Gesture";
        /// <summary>Hold time of a gesture whose clip is not built.</summary>
        public const float DefaultSeconds = 3f;

        private static readonly Dictionary<Animator, float> heldUntil = new Dictionary<Animator, float>();
        private static readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        public static void Play(GameObject body, int sex, int gesture)
        {
            if (body == null || gesture <= 0) return;
            Animator animator = body.GetComponentInChildren<Animator>();
            if (animator == null) return;
            string key = (Mathf.Clamp(sex, 0, 1) == 0 ? "m" : "w") + "-gesture" + gesture.ToString("D2");
            if (!clips.TryGetValue(key, out AnimationClip clip))
            {
                clip = RanMapBundles.Load<AnimationClip>(ClipRoot + key);
                // An absent clip is asked again once the content may have arrived.
                if (clip != null || RanMapBundles.ContentReady) clips[key] = clip;
            }
            if (RanIdleStance.HasParameter(animator, Parameter))
            {
                animator.SetInteger(Parameter, gesture);
                animator.SetTrigger(Parameter);
            }
            float length = clip != null && clip.length > 0.05f ? clip.length : DefaultSeconds;
            heldUntil[animator] = Time.time + length;
        }

        /// <summary>True while the animator holds a gesture pose.</summary>
        public static bool IsHeld(Animator animator)
        {
            if (animator == null || !heldUntil.TryGetValue(animator, out float until)) return false;
            if (Time.time < until) return true;
            heldUntil.Remove(animator);
            return false;
        }

        /// <summary>Ends the held gesture and returns the body to its locomotion.</summary>
        public static void CancelFor(Animator animator)
        {
            if (animator == null) return;
            if (!heldUntil.Remove(animator)) return;
            if (RanIdleStance.HasParameter(animator, Parameter)) animator.SetInteger(Parameter, 0);
            if (animator.runtimeAnimatorController != null) animator.Play("Locomotion", 0, 0f);
        }

        /// <summary>Drops the cached clips and held poses when the world is torn down.</summary>
        public static void FlushForTeardown()
        {
            clips.Clear();
            heldUntil.Clear();
        }
    }
}
