using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Owns a material instantiated out of a shared source for state the source
    /// must never carry — per-character color, an outline tint — and destroys it
    /// when its host goes.
    /// </summary>
    public sealed class RanOwnedMaterial : MonoBehaviour
    {
        Material material;
        List<Material> more;

        /// <summary>One material.</summary>
        public static void Own(GameObject holder, Material material)
        {
            if (holder == null || material == null) return;
            // Each call adds its own component, which destroys only its one material.
            holder.AddComponent<RanOwnedMaterial>().material = material;
        }

        /// <summary>
        /// All materials a holder accumulates for state the source must never
        /// carry — the holder may run several instancing passes over its
        /// renderers, and every pass's instances need the same owner. Reuses the
        /// holder's existing owner from an earlier <see cref="OwnAll"/> call, if any.
        /// </summary>
        public static void OwnAll(GameObject holder, IList<Material> materials)
        {
            if (holder == null || materials == null || materials.Count == 0) return;
            RanOwnedMaterial owner = null;
            // Only an owner made by OwnAll has a list; components from Own are never reused here.
            foreach (var candidate in holder.GetComponents<RanOwnedMaterial>())
                if (candidate.more != null) { owner = candidate; break; }
            if (owner == null)
            {
                owner = holder.AddComponent<RanOwnedMaterial>();
                // Sized for the first batch; later batches grow the list.
                owner.more = new List<Material>(materials.Count);
            }
            foreach (var m in materials)
                if (m != null) owner.more.Add(m);
        }

        void OnDestroy()
        {
            // Runs when the holder is destroyed, so these copies do not outlive their character.
            if (material != null) Destroy(material);
            material = null;
            if (more != null)
            {
                foreach (var m in more) if (m != null) Destroy(m);
                more = null;
            }
        }
    }
}
