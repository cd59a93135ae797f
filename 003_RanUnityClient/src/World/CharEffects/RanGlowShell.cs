using System.Collections.Generic;
using System.IO;
using RanUnityClient.CharacterCreation;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// One shell renderer per original renderer of a slot piece: the original's own mesh with the
    /// RAN/GlowShell material set, transformed by the ORIGINAL renderer's world matrix every frame.
    /// No bone parenting - a skinned piece's mesh already contains its vertices in model space, and a
    /// shell that followed bones would only multiply the skinning error.
    /// </summary>
    public sealed class RanGlowShell : MonoBehaviour
    {
        /// <summary>
        /// Shell objects are named ShellName plus the layer index. The renderer filters rely on
        /// this prefix to skip existing shells.
        /// </summary>
        public const string ShellName = "GlowShell";

        /// <summary>
        /// Per-piece logging of shell construction.
        /// </summary>
        public static bool DebugLog;

        const uint UseGlowUser = 0x20000;
        const uint UseGeneral = 0x100000;
        const int BaseLayers = 2;
        const float StarlightBoost = 1.5f;
        const float ReferenceNeon = 0.2275f;
        const float TintMix = 0.6f;

        /// <summary>
        /// Columns are shell width (_Width), the glow colour multiplier and _Falloff. BaseLayers
        /// uses only the first two rows.
        /// </summary>
        static readonly (float w, float d, float f)[] Layers =
        {
            (0.22f, 1.35f, 1.1f),
            (0.85f, 0.65f, 2.2f),
            (1.9f, 0.42f, 3.2f),
        };

        static readonly (float w, float d, float f)[] AuraLayers =
        {
            (0.1f, 0.45f, 1.4f),
            (0.32f, 0.2f, 2.6f),
        };

        static readonly (string name, Color col)[] CostumeAuras =
        {
            ("ryg_stl_0", new Color(0.3f, 1f, 0.42f, 1f)),
        };

        static Shader shader;
        static bool shaderMissing;

        static readonly Dictionary<Texture, Dictionary<string, Material>> materials =
            new Dictionary<Texture, Dictionary<string, Material>>();
        static readonly int AxisOriginId = Shader.PropertyToID("_AxisOrigin");
        static readonly int AxisDirId = Shader.PropertyToID("_AxisDir");

        Renderer source;
        Renderer shell;
        RanTracePoint axisA, axisB;
        MaterialPropertyBlock block;
        float auraWidth;
        Transform[] auraBones;
        float auraPeak;

        /// <summary>The weapon grade from which the grade aura is built.</summary>
        public const int GradeAuraFrom = 10;

        /// <summary>Aura brightness scale applied to the grade colour.</summary>
        const float GradeAuraStrength = 1f;

        /// <summary>Stems of the fashion weapon rows. Cached because the match is a pure function of the
        /// static item table, so the table is walked once, not per piece.</summary>
        static HashSet<string> fashionWeaponStems;

        public static bool IsDynamicSky(RanPieceTag tag)
        {
            if (tag == null) return false;
            // The Cps and Stem are joined so a match in either name selects the dynamic sky path.
            string key = (tag.Cps ?? string.Empty) + "|" + (tag.Stem ?? string.Empty);
            return key.IndexOf("sc_highrank", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Dynamic sky rim colour used when the grade has no colour of its own.</summary>
        static readonly Color DynamicCyan = new Color(0.20f, 0.92f, 1.00f, 1f);

        /// <summary>One overlay material per colour: the same robe art can wear
        /// several grade colours in one session, so the cache is colour-keyed and
        /// the overlay still batches whenever the grade is stable.</summary>
        static readonly Dictionary<Texture, Dictionary<string, Material>> dynamicOverlays =
            new Dictionary<Texture, Dictionary<string, Material>>();

        static Material DynamicOverlayFor(Texture baseTex, Color colour)
        {
            // Dictionary keys cannot be null, so an untextured source is filed under the shared
            // NoTexture placeholder.
            Texture key = baseTex != null ? baseTex : NoTexture;
            // The key is 8-bit hex RGB with alpha dropped, so colours closer than 1/255 share an
            // overlay.
            string ck = ColorUtility.ToHtmlStringRGB(colour);
            if (!dynamicOverlays.TryGetValue(key, out var byColour))
                dynamicOverlays[key] = byColour = new Dictionary<string, Material>();
            if (byColour.TryGetValue(ck, out var m) && m != null)
                return m;
            var sh = Shader.Find("RAN/Effect");
            if (sh == null) return null;
            m = new Material(sh) { name = "DynamicSkyLight_" + (baseTex != null ? baseTex.name : "white") };
            m.SetTexture("_BaseMap", baseTex != null ? baseTex : Texture2D.whiteTexture);
            m.SetColor("_BaseColor", colour);
            // In Unity's BlendMode numbering, 1 and 1 are One/One, which makes the overlay
            // additive.
            m.SetFloat("_SrcBlend", 1f);
            m.SetFloat("_DstBlend", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorScale", 1.2f);
            m.SetFloat("_AlphaRef", -1f);
            m.SetFloat("_Cull", 2f);
            m.SetFloat("_ZTest", 4f);
            m.SetFloat("_DepthBias", -1f);
            m.SetFloat("_DepthBiasSlope", -1f);
            // Queue 3001 draws just after the default Transparent queue (3000).
            m.renderQueue = 3001;
            byColour[ck] = m;
            return m;
        }

        public static void BuildDynamicSky(RanPieceTag tag, Dictionary<string, RanTracePoint> traces,
                                           int weaponGrade, bool admit)
        {
            if (!admit || tag == null) return;
            // Remote characters on a crowded war map get no shell, which limits the draw count
            // there.
            if (RanCharEffectChain.ApplyOwner == RanFxLevel.Owner.Remote &&
                RanPvpClient.OnCrowdedWarMap) return;  // crowd-safe default
            if (!EnsureShader()) return;

            var axis = FarthestTraces(traces);
            // The grade colour wins when one exists. Alpha is forced to 1 because it is multiplied
            // into every layer colour below.
            Color rim = DynamicCyan;
            {
                Color? pickColour = RanPieceEffect.GradeTextColor(weaponGrade);
                rim = pickColour.HasValue ? pickColour.Value : DynamicCyan;
                rim.a = 1f;
            }

            foreach (var src in GlowTargets(tag))
            {
                var baseMat = src.sharedMaterial;
                // The _BaseMap texture is used when the material has one, otherwise mainTexture. A
                // missing material gives a white overlay under the NoTexture key.
                var overlay = DynamicOverlayFor(baseMat == null ? null : baseMat.HasProperty("_BaseMap") ? baseMat.GetTexture("_BaseMap") : baseMat.mainTexture,
                    rim);
                // Layer 3 only ever carries the fixed overlay material. Layers 0 and 1 are
                // white-textured, so their colour is not tinted by the art.
                if (overlay != null)
                    Build(src, 3, null, rim, rim, axis.a, axis.b, overlay);
                Build(src, 0, Texture2D.whiteTexture, rim * 0.25f, rim, axis.a, axis.b);
                Build(src, 1, Texture2D.whiteTexture, rim * 0.2f, rim, axis.a, axis.b);
                // Layer 2, the widest of the three, is added only from GradeAuraFrom upwards.
                if (weaponGrade >= GradeAuraFrom)
                {
                    var auraCol = RanPieceEffect.GradeTextColor(weaponGrade);
                    Color gc = auraCol.HasValue ? auraCol.Value : Color.white;
                    Build(src, 2, null, new Color(gc.r * GradeAuraStrength, gc.g * GradeAuraStrength,
                        gc.b * GradeAuraStrength, 1), gc, axis.a, axis.b);
                }
            }
            if (DebugLog)
                Debug.Log($"[glowshell] dynamic sky on {tag.Stem} '{tag.Label}' +{weaponGrade}");
        }

        /// <summary>Starlight weapons are detected from the effect's own bits, not from item stems, so
        /// every item that carries StarLight is covered.</summary>
        public static bool IsStarlight(List<RanCharEffectManifest.Effect> effects)
        {
            return effects != null && effects.Exists(e => e.Type == 11 &&
                (e.U("flag", 0) & UseGeneral) != 0);
        }

        /// <summary>Stand-in cache key for shells whose source carries no texture.</summary>
        static Texture NoTexture
        {
            get
            {
                if (noTexture == null)
                {
                    // HideAndDontSave keeps the placeholder out of scenes and prevents a scene
                    // unload from destroying it, so it stays a stable dictionary key.
                    noTexture = new Texture2D(1, 1) { name = "GlowShellNoTex", hideFlags = HideFlags.HideAndDontSave };
                }
                return noTexture;
            }
        }

        static Texture2D noTexture;

        /// <summary>(Re)build or remove a piece root's glow shell from its resolved effect set.</summary>
        public static void Refresh(RanPieceTag tag, List<RanCharEffectManifest.Effect> effects, bool admit,
                                   Dictionary<string, RanTracePoint> traces = null, int weaponGrade = 0)
        {
            if (tag == null) return;

            // Start clean either way - a swap to an unmapped item must drop the previous glow.
            // NearestTag guards the children too: a nested refresh must not strip the glow of another
            // tag beneath this character, so a refresh is safe to run any number of times in any order.
            foreach (var old in tag.GetComponentsInChildren<RanGlowShell>(true))
            {
                // Only shells whose nearest tag is this one are removed, which leaves nested
                // attachments' glows intact.
                if (NearestTag(old.transform) != tag) continue;
                // The object is deactivated before Destroy so the old shell does not render again
                // this frame while Destroy waits for the end of the frame.
                old.gameObject.SetActive(false);    // Destroy is end-of-frame; do not let it linger this tick
                UnityEngine.Object.Destroy(old.gameObject);
            }
            foreach (var trail in tag.GetComponentsInChildren<RanCostumeTrail>(true))
            {
                if (NearestTag(trail.transform) != tag) continue;
                trail.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(trail.gameObject);
            }
            foreach (var bolt in tag.GetComponentsInChildren<RanCostumeLightning>(true))
            {
                if (NearestTag(bolt.transform) != tag) continue;
                bolt.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(bolt.gameObject);
            }
            foreach (var sk in tag.GetComponentsInChildren<RanCostumeSakura>(true))
            {
                if (NearestTag(sk.transform) != tag) continue;
                sk.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(sk.gameObject);
            }
            foreach (var dfx in tag.GetComponentsInChildren<RanCostumeDragonFx>(true))
            {
                if (NearestTag(dfx.transform) != tag) continue;
                dfx.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(dfx.gameObject);
            }
            // A costume aura replaces the weapon glow entirely. Returning here keeps a costume
            // piece from also getting a weapon shell.
            if (admit && BuildCostumeAura(tag)) return;
            if (!admit || tag.Label == null || !tag.Label.StartsWith("Weapon"))
                return;

            // Fashion weapons reach here with no glow effect of their own; they wear a fixed gold shell.
            if (IsFashionWeaponPiece(tag))
            {
                if (RanCharEffectChain.ApplyOwner == RanFxLevel.Owner.Remote &&
                    RanPvpClient.OnCrowdedWarMap) return;
                if (!EnsureShader()) return;
                var axis = FarthestTraces(traces);
                foreach (var src in GlowTargets(tag))
                    for (int l = 0; l < BaseLayers; l++)
                        Build(src, l, null, FashionGold, FashionGold, axis.a, axis.b);
                if (DebugLog) Debug.Log($"[glowshell] fashion gold on {tag.Stem} '{tag.Label}'");
                return;
            }

            // Execution only gets here with a "Weapon" label that is not a fashion weapon, and
            // effects must then be non-null because Find is called on it. The predicate must stay
            // the same as the one in IsStarlight.
            var fx = effects.Find(e => e.Type == 11 &&
                                       (e.U("flag", 0) & UseGeneral) != 0);
            if (fx == null)
            {
                // No StarLight effect: a weapon with only a surface coat still gets a grade aura
                // from GradeAuraFrom upwards.
                if (weaponGrade >= GradeAuraFrom && SpotCoatOnly(effects))
                {
                    if (RanCharEffectChain.ApplyOwner == RanFxLevel.Owner.Remote &&
                        RanPvpClient.OnCrowdedWarMap) return;  // crowd-safe default
                    if (!EnsureShader()) return;
                    Color? pickColour = RanPieceEffect.GradeTextColor(weaponGrade);
                    Color wc = pickColour.HasValue ? pickColour.Value : Color.white;
                    var coatColour = new Color(wc.r * GradeAuraStrength, wc.g * GradeAuraStrength,
                        wc.b * GradeAuraStrength, 1);
                    var axis = FarthestTraces(traces);
                    foreach (var src in GlowTargets(tag))
                        for (int l = 0; l < BaseLayers; l++)
                            Build(src, l, null, coatColour, wc, axis.a, axis.b);
                    if (DebugLog)
                        Debug.Log($"[glowshell] grade +{weaponGrade} aura on {tag.Stem} '{tag.Label}'");
                }
                return;
            }

            if (shader == null && !shaderMissing)
            {
                shader = Shader.Find("RAN/GlowShell");
                if (shader == null)
                {
                    shaderMissing = true;
                    Debug.LogWarning("[CharFX] RAN/GlowShell shader is not in this build - weapon glow halo skipped");
                }
            }
            if (shader == null) return;

            // Effect colour and texture; the first material record's diffuse overrides the colour.
            var texOut = (fx.U("flag", 0) & UseGlowUser) != 0 ? RanCharEffectManifest.Texture(fx.S("tex")) : null;
            var col = fx.C8("color", Color.white);
            var mats = RanJson.L(fx.D, "mats");
            if (mats != null && mats.Count > 0)
            {
                var m = RanJson.Obj(mats[0]);
                if (m != null)
                {
                    var diffuse = RanJson.Floats(m, "diffuse", 4, -1f);
                    // A negative first component marks a diffuse that is not authored, so the
                    // effect colour is kept.
                    if (diffuse != null && diffuse[0] >= 0f)
                        col = new Color(diffuse[0], diffuse[1], diffuse[2], 1f);
                }
            }
            // With a colour this dark, lum would approach zero and the hue division would blow up.
            if (col.maxColorComponent < 0.01f) return;   // no usable colour: anchor-only trace, skip

            // StarLight colours are authored dim. Lift by average luminance (ratio-preserving)
            // toward the reference grey's magnitude so the halo reads on a dark scene.
            float lum = (col.r + col.g + col.b) / 3f;
            // Lift example: col (0.1, 0.2, 0.3) gives lum 0.2 and 0.2 / 0.2275 = 0.879, inside the
            // 0.4 to 1.6 clamp, so boost = 0.879 * 1.5 = 1.32. The clamp caps the lift at 2.4x and
            // the floor at 0.6x.
            float boost = Mathf.Clamp(lum / ReferenceNeon, 0.4f, 1.6f) * StarlightBoost;
            var hue = lum > 0.001f
                ? new Color(col.r / lum, col.g / lum, col.b / lum, 1f)
                : Color.white;

            // The tint is the normalised hue unless a flare effect authors its own diffuse colour.
            var flare = effects.Find(e => e.Type == 17);
            Color tint = hue;
            if (flare != null)
            {
                var flareDiffuse = RanJson.Floats(flare.D, "diffuse1", 4, -1f);
                if (flareDiffuse != null && flareDiffuse[0] >= 0f)
                    tint = new Color(flareDiffuse[0], flareDiffuse[1], flareDiffuse[2], 1f);
            }

            col = new Color(hue.r * boost, hue.g * boost, hue.b * boost, 1f);

            // Every mesh renderer under the weapon's tag. Shells are skipped so a refresh does not
            // grow a shell of its own shell; the NearestTag check stops parts that belong to a
            // child attachment from double-building.
            var targets = new List<Renderer>();
            foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (NearestTag(r.transform) != tag) continue;
                if (r.GetComponent<RanGlowShell>() != null) continue;
                if (r.name.StartsWith(ShellName) || r.transform.name.StartsWith("CharFX")) continue;
                targets.Add(r);
            }
            {
                var axis = FarthestTraces(traces);
                var a = axis.a;
                var b = axis.b;
                if (a != null)
                {
                    // Backslashes are converted first so GetFileName splits paths with either
                    // separator on every platform.
                    string stem = tag.Cps != null ? Path.GetFileName(tag.Cps.Replace('\\', '/')) : string.Empty;
                    bool isSc = stem.StartsWith("sck", System.StringComparison.OrdinalIgnoreCase);
                    bool starLightBow = stem.IndexOf("soul_bow_light", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       stem.IndexOf("soul_sharpbow_light", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // Starlight bows always fall back to the plain shell. "sck" stems fall back
                    // only when the axis does not run along the mesh. Without both ends, Sync
                    // never writes the axis properties.
                    if (starLightBow || (isSc && !AxisFitsMesh(targets, a, b)))
                    {
                        if (DebugLog)
                            Debug.Log($"[glowshell] {tag.Cps}: trace axis {a.Name}-{b.Name} does not run along the mesh{(starLightBow ? " (starlight bow)" : "")} - normal shell");
                        b = null;
                        a = null;
                    }
                }
                if (DebugLog)
                {
                    Debug.Log($"[glowshell] {tag.Cps} '{tag.Label}' renderers {targets.Count} " +
                              $"({string.Join(",", targets.ConvertAll(t => t.GetType().Name + ":" + t.name))}) " +
                              $"axis {(a != null ? $"{a.Name}-{b.Name}" : "normal")}" +
                              (a != null && a.Evaluate(out var wa, out _) && b.Evaluate(out var wb, out _)
                                  ? $" {wa} -> {wb}" : "") +
                              (targets.Count > 0 ? $" bounds {targets[0].bounds.center} ext {targets[0].bounds.extents}" : ""));
                }
                // One shell per layer and mesh.
                foreach (var src in targets)
                    for (int l = 0; l < Layers.Length; l++)
                        Build(src, l, texOut, col, tint, a, b);
            }
        }

        /// <summary>Dragon costume material colours, keyed by the source texture name.</summary>
        static Color CostumeAuraColour(Renderer r, Color fallback)
        {
            var sm = r != null ? r.sharedMaterial : null;
            var tex = sm != null ? sm.mainTexture : null;
            string tn = tex != null ? tex.name : string.Empty;
            if (tn == "rmp_new_stl_1_1") return new Color(0.85f, 0.30f, 1.00f, 1f); // pink dragon
            if (tn == "rmp_new_stl_1_2") return new Color(0.25f, TintMix, 1.00f, 1f); // blue dragon
            return fallback;
        }

        static bool IsPinkDragon(Renderer r)
        {
            Material sm = r != null ? r.sharedMaterial : null;
            Texture tex = sm != null ? sm.mainTexture : null;
            return tex != null && tex.name == "rmp_new_stl_1_1";
        }

        static bool IsBlueDragon(Renderer r)
        {
            Material sm = r != null ? r.sharedMaterial : null;
            Texture tex = sm != null ? sm.mainTexture : null;
            return tex != null && tex.name == "rmp_new_stl_1_2";
        }

        /// <summary>Costume builders: a dragon part gets its dragon effect, a blue dragon gets
        /// RanCostumeLightning, a pink dragon RanCostumeSakura, and every named costume renderer
        /// wears a trail for the local player.</summary>
        static bool BuildCostumeAura(RanPieceTag tag)
        {
            foreach (var dragonR in tag.GetComponentsInChildren<Renderer>(true))
            {
                // A kind of 0 means the renderer is not a dragon part. The first skinned dragon
                // part whose Build returns true ends costume handling for the whole tag.
                int dragonKind = RanCostumeDragonFx.KindOf(dragonR);
                if (dragonKind == 0) continue;
                if (NearestTag(dragonR.transform) != tag) continue;
                var dragonSk = dragonR as SkinnedMeshRenderer;
                if (dragonSk != null && RanCostumeDragonFx.Build(dragonSk, dragonKind,
                    RanCharEffectChain.ApplyDensity)) return true;
            }
            var found = new List<(Renderer r, Color col)>();
            foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                if (NearestTag(r.transform) != tag) continue;
                if (r.GetComponent<RanGlowShell>() != null) continue;
                if (r.name.StartsWith(ShellName)) continue;
                // Names are matched ignoring case, and the first matching entry supplies the
                // fallback colour.
                foreach (var (want, col) in CostumeAuras)
                {
                    if (string.Equals(r.name, want, System.StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add((r, CostumeAuraColour(r, col)));
                        break;
                    }
                }
            }
            // With no named costume renderer, false lets Refresh continue with the weapon glow.
            if (found.Count == 0) return false;
            foreach (var (r, col) in found)
            {
                if (!(r is SkinnedMeshRenderer sk)) continue;
                if (IsBlueDragon(r)) RanCostumeLightning.Build(sk, col);
            }
            foreach (var (r, col) in found)
            {
                if (!(r is SkinnedMeshRenderer sk)) continue;
                if (IsPinkDragon(r)) RanCostumeSakura.Build(sk);
            }
            // Remote characters get the dragon effects only; trails stay self-only.
            if (RanCharEffectChain.ApplyOwner == RanFxLevel.Owner.Remote) return true;
            foreach (var (r, col) in found)
            {
                if (!(r is SkinnedMeshRenderer sk)) continue;
                RanCostumeTrail.Build(sk, col);
            }
            if (DebugLog)
                Debug.Log($"[glowshell] costume trail on {tag.Cps} '{tag.Label}' renderers {found.Count}");
            return true;
        }

        /// <summary>True when every authored material kind is a surface coat with no lights.</summary>
        static bool SpotCoatOnly(List<RanCharEffectManifest.Effect> effects)
        {
            // Empty or missing material records count as not coat-only. Any record of type 1
            // disqualifies the piece.
            var mat = effects.Find(e => e.Type == 8);
            if (mat == null) return false;
            var mats = mat.Mats();
            if (mats.Count == 0) return false;
            foreach (var m in mats)
                if (RanJson.I(m, "type", 0) == 1) return false;
            return true;
        }

        /// <summary>True when the piece's stem (or its CPS file name) belongs to one of the fashion
        /// weapon rows (table 900, rows 500-589).</summary>
        static bool IsFashionWeaponPiece(RanPieceTag tag)
        {
            // The set is filled on the first call only. Later calls read it without touching the
            // item table.
            if (fashionWeaponStems == null)
            {
                fashionWeaponStems = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                for (int code = 500; code < 590; code++)
                {
                    var item = RanItemTable.Get(900, code);
                    if (item == null || !item.IsFashionWeapon) continue;
                    for (int part = 0; part < 20; part++)   // WEAR_PARTPIECE_NUM
                    {
                        AddStem(item.WearingFile(part));
                        AddStem(item.WearingFileEx(part));
                    }
                }
            }
            // A match on either the stem or the CPS file name without its extension counts,
            // ignoring case.
            return (tag.Stem != null && fashionWeaponStems.Contains(tag.Stem)) ||
                   (tag.Cps != null && fashionWeaponStems.Contains(Path.GetFileNameWithoutExtension(tag.Cps)));
        }

        static void AddStem(string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            fashionWeaponStems.Add(Path.GetFileNameWithoutExtension(file));
        }

        static bool EnsureShader()
        {
            if (shader == null && !shaderMissing)
            {
                shader = Shader.Find("RAN/GlowShell");
                if (shader == null)
                {
                    shaderMissing = true;
                    Debug.LogWarning("[CharFX] RAN/GlowShell shader is not in this build - weapon glow halo skipped");
                }
            }
            return shader != null;
        }

        /// <summary>Renderers a weapon's texture shell should mirror (its prop/blade renderers).</summary>
        static List<Renderer> GlowTargets(RanPieceTag tag)
        {
            var targets = new List<Renderer>();
            foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (NearestTag(r.transform) != tag) continue;
                if (r.GetComponent<RanGlowShell>() != null) continue;
                if (r.name.StartsWith(ShellName) || r.transform.name.StartsWith("CharFX")) continue;
                targets.Add(r);
            }
            return targets;
        }

        /// <summary>Two widest-apart trace anchors: their span follows the weapon's long axis
        /// whatever the pose does to it. Returns no axis when fewer than two anchors resolve or
        /// they lie too close together.</summary>
        static (RanTracePoint a, RanTracePoint b) FarthestTraces(Dictionary<string, RanTracePoint> traces)
        {
            if (traces == null || traces.Count < 2) return default;
            var list = new List<(RanTracePoint t, Vector3 p)>();
            foreach (var t in traces.Values)
            {
                if (t != null && t.Evaluate(out var p, out _)) list.Add((t, p));
            }
            RanTracePoint best = null, other = null;
            float bestD = 0f;
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                {
                    float d = (list[i].p - list[j].p).sqrMagnitude;
                    if (d > bestD) { bestD = d; best = list[i].t; other = list[j].t; }
                }
            // bestD is a squared distance, so 0.25 means the two anchors must be more than 0.5
            // units apart. Otherwise default is returned and both ends are null.
            return bestD > 0.25f ? (best, other) : default;
        }

        /// <summary>True when the traced bone span runs ALONG the target mesh: the span must reach at
        /// least half the mesh's largest extent. A no-mesh target passes, since there is no geometry
        /// to check against.</summary>
        static bool AxisFitsMesh(List<Renderer> targets, RanTracePoint a, RanTracePoint b)
        {
            // If either anchor cannot be evaluated, the axis is kept rather than rejected.
            if (!a.Evaluate(out var pa, out _) || !b.Evaluate(out var pb, out _)) return true;
            foreach (var r in targets)
            {
                Transform rootT;
                Bounds lb;
                if (r is SkinnedMeshRenderer sk)
                {
                    rootT = sk.rootBone != null ? sk.rootBone : sk.transform;
                    lb = sk.localBounds;
                }
                else
                {
                    var mf0 = r.GetComponent<MeshFilter>();
                    if (mf0 == null || mf0.sharedMesh == null) continue;
                    rootT = r.transform;
                    lb = mf0.sharedMesh.bounds;
                }
                float m = Mathf.Max(lb.size.x, Mathf.Max(lb.size.y, lb.size.z));
                if (m < 0.001f) continue;
                var s = rootT.InverseTransformPoint(pa) - rootT.InverseTransformPoint(pb);
                // Only the first target with a usable mesh decides. The span is measured in that
                // target's local space, so a 2-unit mesh needs a span of at least 1 in mesh units,
                // whatever the world scale.
                return s.magnitude >= 0.5f * m;
            }
            return true;
        }

        static RanUnityClient.CharacterCreation.RanPieceTag NearestTag(Transform t)
        {
            return t != null ? t.GetComponentInParent<RanUnityClient.CharacterCreation.RanPieceTag>(true) : null;
        }

        static void Build(Renderer src, int layer, Texture glowTex, Color colour, Color tint,
                          RanTracePoint a, RanTracePoint b, Material fixedMat = null,
                          float auraWidth = 0f)
        {
            // One material per source slot keeps submesh i paired with material i.
            var srcMats = src.sharedMaterials;
            var mats = new Material[srcMats.Length];
            for (int i = 0; i < srcMats.Length; i++)
            {
                if (fixedMat != null)
                {
                    mats[i] = fixedMat;
                    continue;
                }
                var tex = glowTex;
                if (tex == null && srcMats[i] != null)
                    tex = srcMats[i].HasProperty("_BaseMap") ? srcMats[i].GetTexture("_BaseMap")
                                                             : srcMats[i].mainTexture;
                mats[i] = MaterialFor(tex, colour, tint, layer);
            }

            // Copying the source layer makes the shell pass the same camera culling mask as the
            // piece it outlines.
            var go = new GameObject(ShellName + layer) { layer = src.gameObject.layer };
            // worldPositionStays is false, so the shell sits at identity under the source and
            // inherits its transform.
            go.transform.SetParent(src.transform, false);

            Renderer rend;
            if (src is SkinnedMeshRenderer ssrc)
            {
                // Born skinned: the original's mesh, its bind poses and its localBounds; bone i of the
                // shell renderer is bone i of the source's bone array, so the shell deforms through the
                // exact skeleton that deforms the body.
                var s = go.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = ssrc.sharedMesh;
                // The source's bone array is shared, so the shell deforms with the same skeleton.
                s.bones = ssrc.bones;
                s.rootBone = ssrc.rootBone;
                s.localBounds = ssrc.localBounds;
                s.updateWhenOffscreen = ssrc.updateWhenOffscreen;
                s.quality = ssrc.quality;
                rend = s;
            }
            else
            {
                var srcMf = src.GetComponent<MeshFilter>();
                // A mesh renderer without a mesh cannot be mirrored, so the half-built object is
                // discarded.
                if (srcMf == null || srcMf.sharedMesh == null)
                {
                    Destroy(go);
                    return;
                }
                go.AddComponent<MeshFilter>().sharedMesh = srcMf.sharedMesh;
                rend = go.AddComponent<MeshRenderer>();
            }

            rend.sharedMaterials = mats;
            // The shell casts no shadow and ignores probes, so only the piece itself affects
            // lighting.
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = LightProbeUsage.Off;
            rend.reflectionProbeUsage = ReflectionProbeUsage.Off;

            var shell = go.AddComponent<RanGlowShell>();
            shell.source = src;
            shell.shell = rend;
            shell.axisA = a;
            shell.axisB = b;
            if (auraWidth > 0f && src is SkinnedMeshRenderer asrc)
            {
                shell.auraWidth = auraWidth;
                shell.auraBones = asrc.bones;
            }
            // Syncing at once stops the first frame from showing a shell for a hidden source.
            shell.Sync();
        }

        static Material MaterialFor(Texture tex, Color colour, Color tint, int layer)
        {
            var blend = colour * 0.5f + tint * 0.25f;
            // The cache key is the blended colour plus the layer, with floats in round-trip "R"
            // format so close but distinct colours never collide. Pairs of colour and tint that
            // blend to the same value share one material.
            string tk = blend.r.ToString("R") + "|" + blend.g.ToString("R") + "|" + blend.b.ToString("R") + "|" + blend.a.ToString("R") + "|" + layer;
            var texKey = tex != null ? tex : NoTexture;
            if (!materials.TryGetValue(texKey, out var byColour))
                materials[texKey] = byColour = new Dictionary<string, Material>();
            if (byColour.TryGetValue(tk, out var m) && m != null) return m;
            // Layer must index Layers (0 to 2). Layer 3 is only used together with fixedMat, which
            // returns before this is reached.
            var (w, d, f) = Layers[layer];
            m = new Material(shader) { name = $"GlowShell{layer}_{(tex != null ? tex.name : "white")}" };
            if (tex != null) m.SetTexture("_BaseMap", tex);
            // The d column scales the glow colour. Layer 0 at d = 1.35 turns colour 1.0 into 1.35,
            // and layer 2 at d = 0.42 into 0.42.
            m.SetColor("_GlowColor", new Color(colour.r * d, colour.g * d, colour.b * d, 1));
            m.SetColor("_Tint", tint);
            m.SetFloat("_TintMix", TintMix);
            m.SetFloat("_Width", w);
            m.SetFloat("_Falloff", f);
            byColour[tk] = m;
            return m;
        }

        /// <summary>
        /// Bundle hot-swap: drop every shell material that no live renderer references, plus its
        /// drained texture cache entry. Returns the count destroyed so the caller can log it.
        /// </summary>
        internal static int PurgeUnused(HashSet<Material> inUse)
        {
            int destroyed = 0;
            var deadTex = new List<Texture>();
            var dropKeys = new List<string>();
            foreach (var kv in materials)
            {
                dropKeys.Clear();
                foreach (var kv2 in kv.Value)
                    if (kv2.Value == null || !inUse.Contains(kv2.Value)) dropKeys.Add(kv2.Key);
                foreach (var key in dropKeys)
                {
                    var m = kv.Value[key];
                    if (m != null) { Object.Destroy(m); destroyed++; }
                    kv.Value.Remove(key);
                }
                // Entries that are emptied, or whose texture was destroyed, are queued. A
                // destroyed key still hashes by reference, so it can be removed.
                if (kv.Value.Count == 0 || kv.Key == null) deadTex.Add(kv.Key);
            }
            // Materials still in use under a dead texture are not destroyed. They only leave the
            // cache and live on in their renderers.
            foreach (var tex in deadTex)
            {
                if (materials.TryGetValue(tex, out var byC))
                    foreach (var m in byC.Values)
                        if (m != null && !inUse.Contains(m)) { Object.Destroy(m); destroyed++; }
                materials.Remove(tex);
            }
            return destroyed;
        }

        void LateUpdate()
        {
            try {
                Sync();
                // A clean frame resets the fault counter, so only consecutive faults can disable
                // the shell.
                frameFaults = 0;
            } catch (System.Exception e) {
                if (RanFrameFault.Note("RanGlowShell.LateUpdate", e, ref frameFaults, true)) enabled = false;
            }
        }
        int frameFaults;

        /// <summary>
        /// Aura shell: its width follows the largest sampled bone scale relative to the peak seen so
        /// far, and the shell hides while that ratio is near zero.
        /// </summary>
        void SyncAura()
        {
            float scale = 0f;
            if (auraBones != null)
                for (int i = 0; i < auraBones.Length; i += Mathf.Max(1, auraBones.Length / 6))
                    if (auraBones[i] != null) scale = Mathf.Max(scale, auraBones[i].lossyScale.x);
            // The peak only ever grows, so the width is relative to the largest scale seen. At a
            // peak of 1 and a current scale of 0.5, the width halves.
            if (scale > auraPeak) auraPeak = scale;
            float phase = auraPeak > 0.000001f ? Mathf.Clamp01(scale / auraPeak) : 0f;
            // Below 5% of the peak, the shell hides instead of drawing a near-zero width.
            bool show = phase > 0.05f;
            if (shell.enabled != show) shell.enabled = show;
            if (!show) return;
            if (block == null) block = new MaterialPropertyBlock();
            block.SetFloat(WidthId, auraWidth * phase);
            shell.SetPropertyBlock(block);
        }
        static readonly int WidthId = Shader.PropertyToID("_Width");
        static readonly Color FashionGold = new Color(1f, 0.8f, 0.3f, 1f);

        void Sync()
        {
            // A destroyed source takes its shell with it.
            if (source == null) { Destroy(gameObject); return; }
            // The shell mirrors the source's visibility every frame, including forceRenderingOff.
            bool show = source.enabled && !source.forceRenderingOff;
            if (show && auraWidth > 0f)
            {
                SyncAura();
                return;
            }
            if (shell.enabled != show) shell.enabled = show;
            if (!show || axisA == null || axisB == null) return;
            if (!axisA.Evaluate(out var a, out _) || !axisB.Evaluate(out var b, out _)) return;
            var dir = b - a;
            // Near-coincident anchors would give a degenerate direction, so the previous block is
            // left in place.
            if (dir.sqrMagnitude < 0.000001f) return;
            dir.Normalize();
            // Pivot at the WEAPON's own center, not at the watched bone: the trace joint may sit far
            // outside this weapon, which would pull the gradient toward that distant point.
            if (block == null) block = new MaterialPropertyBlock();
            // The bounds centre is in world space, matching the world positions used for the axis
            // direction.
            var ctr = source.bounds.center;
            block.SetVector(AxisOriginId, new Vector4(ctr.x, ctr.y, ctr.z, 0f));
            block.SetVector(AxisDirId, new Vector4(dir.x, dir.y, dir.z, 1f));
            shell.SetPropertyBlock(block);
        }
    }
}
