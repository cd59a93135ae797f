/*
 * Builds one skill detail window on first use and reuses it. The static instance is created under
 * the canvas passed to the first Show call, and later canvas arguments are ignored. Each Show
 * reactivates the window, raises it above its siblings, refills the icon and rebuilds one label
 * per line returned by RanSkillTooltip.Build. Close only deactivates it, so the built hierarchy
 * survives between uses.
 */
using RanUnityClient.World;
using RanSkill = RanUnityClient.World.RanSkillTable.Skill;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Skill detail window: a title bar with the skill icon, a close button,
    /// drag support and a scroll area listing the skill's tooltip lines.
    /// </summary>
    public sealed class RanSkillDetailWindow : MonoBehaviour
    {
        /// <summary>
        /// Panel, title and per-line text colours. TextName is applied only to the first line of
        /// each fill.
        /// </summary>
        private static readonly Color PanelBrown = new Color(0.13f, 0.09f, 0.09f, 0.97f);
        private static readonly Color TitleNavy = new Color(0.13f, 0.15f, 0.26f, 0.98f);
        private static readonly Color TextDefault = new Color(0.85f, 0.86f, 0.90f);
        private static readonly Color TextName = new Color(0.96f, 0.83f, 0.35f);
        private static readonly Color TextRange = new Color(0.55f, 0.78f, 0.98f);
        private static readonly Color TextAbility = new Color(0.47f, 0.85f, 0.52f);
        private static readonly Color TextReqWrong = new Color(0.89f, 0.31f, 0.29f);
        private static readonly Color TextDesc = new Color(0.70f, 0.70f, 0.74f);

        /// <summary>
        /// Unity's overloaded null check also treats a destroyed window as null, so Show rebuilds
        /// it in that case.
        /// </summary>
        private static RanSkillDetailWindow instance;

        private RectTransform panel;
        private RectTransform content;
        private RawImage icon;

        /// <summary>Open (or refresh) the window for a skill at a level rank.</summary>
        public static void Show(Transform canvas, RanSkill skill, int rank)
        {
            if (skill == null) return;
            if (instance == null) Build(canvas);
            instance.gameObject.SetActive(true);
            // Making it the last sibling draws it above other children of the same parent.
            instance.transform.SetAsLastSibling();
            RanAtlasWindow.ClaimWindowLayer(instance.gameObject);
            // Fill runs every time, so calling Show on an open window swaps in the new skill and
            // rank.
            instance.Fill(skill, rank);
        }

        public static void Close()
        {
            if (instance != null) instance.gameObject.SetActive(false);
        }

        /// <summary>
        /// This is false both before the first Build and while the window is hidden.
        /// </summary>
        public static bool IsOpen => instance != null && instance.gameObject.activeSelf;

        // ---- build ----------------------------------------------------

        private static void Build(Transform canvas)
        {
            // Horizontal position: half the canvas width minus a 230 + 8
            // margin, clamped to the range 0..600.
            var go = new GameObject("SkillDetail", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanSkillDetailWindow>();
            var panelRect = (RectTransform)go.transform;
            // The pattern match falls back to a half width of 960 when the canvas is not a
            // RectTransform or its width is not yet above 1.
            float halfWidth = canvas is RectTransform canvasRect && canvasRect.rect.width > 1f
                ? canvasRect.rect.width * 0.5f
                : 960f;
            // For a 1920-wide canvas: 960 - 238 = 722, and Min caps it at 600. For an 800-wide
            // canvas: 400 - 238 = 162, which is kept.
            float cmEnd = Mathf.Max(0f, halfWidth - 230f - 8f);
            float posX = Mathf.Min(600f, cmEnd);
            RanDraggableWindow.SetRect(panelRect,
                new Vector2(posX, 0f), new Vector2(460f, 620f));
            go.GetComponent<Image>().color = PanelBrown;
            instance.panel = panelRect;

            // Title bar (the drag handle).
            var title = RanDraggableWindow.Panel(panelRect, "TitleBar", TitleNavy);
            var titleRect = (RectTransform)title.transform;
            // This stretches the bar across the full panel width, pinned to the top edge with a
            // fixed 52-unit height.
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = Vector2.zero;
            titleRect.sizeDelta = new Vector2(0f, 52f);

            // No title text: the icon sits against the left edge.
            {
                var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
                iconGo.transform.SetParent(titleRect, false);
                var rect = (RectTransform)iconGo.transform;
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = new Vector2(10f, 0f);
                rect.sizeDelta = new Vector2(40f, 40f);
                instance.icon = iconGo.GetComponent<RawImage>();
                // Excluding the icon from raycasts lets presses on it reach the title bar
                // underneath.
                instance.icon.raycastTarget = false;
            }

            // Close X.
            var close = SmallButton(titleRect, "Close", "X",
                new Vector2(-30f, 0f), new Vector2(40f, 36f));
            // The button hides the window rather than destroying it, so the next Show reuses the
            // same objects.
            close.onClick.AddListener(Close);
            var closeRect = (RectTransform)close.transform;
            // Anchoring to the right middle makes the -30 x offset count from the bar's right
            // edge.
            closeRect.anchorMin = new Vector2(1f, 0.5f);
            closeRect.anchorMax = new Vector2(1f, 0.5f);

            // Scroll area under the title bar.
            var viewport = new GameObject("Viewport", typeof(RectTransform),
                typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewport.transform.SetParent(panelRect, false);
            var viewportRect = (RectTransform)viewport.transform;
            RanDraggableWindow.SetRect(viewportRect,
                new Vector2(0f, -26f), new Vector2(436f, 540f));
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);

            var contentGo = new GameObject("Content", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(viewportRect, false);
            var contentRect = (RectTransform)contentGo.transform;
            contentRect.anchorMin = new Vector2(0f, 1f); // grows downward from top
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = Vector2.zero;
            var layout = contentGo.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.padding = new RectOffset(12, 12, 10, 12);
            // Lines keep their own heights instead of stretching to fill. Controlled height and
            // width let the group apply each line's preferred height and the full content width.
            layout.childForceExpandHeight = false;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            // The content height becomes the total of all lines plus spacing and padding, so the
            // ScrollRect has something to scroll once it exceeds the viewport.
            contentGo.GetComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            instance.content = contentRect;

            var scroll = viewport.GetComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewportRect;
            scroll.horizontal = false;
            // Clamped scrolling stops at the content edges, with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            RanDraggableWindow.Attach(panelRect, titleRect, "skilldetail");
        }

        private void Fill(RanSkill skill, int rank)
        {
            // Without a built content area there is nowhere to put lines, so nothing is refreshed.
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i);
                // Destroy is deferred until the end of the frame. Detaching first makes childCount
                // read zero immediately, which the first-line check in AddLine depends on.
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
            var tex = skill.Icon;
            if (icon != null)
            {
                if (tex != null && tex.texture != null)
                {
                    icon.texture = tex.texture;
                    icon.color = Color.white;
                    // Converts the sprite's pixel rect into normalised UVs. For example, a 64×64
                    // sprite at (64,128) in a 512×512 texture gives (0.125, 0.25, 0.125, 0.125).
                    var rect = tex.textureRect;
                    icon.uvRect = new Rect(rect.x / tex.texture.width,
                        rect.y / tex.texture.height,
                        rect.width / tex.texture.width,
                        rect.height / tex.texture.height);
                }
                else
                {
                    // With no texture, a dark tinted square holds the icon's place.
                    icon.texture = null;
                    icon.color = new Color(0.18f, 0.20f, 0.24f, 0.9f);
                }
            }
            // With rank 3 and MaxLevel 3, canPlus is false. Any rank below the maximum gives true.
            bool canPlus = rank < skill.MaxLevel;
            foreach (var line in RanSkillTooltip.Build(skill, rank, canPlus))
            {
                AddLine(line);
            }
        }

        private void AddLine(RanSkillTooltip.Line line)
        {
            Color color; int size;
            switch (line.Style)
            {
                case RanSkillTooltip.Kind.Heading: color = TextRange; size = 20; break;
                case RanSkillTooltip.Kind.Effect: color = TextAbility; size = 19; break;
                case RanSkillTooltip.Kind.Unmet: color = TextReqWrong; size = 18; break;
                case RanSkillTooltip.Kind.Requirement: color = TextDefault; size = 18; break;
                case RanSkillTooltip.Kind.Description: color = TextDesc; size = 18; break;
                default: color = TextDefault; size = 19; break; // Level
            }
            // The skill name (first line) has no header: big, left.
            if (content.childCount == 0) { color = TextName; size = 24; }
            var text = RanDraggableWindow.Label(content,
                "Line", line.Text, size, TextAnchor.UpperLeft, color);
            // Lines wrap horizontally and may overflow vertically; the fitter
            // sizes each line to its preferred height.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // The minimum height is the font size plus 4; for example, the 24-point name line gets
            // at least 28 units.
            text.gameObject.AddComponent<LayoutElement>().minHeight = size + 4;
            text.gameObject.AddComponent<ContentSizeFitter>()
                .verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private static Button SmallButton(Transform parent, string name, string label,
            Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = RanDraggableWindow.RowColor;
            RanDraggableWindow.SetRect((RectTransform)go.transform, position, size);
            // A 20-point white caption is stretched over the whole button face.
            var text = RanDraggableWindow.Label(go.transform, "Text", label, 20, TextAnchor.MiddleCenter, Color.white);
            RanDraggableWindow.Stretch(text.rectTransform, 0f);
            return go.GetComponent<Button>();
        }
    }
}
