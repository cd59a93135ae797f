using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// One character shown on a RawImage: the character creator's model and the item mall's
    /// try-on. The character stands in a parked scene far below the play area, seen by its own
    /// camera that draws into a RenderTexture on the RawImage. Dragging across the image turns
    /// the character.
    /// </summary>
    public sealed class CharacterPreview3D : MonoBehaviour, IDragHandler
    {
        /// <summary>The layer only preview cameras and lights see.</summary>
        private const int PreviewLayer = 30;
        private const float SceneSpacing = 1000f;
        private static readonly Vector3 SceneOrigin = new Vector3(0f, -30000f, 0f);
        /// <summary>Model height used when the model has no renderer to measure.</summary>
        private const float FallbackHeight = 20f;
        private const float DragDegreesPerPixel = 0.5f;

        private static readonly List<CharacterPreview3D> live = new List<CharacterPreview3D>();

        private RawImage output;
        private RenderTexture renderTexture;
        private GameObject sceneRoot;
        private Camera previewCamera;
        private GameObject model;
        private int sceneSlot;
        private float yaw;
        private float modelHeight = FallbackHeight;
        private float framingSpan = 0.8f;
        private float framingLift = 0.11f;

        /// <summary>Builds the scene, camera and lights and shows them on the target.</summary>
        public void Attach(RawImage target)
        {
            if (target == null || sceneRoot != null) return;
            output = target;

            Vector2 size = target.rectTransform.rect.size;
            if (size.x < 1f || size.y < 1f) size = target.rectTransform.sizeDelta;
            float aspect = size.x > 1f && size.y > 1f ? size.x / size.y : 1f;
            int height = 768;
            int width = Mathf.Clamp(Mathf.RoundToInt(height * aspect), 128, 2048);
            renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32) { name = "CharacterPreviewRT" };
            renderTexture.Create();
            output.texture = renderTexture;
            output.color = Color.white;

            sceneSlot = NextFreeSlot();
            live.Add(this);
            sceneRoot = new GameObject("CharacterPreviewScene");
            sceneRoot.transform.position = SceneOrigin + new Vector3(SceneSpacing * sceneSlot, 0f, 0f);

            var cameraObject = new GameObject("CharacterPreviewCamera");
            cameraObject.transform.SetParent(sceneRoot.transform, false);
            previewCamera = cameraObject.AddComponent<Camera>();
            previewCamera.targetTexture = renderTexture;
            previewCamera.aspect = aspect;
            previewCamera.orthographic = true;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            previewCamera.cullingMask = 1 << PreviewLayer;
            // Looks back along -Z at the character, who faces +Z.
            previewCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            AddLight("CharacterPreviewKeyLight", 1.05f, new Vector3(25f, -150f, 0f));
            AddLight("CharacterPreviewFillLight", 0.4f, new Vector3(10f, -30f, 0f));
            HideFromOtherCameras();
            Frame();
        }

        /// <summary>A new character for the creator: class, sex, face, hair, the school's uniform colour and the hair colour.</summary>
        public void ApplyStyle(int classIndex, int sex, int face, int hair, int school, int hairColor)
        {
            GameObject built = CharacterAssembler.Assemble(sex, classIndex, face, hair, hairColor: hairColor);
            if (built != null) RanSchoolUniform.Apply(built, school);
            Show(built, classIndex, sex);
        }

        /// <summary>A character wearing the given items (mid and sid per part), for the try-on.</summary>
        public void ApplyWornStyle(int classIndex, int sex, int face, int hair, int upperMid, int lowerMid, int footMid, int weaponMid,
            int hairColor, int upperSid, int lowerSid, int footSid, int weaponSid, int headMid, int headSid)
        {
            GameObject built = CharacterAssembler.Assemble(sex, classIndex, face, hair, weaponMid, upperMid, lowerMid, footMid,
                hairColor, upperSid, lowerSid, footSid, weaponSid, headMid: headMid, headSid: headSid);
            Show(built, classIndex, sex);
        }

        /// <summary>Turns the character by the given degrees about its up axis.</summary>
        public void Turn(float degrees)
        {
            yaw = Mathf.Repeat(yaw + degrees, 360f);
            if (model != null) model.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// What the camera shows: <paramref name="span"/> is half the view height in model
        /// heights (0.8 shows the whole body with room, 0.5 the upper body), and
        /// <paramref name="lift"/> raises the view centre above the middle of the body, in model
        /// heights.
        /// </summary>
        public void SetFraming(float span, float lift)
        {
            framingSpan = Mathf.Max(0.05f, span);
            framingLift = lift;
            Frame();
        }

        public void OnDrag(PointerEventData eventData)
        {
            Turn(-eventData.delta.x * DragDegreesPerPixel);
        }

        private void Show(GameObject built, int classIndex, int sex)
        {
            if (model != null) Destroy(model);
            model = built;
            if (model == null)
            {
                Debug.LogWarning($"[CharacterPreview3D] could not assemble class {classIndex} sex {sex}; the preview stays empty.");
                modelHeight = FallbackHeight;
                Frame();
                return;
            }
            model.name = "PreviewModel";
            model.transform.SetParent(sceneRoot != null ? sceneRoot.transform : transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            SetLayer(model.transform, PreviewLayer);
            modelHeight = MeasureHeight(model);
            Frame();
        }

        private void Frame()
        {
            if (previewCamera == null) return;
            previewCamera.orthographicSize = modelHeight * framingSpan;
            float centre = modelHeight * (0.5f + framingLift);
            // In front of the character (who faces +Z), far enough to hold the whole model.
            previewCamera.transform.localPosition = new Vector3(0f, centre, modelHeight * 3f);
            previewCamera.nearClipPlane = 0.1f;
            previewCamera.farClipPlane = modelHeight * 8f;
        }

        internal static float MeasureHeight(GameObject go)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return FallbackHeight;
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds.size.y > 0.01f ? bounds.size.y : FallbackHeight;
        }

        internal static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        private void AddLight(string name, float intensity, Vector3 euler)
        {
            var lightObject = new GameObject(name);
            lightObject.transform.SetParent(sceneRoot.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.cullingMask = 1 << PreviewLayer;
            lightObject.transform.rotation = Quaternion.Euler(euler);
        }

        /// <summary>The parked scene must not show through the page or world cameras.</summary>
        private void HideFromOtherCameras()
        {
            foreach (Camera cam in Camera.allCameras)
            {
                if (cam == null || cam == previewCamera) continue;
                if (cam.targetTexture != null) continue;
                cam.cullingMask &= ~(1 << PreviewLayer);
            }
        }

        private static int NextFreeSlot()
        {
            for (int slot = 0; ; slot++)
            {
                bool taken = false;
                foreach (CharacterPreview3D other in live)
                    if (other != null && other.sceneSlot == slot) { taken = true; break; }
                if (!taken) return slot;
            }
        }

        private void OnDestroy()
        {
            live.Remove(this);
            if (sceneRoot != null) Destroy(sceneRoot);
            if (renderTexture != null)
            {
                if (output != null && output.texture == renderTexture) output.texture = null;
                renderTexture.Release();
                Destroy(renderTexture);
            }
        }
    }
}
