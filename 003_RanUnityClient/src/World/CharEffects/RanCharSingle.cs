using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Chain effect type 0: one particle group (.egp, "file") hung on a trace point of the piece
    /// ("trace", else the piece root), scaled by "scale". The group follows the trace every frame
    /// from the CharFX holder. A group whose prefab is not built stays as an empty placeholder
    /// object of the same name.
    /// </summary>
    public static class RanCharSingle
    {
        private static readonly HashSet<string> missingLogged = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public static void Attach(GameObject piece, RanCharEffectManifest.Effect e,
            Dictionary<string, RanTracePoint> traces, Transform character, Animator animator, GameObject holder)
        {
            if (piece == null || e == null || holder == null) return;
            string file = e.S("file");
            if (string.IsNullOrEmpty(file)) return;
            string stem = Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));

            var instance = Spawn(stem, holder.transform);
            float scale = e.F("scale", 1f);
            if (scale > 0f && !Mathf.Approximately(scale, 1f)) instance.transform.localScale *= scale;

            var anchor = instance.AddComponent<RanCharFxAnchor>();
            string traceName = e.S("trace");
            RanTracePoint trace = RanTracePoint.Find(traces, traceName);
            if (trace != null) anchor.FollowTrace(trace);
            else anchor.FollowTransform(piece.transform, Vector3.zero);
        }

        /// <summary>The effect prefab Effects/{stem} under the holder, or an empty placeholder of that name.</summary>
        internal static GameObject Spawn(string stem, Transform holder)
        {
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + stem);
            GameObject instance;
            if (prefab != null)
            {
                instance = Object.Instantiate(prefab, holder, false);
            }
            else
            {
                instance = new GameObject();
                instance.transform.SetParent(holder, false);
                if (missingLogged.Add(stem))
                    Debug.Log("[CharFX] Effects/" + stem + " is not built - placeholder object.");
            }
            instance.name = stem;
            return instance;
        }
    }

    /// <summary>
    /// Keeps a character effect object on its anchor after animation: a trace point of a piece,
    /// a bone with an offset, or the midpoint of two bones.
    /// </summary>
    internal sealed class RanCharFxAnchor : MonoBehaviour
    {
        private RanTracePoint trace;
        private Transform target;
        private Transform targetB;
        private Vector3 offset;

        public void FollowTrace(RanTracePoint point)
        {
            trace = point;
            target = null;
            targetB = null;
            LateUpdate();
        }

        public void FollowTransform(Transform t, Vector3 localOffset)
        {
            trace = null;
            target = t;
            targetB = null;
            offset = localOffset;
            LateUpdate();
        }

        public void FollowLine(Transform a, Transform b)
        {
            trace = null;
            target = a;
            targetB = b;
            LateUpdate();
        }

        /// <summary>Length of the followed line; 0 for a point anchor.</summary>
        public float LineLength => target != null && targetB != null ? Vector3.Distance(target.position, targetB.position) : 0f;

        private void LateUpdate()
        {
            if (trace != null)
            {
                if (trace.Evaluate(out Vector3 pos, out Vector3 nor))
                {
                    transform.position = pos;
                    if (nor.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.FromToRotation(Vector3.up, nor);
                }
                return;
            }
            if (target == null) return;
            if (targetB != null)
            {
                Vector3 a = target.position, b = targetB.position;
                transform.position = (a + b) * 0.5f;
                Vector3 dir = b - a;
                if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
                return;
            }
            transform.position = target.TransformPoint(offset);
            transform.rotation = target.rotation;
        }
    }
}
