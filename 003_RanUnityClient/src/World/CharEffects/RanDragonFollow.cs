using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// A dragon costume rig (a Bone_Long_* chain under Bone_Long_Root) that follows its wearer:
    /// while the wearer moves the chain slithers, a travelling sideways wave running from head to
    /// tail, and at rest it settles back to its pose.
    /// </summary>
    public sealed class RanDragonFollow : MonoBehaviour
    {
        private const float MoveSpeed = 2f;
        /// <summary>Seconds the slither takes to fade in or out.</summary>
        private const float Ease = 0.35f;
        private const float WaveDegrees = 14f;
        private const float WaveRate = 6f;
        private const float WaveSpacing = 0.7f;

        private Transform[] chain;
        private Quaternion[] rest;
        private Vector3 last;
        private bool primed;
        private float amount;
        private float phase;

        /// <summary>True while the wearer moves and the chain slithers.</summary>
        public bool Slithering { get; private set; }

        /// <summary>Adds the follower to a rig that has a dragon chain; other rigs are left alone.</summary>
        public static void Attach(GameObject rig)
        {
            if (rig == null) return;
            Transform root = null;
            foreach (var t in rig.GetComponentsInChildren<Transform>(true))
                if (t.name == "Bone_Long_Root") { root = t; break; }
            if (root == null) return;

            var chain = new List<Transform>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t != root && t.name.StartsWith("Bone_Long_", System.StringComparison.Ordinal)) chain.Add(t);
            if (chain.Count == 0) return;
            chain.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            var follow = rig.TryGetComponent(out RanDragonFollow existingFollow) ? existingFollow : rig.AddComponent<RanDragonFollow>();
            follow.chain = chain.ToArray();
            follow.rest = new Quaternion[follow.chain.Length];
            for (int i = 0; i < follow.chain.Length; i++) follow.rest[i] = follow.chain[i].localRotation;
        }

        private void LateUpdate()
        {
            if (chain == null) return;
            float dt = Time.deltaTime;
            Vector3 now = transform.position;
            float speed = primed && dt > 0f ? (now - last).magnitude / dt : 0f;
            last = now;
            primed = true;
            Slithering = speed > MoveSpeed;
            amount = Mathf.MoveTowards(amount, Slithering ? 1f : 0f, dt / Ease);
            phase += dt * WaveRate;
            for (int i = 0; i < chain.Length; i++)
            {
                if (chain[i] == null) continue;
                float yaw = Mathf.Sin(phase - i * WaveSpacing) * WaveDegrees * amount;
                chain[i].localRotation = rest[i] * Quaternion.Euler(0f, yaw, 0f);
            }
        }
    }
}
