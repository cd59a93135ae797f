/*
 * Keeps one instantiated mob body for each Part under its anchor while the effect object is
 * enabled. OnEnable sizes the bodies array to match Parts and builds whatever is possible. Update
 * then polls on unscaled time, so retries continue while the game is paused, and calls Build again
 * whenever a part with a model name still lacks a body. Build fills only empty entries, so
 * repeated calls leave finished parts alone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    // Skinned mob bodies held by a skill effect, each placed at its
    // part's anchor. A model that is not ready yet is requested and
    // checked again every half second.
    public sealed class RanSkinMeshEffect : MonoBehaviour
    {
        [Serializable]
        public struct Part
        {
            public Transform Anchor;
            public string Model;
        }

        public Part[] Parts = Array.Empty<Part>();
        GameObject[] bodies = Array.Empty<GameObject>();
        float nextCheck;

        // Missing models are warned once per model name, not per part.
        static readonly HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void OnEnable()
        {
            // The bodies array stays index-aligned with Parts: bodies[i] belongs to Parts[i].
            if (bodies.Length != Parts.Length)
                bodies = new GameObject[Parts.Length];
            Build();
        }

        void Update()
        {
            if (Time.unscaledTime < nextCheck)
                return;
            // Example: a check at 10.2 seconds sets the next one for 10.7. One Build call per pass
            // covers every missing part.
            nextCheck = Time.unscaledTime + 0.5f;
            for (int i = 0; i < Parts.Length; i++)
            {
                if (bodies[i] == null && !string.IsNullOrEmpty(Parts[i].Model))
                {
                    Build();
                    return;
                }
            }
        }

        void Build()
        {
            for (int i = 0; i < Parts.Length; i++)
            {
                if (bodies[i] != null)
                    continue;
                Part part = Parts[i];
                if (part.Anchor == null || string.IsNullOrEmpty(part.Model))
                    continue;
                if (!WorldNet.IsMobModelReady(part.Model))
                {
                    WorldNet.RequestMobModel(part.Model);
                    continue;
                }
                GameObject source = RanMapBundles.Load<GameObject>(
                    "CharacterModels/Mobs/" + part.Model);
                if (source == null)
                {
                    // Warned once per model name; the part is not retried.
                    if (warned.Add(part.Model))
                        Debug.LogWarning("[SkillFX] SKINMESH '" + part.Model
                            + ".chf' has no model - run RAN Mobile > Build Mob Models (List File) with mob_build_list.txt.");
                    // Update skips parts whose Model is null or empty, so clearing the name here
                    // is what stops further polling for this part.
                    Parts[i].Model = null;
                    continue;
                }
                GameObject body = UnityEngine.Object.Instantiate(source, part.Anchor, false);
                body.name = part.Model;
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                // Scaled by model name, on top of whatever scale the anchor already carries.
                body.transform.localScale = Vector3.one * RanModelScale.Of(part.Model);
                WorldNet.RepairSkinnedBounds(body);
                // Root motion is turned off so the animations play in place and the body stays at
                // its anchor.
                foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
                    animator.applyRootMotion = false;
                // The body is visual only: its colliders go.
                foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(collider);
                bodies[i] = body;
            }
        }
    }
}
