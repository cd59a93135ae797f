/*
 * Handles a stat/skill reset card: it reads the card's definition, shows how many points each stat
 * would give back, and sends the reset request. ShowFor must run first, because it loads the card,
 * copies the character's current stats into spent, sets chooseMode from IsResetB, fills or clears
 * chosen, and toggles the rows before showing the window. The plus and minus buttons call Adjust,
 * which edits chosen within the card's amount and the points each stat holds; Redraw renders
 * spent, chosen and the remaining points. Ok sends the card's guid, its amount and, in choose mode
 * only, the chosen amount for each stat.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanStatsResetWindow : RanAtlasWindow
    {
        // Int is not redistributable and cannot be spent by hand, so
        // it has no row and no way to be given a point.
        private const int IntStat = 4;
        private const int DrawnRows = 5;

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowEdge = new Color(0.34f, 0.36f, 0.4f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextDim = new Color(0.66f, 0.68f, 0.72f);
        private static readonly Color Warn = new Color(1f, 0.72f, 0.35f);

        /// <summary>
        /// Index order matches spent and chosen: POW, STR, SPI, DEX, INT, STA.
        /// </summary>
        private static readonly string[] StatWords =
        {
            "พลังโจมตี(POW)", "พลังกาย(STR)", "พลังจิต(SPI)", "ความคล่องแคล่ว(DEX)", "สติปัญญา(INT)", "ความอดทน(STA)"
        };

        private static class Design
        {
            public const float Width = 460f;
            public const float Height = 360f;
            public const float Pad = 10f;
            public const float RowH = 34f;
            public const float ButtonW = 130f;
            public const float ButtonH = 42f;
        }

        private RanUnityClient.Network.GameSession.OwnedItem card;
        private RanUnityClient.World.RanItemTable.Item def;
        /// <summary>
        /// Points the character holds in each stat when the card is opened. Adjust never lets
        /// chosen exceed these.
        /// </summary>
        private readonly int[] spent = new int[6];
        /// <summary>
        /// Points to take back from each stat; in choose mode their total is capped at the card's
        /// amount.
        /// </summary>
        private readonly int[] chosen = new int[6];
        /// <summary>
        /// The Int slots in rowValue and rows stay null, and the loops skip null entries.
        /// </summary>
        private readonly Text[] rowValue = new Text[6];
        private readonly GameObject[] rows = new GameObject[6];
        private bool chooseMode;
        private Text head;
        private Text warning;
        private Text remain;

        protected override string Title => Tr.T("รีเซ็ตสเตตัส/สกิล");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float BackdropAlpha => 0.45f;
        protected override float HeightFraction => 0.62f;
        protected override float MaxScreenFraction => 0.85f;

        protected override void BuildContent()
        {
            RectTransform panel = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image image = panel.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            // The panel takes raycasts, so taps on its empty areas land on it instead of on what
            // lies behind.
            image.raycastTarget = true;
            RanPartyWindowParts.Outline(panel, PanelEdge);

            head = TextAt(Body, "Head", new Vector4(Design.Pad, 6f, Design.Width - Design.Pad * 2f, 40f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            head.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            head.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(head);

            float rowTop = 50f;
            for (int stat = 0; stat < 6; stat++)
            {
                if (stat == IntStat) continue; // not redistributable, no row

                // A copy of the loop variable for the button lambdas. Capturing stat directly
                // would share one variable, and every button would see its final value, 6.
                int which = stat;
                RectTransform row = Place(Body, "Row" + stat, new Vector4(Design.Pad, rowTop,
                    Design.Width - Design.Pad * 2f, 30f));
                rows[stat] = row.gameObject;
                Image rowImage = row.gameObject.AddComponent<Image>();
                rowImage.color = new Color(0.13f, 0.135f, 0.15f, 1f);
                rowImage.raycastTarget = false;
                RanPartyWindowParts.Outline(row, RowEdge);

                TextAt(row, "Label", new Vector4(8f, 0f, 190f, 30f),
                    Tr.T(StatWords[stat]), TextAnchor.MiddleLeft, TextOn).fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

                rowValue[stat] = TextAt(row, "Value", new Vector4(200f, 0f, 130f, 30f),
                    string.Empty, TextAnchor.MiddleLeft, TextDim);
                rowValue[stat].fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

                float button = 34f;
                float gap = 6f;
                // x = 460 - 20 - 68 - 12 = 360, so Minus spans 360–394 and Plus 400–434 inside the
                // 440-wide row.
                float x = Design.Width - Design.Pad * 2f - button * 2f - 12f;
                RanPartyWindowParts.RectButton(Place, Scale, (p, n, ww, cc) => TextAt(p, n, ww, cc, TextAnchor.MiddleLeft),
                    row, "Minus", new Vector4(x, 2f, button, 26f),
                    "-", new Color(1f, 0.75f, 0.72f), () => Adjust(which, -1));
                RanPartyWindowParts.RectButton(Place, Scale, (p, n, ww, cc) => TextAt(p, n, ww, cc, TextAnchor.MiddleLeft),
                    row, "Plus", new Vector4(x + button + gap, 2f, button, 26f),
                    "+", new Color(0.75f, 0.95f, 0.75f), () => Adjust(which, +1));

                // Five rows spaced 34 apart from 50 end at 50 + 4 × 34 + 30 = 216, just above the
                // Remain line at 222.
                rowTop += Design.RowH;
            }

            remain = TextAt(Body, "Remain", new Vector4(Design.Pad, 222f, Design.Width - Design.Pad * 2f, 22f),
                string.Empty, TextAnchor.MiddleLeft, Warn);
            remain.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            warning = TextAt(Body, "Warning", new Vector4(Design.Pad, 244f, Design.Width - Design.Pad * 2f, 34f),
                RanGameText.Get("STATSRESET_ACTION_WARNING"), TextAnchor.UpperLeft, Warn);
            warning.fontSize = Mathf.Max(8, Mathf.RoundToInt(10f * Scale));
            warning.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(warning);
            WrapInside(remain);

            float buttonY = 308f;
            // OK sits at 230 - 138 = 92 and ends at 222; Cancel starts at 238, leaving a 16-unit
            // gap either side of the centre.
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, ww, cc) => TextAt(p, n, ww, cc, TextAnchor.MiddleLeft), Body, "Ok",
                new Vector4(Design.Width * 0.5f - 138f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, Ok);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, ww, cc) => TextAt(p, n, ww, cc, TextAnchor.MiddleLeft), Body, "Cancel",
                new Vector4(Design.Width * 0.5f + 8f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), Hide);
        }

        public void ShowFor(RanUnityClient.Network.GameSession.OwnedItem owned)
        {
            def = RanUnityClient.World.RanItemTable.Get(owned.MainId, owned.SubId);
            // An item that is not a reset card leaves the window closed and its state unchanged.
            if (def == null || (!def.IsResetA && !def.IsResetB)) return;
            card = owned;
            chooseMode = def.IsResetB;
            spent[0] = RanUnityClient.Network.GameSession.Power;
            spent[1] = RanUnityClient.Network.GameSession.Str;
            spent[2] = RanUnityClient.Network.GameSession.Spirit;
            spent[3] = RanUnityClient.Network.GameSession.Dex;
            spent[4] = RanUnityClient.Network.GameSession.Intel;
            spent[5] = RanUnityClient.Network.GameSession.Sta;
            // Clears any selection left from an earlier card.
            Array.Clear(chosen, 0, 6);

            // Every %s/%d placeholder of the game text is filled here.
            int amount = def.CureVolume;
            // An amount of 65535 picks the all-stats texts and 0 picks the skill-only texts; any
            // other value is a point count.
            bool allStats = amount == 65535;
            bool skillOnly = amount == 0;
            string info = RanGameText.Get(allStats ? "STATSRESET_INFO_HEAD_TEXT_ALLSTATS"
                : skillOnly ? "STATSRESET_INFO_HEAD_TEXT_SKILLONLY"
                : chooseMode ? "STATSRESET_INFO_HEAD_TEXT_SELECTABLE" : "STATSRESET_INFO_HEAD_TEXT_NONSELECT")
                .Replace("%s", def.Name)
                .Replace("%d", amount.ToString());
            head.text = def.Name + "\n" + info;

            // Only non-selectable stat cards get a fixed preview. The all-stats case passes
            // int.MaxValue, so every point except Int is returned.
            if (!chooseMode && !skillOnly)
            {
                // The points are spread evenly when the amount does not divide,
                // in index order until exhausted.
                int[] preview = EvenSplit(spent, allStats ? int.MaxValue : amount);
                for (int i = 0; i < 6; i++) chosen[i] = preview[i];
            }

            // Skill-only cards hide every stat row.
            bool hasRows = !skillOnly;
            for (int stat = 0; stat < 6; stat++)
            {
                if (rows[stat] == null) continue;
                rows[stat].SetActive(hasRows);
                Transform minus = rows[stat].transform.Find("Minus");
                Transform plus = rows[stat].transform.Find("Plus");
                // Non-selectable cards still show the preview,
                // they just have no buttons to change it.
                if (minus != null) minus.gameObject.SetActive(chooseMode);
                if (plus != null) plus.gameObject.SetActive(chooseMode);
            }

            Redraw();
            Show();
        }

        /// <summary>
        /// Takes one point per pass from each non-Int stat that still has points, until the amount
        /// runs out or a pass finds nothing left; the input array is cloned and not changed.
        /// Example: have {3,1,0,2,5,0}, amount 5. Pass 1 takes from stats 0, 1 and 3, leaving 2 to
        /// take; pass 2 takes from stats 0 and 3. The result is {2,1,0,2,0,0}.
        /// </summary>
        private static int[] EvenSplit(int[] have, int amount)
        {
            var result = (int[])have.Clone();
            var preview = new int[6];
            int left = amount;
            bool movedAny = true;
            while (left > 0 && movedAny)
            {
                movedAny = false;
                for (int stat = 0; stat < 6 && left > 0; stat++)
                {
                    if (stat == IntStat || result[stat] <= 0) continue;
                    result[stat]--;
                    preview[stat]++;
                    left--;
                    movedAny = true;
                }
            }
            return preview;
        }

        private void Adjust(int stat, int delta)
        {
            // Only selectable cards can be edited.
            if (!chooseMode) return;
            int amount = def != null ? def.CureVolume : 0;
            int total = 0;
            foreach (int v in chosen) total += v;

            // Refuses to add once the total chosen has reached the card's amount.
            if (delta > 0 && total >= amount)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.F("เลือกคืนแต้มครบ {0} แต้มแล้ว", amount));
                return;
            }
            // Refuses to take back more points from a stat than it holds.
            if (delta > 0 && chosen[stat] >= spent[stat])
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีแต้มที่ลงไว้ในสถานะนี้ให้คืนเพิ่ม"));
                return;
            }

            // The clamp keeps chosen between 0 and spent, so a minus press at 0 changes nothing
            // except triggering a redraw.
            chosen[stat] = Mathf.Clamp(chosen[stat] + delta, 0, spent[stat]);
            Redraw();
        }

        private void Redraw()
        {
            int amount = def != null ? def.CureVolume : 0;
            int total = 0;
            foreach (int v in chosen) total += v;

            for (int stat = 0; stat < 6; stat++)
            {
                if (rowValue[stat] == null) continue;
                // For example, "12  →  -3" for 12 points held and 3 to be returned.
                rowValue[stat].text = string.Format("{0}  →  -{1}", spent[stat], chosen[stat]);
            }

            // The remaining count is amount minus the total chosen, except in the all-stats and
            // skill-only cases, which show fixed texts.
            remain.text = amount == 65535
                ? Tr.T("คืนแต้มทั้งหมด")
                : (amount == 0
                    ? Tr.T("รีเซ็ตเฉพาะสกิล")
                    : RanGameText.Get("STATSRESET_INFO_TAIL_TEXT_REMAINED")
                        .Replace("%d", (amount - total).ToString()));
        }

        private void Ok()
        {
            if (def == null) return;

            // A card whose stats may not be redistributed is not one the client
            // can spend by hand at all, so it has no selectable state to send.
            var chosenStats = new ushort[6];
            if (chooseMode)
            {
                // Non-selectable cards send all zeros; chosen values are clamped to the ushort
                // range before the cast.
                for (int i = 0; i < 6; i++) chosenStats[i] = (ushort)Mathf.Clamp(chosen[i], 0, 65535);
            }

            // The card's amount goes out unchanged as a ushort, so 65535 and 0 keep their meaning.
            // The window closes straight after sending.
            WorldNet.Instance?.SendResetSkillStats(card.Guid, (ushort)def.CureVolume, chosenStats);
            Hide();
        }
    }
}
