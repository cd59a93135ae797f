/*
 * Builds small grey-and-alpha icon textures on demand, keyed by an icon number and an argument
 * byte, and keeps them in a static cache shared by all callers. Get normalises the argument and
 * checks the cache. For icon 10 it first tries a Resources emblem; otherwise it calls Draw. Draw
 * paints vector shapes onto a fresh Canvas and bakes it into a 48x48 mipmapped texture. Shapes
 * only answer point-in-shape tests, and the Canvas samples them per pixel into its alpha and shade
 * buffers. IsFullColour reads the emblem set only after making sure Get has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Icons for the rank title catalogue: grade plaques, school emblems and the class weapon.
    /// Each is a 48x48 alpha texture built from simple shapes in unit space, rasterised with
    /// 4x4 supersampling per pixel so the edges stay smooth.
    /// </summary>
    public static class RanRankTitleIcons
    {
        /// <summary>
        /// S is the texture side in pixels and the scale from unit space to pixels: a unit
        /// coordinate u falls in pixel floor(u*48).
        /// </summary>
        private const int S = 48;
        /// <summary>
        /// Samples per axis inside one pixel, so Coverage tests 16 points and always returns a
        /// multiple of 1/16.
        /// </summary>
        private const int SS = 4;

        /// <summary>
        /// Only non-null results are stored here, so a texture that failed to draw is attempted
        /// again on the next Get.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> cache = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Keys whose texture came from a Resources emblem rather than from Draw; filled only by
        /// Get.
        /// </summary>
        private static readonly HashSet<int> fullColour = new HashSet<int>();

        // School emblems are textures shipped in Resources, indexed by school number.
        private static readonly string[] SchoolFile = { "sm", "ha", "bh" };

        /// <summary>
        /// Unique per pair because iconArg is below 256; for example icon 6 with arg 3 gives
        /// 6*256+3 = 1539.
        /// </summary>
        private static int Key(byte icon, byte iconArg) => icon * 256 + iconArg;

        // ---- shapes in unit space (y down) ----

        private abstract class Shape
        {
            /// <summary>
            /// Unit-space bounding box that Canvas.Bounds turns into the pixel range to sample; any
            /// part of a shape outside it is never tested.
            /// </summary>
            public float X0, Y0, X1, Y1;
            /// <summary>
            /// Point-in-shape test in unit coordinates, the only query the Canvas makes of a shape.
            /// </summary>
            public abstract bool In(float x, float y);
        }

        private sealed class Circle : Shape
        {
            private readonly float cx, cy, r2;
            /// <summary>
            /// Keeps the squared radius so In can compare squared distances without a square root;
            /// the box is the circle's square extent.
            /// </summary>
            public Circle(float cx, float cy, float r) { this.cx = cx; this.cy = cy; r2 = r * r; X0 = cx - r; X1 = cx + r; Y0 = cy - r; Y1 = cy + r; }
            public override bool In(float x, float y) { float dx = x - cx, dy = y - cy; return dx * dx + dy * dy <= r2; }
        }

        private sealed class Capsule : Shape
        {
            private readonly float ax, ay, bx, by, r2;
            /// <summary>
            /// All points within r of the segment from a to b; the box is the segment's box grown
            /// by r on every side.
            /// </summary>
            public Capsule(float ax, float ay, float bx, float by, float r)
            {
                this.ax = ax; this.ay = ay; this.bx = bx; this.by = by; r2 = r * r;
                X0 = Mathf.Min(ax, bx) - r; X1 = Mathf.Max(ax, bx) + r; Y0 = Mathf.Min(ay, by) - r; Y1 = Mathf.Max(ay, by) + r;
            }
            public override bool In(float x, float y)
            {
                float dx = bx - ax, dy = by - ay;
                float d = dx * dx + dy * dy;
                // t is the point's projection onto the segment, clamped to 0..1 so points past an
                // end measure to that end's round cap; a near-zero-length segment uses t = 0 and
                // acts as a circle at a.
                float t = d > 1e-8f ? Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / d) : 0f;
                float ex = x - (ax + dx * t), ey = y - (ay + dy * t);
                return ex * ex + ey * ey <= r2;
            }
        }

        private sealed class Poly : Shape
        {
            private readonly float[] p; // x0,y0,x1,y1,...
            /// <summary>
            /// The box comes from the vertex extremes; a trailing unpaired value is skipped here,
            /// just as In skips it by using Length / 2.
            /// </summary>
            public Poly(params float[] xy)
            {
                p = xy;
                // Starting the extremes at opposite limits lets the first vertex set all four.
                X0 = Y0 = float.MaxValue; X1 = Y1 = float.MinValue;
                for (int i = 0; i + 1 < xy.Length; i += 2)
                {
                    X0 = Mathf.Min(X0, xy[i]); X1 = Mathf.Max(X1, xy[i]);
                    Y0 = Mathf.Min(Y0, xy[i + 1]); Y1 = Mathf.Max(Y1, xy[i + 1]);
                }
            }
            public override bool In(float x, float y)
            {
                bool inside = false;
                int n = p.Length / 2;
                // Even-odd rule: each edge crossed by a ray from the point towards +x flips
                // inside. j trails i, so the closing edge from the last vertex back to the first
                // is included.
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    float xi = p[i * 2], yi = p[i * 2 + 1], xj = p[j * 2], yj = p[j * 2 + 1];
                    // Only edges that straddle the point's y pass the first test, which also keeps
                    // yj - yi from being zero in the division.
                    if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                }
                return inside;
            }
        }

        /// <summary>
        /// One canvas per icon. A holds alpha and V the grey shade (0 black, 1 white) for each
        /// pixel, row-major at py*48+px, and both start at 0.
        /// </summary>
        private sealed class Canvas
        {
            public readonly float[] A = new float[S * S];
            public readonly float[] V = new float[S * S];

            private float Coverage(Shape s, int px, int py)
            {
                int hit = 0;
                for (int j = 0; j < SS; j++)
                {
                    // Samples sit at sub-pixel centres: for pixel 10 they fall at 10.125, 10.375,
                    // 10.625 and 10.875, divided by 48.
                    float y = (py + (j + 0.5f) / SS) / S;
                    for (int i = 0; i < SS; i++)
                    {
                        float x = (px + (i + 0.5f) / SS) / S;
                        if (s.In(x, y)) hit++;
                    }
                }
                // For example, 12 of 16 samples inside gives 0.75.
                return hit / (float)(SS * SS);
            }

            private void Bounds(Shape s, out int x0, out int y0, out int x1, out int y1)
            {
                // The pixel box gets a one-pixel margin and is clamped to 0..47. For Circle(0.5,
                // 0.5, 0.44), 2.88 floors to 2 and loses 1, giving 1; 45.12 ceils to 46 and gains
                // 1, giving 47.
                x0 = Mathf.Clamp(Mathf.FloorToInt(s.X0 * S) - 1, 0, S - 1);
                y0 = Mathf.Clamp(Mathf.FloorToInt(s.Y0 * S) - 1, 0, S - 1);
                x1 = Mathf.Clamp(Mathf.CeilToInt(s.X1 * S) + 1, 0, S - 1);
                y1 = Mathf.Clamp(Mathf.CeilToInt(s.Y1 * S) + 1, 0, S - 1);
            }

            /// <summary>
            /// Composites the shape over what is already painted, so later calls sit on top of
            /// earlier ones; shade sets the grey it brings.
            /// </summary>
            public void Paint(Shape s, float shade = 1f)
            {
                Bounds(s, out int x0, out int y0, out int x1, out int y1);
                for (int py = y0; py <= y1; py++)
                    for (int px = x0; px <= x1; px++)
                    {
                        float c = Coverage(s, px, py);
                        if (c <= 0f) continue;
                        int i = py * S + px;
                        // Standard over blending: a = c + a0(1-c) and V becomes the alpha-weighted
                        // mix. For example, c = 0.5 and shade 0.6 over an opaque pixel with V = 1
                        // gives a = 1 and V = (0.3 + 0.5)/1 = 0.8.
                        float a0 = A[i], a = c + a0 * (1f - c);
                        // A result that is almost transparent takes the shade directly, avoiding a
                        // divide by near zero.
                        V[i] = a > 1e-5f ? (shade * c + V[i] * a0 * (1f - c)) / a : shade;
                        A[i] = a;
                    }
            }

            /// <summary>
            /// Erases instead of painting. Alpha is scaled by 1 - coverage and V is left alone, so
            /// a fully covered pixel turns transparent and a later Paint can fill it again.
            /// </summary>
            public void Cut(Shape s)
            {
                Bounds(s, out int x0, out int y0, out int x1, out int y1);
                for (int py = y0; py <= y1; py++)
                    for (int px = x0; px <= x1; px++)
                    {
                        float c = Coverage(s, px, py);
                        if (c > 0f) A[py * S + px] *= 1f - c;
                    }
            }

            public Texture2D Bake(string name)
            {
                // Expand the silhouette by a soft glow before baking, so the icon reads as outlined.
                int R = Mathf.CeilToInt(2.2f);
                // R is 3 (2.2 rounded up), so a 7x7 neighbourhood is scanned, but offsets farther
                // than 2.7 are dropped.
                var px = new Color32[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float outAlpha = 0f;
                        for (int dy = -R; dy <= R; dy++)
                        {
                            int yy = y + dy;
                            if (yy < 0 || yy >= S) continue;
                            for (int dx = -R; dx <= R; dx++)
                            {
                                int xx = x + dx;
                                if (xx < 0 || xx >= S) continue;
                                float d = Mathf.Sqrt(dx * dx + dy * dy);
                                if (d > 2.7f) continue;
                                // Falloff stays at 1 up to distance 1.7 and then drops linearly:
                                // distance 2 gives 0.7, offset (2,1) at about 2.24 gives about
                                // 0.46, and (2,2) at about 2.83 is skipped.
                                float falloff = Mathf.Clamp01(2.7f - d);
                                float a = A[yy * S + xx] * falloff;
                                // The glow takes the strongest weighted neighbour, not a sum, so
                                // overlapping neighbours never exceed full alpha.
                                if (a > outAlpha) outAlpha = a;
                            }
                        }
                        // The glow sits under the shape; its shade is black.
                        int si = y * S + x;
                        // The glow at 85% goes under the shape. For an empty pixel two steps from
                        // an opaque one, outAlpha is 0.7, glow 0.595, alpha about 152 of 255, and
                        // shade 0, which is black.
                        float a0 = A[si], glow = outAlpha * 0.85f;
                        float alpha = a0 + glow * (1f - a0);
                        // Dividing V*a0 by the total alpha mixes the shape's shade with the glow's
                        // black; a fully opaque pixel keeps V unchanged.
                        float shade = alpha > 1e-5f ? V[si] * a0 / alpha : 0f;
                        byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(shade) * 255f);
                        // All three colour channels carry the same grey value.
                        px[si] = new Color32(g, g, g, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
                    }
                var t = new Texture2D(S, S, TextureFormat.RGBA32, true) { name = name };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;
                t.SetPixels32(px);
                // Uploads the pixels and builds mipmaps, then drops the CPU copy, so the texture's
                // pixels cannot be read back or changed afterwards.
                t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                return t;
            }
        }

        /// <summary>
        /// An axis-aligned rectangle built as a four-vertex Poly.
        /// </summary>
        private static Poly Rect(float x0, float y0, float x1, float y1) =>
            new Poly(x0, y0, x1, y0, x1, y1, x0, y1);
        /// <summary>
        /// Builds 2*points vertices alternating between the outer and inner radius, 180/points
        /// degrees apart (36 for five points), starting at rotDeg; with the default 90 the first
        /// outer point lies at (cx, cy + outer).
        /// </summary>
        private static Poly Star(float cx, float cy, float outer, float inner, int points, float rotDeg = 90f)
        {
            var xy = new float[points * 4];
            for (int i = 0; i < points * 2; i++)
            {
                float rad = (rotDeg + i * 180f / points) * Mathf.Deg2Rad;
                float r = i % 2 == 0 ? outer : inner;
                xy[i * 2] = cx + Mathf.Cos(rad) * r;
                xy[i * 2 + 1] = cy + Mathf.Sin(rad) * r;
            }
            return new Poly(xy);
        }

        /// <summary>
        /// Returns the cached or newly built texture, or null for icons outside 1..13 or when
        /// drawing throws.
        /// </summary>
        public static Texture2D Get(byte icon, byte iconArg)
        {
            if (icon == 0 || icon > 13) return null;
            switch (icon)
            {
                case 6: case 10: break;   // arg-addressed: class / school
                // Other icons ignore the argument, so it is zeroed to keep a single cache entry
                // per icon.
                default: iconArg = 0; break;
            }
            int k = Key(icon, iconArg);
            // Unity's overloaded equality makes a destroyed texture compare equal to null, so such
            // an entry is rebuilt instead of returned.
            if (cache.TryGetValue(k, out Texture2D t) && t != null) return t;

            t = null;
            if (icon == 10) // school emblems are loaded from Resources; drawn only if missing
            {
                // Null for an argument of 3 or more, or for a missing resource, and then the drawn
                // Crest is used instead.
                t = SchoolEmblem(iconArg);
                if (t != null) fullColour.Add(k); // emblems keep their own palette
            }
            // A drawing exception is logged as a warning and swallowed, leaving t null.
            if (t == null)
                try { t = Draw(icon, iconArg); }
                catch (System.Exception e) { Debug.LogWarning("[RankTitleIcons] draw failed " + icon + "/" + iconArg + ": " + e.Message); }
            if (t != null) cache[k] = t;
            return t; // null = caller falls back to the text swatch
        }

        /// <summary>Emblems are full-colour art; the plaque's tonal ramp must not touch them.</summary>
        public static bool IsFullColour(byte icon, byte iconArg)
        {
            // Only icon 10 can come from an emblem, so every other icon skips the cache lookup.
            if (icon != 10) return false;
            Get(icon, iconArg); // warm the cache so callers can ask in either order
            return fullColour.Contains(Key(icon, iconArg));
        }

        private static Texture2D SchoolEmblem(byte school)
        {
            // A byte cannot be negative, so the upper bound is the only check needed.
            if (school >= SchoolFile.Length) return null;
            return Resources.Load<Texture2D>("UI/School/school_" + SchoolFile[school]);
        }

        // ---------------- drawing ----------------

        private static Texture2D Draw(byte icon, byte arg)
        {
            // A fresh canvas per call, so no pixels carry over between icons.
            var c = new Canvas();
            switch (icon)
            {
                case 1: Crown(c); break;            // grade 1
                case 2: CrossedSwords(c); break;    // grade 2
                case 3: Coin(c); break;             // grade 3
                case 4: Flag(c); break;             // grade 4
                case 5: Shield(c); break;           // grade 5
                case 6: ClassWeapon(c, arg); break; // class weapon
                case 7: Skull(c); break;            // grade 7
                case 8: Fang(c); break;             // grade 8
                // A large star, then a smaller, darker star on the same centre painted over it.
                case 9: c.Paint(Star(0.5f, 0.47f, 0.47f, 0.20f, 5), 1f); // grade 9 plain star
                        c.Paint(Star(0.5f, 0.47f, 0.20f, 0.09f, 5), 0.78f); break;
                case 10: Crest(c); break;            // school emblem fallback
                case 11: c.Paint(new Poly(0.42f, 0.97f, 0.80f, 0.97f, 0.58f, 0.62f, 0.84f, 0.62f,
                                          0.28f, 0.02f, 0.44f, 0.45f, 0.16f, 0.45f), 1f); break; // lightning bolt
                case 12: Moon(c); break;
                case 13: Gem(c); break;
                default: return null;
            }
            // The texture name records both icon and argument.
            return c.Bake("rankIcon_" + icon + "_" + arg);
        }

        private static void Crown(Canvas c)
        {
            // Layered: the body polygon, a darker band, three full-shade tip balls, then three
            // darker jewels on the band.
            c.Paint(new Poly(0.12f, 0.30f, 0.88f, 0.30f, 0.94f, 0.74f, 0.70f, 0.50f, 0.50f, 0.84f, 0.30f, 0.50f, 0.06f, 0.74f), 1f);
            c.Paint(Rect(0.13f, 0.14f, 0.87f, 0.32f), 0.80f);
            c.Paint(new Circle(0.07f, 0.77f, 0.07f), 1f);
            c.Paint(new Circle(0.50f, 0.88f, 0.08f), 1f);
            c.Paint(new Circle(0.93f, 0.77f, 0.07f), 1f);
            c.Paint(new Circle(0.50f, 0.23f, 0.055f), 0.42f);
            c.Paint(new Circle(0.29f, 0.23f, 0.040f), 0.55f);
            c.Paint(new Circle(0.71f, 0.23f, 0.040f), 0.55f);
        }

        /// <summary>
        /// M reflects x about 0.5; y is never mirrored, so both swords share the same heights.
        /// </summary>
        private static void Sword(Canvas c, bool mirror)
        {
            // Blade to the bottom-right, grip up-left with the pommel at its end;
            // the mirrored copy forms the crossed pair.
            float M(float x) => mirror ? 1f - x : x;
            c.Paint(new Poly(
                M(0.28f), 0.22f, M(0.22f), 0.28f, M(0.80f), 0.86f, M(0.93f), 0.93f, M(0.86f), 0.80f), 1f);
            c.Paint(new Capsule(M(0.32f), 0.32f, M(0.84f), 0.84f, 0.012f), 0.70f);
            c.Paint(new Capsule(M(0.16f), 0.38f, M(0.38f), 0.16f, 0.042f), 0.78f);
            c.Paint(new Capsule(M(0.11f), 0.11f, M(0.25f), 0.25f, 0.038f), 0.58f);
            c.Paint(new Circle(M(0.09f), 0.09f, 0.055f), 0.85f);
        }

        private static void CrossedSwords(Canvas c)
        {
            Sword(c, false);
            // The mirrored sword is painted second, so it lies on top where the two cross.
            Sword(c, true);
        }

        private static void Coin(Canvas c)
        {
            // Concentric discs with alternating shades leave a light rim around a darker ring and
            // a light face.
            c.Paint(new Circle(0.5f, 0.5f, 0.44f), 1f);
            c.Paint(new Circle(0.5f, 0.5f, 0.35f), 0.68f);
            c.Paint(new Circle(0.5f, 0.5f, 0.30f), 0.95f);
            c.Paint(new Poly(0.5f, 0.70f, 0.64f, 0.5f, 0.5f, 0.30f, 0.36f, 0.5f), 0.66f); // inner diamond
        }

        private static void Flag(Canvas c)
        {
            c.Paint(new Capsule(0.20f, 0.05f, 0.20f, 0.90f, 0.042f), 0.80f); // pole
            c.Paint(new Circle(0.20f, 0.93f, 0.06f), 1f);                    // foot
            c.Paint(new Poly(0.25f, 0.88f, 0.60f, 0.93f, 0.92f, 0.82f, 0.74f, 0.69f, 0.92f, 0.55f,
                             0.60f, 0.48f, 0.25f, 0.52f), 1f);               // fork-tail banner
            c.Paint(new Poly(0.25f, 0.70f, 0.70f, 0.72f, 0.66f, 0.66f, 0.25f, 0.64f), 0.72f); // ridge
        }

        /// <summary>
        /// Offsets the template so its point (0.5, 0.52) lands on (cx, cy), scaled by k. With k
        /// 0.74 and centre (0.5, 0.53), (0.14, 0.88) maps to about (0.234, 0.796).
        /// </summary>
        private static float[] ShieldPts(float cx, float cy, float k)
        {
            // kite shield outline, scaled by k around (cx, cy).
            float[] p = { 0.14f, 0.88f, 0.50f, 0.95f, 0.86f, 0.88f, 0.86f, 0.55f, 0.80f, 0.37f,
                          0.68f, 0.21f, 0.50f, 0.05f, 0.32f, 0.21f, 0.20f, 0.37f, 0.14f, 0.55f };
            var o = new float[p.Length];
            for (int i = 0; i < p.Length; i += 2)
            {
                o[i] = cx + (p[i] - 0.5f) * k;
                o[i + 1] = cy + (p[i + 1] - 0.52f) * k;
            }
            return o;
        }

        private static void Shield(Canvas c)
        {
            // The full outline, then a 0.74-scaled darker panel, leaving a lighter border.
            c.Paint(new Poly(ShieldPts(0.5f, 0.52f, 1f)), 1f);
            c.Paint(new Poly(ShieldPts(0.5f, 0.53f, 0.74f)), 0.66f);
            c.Paint(new Capsule(0.5f, 0.24f, 0.5f, 0.80f, 0.05f), 1f); // vertical bar
            c.Paint(new Capsule(0.30f, 0.62f, 0.70f, 0.62f, 0.05f), 1f); // cross bar
        }

        private static void Crest(Canvas c)
        {
            // shield with two inner panels and a small star at the foot
            c.Paint(new Poly(ShieldPts(0.5f, 0.52f, 1f)), 1f);
            // The inner panel is scaled by 0.76, a little wider than Shield's 0.74.
            c.Paint(new Poly(ShieldPts(0.5f, 0.53f, 0.76f)), 0.62f);
            c.Paint(new Poly(0.27f, 0.66f, 0.49f, 0.62f, 0.49f, 0.34f, 0.27f, 0.38f), 1f);
            c.Paint(new Poly(0.51f, 0.62f, 0.73f, 0.66f, 0.73f, 0.38f, 0.51f, 0.34f), 1f);
            c.Paint(Star(0.5f, 0.80f, 0.08f, 0.035f, 5), 1f);
        }

        private static void Skull(Canvas c)
        {
            // The cranium disc and jaw are painted first; the Cut calls then clear eyes, nose and
            // tooth gaps. Bake's halo later darkens the rims of those holes, because it samples
            // the surrounding alpha.
            c.Paint(new Circle(0.5f, 0.58f, 0.36f), 1f);
            c.Paint(new Poly(0.29f, 0.42f, 0.71f, 0.42f, 0.66f, 0.10f, 0.34f, 0.10f), 0.92f);
            c.Cut(new Circle(0.36f, 0.54f, 0.10f));
            c.Cut(new Circle(0.64f, 0.54f, 0.10f));
            c.Cut(new Poly(0.50f, 0.43f, 0.44f, 0.31f, 0.56f, 0.31f));
            c.Cut(new Capsule(0.42f, 0.10f, 0.42f, 0.22f, 0.020f));
            c.Cut(new Capsule(0.50f, 0.10f, 0.50f, 0.22f, 0.020f));
            c.Cut(new Capsule(0.58f, 0.10f, 0.58f, 0.22f, 0.020f));
        }

        private static void Fang(Canvas c)
        {
            // The right fang repeats the left fang's vertices with x reflected about 0.5.
            c.Paint(new Poly(0.12f, 0.88f, 0.45f, 0.88f, 0.43f, 0.60f, 0.36f, 0.34f, 0.24f, 0.08f,
                             0.22f, 0.40f, 0.16f, 0.66f), 1f);
            c.Paint(new Poly(0.88f, 0.88f, 0.55f, 0.88f, 0.57f, 0.60f, 0.64f, 0.34f, 0.76f, 0.08f,
                             0.78f, 0.40f, 0.84f, 0.66f), 1f);
            c.Paint(new Capsule(0.10f, 0.88f, 0.90f, 0.88f, 0.07f), 0.66f); // shared base
            c.Paint(new Capsule(0.26f, 0.70f, 0.27f, 0.36f, 0.018f), 0.75f);  // shading ridges
            c.Paint(new Capsule(0.74f, 0.70f, 0.73f, 0.36f, 0.018f), 0.75f);
        }

        private static void Moon(Canvas c)
        {
            // The crescent is a disc minus an offset disc; the sparkles are painted after the Cut,
            // so it never erases them.
            c.Paint(new Circle(0.46f, 0.52f, 0.41f), 1f);
            c.Cut(new Circle(0.63f, 0.62f, 0.34f));
            c.Paint(Star(0.78f, 0.24f, 0.14f, 0.04f, 4), 1f);   // sparkles
            c.Paint(Star(0.86f, 0.62f, 0.07f, 0.02f, 4), 0.9f);
        }

        private static void Gem(Canvas c)
        {
            // The full outline, then the lower part repainted darker, the girdle brought back to
            // full shade, and finally thin facet lines.
            c.Paint(new Poly(0.16f, 0.64f, 0.33f, 0.86f, 0.67f, 0.86f, 0.84f, 0.64f, 0.50f, 0.07f), 1f);
            c.Paint(new Poly(0.16f, 0.64f, 0.33f, 0.86f, 0.67f, 0.86f, 0.84f, 0.64f), 0.80f); // lower ramp
            c.Paint(new Poly(0.37f, 0.64f, 0.43f, 0.82f, 0.57f, 0.82f, 0.63f, 0.64f), 1f);   // girdle
            c.Paint(new Capsule(0.37f, 0.64f, 0.50f, 0.10f, 0.012f), 0.66f);                  // facet lines
            c.Paint(new Capsule(0.63f, 0.64f, 0.50f, 0.10f, 0.012f), 0.66f);
            c.Paint(new Capsule(0.18f, 0.64f, 0.82f, 0.64f, 0.012f), 0.66f);
        }

        /// <summary>
        /// The class weapon icon, one shape per class index: 0 gauntlet, 1 longsword, 2 bow,
        /// 3 crossed axes, 4 crossed blades, 5 axe, 6 crossbow, 7 rod; anything else a star.
        /// </summary>
        private static void ClassWeapon(Canvas c, byte cls)
        {
            // Any class index from 8 upwards falls to the default star.
            switch (cls)
            {
                case 0: // gauntlet
                    c.Paint(Rect(0.30f, 0.04f, 0.72f, 0.26f), 0.68f);
                    c.Paint(new Poly(0.22f, 0.24f, 0.80f, 0.24f, 0.82f, 0.62f, 0.20f, 0.62f), 0.92f);
                    c.Paint(new Circle(0.29f, 0.66f, 0.105f), 1f);
                    c.Paint(new Circle(0.44f, 0.70f, 0.105f), 1f);
                    c.Paint(new Circle(0.59f, 0.70f, 0.105f), 1f);
                    c.Paint(new Circle(0.73f, 0.65f, 0.100f), 1f);
                    c.Paint(new Capsule(0.18f, 0.44f, 0.50f, 0.40f, 0.085f), 1f); // fist mass
                    c.Paint(new Capsule(0.26f, 0.60f, 0.76f, 0.60f, 0.015f), 0.60f);
                    break;

                case 1: // longsword
                    c.Paint(new Poly(0.50f, 0.97f, 0.58f, 0.84f, 0.58f, 0.34f, 0.42f, 0.34f, 0.42f, 0.84f), 1f);
                    c.Paint(new Capsule(0.50f, 0.38f, 0.50f, 0.86f, 0.014f), 0.70f);  // fuller
                    c.Paint(new Capsule(0.27f, 0.32f, 0.73f, 0.32f, 0.045f), 0.78f);  // crossguard
                    c.Paint(new Capsule(0.50f, 0.12f, 0.50f, 0.29f, 0.040f), 0.58f);  // grip
                    c.Paint(new Circle(0.50f, 0.08f, 0.060f), 0.85f);                 // pommel
                    break;

                case 2: // bow spanning 124 degrees, string and nocked arrow
                {
                    float px = 0f, py = 0f;
                    // Thirteen points on an arc of radius 0.52 around (0.10, 0.5), from -62 to 62
                    // degrees in steps of about 10.3, joined by 12 capsules; px and py carry the
                    // previous point.
                    for (int i = 0; i <= 12; i++)
                    {
                        float ang = Mathf.Lerp(-62f, 62f, i / 12f) * Mathf.Deg2Rad;
                        float x = 0.10f + Mathf.Cos(ang) * 0.52f;
                        float y = 0.50f + Mathf.Sin(ang) * 0.52f;
                        if (i > 0) c.Paint(new Capsule(px, py, x, y, 0.048f), 1f); // thick limb
                        px = x; py = y;
                    }
                    float a = 62f * Mathf.Deg2Rad;
                    // The string joins the two arc ends: sx is about 0.10 + 0.4695*0.52 = 0.344
                    // and sy about 0.459, so the string runs from y 0.959 to y 0.041.
                    float sx = 0.10f + Mathf.Cos(a) * 0.52f, sy = Mathf.Sin(a) * 0.52f;
                    c.Paint(new Capsule(sx, 0.5f + sy, sx, 0.5f - sy, 0.013f), 0.8f); // string
                    c.Paint(new Capsule(0.22f, 0.50f, 0.84f, 0.50f, 0.022f), 0.90f);  // nocked arrow
                    c.Paint(new Poly(0.96f, 0.50f, 0.82f, 0.59f, 0.82f, 0.41f), 1f);  // arrowhead
                    c.Paint(new Poly(0.22f, 0.50f, 0.14f, 0.58f, 0.10f, 0.58f,
                                     0.18f, 0.50f, 0.10f, 0.42f, 0.14f, 0.42f), 0.80f); // fletching
                    break;
                }

                case 3: // crossed axes
                    c.Paint(new Capsule(0.26f, 0.05f, 0.60f, 0.66f, 0.042f), 0.72f); // far haft
                    c.Paint(new Capsule(0.52f, 0.62f, 0.50f, 0.88f, 0.030f), 0.85f); // shaft
                    c.Paint(new Capsule(0.62f, 0.60f, 0.88f, 0.66f, 0.030f), 0.85f); // near haft
                    c.Paint(new Circle(0.68f, 0.79f, 0.16f), 1f);                    // blade mass
                    c.Paint(new Circle(0.63f, 0.84f, 0.05f), 0.75f);
                    break;

                case 4: // two crossed blades with a shared centre
                    // Two diagonal bars from opposite corners, with a disc and a small star
                    // painted over their crossing.
                    c.Paint(new Poly(0.08f, 0.14f, 0.16f, 0.06f, 0.94f, 0.88f, 0.88f, 0.94f), 1f);
                    c.Paint(new Poly(0.92f, 0.14f, 0.84f, 0.06f, 0.06f, 0.88f, 0.12f, 0.94f), 1f);
                    c.Paint(new Circle(0.50f, 0.50f, 0.15f), 0.75f); // shared cross mass
                    c.Paint(Star(0.50f, 0.50f, 0.12f, 0.05f, 4), 1f);
                    break;

                case 5: // axe
                    c.Paint(Rect(0.10f, 0.56f, 0.88f, 0.74f), 1f);
                    c.Paint(Rect(0.70f, 0.60f, 0.96f, 0.70f), 0.80f);
                    c.Paint(new Poly(0.18f, 0.58f, 0.40f, 0.58f, 0.34f, 0.18f, 0.12f, 0.18f), 0.85f);
                    c.Paint(new Capsule(0.40f, 0.52f, 0.52f, 0.40f, 0.025f), 0.70f); // shaft
                    c.Paint(new Capsule(0.14f, 0.68f, 0.66f, 0.68f, 0.012f), 0.65f);
                    break;

                case 6: // crossbow: bolt, stock and butt with a ring cut out
                    c.Paint(new Poly(0.50f, 0.97f, 0.63f, 0.70f, 0.50f, 0.38f, 0.37f, 0.70f), 1f); // bolt
                    c.Paint(new Capsule(0.50f, 0.44f, 0.50f, 0.88f, 0.012f), 0.7f);
                    c.Paint(new Capsule(0.36f, 0.38f, 0.64f, 0.38f, 0.035f), 0.78f); // uprights
                    c.Paint(new Capsule(0.50f, 0.17f, 0.50f, 0.35f, 0.035f), 0.60f); // shaft
                    c.Paint(new Circle(0.50f, 0.10f, 0.085f), 0.85f);                // butt
                    // Cut after the butt disc removes its centre, leaving a ring with outer radius
                    // 0.085 and inner radius 0.045.
                    c.Cut(new Circle(0.50f, 0.10f, 0.045f)); // ring cut out
                    break;

                case 7: // rod: staff with a star head
                    c.Paint(new Capsule(0.14f, 0.10f, 0.56f, 0.54f, 0.036f), 0.72f);
                    // rotDeg 100 turns the star head 10 degrees away from the default orientation.
                    c.Paint(Star(0.67f, 0.67f, 0.29f, 0.12f, 5, 100f), 1f);
                    c.Paint(Star(0.67f, 0.67f, 0.12f, 0.05f, 5, 100f), 0.75f);
                    break;

                default:
                    c.Paint(Star(0.50f, 0.47f, 0.47f, 0.2f, 5), 1f);
                    break;
            }
        }
    }
}
