/*
 * Builds replacement materials on the RAN/VisualMaterial shader for a character piece and animates
 * their vector inputs each frame. Attach reads the effect's material list and creates one new
 * material per entry whose fx name has a program. It binds that material's textures and blend
 * state and compiles up to four JSON expression trees into flat node arrays. It then puts the
 * material into the matching renderer slots and paints one frame. Update asks a RanPieceGate
 * whether to skip the frame; otherwise Tick advances the clock, writes the pass and colour headers
 * only when they change, and re-evaluates only the time-dependent trees. The component owns every
 * material it creates and destroys them in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>Evaluates <c>.vm</c> visual-material expression trees per frame and writes
    /// them into the piece's <b>existing</b> material instances (RanMaterialState style):
    /// same material objects, so the skin renderer's shared MPB and the character's
    /// clone/shared/recycle policies are untouched. Floats are computed on CPU exactly as
    /// the client's visitors do (<c>VisitDiffuseAlpha.cs:61-113</c> etc.); a vector slot
    /// wired to a non-float input truncates to <c>.x</c> in UE3, so only x is evaluated in
    /// the trees.
    /// Texture/cube rebinding is deliberately not done per frame ("don't rebuild tangents
    /// or heavy state on animation" rule); every stock visual material is panner/sine
    /// only, so this holds for them.</summary>
    public sealed class RanVisualMaterialPiece : MonoBehaviour
    {
        /// <summary>
        /// Cached for all instances after the first successful Shader.Find; while it stays null,
        /// each Attach call searches again.
        /// </summary>
        private static Shader vmShader;
        private const int VecCount = 4;
        /// <summary>
        /// May be null, in which case Tick uses pass 0 and white level and flow colours.
        /// </summary>
        private RanPieceEffect pieceEffect;
        /// <summary>
        /// Accumulates only the dt values that reach Tick, starting from the Tick(0) in Attach, so
        /// gated frames do not advance the animation.
        /// </summary>
        private float time;
        /// <summary>
        /// Built in Attach from the distinct slot renderers; Update builds a renderer-less one if
        /// it runs on a component that Attach never finished setting up.
        /// </summary>
        private RanPieceGate gate;
        private Color lastLevel;
        private Color lastFlow;
        /// <summary>
        /// False until the first Tick, which forces pass, light and flow to be written once
        /// whatever the cached values hold.
        /// </summary>
        private bool headerSet;
        /// <summary>
        /// Reset to 0 after every clean or skipped frame and passed by reference to
        /// RanFrameFault.Note, which decides when to disable the component.
        /// </summary>
        private int frameFaults;
        /// <summary>
        /// One entry per manifest material that compiled, in manifest order; each holds the only
        /// reference this component keeps to its Material.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Starts at -1 and headerSet starts false, so the first Tick always writes _Pass.
        /// </summary>
        private int lastPass = -1;

        private static readonly int Tex0Id = Shader.PropertyToID("_Tex0");
        private static readonly int Tex1Id = Shader.PropertyToID("_Tex1");
        private static readonly int Tex2Id = Shader.PropertyToID("_Tex2");
        private static readonly int Tex3Id = Shader.PropertyToID("_Tex3");
        private static readonly int Tex4Id = Shader.PropertyToID("_Tex4");
        private static readonly int Cube0Id = Shader.PropertyToID("_Cube0");
        private static readonly int ShininessId = Shader.PropertyToID("_ShininessTex");
        private static readonly int LevelFlowTexId = Shader.PropertyToID("_LevelFlowTex");
        private static readonly int ProgramId = Shader.PropertyToID("_Program");
        private static readonly int PassId = Shader.PropertyToID("_Pass");
        /// <summary>
        /// Vector slot s of every Entry is written to VecIds[s], so this array and VecCount must
        /// stay the same length.
        /// </summary>
        private static readonly int[] VecIds =
        {
            Shader.PropertyToID("_Vec0"), Shader.PropertyToID("_Vec1"),
            Shader.PropertyToID("_Vec2"), Shader.PropertyToID("_Vec3")
        };
        private static readonly int LightLevelId = Shader.PropertyToID("_LightLevel");
        private static readonly int LevelFlowColorId = Shader.PropertyToID("_LevelFlowColor");
        private static readonly int UserColor1Id = Shader.PropertyToID("_UserColor1");
        private static readonly int UserColor2Id = Shader.PropertyToID("_UserColor2");
        private static readonly int FAlphaId = Shader.PropertyToID("_FAlpha");
        private static readonly int AlphaRefId = Shader.PropertyToID("_AlphaRef");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        /// <summary>
        /// StaticsSet stays false until the first Tick, so static and missing trees are written
        /// exactly once. Trees[s] is null when the vm has fewer than s+1 vectors.
        /// </summary>
        private sealed class Entry
        {
            public Material Material;
            public bool StaticsSet;
            public Node[][] Trees = new Node[VecCount][];
            public bool[] Dynamic = new bool[VecCount];
            public float Alpha = 1f;
        }

        /// <summary>
        /// A and B index children in the same flat array (-1 for none). V holds a constant or a
        /// panner speed, and P holds a rotator speed or a sine's angular factor.
        /// </summary>
        private struct Node
        {
            public Op Op;
            public Vector4 V;
            public float P;
            public int A;
            public int B;
        }

        /// <summary>
        /// One is the default: unknown node types and malformed sine/add/sub/multiply nodes stay
        /// One and evaluate to Vector4.one.
        /// </summary>
        private enum Op : byte
        {
            One = 0,
            Const = 1,
            Panner = 2,
            Rotator = 3,
            Sine = 4,
            Add = 5,
            Mul = 6,
            Sub = 7,
            Time = 8,
        }

        /// <summary>
        /// Matches case-insensitively and treats null as empty; -1 makes Attach skip that material
        /// with a warning. Two names share program 1.
        /// </summary>
        public static int ProgramOf(string fx)
        {
            switch ((fx ?? "").ToLowerInvariant())
            {
                case "w_cos_preppy_body.vm": return 0;
                case "m_cos_preppy_foot.vm": case "w_cos_preppy_leg.vm": return 1;
                case "tiger_weapon_kk.vm": return 2;
                case "m_cos_preppy_body.vm": return 3;
                case "m_cos_preppy_leg.vm": return 4;
                case "sss_samle0000.vm": return 5;
                case "mob_hb_bulldzer_vm.vm": return 6;
                case "mob_hb_bulldzer0_vm.vm": return 7;
                case "mob_chainsaw01.vm": return 8;
                case "mob_chainsaw02.vm": return 9;
                case "tiger_weapon00.vm": return 10;
                case "tiger_weapon01.vm": return 11;
                default: return -1;
            }
        }

        // Flattens one expression node (and its children) into the list; returns its index.
        private static int Compile(Dictionary<string, object> node, Dictionary<string, Vector4> prms, List<Node> into, ref bool dynamic)
        {
            // The slot is reserved before any child is compiled, so a parent always precedes its
            // children and the root is index 0, which Tick relies on. Example: add(const 2, time)
            // flattens to [Add A=1 B=2, Const 2, Time].
            int index = into.Count;
            into.Add(default(Node));
            var n = new Node { Op = Op.One, A = -1, B = -1 };
            string type = RanJson.S(node, "type", "");
            var children = RanJson.L(node, "children");
            switch (type)
            {
                case "const":
                {
                    var v = RanJson.Floats(node, "value", 1, 0f);
                    n.Op = Op.Const; n.V = new Vector4(v[0], 0f, 0f, 0f);
                    break;
                }
                case "const2":
                {
                    var v = RanJson.Floats(node, "value", 2, 0f);
                    n.Op = Op.Const; n.V = new Vector4(v[0], v[1], 0f, 0f);
                    break;
                }
                case "const3":
                {
                    var v = RanJson.Floats(node, "value", 3, 0f);
                    n.Op = Op.Const; n.V = new Vector4(v[0], v[1], v[2], 0f);
                    break;
                }
                case "const4":
                {
                    var v = RanJson.Floats(node, "value", 4, 0f);
                    n.Op = Op.Const; n.V = new Vector4(v[0], v[1], v[2], v[3]);
                    break;
                }
                case "panner":
                {
                    var v = RanJson.Floats(node, "speed", 2, 0f);
                    n.Op = Op.Panner; n.V = new Vector4(v[0], v[1], 0f, 0f);
                    dynamic = true;
                    break;
                }
                case "rotator":
                    n.Op = Op.Rotator;
                    n.P = RanJson.F(node, "speed", 0f);
                    dynamic = true;
                    break;
                case "sine":
                {
                    // A wrong child count breaks before Op is set, so the node stays One and no
                    // children are compiled.
                    if (children == null || children.Count != 1) break;
                    float period = RanJson.F(node, "period", 0f);
                    n.Op = Op.Sine;
                    // Turns the period into an angular factor: period 4 gives 1.5708, so sin
                    // repeats every 4 units of input. A period of zero or less uses 1, which is
                    // sin of the raw input.
                    n.P = period > 0f ? 6.2831855f / period : 1f;
                    n.A = Compile(RanJson.Obj(children[0]), prms, into, ref dynamic);
                    break;
                }
                case "add":
                case "sub":
                case "multiply":
                    if (children == null || children.Count != 2) break;
                    // Any other matched type here is "sub".
                    n.Op = type == "add" ? Op.Add : type == "multiply" ? Op.Mul : Op.Sub;
                    n.A = Compile(RanJson.Obj(children[0]), prms, into, ref dynamic);
                    n.B = Compile(RanJson.Obj(children[1]), prms, into, ref dynamic);
                    break;
                case "time":
                    n.Op = Op.Time;
                    dynamic = true;
                    break;
                case "vecparam":
                {
                    string name = RanJson.S(node, "name", "");
                    n.Op = Op.Const;
                    // An entry in the material's params overrides the vm's own default value, and
                    // w is forced to 1 either way.
                    if (!string.IsNullOrEmpty(name) && prms.TryGetValue(name, out var p))
                        n.V = new Vector4(p.x, p.y, p.z, 1f);
                    else
                    {
                        var v = RanJson.Floats(node, "value", 3, 0f);
                        n.V = new Vector4(v[0], v[1], v[2], 1f);
                    }
                    break;
                }
            }
            into[index] = n;
            return index;
        }

        /// <summary>
        /// Each slot tuple is (renderer, material slot index, manifest material index). Returns
        /// null if the piece is missing or the shader is missing. It returns before building a gate
        /// or painting if the effect has no materials list.
        /// </summary>
        public static RanVisualMaterialPiece Attach(GameObject pieceObject, RanCharEffectManifest.Effect e, List<ValueTuple<Renderer, int, int>> slots, Color hairColor, Color subColor)
        {
            if (pieceObject == null || e == null) return null;
            if (vmShader == null) vmShader = Shader.Find("RAN/VisualMaterial");
            if (vmShader == null)
            {
                Debug.LogWarning("[CharFX] RAN/VisualMaterial shader is missing (Resources/Shaders).");
                return null;
            }
            var old = pieceObject.GetComponent<RanVisualMaterialPiece>();
            // Unity's Destroy is deferred, so the old component's OnDestroy frees its materials
            // later while the new component is already attached.
            if (old != null) Destroy(old);
            var vm = pieceObject.AddComponent<RanVisualMaterialPiece>();
            vm.pieceEffect = pieceObject.GetComponent<RanPieceEffect>();
            var mats = RanJson.L(e.D, "materials");
            if (mats == null) return vm;

            // client-shared globals: CommonParticleShadingEnv.cpp:835-872 binds these at
            // env scope, so every .vm pixel reads the same objects.
            var shin = RanCharEffectManifest.Texture("Shininess.dds");
            var levelFlow = RanCharEffectManifest.Texture("level_flow.dds");
            for (int mi = 0; mi < mats.Count; mi++)
            {
                var mp = RanJson.Obj(mats[mi]);
                var fx = mp != null ? RanJson.S(mp, "fx", "") : null;
                if (string.IsNullOrEmpty(fx)) continue;
                var vmj = RanCharEffectManifest.Vm(fx);
                int prog = ProgramOf(fx);
                // No entry is added, so renderer slots that point at this material index keep
                // whatever material they already had.
                if (vmj == null || prog < 0)
                {
                    Debug.LogWarning("[CharFX] " + pieceObject.name + ": visual material " + fx + " has no port.");
                    continue;
                }

                // A fresh material per entry. This component owns it, and OnDestroy destroys it.
                var mat = new Material(vmShader) { name = fx };
                mat.SetFloat(ProgramId, prog);

                // manifest overrides (resref precedence); index order mirrors the enum
                var texPaths = RanJson.L(mp, "textures");
                var texList = RanJson.L(vmj, "textures");
                // The material's own texture list is used only if its count matches the vm's list;
                // otherwise the vm's textures are used.
                if (texPaths == null || texList == null || texPaths.Count != texList.Count) texPaths = texList;
                int[] texIds = { Tex0Id, Tex1Id, Tex2Id, Tex3Id, Tex4Id };
                if (texPaths != null)
                {
                    // At most five textures are bound; paths that fail to load leave that property
                    // unset.
                    for (int i = 0; i < texPaths.Count && i < texIds.Length; i++)
                    {
                        var t = RanCharEffectManifest.Texture(texPaths[i] as string);
                        if (t != null) mat.SetTexture(texIds[i], t);
                    }
                }
                var cubes = RanJson.L(vmj, "cubes");
                // Whatever the cube count, only the single cube map from the manifest is bound to
                // _Cube0.
                if (cubes != null && cubes.Count > 0)
                {
                    var cm = RanCharEffectManifest.CubeMap();
                    if (cm != null) mat.SetTexture(Cube0Id, cm);
                }
                if (shin != null) mat.SetTexture(ShininessId, shin);
                if (levelFlow != null) mat.SetTexture(LevelFlowTexId, levelFlow);
                mat.SetColor(UserColor1Id, hairColor);
                mat.SetColor(UserColor2Id, subColor);

                // blend binding: base.fx DiffuseAlpha MRT0 arm
                int blend = RanJson.I(vmj, "blend", 0);
                float fAlpha = 1f;
                if (blend == 1)
                {
                    mat.SetFloat(AlphaRefId, 0.2509804f); // MASK_ALPHA_DEFAULT / 255
                    mat.renderQueue = 2450;
                }
                else if (blend == 2)
                {
                    // gemstone arm (base.fx:172-177): additive, FALPHA 1
                    mat.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One); mat.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.One);
                    mat.SetFloat(ZWriteId, 0f); mat.SetFloat(AlphaRefId, -1f);
                    mat.renderQueue = 3000;
                }
                else mat.SetFloat(AlphaRefId, -1f);
                mat.SetFloat(FAlphaId, fAlpha);
                // 2 is CullMode.Back in Unity's culling enum.
                mat.SetFloat(CullId, 2f);

                var entry = new Entry { Material = mat, Alpha = fAlpha };
                var overrides = new Dictionary<string, Vector4>();
                var prms = RanJson.Obj(mp.TryGetValue("params", out var po) ? po : null);
                // Each params value is read as four floats keyed by name; Compile consults these
                // for vecparam nodes.
                if (prms != null) foreach (var kv in prms)
                {
                    var p = RanJson.Floats(RanJson.Obj(kv.Value), "value", 4, 0f);
                    overrides[kv.Key] = new Vector4(p[0], p[1], p[2], p[3]);
                }

                var vectors = new List<Dictionary<string, object>>();
                var vj = RanJson.L(vmj, "vectors");
                if (vj != null) foreach (var it in vj)
                {
                    var o = RanJson.Obj(it);
                    if (o != null) vectors.Add(o);
                }
                var tree = new List<Node>();
                // Only the first four vectors are compiled. The shared list is cleared per slot
                // and copied with ToArray, so each slot gets its own array.
                for (int s = 0; s < 4 && s < vectors.Count; s++)
                {
                    tree.Clear();
                    bool dyn = false;
                    // dyn turns true if any node is a panner, rotator or time, so a sine over
                    // constants is static and written only once.
                    Compile(vectors[s], overrides, tree, ref dyn);
                    entry.Trees[s] = tree.ToArray();
                    entry.Dynamic[s] = dyn;
                }
                vm.entries.Add(entry);

                // assign to the resolved slots
                foreach (var sl in slots)
                {
                    // Item3 selects the manifest material and Item2 the slot; a slot index past
                    // the renderer's array is skipped.
                    if (sl.Item3 != mi || sl.Item1 == null) continue;
                    var arr = sl.Item1.sharedMaterials;
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back for the change to apply.
                    if (sl.Item2 < arr.Length) { arr[sl.Item2] = mat; sl.Item1.sharedMaterials = arr; }
                }

                // tangent frames: 53% ship without TANGENT (diagnostics/12). mat_local already
                // recalculated readable placeholder meshes' tangents pre-bake; this catches
                // placeholders that only became readable at ConvertToInstance. Never on a tick.
                foreach (var r in pieceObject.GetComponentsInChildren<Renderer>(true))
                {
                    // Runs on every material iteration. Once a mesh has tangents the check fails,
                    // so each mesh is recalculated at most once.
                    var m = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                    if (m != null && m.isReadable && (m.tangents == null || m.tangents.Length == 0)) m.RecalculateTangents();
                }
            }

            // distinct target renderers (head shells can share the gate)
            var rends = new List<Renderer>();
            // Duplicate renderers are dropped so the gate sees each renderer once.
            foreach (var sl in slots) if (sl.Item1 != null && !rends.Contains(sl.Item1)) rends.Add(sl.Item1);
            vm.gate = new RanPieceGate(pieceObject.transform, rends.ToArray());
            // Writes the header and every vector slot so the material shows computed values before
            // the first ungated Update.
            vm.Tick(0f); // paint the first frame even while gated
            return vm;
        }

        private void OnDestroy()
        {
            foreach (var en in entries) if (en.Material != null) Destroy(en.Material);
        }

        private void Update()
        {
            try
            {
                // Fallback for a component whose Attach returned before the gate was built.
                if (gate == null) gate = new RanPieceGate(transform, null);
                float dt;
                // A skipped frame also counts as clean, so it resets the fault counter.
                if (gate.Skip(Time.deltaTime, out dt)) { frameFaults = 0; return; }
                Tick(dt);
                frameFaults = 0;
            }
            catch (Exception ex)
            {
                // When Note returns true the component disables itself, which stops Update from
                // running.
                if (RanFrameFault.Note("RanVisualMaterialPiece.Update", ex, ref frameFaults, true)) enabled = false;
            }
        }

        private void Tick(float dt)
        {
            time += dt;
            int pass = 0;
            Color level = Color.white, flow = Color.white;
            if (pieceEffect != null) { pass = pieceEffect.VmPassIndex; level = pieceEffect.VmLevelColor; flow = pieceEffect.VmLevelFlowColor; }
            // The change flags are computed before the cached values are overwritten on the next
            // line.
            bool setPass = !headerSet || pass != lastPass;
            bool setLight = !headerSet || !RanPieceGate.Same(level, lastLevel);
            bool setFlow = !headerSet || !RanPieceGate.Same(flow, lastFlow);
            headerSet = true; lastPass = pass; lastLevel = level; lastFlow = flow;
            foreach (var en in entries)
            {
                var mat = en.Material;
                // change-gated like every RAN/* header: shared material, N instances
                if (setPass) mat.SetFloat(PassId, pass);
                if (setLight) mat.SetColor(LightLevelId, level);
                if (setFlow) mat.SetColor(LevelFlowColorId, flow);
                for (int s = 0; s < VecCount; s++)
                {
                    var tree = en.Trees[s];
                    // A missing tree zeroes its vector once, on the first Tick only.
                    if (tree == null) { if (!en.StaticsSet) mat.SetVector(VecIds[s], Vector4.zero); continue; }
                    // Dynamic trees are evaluated every tick; static ones only on the first.
                    if (en.Dynamic[s] || !en.StaticsSet) mat.SetVector(VecIds[s], Eval(tree, 0));
                }
                en.StaticsSet = true;
            }
        }

        /// <summary>
        /// Recursive, starting at the root index 0. Children contribute only their x component;
        /// combining nodes fill y, z and w with 1. Example: speed (0.5, 0) at time 2 gives (1, 0,
        /// 1, 1).
        /// </summary>
        private Vector4 Eval(Node[] t, int i)
        {
            ref var n = ref t[i];
            switch (n.Op)
            {
                case Op.Const: return n.V;
                case Op.Panner: return new Vector4(n.V.x * time, n.V.y * time, 1f, 1f);
                case Op.Rotator:
                {
                    // RotatorExpression::ExpressionRotator (Expressions.cpp:1479-1504): output
                    // float2 row-vector mul with M = [cos,sin,-sin,cos] and CENTER (0.5,0.5)
                    float a = Mathf.PI * time * n.P / 180f, c = Mathf.Cos(a), s = Mathf.Sin(a);
                    return new Vector4(c, s, -s, c);
                }
                case Op.Sine: return new Vector4(Mathf.Sin(Eval(t, n.A).x * n.P), 1f, 1f, 1f);
                case Op.Add: return new Vector4(Eval(t, n.A).x + Eval(t, n.B).x, 1f, 1f, 1f);
                case Op.Mul: return new Vector4(Eval(t, n.A).x * Eval(t, n.B).x, 1f, 1f, 1f);
                case Op.Sub: return new Vector4(Eval(t, n.A).x - Eval(t, n.B).x, 1f, 1f, 1f);
                case Op.Time: return new Vector4(time, 1f, 1f, 1f);
            }
            // Reached by One nodes and by any Op without a case.
            return Vector4.one;
        }
    }
}
