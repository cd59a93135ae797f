/*
 * Draws a rank or guild plate under an overhead name label. The plate is a soft tinted band made
 * of three quads, with an optional pulsing glow, icons on both sides and a light sweep. Create
 * builds the hierarchy once and leaves the plate hidden. ShowTitle or ShowGuild then feed Apply,
 * which skips work when the inputs match the last signature; otherwise Layout sizes every quad
 * from the font's character size and the measured text width. Each LateUpdate, Tick keeps the
 * body's visibility in line with the name label, re-applies the plate after a language switch, and
 * on tier 1 animates the glow and sweep.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using RanUnityClient.UI.Speech;

namespace RanUnityClient.World
{
    // ลายยศใต้ชื่อ — แถบ 3 ชิ้น (main กลาง + cap ซ้าย/ขวา)
    public sealed class RanRankPlate : MonoBehaviour
    {
        private Transform body;          // ลูกที่ sync visible เลย์เอาต์ใต้หัว
        private TextMesh label;
        private MeshRenderer labelRenderer;
        /// <summary>
        /// Counts the label plus the outline meshes returned by AddOutline. Build adds this count
        /// to PlayerNameplate's total and OnDestroy subtracts it again, so the two must stay
        /// paired.
        /// </summary>
        private int textMeshes;
        /// <summary>
        /// The per-tier tables are indexed by tier: 0 is a guild row and 1 to 3 are title tiers, so
        /// each table needs exactly four entries.
        /// </summary>
        private static readonly float[] TextScale = new float[] { 0.68f, 1f, 0.9f, 0.8f };
        private static readonly float[] FrameScale = new float[] { 0.92f, 1.04f, 1f, 0.96f };
        private static readonly float[] IconScale = new float[] { 0f, 1.12f, 0.98f, 0.86f };
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly float[] BandAlpha = new float[] { 0.28f, 0.5f, 0.45f, 0.4f };
        /// <summary>
        /// One builder shared by every plate. Gradient clears it before use and copies it out with
        /// ToString before returning.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(256);
        private const int BandW = 128;
        private const int BandH = 32;
        /// <summary>
        /// Both textures are baked lazily on first use and shared by all plates.
        /// </summary>
        private static Texture2D bandTex;
        private static Texture2D sweepTex;
        private Transform iconL, iconR;
        private MeshRenderer iconRendL, iconRendR;
        private Transform sweep;
        private MeshRenderer sweepRend;
        private Material sweepMat;
        /// <summary>
        /// A negative value means no sweep is running. Tick sets it to the start time while one is
        /// playing.
        /// </summary>
        private float sweepStart = -1f;
        private readonly Transform[] glow = new Transform[3];
        private readonly MeshRenderer[] glowRend = new MeshRenderer[3];
        private readonly Material[] glowMat = new Material[3];

        private static Mesh plateQuad; // quad ใช้ร่วมกัน (พิกัดคงที่ 1 หน่วย)
        private TextMesh nameRef; // ป้ายชื่อ — ซ่อน/แสดงตาม
        private MeshRenderer nameRefRenderer;
        private float unit; // ขนาดตัวอักษร 1 หน่วย
        /// <summary>
        /// Joins every input of the last Apply; it is cleared to force the next Apply to lay out
        /// again.
        /// </summary>
        private string shownSig;
        /// <summary>
        /// The language flag at the last Apply; Tick compares it with the current flag once per
        /// second.
        /// </summary>
        private bool shownThai;
        private RanRankTitleClient.Holder curHolder;
        private RanRankTitleClient.GuildRow curGuild;
        private int tier;                 // ชั้นของยศที่กำลังแสดง — ชั้น 1 ส่องไปมา ชั้นอื่นนิ่ง
        private float innerH; // ความสูงตัวอักษร 1 บรรทัด — แถบล้อมพอดี
        private float frameW; // ความกว้างรวม frame (สำหรับ sweep คลื่น)
        private Color glowColor;
        private float glowAlpha;
        private float nextSweepAt;
        private float nextLangCheck;
        /// <summary>
        /// Passed by reference to RanFrameFault.Note, which decides from it whether to disable the
        /// component.
        /// </summary>
        private int frameFaults;

        /// <summary>
        /// Callers get the band's text-line height and width after Layout; both are zero before the
        /// first layout.
        /// </summary>
        public float HalfHeight => innerH * 0.5f;
        public float Width => frameW;
        public bool Showing => gameObject.activeSelf;

        private static float Smooth(float t)
        {
            // This is smoothstep: t = 0.5 gives 0.5, and t = 0.25 gives 0.0625 × 2.5 = 0.15625.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // แถบนุ่ม: จางที่ขอบซ้าย/ขวา และบน/ล่าง
        private static Texture2D BandTex()
        {
            if (bandTex != null) return bandTex;
            var px = new Color32[BandW * BandH];
            for (int y = 0; y < BandH; y++)
            {
                for (int x = 0; x < BandW; x++)
                {
                    // Pixel centres map to 0..1. The RGB stays white so the material tint alone
                    // sets the colour.
                    float u = (x + 0.5f) / BandW;
                    float v = (y + 0.5f) / BandH;
                    // Horizontal fade reaches full opacity only at the centre column. For example,
                    // u = 0.25 gives Smooth(0.5) = 0.5.
                    float fx = Smooth(Mathf.Min(u, 1f - u) * 2f);
                    // Vertical fade is fully opaque for v between 0.24 and 0.76 and falls off
                    // toward the top and bottom rows.
                    float fy = Smooth(Mathf.Min(v, 1f - v) / 0.24f);
                    px[y * BandW + x] = new Color32(255, 255, 255, (byte)(fx * fy * 255f));
                }
            }
            bandTex = Bake("rankPlateBand", BandW, BandH, px);
            return bandTex;
        }

        // แสงเฉียงสำหรับคลื่นที่วิ่งผ่านแถบ
        private static Texture2D SweepTex()
        {
            if (sweepTex != null) return sweepTex;
            var px = new Color32[BandH * BandH];
            for (int y = 0; y < BandH; y++)
            {
                for (int x = 0; x < BandH; x++)
                {
                    float u = (x + 0.5f) / BandH;
                    float v = (y + 0.5f) / BandH;
                    // d is the distance from a slanted line through the centre, which shifts 0.45
                    // in u per unit of v, measured in widths of 0.11. At v = 0.5 and u = 0.61, d =
                    // 1 and the Gaussian gives about 0.37.
                    float d = (u - 0.5f + (v - 0.5f) * 0.45f) / 0.11f;
                    // Fades the streak out within the top and bottom sixth of the texture.
                    float edge = Mathf.Clamp01(Mathf.Min(v, 1f - v) * 6f);
                    float a = Mathf.Exp(-d * d) * edge;
                    px[y * BandH + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            sweepTex = Bake("rankPlateSweep", BandH, BandH, px);
            return sweepTex;
        }

        private static Texture2D Bake(string name, int w, int h, Color32[] px)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            // Clamp wrapping stops the half-texture UV windows used by the caps from bleeding in
            // pixels from the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            // No mipmaps are built, and the second argument drops the CPU-side pixel copy, so the
            // texture can't be read back or rebaked.
            tex.Apply(false, true);
            return tex;
        }

        // ใต้ชื่อ — ก้าวเดินตาม overhead
        public static RanRankPlate Create(Transform overhead, TextMesh nameLabel, float unit)
        {
            var go = new GameObject("RankPlate");
            // Passing false keeps the plate's local transform relative to the overhead root.
            go.transform.SetParent(overhead, false);
            var p = go.AddComponent<RanRankPlate>();
            p.nameRef = nameLabel;
            p.nameRefRenderer = nameLabel != null ? nameLabel.GetComponent<MeshRenderer>() : null;
            // A non-positive unit falls back to the name label's character size, or to 0.18 when
            // there is no label.
            p.unit = unit > 0f ? unit : (nameLabel != null ? nameLabel.characterSize : 0.18f);
            p.Build();
            // The plate starts hidden until ShowTitle or ShowGuild activates it through Apply.
            go.SetActive(false);
            return p;
        }

        private void Build()
        {
            // Body must exist before NewQuad runs, because every quad and the text are parented
            // under it. SyncVisible toggles only this child, not the plate itself.
            body = new GameObject("Body").transform;
            body.SetParent(transform, false);
            for (int i = 0; i < 3; i++)
            {
                glow[i] = NewQuad("Glow" + i, out glowRend[i]);
                frame[i] = NewQuad("Frame" + i, out frameRend[i]);
            }
            iconL = NewQuad("IconL", out iconRendL);
            iconR = NewQuad("IconR", out iconRendR);
            sweep = NewQuad("Sweep", out sweepRend);
            var go = new GameObject("Text");
            go.transform.SetParent(body, false);
            label = go.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(label);
            // If the game font couldn't be applied, the label borrows the name label's font and
            // its material.
            if (label.font == null && nameRef != null)
            {
                label.font = nameRef.font;
                go.GetComponent<MeshRenderer>().sharedMaterial = nameRef.font != null ? nameRef.font.material : null;
            }
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            // Measure asks the font for glyphs at this same size and Bold style, so the measured
            // width matches what is drawn.
            label.fontSize = 64;
            label.fontStyle = FontStyle.Bold;
            label.richText = true;
            labelRenderer = go.GetComponent<MeshRenderer>();
            labelRenderer.shadowCastingMode = ShadowCastingMode.Off;
            labelRenderer.receiveShadows = false;
            label.characterSize = unit;
            // Outline offset scales with unit; the returned count of added meshes is what gets
            // reported.
            textMeshes = 1 + RanWorldText.AddOutline(label, unit * 0.15f, Color.black, 4);
            PlayerNameplate.NoteTextMeshes(textMeshes);
        }

        private void OnDestroy()
        {
            PlayerNameplate.NoteTextMeshes(-textMeshes);
            textMeshes = 0;
        }

        // สี่เหลี่ยม 1×1 หน่วย ใช้ร่วมกันทุกชิ้น
        private static Mesh PlateQuad()
        {
            // The mesh is built once and shared. Its data is uploaded with readability turned off,
            // so it can't be edited later.
            if (plateQuad != null) return plateQuad;
            var mesh = new Mesh { name = "rankPlateQuad" };
            mesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.colors32 = new Color32[] { Color.white, Color.white, Color.white, Color.white };
            // Two triangles over the four corners: bottom-left, top-right, bottom-right, and
            // top-right, bottom-left, top-left.
            mesh.triangles = new int[] { 0, 3, 1, 3, 0, 2 };
            mesh.RecalculateBounds();
            mesh.UploadMeshData(true);
            plateQuad = mesh;
            return plateQuad;
        }

        private Transform NewQuad(string name, out MeshRenderer r)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            q.name = name;
            // The primitive's collider is destroyed so the plate is never hit by physics or
            // raycasts. Destroy is deferred until the end of the frame.
            Object.Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(body, false);
            // Replaces the primitive's own quad mesh with the shared plate quad.
            q.GetComponent<MeshFilter>().sharedMesh = PlateQuad();
            r = q.GetComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return q.transform;
        }

        private void EnsureGlowMats()
        {
            // All three glow materials are created together, so checking the first one is enough.
            // They are made only when a tier 1 plate is laid out.
            if (glowMat[0] != null) return;
            for (int i = 0; i < 3; i++)
            {
                // Glow and sweep get their own materials from NewSoftOrUnlit because Tick changes
                // their tint every frame. The frame uses GetSoft with a fixed colour instead.
                glowMat[i] = RanPlateMaterial.NewSoftOrUnlit(Color.white, BandTex(), -26, false);
                SetUv(glowMat[i], CapUvScale(i), CapUvOffset(i));
                glowRend[i].sharedMaterial = glowMat[i];
                RanOwnedMaterial.Own(glow[i].gameObject, glowMat[i]);
            }
        }

        private void EnsureSweepMat()
        {
            if (sweepMat != null) return;
            sweepMat = RanPlateMaterial.NewSoftOrUnlit(Color.white, SweepTex(), 12, true);
            sweepRend.sharedMaterial = sweepMat;
            RanOwnedMaterial.Own(sweep.gameObject, sweepMat);
        }

        // cap ซ้าย/ขวา ใช้ครึ่งซ้าย/ขวาของแถบ — กลางใช้คอลัมน์กลาง
        private static Vector2 CapUvScale(int i) { return new Vector2(i == 1 ? 0f : 0.5f, 1f); }
        /// <summary>
        /// Left cap (i = 0) samples u 0 to 0.5 and right cap (i = 2) samples u 0.5 to 1. The middle
        /// (i = 1) has scale 0 at offset 0.5, so it stretches the single centre column across its
        /// whole width.
        /// </summary>
        private static Vector2 CapUvOffset(int i) { return new Vector2(i == 0 ? 0f : 0.5f, 0f); }

        private static void SetTint(Material m, Color c)
        {
            // A null material is ignored, so the call is harmless before the lazy materials exist.
            if (m == null) return;
            m.SetColor(BaseColorId, c);
            // Sets _BaseColor always, and _Color only on shaders that expose it.
            if (m.HasProperty(ColorId)) m.color = c;
        }

        private static void SetUv(Material m, Vector2 s, Vector2 o)
        {
            m.SetTextureScale("_BaseMap", s);
            m.SetTextureOffset("_BaseMap", o);
        }

        // false = แสดงอยู่แล้ว ไม่มีอะไรเปลี่ยน
        public bool ShowTitle(RanRankTitleClient.Holder h)
        {
            // A null holder hides the plate and returns true, which counts as a change.
            if (h == null) { Hide(); return true; }
            curHolder = h; curGuild = null;
            // Out-of-range tiers are shown as tier 3.
            var t = h.Tier < 1 || h.Tier > 3 ? 3 : h.Tier;
            // A fully transparent second colour means none was set, so it falls back to the first
            // colour blended 35% toward white.
            var c2 = h.Color2.a > 0f ? h.Color2 : Color.Lerp(h.Color1, Color.white, 0.35f);
            return Apply(t, h.Text, h.Color1, c2, h.Icon, h.IconArg);
        }

        public bool ShowGuild(RanRankTitleClient.GuildRow g)
        {
            if (g == null) { Hide(); return true; }
            curGuild = g; curHolder = null;
            // Guild rows use tier 0 with a single colour and no icon.
            return Apply(0, g.Text, g.Color1, g.Color1, 0, 0);
        }

        public void Hide()
        {
            curHolder = null; curGuild = null;
            // Clearing the signature makes the next Show call lay out again even with identical
            // inputs.
            shownSig = null;
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        private bool Apply(int t, string text, Color c1, Color c2, byte icon, byte iconArg)
        {
            if (string.IsNullOrEmpty(text)) { Hide(); return true; }
            // The signature covers tier, text, both colours as RGBA hex, icon and icon argument.
            // Language is not part of it, which is why Tick clears shownSig on a switch.
            var sig = t + "|" + text + "|" + ColorUtility.ToHtmlStringRGBA(c1)
                      + "|" + ColorUtility.ToHtmlStringRGBA(c2) + "|" + icon + "|" + iconArg;
            shownThai = RanLanguage.IsThai;
            // Returns false only when nothing changed and the plate is already active.
            if (sig == shownSig && gameObject.activeSelf) return false;
            shownSig = sig;
            tier = t;
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            Layout(text, c1, c2, icon, iconArg);
            return true;
        }

        private void Layout(string text, Color c1, Color c2, byte icon, byte iconArg)
        {
            var s = unit * TextScale[tier];
            label.characterSize = s;
            // Outline copies are children named "Outline", and each needs the same character size
            // as the main label.
            foreach (Transform ch in label.transform)
            {
                if (ch.name == "Outline")
                {
                    var ot = ch.GetComponent<TextMesh>();
                    if (ot != null) ot.characterSize = s;
                }
            }
            var shown = tier == 0 ? text : "« " + text + " »";
            // Tiers 1 and 2 get a per-character gradient between the two colours, each lightened
            // halfway to white. Tiers 0 and 3 get one colour, 82% of the way to white.
            var colored = tier == 1 || tier == 2
                ? Gradient(shown, Color.Lerp(c1, Color.white, 0.5f), Color.Lerp(c2, Color.white, 0.5f))
                : "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(c1, Color.white, 0.82f)) + ">" + shown + "</color>";
            // สีมาจาก <color> ใน rich text — สีหลักต้องเป็นขาว
            label.color = Color.white;
            RanWorldText.SetText(label, colored);
            var inner = 73.6f * s * 0.1f;
            // Width is measured on the plain text, because the color tags draw nothing.
            float textW = Measure(shown, s);
            innerH = inner * FrameScale[tier];
            var capW = inner * (tier == 0 ? 0.32f : 0.38f);
            var iconSize = tier == 0 ? null : RanRankTitleIcons.Get(icon, iconArg);
            var iconW = iconSize != null ? inner * IconScale[tier] : 0f;
            var gap = inner * 0.16f;
            // Worked example, assuming inner = 1 on tier 2: capW = 0.38, iconW = 0.98 and gap =
            // 0.16. With textW = 3 that gives frameW = 3 + 0.76 + 2 × 1.14 = 6.04.
            frameW = textW + capW * 2f + (iconW > 0f ? (iconW + gap) * 2f : 0f);
            // Short text still gets a band at least 1.6 line heights wide.
            if (frameW < innerH * 1.6f) frameW = innerH * 1.6f;
            var quadH = innerH * 1.18f;
            var capTilt = innerH * 2.1f;
            // With innerH = 1 and frameW = 6.04, capTilt is 2.1 and mid is 6.04 − 1.155 = 4.885,
            // so the cap centres sit at ±3.4925.
            var mid = Mathf.Max(0f, frameW - capTilt * 0.55f);
            PlaceCaps(frame, quadH, capTilt, mid, -inner * 0.02f);
            // The glow uses the same layout as the frame but is taller and has wider caps, so it
            // shows around the band.
            PlaceCaps(glow, quadH * 1.75f, capTilt * 1.3f, mid, 0f);
            var tint = Color.Lerp(c1, Color.black, 0.15f);
            // Luminance is weighted 0.3, 0.59 and 0.11. A tint that stays brighter than 0.7 after
            // the 15% darkening is pulled another 45% toward black.
            if (tint.r * 0.3f + tint.g * 0.59f + tint.b * 0.11f > 0.7f) tint = Color.Lerp(tint, Color.black, 0.45f); // สีอ่อนเกิน = ทำให้เข้มขึ้น ให้อ่านตัวขาวออก
            var bandTex = BandTex();
            var bandCol = new Color(tint.r, tint.g, tint.b, BandAlpha[tier]);
            for (int i = 0; i < 3; i++) frameRend[i].sharedMaterial = RanPlateMaterial.GetSoft(bandCol, bandTex, -25, false, CapUvScale(i), CapUvOffset(i));
            var glowing = tier == 1;
            // Tier 1 glows in the second colour. Other tiers store c1 here, but their glow quads
            // are switched off.
            glowColor = Color.Lerp(tier == 1 ? c2 : c1, Color.white, 0.1f);
            glowAlpha = tier == 1 ? 0.42f : 0.28f;
            if (glowing) EnsureGlowMats();
            for (int i = 0; i < 3; i++)
            {
                glow[i].gameObject.SetActive(glowing);
                if (glowing) SetTint(glowMat[i], new Color(glowColor.r, glowColor.g, glowColor.b, glowAlpha));
            }
            // Full-colour icons are left untinted; monochrome ones take c1 lightened 22% toward
            // white.
            var iconTint = iconSize != null && RanRankTitleIcons.IsFullColour(icon, iconArg) ? Color.white : Color.Lerp(c1, Color.white, 0.22f);
            // The icons sit symmetrically just outside the text, one gap away from its half-width.
            PlaceIcon(iconL, iconRendL, iconSize, iconTint, -(textW * 0.5f + gap + iconW * 0.5f), iconW, inner);
            PlaceIcon(iconR, iconRendR, iconSize, iconTint, textW * 0.5f + gap + iconW * 0.5f, iconW, inner);
            // Z offsets set depth: glow at 0, frame at −0.02 inner, label at −0.05 inner, icons at
            // −0.08 line height, and sweep at −0.12 innerH, nearest the camera.
            label.transform.localPosition = new Vector3(0f, -inner * 0.03f, -inner * 0.05f);
            sweep.gameObject.SetActive(false);
            sweepStart = -1f;
            // Any running sweep is cancelled, and the first sweep of a new layout starts 1 to 3
            // seconds later.
            nextSweepAt = Time.unscaledTime + Random.Range(1f, 3f); // ไม่พร้อมกันทุก client
            sweep.localScale = new Vector3(innerH * 0.95f, innerH * 0.9f, 1f);
            if (tier == 1) { EnsureSweepMat(); SetTint(sweepMat, new Color(1f, 1f, 1f, 0.85f)); }
            // Forced so the body's active state is set even if it already looks right.
            SyncVisible(true);
        }

        private static void PlaceCaps(Transform[] q, float quadH, float capW, float mid, float z)
        {
            q[0].localScale = new Vector3(capW, quadH, 1f);
            q[0].localPosition = new Vector3(-(mid * 0.5f + capW * 0.5f), 0f, z);
            q[2].localScale = new Vector3(capW, quadH, 1f);
            q[2].localPosition = new Vector3(mid * 0.5f + capW * 0.5f, 0f, z);
            // Middle width is kept above zero so the quad never gets a zero scale.
            q[1].localScale = new Vector3(Mathf.Max(mid, 0.0001f), quadH, 1f);
            q[1].localPosition = new Vector3(0f, 0f, z);
        }

        private static void PlaceIcon(Transform q, MeshRenderer r, Texture2D tex, Color tint, float x, float size, float lineH)
        {
            // Tier 0 plates and plates without an icon texture get zero size or a null texture, so
            // both icon quads are turned off.
            var show = tex != null && size > 0f;
            q.gameObject.SetActive(show);
            if (!show) return;
            r.sharedMaterial = RanPlateMaterial.GetSoft(tint, tex, 10, false, Vector2.one, Vector2.zero);
            q.localScale = new Vector3(size, size, 1f);
            q.localPosition = new Vector3(x, 0f, -lineH * 0.08f);
        }

        // กว้างข้อความจาก advance ของฟอนต์
        private float Measure(string text, float cs)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            var font = label.font;
            float adv = 0f;
            if (font != null)
            {
                // The glyphs must be in the font texture before GetCharacterInfo can report their
                // advances.
                font.RequestCharactersInTexture(text, 64, FontStyle.Bold);
                for (int i = 0; i < text.Length; i++)
                {
                    CharacterInfo ch;
                    if (font.GetCharacterInfo(text[i], out ch, 64, FontStyle.Bold)) adv += ch.advance;
                }
            }
            // When advances are missing, each character is assumed to be half of size 64. For
            // example, 10 characters give 320 before scaling.
            if (adv <= 0.01f) adv = text.Length * 64 * 0.5f; // เผื่อฟอนต์ไม่มีข้อมูลตัวอักษร
            // Advances are in font pixels at size 64 and are scaled by character size × 0.1 into
            // local units.
            return adv * cs * 0.1f;
        }

        // สระ/วรรณยุกต์ไทยที่ซ้อนบน/ล่าง (0xE31, 0xE34–0xE3A, 0xE47–0xE4E)
        private static bool IsThaiMark(char c)
        {
            return c == 0xE31 || (c >= 0xE34 && c <= 0xE3A) || (c >= 0xE47 && c <= 0xE4E);
        }

        // ไล่สีทีละตัว — marks + surrogate pair ติดไปกับตัวหน้า
        private static string Gradient(string s, Color c1, Color c2)
        {
            int total = 0;
            for (int i = 0; i < s.Length; i++)
                if (!IsThaiMark(s[i]) && !char.IsLowSurrogate(s[i])) total++;
            if (total <= 1)
                return "<color=#" + ColorUtility.ToHtmlStringRGB(c1) + ">" + s + "</color>";
            sb.Length = 0;
            int n = 0;
            // Example: "« AB »" has 6 counted characters, so the steps are n/5. « gets 0, A 0.4, B
            // 0.6 and » 1. The spaces use up steps 1 and 4 but are left without tags.
            for (int i = 0; i < s.Length;)
            {
                int start = i++;
                while (i < s.Length && (IsThaiMark(s[i]) || char.IsLowSurrogate(s[i]))) i++;
                if (s[start] == ' ') { sb.Append(' '); n++; continue; } // อย่าย้อมช่องว่าง
                Color col = Color.Lerp(c1, c2, (float)n / (total - 1));
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>');
                sb.Append(s, start, i - start);
                sb.Append("</color>");
                n++;
            }
            return sb.ToString();
        }

        private void SyncVisible(bool force = false)
        {
            // The body shows unless names are globally hidden or the name label is inactive or its
            // renderer disabled. A plate with no name label always shows.
            bool show = !RanLastSurvivorClient.HideNames && (nameRef == null ||
                 (nameRef.gameObject.activeSelf && (nameRefRenderer == null || nameRefRenderer.enabled)));
            if (force || body.gameObject.activeSelf != show) body.gameObject.SetActive(show);
        }

        private readonly Transform[] frame = new Transform[3];      // [0] ซ้าย, [1] กลาง, [2] ขวา
        private readonly MeshRenderer[] frameRend = new MeshRenderer[3];

        private void LateUpdate()
        {
            try
            {
                Tick();
                // A clean frame resets the fault counter, so only consecutive failures build up.
                frameFaults = 0; // รอบสะอาด: รีเซ็ตตัวนับ error
            }
            catch (System.Exception e)
            {
                // When Note reports that too many faults have piled up, the component disables
                // itself and LateUpdate stops running.
                if (RanFrameFault.Note("RanRankPlate.LateUpdate", e, ref frameFaults, false)) enabled = false;
            }
        }

        private void Tick()
        {
            SyncVisible();
            var now = Time.unscaledTime;
            // Language is polled once per second instead of every frame.
            if (now >= nextLangCheck)
            {
                nextLangCheck = now + 1f;
                if (RanLanguage.IsThai != shownThai)
                {
                    // Re-applying with a cleared signature redraws the text, then the parent
                    // nameplate is told the plate changed.
                    shownSig = null;
                    if (curHolder != null) ShowTitle(curHolder);
                    else if (curGuild != null) ShowGuild(curGuild);
                    var np = GetComponentInParent<PlayerNameplate>();
                    if (np != null) np.RankPlateChanged();
                }
            }
            // Only a visible tier 1 plate animates; other tiers stay still after Layout.
            if (tier != 1 || !body.gameObject.activeSelf) return;
            var vis = frameRend[0];
            // The left frame renderer stands in for culling: if it is off screen, the animation is
            // skipped.
            if (vis != null && !vis.isVisible) return; // พ้น frustum — ข้าม
            var wave = 0.5f + 0.5f * Mathf.Sin(now * 3.4906588f); // คาบ 1.8 วินาที
            // Glow alpha swings between 45% and 100% of glowAlpha, so tier 1 goes from 0.189 to
            // 0.42.
            var c = new Color(glowColor.r, glowColor.g, glowColor.b, glowAlpha * (0.45f + 0.55f * wave));
            for (int i = 0; i < 3; i++) SetTint(glowMat[i], c);
            if (sweepStart < 0f && now >= nextSweepAt) { sweepStart = now; sweep.gameObject.SetActive(true); }
            if (sweepStart >= 0f)
            {
                // A sweep lasts 0.6 seconds, and the next one is scheduled 4 to 6 seconds after it
                // ends.
                var t = (now - sweepStart) / 0.6f;
                if (t >= 1f)
                {
                    sweepStart = -1f;
                    nextSweepAt = now + Random.Range(4f, 6f);
                    sweep.gameObject.SetActive(false);
                    return;
                }
                // With frameW = 6.04 and innerH = 1, the span is 3.02 − 0.45 = 2.57 on each side.
                var span = Mathf.Max(0f, frameW * 0.5f - innerH * 0.45f); // คลื่นเดินไม่ชน cap
                var x = Mathf.Lerp(-span, span, t);
                sweep.localPosition = new Vector3(x, 0f, -innerH * 0.12f);
                // Brightness rises from zero to 0.85 at the halfway point and fades back to zero
                // at the end.
                var glint = Mathf.Sin(t * Mathf.PI) * 0.85f;
                SetTint(sweepMat, new Color(1f, 1f, 1f, glint));
            }
        }
    }
}
