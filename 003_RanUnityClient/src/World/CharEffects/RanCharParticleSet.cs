/*
 * Builds looping particle emitters on a character for four chain effect kinds and keeps each one
 * following a piece, a bone, every bone of a list, or the line between two bones. Attach looks the
 * anchors up in the skeleton dictionary. Emitter then creates a GameObject under the holder, sets
 * up its ParticleSystem from the effect's keys, and adds a RanCharFxAnchor that the caller points
 * at what to follow. Materials are cached per texture name in a static dictionary shared by all
 * characters. A missing piece or bone makes Attach skip quietly instead of failing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Chain effect types 22, 23, 24 and 27: a particle emitter on the character.
    /// Particle (22) emits around the piece, BonePos (23) at one bone ("bone", offset "offset"),
    /// BoneList (24) at every bone of "bones", Line2Bone (27) along the line from "bone" to
    /// "bone2". Each emitter is a ParticleSystem under the CharFX holder that follows its anchor;
    /// "rate" particles a second (scaled by the character's effect density), "life" seconds,
    /// "size", "speed", colours "color" to "color2", texture "tex".
    /// </summary>
    public static class RanCharParticleSet
    {
        public enum Kind
        {
            Particle,
            BonePos,
            BoneList,
            Line2Bone,
        }

        /// <summary>
        /// Keyed case-insensitively by texture name, with the empty string standing for no texture.
        /// Entries stay for the app's lifetime, and a material that has been destroyed is rebuilt
        /// on its next lookup because MaterialFor checks for null.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(System.StringComparer.OrdinalIgnoreCase);

        public static void Attach(Kind kind, RanCharEffectManifest.Effect e, Transform character, Transform piece,
            Dictionary<string, Transform> skeleton, GameObject holder)
        {
            // Without an effect or a holder nothing is built. Each case also returns early when
            // its anchor is missing, so a partial skeleton just shows fewer emitters.
            if (e == null || holder == null) return;
            switch (kind)
            {
                case Kind.Particle:
                    if (piece == null) return;
                    Emitter(e, holder, "Particle_" + piece.name).FollowTransform(piece, Offset(e));
                    break;
                case Kind.BonePos:
                {
                    Transform bone = Bone(skeleton, e.S("bone"));
                    if (bone == null) return;
                    Emitter(e, holder, "BonePos_" + bone.name).FollowTransform(bone, Offset(e));
                    break;
                }
                case Kind.BoneList:
                {
                    // Each named bone gets its own emitter, and unknown names are skipped one by
                    // one: three names with one unknown bone give two emitters. A name listed
                    // twice gives two emitters on the same bone.
                    foreach (string name in Names(e))
                    {
                        Transform bone = Bone(skeleton, name);
                        if (bone != null) Emitter(e, holder, "BoneList_" + bone.name).FollowTransform(bone, Offset(e));
                    }
                    break;
                }
                case Kind.Line2Bone:
                {
                    Transform a = Bone(skeleton, e.S("bone"));
                    Transform b = Bone(skeleton, e.S("bone2"));
                    if (a == null || b == null) return;
                    // Here the anchor follows both bones through FollowLine instead of
                    // FollowTransform. The shape set below replaces the sphere that Emitter
                    // configured.
                    var anchor = Emitter(e, holder, "Line2Bone_" + a.name + "_" + b.name);
                    anchor.FollowLine(a, b);
                    // The emitter spreads along the line: an edge as long as the bones are apart.
                    var ps = anchor.GetComponent<ParticleSystem>();
                    var shape = ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.SingleSidedEdge;
                    // An edge's radius is half its length, so bones 1.6 apart give a radius of
                    // 0.8. The 0.01 floor keeps the shape valid when the two bones sit on top of
                    // each other. The 90° turn about Z lays the edge along the shape's local Y
                    // instead of X.
                    shape.radius = Mathf.Max(0.01f, anchor.LineLength * 0.5f);
                    shape.rotation = new Vector3(0f, 0f, 90f);
                    break;
                }
            }
        }

        private static Transform Bone(Dictionary<string, Transform> skeleton, string name)
        {
            // A null skeleton or an empty name gives null, which every caller treats as "skip this
            // anchor".
            if (skeleton == null || string.IsNullOrEmpty(name)) return null;
            return skeleton.TryGetValue(name, out Transform t) ? t : null;
        }

        private static IEnumerable<string> Names(RanCharEffectManifest.Effect e)
        {
            // Only a List<object> under "bones" is read; any other value yields no names. Entries
            // that are not strings, or are empty, are dropped.
            if (e.D != null && e.D.TryGetValue("bones", out object raw) && raw is List<object> list)
                foreach (object o in list)
                    if (o is string s && s.Length > 0) yield return s;
        }

        private static Vector3 Offset(RanCharEffectManifest.Effect e)
        {
            // Needs a list of at least three items. Fewer items, a missing key, or a value that is
            // not a list all give a zero offset, and items past the third are ignored.
            if (e.D == null || !e.D.TryGetValue("offset", out object raw) || !(raw is List<object> list) || list.Count < 3)
                return Vector3.zero;
            return new Vector3(ToFloat(list[0]), ToFloat(list[1]), ToFloat(list[2]));
        }

        private static float ToFloat(object o)
        {
            // Ints, doubles and numeric strings all convert with the invariant culture, so "1.5"
            // reads the same on every locale. Anything that is not IConvertible becomes 0.
            return o is System.IConvertible c ? c.ToSingle(System.Globalization.CultureInfo.InvariantCulture) : 0f;
        }

        /// <summary>
        /// Creates, configures and starts the emitter, then adds the anchor last. Callers get the
        /// anchor back and point it at a transform.
        /// </summary>
        private static RanCharFxAnchor Emitter(RanCharEffectManifest.Effect e, GameObject holder, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem has default settings and may already be playing. It
            // is stopped and cleared so the setup below applies before anything is emitted.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.sharedMaterial = MaterialFor(e.S("tex"));
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            // The floors keep lifetime and size positive even when the effect gives 0 or less. For
            // example, life 0 becomes 0.05 s.
            float life = Mathf.Max(0.05f, e.F("life", 1f));
            float size = Mathf.Max(0.01f, e.F("size", 1f));
            Color c1 = e.C4("color", Color.white);
            // color2 defaults to color, so an effect with a single colour gives evenly coloured
            // particles.
            Color c2 = e.C4("color2", c1);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space: particles stay where they were born as the body moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Lifetime and size are each picked at random between 75% and 100% of the given value.
            // For example, life 2 gives 1.5 to 2 seconds per particle.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
            main.startSpeed = e.F("speed", 0f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.75f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            // At most "max" particles are alive at once, 64 by default and never fewer than 1.
            main.maxParticles = Mathf.Max(1, e.I("max", 64));

            // Rate 20 at density 0.5 emits 10 particles a second. Density is clamped to 0..1, so
            // it can thin the emission but never raise it.
            var em = ps.emission;
            em.enabled = true;
            // The character's effect density thins the emission (0 on a crowded map stops it).
            em.rateOverTime = Mathf.Max(0f, e.F("rate", 10f)) * Mathf.Clamp01(RanCharEffectChain.ApplyDensity);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // A sphere of radius 0.5 around the anchor by default; Line2Bone replaces this shape
            // afterwards.
            shape.radius = Mathf.Max(0.01f, e.F("radius", 0.5f));

            var col = ps.colorOverLifetime;
            col.enabled = true;
            // The colour keys stay white, so only startColor tints the particles. Alpha rises over
            // the first 20% of a particle's life and falls back to zero at its end.
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            // playOnAwake is off, so this call is the only thing that starts the system.
            ps.Play(true);
            return go.AddComponent<RanCharFxAnchor>();
        }

        private static Material MaterialFor(string tex)
        {
            // A null texture name shares the empty key, so both map to one white material.
            string key = tex ?? string.Empty;
            if (materials.TryGetValue(key, out Material m) && m != null) return m;
            // Falls back to the second shader. If neither shader is found it returns null and
            // caches nothing, so the lookup is retried for the next emitter.
            var sh = Shader.Find("RAN/EffectVertexColor") ?? Shader.Find("RAN/Effect");
            if (sh == null) return null;
            m = new Material(sh) { name = "CharParticle_" + (key.Length > 0 ? key : "white") };
            // A texture that can't be loaded falls back to white, so the particles still show in
            // their start colours.
            Texture2D t = key.Length > 0 ? RanCharEffectManifest.Texture(key) : null;
            m.SetTexture("_BaseMap", t != null ? t : Texture2D.whiteTexture);
            m.SetColor("_BaseColor", Color.white);
            // Additive: SrcAlpha, One.
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 1f);
            // Without depth writes, overlapping particles don't cut holes in each other. Queue
            // 3000 is Unity's Transparent queue, so they draw after opaque geometry.
            m.SetFloat("_ZWrite", 0f);
            m.renderQueue = 3000;
            // The material is cached even when its texture fell back to white, so a missing
            // texture is looked up only once.
            materials[key] = m;
            return m;
        }
    }
}
