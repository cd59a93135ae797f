using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD's menu and action button faces ("menu", "chat", "quest", "hud_walk"...), loaded
    /// from Resources/UI/Hud/Menu/&lt;id&gt;. Supplied art is the shipped picture; without it the
    /// callers draw their own face.
    /// </summary>
    public static class RanMenuIcons
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        /// <summary>The face of the id, or null when no art is shipped for it.</summary>
        public static Sprite Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (cache.TryGetValue(id, out Sprite sprite)) return sprite;
            sprite = Resources.Load<Sprite>("UI/Hud/Menu/" + id);
            if (sprite == null)
            {
                var tex = Resources.Load<Texture2D>("UI/Hud/Menu/" + id);
                if (tex != null) sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            // A miss is cached too, so absent art is looked up once.
            cache[id] = sprite;
            return sprite;
        }

        /// <summary>True when the id's face is supplied art (a picture with its own margin) rather than nothing.</summary>
        public static bool IsSuppliedArt(string id)
        {
            return Get(id) != null;
        }
    }
}
