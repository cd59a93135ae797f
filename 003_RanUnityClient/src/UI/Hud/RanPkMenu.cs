/*
 * Shows a full-screen overlay with a centred panel that lets the player switch PK on under one of
 * four filters or switch it off, reading the current state from RanPvpClient and writing the
 * choice back through it. Toggle either builds the menu under the given parent or destroys the one
 * already open, and the static open field together with OnDestroy keeps track of at most one menu.
 * Build lays out the shade, panel, title and one button per option; each button stores its filter,
 * asks the client to send the mode and then closes the menu.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// เมนูเลือกโหมด PK: เปิด PK ได้ 4 แบบตามตัวกรอง หรือปิด PK
    /// สีปุ่ม: PK (เปิด) แดง · ปิด เทา · ตัวเลือกที่กำลังใช้อยู่ มี ● นำหน้า
    /// </summary>
    public sealed class RanPkMenu : MonoBehaviour
    {
        /// <summary>
        /// The menu currently shown, or null; Toggle checks it to decide between opening and
        /// closing.
        /// </summary>
        static RanPkMenu open;
        Font font;

        public static void Toggle(Transform parent)
        {
            // A second Toggle call closes the open menu instead of stacking another one, so the
            // same HUD control both opens and closes it.
            if (open != null) { Destroy(open.gameObject); open = null; return; }
            if (parent == null) return;
            var go = new GameObject("PkMenu", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            open = go.AddComponent<RanPkMenu>();
            open.Build((RectTransform)go.transform);
        }

        /// <summary>
        /// The identity check keeps an older instance being destroyed from clearing the reference
        /// to a newer menu.
        /// </summary>
        void OnDestroy() { if (open == this) open = null; }

        void Build(RectTransform rt)
        {
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.SetAsLastSibling();

            // The shade covers the whole parent and carries a Button, so a click on the dimmed
            // area runs Close.
            var shade = rt.gameObject.AddComponent<Image>();
            shade.color = new Color(0f, 0f, 0f, 0.35f);
            var btn = rt.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(Close);

            bool pkOn = RanUnityClient.World.RanPvpClient.PkMode;
            int pkFilter = RanUnityClient.World.RanPvpClient.PkFilter;

            // The off option reuses the current filter, so choosing it sends PK off without
            // changing the stored filter; the four on options carry filters 0 to 3.
            var options = new (string Label, int Filter, bool TurnOn)[]
            {
                (Tr.T("เปิด PK - ฆ่าได้ทุกคน"),                  0, true),
                (Tr.T("เปิด PK - ห้ามตีคนในกิล"),                 1, true),
                (Tr.T("เปิด PK - ห้ามตีสถาบันเดียวกัน"),           2, true),
                (Tr.T("เปิด PK - ห้ามตีทั้งคนในกิลและสถาบันเดียวกัน"), 3, true),
                (Tr.T("ปิด PK"),                                   pkFilter, false),
            };
            const float rowH = 72f;
            // 88 covers the title area and padding, plus 72 per row; with five options that is 88
            // + 5 × 72 = 448.
            float panelH = 88f + options.Length * rowH;

            var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(rt, false);
            var panel = (RectTransform)panelGo.transform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(520f, panelH);
            panelGo.GetComponent<Image>().color = new Color(0.07f, 0.08f, 0.11f, 0.96f);

            var title = Label(panel, Tr.T("โหมด PK"), 26, new Vector2(0f, -18f),
                new Vector2(520f, 52f), Color.white);
            title.fontStyle = FontStyle.Bold;

            // Rows start 70 below the panel top and step down by rowH; each button is 64 tall,
            // leaving an 8 gap, so the fifth row spans -358 to -422 inside the 448 panel.
            float y = -70f;
            foreach (var o in options)
            {
                // An on option is current only when PK is on with the same filter, and the off
                // option is current whenever PK is off; PK on with filter 2 marks only the third
                // row.
                bool isCurrent = o.TurnOn ? (pkOn && pkFilter == o.Filter) : !pkOn;
                var og = new GameObject("Opt", typeof(RectTransform), typeof(Image), typeof(Button));
                og.transform.SetParent(panel, false);
                var ort = (RectTransform)og.transform;
                ort.anchorMin = ort.anchorMax = new Vector2(0.5f, 1f);
                ort.pivot = new Vector2(0.5f, 1f);
                ort.anchoredPosition = new Vector2(0f, y);
                ort.sizeDelta = new Vector2(484f, 64f);

                var img = og.GetComponent<Image>();
                // The off row stays grey whether or not it is current; on rows are bright red when
                // current and a darker red otherwise.
                img.color = !o.TurnOn ? new Color(0.30f, 0.30f, 0.34f, 0.95f)
                          : isCurrent ? new Color(0.70f, 0.16f, 0.14f, 0.95f)
                                      : new Color(0.42f, 0.13f, 0.12f, 0.92f);

                // The current option gets a bullet prefix, and the label is then stretched to fill
                // the whole button.
                var label = Label(ort, (isCurrent ? "● " : "") + o.Label, 22,
                    Vector2.zero, new Vector2(484f, 64f), Color.white);
                label.rectTransform.anchorMin = Vector2.zero;
                label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;

                int filter = o.Filter;
                bool turnOn = o.TurnOn;
                og.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The filter is stored first so it is already set when SendPkMode is called.
                    RanUnityClient.World.RanPvpClient.PkFilter = filter;
                    RanUnityClient.World.RanPvpClient.SendPkMode(turnOn);
                    Close();
                });
                y -= rowH;
            }
        }

        /// <summary>
        /// Destroying the GameObject runs OnDestroy, which clears the static reference so the next
        /// Toggle opens a fresh menu.
        /// </summary>
        void Close() { Destroy(gameObject); }

        /// <summary>
        /// Creates a text child anchored at the parent's top centre, with pos as the offset from
        /// that point and box as its size; raycasts are off so clicks reach the button underneath.
        /// </summary>
        Text Label(RectTransform parent, string content, int size, Vector2 pos, Vector2 box, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            var t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            t.fontSize = size;
            t.color = colour;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
            return t;
        }
    }
}
