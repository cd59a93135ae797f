/*
 * Builds rounded-rectangle sprites and applies them to uGUI images as a frame: a filled plate, a
 * translucent rim child and, for buttons, a faded sheen child. ApplyFrame and ApplyButton first
 * try the bronze skin from RanHudSkin. When that returns false they fall back to the generated
 * sprites. The bronze path destroys any Rim and Sheen children left by the fallback, so styling
 * can be reapplied either way. Sprites are built on first use and kept in two static caches keyed
 * by clamped radius. RanUiVerticalFade gives the sheen its top-to-bottom alpha falloff.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.UI
{
    public static class RanUiSkin
    {
        public const int ButtonRadius = 14;
        public const int PanelRadius = 18;
        public const int FieldRadius = 10;
        public const int TileRadius = 10;

        // ขนาดขอบสว่าง / ความสว่างแถบเงา (ค่าเดิม ขอบหนา 2.4px แสง 30%)
        private static readonly Color RimColour = new Color(1f, 1f, 1f, 0.30f);
        /// <summary>
        /// Width in texture pixels of the band that rim sprites keep; Build scales rim alpha to
        /// zero at this distance inside the shape's edge.
        /// </summary>
        private const float RimWidth = 2.4f;
        /// <summary>
        /// Alpha at the sheen's top edge; it fades to zero at the bottom.
        /// </summary>
        private const float SheenTop = 0.13f;

        /// <summary>
        /// Plates and rims need separate caches because the same radius yields different textures.
        /// Keys are radii after clamping to 2..64, so radius 1 and radius 2 share an entry.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Plates = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> Rims = new Dictionary<int, Sprite>();
        public static Sprite Plate(int radius = PanelRadius) { return Cached(Plates, radius, false); }
        public static Sprite Rim(int radius) { return Cached(Rims, radius, true); }

        public static void ApplyFrame(Image image, int radius = PanelRadius)
        {
            if (image == null) return;
            // Only the default panel radius tries the bronze skin; any other radius, such as
            // ButtonRadius from ApplyButton, always gets the generated plate and rim.
            if (radius == PanelRadius && BronzePanel(image)) return;
            radius = Mathf.Clamp(radius, 2, 64);
            SetPlate(image, Plate(radius));
            AddRim(image, radius);
        }

        private const float BronzeButtonScale = 0.45f;
        private const float BronzePanelScale = 0.5f;

        public static void ApplyButton(Button button, int radius = ButtonRadius, bool sheen = true)
        {
            if (button == null) return;
            Image image = button.GetComponent<Image>();
            // The bronze branch is taken only when sheen is requested; with sheen off the button
            // always gets the generated frame. Both paths end with the press response.
            if (sheen && image != null && BronzeButton(image, IsAccent(image.color)))
            {
                ApplyPressResponse(button);
                return;
            }
            ApplyFrame(image, radius);
            if (sheen && image != null) AddSheen(image, Mathf.Clamp(radius, 2, 64));
            ApplyPressResponse(button);
        }

        /// <summary>
        /// Normal, highlighted and selected tints are white, so the image's own colour shows
        /// unchanged. Pressing multiplies it by 0.68, and the disabled tint dims and fades it, with
        /// a 0.08 s crossfade.
        /// </summary>
        public static void ApplyPressResponse(Button button)
        {
            if (button == null) return;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.pressedColor = new Color(0.68f, 0.68f, 0.68f, 1f);
            colors.disabledColor = new Color(0.42f, 0.42f, 0.42f, 0.65f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
        }

        public static bool BronzePanel(Image image)
        {
            // Alpha is captured before the skin call and floored at 0.85: a panel at 0.5 ends at
            // 0.85, and an opaque one stays at 1. On success the tint is reset to white so the
            // skin sprite is not coloured.
            float keepAlpha = image != null ? Mathf.Max(0.85f, image.color.a) : 1f;
            if (!RanHudSkin.SkinFrame(image, BronzePanelScale)) return false;
            RemoveChild(image, "Rim");
            image.color = new Color(1f, 1f, 1f, keepAlpha);
            return true;
        }

        public static bool BronzeButton(Image image, bool on)
        {
            if (!RanHudSkin.SkinButton(image, on, BronzeButtonScale)) return false;
            RemoveChild(image, "Rim");
            // Removing both children keeps a button first styled by the fallback path from drawing
            // a stale rim or sheen over the bronze skin.
            RemoveChild(image, "Sheen");
            return true;
        }

        public static bool SetBronzeOn(Image image, bool on)
        {
            if (image == null || RanHudSkin.WindowButton == null) return false;
            return BronzeButton(image, on);
        }

        /// <summary>
        /// Picks the on state for BronzeButton: saturation above 0.45 and value above 0.4. Green
        /// (0.16, 0.52, 0.22) has saturation about 0.69 and value 0.52, so it counts. Grey (0.30,
        /// 0.30, 0.34) has saturation about 0.12, so it does not.
        /// </summary>
        private static bool IsAccent(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            return s > BronzeButtonScale && v > 0.4f;
        }

        private static void RemoveChild(Image image, string name)
        {
            if (image == null) return;
            Transform child = image.transform.Find(name);
            if (child != null) Object.Destroy(child.gameObject);
        }

        private static void SetPlate(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
        }

        private static void AddRim(Image plate, int radius)
        {
            Transform existing = plate.transform.Find("Rim");
            // An existing rim only gets its sprite refreshed for the new radius; its colour and
            // layout stay as they were.
            if (existing != null)
            {
                SetPlate(existing.GetComponent<Image>(), Rim(radius));
                return;
            }
            GameObject child = new GameObject("Rim", typeof(Image));
            child.transform.SetParent(plate.transform, false);
            Image rim = child.GetComponent<Image>();
            SetPlate(rim, Rim(radius));
            rim.color = RimColour;
            // A new rim stretches over the whole plate and ignores raycasts, so clicks reach the
            // plate.
            rim.raycastTarget = false;
            RectTransform rt = rim.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void AddSheen(Image plate, int radius)
        {
            // Returns early when a sheen already exists, so a later call with a different radius
            // keeps the old sprite.
            if (plate.transform.Find("Sheen") != null) return;
            GameObject child = new GameObject("Sheen", typeof(Image));
            child.transform.SetParent(plate.transform, false);
            // As first sibling the sheen draws beneath the rim and any caption.
            child.transform.SetAsFirstSibling();
            Image sheen = child.GetComponent<Image>();
            SetPlate(sheen, Plate(radius));
            sheen.color = Color.white;
            sheen.raycastTarget = false;
            RanUiVerticalFade fade = child.AddComponent<RanUiVerticalFade>();
            fade.TopAlpha = SheenTop;
            fade.BottomAlpha = 0f;
            RectTransform rt = sheen.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(2f, 2f);
            rt.offsetMax = new Vector2(-2f, -2f);
        }

        private static Sprite Cached(Dictionary<int, Sprite> cache, int radius, bool edgeOnly)
        {
            radius = Mathf.Clamp(radius, 2, 64);
            Sprite sprite;
            // A cached sprite that Unity reports as null (destroyed) is rebuilt and replaces its
            // entry.
            if (cache.TryGetValue(radius, out sprite) && sprite != null) return sprite;
            sprite = Build(radius, edgeOnly);
            cache[radius] = sprite;
            return sprite;
        }

        /// <summary>
        /// Renders a signed distance field of a rounded square that fills the texture. The border
        /// of radius+2 is for 9-slicing, and the single middle pixel is the part that stretches.
        /// For radius 14: border 16, size 33, half 16.5. The centre pixel gets distance -16.5 and
        /// alpha 1. Corner pixel (0,0) has dx = dy = 13.5, distance about 5.09 and alpha 0.
        /// Mid-edge pixel (0,16) has distance -0.5 and alpha 1.
        /// </summary>
        private static Sprite Build(int radius, bool edgeOnly)
        {
            int border = radius + 2;
            int size = border * 2 + 1;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = edgeOnly ? "RanUiRim" + radius : "RanUiPlate" + radius,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            Color32[] pixels = new Color32[size * size];
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - half) - (half - radius);
                    float dy = Mathf.Abs(y + 0.5f - half) - (half - radius);
                    float ox = Mathf.Max(dx, 0f);
                    float oy = Mathf.Max(dy, 0f);
                    float distance = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    float alpha = Mathf.Clamp01(0.5f - distance);
                    // The rim factor is 1.9/2.4, about 0.79, at distance -0.5 and 0 at the centre,
                    // which leaves a ring about RimWidth wide just inside the edge.
                    if (edgeOnly) alpha *= Mathf.Clamp01((distance + RimWidth) / RimWidth);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }
    }

    /// <summary>
    /// Multiplies each vertex alpha by a factor lerped from BottomAlpha at the rect bottom to
    /// TopAlpha at its top. Because this works per vertex, a sliced mesh fades linearly between its
    /// vertex rows.
    /// </summary>
    [RequireComponent(typeof(Graphic))]
    public sealed class RanUiVerticalFade : BaseMeshEffect
    {
        public float TopAlpha = 1f;
        public float BottomAlpha;
        public override void ModifyMesh(VertexHelper helper)
        {
            if (!IsActive() || helper == null || helper.currentVertCount == 0) return;
            Rect rect = graphic.rectTransform.rect;
            // A zero-height rect cannot map vertex heights onto 0..1, so the mesh is left
            // unchanged.
            if (rect.height <= Mathf.Epsilon) return;
            UIVertex vertex = new UIVertex();
            for (int i = 0; i < helper.currentVertCount; i++)
            {
                helper.PopulateUIVertex(ref vertex, i);
                float t = Mathf.InverseLerp(rect.yMin, rect.yMax, vertex.position.y);
                Color32 color = vertex.color;
                // A top vertex with alpha 255 and TopAlpha 0.13 becomes 33; a bottom vertex with
                // BottomAlpha 0 becomes 0.
                color.a = (byte)Mathf.RoundToInt(color.a * Mathf.Clamp01(Mathf.Lerp(BottomAlpha, TopAlpha, t)));
                vertex.color = color;
                helper.SetUIVertex(vertex, i);
            }
        }
    }
}
