/*
 * Edits the auto-sell rules stored in RanBotSettings, drawn as a scroll list. It shows group
 * checkboxes, two sliders (free bag cells and kept item level) and the list of kept options. Every
 * change writes the setting and calls AutoSellRuleChanged; wanted-option edits then rebuild the
 * list. The footer buttons raise AddOptionPressed or HistoryPressed for the owner to handle, or
 * run SellNow. SellNow gathers the candidates and passes them to the confirm window through the
 * HUD. AddWanted is how an option picked elsewhere joins the list.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Auto sell rules: which groups may be sold, the free bag cells that start a sweep, the
    /// item level kept, and the random options whose gear is kept. "Sell now" lists what the
    /// rules would sell in the confirm popup. Every change is saved and drops the confirmation.
    /// </summary>
    public sealed class RanAutoSellWindow : RanAtlasWindow
    {
        private const float Width = 520f, Height = 340f, Pad = 10f, RowH = 40f, RowGap = 5f;

        /// <summary>The option list is asked for.</summary>
        public event Action AddOptionPressed;
        /// <summary>The sale history is asked for.</summary>
        public event Action HistoryPressed;

        private RectTransform content;
        /// <summary>
        /// A numpad drawn inside this window's body, used to edit an option's minimum value.
        /// </summary>
        private RanNumpadModal numpad;

        protected override string Title => Tr.T("กฎการขาย");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.86f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 3f - 40f), Scale,
                null, out _, out _);
            // Three equal buttons with four gaps between and around them: (520 − 40) / 3 = 160
            // units each.
            float w = (Width - Pad * 4f) / 3f;
            float y = Height - Pad - 40f;
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, y, w, 40f), Scale, Tr.T("เพิ่มออปชัน"), RanBotWidgets.Row,
                () => AddOptionPressed?.Invoke());
            RanBotWidgets.Button(Body, Font, new Vector4(Pad * 2f + w, y, w, 40f), Scale, Tr.T("ประวัติการขาย"), RanBotWidgets.Row,
                () => HistoryPressed?.Invoke());
            RanBotWidgets.Button(Body, Font, new Vector4(Pad * 3f + w * 2f, y, w, 40f), Scale, Tr.T("ขายตอนนี้"), RanBotWidgets.RowHot,
                SellNow);
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
            // Fills the list as soon as the window is built.
            Rebuild();
        }

        /// <summary>Keeps the gear that rolled this option; the list holds at most MaxWantedOptions.</summary>
        public void AddWanted(int type)
        {
            // An option that is already listed is not added a second time.
            foreach (RanAutoSellRules.Wanted w in RanBotSettings.AutoSellWanted)
                if (w.Type == type) return;
            // At the cap, the player gets a refusal message and nothing is added.
            if (RanBotSettings.AutoSellWanted.Count >= RanBotSettings.MaxWantedOptions)
            {
                RanTradeClient.Refuse(Tr.F("เก็บออปชันได้สูงสุด {0} รายการ", RanBotSettings.MaxWantedOptions));
                return;
            }
            // A new entry starts at a minimum of 0 and shows as "≥ 0" until it is edited.
            RanBotSettings.AutoSellWanted.Add(new RanAutoSellRules.Wanted(type, 0));
            RanBotSettings.AutoSellRuleChanged();
            Rebuild();
        }

        /// <summary>Redraws the rules from the settings.</summary>
        public void Rebuild()
        {
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;

            RanBotWidgets.Section(content, Font, new Vector4(2f, y, width - 4f, 16f), Scale, Tr.T("ขายกลุ่มไหนได้บ้าง"));
            y += 24f;
            // Each group row reads its flag live through the getter and writes through the setter.
            // Check also marks the rule as changed.
            y = Check(width, y, Tr.T("ยา"), () => RanBotSettings.AutoSellPotions, v => RanBotSettings.AutoSellPotions = v);
            y = Check(width, y, Tr.T("หิน"), () => RanBotSettings.AutoSellStones, v => RanBotSettings.AutoSellStones = v);
            y = Check(width, y, Tr.T("กล่อง"), () => RanBotSettings.AutoSellBoxes, v => RanBotSettings.AutoSellBoxes = v);
            y = Check(width, y, Tr.T("บัตร"), () => RanBotSettings.AutoSellCards, v => RanBotSettings.AutoSellCards = v);
            y = Check(width, y, Tr.T("เสื้อคลุม/ปีก/ทาโรต์"), () => RanBotSettings.AutoSellTarot, v => RanBotSettings.AutoSellTarot = v);
            y = Check(width, y, Tr.T("ผงผสม"), () => RanBotSettings.AutoSellPowder, v => RanBotSettings.AutoSellPowder = v);
            y = Check(width, y, Tr.T("อาวุธ"), () => RanBotSettings.AutoSellWeapons, v => RanBotSettings.AutoSellWeapons = v);
            y = Check(width, y, Tr.T("อื่นๆ"), () => RanBotSettings.AutoSellOther, v => RanBotSettings.AutoSellOther = v);

            y += 6f;
            // The free-cell threshold runs between the settings' min and max. The slider value is
            // rounded, because the setting is a whole number of cells.
            RanBotWidgets.Range(content, Font, new Vector4(2f, y, width - 4f, RowH + 4f), Scale,
                Tr.T("ขายเมื่อช่องว่างเหลือ"), RanBotSettings.MinFreeCells, RanBotSettings.MaxFreeCells, RanBotSettings.AutoSellFreeCells,
                v => { RanBotSettings.AutoSellFreeCells = Mathf.RoundToInt(v); RanBotSettings.AutoSellRuleChanged(); },
                v => Mathf.RoundToInt(v).ToString());
            y += RowH + RowGap + 4f;
            // The kept item level runs from 0 to 200, and 0 is shown as off.
            RanBotWidgets.Range(content, Font, new Vector4(2f, y, width - 4f, RowH + 4f), Scale,
                Tr.T("เก็บไอเทมเลเวล"), 0f, 200f, RanBotSettings.AutoSellKeepLevel,
                v => { RanBotSettings.AutoSellKeepLevel = Mathf.RoundToInt(v); RanBotSettings.AutoSellRuleChanged(); },
                v => Mathf.RoundToInt(v) == 0 ? Tr.Pick("ปิด", "Off") : "Lv" + Mathf.RoundToInt(v) + "+");
            y += RowH + RowGap + 8f;

            RanBotWidgets.Section(content, Font, new Vector4(2f, y, width - 4f, 16f), Scale, Tr.T("ออปชันที่เก็บไว้"));
            y += 24f;
            // An empty option list gets a placeholder line so the section is not blank.
            if (RanBotSettings.AutoSellWanted.Count == 0)
            {
                RanBotWidgets.Label(content, Font, "NoWanted", new Vector4(2f, y, width - 4f, 24f), Scale,
                    Tr.T("ไม่มีออปชันที่เก็บ"), 11, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += 28f;
            }
            for (int i = 0; i < RanBotSettings.AutoSellWanted.Count; i++)
            {
                // A copy for the closure, so each row edits its own index.
                int index = i;
                RanAutoSellRules.Wanted w = RanBotSettings.AutoSellWanted[i];
                RanBotWidgets.Opens(content, Font, new Vector4(0f, y, width, RowH), Scale,
                    RanAutoSellRules.OptionName(w.Type),
                    "≥ " + w.MinValue + RanAutoSellRules.OptionUnit(w.Type), () => EditWanted(index));
                y += RowH + RowGap;
            }
            // The height includes a bottom pad so the last row is not flush with the edge.
            content.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
        }

        private float Check(float width, float y, string title, Func<bool> get, Action<bool> set)
        {
            // Every checkbox writes its setting and then calls AutoSellRuleChanged, so no toggle
            // skips that call.
            RanBotWidgets.Check(content, Font, new Vector4(2f, y, width - 4f, 34f), Scale, title, get,
                v => { set(v); RanBotSettings.AutoSellRuleChanged(); });
            // Returns the y for the next row: a 34-unit checkbox plus a 4-unit gap.
            return y + 38f;
        }

        /// <summary>The least value kept for an option; 0 takes the option off the list.</summary>
        private void EditWanted(int index)
        {
            // Guards against an index left over from a list that has since shrunk.
            if (index < 0 || index >= RanBotSettings.AutoSellWanted.Count) return;
            RanAutoSellRules.Wanted w = RanBotSettings.AutoSellWanted[index];
            // Opens on the current minimum, capped at 9999. The entry w is captured now, so the
            // type kept is the one the dialog was opened for.
            numpad.Open(Tr.F("{0}: ค่าต่ำสุดที่เก็บ (0 = ลบ)", RanAutoSellRules.OptionName(w.Type)), w.MinValue, 9999, v =>
            {
                // The list may have shrunk while the numpad was open. An index past the end is
                // then ignored, but a shifted index would edit a different entry.
                if (index >= RanBotSettings.AutoSellWanted.Count) return;
                // Zero or less removes the option; any other value replaces the entry with the
                // same type and the new minimum.
                if (v <= 0) RanBotSettings.AutoSellWanted.RemoveAt(index);
                else RanBotSettings.AutoSellWanted[index] = new RanAutoSellRules.Wanted(w.Type, (int)v);
                RanBotSettings.AutoSellRuleChanged();
                Rebuild();
            });
        }

        private void SellNow()
        {
            // The items the current rules would sell right now.
            var rows = RanAutoSell.Candidates();
            // With nothing to sell, only a refusal message is shown and the rules window stays
            // open.
            if (rows.Count == 0)
            {
                RanTradeClient.Refuse(Tr.T("ขายอัตโนมัติ: ไม่มีของที่เข้าเงื่อนไขให้ขาย"));
                return;
            }
            // The rules window closes before the confirm popup opens.
            Hide();
            RanHudWindows.Instance?.ShowAutoSellConfirm(rows);
        }
    }
}
