// Stand-in for the Unity engine (not the engine): UI graphics (Graphic, Image, RawImage, Text, Font, text measuring, mesh effects) as plain holders.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    /// <summary>One glyph's metrics.</summary>
    public struct CharacterInfo
    {
        public int index;
        public int advance;
        public int size;
        public FontStyle style;
    }

    /// <summary>A font by name; nothing is rasterised. A glyph's advance is the share of the size
    /// that TextGenerator gives it.</summary>
    public sealed partial class Font : Object
    {
        private Font() { }

        /// <summary>Raised when a font's glyph texture is rebuilt; nothing is rasterised here, so never.</summary>
        public static event Action<Font> textureRebuilt { add { } remove { } }

        public Material material { get; set; }
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font { name = fontname, fontSize = size };
        }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }

        /// <summary>
        /// The glyph is always reported as found, with an advance from TextGenerator's fixed
        /// shares; Unity returns false for a character not yet requested into the font texture,
        /// which RequestCharactersInTexture here never fills.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            int s = size > 0 ? size : (fontSize > 0 ? fontSize : 14);
            info = new CharacterInfo { index = ch, advance = Mathf.RoundToInt(TextGenerator.Advance(ch) * s), size = s, style = style };
            return true;
        }
    }

    /// <summary>What a text is laid out with.</summary>
    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
    }

    /// <summary>Measures text without a font rasteriser: each glyph advances a fixed share of the
    /// font size, rich-text tags take no room, and wrapping breaks at the extents' width.</summary>
    public sealed partial class TextGenerator
    {
        internal static float Advance(char ch)
        {
            if (ch == ' ') return 0.28f;
            if (ch < 0x80) return char.IsUpper(ch) || char.IsDigit(ch) ? 0.6f : 0.5f;
            // Thai combining marks sit on the previous glyph.
            if ((ch >= 0x0E31 && ch <= 0x0E3A && ch != 0x0E32 && ch != 0x0E33) || (ch >= 0x0E47 && ch <= 0x0E4E)) return 0f;
            if (ch >= 0x0E00 && ch <= 0x0E7F) return 0.55f;
            return 1f;
        }

        private static float Scale(TextGenerationSettings settings)
        {
            return settings.scaleFactor > 0f ? settings.scaleFactor : 1f;
        }

        private static List<float> LineWidths(string text, TextGenerationSettings settings, float wrapAt)
        {
            var lines = new List<float>();
            float size = (settings.fontSize > 0 ? settings.fontSize : 14) * Scale(settings);
            float line = 0f;
            bool inTag = false;
            string s = text ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Any text between '<' and a later '>' is skipped as a tag; Unity's rich text
                // hides only the tags it knows and shows others as typed.
                if (settings.richText && ch == '<' && s.IndexOf('>', i) > i) inTag = true;
                if (inTag)
                {
                    if (ch == '>') inTag = false;
                    continue;
                }
                if (ch == '\n')
                {
                    lines.Add(line);
                    line = 0f;
                    continue;
                }
                float w = Advance(ch) * size;
                if (wrapAt > 0f && line + w > wrapAt && line > 0f)
                {
                    lines.Add(line);
                    line = 0f;
                }
                line += w;
            }
            lines.Add(line);
            return lines;
        }

        /// <summary>
        /// The font and style are never read, so every font measures alike: for example, "Hello" at
        /// size 14 and scale 1 is (0.6 + 4 × 0.5) × 14 = 36.4, while Unity sums the font's real
        /// glyph advances.
        /// </summary>
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float max = 0f;
            foreach (float w in LineWidths(str, settings, 0f)) max = Mathf.Max(max, w);
            return max;
        }

        /// <summary>
        /// Best fit, vertical overflow and font metrics are ignored; the first line takes 1.15 ×
        /// size and each further line that times the spacing, so two lines at size 14 with spacing
        /// 1 give 14 × 1.15 × 2 = 32.2, while Unity takes line height from the font.
        /// </summary>
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float wrapAt = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * Scale(settings) : 0f;
            int lines = LineWidths(str, settings, wrapAt).Count;
            float size = (settings.fontSize > 0 ? settings.fontSize : 14) * Scale(settings);
            float spacing = settings.lineSpacing != 0f ? settings.lineSpacing : 1f;
            return size * 1.15f * (1 + (lines - 1) * spacing);
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: a MonoBehaviour whose lifecycle methods are protected virtual.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }

        public virtual bool IsActive() { return isActiveAndEnabled; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The base of everything drawn on a canvas: colour, material and the raycast flag.
    /// Nothing is drawn, so a dirty mark does nothing.</summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        private Color graphicColor = Color.white;

        public virtual Color color
        {
            get { return graphicColor; }
            set
            {
                if (graphicColor == value) return;
                graphicColor = value;
                SetVerticesDirty();
            }
        }

        public virtual Material material { get; set; }
        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        public virtual void SetAllDirty() { SetVerticesDirty(); }
        public virtual void SetVerticesDirty() { }

        /// <summary>Builds the mesh: a quad over the rect, in the rect's space.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract partial class MaskableGraphic : Graphic { }

    /// <summary>An image: the sprite and the fill/slice settings are held as set.</summary>
    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        private float fill = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public float fillAmount
        {
            get { return fill; }
            set { fill = Mathf.Clamp01(value); }
        }
    }

    /// <summary>An image that shows a texture through a uv rect.</summary>
    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>A label. Its text is held as set; its preferred size is measured by TextGenerator
    /// from the text and the font size.</summary>
    public partial class Text : MaskableGraphic
    {
        private string value = string.Empty;
        private TextGenerator layoutGenerator;

        public virtual string text
        {
            get { return value; }
            set
            {
                string v = value ?? string.Empty;
                if (this.value == v) return;
                this.value = v;
                SetVerticesDirty();
            }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;

        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                return c != null ? c.scaleFactor : 1f;
            }
        }

        public TextGenerator cachedTextGeneratorForLayout { get { return layoutGenerator ??= new TextGenerator(); } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = font,
                color = color,
                fontSize = fontSize,
                fontStyle = fontStyle,
                lineSpacing = lineSpacing,
                richText = supportRichText,
                scaleFactor = pixelsPerUnit,
                textAnchor = alignment,
                horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow,
                resizeTextForBestFit = resizeTextForBestFit,
                resizeTextMinSize = resizeTextMinSize,
                resizeTextMaxSize = resizeTextMaxSize,
                generationExtents = extents,
            };
        }

        public virtual float preferredWidth
        {
            get { return cachedTextGeneratorForLayout.GetPreferredWidth(value, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit; }
        }

        public virtual float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                return cachedTextGeneratorForLayout.GetPreferredHeight(value, GetGenerationSettings(new Vector2(width, 0f))) / pixelsPerUnit;
            }
        }

        public void FontTextureChanged() { SetAllDirty(); }
    }

    /// <summary>One vertex of a UI mesh.</summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }

    /// <summary>A UI mesh under construction: vertices and triangle indices in lists.</summary>
    public sealed partial class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount { get { return verts.Count; } }

        public void Clear()
        {
            verts.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = verts[i]; }

        public void SetUIVertex(UIVertex vertex, int i) { verts[i] = vertex; }

        public void Dispose() { Clear(); }
    }

    /// <summary>A component that edits the mesh of the Graphic beside it.</summary>
    [RequireComponent(typeof(Graphic))]
    public abstract partial class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    /// <summary>A drop shadow: its colour and offset are held as set.</summary>
    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);

        /// <summary>
        /// Nothing is added to the mesh; Unity's Shadow appends a copy of the vertices shifted by
        /// effectDistance in effectColor, and Unity's Outline appends four such copies, while
        /// Outline here inherits this empty body.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public partial class Outline : Shadow { }

    /// <summary>A mask: nothing is drawn, so it only clips raycasts to its rect.</summary>
    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    /// <summary>A rect mask: clips raycasts to its rect.</summary>
    public partial class RectMask2D : UIBehaviour { }
}
