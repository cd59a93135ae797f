/*
 * Swaps the materials of every renderer under a character piece, inactive ones included, for
 * RAN/CharacterPiece replicas. Each replica keeps the stock base map, colour, clip, cull and blend
 * state, and the component then drives the surface effects of a manifest effect chain on those
 * replicas. Attach is the entry point: it carries the stock-material table over from any earlier
 * component, adds a new one and calls Build. Build creates the slots and gate, runs each chain
 * entry's setup once in chain order, and writes a zero-delta frame. Update, throttled by
 * RanPieceGate, then advances the timed effects: grade coat, UV scroll, texture pulse, alpha fade,
 * shock flash and normal-map glow. OnDestroy writes the stock arrays back where the replicas are
 * still in place, and frees the replicas and any baked overlay textures; static helpers map item
 * grades to tier colours.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Character surface-effect compositor: clones each renderer's materials onto
    /// RAN/CharacterPiece shader instances and drives the effect chain per piece.
    /// The material system lives in RanVisualMaterialPiece.
    /// </summary>
    public sealed class RanPieceEffect : MonoBehaviour
    {
        /// <summary>
        /// Highest grade tier. Attach and SetLevel cap incoming levels with Mathf.Min, so 20
        /// becomes 11. Zero or negative levels pass through unchanged, and UpdateLevel treats them
        /// as having no grade and clears the coat.
        /// </summary>
        const int LevelLimit = 11;

        // chain effect types handled by this component
        const int FxShock = 4, FxLevel = 8, FxAlpha = 10, FxNeon = 11, FxNoAlpha = 13, FxReflection2 = 14,
                  FxAmbient = 15, FxMultiTex = 17, FxSpecular2 = 19, FxTexDiff = 21, FxUserColour = 25,
                  FxNormalMap = 26, FxOverlay = 29, FxMaterial = 31, FxNone = 34;

        /// <summary>
        /// One replica per renderer material slot. Index is the position inside that renderer's
        /// material array. ChainIndex is a running count across all renderers in
        /// GetComponentsInChildren order, and it is the key for per-material records, piece masks
        /// and overlay list entries.
        /// </summary>
        private sealed class Slot
        {
            public Renderer Renderer;
            public int Index;
            public int ChainIndex;
            /// <summary>
            /// The RAN/CharacterPiece replica that Build creates and OnDestroy destroys; every
            /// setup and update method writes its shader properties here.
            /// </summary>
            public Material Material;
            /// <summary>
            /// Set only by SetupLevel, and only after a level mask has been bound; UpdateLevel
            /// skips slots where this is false.
            /// </summary>
            public bool LevelCoated;
        }

        /// <summary>
        /// One grade tier's colour set. UpdateLevel scales Ambient by Base plus Dynamic times a
        /// 0..1 triangle wave, and each Use flag turns its level property on or off. Because Tier
        /// is a struct, the rainbow substitution in UpdateLevel edits a local copy and leaves the
        /// Tiers table unchanged.
        /// </summary>
        private struct Tier
        {
            public Color Ambient;
            /// <summary>
            /// Worked example, tier 1 (Base 0.6, Dynamic 0.6): intensity runs from 0.6 to 1.2. The
            /// ambient red channel 120/255 ≈ 0.47 therefore peaks near 0.56, while the blue channel
            /// 1.0 is capped at 1.
            /// </summary>
            public float Base;
            public float Dynamic;
            public bool AmbientUse;
            public bool SpecularUse;
            public Color Reflect;
            public bool ReflectUse;
            public Color Flow;
            public bool FlowUse;
            public Color Glow;
            public bool GlowUse;
            /// <summary>
            /// Only the last entry of the table sets this. Its stored white colours are then
            /// replaced each frame by RainbowNow in UpdateLevel, and GradeTextColor returns the
            /// rainbow hue instead of the ambient.
            /// </summary>
            public bool RainbowUse;
        }

        /// <summary>grade tiers 1..LevelLimit (index 0 unused)</summary>
        static readonly Tier[] Tiers =
        {
            default(Tier),
            new Tier { AmbientUse = true, Ambient = C(120, 190, 255), Base = 0.6f, Dynamic = 0.6f, SpecularUse = true,
                ReflectUse = true, Reflect = C(120, 190, 255), FlowUse = true, Flow = C(120, 190, 255), GlowUse = true, Glow = C(140, 200, 255, 120) },
            new Tier { AmbientUse = true, Ambient = C(80, 170, 255), Base = 0.7f, Dynamic = 0.7f, SpecularUse = true,
                ReflectUse = true, Reflect = C(60, 160, 255), FlowUse = true, Flow = C(60, 160, 255), GlowUse = true, Glow = C(110, 185, 255, 150) },
            new Tier { AmbientUse = true, Ambient = C(255, 235, 80), Base = 0.7f, Dynamic = 0.8f,
                ReflectUse = true, Reflect = C(255, 225, 0), FlowUse = true, Flow = C(255, 225, 0), GlowUse = true, Glow = C(255, 240, 120, 160) },
            new Tier { AmbientUse = true, Ambient = C(255, 150, 40), Base = 0.7f, Dynamic = 0.8f,
                ReflectUse = true, Reflect = C(255, 120, 0), FlowUse = true, Flow = C(255, 120, 0), GlowUse = true, Glow = C(255, 165, 80, 170) },
            new Tier { AmbientUse = true, Ambient = C(255, 200, 50), Base = 0.8f, Dynamic = 0.9f,
                ReflectUse = true, Reflect = C(255, 185, 0), FlowUse = true, Flow = C(255, 185, 0), GlowUse = true, Glow = C(255, 215, 100, 190) },
            new Tier { AmbientUse = true, Ambient = C(50, 110, 255), Base = 0.8f, Dynamic = 1f,
                ReflectUse = true, Reflect = C(0, 90, 255), FlowUse = true, Flow = C(0, 90, 255), GlowUse = true, Glow = C(110, 160, 255, 200) },
            new Tier { AmbientUse = true, Ambient = C(185, 70, 250), Base = 0.8f, Dynamic = 1f,
                ReflectUse = true, Reflect = C(165, 0, 235), FlowUse = true, Flow = C(165, 0, 235), GlowUse = true, Glow = C(210, 130, 255, 200) },
            new Tier { AmbientUse = true, Ambient = C(160, 245, 40), Base = 0.8f, Dynamic = 1f,
                ReflectUse = true, Reflect = C(130, 235, 0), FlowUse = true, Flow = C(130, 235, 0), GlowUse = true, Glow = C(190, 250, 110, 200) },
            new Tier { AmbientUse = true, Ambient = C(245, 45, 45), Base = 0.8f, Dynamic = 1f,
                ReflectUse = true, Reflect = C(230, 0, 0), FlowUse = true, Flow = C(230, 0, 0), GlowUse = true, Glow = C(255, 110, 110, 200) },
            new Tier { AmbientUse = true, Ambient = C(255, 105, 190), Base = 0.8f, Dynamic = 1f,
                ReflectUse = true, Reflect = C(255, 60, 170), FlowUse = true, Flow = C(255, 60, 170), GlowUse = true, Glow = C(255, 160, 215, 210) },
            new Tier { RainbowUse = true, AmbientUse = true, Ambient = C(255, 255, 255), Base = 0.9f, Dynamic = 1.2f,
                ReflectUse = true, Reflect = C(255, 255, 255), FlowUse = true, Flow = C(255, 255, 255), GlowUse = true, Glow = C(255, 255, 255, 240) },
        };

        /// <summary>Optional lookup for wide coat masks by name; falls back to the manifest.</summary>
        public static Func<string, Texture> WideMaskResolver;

        /// <summary>
        /// Shared by all instances. Build looks it up again whenever it is still null, and stops
        /// early while the shader cannot be found.
        /// </summary>
        private static Shader pieceShader;

        /// <summary>
        /// Rebuilt by Build in renderer-then-material order. texDiffPower is indexed in this same
        /// order, so it only matches the slots list it was built from.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// For each renderer, the stock material array that OnDestroy restores. Attach passes this
        /// same dictionary to the next component, so a rebuild copies its look from stock materials
        /// rather than from replicas.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Built at the end of Build from the distinct slot renderers. Each frame, Update asks it
        /// whether to skip and which delta to pass to UpdateFrame.
        /// </summary>
        private RanPieceGate gate;

        /// <summary>Optional explicit originals from a prior chain - rebuilds would
        /// otherwise see their own replicas and lose the base colour.</summary>
        private Dictionary<Renderer, Material[]> inheritedOriginals;

        /// <summary>
        /// Manifest entry for this piece. SetupLevel reads its Masks by chain index when the
        /// material system is on. Attach supplies an entry with an empty mask list when none is
        /// given.
        /// </summary>
        private RanCharEffectManifest.Piece piece;
        /// <summary>
        /// True when the chain holds a MATERIAL entry. It sets replica _EffectMode to 1, makes
        /// SetupShock return early, changes where SetupLevel finds masks, and forces texture-pulse
        /// power to 1.
        /// </summary>
        private bool materialSystem;
        /// <summary>
        /// Current grade tier, already capped at LevelLimit; UpdateLevel reads it every processed
        /// frame.
        /// </summary>
        private int level;
        /// <summary>
        /// Owner colours. SetupUserColor treats pure black as unset and uses the effect colour
        /// instead. SetupOverlay paints both colours onto the selected overlay slot.
        /// </summary>
        private Color hairColor = Color.black;
        private Color subColor = Color.black;
        /// <summary>
        /// Copies of the current level ambient and flow colours, with alpha forced to 1. They are
        /// refreshed on every in-range UpdateLevel call and keep their last value while the level
        /// is out of range.
        /// </summary>
        public Color VmLevelColor     { get; private set; } = Color.white;
        public Color VmLevelFlowColor { get; private set; } = Color.white;
        /// <summary>true when the owner's colour packet seeded the colours</summary>
        private bool userColourSet = true;
        private bool restored;

        // ---- Level/grade ---------------------------------------------------
        private RanCharEffectManifest.Effect levelEffect;
        /// <summary>
        /// Triangle-wave value from 0 to 1, derived from levelClock; it scales the ambient pulse.
        /// </summary>
        private float levelTime;
        private float levelClock;            // triangle-wave accumulator 0..2
        /// <summary>
        /// Flow scroll accumulator. It grows by (0.6, 0.9) per second without wrapping and is
        /// scaled by 0.05 into the flow offset, so after 10 s the offset is (0.3, 0.45).
        /// </summary>
        private Vector2 levelSum;
        /// <summary>
        /// Textures loaded once by SetupLevel. They are bound to the flow and reflection slots of
        /// each coated material.
        /// </summary>
        private Texture flowTex;
        private Texture rainTex;
        /// <summary>
        /// Level last written to the materials. Starting at -1 makes the first UpdateLevel call
        /// write the per-tier static values. The value 0 records that the out-of-range clear has
        /// already been done, so it is not repeated.
        /// </summary>
        private int levelApplied = -1;

        // ---- Multitexture --------------------------------------------------
        private RanCharEffectManifest.Effect multiEffect;
        /// <summary>
        /// The multiSum fields hold accumulated UV offsets for the two layers. multiTex01/02 hold
        /// the per-second scroll speeds read by SetupMulti.
        /// </summary>
        private Vector2 multiSum1, multiSum2, multiTex01, multiTex02;
        /// <summary>
        /// Per-layer UV scale. SetupMulti replaces a zero vector with one so that a missing value
        /// does not shrink the layer to a single texel.
        /// </summary>
        private Vector2 multiUv01 = Vector2.one, multiUv02 = Vector2.one;
        /// <summary>
        /// ST vectors last written, so UpdateMulti can skip frames where nothing changed.
        /// </summary>
        private Vector4 multiLastSt1, multiLastSt2;

        // ---- TexDiff -------------------------------------------------------
        private RanCharEffectManifest.Effect texDiffEffect;
        /// <summary>
        /// texDiffTime is the pulse phase in radians, brought back into -π..π at each wrap.
        /// texDiffSpeed is the manifest speed, and texDiffIntensity is the 1, 2 or 4 multiplier
        /// derived from the intensity setting.
        /// </summary>
        private float texDiffTime, texDiffSpeed, texDiffIntensity;
        /// <summary>
        /// Random speed multiplier between 1 and 6, re-rolled at each turning point; it stays at 1
        /// until the first turn.
        /// </summary>
        private float texDiffRandSpeed = 1f;
        /// <summary>
        /// texDiffUp records which turning point comes next. texDiffAnimated comes from flag bit 8;
        /// without it the pulse is applied once as a static value.
        /// </summary>
        private bool texDiffUp = true, texDiffAnimated;
        /// <summary>
        /// Power for each slot, in slots order; -1 marks a slot the texture pulse does not touch.
        /// </summary>
        private float[] texDiffPower;

        // ---- Colour/Alpha --------------------------------------------------
        private RanCharEffectManifest.Effect alphaEffect;
        /// <summary>
        /// Seconds since setup, capped at wait + play so the fade holds its end value.
        /// </summary>
        private float alphaTimeSum;

        // ---- Chain ---------------------------------------------------------
        private List<RanCharEffectManifest.Effect> effects;

        // Shader property ids
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap"), BaseColorId = Shader.PropertyToID("_BaseColor"),
                   CutoffId = Shader.PropertyToID("_Cutoff"), AlphaClipId = Shader.PropertyToID("_AlphaClip"),
                   CullId = Shader.PropertyToID("_Cull"), AlphaId = Shader.PropertyToID("_Alpha");
        /// <summary>
        /// Property ids are resolved once when the class is initialised, so the per-frame Set calls
        /// pass integers instead of names.
        /// </summary>
        static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend"), DstBlendId = Shader.PropertyToID("_DstBlend"),
                   ZWriteId = Shader.PropertyToID("_ZWrite"), EffectModeId = Shader.PropertyToID("_EffectMode"),
                   Mask2Id = Shader.PropertyToID("_Mask2"), EffMatColorId = Shader.PropertyToID("_EffMatColor"),
                   MaskEnableId = Shader.PropertyToID("_MaskEnable");
        /// <summary>
        /// Level coat properties: SetupLevel writes the masks and textures, and UpdateLevel writes
        /// the colours and flow offset.
        /// </summary>
        static readonly int LevelColorId = Shader.PropertyToID("_LevelColor"), LevelBlendWId = Shader.PropertyToID("_LevelBlendW"),
                   LevelMaskLumId = Shader.PropertyToID("_LevelMaskLum"), LevelCoatSoftId = Shader.PropertyToID("_LevelCoatSoft"),
                   LevelSpecId = Shader.PropertyToID("_LevelSpec"), LevelReflectId = Shader.PropertyToID("_LevelReflect"),
                   LevelReflectPowerId = Shader.PropertyToID("_LevelReflectPower"), LevelReflectTexId = Shader.PropertyToID("_LevelReflectTex"),
                   LevelFlowTexId = Shader.PropertyToID("_LevelFlowTex"), LevelFlowColorId = Shader.PropertyToID("_LevelFlowColor"),
                   LevelFlowOffsetId = Shader.PropertyToID("_LevelFlowOffset"), LevelGlowId = Shader.PropertyToID("_LevelGlow");
        /// <summary>
        /// Written once by SetupSpecular2 and SetupReflection2; _CubeMap is also bound by
        /// SetupLevel.
        /// </summary>
        static readonly int Spec2Id = Shader.PropertyToID("_Spec2"), Spec2ParamsId = Shader.PropertyToID("_Spec2Params"),
                   Spec2MaskId = Shader.PropertyToID("_Spec2Mask"), Refl2Id = Shader.PropertyToID("_Refl2"),
                   Refl2ParamsId = Shader.PropertyToID("_Refl2Params"), Refl2TexId = Shader.PropertyToID("_Refl2Tex"),
                   Refl2MaskId = Shader.PropertyToID("_Refl2Mask"), CubeMapId = Shader.PropertyToID("_CubeMap");
        /// <summary>
        /// SetupMulti writes the textures, params and diffuse colours once; UpdateMulti writes the
        /// two ST vectors whenever they change.
        /// </summary>
        static readonly int MultiTex1Id = Shader.PropertyToID("_MultiTex1"), MultiTex2Id = Shader.PropertyToID("_MultiTex2"),
                   MultiMapId = Shader.PropertyToID("_MultiMap"), MultiParamsId = Shader.PropertyToID("_MultiParams"),
                   MultiDiffuse1Id = Shader.PropertyToID("_MultiDiffuse1"), MultiDiffuse2Id = Shader.PropertyToID("_MultiDiffuse2"),
                   MultiST1Id = Shader.PropertyToID("_MultiST1"), MultiST2Id = Shader.PropertyToID("_MultiST2");
        static readonly int TexUpDownId = Shader.PropertyToID("_TexUpDown"), TexDiffColorId = Shader.PropertyToID("_TexDiffColor"),
                   AmbientMulId = Shader.PropertyToID("_AmbientMul");
        static readonly int NeonTexId = Shader.PropertyToID("_NeonTex"), NeonColorId = Shader.PropertyToID("_NeonColor"),
                   NeonUseBaseId = Shader.PropertyToID("_NeonUseBase");
        static readonly int UserColorId = Shader.PropertyToID("_UserColor"), UserMaskId = Shader.PropertyToID("_UserMask"),
                   OverlayMaskId = Shader.PropertyToID("_OverlayMask"), OverlayColor1Id = Shader.PropertyToID("_OverlayColor1"),
                   OverlayColor2Id = Shader.PropertyToID("_OverlayColor2");
        /// <summary>
        /// After SetupNormalMap, only _NmParams changes, and only its z component from
        /// UpdateNormalMap.
        /// </summary>
        static readonly int NmEnableId = Shader.PropertyToID("_NmEnable"), NmNormalId = Shader.PropertyToID("_NmNormal"),
                   NmSpecTexId = Shader.PropertyToID("_NmSpecTex"), NmGlossTexId = Shader.PropertyToID("_NmGlossTex"),
                   NmGlowTexId = Shader.PropertyToID("_NmGlowTex"), NmFlagsId = Shader.PropertyToID("_NmFlags"),
                   NmAmbientId = Shader.PropertyToID("_NmAmbient"), NmDiffuseId = Shader.PropertyToID("_NmDiffuse"),
                   NmSpecularId = Shader.PropertyToID("_NmSpecular"), NmParamsId = Shader.PropertyToID("_NmParams");
        static readonly int ShockColorId = Shader.PropertyToID("_ShockColor"), ShockDirId = Shader.PropertyToID("_ShockDir");

        // ---- build --------------------------------------------------------

        static Color C(int r, int g, int b, int a = 255) { return new Color(r / 255f, g / 255f, b / 255f, a / 255f); }

        /// <summary>shared rainbow hue, one full cycle per RainbowPeriod seconds</summary>
        const float RainbowPeriod = 6f;
        /// <summary>
        /// Uses unscaled time, so slowing or pausing game time does not freeze the hue. With the 6
        /// s period, at t = 3 s the hue is 0.5. An offset of 0.5 moves to the opposite side of the
        /// wheel, and Repeat keeps the sum within 0..1.
        /// </summary>
        public static Color RainbowNow(float offset = 0f)
        {
            float hue = Mathf.Repeat(Time.unscaledTime / RainbowPeriod + offset, 1f);
            return Color.HSVToRGB(hue, 0.85f, 1f);
        }

        /// <summary>true when the grade maps to a tier that pulses the rainbow</summary>
        public static bool IsRainbowGrade(int grade)
        {
            // Grades above the table are clamped to the top tier. Grade 15 maps to 11, so every
            // grade from 15 upward reports a rainbow.
            if (grade <= 0) return false;
            int le = Mathf.Clamp(GradeEffectLevel(grade), 1, Tiers.Length - 1);
            return Tiers[le].RainbowUse;
        }

        /// <summary>text colour for a grade (emblem name / health line): the tier
        /// ambient, or the per-frame rainbow hue on a rainbow tier</summary>
        public static Color? GradeTextColor(int grade)
        {
            if (grade <= 0) return null;
            // Same mapping and clamp as IsRainbowGrade, so both methods agree on which tier a
            // grade uses.
            int le = Mathf.Clamp(GradeEffectLevel(grade), 1, Tiers.Length - 1);
            if (Tiers[le].RainbowUse) return RainbowNow();
            Color a = Tiers[le].Ambient;
            // lift a tier colour that is too dark to read as text - keeps hue,
            // raises brightness only when needed
            float bright = Mathf.Max(a.r, Mathf.Max(a.g, a.b));
            // Example: a colour (0.2, 0.3, 0.46) has brightest channel 0.46, giving lift 2, so it
            // becomes (0.4, 0.6, 0.92). Near-black colours at or below 0.001 are left as they are,
            // and colours already at 0.92 or above are not changed.
            if (bright > 0.001f && bright < 0.92f)
            {
                float lift = 0.92f / bright;
                a = new Color(Mathf.Min(1f, a.r * lift), Mathf.Min(1f, a.g * lift), Mathf.Min(1f, a.b * lift), 1f);
            }
            a.a = 1f;
            return a;
        }

        /// <summary>
        /// Worked values: grades 1-2 give tier 1, 3-4 tier 2, 9 gives 5, 10 gives 6 and 15 gives
        /// 11. Nothing here caps the result; IsRainbowGrade and GradeTextColor clamp it themselves.
        /// </summary>
        public static int GradeEffectLevel(int grade)
        {
            if (grade <= 0) return 0;
            // 1..9 upgrade one tier per two grade numbers; above that one per grade
            return grade <= 9 ? 1 + (grade - 1) / 2 : grade - 4;   // 10,11 -> 6,7
        }

        /// <summary>
        /// Static counters with internal setters; nothing in this class changes them.
        /// </summary>
        public static int ActiveUpdates { get; internal set; }
        public static int SkippedUpdates { get; internal set; }

        /// <summary>effect types that drive the RAN/CharacterPiece material</summary>
        public static bool IsSurfaceEffect(int type)
        {
            // Lists every Fx constant declared in this class, so any other type number returns
            // false. Attach uses this to decide whether a chain needs the component at all, and
            // SetupNone uses it to decide whether NONE hides the piece.
            switch (type)
            {
                case FxShock:
                case FxLevel:
                case FxAlpha:
                case FxNeon:
                case FxNoAlpha:
                case FxReflection2:
                case FxAmbient:
                case FxMultiTex:
                case FxSpecular2:
                case FxTexDiff:
                case FxUserColour:
                case FxNormalMap:
                case FxOverlay:
                case FxMaterial:
                case FxNone:
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Attach (or refresh) per-piece surface effects on an instantiated
        /// piece.</summary>
        public static RanPieceEffect Attach(GameObject pieceObject, RanCharEffectManifest.Piece entry,
            List<RanCharEffectManifest.Effect> effects, int cpsLevel, Color hairColor, Color subColor,
            bool userColourSet = true, bool plainLight = false)
        {
            // With a null object or chain, nothing happens: an existing component is neither
            // replaced nor removed.
            if (pieceObject == null || effects == null)
            {
                return null;
            }

            // adds nothing over the stock shader
            bool surface = false;
            // One surface-type entry is enough. A chain with none, and plainLight off, removes any
            // existing component; its OnDestroy then restores the stock materials.
            foreach (RanCharEffectManifest.Effect e in effects)
                if (IsSurfaceEffect(e.Type)) { surface = true; break; }
            if (!surface && !plainLight)
            {
                Detach(pieceObject);
                return null;
            }

            // carry the ORIGINAL materials across a chain rebuild: otherwise the new
            // component clones the previous component's runtime replica
            RanPieceEffect existing = pieceObject.GetComponent<RanPieceEffect>();
            // The old component's dictionary is reused, not copied. Destroy is deferred until
            // after the current frame's update, so the old OnDestroy runs after the new Build has
            // installed fresh replicas. Its stillOurs check then finds none of its own materials
            // and leaves the new arrays alone.
            Dictionary<Renderer, Material[]> inherited = existing != null ? existing.originals : null;
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing);
            }

            RanPieceEffect component = pieceObject.AddComponent<RanPieceEffect>();
            component.inheritedOriginals = inherited;
            // Without a manifest entry, a piece with an empty mask list is used, so SetupLevel
            // finds no piece masks and falls back to records or base maps.
            component.piece = entry ?? new RanCharEffectManifest.Piece { Version = 272, Masks = Array.Empty<string>() };
            component.effects = effects;
            component.materialSystem = false;
            foreach (RanCharEffectManifest.Effect e in effects)
            {
                if (e.Type == FxMaterial) { component.materialSystem = true; break; }
            }
            // clamp to the top tier
            component.level = Mathf.Min(cpsLevel, LevelLimit);
            component.hairColor = hairColor;
            component.subColor = subColor;
            component.userColourSet = userColourSet;
            // Every field above must be set before this call, because Build runs each setup
            // immediately and reads the chain, flags, level and colours.
            component.Build();
            return component;
        }

        /// <summary>number of level passes (ambient, flow) driven for this piece</summary>
        public int VmPassIndex { get; private set; }

        /// <summary>Runtime level change; the level cycle picks it up next frame.</summary>
        public void SetLevel(int cpsLevel)
        {
            // Only the field changes. UpdateLevel compares it with levelApplied on the next
            // processed frame and rewrites the static tier values then; a level above 11 is stored
            // as 11.
            level = Mathf.Min(cpsLevel, LevelLimit);
        }

        /// <summary>
        /// Runs once per component, from Attach. After creating the slots and gate, it runs each
        /// chain entry's setup in chain order, so an entry later in the chain overwrites properties
        /// set by an earlier one (for example an ALPHA after a NONE).
        /// </summary>
        private void Build()
        {
            if (pieceShader == null)
            {
                pieceShader = Shader.Find("RAN/CharacterPiece");
            }

            // Without the shader no replicas are made: slots stay empty, the renderers keep their
            // materials, and gate stays null until Update creates one.
            if (pieceShader == null)
            {
                Debug.LogWarning("[CharFX] RAN/CharacterPiece shader is missing (Resources/Shaders).");
                return;
            }

            // pick the keyword set covering the whole chain (one replica serves it all)
            bool hasAura = false, hasAuraGloss = false, hasUv = false, hasNm = false;
            // The keyword set is chosen by priority: NORMALMAP beats SPECULAR2/REFLECTION2, which
            // beat LEVEL/MULTITEX. A chain of LEVEL and SPECULAR2 therefore gets _FXSET_SPEC, and
            // a chain of only AMBIENT gets no set keyword.
            foreach (RanCharEffectManifest.Effect e in effects)
            {
                switch (e.Type)
                {
                    case FxLevel: hasAura = true; break;
                    case FxSpecular2: case FxReflection2: hasAuraGloss = true; break;
                    case FxMultiTex: hasUv = true; break;
                    case FxNormalMap: hasNm = true; break;
                }
            }
            string fxSet = hasNm ? "_FXSET_NM" : hasAuraGloss ? "_FXSET_SPEC"
                : ((hasAura || hasUv) ? "_FXSET_LEVEL" : null);
            // Only a chain that mixes MULTITEX with NORMALMAP or SPECULAR2/REFLECTION2 warns here;
            // SetupMulti still runs and writes its properties on the replicas.
            if ((hasNm || hasAuraGloss) && hasUv)
                Debug.LogWarning("[CharFX] " + name + ": chain mixes MULTITEX with " + (hasNm ? "NORMALMAP" : "SPECULAR2/REFLECTION2") + " - " +
                    "no compiled set carries both; MULTITEX is dropped for this piece.");

            slots.Clear();
            int chainCounter = 0;

            // Passing true includes inactive children, so hidden renderers also get replicas and
            // take up chain indices.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                Material[] original = renderer.sharedMaterials;
                // The restore table is inherited, and the look copied below comes from it, so a
                // rebuild starts from the stock materials, not the previous component's replicas.
                // A renderer missing from the inherited table records a copy of its current array.
                originals[renderer] = inheritedOriginals != null && inheritedOriginals.TryGetValue(renderer, out Material[] orig)
                    ? orig : (Material[])original.Clone();
                // If the inherited table already holds this renderer, its stock array is reused;
                // only otherwise is the renderer's current array recorded.
                Material[] stock = originals[renderer];

                Material[] replicas = new Material[original.Length];

                for (int index = 0; index < original.Length; index++)
                {
                    // If the current array is longer than the recorded stock array, the extra
                    // positions copy from the current materials.
                    Material source = index < stock.Length ? stock[index] : original[index];
                    Material replica = new Material(pieceShader) { name = (source != null ? source.name : "piece") + " (fx)" };

                    if (source != null)
                    {
                        // carry the stock look
                        if (source.HasProperty(BaseMapId))
                        {
                            replica.SetTexture(BaseMapId, source.GetTexture(BaseMapId));
                        }

                        if (source.HasProperty(BaseColorId))
                        {
                            replica.SetColor(BaseColorId, source.GetColor(BaseColorId));
                        }

                        if (source.HasProperty(CutoffId))
                        {
                            replica.SetFloat(CutoffId, source.GetFloat(CutoffId));
                        }

                        // carry the clip state: the keyword, or the stored float on a
                        // source that is itself a RAN/CharacterPiece material
                        bool srcClip = source.IsKeywordEnabled("_ALPHATEST_ON") ||
                            (source.HasProperty(AlphaClipId) && source.GetFloat(AlphaClipId) > 0.5f &&
                             source.shader != null && source.shader.name == "RAN/CharacterPiece");
                        replica.SetFloat(AlphaClipId, srcClip ? 1f : 0f);

                        if (source.HasProperty(CullId))
                        {
                            replica.SetFloat(CullId, source.GetFloat(CullId));
                        }

                        // keep the blend state of transparent sources
                        if (source.HasProperty("_Surface") && source.GetFloat("_Surface") > 0.5f)
                        {
                            replica.SetFloat(SrcBlendId, source.GetFloat(SrcBlendId));
                            replica.SetFloat(DstBlendId, source.GetFloat(DstBlendId));
                            replica.SetFloat(ZWriteId, source.HasProperty(ZWriteId) ? source.GetFloat(ZWriteId) : 1f);
                        }

                        // Sorting follows the stock material until the ALPHA, NOALPHA or NONE
                        // setup assigns its own queue.
                        replica.renderQueue = source.renderQueue;
                    }

                    replica.SetFloat(EffectModeId, materialSystem ? 1f : 0f);
                    // All three set keywords are cleared first, so each replica ends up with at
                    // most the one chosen above.
                    replica.DisableKeyword("_FXSET_LEVEL");
                    replica.DisableKeyword("_FXSET_SPEC");
                    replica.DisableKeyword("_FXSET_NM");
                    if (fxSet != null) replica.EnableKeyword(fxSet);
                    replicas[index] = replica;
                    // chainCounter keeps counting across renderers, so the second renderer's first
                    // material follows the last material of the first.
                    slots.Add(new Slot { Renderer = renderer, Index = index, ChainIndex = chainCounter++, Material = replica });
                }

                // A new array is assigned, so the renderer now holds only replicas, while
                // originals still holds the stock array to restore.
                renderer.sharedMaterials = replicas;
            }

            // Only renderers that received at least one slot go to the gate, each once.
            List<Renderer> pieceRenderers = new List<Renderer>();
            foreach (Slot each in slots)
            {
                if (each.Renderer != null && !pieceRenderers.Contains(each.Renderer)) pieceRenderers.Add(each.Renderer);
            }
            gate = new RanPieceGate(transform, pieceRenderers.ToArray());

            foreach (RanCharEffectManifest.Effect each in effects)
            {
                ApplyStatic(each);
            }

            // A zero delta leaves all timers where they are, but writes the level colours, UV
            // transforms, pulse and alpha values once so they exist before the first Update.
            UpdateFrame(0f);
        }

        /// <summary>
        /// Safe with a null object or one without the component. Destroy is deferred, so replicas
        /// stay visible until the end of the frame, when OnDestroy restores the stock arrays.
        /// </summary>
        public static void Detach(GameObject pieceObject)
        {
            RanPieceEffect existing = pieceObject != null ? pieceObject.GetComponent<RanPieceEffect>() : null;
            if (existing != null)
            {
                UnityEngine.Object.Destroy(existing);
            }
        }

        /// <summary>
        /// Render textures made by BakeOverlay. This component owns them and releases them in
        /// OnDestroy.
        /// </summary>
        private readonly List<RenderTexture> bakedOverlays = new List<RenderTexture>();

        private void OnDestroy()
        {
            // release before destroying the baked render textures
            foreach (RenderTexture rt in bakedOverlays) if (rt != null) rt.Release();
            foreach (RenderTexture rt in bakedOverlays) if (rt != null) Destroy(rt);
            bakedOverlays.Clear();
            foreach (KeyValuePair<Renderer, Material[]> pair in originals)
            {
                Renderer renderer = pair.Key;

                if (renderer == null)
                {
                    continue;
                }

                // The stock array is written back only when at least one slot's replica is still
                // at its index. After a rebuild, the new component has replaced every position, so
                // no slot matches and the new replicas are kept.
                Material[] current = renderer.sharedMaterials;
                bool stillOurs = false;
                foreach (Slot each in slots)
                {
                    if (each.Renderer == renderer && each.Index < current.Length && current[each.Index] == each.Material)
                    {
                        stillOurs = true;
                        break;
                    }
                }

                // the array may have been swapped since build - never write stale
                // slots back over it
                if (stillOurs)
                    renderer.sharedMaterials = pair.Value;
            }

            // Replicas are destroyed whether or not the stock array was written back.
            foreach (Slot each in slots)
            {
                if (each.Material != null)
                {
                    Destroy(each.Material);
                }
            }
        }

        /// <summary>Whether a chain entry's per-material record applies it to this material.</summary>
        private bool EffectUsesMaterial(RanCharEffectManifest.Effect e, int chainIndex, out Dictionary<string, object> mat)
        {
            // With no per-material records, every slot applies and mat is null. A chain index past
            // the end reuses the last record: with three records, index 5 uses the third. Flag bit
            // 12 accepts the slot whatever its record type; otherwise only records of type 1
            // apply.
            var mats = e.Mats();
            mat = null;
            if (mats.Count == 0) return true; // no per-material record: everything
            mat = chainIndex < mats.Count ? mats[chainIndex] : mats[mats.Count - 1];

            uint flag = e.U("flag", 0);
            if ((flag & (1u << 12)) != 0) return true;

            // otherwise the material's own type decides
            return RanJson.I(mat, "type") == 1;
        }

        /// <summary>
        /// Runs once per chain entry, in chain order. Most setups store their effect in the field
        /// that makes UpdateFrame drive it; ALPHA stores its effect here, before its setup runs.
        /// </summary>
        private void ApplyStatic(RanCharEffectManifest.Effect effect)
        {
            switch (effect.Type)
            {
                case FxNone: SetupNone(); break;
                case FxLevel: SetupLevel(effect); break;
                case FxAlpha: alphaEffect = effect; SetupAlpha(); break;
                case FxNeon: SetupNeon(effect); break;
                case FxNoAlpha: SetupNoAlpha(); break;
                case FxReflection2: SetupReflection2(effect); break;
                case FxAmbient: SetupAmbient(effect); break;
                case FxMultiTex: SetupMulti(effect); break;
                case FxSpecular2: SetupSpecular2(effect); break;
                case FxTexDiff: SetupTexDiff(effect); break;
                case FxUserColour: SetupUserColor(effect); break;
                case FxOverlay: SetupOverlay(effect); break;
                case FxShock: SetupShock(effect); break;
                case FxNormalMap: SetupNormalMap(effect); break;
                case FxMaterial: SetupVisualMaterial(effect); break;
            }
        }

        // --- SHOCK: timed damage flash ------------------------------------
        RanCharEffectManifest.Effect shockEffect;
        /// <summary>
        /// Seconds since SetupShock, advanced by UpdateShock.
        /// </summary>
        float shockElapsed;

        /// <summary>
        /// Does nothing under the material system, so shockEffect stays null and no flash runs.
        /// Otherwise the flash colour, with alpha forced to 1, and a fixed direction go to every
        /// slot.
        /// </summary>
        private void SetupShock(RanCharEffectManifest.Effect e)
        {
            if (materialSystem) return;
            shockEffect = e;
            shockElapsed = 0f;
            Color c = e.C4("color", Color.white);
            foreach (Slot each in slots)
            {
                each.Material.SetColor(ShockColorId, new Color(c.r, c.g, c.b, 1f));
                each.Material.SetVector(ShockDirId, new Vector4(1f, 0f, 0f, 0f));
            }
        }

        /// <summary>
        /// Once elapsed time exceeds fullTime, the flash is cleared and shockEffect is set to null,
        /// which stops UpdateFrame from calling this. Example with fullTime 0.3 and 0.12 s frames:
        /// the third frame reaches 0.36 and ends the flash.
        /// </summary>
        private void UpdateShock(float dt)
        {
            shockElapsed += dt;
            if (shockElapsed > shockEffect.F("fullTime"))
            {
                // time is up: clear the flash
                foreach (Slot each in slots)
                    each.Material.SetColor(ShockColorId, Color.clear);
                shockEffect = null;
            }
        }

        // --- NORMALMAP: tangent-space bump + specular + glow --------------
        RanCharEffectManifest.Effect normalEffect;
        /// <summary>
        /// Glow animation angle, advanced by glowAniSpeed per second and wrapped at 360.
        /// </summary>
        float normalAniValue;
        /// <summary>
        /// Cached (specPower, glowBright, glowAlpha, 0), so UpdateNormalMap only needs to replace
        /// z.
        /// </summary>
        Vector4 nmParams;
        /// <summary>
        /// Starting as NaN makes the first comparison in UpdateNormalMap fail, so the first glow
        /// value is always written.
        /// </summary>
        float nmLastAni = float.NaN;

        private void SetupNormalMap(RanCharEffectManifest.Effect e)
        {
            // Without a normal texture the whole entry is ignored: normalEffect stays null and
            // UpdateNormalMap never runs.
            Texture normal = RanCharEffectManifest.Texture(e.S("normal")) as Texture2D;
            if (normal == null) return;
            normalEffect = e;

            // Each optional map needs both its use flag and a non-empty name. A name that fails to
            // load also leaves the map off, and NmFlags tells the shader which maps are bound.
            bool useSpec = e.I("useSpec") != 0 && e.S("specTex").Length > 0;
            bool useGloss = e.I("useGloss") != 0 && e.S("glossTex").Length > 0;
            bool useGlow = e.I("useGlow") != 0 && e.S("glowTex").Length > 0;
            Texture spec = useSpec ? RanCharEffectManifest.Texture(e.S("specTex")) : null;
            Texture gloss = useGloss ? RanCharEffectManifest.Texture(e.S("glossTex")) : null;
            Texture glow = useGlow ? RanCharEffectManifest.Texture(e.S("glowTex")) : null;

            foreach (Slot each in slots)
            {
                Material m = each.Material;
                m.SetFloat(NmEnableId, 1f);
                m.SetTexture(NmNormalId, normal);
                if (spec != null) m.SetTexture(NmSpecTexId, spec);
                if (gloss != null) m.SetTexture(NmGlossTexId, gloss);
                if (glow != null) m.SetTexture(NmGlowTexId, glow);
                m.SetVector(NmFlagsId, new Vector4(spec != null ? 1f : 0f, gloss != null ? 1f : 0f,
                    glow != null ? 1f : 0f, 0f));
                m.SetColor(NmAmbientId, e.C4("ambient", Color.white));
                m.SetColor(NmDiffuseId, e.C4("diffuse", Color.white));
                m.SetColor(NmSpecularId, e.C4("specular", Color.white));
                m.SetVector(NmParamsId, new Vector4(e.F("specPower", 1f), e.F("glowBright", 1f), e.F("glowAlpha", 1f), 0f));
            }
            nmParams = new Vector4(e.F("specPower", 1f), e.F("glowBright", 1f), e.F("glowAlpha", 1f), 0f);
            nmLastAni = float.NaN;

            // tangents for the per-pixel TBN: recompute on readable meshes that lack them
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                // RecalculateTangents writes into the mesh asset itself, so every renderer sharing
                // that mesh gets the tangents; meshes that are not readable are skipped.
                if (mesh.tangents == null || mesh.tangents.Length == 0)
                    mesh.RecalculateTangents();
            }
        }

        /// <summary>
        /// With speed 0, the glow is the constant glowAlpha. Otherwise the angle advances by
        /// speed·dt and Mathf.Cos reads it in radians. Example: glowAlpha 0.5 with cos 0.8 gives
        /// glow 1.6; a glowAlpha of 0 divides by 1 instead.
        /// </summary>
        private void UpdateNormalMap(float dt)
        {
            float speed = normalEffect.F("glowAniSpeed");
            float alpha = normalEffect.F("glowAlpha", 1f);
            float glow;
            if (speed == 0f)
            {
                glow = alpha;
            }
            else
            {
                normalAniValue += speed * dt;
                if (normalAniValue >= 360f) normalAniValue = Mathf.Repeat(normalAniValue, 360f);
                // animated glow strength: |cos(t) / glowAlpha|
                glow = Mathf.Abs(Mathf.Cos(normalAniValue) / (alpha == 0f ? 1f : alpha));
            }
            // Unchanged glow values skip all material writes, so a constant glow is written only
            // once.
            if (glow == nmLastAni) return;
            nmLastAni = glow;
            Vector4 p = nmParams;
            p.z = glow;
            foreach (Slot each in slots)
            {
                each.Material.SetVector(NmParamsId, p);
            }
        }

        /// <summary>
        /// The visual-material piece receives each slot as a (renderer, index, chain index) tuple
        /// plus the owner colours; it does not receive the replicas.
        /// </summary>
        private void SetupVisualMaterial(RanCharEffectManifest.Effect e)
        {
            RanVisualMaterialPiece.Attach(gameObject, e,
                slots.ConvertAll(s => (s.Renderer, s.Index, s.ChainIndex)),
                hairColor, subColor);
        }

        /// <summary>
        /// NONE has two outcomes. If it is the only surface entry, every renderer is disabled. If
        /// other surface entries exist, only the stock surface is made invisible, so their terms
        /// can still draw.
        /// </summary>
        private void SetupNone()
        {
            bool surface = false;
            if (effects != null)
            {
                foreach (RanCharEffectManifest.Effect each in effects)
                {
                    if (each.Type != FxNone && IsSurfaceEffect(each.Type)) { surface = true; break; }
                }
            }
            if (!surface)
            {
                // nothing else to draw on this piece: hide it
                foreach (Renderer each in GetComponentsInChildren<Renderer>(true))
                    each.enabled = false;
                return;
            }
            // Black with One/One blending (BlendMode value 1) adds nothing to the frame. Together
            // with ZWrite off and queue 3000, the stock surface vanishes. A later ALPHA or NOALPHA
            // entry in the chain overwrites these blend values.
            foreach (Slot each in slots)
            {
                // invisible stock surface: alpha-clip off, black, additive, no depth write
                each.Material.SetFloat(AlphaClipId, 0f);
                each.Material.DisableKeyword("_ALPHATEST_ON");
                each.Material.SetFloat(CutoffId, 0f);
                each.Material.SetColor(BaseColorId, Color.black);
                each.Material.SetFloat(SrcBlendId, 1f);
                each.Material.SetFloat(DstBlendId, 1f);
                each.Material.SetFloat(ZWriteId, 0f);
                each.Material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                each.Material.SetOverrideTag("RenderType", "Transparent");
                each.Material.renderQueue = 3000;
            }
        }

        /// <summary>
        /// Chooses a coat mask for each slot and marks slots as LevelCoated; UpdateLevel later
        /// colours only those slots. Rain.dds is used when the entry has no tex, or when its tex
        /// fails to load.
        /// </summary>
        private void SetupLevel(RanCharEffectManifest.Effect e)
        {
            levelEffect = e;
            Debug.Log("[grade] SetupLevel piece=" + name + " level=" + level + " masks=" +
                (piece.Masks != null ? string.Join(",", piece.Masks) : "null"));
            flowTex = RanCharEffectManifest.Texture("Level_Flow.dds");
            rainTex = RanCharEffectManifest.Texture(e.S("tex").Length > 0 ? e.S("tex") : "Rain.dds")
                      ?? RanCharEffectManifest.Texture("Rain.dds");
            Cubemap cube = RanCharEffectManifest.CubeMap();

            // with no type-1 material record the whole chain is coated
            bool coatAll = true;
            // coatAll stays true when no record has type 1, and also when there are no records at
            // all.
            foreach (var mm in e.Mats())
                if (RanJson.I(mm, "type") == 1) { coatAll = false; break; }
            if (coatAll && e.Mats().Count > 0)
                Debug.Log("[grade] " + name + ": LEVEL def flags no material - coating every material (owner override)");
            foreach (Slot each in slots)
            {
                Dictionary<string, object> matRec = null;
                // When not coating all, a slot needs EffectUsesMaterial and also a record of type
                // 1; flag bit 12 alone does not qualify it here.
                if (!coatAll && !EffectUsesMaterial(e, each.ChainIndex, out matRec)) continue;
                if (coatAll)
                {
                    // When coating all, the record is chosen by chain index, with the last record
                    // reused past the end, or null when there are none.
                    var cm = e.Mats();
                    matRec = cm.Count == 0 ? null : cm[each.ChainIndex < cm.Count ? each.ChainIndex : cm.Count - 1];
                }
                else if (RanJson.I(matRec, "type") != 1)
                {
                    continue;
                }

                Texture mask = null;
                if (materialSystem)
                {
                    // Mask priority under the material system: the piece mask at this chain index,
                    // then the only mask if the piece has exactly one, then the spec map named by
                    // the record's eff.
                    if (piece.Masks != null && each.ChainIndex < piece.Masks.Length)
                        mask = RanCharEffectManifest.Mask(piece.Masks[each.ChainIndex]);
                    if (mask == null && piece.Masks != null && piece.Masks.Length == 1)
                        mask = RanCharEffectManifest.Mask(piece.Masks[0]);
                    if (mask == null && matRec != null)
                        mask = RanCharEffectManifest.SpecMap(RanJson.S(matRec, "eff"));
                }
                else
                {
                    // Without the material system: the record's spec map, then the slot's own base
                    // map. If an OVERLAY bake ran earlier in the chain, that base map is the baked
                    // render texture.
                    if (matRec != null)
                        mask = RanCharEffectManifest.SpecMap(RanJson.S(matRec, "eff"));
                    if (mask == null)
                        mask = each.Material.GetTexture(BaseMapId);
                }
                // a glow map from the chain's per-material record wins as a spot coat
                bool spot = false;
                // A spot coat is only possible when coating all without the material system. A
                // TEXDIFF entry that applies to this slot supplies its eff name, tried as a
                // texture and then as a spec map; the mask is then read by luminance.
                if (coatAll && !materialSystem)
                {
                    RanCharEffectManifest.Effect glow = effects.Find(x => x.Type == FxTexDiff);
                    Dictionary<string, object> gm;
                    if (glow != null && EffectUsesMaterial(glow, each.ChainIndex, out gm) && gm != null)
                    {
                        string gpart = RanJson.S(gm, "eff", "");
                        Texture gm2 = RanCharEffectManifest.Texture(gpart) ?? RanCharEffectManifest.SpecMap(gpart);
                        if (gm2 == null) Debug.LogWarning("[grade] " + name + " slot " + each.ChainIndex + ": glow map '" + gpart + "' not found - coating whole");
                        if (gm2 != null)
                        {
                            mask = gm2;
                            spot = true;
                            Debug.Log("[grade] " + name + " slot " + each.ChainIndex + ": spot coat from glow map '" + gpart + "' (owner override)");
                        }
                    }
                }
                // A tiny, fully transparent mask would coat nothing. The code tries, in order: a
                // wide mask named after the base map with "_lv1111" appended (for example "Body" →
                // "Body_lv1111"), via WideMaskResolver when set, else via the manifest; then a
                // TEXDIFF glow map; otherwise the slot stays uncoated.
                if (!spot && IsEmptyMask(mask))
                {
                    Texture baseTex = each.Material.GetTexture(BaseMapId);
                    Texture wide = baseTex == null ? null : (WideMaskResolver != null
                        ? WideMaskResolver(baseTex.name + "_lv1111")
                        : RanCharEffectManifest.Mask(baseTex.name + "_lv1111"));
                    if (wide != null)
                    {
                        Debug.Log("[grade] " + name + " slot " + each.ChainIndex + ": level mask '" +
                            mask.name + "' is empty (alpha 0 everywhere) - wide coat mask '" +
                            wide.name + "' (from base map '" + baseTex.name + "')");
                        mask = wide;
                    }
                    else
                    {
                        // no wide mask: fall back to a glow map, otherwise leave the
                        // slot uncoated
                        Texture spot2 = null;
                        string gp2 = null;
                        RanCharEffectManifest.Effect glow2 = effects.Find(x => x.Type == FxTexDiff);
                        if (glow2 != null)
                        {
                            Dictionary<string, object> gm2e;
                            if (EffectUsesMaterial(glow2, each.ChainIndex, out gm2e) && gm2e != null)
                            {
                                gp2 = RanJson.S(gm2e, "eff", "");
                                // texture first, spec map as fallback
                                spot2 = RanCharEffectManifest.Texture(gp2) ??
                                        RanCharEffectManifest.SpecMap(gp2);
                            }
                        }
                        if (spot2 != null)
                        {
                            Debug.Log("[grade] " + name + " slot " + each.ChainIndex + ": level mask '" +
                                mask.name + "' is empty (alpha 0 everywhere) - spot coat from glow map '" +
                                gp2 + "'");
                            mask = spot2;
                            spot = true;
                        }
                        else
                        {
                            Debug.Log("[grade] " + name + " slot " + each.ChainIndex + ": level mask '" +
                                mask.name + "' is empty and no glow map - not coated (original look)");
                            // Skipping here leaves LevelCoated false, so UpdateLevel never writes
                            // level colours to this slot.
                            continue;
                        }
                    }
                }
                if (mask == null)
                {
                    Debug.Log("[grade] " + name + " slot " + each.ChainIndex + ": no level mask - skipped");
                    continue;
                }
                // These writes happen only for slots that passed every check above; LevelCoated is
                // what UpdateLevel tests.
                each.Material.SetTexture(Mask2Id, mask);
                each.Material.SetFloat(MaskEnableId, 1f);
                each.LevelCoated = true;
                // spot masks are sampled by luminance, shape masks by alpha
                each.Material.SetFloat(LevelMaskLumId, spot ? 1f : 0f);
                // hands and feet use the soft (partial coverage) coat
                bool moreSoft = name == "Hand" || name == "Foot";
                each.Material.SetFloat(LevelCoatSoftId, moreSoft ? 1f : 0f);

                // Four floats from the record, each defaulting to 1, so a missing diffuse means
                // opaque white.
                float[] diffuse = RanJson.Floats(matRec, "diffuse", 4, 1f);

                each.Material.SetColor(EffMatColorId, new Color(diffuse[0], diffuse[1], diffuse[2], diffuse[3]));

                // Each texture is bound only when it loaded; otherwise the replica keeps whatever
                // the shader default is.
                if (flowTex != null)
                {
                    each.Material.SetTexture(LevelFlowTexId, flowTex);
                }

                if (rainTex != null)
                {
                    each.Material.SetTexture(LevelReflectTexId, rainTex);
                }

                if (cube != null)
                {
                    each.Material.SetTexture(CubeMapId, cube);
                }
            }
        }

        /// <summary>
        /// In Unity's BlendMode numbering, 5 and 10 are SrcAlpha and OneMinusSrcAlpha, and queue
        /// 3000 is the transparent queue; depth writes stay on. The fading alpha value itself comes
        /// from UpdateAlpha.
        /// </summary>
        private void SetupAlpha()
        {
            // blend alpha
            foreach (Slot each in slots)
            {
                each.Material.SetFloat(SrcBlendId, 5f);
                each.Material.SetFloat(DstBlendId, 10f);
                each.Material.SetFloat(ZWriteId, 1f);
                each.Material.renderQueue = 3000;
            }
        }

        /// <summary>
        /// Same alpha blend as ALPHA, but alpha clipping is off and queue 2450 is the alpha-test
        /// queue, so these slots draw before the transparent queue.
        /// </summary>
        private void SetupNoAlpha()
        {
            foreach (Slot each in slots)
            {
                each.Material.SetFloat(SrcBlendId, 5f);
                each.Material.SetFloat(DstBlendId, 10f);
                each.Material.SetFloat(ZWriteId, 1f);
                each.Material.SetFloat(AlphaClipId, 0f);
                each.Material.renderQueue = 2450;
            }
        }

        /// <summary>
        /// The neon texture is used only when flag bit 17 is set and the texture loads; otherwise
        /// _NeonUseBase is set to 1 instead. A record diffuse whose first value is at least 0
        /// replaces the effect colour, and the -1 default marks a record without one.
        /// </summary>
        private void SetupNeon(RanCharEffectManifest.Effect e)
        {
            uint flag = e.U("flag", 0u);
            Texture2D tex = RanCharEffectManifest.Texture(e.S("tex"));
            bool useTex = (flag & (1u << 17)) != 0u && tex != null;
            Color color = e.C8("color", Color.white);
            foreach (Slot each in slots)
            {
                Dictionary<string, object> mat;
                if (!EffectUsesMaterial(e, each.ChainIndex, out mat)) continue;
                float[] diffuse = mat != null ? RanJson.Floats(mat, "diffuse", 4, -1f) : null;
                Color c = diffuse != null && diffuse[0] >= 0f ? new Color(diffuse[0], diffuse[1], diffuse[2], 1f) : color;
                if (useTex)
                {
                    each.Material.SetTexture(NeonTexId, tex);
                    each.Material.SetFloat(NeonUseBaseId, 0f);
                }
                else
                {
                    each.Material.SetFloat(NeonUseBaseId, 1f);
                }
                each.Material.SetColor(NeonColorId, new Color(c.r, c.g, c.b, 1f));
            }
        }

        /// <summary>
        /// Applied to every slot, with no per-material filter, and alpha forced to 1.
        /// </summary>
        private void SetupAmbient(RanCharEffectManifest.Effect e)
        {
            Color c = e.C4("color", Color.white);
            foreach (Slot each in slots)
            {
                each.Material.SetColor(AmbientMulId, new Color(c.r, c.g, c.b, 1f));
            }
        }

        /// <summary>
        /// Flag bit 12 bypasses the per-material filter. Without tex1, no slot receives textures or
        /// params.
        /// </summary>
        private void SetupMulti(RanCharEffectManifest.Effect e)
        {
            multiEffect = e;
            uint flag = e.U("flag", 0u);
            Texture2D tex1 = RanCharEffectManifest.Texture(e.S("tex1"));
            Texture2D tex2 = RanCharEffectManifest.Texture(e.S("tex2"));
            Texture2D map = RanCharEffectManifest.Texture(e.S("texture"));
            if (tex1 == null) return;

            int blend = e.I("blend", 0);
            int texNum = e.I("texNum", 1);
            bool useMap = (flag & (1u << 8)) != 0u && map != null;
            multiTex01 = e.V2("tex01");
            multiTex02 = e.V2("tex02");
            multiUv01 = e.V2("uv01");
            multiUv02 = e.V2("uv02");
            // A zero UV scale is turned into one; non-zero values are kept, including negative
            // ones.
            if (multiUv01 == Vector2.zero) multiUv01 = Vector2.one;
            if (multiUv02 == Vector2.zero) multiUv02 = Vector2.one;
            Color diffuse1 = e.C4("diffuse1", Color.white);
            Color diffuse2 = e.C4("diffuse2", Color.white);
            bool wide = (flag & (1u << 12)) != 0u;

            foreach (Slot each in slots)
            {
                Dictionary<string, object> mat;
                if (!wide && !EffectUsesMaterial(e, each.ChainIndex, out mat)) continue;
                each.Material.SetTexture(MultiTex1Id, tex1);
                if (tex2 != null) each.Material.SetTexture(MultiTex2Id, tex2);
                if (useMap) each.Material.SetTexture(MultiMapId, map);
                // Params are (1, blend, layer count, map flag). The layer count falls back to 1
                // when tex2 is missing, so texNum 2 without tex2 gives 1.
                each.Material.SetVector(MultiParamsId, new Vector4(1f, blend, tex2 != null ? texNum : 1, useMap ? 1f : 0f));
                each.Material.SetColor(MultiDiffuse1Id, diffuse1);
                each.Material.SetColor(MultiDiffuse2Id, diffuse2);
            }
        }

        private void SetupTexDiff(RanCharEffectManifest.Effect e)
        {
            texDiffEffect = e;
            uint flag = e.U("flag", 0u);
            texDiffAnimated = (flag & (1u << 8)) != 0u;
            texDiffSpeed = e.F("speed", 1f);
            int intensity = e.I("intensity", 0);
            // Intensity 0 gives 1, 1 gives 2 and 2 gives 4; any other value also gives 1.
            texDiffIntensity = intensity == 2 ? 4f : intensity == 1 ? 2f : 1f;

            // Sized and filled in slots order; UpdateTexDiff reads it by slot index.
            texDiffPower = new float[slots.Count];
            for (int index = 0; index < slots.Count; index++)
            {
                Slot each = slots[index];
                Dictionary<string, object> mat;
                if (!EffectUsesMaterial(e, each.ChainIndex, out mat))
                {
                    Debug.Log("[texdiff] " + name + " slot " + each.ChainIndex + ": วัสดุนี้ไม่ใช่ EMCET_BASE - ข้าม");
                    texDiffPower[index] = -1f;
                    continue;
                }
                Texture2D tex = mat != null ? RanCharEffectManifest.Texture(RanJson.S(mat, "eff", "")) : null;
                if (tex == null)
                {
                    Debug.Log("[texdiff] " + name + " slot " + each.ChainIndex + ": ไม่พบเทกซ์เจอร์ '" +
                        (mat != null ? RanJson.S(mat, "eff", "") : "?") + "' ใน CharEffects/tex - ข้าม");
                    texDiffPower[index] = -1f;
                    continue;
                }
                each.Material.SetTexture(TexUpDownId, tex);
                // The material system forces power 1; otherwise the record's power is used,
                // defaulting to 1.
                texDiffPower[index] = materialSystem ? 1f : RanJson.F(mat, "power", 1f);
                Debug.Log("[texdiff] " + name + " slot " + each.ChainIndex + ": eff='" + RanJson.S(mat, "eff", "") +
                    "' power=" + texDiffPower[index] + " animated=" + texDiffAnimated + " intensity=" + texDiffIntensity);
            }
        }

        /// <summary>
        /// A slot needs an applying record and a spec map named by its eff. Power defaults to 14,
        /// and flag bit 0 is passed as the params y component.
        /// </summary>
        private void SetupSpecular2(RanCharEffectManifest.Effect e)
        {
            Color spec = e.C4("spec", new Color(0.8f, 0.8f, 0.8f, 1f));
            bool flagBit = (e.U("flag", 0u) & 1u) != 0u;
            Cubemap cube = RanCharEffectManifest.CubeMap();
            foreach (Slot each in slots)
            {
                Dictionary<string, object> mat;
                if (!EffectUsesMaterial(e, each.ChainIndex, out mat) || mat == null) continue;
                Texture2D mask = RanCharEffectManifest.SpecMap(RanJson.S(mat, "eff", ""));
                if (mask == null) continue;
                each.Material.SetTexture(Spec2MaskId, mask);
                each.Material.SetColor(Spec2Id, new Color(spec.r, spec.g, spec.b, 1f));
                each.Material.SetVector(Spec2ParamsId, new Vector4(RanJson.F(mat, "power", 14f), flagBit ? 1f : 0f, 0f, 0f));
                if (cube != null) each.Material.SetTexture(CubeMapId, cube);
            }
        }

        /// <summary>
        /// Without the reflection texture the entry does nothing. Otherwise each slot needs an
        /// applying record and a spec map, and power defaults to 14.
        /// </summary>
        private void SetupReflection2(RanCharEffectManifest.Effect e)
        {
            Color spec = e.C4("spec", new Color(0.8f, 0.8f, 0.8f, 1f));
            Texture2D tex = RanCharEffectManifest.Texture(e.S("tex"));
            if (tex == null) return;
            foreach (Slot each in slots)
            {
                Dictionary<string, object> mat;
                if (!EffectUsesMaterial(e, each.ChainIndex, out mat) || mat == null) continue;
                Texture2D mask = RanCharEffectManifest.SpecMap(RanJson.S(mat, "eff", ""));
                if (mask == null) continue;
                each.Material.SetTexture(Refl2MaskId, mask);
                each.Material.SetTexture(Refl2TexId, tex);
                each.Material.SetColor(Refl2Id, new Color(spec.r, spec.g, spec.b, 1f));
                each.Material.SetVector(Refl2ParamsId, new Vector4(RanJson.F(mat, "power", 14f), 0f, 0f, 0f));
            }
        }

        private void SetupUserColor(RanCharEffectManifest.Effect e)
        {
            // Pure black hair colour counts as unset and falls back to the effect colour. Each
            // channel is then capped at 1, so (1.2, 0.5, 0.3) becomes (1, 0.5, 0.3).
            Color c = hairColor == Color.black ? e.C4("color", Color.white) : hairColor;
            c = new Color(Mathf.Min(c.r, 1f), Mathf.Min(c.g, 1f), Mathf.Min(c.b, 1f), 1f);
            foreach (Slot each in slots)
            {
                Dictionary<string, object> mat;
                if (!EffectUsesMaterial(e, each.ChainIndex, out mat)) continue;
                Texture2D mask = mat != null ? RanCharEffectManifest.Texture(RanJson.S(mat, "eff", "")) : null;
                // Falls back to the slot's base map. A baked overlay render texture is not a
                // Texture2D, so in that case the slot gets no mask and is skipped.
                if (mask == null && each.Material.HasProperty(BaseMapId))
                    mask = each.Material.GetTexture(BaseMapId) as Texture2D;
                if (mask == null) continue;
                each.Material.SetTexture(UserMaskId, mask);
                each.Material.SetColor(UserColorId, c);
            }
        }

        /// <summary>Mask digests known to be empty on non-readable masks.</summary>
        static readonly string[] KnownEmptyMaskDigests = { "547e74d0e178" };

        /// <summary>A small level mask (at most 4x4) with alpha 0 everywhere coats
        /// nothing. Non-readable masks count as empty only when their name ends in a
        /// known empty digest.</summary>
        private static bool IsEmptyMask(Texture mask)
        {
            // Only textures of at most 4×4 are probed; larger or null masks never count as empty.
            // A readable Texture2D is empty only if every pixel's alpha is 0. For other textures,
            // the name must end with "_lv_" plus a listed digest, ignoring case.
            if (mask == null || mask.width > 4 || mask.height > 4) return false; // big masks skip the probe
            if (mask is Texture2D t2 && t2.isReadable)
            {
                Color32[] px = t2.GetPixels32();
                for (int i = 0; i < px.Length; i++) if (px[i].a != 0) return false;
                return true;
            }
            string n = mask.name ?? "";
            foreach (string d in KnownEmptyMaskDigests)
                if (n.EndsWith("_lv_" + d, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Created by the first BakeOverlay call and shared by all instances; each slot only
        /// changes its mask and colours before the blit.
        /// </summary>
        static Material bakeMaterial;

        /// <summary>longest side of a lite bake target</summary>
        const int LiteBakeMaxSide = 256;

        /// <summary>Lite GPU paint target: clamp to <= LiteBakeMaxSide per side, aspect
        /// preserved.</summary>
        private static RenderTexture NewLiteBakeTarget(Texture baseTex)
        {
            // Worked sizes: 1024×512 scales by 0.25 to 256×128, and 300×100 becomes 256×85. A
            // 128×64 base map keeps its size, and zero sizes become 1.
            int w = Mathf.Max(1, baseTex.width), h = Mathf.Max(1, baseTex.height);
            int longSide = Mathf.Max(w, h);
            if (longSide > LiteBakeMaxSide)
            {
                float s = LiteBakeMaxSide / (float)longSide;
                w = Mathf.Clamp(Mathf.RoundToInt(w * s), 1, LiteBakeMaxSide);
                h = Mathf.Clamp(Mathf.RoundToInt(h * s), 1, LiteBakeMaxSide);
            }
            return new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = baseTex.name + "_paint", useMipMap = false };
        }

        /// <summary>bakes the overlay colours into a copy of each slot's base map via
        /// RAN/OverlayBake (used when no user colour was set)</summary>
        private void BakeOverlay(RanCharEffectManifest.Effect e)
        {
            // Uses the same skip rules as SetupOverlay and writes the default or per-record
            // colours into a copy of each base map. If the bake shader is missing, it logs a
            // warning and leaves every base map unchanged.
            if (bakeMaterial == null)
            {
                Shader bs = Shader.Find("RAN/OverlayBake");
                if (bs == null) { Debug.LogWarning("[chareff] RAN/OverlayBake shader missing"); return; }
                bakeMaterial = new Material(bs);
            }
            var useList = RanJson.L(e.D, "useOverlay");
            var perMat = RanJson.L(e.D, "perMaterial");
            string defTex = e.S("tex");
            for (int index = 0; index < slots.Count; index++)
            {
                Slot each = slots[index];
                // An entry of 0 in useOverlay skips that chain index; chain indices past the list
                // are baked.
                if (useList != null && each.ChainIndex < useList.Count && RanJson.Num(useList[each.ChainIndex]) == 0) continue;
                string path = defTex; Color col1 = e.C4("color1", Color.gray), col2 = e.C4("color2", Color.gray);
                if (perMat != null && each.ChainIndex < perMat.Count)
                {
                    var rec = RanJson.Obj(perMat[each.ChainIndex]);
                    // A record with overlay 0 skips the slot. Its tex replaces the default mask,
                    // and colour arrays need at least three numbers to be used.
                    if (rec != null && RanJson.I(rec, "overlay") == 0) continue;
                    string ov = RanJson.S(rec, "tex"); if (!string.IsNullOrEmpty(ov)) path = ov;
                    var co1 = (rec != null) ? RanJson.L(rec, "color1") : null;
                    var co2 = (rec != null) ? RanJson.L(rec, "color2") : null;
                    if (co1 != null && co1.Count >= 3) col1 = new Color((float)RanJson.Num(co1[0]), (float)RanJson.Num(co1[1]), (float)RanJson.Num(co1[2]), 1f);
                    if (co2 != null && co2.Count >= 3) col2 = new Color((float)RanJson.Num(co2[0]), (float)RanJson.Num(co2[1]), (float)RanJson.Num(co2[2]), 1f);
                }
                Texture2D mask = RanCharEffectManifest.Texture(path);
                Texture baseTex = each.Material.HasProperty(BaseMapId) ? each.Material.GetTexture(BaseMapId) : null;
                if (mask == null || baseTex == null) continue;
                // Lite mode bakes into a target of at most 256 per side; otherwise the target
                // matches the base map's size.
                RenderTexture rt = RanPage.IsLite
                    ? NewLiteBakeTarget(baseTex)
                    : new RenderTexture(baseTex.width, baseTex.height, 0, RenderTextureFormat.ARGB32) { name = baseTex.name + "_paint", useMipMap = false };
                rt.Create();
                bakeMaterial.SetTexture("_MaskTex", mask); bakeMaterial.SetColor("_Color1", new Color(col1.r, col1.g, col1.b, 1f));
                bakeMaterial.SetColor("_Color2", new Color(col2.r, col2.g, col2.b, 1f));
                // Graphics.Blit makes rt the active target, so the previous active target is put
                // back afterwards.
                RenderTexture prev = RenderTexture.active; Graphics.Blit(baseTex, rt, bakeMaterial); RenderTexture.active = prev;
                // From here on, the slot's base map is the baked texture, which SetupLevel and
                // SetupUserColor see if they run later in the chain.
                each.Material.SetTexture(BaseMapId, rt);
                bakedOverlays.Add(rt);
            }
        }

        private void SetupOverlay(RanCharEffectManifest.Effect e)
        {
            // no colour packet yet: bake the default overlay colours instead
            if (!userColourSet) { BakeOverlay(e); return; }
            var useList = RanJson.L(e.D, "useOverlay");
            var perMat = RanJson.L(e.D, "perMaterial");
            string defTex = e.S("tex");
            for (int index = 0; index < slots.Count; index++)
            {
                Slot each = slots[index];
                // An entry of 0 in useOverlay skips that chain index; chain indices past the list
                // use the overlay.
                if (useList != null && each.ChainIndex < useList.Count &&
                    RanJson.Num(useList[each.ChainIndex]) == 0) continue;
                string path = defTex;
                if (perMat != null && each.ChainIndex < perMat.Count)
                {
                    var rec = RanJson.Obj(perMat[each.ChainIndex]);
                    // A record with overlay 0 skips the slot; a non-empty tex in the record
                    // replaces the default mask.
                    if (rec != null && RanJson.I(rec, "overlay") == 0) continue;
                    string ov = RanJson.S(rec, "tex");
                    if (!string.IsNullOrEmpty(ov)) path = ov;
                }
                Texture2D mask = RanCharEffectManifest.Texture(path);
                if (mask == null) continue;

                // Colours default to grey and are replaced by a record's colour arrays only when
                // those hold at least three numbers.
                Color c1 = e.C4("color1", Color.gray), c2 = e.C4("color2", Color.gray);
                if (perMat != null && each.ChainIndex < perMat.Count)
                {
                    var rec = RanJson.Obj(perMat[each.ChainIndex]);
                    if (rec != null)
                    {
                        List<object> c1l = RanJson.L(rec, "color1"), c2l = RanJson.L(rec, "color2");
                        if (c1l != null && c1l.Count >= 3) c1 = new Color((float)RanJson.Num(c1l[0]), (float)RanJson.Num(c1l[1]), (float)RanJson.Num(c1l[2]), 1f);
                        if (c2l != null && c2l.Count >= 3) c2 = new Color((float)RanJson.Num(c2l[0]), (float)RanJson.Num(c2l[1]), (float)RanJson.Num(c2l[2]), 1f);
                    }
                }
                // the selected overlay slot carries the user's own colours
                if (each.ChainIndex == e.I("selectOverlay") && userColourSet)
                {
                    c1 = hairColor;
                    c2 = subColor;
                }

                each.Material.SetTexture(OverlayMaskId, mask);
                each.Material.SetColor(OverlayColor1Id, new Color(c1.r, c1.g, c1.b, 1f));
                each.Material.SetColor(OverlayColor2Id, new Color(c2.r, c2.g, c2.b, 1f));

                // ambient/diffuse/spec params for live lighting
                each.Material.SetColor("_OverlayAmbient", e.C4("ambient", new Color(0.784f, 0.784f, 0.784f)));
                each.Material.SetColor("_OverlayDiffuse", e.C4("diffuse", new Color(0.235f, 0.235f, 0.235f)));
                each.Material.SetColor("_OverlaySpecular", e.C4("specular", new Color(0.274f, 0.274f, 0.274f)));
                // The specular values are scaled by 0.1: the defaults 98 and 2 become 9.8 and 0.2.
                // The use flag goes to z.
                each.Material.SetVector("_OverlaySpecParams", new Vector4(e.F("specPower", 98f) * 0.1f,
                    e.F("specLevel", 2f) * 0.1f, e.I("useSpec") != 0 ? 1f : 0f, 0f));
            }
        }

        private void Update()
        {
            try
            {
                // Creates a gate without renderers when Build stopped early and left none.
                if (gate == null) gate = new RanPieceGate(transform, null);
                float cdt;
                // A skipped frame counts as a success and resets the fault counter, like a
                // completed one.
                if (gate.Skip(Time.deltaTime, out cdt)) { frameFaults = 0; return; }
                UpdateFrame(cdt);
                frameFaults = 0;
            }
            catch (Exception e)
            {
                // The counter is passed by reference and is zeroed after every successful or
                // skipped frame. When RanFrameFault.Note returns true, the component disables
                // itself and stops updating.
                if (RanFrameFault.Note("RanPieceEffect.Update", e, ref frameFaults, true))
                    enabled = false;
            }
        }

        private int frameFaults;

        /// <summary>
        /// Each driver runs only while its effect field is set, in a fixed order. SetupShock never
        /// sets its field under the material system, and UpdateShock clears its own field when the
        /// flash ends.
        /// </summary>
        private void UpdateFrame(float dt)
        {
            if (levelEffect != null) UpdateLevel(dt);
            if (multiEffect != null) UpdateMulti(dt);
            if (texDiffEffect != null) UpdateTexDiff(dt);
            if (alphaEffect != null) UpdateAlpha(dt);
            if (shockEffect != null) UpdateShock(dt);
            if (normalEffect != null) UpdateNormalMap(dt);
        }

        /// <summary>
        /// Example: with levelClock at 1.5, levelTime is 2 - 1.5 = 0.5, which sits midway on the
        /// way back down.
        /// </summary>
        private void UpdateLevel(float dt)
        {
            // triangle wave 0..1..0 over a 2 second clock
            levelClock = Mathf.Repeat(levelClock + dt, 2f);
            levelTime = levelClock <= 1f ? levelClock : 2f - levelClock;
            levelSum += new Vector2(0.6f, 0.9f) * dt;
            Vector2 flow = new Vector2(levelSum.x * 0.05f, levelSum.y * 0.05f);

            // The out-of-range clear is written once; levelApplied 0 blocks repeats. When the
            // level returns to range, levelChanged is true and the static values are written
            // again.
            if (level <= 0 || level > LevelLimit)
            {
                if (levelApplied == 0) return;
                levelApplied = 0;
                // out of range: clear every slot
                foreach (Slot each in slots)
                {
                    each.Material.SetColor(LevelColorId, Color.clear);
                    each.Material.SetFloat(LevelBlendWId, 0f);
                    each.Material.SetVector(LevelSpecId, Vector4.zero);
                    each.Material.SetColor(LevelReflectId, Color.clear);
                    each.Material.SetColor(LevelFlowColorId, Color.clear);
                    each.Material.SetColor(LevelGlowId, Color.clear);
                }
                return;
            }

            // Indexing is valid here because level is known to be between 1 and 11.
            Tier t = Tiers[level];

            if (t.RainbowUse)
            {
                // The rainbow replaces every tier colour each frame, while the glow keeps the
                // tier's own alpha.
                Color rb = RainbowNow();
                t.Ambient = rb;
                t.Reflect = rb;
                t.Flow = rb;
                t.Glow = new Color(rb.r, rb.g, rb.b, t.Glow.a);
            }
            // For tier 11, intensity runs from 0.9 to 2.1; each ambient channel is then capped at
            // 1.
            float intensity = levelTime * t.Dynamic + t.Base;
            float alphaScale = 1f;
            Color ambient = t.AmbientUse
                ? new Color(Mathf.Min(t.Ambient.r * intensity, 1f), Mathf.Min(t.Ambient.g * intensity, 1f),
                    Mathf.Min(t.Ambient.b * intensity, 1f), alphaScale)
                : Color.clear;

            // one pass each for ambient and flow
            VmPassIndex = (t.AmbientUse ? 1 : 0) + (t.FlowUse ? 1 : 0);
            VmLevelColor = new Color(ambient.r, ambient.g, ambient.b, 1f);
            VmLevelFlowColor = t.FlowUse
                ? new Color(t.Flow.r, t.Flow.g, t.Flow.b, 1f) : Color.white;
            // Blend weight, spec flag and reflect power are written only when the level changes.
            // Reflect, flow and glow colours are also rewritten every frame on a rainbow tier,
            // because its colours move.
            bool levelChanged = levelApplied != level;
            bool rainbow = t.RainbowUse;
            levelApplied = level;
            Vector4 flowVec = new Vector4(flow.x, flow.y, 0f, 0f);
            foreach (Slot each in slots)
            {
                if (!each.LevelCoated) continue;
                // continuous: colour and flow offset
                each.Material.SetColor(LevelColorId, ambient);
                each.Material.SetVector(LevelFlowOffsetId, flowVec);
                if (levelChanged)
                {
                    each.Material.SetFloat(LevelBlendWId, t.AmbientUse ? 1f : 0f);
                    each.Material.SetVector(LevelSpecId, new Vector4(t.SpecularUse ? 1f : 0f, 0f, 0f, 0f));
                    each.Material.SetFloat(LevelReflectPowerId, 14f);
                }
                if (levelChanged || rainbow)
                {
                    each.Material.SetColor(LevelReflectId, t.ReflectUse ? new Color(t.Reflect.r, t.Reflect.g, t.Reflect.b, 1f) : Color.clear);
                    each.Material.SetColor(LevelFlowColorId, t.FlowUse ? new Color(t.Flow.r, t.Flow.g, t.Flow.b, 1f) : Color.clear);
                    each.Material.SetColor(LevelGlowId, t.GlowUse ? t.Glow : Color.clear);
                }
            }
        }

        /// <summary>
        /// Example: speed (0.1, 0) and scale (2, 2) after 5 s give sum (0.5, 0) and ST (2, 2, 1,
        /// 0); the offset is the sum multiplied by the scale.
        /// </summary>
        private void UpdateMulti(float dt)
        {
            multiSum1 += multiTex01 * dt;
            multiSum2 += multiTex02 * dt;
            Vector4 st1 = new Vector4(multiUv01.x, multiUv01.y, multiSum1.x * multiUv01.x, multiSum1.y * multiUv01.y);
            Vector4 st2 = new Vector4(multiUv02.x, multiUv02.y, multiSum2.x * multiUv02.x, multiSum2.y * multiUv02.y);
            // RanPieceGate.Same decides whether both vectors are unchanged; if so, no material is
            // written this frame.
            if (multiApplied && RanPieceGate.Same(st1, multiLastSt1) && RanPieceGate.Same(st2, multiLastSt2)) return;
            multiApplied = true; multiLastSt1 = st1; multiLastSt2 = st2;
            foreach (Slot each in slots)
            {
                each.Material.SetVector(MultiST1Id, st1);
                each.Material.SetVector(MultiST2Id, st2);
            }
        }

        private void UpdateTexDiff(float dt)
        {
            float interp = 1f;
            // Without flag bit 8 the pulse is written once, with interp 1, and never again.
            if (!texDiffAnimated && texDiffApplied) return; // static: one apply
            texDiffApplied = true;
            if (texDiffAnimated)
            {
                // cosine pulse; speed re-randomised at each turn
                texDiffTime += texDiffSpeed * texDiffRandSpeed * dt;
                if (texDiffTime > 0f && texDiffUp)
                {
                    texDiffUp = false;
                    texDiffRandSpeed = UnityEngine.Random.value * 5f + 1f;
                }
                else if (texDiffTime > Mathf.PI && !texDiffUp)
                {
                    // Example: at time 3.2, Repeat(3.2 + π, 2π) - π ≈ -3.08. The cosine then
                    // climbs from near 0 back toward 1.
                    texDiffTime = Mathf.Repeat(texDiffTime + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                    texDiffUp = true;
                    texDiffRandSpeed = UnityEngine.Random.value * 5f + 1f;
                }
                // Maps the cosine to 0..1: 0 at ±π and 1 at 0. With power 1 and intensity setting
                // 1 (multiplier 2), interp 0.5 writes 1.
                interp = (Mathf.Cos(texDiffTime) + 1f) * 0.5f;
            }
            for (int index = 0; index < slots.Count; index++)
            {
                // A slot without a power, or with the -1 marker, gets -1 written to _TexDiffColor.
                float power = texDiffPower != null && index < texDiffPower.Length ? texDiffPower[index] : -1f;
                slots[index].Material.SetFloat(TexDiffColorId,
                    power < 0f ? -1f : interp * power * texDiffIntensity);
            }
        }

        /// <summary>
        /// One-shot flags: each is set after the first write so later identical values can be
        /// skipped.
        /// </summary>
        private bool texDiffApplied, multiApplied, alphaApplied;
        private float alphaLast;

        /// <summary>
        /// Example: with wait 1, play 2 and target 0.2, at 2 s fade is (3 - 2) / 2 = 0.5, so alpha
        /// is 0.8 · 0.5 + 0.2 = 0.6; from 3 s it holds at 0.2.
        /// </summary>
        private void UpdateAlpha(float dt)
        {
            // wait, then fade over `play` seconds to `alpha`
            float wait = alphaEffect.F("wait");
            float play = alphaEffect.F("play");
            float target = alphaEffect.F("alpha");
            uint flags = alphaEffect.U("flags");
            alphaTimeSum = Mathf.Min(alphaTimeSum + dt, wait + play);

            float value;
            // Flag bit 0 jumps straight to the target alpha, without any wait or fade.
            if ((flags & 1u) != 0u)
            {
                value = target;
            }
            else if (alphaTimeSum >= wait && play > 0f)
            {
                float fade = Mathf.Clamp01((wait + play - alphaTimeSum) / play);
                value = (1f - target) * fade + target;
            }
            else
            {
                // Before the wait ends, or when play is 0 without the flag, alpha stays at 1.
                value = 1f;
            }

            if (alphaApplied && value == alphaLast) return;
            alphaApplied = true; alphaLast = value;
            foreach (Slot each in slots)
            {
                each.Material.SetFloat(AlphaId, value);
            }
        }
    }
}
