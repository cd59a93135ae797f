using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    // Floating combat numbers.
    //
    // Each number is a row of quads drawn from the DAMAGE_DISPLAY_* atlas cells
    // (number_rgba.png - see Tools/make_ui_atlas.py). The row is centred on the
    // pivot, and each cell advances by its full cell width. The number scatters
    // sideways, starts to rise after a short delay and fades out over one second.
    public sealed class RanDamageNumber : MonoBehaviour
    {
        /// <summary>
        /// Cell sizes are multiplied by this and by world units per reference pixel. A 47 px cell
        /// therefore spans 47 × 0.4 = 18.8 of the 600 reference pixels, about 3% of the view height
        /// at any distance.
        /// </summary>
        private const float Scale = 0.4f;

        // Seconds before the number starts to rise.
        private const float MovingDelay = 0.5f;
        /// <summary>
        /// In reference pixels per second, because length is multiplied by worldPerUnit. Spawn
        /// resets it for every hit.
        /// </summary>
        private const float Velocity = 20f;
        private const float Accel = 30f;
        // Seconds from spawn until the number has faded out.
        private const float FadeTime = 1f;
        // Reference screen height in pixels.
        private const float ReferenceHeight = 600f;

        private Camera view;
        private Vector3 anchor;
        private float age;
        private float length;
        private float currentVelocity = 20f;
        private float scatterX;
        private float scatterY;
        private int activeCount;

        private readonly List<MeshRenderer> slots = new();
        /// <summary>
        /// Shared by all numbers. Pooled entries are unparented and inactive, so Unity can destroy
        /// one while it waits. A destroyed entry compares equal to null and Spawn drops it.
        /// </summary>
        private static readonly Stack<RanDamageNumber> pool = new();
        private MaterialPropertyBlock block;
        private float rowPixels;

        private readonly List<RanUiAtlas.Control> placed = new();
        /// <summary>
        /// Ten places hold every positive int, since int.MaxValue has ten digits.
        /// </summary>
        private readonly int[] digitBuffer = new int[10];

        // red = dealt, blue = taken
        private static readonly string[] RedDigitIds =
        {
            "DAMAGE_DISPLAY_NUMBER_RED_0", "DAMAGE_DISPLAY_NUMBER_RED_1",
            "DAMAGE_DISPLAY_NUMBER_RED_2", "DAMAGE_DISPLAY_NUMBER_RED_3",
            "DAMAGE_DISPLAY_NUMBER_RED_4", "DAMAGE_DISPLAY_NUMBER_RED_5",
            "DAMAGE_DISPLAY_NUMBER_RED_6", "DAMAGE_DISPLAY_NUMBER_RED_7",
            "DAMAGE_DISPLAY_NUMBER_RED_8", "DAMAGE_DISPLAY_NUMBER_RED_9",
        };
        private static readonly string[] BlueDigitIds =
        {
            "DAMAGE_DISPLAY_NUMBER_BLUE_0", "DAMAGE_DISPLAY_NUMBER_BLUE_1",
            "DAMAGE_DISPLAY_NUMBER_BLUE_2", "DAMAGE_DISPLAY_NUMBER_BLUE_3",
            "DAMAGE_DISPLAY_NUMBER_BLUE_4", "DAMAGE_DISPLAY_NUMBER_BLUE_5",
            "DAMAGE_DISPLAY_NUMBER_BLUE_6", "DAMAGE_DISPLAY_NUMBER_BLUE_7",
            "DAMAGE_DISPLAY_NUMBER_BLUE_8", "DAMAGE_DISPLAY_NUMBER_BLUE_9",
        };

        /// <summary>
        /// Static, so the missing-art warning is logged once rather than once per hit.
        /// </summary>
        private static bool reportedMissing;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Keyed by cell id and shared by every number. Per-number fading goes through a
        /// MaterialPropertyBlock, so these materials are never altered per hit.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new();
        private static Mesh unitQuad;

        // The row is centred on the pivot. Damage 0 or less shows
        // DAMAGE_DISPLAY_MISS instead.
        public static RanDamageNumber Spawn(Transform parent, Camera view, Vector3 worldPos,
                                            int damage, bool dealt, bool critical,
                                            bool crushing = false)
        {
            // Returns null when damage numbers are switched off, and also below when nothing could
            // be drawn. Callers must accept null.
            if (RanGameOptions.DamageNumbers == RanGameOptions.DamageNumbersOff)
            {
                return null;
            }

            if (view == null)
            {
                // LateUpdate repeats this fallback and releases the number if there is still no
                // camera.
                view = Camera.main;
            }

            RanDamageNumber number = null;
            while (pool.Count > 0)
            {
                RanDamageNumber candidate = pool.Pop();
                if (candidate != null)
                {
                    number = candidate;
                    break;
                }
            }
            if (number == null)
            {
                GameObject go = new GameObject("DamageNumber");
                number = go.AddComponent<RanDamageNumber>();
            }

            // The parent only sets lifetime and scale. LateUpdate re-places the number from anchor
            // every frame, so it stays at the hit point even if the parent moves.
            number.transform.SetParent(parent, false);
            number.transform.position = worldPos;
            number.gameObject.SetActive(true);
            number.view = view;
            number.anchor = worldPos;
            // All per-hit state is reset here because the instance may be a reused pooled one.
            number.age = 0f;
            number.length = 0f;
            number.currentVelocity = Velocity;
            // Scatter of -10..9 px on each axis.
            number.scatterX = UnityEngine.Random.Range(0, 20) - 10;
            number.scatterY = UnityEngine.Random.Range(0, 20) - 10;

            number.Build(damage, dealt, critical, crushing);
            if (number.activeCount == 0)
            {
                // Nothing is drawn when the DAMAGE_DISPLAY_* cells are missing.
                // Say so once, so a broken sheet build does not go unnoticed.
                if (!reportedMissing)
                {
                    reportedMissing = true;
                    Debug.LogWarning("[RanDamageNumber] no art for DAMAGE_DISPLAY_* - the number sheet is missing. Run Tools/make_ui_atlas.py, which writes Assets/Resources/UI/number_rgba.png from the client's Textures/gui/number.dds.");
                }
                // Returned to the pool instead of destroyed, so a later spawn reuses it.
                number.Release();
                return null;
            }
            return number;
        }

        private void Release()
        {
            // Unparented so that destroying the unit it was attached to does not destroy the
            // pooled instance.
            transform.SetParent(null, false);
            gameObject.SetActive(false);
            pool.Push(this);
        }

        // Symbols first, then the digits left-to-right; the whole row is centred
        // on its own midpoint.
        private void Build(int damage, bool dealt, bool critical, bool crushing = false)
        {
            placed.Clear();

            // RED_0 serves as the probe for the whole sheet.
            Texture2D atlas = RanUiAtlas.AtlasFor("DAMAGE_DISPLAY_NUMBER_RED_0");
            if (atlas == null)
            {
                // The sheet comes from number_rgba.png; without it there is nothing
                // to draw.
                activeCount = 0;
                HideSlotsFrom(0);
                return;
            }

            // Zero and negative damage both show only the miss cell, with no digits and no
            // critical or crushing symbol.
            if (damage <= 0)
            {
                AddControl("DAMAGE_DISPLAY_MISS");
            }
            else
            {
                if (critical)
                {
                    AddControl("DAMAGE_DISPLAY_CRITICAL");
                }
                if (crushing)
                {
                    AddControl("DAMAGE_DISPLAY_CRUSHING_BLOW");
                }
                string[] ids = dealt ? RedDigitIds : BlueDigitIds;
                int remaining = damage;
                int count = 0;
                // Digits are collected least significant first. 305 fills the buffer with 5, 0, 3,
                // and the loop below reads it backwards to place 3, 0, 5. Inner zeros are kept
                // because the loop tests remaining, not the digit.
                while (remaining > 0 && count < digitBuffer.Length)
                {
                    digitBuffer[count++] = remaining % 10;
                    remaining /= 10;
                }
                for (int i = count - 1; i >= 0; i--)
                {
                    AddControl(ids[digitBuffer[i]]);
                }
            }

            RanUiAtlas.Control dummy = RanUiAtlas.Get("DAMAGE_DISPLAY_DUMMY");
            // 47 is used when the DUMMY cell is absent.
            float charHeight = dummy != null ? dummy.Height : 47f;
            // Each cell advances by its full cell width, padding included.
            float total = 0f;
            for (int i = 0; i < placed.Count; i++)
            {
                total += placed[i].Width;
            }
            rowPixels = total;
            // Keep the number's centre on the pivot.
            float cursor = -rowPixels * 0.5f;
            for (int i = 0; i < placed.Count; i++)
            {
                RanUiAtlas.Control c = placed[i];
                // Symbols are drawn at their cell width but the DAMAGE_DISPLAY_DUMMY
                // height; digits at their own cell size.
                bool symbol = c.Id == "DAMAGE_DISPLAY_CRITICAL" ||
                              c.Id == "DAMAGE_DISPLAY_MISS" ||
                              c.Id == "DAMAGE_DISPLAY_CRUSHING_BLOW";
                float w = c.Width;
                float h = symbol ? charHeight : c.Height;

                MeshRenderer slot = SlotAt(i);
                Transform t = slot.transform;
                // Each slot is positioned at its cell's centre.
                t.localPosition = new Vector3(cursor + w * 0.5f, 0f, 0f);
                t.localScale = new Vector3(w, h, 1f);
                t.gameObject.SetActive(true);

                // A cell may be packed in another atlas than the digits.
                Texture2D cellAtlas = RanUiAtlas.AtlasFor(c.Id);
                slot.sharedMaterial = MaterialFor(cellAtlas != null ? cellAtlas : atlas, c);
                cursor += w;
            }

            // Slots left over from a longer earlier number are hidden. LateUpdate fades only the
            // first activeCount slots.
            activeCount = placed.Count;
            HideSlotsFrom(activeCount);
        }

        private void AddControl(string id)
        {
            RanUiAtlas.Control c = RanUiAtlas.Get(id);
            // Cells missing from the sheet, or lacking the four values x, y, width and height, are
            // left out silently. If every cell is left out, Spawn releases the number.
            if (c == null || c.Uv == null || c.Uv.Length < 4)
            {
                return;
            }
            placed.Add(c);
        }

        private MeshRenderer SlotAt(int index)
        {
            // Slots are created on demand and kept, so a pooled instance grows only to its longest
            // row.
            while (slots.Count <= index)
            {
                GameObject go = new GameObject("d" + slots.Count);
                go.transform.SetParent(transform, false);
                MeshFilter filter = go.AddComponent<MeshFilter>();
                filter.sharedMesh = UnitQuad();
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                slots.Add(renderer);
            }
            return slots[index];
        }

        private void HideSlotsFrom(int index)
        {
            for (int i = index; i < slots.Count; i++)
            {
                if (slots[i] != null)
                {
                    slots[i].gameObject.SetActive(false);
                }
            }
        }

        private static Material MaterialFor(Texture2D atlas, RanUiAtlas.Control control)
        {
            string key = control.Id;
            // A destroyed cached material compares equal to null and is rebuilt.
            if (materials.TryGetValue(key, out Material cached) && cached != null)
            {
                return cached;
            }
            // Prefer the dedicated shader, loaded as an asset first so a build that
            // did not include it still resolves, then fall back to stock shaders.
            Shader shader = Resources.Load<Shader>("Shaders/RanDamageNumber") ??
                            Shader.Find("RAN/DamageNumber") ??
                            Shader.Find("Universal Render Pipeline/Unlit") ??
                            Shader.Find("Unlit/Transparent") ??
                            Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Debug.LogError("[damage] หา shader วาดตัวเลขไม่เจอสักตัว - ตัวเลขจะไม่ขึ้น");
                return null;
            }
            Material material = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };

            // uv is DDS V-down, Unity V-up.
            Vector2 tiling = new Vector2((float)control.Uv[2] / atlas.width,
                                         (float)control.Uv[3] / atlas.height);
            Vector2 offset = new Vector2((float)control.Uv[0] / atlas.width,
                                         (float)(atlas.height - control.Uv[1] - control.Uv[3]) / atlas.height);
            // URP Unlit samples _BaseMap, Sprites/Default samples _MainTex; a quad
            // only uses the tiling/offset of whichever one its own shader reads.
            foreach (string name in new[] { "_BaseMap", "_MainTex" })
            {
                if (material.HasProperty(name))
                {
                    material.SetTexture(name, atlas);
                    material.SetTextureScale(name, tiling);
                    material.SetTextureOffset(name, offset);
                }
            }

            // Alpha-blended, no depth write, always drawn on top of the scene.
            if (material.HasProperty("_Surface"))
            {
                material.SetFloat("_Surface", 1f);   // URP: transparent
            }
            if (material.HasProperty("_Blend"))
            {
                material.SetFloat("_Blend", 0f);     // Alpha
            }
            if (material.HasProperty("_SrcBlend"))
            {
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }
            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }
            if (material.HasProperty("_ZWrite"))
            {
                material.SetInt("_ZWrite", 0);
            }
            if (material.HasProperty("_ZTest"))
            {
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            if (material.HasProperty("_Cull"))
            {
                material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            // One below Overlay (4000), so the number draws after ordinary transparent geometry.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay - 1;
            materials[key] = material;
            return material;
        }

        private static Mesh UnitQuad()
        {
            if (unitQuad != null)
            {
                return unitQuad;
            }
            // Unit quad centred on the local origin, so a slot's localPosition is
            // its cell centre and its localScale the cell size.
            Mesh mesh = new Mesh
            {
                name = "RanDamageNumberQuad",
                hideFlags = HideFlags.HideAndDontSave
            };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(-0.5f,  0.5f, 0f),
                new Vector3( 0.5f,  0.5f, 0f),
                new Vector3( 0.5f, -0.5f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f),
            };
            // Clockwise as seen from -Z, which is Unity's front face.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            // One mesh is shared by every slot of every number. HideAndDontSave keeps it across
            // scene loads.
            unitQuad = mesh;
            unitQuad.RecalculateNormals();
            unitQuad.RecalculateBounds();
            return unitQuad;
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            // The number holds still for the first MovingDelay seconds. Since it is gone at
            // FadeTime, it rises only during the last half second.
            if (age > MovingDelay)
            {
                currentVelocity += Accel * Time.deltaTime;
                length += currentVelocity * Time.deltaTime;
            }

            if (view == null)
            {
                view = Camera.main;
            }
            // Still no camera, so the number goes back to the pool instead of being drawn.
            if (view == null)
            {
                Release();
                return;
            }

            // World units per reference pixel at the anchor's distance, so the
            // number keeps the same size on screen at any distance.
            float distance = Vector3.Distance(view.transform.position, anchor);
            float worldPerUnit;
            if (view.orthographic)
            {
                worldPerUnit = view.orthographicSize * 2f / ReferenceHeight;
            }
            else
            {
                // With a 60° field of view at 10 units, the view is 2 × 10 × tan 30° ≈ 11.55 units
                // high, about 0.019 per reference pixel.
                worldPerUnit = 2f * distance * Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad) / ReferenceHeight;
            }

            // Rise over the character, with a little scatter.
            transform.position = anchor
                               + view.transform.right * (scatterX * worldPerUnit)
                               + view.transform.up * ((length - scatterY) * worldPerUnit);
            // Copying the camera rotation keeps the row facing the view.
            transform.rotation = view.transform.rotation;
            // Cell sizes are in pixels; scale them to world units, divided by the
            // parent's scale so a scaled unit does not shrink its own labels.
            float scale = Scale * worldPerUnit;
            Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            // A zero parent scale component is treated as 1 to avoid dividing by zero.
            transform.localScale = new Vector3(scale / (Mathf.Approximately(parentScale.x, 0f) ? 1f : parentScale.x),
                                               scale / (Mathf.Approximately(parentScale.y, 0f) ? 1f : parentScale.y),
                                               scale / (Mathf.Approximately(parentScale.z, 0f) ? 1f : parentScale.z));

            // Linear fade from 1 to 0 over FadeTime.
            float alpha = 1f - Mathf.Clamp01(age / FadeTime);
            // Example: at age 0.25 s the cells are drawn at alpha 0.75.
            Color fade = new Color(1f, 1f, 1f, alpha);

            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            for (int i = 0; i < activeCount && i < slots.Count; i++)
            {
                MeshRenderer slot = slots[i];
                if (slot == null)
                {
                    continue;
                }
                // Set both: URP Unlit declares _BaseColor, the other fallback
                // shaders declare _Color.
                slot.GetPropertyBlock(block);
                block.SetColor(BaseColorId, fade);
                block.SetColor(ColorId, fade);
                slot.SetPropertyBlock(block);
            }

            // Released at FadeTime, when alpha has reached 0.
            if (age >= FadeTime)
            {
                Release();
            }
        }
    }
}
