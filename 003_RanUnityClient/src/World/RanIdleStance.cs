using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The idle stance of a character body. A body stands at the ready (Battle) in the field,
    /// relaxed (Placid) in a peace zone or after standing idle for a while, and spent (Tired)
    /// when its SP runs low; a duel and an engaged body always stand at the ready. The stance goes
    /// to the animator's integer parameter "Stance" when its locomotion controller has one, and
    /// only on a change. The own character's idle time and peace mode are kept here; a swing
    /// breaks the peace.
    /// </summary>
    public static class RanIdleStance
    {
        public enum Stance
        {
            Battle = 0,
            Placid = 1,
            Tired = 2,
        }

        /// <summary>Seconds standing idle outside a peace zone before the body relaxes.</summary>
        public const float PeaceAfter = 20f;
        /// <summary>SP share below which the body stands spent.</summary>
        public const float TiredShare = 0.2f;

        private const string Parameter = "Stance";
        private const string RigSuffix = "-Locomotion";

        /// <summary>Last stance written per animator, so a stance is written only when it changes.</summary>
        private static readonly Dictionary<Animator, Stance> applied = new Dictionary<Animator, Stance>();
        private static float idleSeconds;

        /// <summary>The own character relaxed after standing idle; a swing ends it.</summary>
        public static bool PeaceMode { get; private set; }

        /// <summary>Counts the own character's idle time on a map; peace mode starts after PeaceAfter seconds outside a peace zone.</summary>
        public static void TickIdle(bool idle, float dt, int mapId)
        {
            if (!idle)
            {
                idleSeconds = 0f;
                return;
            }
            idleSeconds += dt;
            if (!PeaceMode && idleSeconds > PeaceAfter && !RanMapCatalog.IsPeaceZone(mapId))
                PeaceMode = true;
        }

        /// <summary>Ends peace mode and restarts the idle count (the own character swung).</summary>
        public static void BreakPeace()
        {
            PeaceMode = false;
            idleSeconds = 0f;
        }

        /// <summary>The stance for a body on a map. An engaged body or one in a duel stands at the ready.</summary>
        public static Stance Resolve(int mapId, bool peaceMode, int sp, int maxSp, bool engaged, bool duel)
        {
            if (duel || engaged) return Stance.Battle;
            if (peaceMode || RanMapCatalog.IsPeaceZone(mapId)) return Stance.Placid;
            // An unknown SP (max 0) never reads as spent.
            if (maxSp > 0 && sp < maxSp * TiredShare) return Stance.Tired;
            return Stance.Battle;
        }

        /// <summary>The rig of the animator's locomotion controller ("m-sub4" of "m-sub4-Locomotion"); null without one.</summary>
        public static string RigOf(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return null;
            string name = animator.runtimeAnimatorController.name;
            if (string.IsNullOrEmpty(name)) return null;
            return name.EndsWith(RigSuffix, System.StringComparison.Ordinal) ? name.Substring(0, name.Length - RigSuffix.Length) : name;
        }

        /// <summary>Shows the stance on the animator when it changed since the last call.</summary>
        public static void Apply(Animator animator, string rig, Stance stance)
        {
            if (animator == null || string.IsNullOrEmpty(rig)) return;
            if (applied.TryGetValue(animator, out Stance shown) && shown == stance) return;
            applied[animator] = stance;
            if (HasParameter(animator, Parameter)) animator.SetInteger(Parameter, (int)stance);
            // Destroyed animators are dropped now and then, so the table does not grow with the
            // bodies that came and went.
            if (applied.Count > 256) Sweep();
        }

        /// <summary>Forgets the stance shown on the animator (its controller was replaced or restarted).</summary>
        public static void Forget(Animator animator)
        {
            if (animator != null) applied.Remove(animator);
        }

        internal static bool HasParameter(Animator animator, string name)
        {
            if (animator.runtimeAnimatorController == null) return false;
            foreach (var p in animator.parameters)
                if (p.name == name) return true;
            return false;
        }

        private static void Sweep()
        {
            var dead = new List<Animator>();
            foreach (var a in applied.Keys) if (a == null) dead.Add(a);
            foreach (var a in dead) applied.Remove(a);
        }
    }
}
