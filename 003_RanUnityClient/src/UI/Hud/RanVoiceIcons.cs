using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The voice buttons' icons, drawn in code: white shapes with
    /// anti-aliased edges, and slashed variants for "off".
    /// </summary>
    public static class RanVoiceIcons
    {
        /// <summary>
        /// Each sprite is built on first use and cached. If the cached sprite is destroyed, Unity's
        /// null check sees it as null and the sprite is rebuilt.
        /// </summary>
        private static Sprite mic, micOff, speaker, speakerOff;

        /// <summary>Texture size in pixels.</summary>
        private const int N = 128;

        public static Sprite Mic        { get { return mic        != null ? mic        : (mic        = Make(false)); } }
        public static Sprite MicOff     { get { return micOff     != null ? micOff     : (micOff     = Make(true));  } }
        public static Sprite Speaker    { get { return speaker    != null ? speaker    : (speaker    = MakeSpeaker(false)); } }
        public static Sprite SpeakerOff { get { return speakerOff != null ? speakerOff : (speakerOff = MakeSpeaker(true));  } }

        /// <summary>A microphone: capsule, cradle arc, stem and foot.</summary>
        private static Sprite Make(bool slash)
        {
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                // Shapes are sampled at pixel centres.
                float cx = x + 0.5f, cy = y + 0.5f;
                float cov = 0f;

                // The capsule, width 34 and height 62, centred on x = 64.
                cov = Mathf.Max(cov, Capsule(cx, cy, 64f, 64f, 92f, 17f));

                // The cradle: the lower half of a 30-radius ring centred
                // on (64, 72).
                float dx = cx - 64f, dy = cy - 72f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                if (dy <= 0f)
                    cov = Mathf.Max(cov, Band(r, 30f, 3.5f));
                else if (dy < 6f)
                {   // its two ends, carried a little upward
                    cov = Mathf.Max(cov,
                        Mathf.Max(Band(cx, 34f, 3.5f), Band(cx, 94f, 3.5f)) * Edge(6f - dy));
                }

                // Stem x 60.5..67.5 y 22..42, foot x 44..84 y 16..23.
                cov = Mathf.Max(cov, Box(cx, cy, 60.5f, 67.5f, 22f, 42f));
                cov = Mathf.Max(cov, Box(cx, cy, 44f, 84f, 16f, 23f));

                if (slash)
                {
                    // A diagonal bar with a clear gap cut on either side.
                    float d = Mathf.Abs(cx - (N - cy)) / 1.41421f;
                    bool inFeature = x > 14 && x < 114;
                    // Coverage near the line is cleared first, then the bar is drawn. The other
                    // order would erase the bar. Both stop short of the texture edges (x 15 to
                    // 113).
                    if (inFeature && d < 9f) cov = Mathf.Min(cov, Edge(d - 5f));
                    if (inFeature) cov = Mathf.Max(cov, Band(d, 0f, 4.5f));
                }
                // White, with coverage as alpha, so Image.color sets the tint: Ready or Grey.
                px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(cov) * 255));
            }
            return ToSprite(px, slash ? "voice_mic_off" : "voice_mic");
        }

        /// <summary>A speaker: a box and a cone, with two arcs of sound.</summary>
        private static Sprite MakeSpeaker(bool slash)
        {
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float cx = x + 0.5f, cy = y + 0.5f;
                float cov = 0f;

                // The box, then a cone widening from x = 44 to x = 70.
                cov = Mathf.Max(cov, Box(cx, cy, 22f, 44f, 50f, 78f));
                float t = Mathf.InverseLerp(44f, 70f, cx);
                if (cx >= 44f && cx <= 70f)
                {
                    // The half-height grows from 14 at x = 44, matching the 28-tall box, to 36 at
                    // x = 70.
                    float half = Mathf.Lerp(14f, 36f, t);
                    cov = Mathf.Max(cov, Edge(half - Mathf.Abs(cy - 64f)));
                }

                // Two arcs, radius 20 and 36, 3.5 half-thick, to the right
                // of the cone.
                float ax = cx - 70f, ay = cy - 64f, ar = Mathf.Sqrt(ax * ax + ay * ay);
                // Keeps only a wedge facing right, where |ay| < 1.2·ax, about 50° above and below
                // the axis.
                if (ax > 0f && Mathf.Abs(ay) < ax * 1.2f)
                {
                    cov = Mathf.Max(cov, Band(ar, 20f, 3.5f));
                    cov = Mathf.Max(cov, Band(ar, 36f, 3.5f));
                }

                if (slash)
                {
                    float d = Mathf.Abs(cx - (N - cy)) / 1.41421f;
                    bool inFeature = x > 14 && x < 114;
                    if (inFeature && d < 9f) cov = Mathf.Min(cov, Edge(d - 5f));
                    if (inFeature) cov = Mathf.Max(cov, Band(d, 0f, 4.5f));
                }
                px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(cov) * 255));
            }
            return ToSprite(px, slash ? "voice_speaker_off" : "voice_speaker");
        }

        // 0 at d = -0.5, 1 at d = +0.5: a one-pixel anti-aliased edge.
        private static float Edge(float d) { return Mathf.Clamp01(d + 0.5f); }
        private static float Band(float v, float centre, float half) { return Edge(half - Mathf.Abs(v - centre)); }
        private static float Box(float x, float y, float x0, float x1, float y0, float y1)
        {
            return Mathf.Min(Mathf.Min(Edge(x - x0), Edge(x1 - x)),
                             Mathf.Min(Edge(y - y0), Edge(y1 - y)));
        }
        private static float Capsule(float x, float y, float cx, float yBottom, float yTop, float r)
        {
            // Distance to the nearest point of the vertical segment from yBottom to yTop, minus r.
            float k = Mathf.Clamp(y, yBottom, yTop);
            float dx = x - cx, dy = y - k;
            return Edge(r - Mathf.Sqrt(dx * dx + dy * dy));
        }

        private static Sprite ToSprite(Color32[] px, string name)
        {
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = name };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            // Passing true makes the texture non-readable, so its pixels cannot be read back from
            // script afterwards.
            tex.Apply(false, true);
            // Centred pivot, 100 pixels per unit.
            var s = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            return s;
        }
    }
}
