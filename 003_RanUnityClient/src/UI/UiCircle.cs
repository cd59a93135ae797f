using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>A round white sprite drawn once in code, for buttons and the stick when no art is loaded.</summary>
    public static class UiCircle
    {
        private const int Size = 128;
        private static Sprite disc;

        /// <summary>A filled disc with a soft one-pixel rim.</summary>
        public static Sprite Disc()
        {
            if (disc != null) return disc;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.name = "UiCircle";
            var pixels = new Color32[Size * Size];
            float r = Size * 0.5f;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    float a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * Size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            disc = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            disc.name = "UiCircle";
            return disc;
        }
    }
}
