using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The client's text font: the shipped font under Resources/Fonts (it carries the Thai
    /// glyphs), else the engine's built-in font. Loaded once.
    /// </summary>
    public static class RanFont
    {
        static Font main;

        /// <summary>The font every window's text uses; null only when no font can be found at all.</summary>
        public static Font Main
        {
            get
            {
                if (main == null)
                {
                    main = Resources.Load<Font>("Fonts/RanMain");
                    if (main == null) main = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return main;
            }
        }
    }
}
