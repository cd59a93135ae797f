using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RanUnityClient.CharacterCreation;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Chained effect items are render effects, not characters: they hang under the wearer as "CharFX" and draw
    /// through the ordinary Unity renderers, so a child follows the wearer by itself.
    /// </summary>
    public static class RanCharEffectChain
    {
        /// <summary>
        /// Used both to find and destroy the previous holder and to name the new one, so every
        /// rebuild keeps a single live holder.
        /// </summary>
        public const string HolderName = "CharFX";

        /// <summary>
        /// Temporary stand-in model. It carries the same bone names, so lookups through the whole hierarchy
        /// must skip it.
        /// </summary>
        private const string ReplacedModelName = "Model (replaced)";
        // The stand-in models found at the start of Apply.
        private static System.Collections.Generic.List<Transform> applyReplaced;

        /// <summary>
        /// Set on each Apply from RanFxLevel.AdmitChar. When it is false, Spawn does nothing, star
        /// mist and forbidden-weapon effects are skipped, and glow shells are refreshed as not
        /// admitted. It keeps its last value between calls.
        /// </summary>
        private static bool applyAdmit = true;
        /// <summary>
        /// Internal so other classes can read the owner of the current rebuild; it holds the last
        /// Apply's value afterwards.
        /// </summary>
        internal static RanFxLevel.Owner ApplyOwner = RanFxLevel.Owner.Preview;
        /// <summary>
        /// A density of zero or less turns off glow shells, dynamic sky and star mist, just as a
        /// false admit flag does.
        /// </summary>
        internal static float ApplyDensity { get; private set; } = 1f;

        private static bool InReplacedModel(Transform t)
        {
            if (applyReplaced == null || t == null) return false;
            for (int i = 0; i < applyReplaced.Count; i++)
                if (applyReplaced[i] != null && t.IsChildOf(applyReplaced[i])) return true;
            return false;
        }

        /// <summary>
        /// Every single-particle asset the manifest references (type 0 defs with an .egp file, deduplicated),
        /// file name only.
        /// </summary>
        public static IEnumerable<string> AllSingleEgp()
        {
            // Runs only when the sequence is enumerated. Names are deduplicated case-insensitively
            // by file name, so "fx\Sword.egp" and "b/sword.EGP" yield "Sword.egp" once.
            HashSet<string> seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var asset = Resources.Load<TextAsset>("CharEffects/char-effects");
            if (asset == null) yield break;
            var root   = RanJson.Obj(RanJson.Parse(asset.text));
            var defs   = root != null ? RanJson.Arr(root["defs"]) : null;
            if (defs == null) yield break;

            foreach (var raw in defs)
            {
                var d = RanJson.Obj(raw);
                if (d == null || RanJson.I(d, "t", 0) != 0) continue;
                var file = RanJson.S(d, "file", "");
                if (string.IsNullOrEmpty(file)) continue;
                // Backslashes become slashes so GetFileName strips folder parts written with
                // either separator.
                var name = System.IO.Path.GetFileName(file.Replace('\\', '/'));
                if (name.EndsWith(".egp", System.StringComparison.OrdinalIgnoreCase) && seen.Add(name)) yield return name;
            }
        }

        /// <summary>Re-read the character effect state from its owner and rebuild it.</summary>
        public static void Refresh(GameObject characterRoot)
        {
            if (characterRoot == null) return;
            var st = characterRoot.GetComponent<RanCharEffectState>();
            if (st == null) return;

            try { Apply(characterRoot, st); }
            finally
            {
                applyReplaced = null;
            }
        }

        private static void Apply(GameObject root, RanCharEffectState st)
        {
            applyReplaced = null;
            for (int i = root.transform.childCount - 1; i >= 0; i--)
            {
                var ch = root.transform.GetChild(i);
                if (ch == null) continue;
                var nm = ch.name;
                if (nm == ReplacedModelName)
                {
                    (applyReplaced ?? (applyReplaced = new System.Collections.Generic.List<Transform>(1))).Add(ch);
                    continue;
                }
                // Renaming the old holder frees the name at once.
                if (nm != HolderName) continue;
                ch.name = "CharFX~dead";
                ch.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(ch.gameObject);
            }
            // The holder is created before the manifest check, so an early return still leaves the
            // old effects removed and an empty holder in place.
            var holder = new GameObject(HolderName);
            holder.transform.SetParent(root.transform, false);

            var owner = RanFxLevel.OwnerOf(root);
            applyAdmit = RanFxLevel.AdmitChar(owner);
            ApplyOwner = owner;
            ApplyDensity = RanFxLevel.CharDensity(owner);

            // Returns early only when the manifest reports not loaded and the probe lookup finds
            // nothing. The lookup runs only while Loaded is false.
            if (!RanCharEffectManifest.Loaded && RanCharEffectManifest.PieceOf("probe.cps") == null &&
                !RanCharEffectManifest.Loaded)
                return;

            // Skeleton look-up: name -> Transform of THAT model.
            var skeleton = new System.Collections.Generic.Dictionary<string, Transform>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (applyReplaced != null && InReplacedModel(t)) continue;
                // First occurrence wins.
                if (!skeleton.ContainsKey(t.name)) skeleton[t.name] = t;
            }

            Animator animator = null;
            if (applyReplaced == null)
            {
                animator = root.GetComponentInChildren<Animator>();
            }
            else
            {
                foreach (var a in root.GetComponentsInChildren<Animator>())
                    if (!InReplacedModel(a.transform)) { animator = a; break; }
            }

            var character = root.transform;
            var hair = RanHairDye.TryFind(root, out var hairPacked) ? hairPacked : st.HairColorPacked;
            var dyeHead  = hair != 0 ? CharacterCreation.RanHairColor.ToColor(hair) : Color.black;
            var dyeBody  = Color.black;

            // Self-body effect skins of the worn items, grouped by slot.
            var skinBySlot = new Dictionary<int, List<RanCharEffectManifest.Effect>>();
            // A name without an extension gets ".effskin_a" when the manifest has that array form,
            // else ".effskin". The array form spreads entries over several slots, while the single
            // form fills one slot.
            void AddSkin(string name)
            {
                if (string.IsNullOrEmpty(name)) return;
                if (!name.EndsWith(".effskin", System.StringComparison.OrdinalIgnoreCase) &&
                    !name.EndsWith(".effskin_a", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (RanCharEffectManifest.EffSkinArray(name + ".effskin_a") != null)
                        name += ".effskin_a";
                    else
                        name += ".effskin";
                }
                if (name.EndsWith(".effskin_a", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Every entry is appended to its slot's set.
                    var all = RanCharEffectManifest.EffSkinArray(name);
                    if (all == null) return;
                    foreach (var kv in all)
                    {
                        if (!skinBySlot.TryGetValue(kv.Key, out var set)) skinBySlot[kv.Key] = set = new List<RanCharEffectManifest.Effect>();
                        set.AddRange(kv.Value);
                    }
                }
                else if (RanCharEffectManifest.EffSkin(name, out var slot, out var effects))
                {
                    if (!skinBySlot.TryGetValue(slot, out var set)) skinBySlot[slot] = set = new List<RanCharEffectManifest.Effect>();
                    set.AddRange(effects);
                }
            }
            // Skins are appended in this item order, so a slot's list keeps that order.
            AddSkin(SelfBodyEffectOf(st.WeaponMid, st.WeaponSid));
            AddSkin(SelfBodyEffectOf(st.UpperMid, st.UpperSid));
            AddSkin(SelfBodyEffectOf(st.LowerMid, st.LowerSid));
            AddSkin(SelfBodyEffectOf(st.HeadMid, st.HeadSid));
            AddSkin(SelfBodyEffectOf(st.HandMid, st.HandSid));
            AddSkin(SelfBodyEffectOf(st.FootMid, st.FootSid));
            AddSkin(SelfBodyEffectOf(st.LHandMid, st.LHandSid));

            // Includes inactive tags. Each tag receives its piece's effects plus the skin effects
            // for its slot. The slot entry is removed once taken, so a second tag on the same slot
            // gets only its own piece effects.
            foreach (var tag in root.GetComponentsInChildren<RanPieceTag>(true))
            {
                if (applyReplaced != null && InReplacedModel(tag.transform)) continue;
                var piece   = RanCharEffectManifest.PieceOf(tag.Cps);
                var slot    = tag.Slot;
                var effects = new List<RanCharEffectManifest.Effect>();
                if (piece != null) effects.AddRange(piece.Effects);
                if (slot >= 0 && skinBySlot.TryGetValue(slot, out var extra))
                {
                    effects.AddRange(extra);
                    skinBySlot.Remove(slot);
                }
                var level = LevelForSlot(slot, st);
                // Only weapon slots 4 and 5 can be starlight or dynamic sky, and a starlight
                // weapon never uses dynamic sky.
                var starlight = (slot == 4 || slot == 5) && RanGlowShell.IsStarlight(effects);
                bool dynamicSky = (slot == 4 || slot == 5) && !starlight && RanGlowShell.IsDynamicSky(tag);

                // A bare "Uniform_-" piece is only logged here, and it is kept out of the
                // synthetic grade record below.
                var bareUniform = tag.Stem != null &&
                                  tag.Stem.StartsWith("Uniform_-", System.StringComparison.Ordinal);
                if (bareUniform && level > 0)
                    Debug.Log($"[grade] {tag.Label}: bare skin piece '{tag.Stem}' - no coat at level {level}");

                // A file-less tag that holds further pieces is a container, not a wearable piece.
                var containerTag = tag.Cps == null && tag.GetComponentsInChildren<RanPieceTag>(true).Length > 1;
                // Only slots 1–6 with a positive level can get the record. A level of 0 from
                // LevelForSlot, or any other slot, leaves the effects unchanged.
                if (level > 0 && !bareUniform && !containerTag && slot >= 1 && slot <= 6)
                {
                    // Graded body/weapon pieces without a grade record get a synthetic one.
                    if (!effects.Exists(x => x.Type == 8))
                    {
                        effects.Add(new RanCharEffectManifest.Effect
                        {
                            Type = 8,
                            Version = 262,
                            D = new Dictionary<string, object>
                            {
                                { "t", 8d },
                                { "v", 262d },
                                { "flag", 240d },
                                { "synthetic", true }
                            }
                        });
                    }
                }

                // Outside the world, a piece with no effects is detached and its glow is refreshed
                // empty. Inside the world, Attach runs even with an empty list.
                var evWorld = WorldNet.Instance != null;
                if (effects.Count == 0 && !evWorld)
                {
                    RanPieceEffect.Detach(tag.gameObject);
                    RanGlowShell.Refresh(tag, effects, applyAdmit && ApplyDensity > 0f, null, 0);
                    continue;
                }
                var vehicle = tag.Label != null && tag.Label.StartsWith("Vehicle");
                RanPieceEffect.Attach(tag.gameObject, piece, effects, level, dyeHead, dyeBody, !vehicle, evWorld);

                // The trace points are shared by the glow shell, the dynamic sky and every spawned
                // effect of this piece.
                var traces = RanTracePoint.Build(tag.gameObject, piece);

                // Only weapon slots without dynamic sky pass the weapon grade. Every other piece
                // passes 0.
                RanGlowShell.Refresh(tag, effects, applyAdmit && ApplyDensity > 0f, traces,
                    (slot == 4 || slot == 5) && !dynamicSky ? st.Weapon : 0);
                if (dynamicSky)
                {
                    RanGlowShell.BuildDynamicSky(tag, traces, st.Weapon, applyAdmit && ApplyDensity > 0f);
                }

                // Star mist needs admission and a positive density, and it is skipped for remote
                // owners on a crowded war map. A failure is logged and the loop goes on.
                if (starlight && applyAdmit && ApplyDensity > 0f)
                {
                    if (owner != RanFxLevel.Owner.Remote || !RanPvpClient.OnCrowdedWarMap)
                        try { RanForbiddenWeaponFx.AttachStarMist(tag.gameObject, holder, ApplyDensity); }
                        catch (Exception e) { Debug.LogWarning($"[CharFX] starlight mist failed - {e.Message}"); }
                }

                // Remote grade pieces stay bare on crowded war maps.
                if (tag.Cps == null || tag.Cps.IndexOf("_enchent+", System.StringComparison.OrdinalIgnoreCase) < 0 ||
                    owner != RanFxLevel.Owner.Remote || !RanPvpClient.OnCrowdedWarMap)
                {
                    foreach (var e in effects)
                    {
                        // Each effect is wrapped separately, so one failing type does not stop the
                        // piece's other effects.
                        try { Spawn(e, tag.gameObject, tag.transform, traces, character, animator, skeleton, holder); }
                        catch (Exception ex) { Debug.LogWarning($"[CharFX] {tag.Cps}: effect type {e.Type} failed - {ex.Message}"); }
                    }
                }
            }
            // Unmatched skin entries: only the bone-anchored types 24 and 27 need no piece.
            foreach (var kv in skinBySlot)
                foreach (var e in kv.Value)
                    if (e.Type == 24 || e.Type == 27)
                        Spawn(e, null, null, null, character, animator, skeleton, holder);

            // Each part uses the higher of the shown and real grade. The hand lights up when
            // either the weapon or the hand qualifies. lit gathers a summary such as "handx3
            // bodyx2".
            if (owner != RanFxLevel.Owner.Remote || !RanPvpClient.OnCrowdedWarMap)
            {
                var lit = new StringBuilder();
                SpawnGradeLightning(root, "hand", RanGradeCps.HasLightning(Mathf.Max(st.Weapon, st.RealWeapon))
                            || RanGradeCps.HasLightning(Mathf.Max(st.Hand, st.RealHand)),
                    character, animator, skeleton, holder, lit);
                SpawnGradeLightning(root, "body", RanGradeCps.HasLightning(Mathf.Max(st.Upper, st.RealUpper)),
                    character, animator, skeleton, holder, lit);
                SpawnGradeLightning(root, "leg", RanGradeCps.HasLightning(Mathf.Max(st.Lower, st.RealLower)),
                    character, animator, skeleton, holder, lit);
                SpawnGradeLightning(root, "foot", RanGradeCps.HasLightning(Mathf.Max(st.Foot, st.RealFoot)),
                    character, animator, skeleton, holder, lit);
                if (lit.Length > 0)
                    Debug.Log($"[CharFX] grade lightning on {root.name}: {lit} "
                            + $"(weapon +{st.Weapon}/{st.RealWeapon} upper +{st.Upper}/{st.RealUpper} "
                            + $"lower +{st.Lower}/{st.RealLower} hand +{st.Hand}/{st.RealHand} foot +{st.Foot}/{st.RealFoot} [shown/real under fashion], "
                            + $"admit={applyAdmit}, owner={owner})");
            }
            // Forbidden-weapon effects need admission and are skipped for remote owners on crowded
            // war maps. A failure is only logged.
            if (applyAdmit)
            {
                if (owner != RanFxLevel.Owner.Remote || !RanPvpClient.OnCrowdedWarMap)
                    try { RanForbiddenWeaponFx.Attach(root, holder, st.WeaponMid, st.WeaponSid, ApplyDensity); }
                    catch (Exception e) { Debug.LogWarning($"[CharFX] forbidden weapon fx failed - {e.Message}"); }
            }
        }

        /// <summary>
        /// Mounts the grade lightning of ONE body part on the current model, unless a worn piece already
        /// carries that part's own grade material.
        /// </summary>
        private static void SpawnGradeLightning(GameObject root, string part, bool wanted,
            Transform character, Animator animator, System.Collections.Generic.Dictionary<string, Transform> skeleton,
            GameObject holder, StringBuilder lit)
        {
            // Skipped when a worn piece already carries the part's "+7" grade material. Otherwise
            // the matching manifest piece is spawned without a piece object, so Spawn ignores
            // types 0, 1, 2 and 22 here.
            if (!wanted) return;
            if (HasPieceCps(root, "_bs_" + part + "_enchent+7")) return;
            var piece = RanCharEffectManifest.PieceOf("m_bs_" + part + "_enchent+7.cps");
            if (piece == null || piece.Effects == null)
            {
                Debug.LogWarning($"[CharFX] grade lightning: m_bs_{part}_enchent+7.cps is not in char-effects.json");
                return;
            }

            // n counts every effect whose Spawn did not throw, including types that Spawn ignores.
            int n = 0;
            foreach (var e in piece.Effects)
            {
                try { Spawn(e, null, null, null, character, animator, skeleton, holder); n++; }
                catch (Exception ex) { Debug.LogWarning($"[CharFX] grade lightning ({part}): effect type {e.Type} failed - {ex.Message}"); }
            }

            if (lit.Length > 0) lit.Append(' ');
            lit.Append(part).Append('x').Append(n);
        }

        /// <summary>`true` if THIS model wears a piece whose CPS name contains the part.</summary>
        private static bool HasPieceCps(GameObject root, string part)
        {
            foreach (var tag in root.GetComponentsInChildren<RanPieceTag>(true))
            {
                if (applyReplaced != null && InReplacedModel(tag.transform)) continue;
                if (tag.Cps != null && tag.Cps.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static int GradeLevel(int grade)
        {
            return RanPieceEffect.GradeEffectLevel(grade);
        }

        /// <summary>Effect level of the item worn at a slot.</summary>
        private static int LevelForSlot(int slot, RanCharEffectState st)
        {
            // Slot 1 is upper, 2 lower, 3 hand, 4 and 5 weapon, 6 foot. Any other slot gets level
            // 0.
            switch (slot)
            {
                case 1: return GradeLevel(st.Upper);
                case 2: return GradeLevel(st.Lower);
                case 3: return GradeLevel(st.Hand);
                case 4: case 5: return GradeLevel(st.Weapon);
                case 6: return GradeLevel(st.Foot);
                default: return 0;
            }
        }

        /// <summary>Resolves the worn item's self-body effect through its (mid, sid) row.</summary>
        private static string SelfBodyEffectOf(int mid, int sid)
        {
            // A mid of zero or below means no item is worn. The default sid of -1 is looked up as
            // sid 0.
            if (mid <= 0) return null;
            var row = RanItemTable.Get(mid, sid < 0 ? 0 : sid);
            return row?.SelfBodyEffect;
        }

        /// <param name="piece">Null for skin entries that have no owning piece.</param>
        private static void Spawn(RanCharEffectManifest.Effect e, GameObject piece, Transform pieceTransform,
            System.Collections.Generic.Dictionary<string, RanTracePoint> traces,
            Transform character, Animator animator, System.Collections.Generic.Dictionary<string, Transform> skeleton, GameObject holder)
        {
            // Types 0, 1 and 2 need a piece object, and type 22 needs its transform. Types 23, 24
            // and 27 anchor on the skeleton and run without one. Unlisted types are silently
            // ignored.
            if (!applyAdmit) return;
            switch (e.Type)
            {
                case 0: if (piece != null) RanCharSingle.Attach(piece, e, traces, character, animator, holder); break;
                case 1: if (piece != null) RanCharBlur.Attach(piece, e, traces, animator, holder); break;
                case 2: if (piece != null) RanCharBlur.Attach(piece, e, traces, animator, holder); break;
                case 22:
                    if (pieceTransform != null)
                        RanCharParticleSet.Attach(RanCharParticleSet.Kind.Particle, e, character, pieceTransform, skeleton, holder);
                    break;
                case 23: RanCharParticleSet.Attach(RanCharParticleSet.Kind.BonePos, e, character, pieceTransform, skeleton, holder); break;
                case 24: RanCharParticleSet.Attach(RanCharParticleSet.Kind.BoneList, e, character, pieceTransform, skeleton, holder); break;
                case 27: RanCharParticleSet.Attach(RanCharParticleSet.Kind.Line2Bone, e, character, pieceTransform, skeleton, holder); break;
                // Sound types are not played here.
                case 18: case 19: case 20: case 21: break;
            }
        }
    }

    /// <summary>
    /// Hair dye marker on an instantiated model.
    /// </summary>
    public sealed class RanHairDye : MonoBehaviour
    {
        public const string Marker = "HairDyeFix1021";

        public int Packed;

        /// <summary>
        /// Adds the marker when it is missing, otherwise overwrites its value.
        /// </summary>
        public static void Set(GameObject model, int packed)
        {
            if (model == null) return;
            var d = model.GetComponent<RanHairDye>();
            if (d == null) d = model.AddComponent<RanHairDye>();
            d.Packed = packed;
        }

        public static bool TryFind(GameObject root, out int packed)
        {
            packed = 0;
            if (root == null) return false;
            bool any = false;
            foreach (var d in root.GetComponentsInChildren<RanHairDye>(true))
            {
                // The stand-in model's copy of the marker is skipped.
                if (d == null || d.gameObject.name == "Model (replaced)") continue;
                packed = d.Packed;
                any = true;
            }
            return any;
        }
    }

    /// <summary>
    /// Worn item grades and ids of a character, read by the effect chain.
    /// </summary>
    public sealed class RanCharEffectState : MonoBehaviour
    {
        public int Sex;
        public int Weapon, Upper, Lower, Hand, Foot;

        /// <summary>
        /// The first rebuild happens when the component starts. Later changes to the fields take
        /// effect only through another Refresh call.
        /// </summary>
        private void Start() => RanCharEffectChain.Refresh(gameObject);

        /// <summary>
        /// Returns the existing component or adds one, so repeated calls share one state.
        /// </summary>
        public static RanCharEffectState Of(GameObject root)
        {
            var state = root.GetComponent<RanCharEffectState>();
            return state != null ? state : root.AddComponent<RanCharEffectState>();
        }

        /// <summary>
        /// The default -1 is read as sid 0 when the item row is looked up.
        /// </summary>
        public int WeaponSid = -1, UpperSid = -1, LowerSid = -1, HeadSid = -1, HandSid = -1, FootSid = -1, LHandSid = -1;
        /// <summary>
        /// The real grades take part only in the grade-lightning check, where the higher of shown
        /// and real is used, and in its log line.
        /// </summary>
        public int RealWeapon, RealUpper, RealLower, RealHand, RealFoot;
        public int WeaponMid, UpperMid, LowerMid, HeadMid, HandMid, FootMid, LHandMid;
        /// <summary>
        /// Used as the head dye only when no hair marker is found. A value of 0 means no dye.
        /// </summary>
        public int HairColorPacked;
    }
}
