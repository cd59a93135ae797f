using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    // The costume aura: forked lightning running the character's spine.
    // Each arc is one zig-zag polyline strung across a run of body bones;
    // fresh offsets are rolled each redraw so the discharge flickers
    // instead of holding one frozen bolt. Every arc is a bright core line
    // with a wider, fainter glow line drawn over the same points.
    public sealed class RanCostumeLightning : MonoBehaviour
    {
        public const string HolderName = "AuraBolt";

        private const int Arcs = 6;         // simultaneous zig-zags
        /// <summary>
        /// Step spreads the vertices with p / 10f, which is Points - 1; the two have to change
        /// together.
        /// </summary>
        private const int Points = 11;      // vertices per arc, including its two ends
        private const float RerollEvery = 0.05f; // repaint interval, seconds

        // Duty cycle: a bolt takes its place, holds for a beat, then we
        // wait it out. Staggered per arc so they do not strike together.
        private const float LifeMin = 0.10f, LifeMax = 0.26f;
        private const float GapMin = 0.03f, GapMax = 0.30f;

        private const float Width = 0.30f;   // base, before strength scaling
        private const float Radius = 2.3f;   // how far a point may stray off the spine
        private const float GlowWidth = 1.1f;
        private const float GlowAlpha = 0.30f;
        /// <summary>
        /// Random.Range on ints excludes its top, hence SpanMax + 1 in Step: spans run 4 to 9,
        /// capped at one less than the spine length.
        /// </summary>
        private const int SpanMin = 4, SpanMax = 9; // bones one arc arcs across

        private Renderer body;
        private Transform[] spine;
        private LineRenderer[] lines;
        private Color colour;
        private float clock;       // own clock, advanced only while the aura shows
        private float rerollAt;
        /// <summary>
        /// Per arc, the first and last spine index of the current strike.
        /// </summary>
        private readonly int[] from = new int[Arcs];
        private readonly int[] to = new int[Arcs];
        /// <summary>
        /// Per arc, the clock time its window closes and the earliest time the next one may open.
        /// </summary>
        private readonly float[] until = new float[Arcs];
        private readonly float[] next = new float[Arcs];
        /// <summary>
        /// Arc i's offsets sit at i * Points up to i * Points + Points - 1.
        /// </summary>
        private readonly Vector3[] jag = new Vector3[Arcs * Points];
        /// <summary>
        /// Scratch shared by every arc; each arc's points go to both its lines before the next arc
        /// reuses it.
        /// </summary>
        private readonly Vector3[] buf = new Vector3[Points];
        /// <summary>
        /// Largest mid-spine scale seen so far; it only ever rises.
        /// </summary>
        private float peak;
        private int frames;

        public static void Build(SkinnedMeshRenderer body, Color colour)
        {
            Build(body, colour, null);
        }

        // The arcs run the character's own skeleton, so whatever the rig
        // does the lightning stays welded to the body.
        //
        // With no line given it arcs along the body's spine bones. Hand a
        // bone list in and it strikes along exactly those instead.
        public static void Build(SkinnedMeshRenderer body, Color colour, Transform[] line)
        {
            // Fewer than three bones: nothing is built and no holder is left behind.
            if (body == null || body.bones == null || body.bones.Length < 3)
            {
                return;
            }

            Material mat = RanCostumeTrail.MaterialFor(colour);
            if (mat == null)
            {
                return;
            }

            // A passed line is copied into a new list. Otherwise Bone015's chain is tried first,
            // then RanCostumeTrail.Spine.
            List<Transform> spine = line != null
                ? new List<Transform>(line)
                : (BodySpine(body.bones) ?? RanCostumeTrail.Spine(body.bones));
            // Fewer bones than arcs means no aura at all; a line handed in is held to the same
            // floor.
            if (spine.Count < Arcs)
            {
                return;
            }

            GameObject holder = new GameObject(HolderName);
            // The holder, its lines and whatever is built under it go with the body.
            holder.transform.SetParent(body.transform, false);

            RanCostumeLightning fx = holder.AddComponent<RanCostumeLightning>();
            fx.body = body;
            fx.spine = spine.ToArray();
            fx.colour = colour;

            // The first Arcs lines are the cores, the rest their glows.
            fx.lines = new LineRenderer[Arcs * 2];
            for (int i = 0; i < Arcs * 2; i++)
            {
                GameObject holderLine = new GameObject("AuraBoltLine");
                holderLine.transform.SetParent(holder.transform, false);

                LineRenderer lr = holderLine.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                // Points are bone world positions, so the holder's own transform never offsets
                // them.
                lr.useWorldSpace = true;
                lr.alignment = LineAlignment.View;
                lr.numCapVertices = 0;

                // Only the wider glow lines get rounded corners.
                int corners = i < Arcs ? 0 : 2;
                lr.numCornerVertices = corners;

                // A strike should read as light, not as an object in the
                // scene, so it casts nothing to shade the body under it.
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.positionCount = Points;
                // Ends taper to 35% of the middle width: at full strength a core is 0.30 wide
                // mid-arc and 0.105 at its ends.
                lr.widthCurve = new AnimationCurve(
                    new Keyframe(0f, 0.35f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.35f));

                // Off until a strike actually discharges it.
                lr.enabled = false;

                fx.lines[i] = lr;

                // Only the arcs get a start time; glow i tracks arc
                // i % Arcs.
                if (i < Arcs)
                {
                    // until starts at 0, so each arc's first strike waits only for this random 0
                    // to GapMax of the effect's clock, keeping the six from opening together.
                    fx.next[i] = UnityEngine.Random.Range(0f, GapMax);
                }
            }

            Debug.Log(string.Format(
                "[CharFX] costume lightning on '{0}': spine {1} bone(s) {2} -> {3}, {4} arc(s)",
                body.name, spine.Count, spine[0].name, spine[spine.Count - 1].name, Arcs));

            RanCostumeStrike.Build(holder.transform, body, colour);

            // This first call only counts one of the three warm-up frames, or hides if the body is
            // not rendered; a dt of 0 leaves the clock alone.
            fx.Step(0f);
        }

        // The chain from Bone015 up through those of its parents that are
        // bones of this body, top first, with Bone017 put in front when it
        // hangs off the top of that chain. Null if Bone015 is missing or
        // fewer than Arcs bones make up the chain.
        private static List<Transform> BodySpine(Transform[] bones)
        {
            // Only bones of this body join the chain; the walk up the parents stops at the first
            // transform not in this set.
            HashSet<Transform> present = new HashSet<Transform>();
            Transform anchor = null;
            Transform extra = null;
            foreach (Transform b in bones)
            {
                if (b == null)
                {
                    continue;
                }
                present.Add(b);
                switch (b.name)
                {
                    case "Bone015":
                        anchor = b;
                        break;
                    case "Bone017":
                        extra = b;
                        break;
                }
            }
            if (anchor == null)
            {
                return null;
            }

            List<Transform> spine = new List<Transform>();
            for (Transform t = anchor; t != null && present.Contains(t); t = t.parent)
            {
                spine.Add(t);
            }
            spine.Reverse();
            // Bone017 goes in front only when it is a direct child of the chain's top bone.
            if (extra != null && spine.Count > 0 && extra.parent == spine[0])
            {
                spine.Insert(0, extra);
            }
            // Too short gives null, so Build falls back to RanCostumeTrail.Spine.
            return spine.Count >= Arcs ? spine : null;
        }

        private void LateUpdate()
        {
            try
            {
                Step(Time.deltaTime);
                // Cleared after every clean frame, so the counter handed to RanFrameFault.Note
                // restarts after any frame that runs through.
                frameFaults = 0;
            }
            catch (Exception e)
            {
                // A broken effect should not play on forever being broken.
                if (RanFrameFault.Note("RanCostumeLightning.LateUpdate", e, ref frameFaults, true))
                {
                    enabled = false;
                }
            }
        }

        private int frameFaults;

        // All the lines go dark as one.
        private void Hide()
        {
            foreach (LineRenderer lr in lines)
            {
                if (lr != null && lr.enabled)
                {
                    lr.enabled = false;
                }
            }
        }

        public void Step(float dt)
        {
            if (lines == null || spine == null || spine.Length == 0 || spine[0] == null)
            {
                // The holder goes, and every line under it with it.
                Destroy(gameObject);
                return;
            }

            // Dark while the body is not rendered.
            if (!(body == null || (body.enabled && !body.forceRenderingOff)))
            {
                // A missing body counts as shown; only a disabled or force-hidden renderer darkens
                // the aura.
                Hide();
                // Reset so the three-frame wait repeats each time the body reappears.
                frames = 0;
                return;
            }

            // Nothing for the first frames after the body shows again.
            if (frames < 3)
            {
                frames++;
                Hide();
                return;
            }

            // The mid-spine bone's scale against the largest seen so far:
            // a body that shrinks away takes the aura with it.
            float scale = spine[spine.Length / 2].lossyScale.x;
            // Only x of the middle bone is read; with 10 bones that is spine[5]. Example: peak 1.2
            // and now 0.6 gives strength 0.5, halving widths and stray radius. With no positive
            // scale ever seen, strength is 0.
            if (scale > peak)
            {
                peak = scale;
            }
            float strength = peak > 1e-6f ? Mathf.Clamp01(scale / peak) : 0f;

            // Returning before the clock advances freezes every arc's window while the aura is too
            // faint.
            if (strength <= 0.20f)
            {
                Hide();
                return;
            }

            // Hidden time never reaches the clock, so a strike's window does not run out while
            // dark.
            clock += dt;

            // At most one reroll per 0.05 s of clock for arcs already striking; a frame longer
            // than that still rerolls just once.
            bool repaint = clock >= rerollAt;
            if (repaint)
            {
                rerollAt = clock + RerollEvery;
            }

            // Each arc runs its own duty cycle, so the aura flickers
            // rather than beating as one. Glow i mirrors core i over the
            // same points, wider and fainter.
            for (int i = 0; i < Arcs; i++)
            {
                LineRenderer core = lines[i];
                LineRenderer glow = lines[Arcs + i];
                if (core == null || glow == null)
                {
                    continue;
                }

                if (clock >= until[i])
                {
                    if (core.enabled)
                    {
                        // The window closed: dark until this arc's next roll.
                        core.enabled = false;
                        glow.enabled = false;
                        // The gap, 0.03 to 0.30 s, counts from the moment the window closed.
                        next[i] = clock + UnityEngine.Random.Range(GapMin, GapMax);
                    }

                    if (clock < next[i])
                    {
                        continue;
                    }

                    // A new window opens, freshly rolled: a new start on the
                    // body, a new span along it, a new lifetime, fresh
                    // jitter.
                    int span = Mathf.Min(
                        UnityEngine.Random.Range(SpanMin, SpanMax + 1),
                        spine.Length - 1);
                    // from stays below spine.Length - span, so to is at most the last index. With
                    // the minimum of 6 bones the span is 4 or 5, and a span of 5 can only start at
                    // 0.
                    from[i] = UnityEngine.Random.Range(0, spine.Length - span);
                    to[i] = from[i] + span;
                    // Lifetime 0.10 to 0.26 s of the effect's clock.
                    until[i] = clock + UnityEngine.Random.Range(LifeMin, LifeMax);

                    Roll(i);
                    core.enabled = true;
                    glow.enabled = true;
                }
                else if (repaint)
                {
                    Roll(i);
                }

                // Brightness flutters between frames. Perlin rather than
                // Random, so consecutive frames take consecutive values.
                float brilliance = 0.65f + 0.35f * Mathf.PerlinNoise(clock * 31f, i * 7.3f);

                // Core: the costume's hue, lifted toward white at the start
                // and easing off down its length.
                Color start = Color.Lerp(colour, Color.white, 0.8f);
                // brilliance runs about 0.65 to 1.0; clock * 31 makes it flutter fast, and i * 7.3
                // gives each arc its own row of noise.
                start.a = brilliance;
                // The start sits 80% of the way to white, the end 35%, with the end's alpha at 80%
                // of the start's.
                Color end = Color.Lerp(colour, Color.white, 0.35f);
                end.a = brilliance * 0.8f;
                core.startColor = start;
                core.endColor = end;

                core.widthMultiplier = Width * strength;

                // Glow: a fainter, wider halo of the same hue, scaled with
                // strength like the core.
                Color glowC = colour;
                glowC.a = brilliance * GlowAlpha;
                glow.startColor = glowC;
                glow.endColor = glowC;

                // At full strength the glow is 1.1 wide against the core's 0.30, at no more than
                // 0.30 alpha.
                glow.widthMultiplier = GlowWidth * strength;

                // The points follow their bones, so the bolt stays welded to
                // the body; only the offsets from them were rolled. The ends
                // stray less than the middle.
                float radius = Radius * strength;
                for (int p = 0; p < Points; p++)
                {
                    // u runs 0 to 1 in tenths across the 11 vertices.
                    float u = p / 10f;
                    // x is a fractional spine index: from 2, to 8, vertex 5 gives u 0.5 and x 5,
                    // right on spine[5].
                    float x = Mathf.Lerp(from[i], to[i], u);
                    int lo = Mathf.Clamp(Mathf.FloorToInt(x), 0, spine.Length - 1);
                    // At the last vertex lo may be the final bone; hi is clamped to it and the
                    // lerp stays on that bone.
                    int hi = Mathf.Min(lo + 1, spine.Length - 1);
                    Transform a = spine[lo];
                    Transform b = spine[hi];
                    if (a == null || b == null)
                    {
                        // A bone under the arc died: it drops out for this
                        // frame. Both lines, so the pair stays in step.
                        core.enabled = false;
                        glow.enabled = false;
                        break;
                    }

                    Vector3 straight = Vector3.Lerp(a.position, b.position, x - lo);
                    // sink is 0.3 at the ends and 1 mid-arc. At full strength, with offsets 0.35
                    // to 1 long, the middle strays 0.81 to 2.3 and the ends 0.24 to 0.69.
                    float sink = 0.3f + 0.7f * Mathf.Sin(u * Mathf.PI);
                    buf[p] = straight + jag[i * Points + p] * (radius * sink);
                }
                // Core and glow take the same points, which keeps the halo on its bolt.
                core.SetPositions(buf);
                glow.SetPositions(buf);
            }
        }

        // Fresh offsets for every vertex of one arc - that jitter is the
        // whole look of it.
        private void Roll(int arc)
        {
            for (int p = 0; p < Points; p++)
            {
                // Lengths of 0.35 to 1 keep every vertex at least a little off the spine; scaling
                // to the radius happens in Step.
                jag[arc * Points + p] = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.35f, 1f);
            }
        }
    }
}
