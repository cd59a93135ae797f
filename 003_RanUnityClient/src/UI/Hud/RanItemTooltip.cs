/*
 * Shows a hover tooltip for a bag item on one shared overlay canvas, created the first time it is
 * needed and kept across scene loads. Show fills in the icon, the name and the detail lines taken
 * from the item info window, then forces a layout rebuild so the panel's size is current before it
 * is positioned. While the panel is active, Update moves it with the mouse each frame, flipping it
 * to the left of the cursor near the right edge and clamping it vertically. Hide only deactivates
 * the panel, so the next Show reuses it.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using static RanUnityClient.Network.GameSession;
using RanUnityClient.UI;
using RanUnityClient.UI.Localization;
using RanUnityClient.UI.Theme;
using RanUnityClient.UI.Controls;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace RanUnityClient.UI.Hud
{

/// <summary>
/// Hover tooltip for a bag item. A tiny overlay panel pinned to the mouse, built once. Reuses
/// <see cref="RanItemInfoWindow"/>'s details-building so the tooltip and the bag panel always show
/// the same lines.
/// </summary>
public sealed class RanItemTooltip : MonoBehaviour
{
    /// <summary>
    /// The one tooltip, created by Ensure and shared by every caller.
    /// </summary>
    private static RanItemTooltip instance;
    /// <summary>
    /// Looked up with FindAnyObjectByType only while it is still null.
    /// </summary>
    private static RanHudWindows windows;
    /// <summary>
    /// Also used to size the name's preferred width.
    /// </summary>
    private const float PanelWidth = 340f;

    private RectTransform panelRt;
    private Image iconImage;
    private Text nameText;
    private Text bodyText;
    private Canvas canvas;

    /// <summary>Show the tooltip for a bag instance.</summary>
    public static void Show(OwnedItem owned)
    {
        RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
        // An unknown item returns without hiding, so a tooltip that is already visible stays as it
        // was.
        if (item == null) return;
        if (windows == null) windows = FindAnyObjectByType<RanHudWindows>();
        if (windows == null) return;

        Ensure();
        instance.iconImage.sprite = item.Icon;
        instance.iconImage.enabled = item.Icon != null;
        UnityEngine.Color nameColor;
        // The stack suffix is added only for counts above 1.
        instance.nameText.text = RanItemInfoWindow.NameOf(item, owned, out nameColor) + (owned.Count > 1 ? "  x" + owned.Count : "");
        instance.nameText.color = nameColor;
        RanRainbowText.Apply(instance.nameText, RanUnityClient.World.CharEffects.RanPieceEffect.IsRainbowGrade(RanItemCustom.DisplayGrade(owned)));
        List<string> lines = windows.ItemInfo.DetailLines(owned, false, RanInventoryBinder.WornCounterpart(owned, false));
        instance.bodyText.text = string.Join("\n", lines);
        // Inactive children are skipped by the layout group, so an empty body takes no space.
        instance.bodyText.gameObject.SetActive(lines.Count > 0);

        instance.gameObject.SetActive(true);
        // Without this rebuild, Follow would read the previous content's size and place the panel
        // wrongly.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(instance.panelRt);
        instance.Follow();
    }

    public static void Hide()
    {
        if (instance != null) instance.gameObject.SetActive(false);
    }

    private static void Ensure()
    {
        if (instance != null) return;
        GameObject go = new GameObject("RanItemTooltip", typeof(Canvas), typeof(CanvasScaler));
        DontDestroyOnLoad(go);
        Canvas c = go.GetComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorted above overlay canvases with a lower sorting order.
        c.sortingOrder = 5000;
        CanvasScaler cs = go.GetComponent<CanvasScaler>();
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scale is tied to this resolution; Follow divides mouse pixels by the resulting
        // scaleFactor.
        cs.referenceResolution = new Vector2(1280f, 720f);
        instance = go.AddComponent<RanItemTooltip>();
        instance.canvas = c;

        GameObject panel = new GameObject("Panel", typeof(Image));
        panel.transform.SetParent(go.transform, false);
        Image bg = panel.GetComponent<Image>();
        bg.color = new Color(0.05f, 0.055f, 0.07f, 0.94f);
        // Every part of the tooltip has raycastTarget off, so it never catches pointer events
        // meant for the slot underneath.
        bg.raycastTarget = false;
        RanPartyWindowParts.Outline(panel.GetComponent<RectTransform>(), new Color(0.55f, 0.57f, 0.62f, 1f));
        instance.panelRt = panel.GetComponent<RectTransform>();
        instance.panelRt.pivot = new Vector2(0f, 1f);                       // anchor the top-left under/right of the cursor
        instance.panelRt.sizeDelta = new Vector2(PanelWidth, 120f);
        VerticalLayoutGroup vlg = panel.AddComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(10, 10, 8, 8);
        vlg.spacing = 6f;
        vlg.childControlWidth = true; vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
        // Height follows the content; width stays at PanelWidth.
        panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Falls back to the built-in font when RanFont.Main is null.
        Font font = RanFont.Main != null ? RanFont.Main : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        // Header row: icon + name.
        GameObject header = new GameObject("Header", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        header.transform.SetParent(panel.transform, false);
        HorizontalLayoutGroup hlg = header.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 8f;
        hlg.childAlignment = TextAnchor.MiddleLeft;
        hlg.childControlWidth = true; hlg.childControlHeight = true;
        hlg.childForceExpandWidth = false; hlg.childForceExpandHeight = false;

        GameObject iconGo = new GameObject("Icon", typeof(Image), typeof(LayoutElement));
        iconGo.transform.SetParent(header.transform, false);
        instance.iconImage = iconGo.GetComponent<Image>();
        instance.iconImage.preserveAspect = true;
        instance.iconImage.raycastTarget = false;
        LayoutElement le = iconGo.GetComponent<LayoutElement>();
        le.preferredWidth = le.minWidth = 40f; le.preferredHeight = le.minHeight = 40f;

        instance.nameText = NewText(header.transform, "Name", 17, Color.white, FontStyle.Bold, font);
        LayoutElement nameLe = instance.nameText.gameObject.AddComponent<LayoutElement>();
        nameLe.flexibleWidth = 1f;
        // 340 - 20 - 48 = 272: the 20 is the panel's 10 + 10 padding and the 48 is the 40-unit
        // icon plus 8 spacing.
        nameLe.preferredWidth = PanelWidth - 20f - 48f;                     // give the name the real width so it wraps instead of under-reporting

        instance.bodyText = NewText(panel.transform, "Body", 14, RanItemColors.Default, FontStyle.Normal, font);
        instance.bodyText.lineSpacing = 1.05f;

        // Starts hidden; Show activates it.
        go.SetActive(false);
    }

    private void Update()
    {
        Follow();
    }

    private void Follow()
    {
        if (Mouse.current == null) return;
        // Example with the canvas 1280 wide: a cursor at x 1100 canvas units gives 1118 + 340 =
        // 1458, which exceeds 1280, so the panel moves to 1100 - 340 - 6 = 754, to the left of the
        // cursor.
        Vector2 m = Mouse.current.position.ReadValue();
        float scale = canvas.scaleFactor;
        Vector2 pos = m / scale + new Vector2(18f, -18f);
        Vector2 size = ((RectTransform)canvas.transform).rect.size;
        Vector2 panel = panelRt.sizeDelta;
        if (pos.x + panel.x > size.x) pos.x = m.x / scale - panel.x - 6f;
        // The pivot is top-left, so pos.y is the top edge: if the bottom would drop below 0, the
        // top is set to the panel height; the top is then capped at the canvas height.
        if (pos.y - panel.y < 0f) pos.y = panel.y;
        if (pos.y > size.y) pos.y = size.y;
        // Canvas is screen-space overlay so anchoredPosition is in canvas pixels with origin at bottom-left.
        panelRt.anchorMin = panelRt.anchorMax = Vector2.zero;
        panelRt.anchoredPosition = pos;
    }

    /// <summary>
    /// Wraps horizontally and overflows vertically, so the layout takes the text's height from its
    /// preferred size.
    /// </summary>
    private static Text NewText(Transform parent, string n, int fontSize, Color color, FontStyle style, Font font)
    {
        GameObject go = new GameObject(n, typeof(Text));
        go.transform.SetParent(parent, false);
        Text t = go.GetComponent<Text>();
        t.font = font; t.fontSize = fontSize; t.color = color; t.fontStyle = style;
        t.raycastTarget = false;
        t.supportRichText = true;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        return t;
    }
}
}
