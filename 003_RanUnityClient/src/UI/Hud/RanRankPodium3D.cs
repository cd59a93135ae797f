/*
 * Shows the top three ranked characters standing on a lit podium, drawn by a private camera into a
 * RenderTexture that a UI RawImage displays. Create adds the component to the RawImage and runs
 * Build, which makes the texture, camera, lights and pedestals far from the world and frames the
 * shot. SetFigures then builds one character model per rank through the shared assembler, scales
 * it to a fixed height, and reframes the camera around the tallest figure. The podium layer is
 * kept off every other camera, rechecked once a second, and restored when the component is
 * destroyed.
 */
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using RanUnityClient.World;
using static RanUnityClient.World.WorldNet;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The top-3 ranking character models standing on a podium.
    ///
    /// It reuses the 3D character pipeline: the same <see cref="CharacterAssembler"/> parts, the
    /// same locomotion controller, the same held-weapon carry (sheathed), and the same
    /// <see cref="RanEffSkin"/> per-player effects. The equipment ids are the ones the ranked
    /// character is wearing.
    ///
    /// The models are built far away from the world and rendered by a private camera into a
    /// <see cref="RenderTexture"/> that drives a <see cref="RawImage"/>'s <c>texture</c>, composited
    /// through the <c>RAN/UIPremultiplied</c> material.
    /// </summary>
    public sealed class RanRankPodium3D : MonoBehaviour
    {
        /// <summary>
        /// Everything needed to put one rank's model together.
        /// </summary>
        public sealed class Figure
        {
            /// <summary>
            /// Appearance and equipment ids for the ranked character, passed field by field to the
            /// assembler, the locomotion controller and the effect attachers.
            /// </summary>
            public SpawnLook Look;

            /// <summary>
            /// Identity of the character this model represents. A figure is only rebuilt when its
            /// key changes; a null key always rebuilds.
            /// </summary>
            public string Key;
        }

        /// <summary>
        /// Every podium object is a child of the scene root, which is placed far away from the
        /// world so the world cameras and lights do not reach it.
        /// </summary>
        private static readonly Vector3 SceneOrigin = new Vector3(-60000f, -20000f, 0f);

        // Layer the podium camera and lights cull to; it is masked out of every other camera.
        private const int PodiumLayer = 27;

        /// <summary>
        /// Podium units every model body is scaled to, whatever the height of its own bounds.
        /// </summary>
        private const float FigureHeight = 170f;
        /// <summary>
        /// Pedestal diameter. The Unity cylinder primitive is one unit across and two units tall,
        /// so an x scale of 118 gives 118 units.
        /// </summary>
        private const float PedestalW = 118f;

        /// <summary>
        /// Each per-rank array is indexed 0 to 2 for ranks 1 to 3. Rank 1 stands in the centre on
        /// the tallest block. The camera is turned 180 degrees, so +150 appears on the viewer's
        /// left.
        /// </summary>
        private static readonly float[] PedestalX = { 0f, 150f, -150f };
        /// <summary>
        /// Heights of the pedestal tops. Figures stand on these and the label positions are
        /// projected from them.
        /// </summary>
        private static readonly float[] PedestalH = { 66f, 42f, 26f };
        /// <summary>
        /// Side figures are turned slightly, -14 and +14 degrees, toward the centre.
        /// </summary>
        private static readonly float[] FigureYaw = { 0f, -14f, 14f };
        /// <summary>
        /// Body colours for gold, silver and bronze, in rank order.
        /// </summary>
        private static readonly Color[] Metal =
        {
            new Color(1f, 0.8f, 0.32f),
            new Color(0.8f, 0.85f, 0.92f),
            new Color(0.85f, 0.52f, 0.3f)
        };

        /// <summary>
        /// RawImage that shows the render. It is set once in Create, and Build relies on it being
        /// set.
        /// </summary>
        private RawImage output;
        private RenderTexture renderTexture;
        private Camera cam;
        private GameObject sceneRoot;
        /// <summary>
        /// Null when the shader cannot be found. The RawImage then keeps its default material.
        /// </summary>
        private Material composite;   // RAN/UIPremultiplied instance the render is remapped through
        /// <summary>
        /// Holds every material MakeMat creates so OnDestroy can free them. BuildPedestals makes
        /// exactly 8 (2 for the stage, 2 for each of 3 ranks). Materials beyond the capacity would
        /// not be tracked.
        /// </summary>
        private Material[] owned = new Material[8];
        private int ownedCount;
        /// <summary>
        /// Unscaled time of the next layer and camera sweep in Update.
        /// </summary>
        private float nextSweepAt;
        /// <summary>
        /// Incremented on every SetFigures call. Delayed content callbacks compare against it so
        /// that only the latest build triggers a rebuild.
        /// </summary>
        private int buildGeneration;
        /// <summary>
        /// Top of the tallest figure in podium units. FrameCamera raises anything below 230 to 230.
        /// </summary>
        private float topY = 260f;
        /// <summary>
        /// Parallel to figureKeys, indexed by rank. A slot is null when that rank has no model.
        /// </summary>
        private readonly GameObject[] figures = new GameObject[3];
        private readonly string[] figureKeys = new string[3];
        /// <summary>
        /// Cameras whose culling mask had the podium bit cleared by this component. A camera can
        /// appear more than once, which is harmless because restoring ORs the bit back in.
        /// </summary>
        private readonly List<Camera> maskedCameras = new List<Camera>();

        /// <summary>Raised after the camera has been re-framed.</summary>
        public System.Action Framed;

        /// <summary>
        /// Returns null for a null target. Build runs before returning, so the camera exists and
        /// ViewportOf gives real positions immediately.
        /// </summary>
        public static RanRankPodium3D Create(RawImage target)
        {
            if (target == null) return null;
            RanRankPodium3D podium = target.gameObject.AddComponent<RanRankPodium3D>();
            podium.output = target;
            podium.Build();
            return podium;
        }

        private void Build()
        {
            Vector2 size = output.rectTransform.rect.size;
            // Before layout has run, the rect can be zero sized, so sizeDelta is used instead.
            if (size.x < 1f || size.y < 1f) size = output.rectTransform.sizeDelta;
            // Falls back to square when neither size is usable.
            float aspect = size.x > 1f && size.y > 1f ? size.x / size.y : 1f;
            int height = RanPage.IsLite ? 560 : 720;
            // For example, an 800 by 400 rect gives aspect 2, and 720 times 2 is 1440, clamped to
            // 1280. The camera aspect is still set from the rect, so the picture keeps the
            // RawImage's shape.
            int width = Mathf.Clamp(Mathf.RoundToInt(height * aspect), 256, 1280);

            // 16-bit depth buffer so figures and pedestals sort correctly. Multisampling is turned
            // off.
            renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                name = "RankPodiumRT",
                antiAliasing = 1
            };
            renderTexture.Create();
            output.texture = renderTexture;
            output.color = Color.white;
            output.raycastTarget = false;

            // Looks the shader up by name first, then loads it from Resources if that fails.
            Shader shader = Shader.Find("RAN/UIPremultiplied") ?? Resources.Load<Shader>("Shaders/RanUIPremultiplied");
            if (shader != null)
            {
                composite = new Material(shader) { name = "RankPodiumComposite" };
                output.material = composite;
            }

            sceneRoot = new GameObject("RankPodiumScene");
            sceneRoot.transform.position = SceneOrigin;

            GameObject camGo = new GameObject("RankPodiumCamera");
            camGo.transform.SetParent(sceneRoot.transform, false);
            cam = camGo.AddComponent<Camera>();
            cam.targetTexture = renderTexture;
            cam.aspect = aspect;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Clears to fully transparent black so only the podium and figures show through the
            // premultiplied composite.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.orthographic = false;
            cam.fieldOfView = 26f;
            // Renders only the podium layer, so anything else that reaches this far region stays
            // invisible.
            cam.cullingMask = 1 << PodiumLayer;
            // The camera sits roughly 740 units from its target, so these clip planes comfortably
            // contain the scene.
            cam.nearClipPlane = 10f;
            cam.farClipPlane = 4000f;

            AddLight("Key", 1.1f, new Vector3(24f, -150f, 0f), new Color(1f, 0.97f, 0.92f));
            AddLight("Fill", 0.45f, new Vector3(10f, -215f, 0f), new Color(0.78f, 0.84f, 1f));
            AddLight("Rim", 0.7f, new Vector3(18f, 20f, 0f), new Color(0.75f, 0.7f, 1f));

            BuildPedestals();
            FrameCamera();
            MaskFromWorldCameras();
        }

        private void AddLight(string name, float intensity, Vector3 euler, Color color)
        {
            GameObject go = new GameObject("RankPodium" + name);
            go.transform.SetParent(sceneRoot.transform, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            // Lights affect only the podium layer, so they do not light the world.
            light.cullingMask = 1 << PodiumLayer;
            go.transform.rotation = Quaternion.Euler(euler);
        }

        /// <summary>
        /// Sets both render-pipeline and built-in property names because either shader family may
        /// be the one found. Returns null when no shader is found, and Cylinder then leaves the
        /// primitive's default material in place.
        /// </summary>
        private Material MakeMat(Color c, float metallic, float smooth, bool unlit)
        {
            Shader shader = unlit
                ? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")
                : Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) return null;

            Material m = new Material(shader) { name = "RankPodiumMat" };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (ownedCount < owned.Length) owned[ownedCount++] = m;
            return m;
        }

        private void Cylinder(string name, Vector3 localPos, Vector3 scale, Material m)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            // The collider is removed so the primitive takes no part in physics or raycasts.
            // Destroy is deferred to the end of the frame.
            if (col != null) Destroy(col);
            go.transform.SetParent(sceneRoot.transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            if (r != null && m != null)
            {
                r.sharedMaterial = m;
                // Shadow casting is turned off only when the material was applied.
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            go.layer = PodiumLayer;
        }

        private void BuildPedestals()
        {
            Material stage = MakeMat(new Color(0.16f, 0.15f, 0.3f), 0.4f, 0.6f, false);
            Material stageRim = MakeMat(new Color(0.55f, 0.45f, 1f), 0f, 0f, true);
            // A y scale of 6 on a 2-unit-tall cylinder gives 12 units, centred at -6, so the stage
            // spans -12 to 0 and its top is at the floor.
            Cylinder("Stage", new Vector3(0f, -6f, 0f), new Vector3(470f, 6f, 150f), stage);
            Cylinder("StageRim", new Vector3(0f, 0.2f, 0f), new Vector3(474f, 0.5f, 152f), stageRim);

            for (int i = 0; i < 3; i++)
            {
                Material body = MakeMat(Metal[i], i == 0 ? 0.9f : 0.85f, i == 0 ? 0.78f : 0.7f, false);
                Material rim = MakeMat(Color.Lerp(Metal[i], Color.white, 0.45f), 0f, 0f, true);
                float h = PedestalH[i];
                // Half-height scale centred at half height makes the block span exactly 0 to h. A
                // depth of 96.76 puts its front edge at z 48.38, which ViewportOf uses.
                Cylinder("Pedestal" + (i + 1), new Vector3(PedestalX[i], h * 0.5f, 0f), new Vector3(PedestalW, h * 0.5f, 96.76f), body);
                // 2.8 units tall, spanning h-2.6 to h+0.2, and slightly wider and deeper than the
                // body, so it reads as a lip on top.
                Cylinder("PedestalRim" + (i + 1), new Vector3(PedestalX[i], h - 1.2f, 0f), new Vector3(123f, 1.4f, 101.76f), rim);
            }
        }

        private void FrameCamera()
        {
            // Example with topY 260: top 260, bottom -70.2, halfHeight (270.4 + 70.2) / 2 = 170.3,
            // aim point y 100.1.
            float top = Mathf.Max(230f, topY);
            float bottom = -top * 0.27f;
            float halfHeight = (top * 1.04f - bottom) * 0.5f;
            float halfWidth = 255f;
            float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Uses the larger of the distances needed to fit the height and to fit 255 units
            // half-width. At fov 26, tan 13 degrees is about 0.231, so the height needs about 737.
            // At aspect 1.5, the width needs about 736. The aspect is floored at 0.3 to avoid huge
            // distances.
            float distance = Mathf.Max(halfHeight / tanHalf, halfWidth / (tanHalf * Mathf.Max(0.3f, cam.aspect)));
            Vector3 target = new Vector3(0f, bottom + halfHeight, 0f);
            // Pitched 6 degrees down and turned to look along -z at the front of the pedestals.
            Quaternion rot = Quaternion.Euler(6f, 180f, 0f);
            cam.transform.localRotation = rot;
            // Backs the camera off from the aim point along its view direction.
            cam.transform.localPosition = target - rot * Vector3.forward * distance;
            Framed?.Invoke();
        }

        /// <summary>Viewport position of a pedestal's front edge, at its top or at the floor.</summary>
        public Vector2 ViewportOf(int rankIndex, bool top)
        {
            // An out-of-range rank or a missing camera returns the viewport centre.
            if (cam == null || rankIndex < 0 || rankIndex > 2) return new Vector2(0.5f, 0.5f);
            float y = top ? PedestalH[rankIndex] : 0f;
            Vector3 world = sceneRoot.transform.TransformPoint(new Vector3(PedestalX[rankIndex], y, 48.38f));
            Vector3 vp = cam.WorldToViewportPoint(world);
            return new Vector2(vp.x, vp.y);
        }

        /// <summary>Viewport position just above the head of a rank's figure.</summary>
        public Vector2 HeadViewportOf(int rankIndex)
        {
            // Without a camera or a valid rank, returns a point near the top centre.
            if (cam == null || rankIndex < 0 || rankIndex > 2) return new Vector2(0.5f, 0.9f);
            // 8 units above the nominal figure height on top of the pedestal.
            Vector3 world = sceneRoot.transform.TransformPoint(new Vector3(PedestalX[rankIndex], PedestalH[rankIndex] + FigureHeight + 8f, 0f));
            Vector3 vp = cam.WorldToViewportPoint(world);
            return new Vector2(vp.x, vp.y);
        }

        public void SetFigures(Figure[] figs, bool force = false)
        {
            // Bumped before building so any callback registered by an earlier call becomes stale.
            buildGeneration++;
            for (int i = 0; i < 3; i++)
            {
                // Missing entries and a short or null array clear that rank.
                Figure fig = figs != null && i < figs.Length ? figs[i] : null;
                string key = fig != null ? fig.Key : null;
                // A slot is kept only when its non-null key is unchanged, its model exists, and
                // force is not set. Null keys, and therefore empty slots, are torn down every
                // time.
                if (!force && key != null && key == figureKeys[i] && figures[i] != null) continue;

                if (figures[i] != null)
                {
                    Destroy(figures[i]);
                    figures[i] = null;
                }
                figureKeys[i] = null;
                if (fig != null)
                {
                    // If assembly fails, the empty root is still stored under the key, so a later
                    // call with the same key keeps it.
                    figures[i] = BuildFigure(i, fig.Look, buildGeneration, figs);
                    figureKeys[i] = key;
                }
            }

            float highest = 0f;
            for (int i = 0; i < 3; i++)
            {
                // 183.6 is FigureHeight times 1.08, leaving headroom above the head. With all
                // three present, the highest top is 66 + 183.6 = 249.6. With none present it is
                // 66, which FrameCamera raises to 230.
                float figureTop = figures[i] != null ? 183.6f : 0f;
                highest = Mathf.Max(highest, PedestalH[i] + figureTop);
            }
            topY = highest;
            FrameCamera();
        }

        private GameObject BuildFigure(int i, SpawnLook l, int generation, Figure[] all)
        {
            GameObject root = new GameObject("RankFigure" + (i + 1));
            root.AddComponent<RanPodiumFigure>();
            root.transform.SetParent(sceneRoot.transform, false);
            root.transform.localPosition = new Vector3(PedestalX[i], PedestalH[i], 0f);
            root.transform.localRotation = Quaternion.Euler(0f, FigureYaw[i], 0f);

            int beltMid = l.BeltMid;
            int beltSid = l.BeltSid;
            // A hidden belt is sent as mid 0 and sid -1, the same pair used here for empty aura
            // and unused slots.
            if (RanFxLevel.HideRemoteAura(beltMid, beltSid))
            {
                beltMid = 0;
                beltSid = -1;
            }

            int auraMid = 0;
            int auraSid = -1;
            // An aura is used only when its mid is positive, not 65535, and not hidden by the
            // effect level setting.
            if (l.AuraMid > 0 && l.AuraMid != 65535 && !RanFxLevel.HideRemoteAura(l.AuraMid, l.AuraSid))
            {
                auraMid = l.AuraMid;
                auraSid = l.AuraSid;
            }

            // int.MinValue marks "no weapon look" and is checked again when effects are attached.
            int lookMid = CharacterAssembler.HasWeaponLook(l.LookMid) ? l.LookMid : int.MinValue;
            int lookSid = lookMid == int.MinValue ? -1 : l.LookSid;

            GameObject model;
            List<RanLazyContent.MissKey> misses = null;
            // Collects content that was not yet loaded while assembling, so the figure can be
            // rebuilt once that content arrives.
            using (RanLazyContent.MissScope scope = RanLazyContent.BeginScope("rankpodium", 3))
            {
                model = CharacterAssembler.Assemble(l.Sex, l.ClassIndex, l.Face, l.Hair, l.WeaponMid, l.UpperMid, l.LowerMid, l.FootMid,
                    l.HairColor, l.UpperSid, l.LowerSid, l.FootSid, l.WeaponSid, 0, -1, false, l.HeadMid, l.HeadSid,
                    l.HandMid, l.HandSid, l.LHandMid, l.LHandSid, beltMid, beltSid, null, lookMid, lookSid, auraMid, auraSid);
                // Misses are copied inside the scope, while the scope is still active.
                if (RanLazyContent.Enabled && scope.Count > 0)
                    misses = new List<RanLazyContent.MissKey>(scope.Misses);
            }

            if (model == null)
            {
                Debug.LogWarning(string.Format("[RankPodium] assemble failed rank {0} class {1} sex {2}", i + 1, l.ClassIndex, l.Sex));
                // A failed model still returns its empty root, so the slot is filled and no ready
                // callback is registered.
                return root;
            }

            model.name = "Model";
            model.transform.SetParent(root.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            float bodyHeight = BodyHeight(model);
            // Example: a body 1.8 units tall is scaled by 170 / 1.8, about 94.4. A near-zero
            // height leaves the scale at 1.
            if (bodyHeight > 0.01f) model.transform.localScale = Vector3.one * (FigureHeight / bodyHeight);

            // Reuses the model's Animator if it has one, otherwise adds one.
            Animator animator = model.TryGetComponent(out Animator existingAnimator) ? existingAnimator : model.AddComponent<Animator>();
            // A sid of -1 is clamped to 0 for the controller lookup.
            RuntimeAnimatorController controller = WorldSceneBuilder.LoadLocomotionController(l.Sex, l.WeaponMid, Mathf.Max(0, l.WeaponSid), 0, 0, false, l.ClassIndex, 0, 0);
            if (controller != null) animator.runtimeAnimatorController = controller;
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps the idle playing even though no world camera sees the figure.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // Stance, carry and effects are each guarded separately, so a failure in one is logged
            // and the figure is still returned.
            try
            {
                RanIdleStance.Forget(animator);
                string rig = RanIdleStance.RigOf(animator);
                if (!string.IsNullOrEmpty(rig)) RanIdleStance.Apply(animator, rig, RanIdleStance.Stance.Placid);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[RankPodium] stance: " + ex.Message);
            }

            try
            {
                // Forces the weapon to the sheathed carry position.
                RanWeaponCarry.SetDrawn(root, false);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[RankPodium] carry: " + ex.Message);
            }

            try
            {
                RanGradeGlow.Attach(root, l.Grades);
                bool hasLook = lookMid != int.MinValue;
                // The weapon look replaces the weapon ids for effects when one was accepted above.
                RanEffSkin.Attach(root, hasLook ? lookMid : l.WeaponMid, hasLook ? lookSid : l.WeaponSid, l.UpperMid, l.UpperSid,
                    l.LowerMid, l.LowerSid, l.HeadMid, l.HeadSid, 0, -1, l.FootMid, l.FootSid, 0, -1, l.Sex, -1);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning(string.Format("[RankPodium] effects rank {0}: {1}", i + 1, ex.Message));
            }

            // Includes inactive children.
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            // Runs last, so every child created by the effects code also lands on the podium
            // layer.
            SetLayerRecursively(root, PodiumLayer);

            if (misses != null)
            {
                RanLazyContent.WhenReady("rankpodium" + i, misses, this, () =>
                {
                    // The this check catches a destroyed component. The generation check drops
                    // callbacks from superseded calls. The rebuild is forced, so unchanged keys
                    // are rebuilt with the now-loaded content.
                    if (this != null && generation == buildGeneration) SetFigures(all, true);
                }, 3);
            }
            return root;
        }

        /// <summary>Height of the model's body bounds, ignoring particles, trails, lines and weapons.</summary>
        private static float BodyHeight(GameObject model)
        {
            // The first renderer's bounds are assigned rather than encapsulated into the default,
            // which would pull in the origin.
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;

                bool underWeapon = false;
                // The walk stops at the model root, so only ancestors inside the model are checked
                // for a Weapon node.
                for (Transform t = r.transform; t != null && t != model.transform; t = t.parent)
                {
                    if (t.name == "Weapon")
                    {
                        underWeapon = true;
                        break;
                    }
                }
                if (underWeapon) continue;

                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return any ? bounds.size.y : 0f;
        }

        private void Update()
        {
            // Runs at most once per second of unscaled time, so it keeps going while the game is
            // paused.
            if (Time.unscaledTime < nextSweepAt) return;
            nextSweepAt = Time.unscaledTime + 1f;
            for (int i = 0; i < 3; i++)
                if (figures[i] != null) SetLayerRecursively(figures[i], PodiumLayer);
            // Also catches cameras created after Build.
            MaskFromWorldCameras();
        }

        /// <summary>Drop the podium layer from every other camera, remembering which ones so it
        /// can be restored on destroy.</summary>
        private void MaskFromWorldCameras()
        {
            Camera[] cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera cam = cams[i];
                // Skips this component's own camera, which must keep the podium layer.
                if (cam == null || cam == this.cam) continue;
                if ((cam.cullingMask & (1 << PodiumLayer)) != 0)
                {
                    cam.cullingMask &= ~(1 << PodiumLayer);
                    maskedCameras.Add(cam);
                }
            }
        }

        /// <summary>A layer is a whole-hierarchy property in unity; set it everywhere under root.</summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            // Assigns only on change to avoid needless writes.
            if (go.layer != layer) go.layer = layer;
            Transform t = go.transform;
            for (int i = 0; i < t.childCount; i++) SetLayerRecursively(t.GetChild(i).gameObject, layer);
        }

        private void OnDestroy()
        {
            // Puts the podium bit back on every camera this component cleared. Destroyed cameras
            // are skipped.
            foreach (Camera c in maskedCameras)
                if (c != null) c.cullingMask |= 1 << PodiumLayer;
            maskedCameras.Clear();

            // Destroying the root also removes the camera, lights, pedestals and figures beneath
            // it.
            if (sceneRoot != null) Destroy(sceneRoot);
            for (int i = 0; i < ownedCount; i++)
                if (owned[i] != null) Destroy(owned[i]);
            if (composite != null) Destroy(composite);
            if (renderTexture != null)
            {
                // Releases the GPU memory before the texture object is destroyed.
                renderTexture.Release();
                Destroy(renderTexture);
            }
        }
    }

    /// <summary>Marks the root of a constructed podium figure.</summary>
    public sealed class RanPodiumFigure : MonoBehaviour
    {
    }
}
