/*
 * Builds a small top-left panel of two text lines, the name with the level and the HP readout, and
 * keeps them current from GameSession. Create makes the panel 24 units in from the top-left corner
 * of the canvas and adds both lines. Update compares the session values with the last ones shown
 * and rewrites a line only when something differs.
 */
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The plain HUD used when the touch HUD is off: the character's name and level over an HP
    /// readout in the top-left corner, refreshed from the session.
    /// </summary>
    public sealed class RanHud : MonoBehaviour
    {
        private Text nameText;
        private Text hpText;
        /// <summary>
        /// The -1 starting values make the first Update write the HP line, unless the session
        /// itself reports -1 for both values.
        /// </summary>
        private int shownHp = -1, shownMax = -1, shownLevel = -1;

        public static RanHud Create(Transform canvas)
        {
            var go = new GameObject("RanHud", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // The panel's top-left corner sits 24 units right of and 24 units below the canvas's
            // top-left corner.
            rt.anchoredPosition = new Vector2(24f, -24f);
            rt.sizeDelta = new Vector2(520f, 90f);
            var hud = go.AddComponent<RanHud>();
            hud.nameText = Line(rt, "Name", 0f, 34);
            // The HP line starts 44 units below the top, just under the 42-unit-tall name box (34
            // + 8).
            hud.hpText = Line(rt, "Hp", -44f, 28);
            return hud;
        }

        private static Text Line(Transform parent, string name, float y, int size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, y);
            // Each box is 8 units taller than its font size, so the boxes are 42 and 36 tall.
            rt.sizeDelta = new Vector2(520f, size + 8f);
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = size;
            t.color = Color.white;
            t.alignment = TextAnchor.MiddleLeft;
            // Neither line takes pointer hits, so clicks pass through to whatever lies beneath.
            t.raycastTarget = false;
            return t;
        }

        private void Update()
        {
            // An empty name text also forces a write, so the first frame fills the line even if
            // the level matches the cached value.
            if (GameSession.Level != shownLevel || string.IsNullOrEmpty(nameText.text))
            {
                shownLevel = GameSession.Level;
                nameText.text = $"{GameSession.Name}  Lv.{shownLevel}";
            }
            if (GameSession.Hp != shownHp || GameSession.MaxHp != shownMax)
            {
                shownHp = GameSession.Hp;
                shownMax = GameSession.MaxHp;
                hpText.text = $"HP {shownHp} / {shownMax}";
            }
        }
    }
}
