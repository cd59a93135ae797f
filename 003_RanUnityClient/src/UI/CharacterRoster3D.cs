/*
 * Renders the account's characters in a hidden 3D scene and lets the player pick one by clicking a
 * model or its name plate. Build must run first: it sets up the render texture, one model per
 * entry, a camera and a light, all under one scene root far below the world. BuildLabels then adds
 * a plate for each entry. A click on the stage is turned into a horizontal slice index, and a
 * click on a plate gives its own index; both go through Select, which recolours the plates and
 * reports the index to the caller. CollectEntryMisses is a static, stand-alone pass that lists
 * which model pieces still need downloading. OnDestroy tears down the scene and the texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The character-select stage: the account's characters side by side in a parked scene,
    /// drawn by one camera into the page's full-screen RawImage, with a name plate under each.
    /// A click on a character or on its plate selects it.
    /// </summary>
    public sealed class CharacterRoster3D : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Models, the roster camera's culling mask and the light's culling mask all use this
        /// layer. Build also removes it from every other screen camera, so the scene shows only in
        /// the RawImage.
        /// </summary>
        private const int RosterLayer = 31;
        /// <summary>
        /// The scene is parked far below the origin so it stays out of the normal world view.
        /// </summary>
        private static readonly Vector3 SceneOrigin = new Vector3(0f, -40000f, 0f);
        /// <summary>
        /// Used when no model could be measured, for example when every entry failed to assemble or
        /// the list is empty.
        /// </summary>
        private const float FallbackHeight = 20f;
        /// <summary>Distance between characters, in character heights.</summary>
        private const float Spacing = 0.9f;
        /// <summary>Plates sit this far up the stage, as a fraction of its height.</summary>
        private const float PlateHeightFraction = 0.16f;

        /// <summary>
        /// The plate colour for an unselected entry; Paint switches to the next colour for the
        /// selected one.
        /// </summary>
        private static readonly Color PlateIdle = new Color(0.06f, 0.08f, 0.11f, 0.82f);
        private static readonly Color PlateSelected = new Color(0.72f, 0.55f, 0.12f, 0.95f);

        private RawImage stage;
        private RectTransform labelLayer;
        private RenderTexture renderTexture;
        private GameObject sceneRoot;
        private Camera rosterCamera;
        /// <summary>
        /// Holds one slot per entry, including null for models that failed to assemble, so that
        /// list index i is always entry i and slot i.
        /// </summary>
        private readonly List<GameObject> models = new List<GameObject>();
        private readonly List<Image> plates = new List<Image>();
        /// <summary>
        /// The number of entries passed to Build. Click mapping, SlotX and Select's bounds check
        /// all use it.
        /// </summary>
        private int count;
        private int selected;
        private Action<int> onSelect;

        /// <summary>Puts one model per entry on the stage; <paramref name="select"/> gets the index clicked.</summary>
        public void Build(RawImage target, RectTransform labels, IReadOnlyList<CharacterListEntry> entries, Action<int> select)
        {
            stage = target;
            labelLayer = labels;
            onSelect = select;
            // A null list gives zero entries: no models are built, and OnPointerClick ignores
            // every click.
            count = entries != null ? entries.Count : 0;

            Vector2 size = stage.rectTransform.rect.size;
            // Before the first layout pass the rect can be empty, so a 16:9 size is assumed to get
            // a usable aspect ratio.
            if (size.x < 1f || size.y < 1f) size = new Vector2(1920f, 1080f);
            float aspect = size.x / size.y;
            // The height is fixed at 768 and the width follows the aspect, clamped to 128..2048.
            // For a 1920×1080 stage, 768 × 1.777 gives 1365 pixels across.
            renderTexture = new RenderTexture(Mathf.Clamp(Mathf.RoundToInt(768f * aspect), 128, 2048), 768, 16, RenderTextureFormat.ARGB32)
            {
                name = "CharacterRosterRT",
            };
            renderTexture.Create();
            stage.texture = renderTexture;
            // White leaves the rendered texture untinted.
            stage.color = Color.white;

            sceneRoot = new GameObject("CharacterRosterScene");
            sceneRoot.transform.position = SceneOrigin;

            // The tallest model sets the scale for spacing, camera distance and framing.
            float height = 0f;
            for (int i = 0; i < count; i++)
            {
                GameObject model = Assemble(entries[i]);
                // Added even when null, so later indices stay aligned with the entries.
                models.Add(model);
                if (model == null) continue;
                model.name = "Roster" + i;
                model.transform.SetParent(sceneRoot.transform, false);
                CharacterPreview3D.SetLayer(model.transform, RosterLayer);
                height = Mathf.Max(height, CharacterPreview3D.MeasureHeight(model));
            }
            // A height near zero would give zero spacing and a zero-size camera, so the fallback
            // height is used instead.
            if (height <= 0.01f) height = FallbackHeight;
            for (int i = 0; i < models.Count; i++)
            {
                if (models[i] == null) continue;
                // Every model stands on the ground plane (y = 0). SlotX spreads them left to right
                // in entry order.
                models[i].transform.localPosition = new Vector3(SlotX(i, height), 0f, 0f);
                // Facing the camera, which looks back along -Z.
                models[i].transform.localRotation = Quaternion.identity;
            }

            var cameraObject = new GameObject("CharacterRosterCamera");
            cameraObject.transform.SetParent(sceneRoot.transform, false);
            rosterCamera = cameraObject.AddComponent<Camera>();
            rosterCamera.targetTexture = renderTexture;
            rosterCamera.aspect = aspect;
            rosterCamera.orthographic = true;
            rosterCamera.clearFlags = CameraClearFlags.SolidColor;
            rosterCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            rosterCamera.cullingMask = 1 << RosterLayer;
            // The row is count × Spacing × height wide; at least one slot is assumed so the frame
            // is never empty. For example, 3 characters at height 20 give 54.
            float rowWidth = Mathf.Max(1, count) * Spacing * height;
            // Tall enough for a body with room, wide enough for the whole row.
            rosterCamera.orthographicSize = Mathf.Max(height * 0.75f, rowWidth * 0.5f / aspect);
            // The camera sits 4 heights in front of the row, slightly above mid-body. It is turned
            // 180° so it looks back along -Z at the models.
            rosterCamera.transform.localPosition = new Vector3(0f, height * 0.55f, height * 4f);
            rosterCamera.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            rosterCamera.nearClipPlane = 0.1f;
            // The far plane at 10 heights leaves plenty of depth beyond the row, which is 4
            // heights away.
            rosterCamera.farClipPlane = height * 10f;

            var lightObject = new GameObject("CharacterRosterLight");
            lightObject.transform.SetParent(sceneRoot.transform, false);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.05f;
            light.cullingMask = 1 << RosterLayer;
            lightObject.transform.rotation = Quaternion.Euler(25f, -150f, 0f);

            // Only cameras that exist now and draw to the screen are changed. Cameras that render
            // into textures keep their masks.
            foreach (Camera cam in Camera.allCameras)
                if (cam != null && cam != rosterCamera && cam.targetTexture == null) cam.cullingMask &= ~(1 << RosterLayer);
        }

        /// <summary>A name plate per entry, under its character: a button with the name and the level.</summary>
        public void BuildLabels(IReadOnlyList<CharacterListEntry> entries, Font font)
        {
            // Build must have run first; without the label layer, no plates are made.
            if (labelLayer == null || entries == null) return;
            plates.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                // A per-iteration copy, so each button's listener selects its own index and not
                // the loop's final value.
                int index = i;
                CharacterListEntry entry = entries[i];
                var plateObject = new GameObject("Plate" + i, typeof(RectTransform), typeof(Image), typeof(Button));
                plateObject.transform.SetParent(labelLayer, false);
                RectTransform rect = (RectTransform)plateObject.transform;
                // Plate i is centred in the i-th equal slice of the stage width. With 3 entries,
                // that is 1/6, 1/2 and 5/6 across. OnPointerClick maps the same slice back to i.
                float x = (i + 0.5f) / Mathf.Max(1, entries.Count);
                rect.anchorMin = rect.anchorMax = new Vector2(x, PlateHeightFraction);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(240f, 70f);
                Image face = plateObject.GetComponent<Image>();
                face.color = PlateIdle;
                Button button = plateObject.GetComponent<Button>();
                button.targetGraphic = face;
                button.onClick.AddListener(() => Select(index));
                plates.Add(face);

                var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
                textObject.transform.SetParent(plateObject.transform, false);
                RectTransform textRect = (RectTransform)textObject.transform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = textRect.offsetMax = Vector2.zero;
                Text text = textObject.GetComponent<Text>();
                text.font = font;
                text.fontSize = 24;
                text.alignment = TextAnchor.MiddleCenter;
                text.color = Color.white;
                text.raycastTarget = false;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                // A level of 0 or less shows only the name.
                text.text = entry.Level > 0 ? entry.DisplayName + "\nLv. " + entry.Level : entry.DisplayName;
            }
            // Colours the plates so the current selection, index 0 by default, is highlighted
            // straight away.
            Paint();
        }

        /// <summary>
        /// Loading-screen pass for one entry: the piece paths its model needs go into
        /// <paramref name="required"/>, and the pieces not yet downloaded into
        /// <paramref name="misses"/> (cleared first), found by a trial build in a miss scope.
        /// </summary>
        public static IEnumerator CollectEntryMisses(CharacterListEntry entry, List<string> required, List<RanLazyContent.MissKey> misses)
        {
            // Only misses is cleared. Required keeps what earlier entries added, and new pieces
            // are appended only if absent, so it accumulates across calls.
            misses.Clear();
            // Lists every piece path the entry's look needs. The null check below allows this to
            // return null.
            List<string> pieces = CharacterAssembler.PreloadPieces(entry.Sex, entry.ClassIndex, entry.Face, entry.Hair,
                entry.WeaponMid, entry.UpperMid, entry.LowerMid, entry.FootMid, entry.UpperSid, entry.LowerSid, entry.FootSid,
                entry.WeaponSid, 0, -1, false, entry.HeadMid, entry.HeadSid, entry.HandMid, entry.HandSid, 0, -1,
                entry.BeltMid, entry.BeltSid, CharacterAssembler.NoWeaponLook, -1, 0, -1);
            if (pieces != null)
                foreach (string piece in pieces)
                    if (!required.Contains(piece)) required.Add(piece);

            GameObject trial;
            // Every load that misses while the scope is open is recorded, so assembling the model
            // once reveals what is absent.
            using (RanLazyContent.MissScope scope = RanLazyContent.BeginScope("roster", 0))
            {
                // The same Assemble that Build uses, so the misses match exactly what the real
                // roster will ask for.
                trial = Assemble(entry);
                if (scope.Count > 0) misses.AddRange(scope.Misses);
            }
            // The trial model is only a probe and is destroyed once its misses are read.
            if (trial != null) Destroy(trial);
            // Yields once, so a loading screen can run entries across frames.
            yield return null;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks before Build, or with no entries, are ignored.
            if (count <= 0 || stage == null) return;
            RectTransform rect = stage.rectTransform;
            // The page is a screen-space overlay canvas, which maps screen points without a camera.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, null, out Vector2 local))
                return;
            // Maps the click's x to 0..1 across the stage. With 3 entries, a click at 0.7 gives
            // floor(2.1) = 2. The clamp keeps a click on the right edge (fraction 1 → 3) at the
            // last index.
            float fraction = Mathf.InverseLerp(rect.rect.xMin, rect.rect.xMax, local.x);
            Select(Mathf.Clamp(Mathf.FloorToInt(fraction * count), 0, count - 1));
        }

        private void Select(int index)
        {
            // Out-of-range indices, including any from plates beyond count, are dropped without a
            // callback.
            if (index < 0 || index >= count) return;
            selected = index;
            Paint();
            // Called after Paint, so the highlight is already updated when the caller reacts.
            onSelect?.Invoke(index);
        }

        private void Paint()
        {
            // Plates that were destroyed compare equal to null and are skipped.
            for (int i = 0; i < plates.Count; i++)
                if (plates[i] != null) plates[i].color = i == selected ? PlateSelected : PlateIdle;
        }

        private static GameObject Assemble(CharacterListEntry e)
        {
            // Returns null when the model cannot be built; callers keep that null in place.
            GameObject model = CharacterAssembler.Assemble(e.Sex, e.ClassIndex, e.Face, e.Hair, e.WeaponMid, e.UpperMid, e.LowerMid,
                e.FootMid, e.HairColor, e.UpperSid, e.LowerSid, e.FootSid, e.WeaponSid, 0, -1, false, e.HeadMid, e.HeadSid,
                e.HandMid, e.HandSid, 0, -1, e.BeltMid, e.BeltSid);
            // A school below zero leaves the assembled outfit as is.
            if (model != null && e.School >= 0) RanSchoolUniform.Apply(model, e.School);
            return model;
        }

        /// <summary>X of slot i: the row is centred on the scene origin.</summary>
        private float SlotX(int i, float height)
        {
            // One slot is 0.9 heights wide. With 3 characters at height 20: step is 18, and slots
            // 0, 1 and 2 sit at x = 18, 0 and -18, so entry 0 is on the left of the picture.
            float step = Spacing * height;
            // The camera looks along -Z, so +X in the scene is the left of the picture.
            return -((i - (count - 1) * 0.5f) * step);
        }

        private void OnDestroy()
        {
            // Destroying the root also removes the models, the camera and the light, which are all
            // its children.
            if (sceneRoot != null) Destroy(sceneRoot);
            if (renderTexture != null)
            {
                // The stage is detached before the texture is released, so it is not left pointing
                // at a freed texture.
                if (stage != null && stage.texture == renderTexture) stage.texture = null;
                renderTexture.Release();
                Destroy(renderTexture);
            }
        }
    }
}
