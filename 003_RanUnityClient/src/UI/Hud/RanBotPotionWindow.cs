/*
 * Edits the bot's potion settings for HP, MP and SP, each in its own section. A section has a
 * 0–95% threshold slider and a list of distinct drugs in the bag that restore that vital, with the
 * chosen one highlighted. Tapping a drug chooses it, and tapping the chosen one clears the choice.
 * Every change writes RanBotSettings, saves at once and, for potion picks, rebuilds the list.
 * Vitals are the integer codes Hp, Mp and Sp, which the helper methods map to the matching
 * settings.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Auto battle potions: for HP, MP and SP the threshold the bot drinks at and the potion it
    /// drinks, picked from the drugs in the bag that restore that vital. Settings are saved as
    /// they change.
    /// </summary>
    public sealed class RanBotPotionWindow : RanAtlasWindow
    {
        private const float Width = 520f, Height = 330f, Pad = 10f, RowH = 44f, RowGap = 5f;
        /// <summary>
        /// Vital codes used by Section and the helpers. Any value other than Hp or Mp is treated as
        /// SP.
        /// </summary>
        private const int Hp = 0, Mp = 1, Sp = 2;

        private RectTransform content;

        protected override string Title => Tr.T("ตั้งค่าใช้ยา");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.86f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 2f), Scale,
                null, out _, out _);
            // Fills the list as soon as the window is built, from the bag as it is at that moment.
            Rebuild();
        }

        /// <summary>Redraws the three sections from the current settings and the bag.</summary>
        public void Rebuild()
        {
            // Calls before BuildContent are ignored.
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            // The sections stack down the page: each one returns the y where the next one starts.
            float y = 0f;
            y = Section(Hp, "HP", width, y);
            y = Section(Mp, "MP", width, y);
            y = Section(Sp, "SP", width, y);
            content.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
        }

        private float Section(int vital, string word, float width, float y)
        {
            RanBotWidgets.Section(content, Font, new Vector4(2f, y, width - 4f, 16f), Scale, Tr.F("ยา {0}", word));
            y += 24f;
            // The threshold slider runs from 0 to 95 and is clamped again on write. A value of 0
            // shows as off.
            RanBotWidgets.Range(content, Font, new Vector4(2f, y, width - 4f, RowH), Scale,
                Tr.T("ใช้เมื่อต่ำกว่า"), 0f, 95f, PercentOf(vital),
                v => { SetPercent(vital, Mathf.Clamp(Mathf.RoundToInt(v), 0, 95)); RanBotSettings.Save(); },
                v => Mathf.RoundToInt(v) == 0 ? Tr.Pick("ปิด", "Off") : Mathf.RoundToInt(v) + "%");
            y += RowH + RowGap;

            (int mid, int sid) = ItemOf(vital);
            // Tracks whether any matching drug was found, so the empty-bag line can be shown.
            bool any = false;
            // The bag can hold several stacks of the same potion. Each main/sub pair gets one row.
            var seen = new HashSet<(int, int)>();
            foreach (GameSession.OwnedItem row in GameSession.Bag)
            {
                RanItemTable.Item def = RanItemTable.Get(row.MainId, row.SubId);
                // Only drugs in the table that restore this vital are listed.
                if (def == null || !def.IsDrug || !Restores(def, vital)) continue;
                if (!seen.Add((row.MainId, row.SubId))) continue;
                any = true;
                // Copies for the click closure, so each row chooses its own item.
                int pm = row.MainId, ps = row.SubId;
                // A row is highlighted when its ids match the saved choice. A saved 0/0 matches
                // only an item with those ids.
                bool chosen = pm == mid && ps == sid;
                RanBotWidgets.SkillRow(content, Font, new Vector4(0f, y, width, RowH), Scale, def.Icon,
                    def.Name, Tr.F("ฟื้นฟู {0}{1}", def.CureVolume, def.Ratio ? "%" : string.Empty), null, chosen, true, () =>
                    {
                        // A second tap on the chosen potion clears the choice.
                        if (chosen) SetItem(vital, 0, 0); else SetItem(vital, pm, ps);
                        // Saves straight away, then rebuilds so the highlight moves and the chosen
                        // flag is recomputed for the next tap.
                        RanBotSettings.Save();
                        Rebuild();
                    });
                y += RowH + RowGap;
            }
            // Shown when the bag has no drug for this vital. Any saved choice is kept but not
            // displayed.
            if (!any)
            {
                RanBotWidgets.Label(content, Font, "None" + word, new Vector4(2f, y, width - 4f, 24f), Scale,
                    Tr.T("ไม่มียาชนิดนี้ในกระเป๋า"), 11, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += 28f;
            }
            // Adds a gap of 8 units before the next section.
            return y + 8f;
        }

        private static bool Restores(RanItemTable.Item def, int vital)
        {
            switch (vital)
            {
                case Hp: return def.RestoresHp;
                case Mp: return def.RestoresMp;
                // Every code other than Hp and Mp counts as SP, matching the helpers below.
                default: return def.RestoresSp;
            }
        }

        /// <summary>
        /// Reads the threshold for the vital, with SP as the fallback.
        /// </summary>
        private static int PercentOf(int vital) =>
            vital == Hp ? RanBotSettings.HpPercent : vital == Mp ? RanBotSettings.MpPercent : RanBotSettings.SpPercent;

        private static void SetPercent(int vital, int value)
        {
            if (vital == Hp) RanBotSettings.HpPercent = value;
            else if (vital == Mp) RanBotSettings.MpPercent = value;
            else RanBotSettings.SpPercent = value;
        }

        /// <summary>
        /// Returns the saved main and sub ids for the vital. Zero for both is what a cleared choice
        /// stores.
        /// </summary>
        private static (int, int) ItemOf(int vital) =>
            vital == Hp ? (RanBotSettings.HpItemMid, RanBotSettings.HpItemSid)
            : vital == Mp ? (RanBotSettings.MpItemMid, RanBotSettings.MpItemSid)
            : (RanBotSettings.SpItemMid, RanBotSettings.SpItemSid);

        private static void SetItem(int vital, int mid, int sid)
        {
            // Writes both ids together, so a half-updated pair is never left behind.
            if (vital == Hp) { RanBotSettings.HpItemMid = mid; RanBotSettings.HpItemSid = sid; }
            else if (vital == Mp) { RanBotSettings.MpItemMid = mid; RanBotSettings.MpItemSid = sid; }
            else { RanBotSettings.SpItemMid = mid; RanBotSettings.SpItemSid = sid; }
        }
    }
}
