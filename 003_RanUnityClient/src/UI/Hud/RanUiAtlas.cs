using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD layout and its atlas art: each control id (e.g. "BASIC_INFO_VIEW") has its place
    /// in the window (Win: x, y, width, height) and its cell in an atlas texture (Uv: x, y, width,
    /// height in pixels, from the top-left). Read once from Resources/UI/hud_layout.json; the
    /// atlas textures load from Resources/UI/&lt;texture&gt;. Missing art gives null.
    /// </summary>
    public static class RanUiAtlas
    {
        public sealed class Control
        {
            public string Id;
            public float[] Win;
            public float[] Uv;
            public string Texture;

            /// <summary>The cell's pixel width (the window width when the control has no cell).</summary>
            public float Width => Uv != null && Uv.Length >= 4 ? Uv[2] : Win != null && Win.Length >= 4 ? Win[2] : 0f;
            public float Height => Uv != null && Uv.Length >= 4 ? Uv[3] : Win != null && Win.Length >= 4 ? Win[3] : 0f;
        }

        [Serializable] class Row { public string id; public float[] win; public float[] uv; public string texture; }
        [Serializable] class LayoutFile { public Row[] controls; }

        static Dictionary<string, Control> controls;
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>The control of the id, or null when the layout does not hold it.</summary>
        public static Control Get(string id)
        {
            Load();
            return id != null && controls.TryGetValue(id, out Control c) ? c : null;
        }

        /// <summary>The atlas texture a control's art is cut from, or null.</summary>
        public static Texture2D AtlasFor(string id)
        {
            var c = Get(id);
            if (c == null || string.IsNullOrEmpty(c.Texture)) return null;
            if (!textures.TryGetValue(c.Texture, out Texture2D tex))
            {
                tex = Resources.Load<Texture2D>("UI/" + c.Texture);
                textures[c.Texture] = tex;
            }
            return tex;
        }

        public static Sprite SpriteFor(string id)
        {
            return SpriteFor(Get(id));
        }

        /// <summary>The control's atlas cell as a sprite, or null when the control, its cell or its texture is missing.</summary>
        public static Sprite SpriteFor(Control c)
        {
            if (c == null || c.Uv == null || c.Uv.Length < 4) return null;
            if (sprites.TryGetValue(c.Id, out Sprite cached) && cached != null) return cached;
            Texture2D tex = AtlasFor(c.Id);
            if (tex == null) return null;
            // Cells are measured from the top-left; the texture's origin is bottom-left.
            var rect = new Rect(c.Uv[0], tex.height - c.Uv[1] - c.Uv[3], c.Uv[2], c.Uv[3]);
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > tex.width || rect.yMax > tex.height) return null;
            Sprite sprite = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f));
            sprites[c.Id] = sprite;
            return sprite;
        }

        static void Load()
        {
            if (controls != null) return;
            controls = new Dictionary<string, Control>(StringComparer.Ordinal);
            var asset = Resources.Load<TextAsset>("UI/hud_layout");
            if (asset == null)
            {
                Debug.LogWarning("[RanUiAtlas] Resources/UI/hud_layout.json is missing - windows use their fallback rects.");
                return;
            }
            LayoutFile file = null;
            try { file = JsonUtility.FromJson<LayoutFile>(asset.text); }
            catch (Exception e) { Debug.LogWarning("[RanUiAtlas] hud_layout.json did not parse: " + e.Message); }
            if (file?.controls == null) return;
            foreach (var r in file.controls)
            {
                if (r == null || string.IsNullOrEmpty(r.id)) continue;
                controls[r.id] = new Control
                {
                    Id = r.id,
                    Win = r.win != null && r.win.Length > 0 ? r.win : null,
                    Uv = r.uv != null && r.uv.Length > 0 ? r.uv : null,
                    Texture = r.texture,
                };
            }
        }
    }
}
