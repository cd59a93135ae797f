// Stand-in for the Unity engine (not the engine): colliders and ray queries against their shapes (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// This always gives the hit collider's transform. Unity gives the attached Rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>
    /// Ray queries over the enabled colliders of active objects. Each collider tests the ray in its
    /// own local space (so rotation and scale apply); hits are exact for boxes, spheres, capsules and
    /// mesh triangles.
    /// </summary>
    public static partial class Physics
    {
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            float len = d.magnitude;
            return len > 0f && Raycast(start, d / len, out _, len, layerMask, queryTriggerInteraction);
        }

        /// <summary>One hit per collider that the ray meets within maxDistance, in no set order.</summary>
        internal static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Vector3 dir = ray.direction.normalized;
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                // A ray that starts inside a box, sphere or capsule hits that shape's far side
                // here, because BoxHit and SphereHit fall back to the exit point. Unity does not
                // detect a collider that contains the ray's origin.
                if (c.Hit(ray.origin, dir, maxDistance, out RaycastHit h)) list.Add(h);
            }
            return list;
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The shape's box in local space (before the transform).</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-axis box around the shape.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBox;
                Vector3 c = lb.center, e = lb.extents;
                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    var p = transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Hit(ray.origin, ray.direction.normalized, maxDistance, out hitInfo);

        /// <summary>
        /// Takes the ray into local space: the map is affine, so the parameter t along the local ray
        /// (origin' + t * dir') is the world distance along the unit world direction.
        /// </summary>
        internal bool Hit(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin);
            Vector3 d = transform.InverseTransformPoint(origin + dir) - o;
            if (!LocalHit(o, d, out float t, out Vector3 localNormal) || t < 0f || t > maxDistance) return false;
            hit = new RaycastHit
            {
                point = origin + dir * t,
                normal = transform.TransformDirection(localNormal).normalized,
                distance = t,
                collider = this,
            };
            return true;
        }

        internal virtual bool LocalHit(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            return false;
        }

        /// <summary>Ray against an axis box (slabs); the entry point, or the exit when starting inside.</summary>
        internal static bool BoxHit(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi) { t = 0f; normal = default; return false; }
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
            }
            normal = Vector3.zero;
            normal[axis] = sign;
            t = tmin >= 0f ? tmin : tmax;
            return tmin <= tmax && tmax >= 0f;
        }

        internal static bool SphereHit(Vector3 center, float radius, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            Vector3 m = o - center;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - radius * radius;
            float disc = b * b - a * c;
            t = 0f; normal = default;
            if (a < 1e-12f || disc < 0f) return false;
            float sq = Mathf.Sqrt(disc);
            t = (-b - sq) / a;
            if (t < 0f) t = (-b + sq) / a;
            if (t < 0f) return false;
            normal = (o + d * t - center).normalized;
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
        internal override bool LocalHit(Vector3 o, Vector3 d, out float t, out Vector3 normal) => BoxHit(LocalBox, o, d, out t, out normal);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        internal override bool LocalHit(Vector3 o, Vector3 d, out float t, out Vector3 normal) => SphereHit(center, radius, o, d, out t, out normal);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox => CapsuleBox(center, radius, height, direction);
        internal override bool LocalHit(Vector3 o, Vector3 d, out float t, out Vector3 normal) => CapsuleHit(center, radius, height, direction, o, d, out t, out normal);

        internal static Bounds CapsuleBox(Vector3 center, float radius, float height, int axis)
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[axis] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }

        /// <summary>The nearest of the two end spheres and the side of the cylinder between them.</summary>
        internal static bool CapsuleHit(Vector3 center, float radius, float height, int axis, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            float half = Mathf.Max(0f, height * 0.5f - radius);
            Vector3 up = Vector3.zero;
            up[axis] = 1f;
            Vector3 a = center - up * half, b = center + up * half;
            bool any = false;
            t = float.PositiveInfinity; normal = default;
            if (SphereHit(a, radius, o, d, out float ta, out Vector3 na) && ta < t) { t = ta; normal = na; any = true; }
            if (SphereHit(b, radius, o, d, out float tb, out Vector3 nb) && tb < t) { t = tb; normal = nb; any = true; }
            // The side: the ray with its axis component removed against a circle.
            Vector3 oc = o - a, dp = d - up * Vector3.Dot(d, up), op = oc - up * Vector3.Dot(oc, up);
            float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - radius * radius;
            float disc = qb * qb - qa * qc;
            if (qa > 1e-12f && disc >= 0f)
            {
                float sq = Mathf.Sqrt(disc);
                foreach (float tc in new[] { (-qb - sq) / qa, (-qb + sq) / qa })
                {
                    if (tc < 0f || tc >= t) continue;
                    float along = Vector3.Dot(oc + d * tc, up);
                    if (along < 0f || along > half * 2f) continue;
                    t = tc; normal = (op + dp * tc).normalized; any = true;
                    break;
                }
            }
            return any;
        }
    }

    public partial class MeshCollider : Collider
    {
        Mesh mesh;

        /// <summary>Unset, it takes the MeshFilter's mesh, as the engine does when the collider is added.</summary>
        public Mesh sharedMesh
        {
            get { if (mesh == null) { var f = GetComponent<MeshFilter>(); if (f != null) mesh = f.sharedMesh; } return mesh; }
            set => mesh = value;
        }

        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>Nearest triangle along the ray (both faces count).</summary>
        internal override bool LocalHit(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = default;
            Mesh m = sharedMesh;
            if (m == null) return false;
            if (!BoxHit(m.bounds, o, d, out _, out _) && !m.bounds.Contains(o)) return false;
            Vector3[] v = m.vertices;
            int[] tris = m.triangles;
            bool any = false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 p0 = v[tris[i]], e1 = v[tris[i + 1]] - p0, e2 = v[tris[i + 2]] - p0;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Mathf.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 tv = o - p0;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, qv) * inv;
                if (tt < 0f || tt >= t) continue;
                t = tt; any = true;
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                // Triangles facing away from the ray are hit too, with the normal flipped toward
                // the ray. Unity skips back faces of mesh colliders unless
                // Physics.queriesHitBackfaces is set.
                normal = Vector3.Dot(n, d) > 0f ? -n : n;
            }
            return any;
        }
    }

    /// <summary>
    /// A capsule that Move carries along its motion; moving down stops on the first non-trigger
    /// collider below its foot (outside its own object tree). No walls, slopes or steps.
    /// </summary>
    public partial class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;

        internal override Bounds LocalBox => CapsuleCollider.CapsuleBox(center, radius, height, 1);
        internal override bool LocalHit(Vector3 o, Vector3 d, out float t, out Vector3 normal) => CapsuleCollider.CapsuleHit(center, radius, height, 1, o, d, out t, out normal);

        public CollisionFlags Move(Vector3 motion)
        {
            Vector3 start = transform.position;
            Vector3 target = start + motion;
            var flags = CollisionFlags.None;
            // Motion with any upward component skips all collision. The capsule passes through
            // ceilings and never reports CollisionFlags.Above, unlike Unity.
            if (motion.y <= 0f)
            {
                // The capsule's foot, in world space, before and after the move.
                float footOffset = center.y - height * 0.5f;
                float lift = stepOffset + skinWidth;
                Vector3 from = new Vector3(target.x, start.y + footOffset + lift, target.z);
                float reach = lift - motion.y + skinWidth;
                RaycastHit best = default;
                bool found = false;
                foreach (var h in Physics.Cast(new Ray(from, Vector3.down), reach, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    if ((!found || h.distance < best.distance) && !h.collider.transform.IsChildOf(transform)) { best = h; found = true; }
                if (found)
                {
                    target.y = best.point.y - footOffset;
                    flags |= CollisionFlags.Below;
                }
            }
            transform.position = target;
            return flags;
        }
    }
}
