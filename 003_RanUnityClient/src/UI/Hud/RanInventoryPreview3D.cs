using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The inventory window's character preview.
    ///
    /// The 3D scene lives in its own parked corner of the world, far from the play
    /// area. It renders into a <see cref="RenderTexture"/> that is shown on a plain
    /// <see cref="RawImage"/> in the window.
    /// </summary>
    public sealed class RanInventoryPreview3D : MonoBehaviour
    {
        /// <summary>The layer only the preview camera and lights see.</summary>
        private const int PreviewLayer = 29;

        /// <summary>
        /// Distance between live previews along X, so every preview camera only
        /// sees its own character.
        /// </summary>
        private const float SceneSpacing = 1000f;
        /// <summary>
        /// Far below the play area. Slot n sits at (1000 * n, -20000, 0), e.g. slot 2 at (2000,
        /// -20000, 0).
        /// </summary>
        private static readonly Vector3 SceneOrigin = new Vector3(
            0f, -20000f, 0f);

        /// <summary>The slot this instance's scene owns. Assigned on Build.</summary>
        private int sceneSlot;
        /// <summary>
        /// Shared by all instances. Entries join in Build and leave in OnDestroy.
        /// </summary>
        private static readonly List<RanInventoryPreview3D> live = new List<RanInventoryPreview3D>();

        /// <summary>
        /// Returns the lowest slot no live preview holds, so freed slots are reused. For example,
        /// with slots 0 and 2 in use it returns 1. It always ends, because the live list is finite.
        /// </summary>
        private static int NextFreeSlot()
        {
            for (int slot = 0; ; slot++)
            {
                bool taken = false;
                foreach (var other in live)
                    if (other != null && other.sceneSlot == slot) { taken = true; break; }
                if (!taken) return slot;
            }
        }

        /// <summary>
        /// True when the camera belongs to a live preview; those must keep the
        /// preview layer.
        /// </summary>
        private static bool IsLivePreviewCamera(Camera cam)
        {
            foreach (var other in live)
                if (other != null && other.previewCamera == cam) return true;
            return false;
        }

        private readonly List<Camera> maskedCameras = new List<Camera>();
        private RenderTexture renderTexture;
        private Camera previewCamera;
        private GameObject sceneRoot;
        private GameObject model;
        private Material composite;
        private RawImage output;

        // What the built model is made of, so SetAppearance can skip a rebuild when
        // nothing that shows on the paperdoll changed. (-1 = never built.)
        private int builtSex = -1, builtClass = -1, builtFace = -1, builtHair = -1,
                    builtWeapon = -1, builtUpper = -1, builtLower = -1, builtFoot = -1, builtHairColor = -1;
        /// <summary>
        /// These start at -2, a value no default argument (-1 or 0) has, so a call with defaults
        /// never counts as already built.
        /// </summary>
        private int builtUpperSid = -2, builtLowerSid = -2, builtFootSid = -2, builtWeaponSid = -2;
        private int builtHeadMid = -2, builtHeadSid = -2, builtHandMid = -2, builtHandSid = -2;
        /// <summary>
        /// After this, the next SetAppearance always rebuilds, even with unchanged ids.
        /// </summary>
        private void ForgetBuilt()
        {
            builtSex = builtClass = builtFace = builtHair = -1;
            builtWeapon = builtUpper = builtLower = builtFoot = builtHairColor = -1;
            builtUpperSid = builtLowerSid = builtFootSid = builtWeaponSid = -2;
            builtHeadMid = builtHeadSid = -2;
            builtHandMid = builtHandSid = -2;
        }

        public static RanInventoryPreview3D Create(RawImage target)
        {
            if (target == null) return null;
            var preview = target.gameObject.AddComponent<RanInventoryPreview3D>();
            preview.output = target;
            preview.Build();
            return preview;
        }

        private void Build()
        {
            // Match the target's aspect so the body is neither squashed nor cropped.
            Vector2 size = output.rectTransform.rect.size;
            // Before layout runs, the rect can be zero-sized; sizeDelta is the fallback.
            if (size.x < 1f || size.y < 1f) size = output.rectTransform.sizeDelta;
            float aspect = size.x > 1f && size.y > 1f ? size.x / size.y : 0.6f;
            // The height is fixed at 768 and the width follows the aspect, clamped to 128..1024.
            // For example, the 0.6 fallback gives 768 * 0.6 = 460.8, so 461.
            int width = Mathf.Clamp(Mathf.RoundToInt(768f * aspect), 128, 1024);

            renderTexture = new RenderTexture(width, 768, 16, RenderTextureFormat.ARGB32)
            {
                name = "InventoryPreviewRT",
                antiAliasing = 1,
            };
            renderTexture.Create();

            output.texture = renderTexture;
            // Show the texture untinted.
            output.color = Color.white;
            // The preview takes no pointer events, so clicks reach whatever lies under it.
            output.raycastTarget = false;
            // Premultiplied composite, so the transparent clear around the figure
            // does not wash out against the window art.
            output.material = LoadComposite();

            sceneRoot = new GameObject("InventoryPreviewScene");
            // The slot is chosen before this preview joins the live list; otherwise its own
            // sceneSlot, still 0, would always mark slot 0 as taken.
            sceneSlot = NextFreeSlot();
            live.Add(this);
            sceneRoot.transform.position =
                SceneOrigin + new Vector3(SceneSpacing * sceneSlot, 0f, 0f);

            var camGo = new GameObject("InventoryPreviewCamera");
            camGo.transform.SetParent(sceneRoot.transform, false);
            previewCamera = camGo.AddComponent<Camera>();
            previewCamera.targetTexture = renderTexture;
            previewCamera.aspect = aspect;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            // Zero alpha, so only the figure covers the window art.
            previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);

            // Orthographic, so the framing does not depend on the camera distance.
            previewCamera.orthographic = true;
            previewCamera.cullingMask = 1 << PreviewLayer;
            // Looks back along -Z at the character; Frame() places the camera.
            previewCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            AddLight("Key", 1.05f, new Vector3(22f, -155f, 0f));
            AddLight("Fill", 0.40f, new Vector3(12f, -25f, 0f));

            MaskFromWorldCameras();
        }

        private void AddLight(string name, float intensity, Vector3 euler)
        {
            var lightGo = new GameObject("InventoryPreview" + name + "Light");
            lightGo.transform.SetParent(sceneRoot.transform, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.cullingMask = 1 << PreviewLayer;
            // Directional lights ignore position.
            lightGo.transform.rotation = Quaternion.Euler(euler);
        }

        /// <summary>
        /// Loads the premultiplied composite shader by name, falling back to its
        /// Resources copy.
        /// </summary>
        private Material LoadComposite()
        {
            var sh = Shader.Find("RAN/UIPremultiplied")
                ?? Resources.Load<Shader>("Shaders/RanUIPremultiplied");
            if (sh == null)
            {
                Debug.LogWarning("[RanInventoryPreview3D] RAN/UIPremultiplied" +
                    " is missing; the preview falls back to the default UI composite and " +
                    "will look washed out against the window art.");
                // With a null material, the RawImage uses the default UI material; composite stays
                // null and OnDestroy skips it.
                return null;
            }
            composite = new Material(sh) { name = "InventoryPreviewComposite" };
            return composite;
        }

        /// <summary>
        /// Hides the preview layer from every other camera, so the parked scene never
        /// shows in the game view. Cameras of other live previews are left alone.
        /// </summary>
        private void MaskFromWorldCameras()
        {
            foreach (var cam in Camera.allCameras)
            {
                // Other previews' cameras must keep the layer, or their own characters would
                // vanish.
                if (cam == previewCamera || cam == null || IsLivePreviewCamera(cam)) continue;
                // Cameras that never saw the layer are not recorded, so OnDestroy does not add the
                // layer to them.
                if ((cam.cullingMask & (1 << PreviewLayer)) == 0) continue;
                cam.cullingMask &= ~(1 << PreviewLayer);
                maskedCameras.Add(cam);
            }
        }

        /// <summary>
        /// Bumped on every lazy-capable build; a deferred rebuild runs only while it
        /// is still the newest.
        /// </summary>
        private int lazyGeneration;

        /// <summary>
        /// Builds the character from the given appearance ids. Skips the rebuild when
        /// nothing that shows on the paperdoll changed; when content is still being
        /// downloaded, rebuilds once it is ready.
        /// </summary>
        public void SetAppearance(
            int sex,
            int classIndex,
            int face,
            int hair,
            int weaponMid,
            int upperMid,
            int lowerMid,
            int footMid,
            int hairColor,
            int upperSid = -1,
            int lowerSid = -1,
            int footSid = -1,
            int weaponSid = -1,
            int headMid = 0,
            int headSid = -1,
            int handMid = 0,
            int handSid = -1)
        {
            // The skip also needs a model, so a build whose assembly failed is always tried again.
            if (model != null
                && sex == builtSex && classIndex == builtClass && face == builtFace && hair == builtHair
                && weaponMid == builtWeapon && upperMid == builtUpper && lowerMid == builtLower
                && footMid == builtFoot && hairColor == builtHairColor
                && upperSid == builtUpperSid && lowerSid == builtLowerSid && footSid == builtFootSid
                && weaponSid == builtWeaponSid && headMid == builtHeadMid && headSid == builtHeadSid
                && handMid == builtHandMid && handSid == builtHandSid)
            {
                return;
            }

            if (model != null) Object.Destroy(model);

            bool lazyCapable = RanLazyContent.Enabled;
            List<RanLazyContent.MissKey> missed = null;
            using (var scope = RanLazyContent.BeginScope("invprev", 0))
            {
                // Boosting = the row worn in slot 14 -> its appearance id.
                var boost = GameSession.WornAt(14);
                int boostMid = boost.AppearanceId.Item1;
                int boostSid = boost.AppearanceId.Item2;
                model = CharacterCreation.CharacterAssembler.Assemble(
                    sex, classIndex, face, hair, weaponMid, upperMid, lowerMid, footMid,
                    hairColor, upperSid, lowerSid, footSid, weaponSid, 0, -1, false,
                    headMid, headSid, handMid, handSid, 0, -1, boostMid, boostSid,
                    null, int.MinValue, -1, 0, -1);
                if (lazyCapable && scope.Count > 0)
                {
                    // The misses are copied while the scope is still open, before it is disposed.
                    missed = new List<RanLazyContent.MissKey>(scope.Misses);
                }
            }
            if (lazyCapable)
            {
                // Every lazy-capable build bumps the generation, complete ones too. A pending
                // callback from an older, incomplete build is then dropped once a newer build has
                // run.
                int generation = ++lazyGeneration;
                if (missed != null)
                {
                    // Downloading, not failed: never latch the incomplete result.
                    ForgetBuilt();
                    RanLazyContent.WhenReady("invprev", missed, this, delegate
                    {
                        // this == null is true once the component is destroyed, so a late callback
                        // does not touch a torn-down preview.
                        if (this == null || generation != lazyGeneration) return;
                        // Clearing again makes sure the call below rebuilds instead of taking the
                        // early return. If content is still missing, that call bumps the
                        // generation and waits again.
                        ForgetBuilt();
                        SetAppearance(sex, classIndex, face, hair, weaponMid, upperMid,
                            lowerMid, footMid, hairColor, upperSid, lowerSid, footSid, weaponSid,
                            headMid, headSid, handMid, handSid);
                        return;
                    }, 0);
                }
            }
            // An incomplete build has already registered its wait above, so a later retry can
            // still fill an empty preview.
            if (model == null)
            {
                Debug.LogError("[RanInventoryPreview3D] could not assemble the character " +
                    "(class " + classIndex + ", sex " + sex + "); the preview stays empty.");
                return;
            }
            // Latched only for a complete build, so a deferred one retries.
            if (missed == null)
            {
                builtSex = sex;
                builtClass = classIndex;
                builtFace = face;
                builtHair = hair;
                builtWeapon = weaponMid;
                builtUpper = upperMid;
                builtLower = lowerMid;
                builtFoot = footMid;
                builtHairColor = hairColor;
                builtUpperSid = upperSid;
                builtLowerSid = lowerSid;
                builtFootSid = footSid;
                builtWeaponSid = weaponSid;
                builtHeadMid = headMid;
                builtHeadSid = headSid;
                builtHandMid = handMid;
                builtHandSid = handSid;
            }
            model.name = "InventoryPreviewCharacter";
            // worldPositionStays is false plus a zero local pose, which puts the character at its
            // slot's origin.
            model.transform.SetParent(sceneRoot.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // A glow failure is only logged, so layering, framing and collider shutdown still
            // happen.
            try { RanGradeGlow.Attach(model, RanGradeGlow.GradePack.FromGameSession()); }
            catch (System.Exception e) { Debug.LogWarning("[RanInventoryPreview3D] grade chain failed on the paperdoll: " + e.Message); }

            // Only the preview camera sees the preview layer.
            SetLayerRecursively(model, PreviewLayer);
            Frame();

            // The preview needs no physics.
            foreach (var col in model.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
        }

        /// <summary>
        /// Fits the preview camera to the whole body. Anything under a weapon and
        /// particle, trail and line renderers are left out of the fit.
        /// </summary>
        private void Frame()
        {
            // Inactive renderers are included in the fit.
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;
            Bounds bounds = default(Bounds);
            bool has = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (UnderWeapon(renderers[i].transform)) continue;
                if (renderers[i] is ParticleSystemRenderer
                    || renderers[i] is TrailRenderer || renderers[i] is LineRenderer)
                {
                    continue;
                }
                if (!has) { bounds = renderers[i].bounds; has = true; }
                else bounds.Encapsulate(renderers[i].bounds);
            }
            // A body with nothing but excluded renderers still gets framed, by any renderer.
            if (!has)
            {
                bounds = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            }

            // Half the vertical extent keeps the whole height in frame.
            float half = Mathf.Max(0.1f, bounds.extents.y);
            previewCamera.orthographicSize = half;
            // The camera sits 30 units along +Z from the centre and looks back along -Z; the near
            // and far planes bracket that distance.
            previewCamera.transform.position = new Vector3(
                bounds.center.x, bounds.center.y, bounds.center.z + 30f);
            previewCamera.nearClipPlane = 0.05f;
            previewCamera.farClipPlane = 200f;
        }

        private bool UnderWeapon(Transform t)
        {
            // This checks the renderer's own transform and its ancestors, stopping before the
            // model root.
            for (var c = t; c != null && c != model.transform; c = c.parent)
                if (c.name == "Weapon") return true;
            return false;
        }

        private static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            for (int i = 0; i < go.transform.childCount; i++)
                SetLayerRecursively(go.transform.GetChild(i).gameObject, layer);
        }

        private void OnDestroy()
        {
            // Give the preview layer back to the cameras it was hidden from.
            live.Remove(this);
            foreach (var cam in maskedCameras)
                if (cam != null) cam.cullingMask |= 1 << PreviewLayer;
            maskedCameras.Clear();
            if (sceneRoot != null) Object.Destroy(sceneRoot);
            if (composite != null) Object.Destroy(composite);
            if (renderTexture != null)
            {
                // Release frees the GPU surface; Destroy frees the asset object.
                renderTexture.Release();
                Object.Destroy(renderTexture);
            }
        }
    }
}
