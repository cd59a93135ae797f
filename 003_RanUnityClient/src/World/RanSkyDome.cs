/*
 * Sets up each map's fog and sky from a text table that is loaded once from resources. Build is
 * the entry point: it applies fog and camera settings and records them in static live fields. If
 * the map has its sky on, Build also creates a child object carrying this component and its
 * layers. ApplyDayFactor later tints the fog, camera background and layer materials through the
 * live dome, or only the fog and background when no dome was built. LateUpdate keeps the dome at
 * the camera's position and spins each layer at its own speed.
 */
using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    // The sky of every map from the per-map sky table: two
    // counter-rotating band layers and up to eight rotating cloud
    // layers that follow the camera, with linear fog in the map's
    // day and night colours.
    //
    // SKY_PROPERTY rows: mapname|skyenable|cloudenable|sunmoon|
    // r,g,b(day)|r,g,b(night)|fogstart|fogend.
    public sealed class RanSkyDome : MonoBehaviour
    {
        /// <summary>
        /// Maps map names to settings; the table is parsed on the first lookup and kept for the
        /// rest of the run.
        /// </summary>
        static class Table
        {
            static Dictionary<string, Settings> rows;
            static readonly Settings Fallback = new Settings
            {
                SkyEnable = true, CloudEnable = true, SunMoon = false,
                FogDay = new Color(89f / 255f, 135f / 255f, 179f / 255f),
                FogNight = new Color(60f / 255f, 60f / 255f, 94f / 255f),
                FogStart = 750f, FogEnd = 2180f,
            };

            public static Settings For(string mapAsset)
            {
                Load();
                Settings settings;
                // Unknown, null or unparsed map names all get Fallback. Lookups are
                // case-sensitive.
                if (rows != null && mapAsset != null && rows.TryGetValue(mapAsset, out settings))
                    return settings;
                return Fallback;
            }

            static void Load()
            {
                if (rows != null)
                    return;
                // rows is assigned before the file is read, so a missing file is not retried and
                // every later lookup returns Fallback.
                rows = new Dictionary<string, Settings>();
                string text = RanResText.Load("World/map-sky");
                if (text == null)
                {
                    Debug.LogWarning("[RAN Sky] Resources/World/map-sky.txt not found; every map falls back to the engine's default fog. Run Tools/WldTerrain/export_sky_fog.py.");
                    return;
                }
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#')
                        continue;
                    string[] f = line.Split('|');
                    // Rows with fewer than eight fields are skipped and extra fields are ignored.
                    if (f.Length < 8)
                        continue;
                    // Only the text "1" turns a flag on; anything else reads as off. A repeated
                    // map name keeps its last row.
                    rows[f[0]] = new Settings
                    {
                        SkyEnable = f[1] == "1", CloudEnable = f[2] == "1", SunMoon = f[3] == "1",
                        FogDay = ParseColor(f[4]), FogNight = ParseColor(f[5]),
                        FogStart = ParseFloat(f[6], 750f), FogEnd = ParseFloat(f[7], 2180f),
                    };
                }
            }

            /// <summary>
            /// Example: "89,135,179" gives (0.349, 0.529, 0.702). A wrong channel count gives grey,
            /// and an unreadable channel reads as 128.
            /// </summary>
            static Color ParseColor(string text)
            {
                string[] channels = text.Split(',');
                if (channels.Length != 3)
                    return Color.grey;
                return new Color(ParseFloat(channels[0], 128f) / 255f,
                    ParseFloat(channels[1], 128f) / 255f,
                    ParseFloat(channels[2], 128f) / 255f);
            }

            /// <summary>
            /// Parsing uses the invariant culture, so a value such as 750.5 reads the same under
            /// every system locale.
            /// </summary>
            static float ParseFloat(string text, float fallback)
            {
                float value;
                return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
            }
        }

        /// <summary>
        /// Settings is a value type, so each dome keeps its own copy of the settings it was built
        /// with.
        /// </summary>
        public struct Settings
        {
            public bool SkyEnable, CloudEnable, SunMoon;
            public Color FogDay, FogNight;
            public float FogStart, FogEnd;
        }

        /// <summary>
        /// Band and cloud speeds are in radians per second, which LateUpdate converts to degrees.
        /// BandRotate 0.013 is about 0.75 degrees a second.
        /// </summary>
        const float BandRotate = 0.013f;
        /// <summary>
        /// The band mesh has radius one half and height one, so these scales make a cylinder 20000
        /// across and 10000 tall.
        /// </summary>
        const float BandWidth = 20000f;
        const float BandHeight = 10000f;
        const float BandRepeat = 4f;

        const float CloudHeight = 75f;
        /// <summary>
        /// There is one cloud layer per entry, and neighbouring pairs turn in opposite directions.
        /// CloudWidth is read with the same index and must be at least as long.
        /// </summary>
        static readonly float[] CloudSpeed = { 0.0022f, -0.0022f, 0.0028f, -0.0028f, 0.0032f, -0.0032f, 0.0034f, -0.0034f };
        static readonly float[] CloudWidth = { 200f, 200f, 200f, 200f, 250f, 250f, 300f, 300f };

        readonly List<Transform> layers = new List<Transform>();
        readonly List<float> speeds = new List<float>();
        readonly List<Material> bandMats = new List<Material>();
        readonly List<Material> cloudMats = new List<Material>();
        Transform follow;
        Camera cam;
        Settings settings;
        bool hasSettings;

        // The most recent map's settings, so a day factor applied while
        // no dome stands still tints the fog and the background.
        static Settings liveSettings;
        static bool liveHas;
        static Camera liveCam;
        /// <summary>
        /// liveDome is the dome ApplyDayFactor forwards to. Build clears it first, so a map with
        /// the sky off never tints the previous map's dome.
        /// </summary>
        static RanSkyDome liveDome;

        /// <summary>
        /// camera may be null: the fog is still applied, and the dome then stays where it was
        /// placed instead of following anything.
        /// </summary>
        public static RanSkyDome Build(Transform parent, Camera camera, string mapAsset)
        {
            Settings settings = Table.For(mapAsset);
            ApplyFog(settings, camera);
            liveSettings = settings;
            liveHas = true;
            liveCam = camera;
            liveDome = null;
            if (!settings.SkyEnable)
            {
                Debug.Log("[RAN Sky] " + mapAsset + ": SKY_PROPERTY has the sky off; fog only.");
                // The current day factor is applied at once, so a map loaded at night does not
                // start in day fog.
                ApplyDayFactor(CurrentDayFactor());
                return null;
            }
            GameObject go = new GameObject("Sky");
            go.transform.SetParent(parent, false);
            RanSkyDome dome = go.AddComponent<RanSkyDome>();
            dome.follow = camera != null ? camera.transform : null;
            dome.cam = camera;
            dome.settings = settings;
            dome.hasSettings = true;
            dome.BuildLayers(settings);
            liveDome = dome;
            ApplyDayFactor(CurrentDayFactor());
            return dome;
        }

        /// <summary>
        /// Maps without a day cycle in the sun table stay at 1, the full day colour.
        /// </summary>
        static float CurrentDayFactor()
        {
            if (!RanSunTable.Cycles(GameSession.MapId))
                return 1f;
            return RanDayNight.BaseFactNow;
        }

        public static void ApplyDayFactor(float baseFact)
        {
            if (liveDome != null)
            {
                liveDome.SetDayFactor(baseFact);
                return;
            }
            if (!liveHas)
                return;
            // Values outside 0..1 are clamped. Example: a factor of 0.5 with the fallback colours
            // gives (74.5, 97.5, 136.5)/255, halfway between night and day.
            Color color = Color.Lerp(liveSettings.FogNight, liveSettings.FogDay, Mathf.Clamp01(baseFact));
            RenderSettings.fogColor = color;
            if (liveCam != null)
                liveCam.backgroundColor = color;
        }

        static void ApplyFog(Settings settings, Camera camera)
        {
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = settings.FogDay;
            RenderSettings.fogStartDistance = settings.FogStart;
            RenderSettings.fogEndDistance = settings.FogEnd;
            if (camera != null)
            {
                // The camera clears to the fog colour, so fogged geometry meets a background of
                // the same colour. The far plane ends at FogEnd, 2180 for the fallback, but never
                // nearer than 100.
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = settings.FogDay;
                camera.farClipPlane = Mathf.Max(settings.FogEnd, 100f);
            }
        }

        void BuildLayers(Settings settings)
        {
            Shader shader = Shader.Find("RAN/Sky");
            // Without the shader no layers exist, yet Build still records the dome and
            // SetDayFactor still tints the fog and background.
            if (shader == null)
            {
                Debug.LogWarning("[RAN Sky] RAN/Sky shader not found; no sky built.");
                return;
            }
            Mesh band = BuildBand();
            for (int i = 0; i < 2; i++)
            {
                // Bands blend additively (One, One) and clouds blend by alpha. Layer 0 turns at
                // positive speed and layer 1 at negative speed.
                Transform layer = MakeLayer(shader, band, "SkyBand" + i, "fractal",
                    settings.FogDay, BlendMode.One, BlendMode.One);
                layer.localScale = new Vector3(BandWidth, BandHeight, BandWidth);
                // Each layer gets its own new material, so a later tint touches only this dome's
                // layer.
                bandMats.Add(layer.GetComponent<MeshRenderer>().sharedMaterial);
                Add(layer, (i == 0 ? 1f : -1f) * BandRotate);
            }
            if (!settings.CloudEnable)
                return;
            Mesh quad = BuildQuad();
            Color cloudTint = FogWhite(settings.FogDay);
            for (int i = 0; i < CloudSpeed.Length; i++)
            {
                // The eight layers load cloud00 to cloud07. Each starts at a random yaw so the
                // layers do not line up.
                Transform layer = MakeLayer(shader, quad, "SkyCloud" + i, "cloud0" + i,
                    cloudTint, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha);
                layer.localScale = new Vector3(CloudWidth[i], CloudHeight, CloudWidth[i]);
                layer.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                cloudMats.Add(layer.GetComponent<MeshRenderer>().sharedMaterial);
                Add(layer, CloudSpeed[i]);
            }
        }

        void Add(Transform layer, float speed)
        {
            layers.Add(layer);
            speeds.Add(speed);
        }

        public void SetDayFactor(float baseFact)
        {
            // hasSettings is set only by Build, so a dome not made through Build ignores day
            // changes.
            if (!hasSettings)
                return;
            Color fog = Color.Lerp(settings.FogNight, settings.FogDay, Mathf.Clamp01(baseFact));
            RenderSettings.fogColor = fog;
            if (cam != null)
                cam.backgroundColor = fog;
            foreach (Material material in bandMats)
            {
                if (material != null)
                    material.SetColor("_Color", fog);
            }
            Color cloud = FogWhite(fog);
            foreach (Material material in cloudMats)
            {
                if (material != null)
                    material.SetColor("_Color", cloud);
            }
        }

        Transform MakeLayer(Shader shader, Mesh mesh, string name, string texture, Color tint,
            BlendMode src, BlendMode dst)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            // Layers are parented to the dome, so they move with it when LateUpdate follows the
            // camera.
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            Material material = new Material(shader);
            Texture2D image = Resources.Load<Texture2D>("World/Sky/" + texture);
            if (image != null)
                material.SetTexture("_MainTex", image);
            else
                Debug.LogWarning("[RAN Sky] Resources/World/Sky/" + texture
                    + ".png missing - run Tools/WldTerrain/export_sky_fog.py.");
            material.SetColor("_Color", tint);
            // The blend modes reach the shader as float properties.
            material.SetFloat("_SrcBlend", (float)src);
            material.SetFloat("_DstBlend", (float)dst);
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            return go.transform;
        }

        // Halfway between the fog colour and white, fully opaque.
        static Color FogWhite(Color fog)
        {
            // Example: (0.2, 0.4, 0.6) becomes (0.6, 0.7, 0.8, 1).
            return new Color(fog.r + (1f - fog.r) * 0.5f, fog.g + (1f - fog.g) * 0.5f,
                fog.b + (1f - fog.b) * 0.5f, 1f);
        }

        // A unit-high open cylinder of sixteen sides, radius one half,
        // capped at the top; the texture repeats BandRepeat times around.
        static Mesh BuildBand()
        {
            const int sides = 16;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // There are sides + 1 columns. The first and last share a position but carry u values
            // of 0 and BandRepeat, so the texture wraps without a seam. The 17 pairs give vertices
            // 0 to 33, with the bottom at even and the top at odd indices.
            for (int i = 0; i <= sides; i++)
            {
                float t = i / (float)sides;
                float angle = t * Mathf.PI * 2f;
                Vector3 bottom = new Vector3(Mathf.Cos(angle) * 0.5f, 0f, Mathf.Sin(angle) * 0.5f);
                vertices.Add(bottom);
                uvs.Add(new Vector2(t * BandRepeat, 0f));
                vertices.Add(bottom + Vector3.up);
                uvs.Add(new Vector2(t * BandRepeat, 1f));
            }
            for (int i = 0; i < sides; i++)
            {
                // Side i joins column i (2i, 2i+1) to column i+1 (2i+2, 2i+3) with two triangles.
                int start = i * 2;
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 3);
                triangles.Add(start);
                triangles.Add(start + 3);
                triangles.Add(start + 2);
            }
            // The cap's centre vertex is index 34, and each cap triangle fans from it across the
            // top edge of one side.
            int top = vertices.Count;
            vertices.Add(Vector3.up);
            uvs.Add(new Vector2(2f, 1f));
            for (int i = 0; i < sides; i++)
            {
                triangles.Add(top);
                triangles.Add(i * 2 + 3);
                triangles.Add(i * 2 + 1);
            }
            Mesh mesh = new Mesh { name = "RanSkyBand" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // The huge bounds keep the renderer from being frustum-culled whichever way the camera
            // faces.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
            return mesh;
        }

        static Mesh BuildQuad()
        {
            Mesh mesh = new Mesh { name = "RanSkyCloud" };
            // A trapezoid whose bottom edge lies farther out than its top: the top is 2 wide at
            // height 2 and depth 0, the bottom 3 wide at height 0 and depth 2. With CloudWidth 200
            // and CloudHeight 75, the top edge spans x ±200 at y 150, and the bottom edge spans x
            // ±300 at y 0, z 400.
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-1f, 2f, 0f),
                new Vector3(1f, 2f, 0f),
                new Vector3(-1.5f, 0f, 2f),
                new Vector3(1.5f, 0f, 2f),
            });
            mesh.SetUVs(0, new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            });
            mesh.SetTriangles(new List<int> { 0, 1, 2, 2, 1, 3 }, 0);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
            return mesh;
        }

        void LateUpdate()
        {
            // Only the position is copied, so each layer keeps its own spin. LateUpdate runs after
            // every Update of the frame, so the dome follows camera movement made in Update.
            if (follow != null)
                transform.position = follow.position;
            // This uses scaled time, so the layers stop while the game is paused. Example: at 60
            // frames a second a band turns 0.013 × 0.0167 × 57.3, about 0.012 degrees per frame.
            float degrees = Time.deltaTime * Mathf.Rad2Deg;
            for (int i = 0; i < layers.Count; i++)
            {
                if (layers[i] != null)
                    layers[i].Rotate(0f, speeds[i] * degrees, 0f, Space.Self);
            }
        }
    }
}
