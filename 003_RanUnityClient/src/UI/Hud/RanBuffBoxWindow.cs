/*
 * Shows the buff skills listed in RanBuffBoxClient.Choices for one box item and sends a use
 * request for the skill the player taps. ShowFor stores the box, clears the waiting flag and sets
 * the title from the item table. BuildContent lays out a hint, one button row per choice and a
 * cancel row. A tap first finds a buff box guid in GameSession.Bag, then sets the waiting flag and
 * calls RanBuffBoxClient.SendUse. While the window is enabled it listens to
 * RanBuffBoxClient.Result, which clears the flag.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Buff box chooser: lists the skills the box offers (<see cref="RanBuffBoxClient.Choices"/>);
    /// picking one sends the use request for the box still held in the bag.
    /// </summary>
    public sealed class RanBuffBoxWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextNote = new Color(0.80f, 0.86f, 0.80f);

        private Text hint;
        /// <summary>
        /// The bag item the window was opened for. StillInBag prefers it by guid and falls back to
        /// any other buff box when it is gone.
        /// </summary>
        private GameSession.OwnedItem box;
        /// <summary>
        /// Set from a sent use request until a Result arrives. While it is set, Pick ignores
        /// further taps, so only one request is out at a time.
        /// </summary>
        private bool waiting;
        private string title = Tr.T("กล่องบัพ");

        protected override string Title => title;
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float BackdropAlpha => 0.45f;
        protected override float HeightFraction => 0.88f;
        protected override float MaxScreenFraction => 0.94f;

        protected override void BuildContent()
        {
            // Full-size backdrop. raycastTarget is true here, so the panel catches pointer hits
            // anywhere on its area.
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            hint = TextAt(Body, "Hint", new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2f, Design.HintH),
                          Tr.T("เลือกบัพ 1 อย่าง - ลงให้ตัวเองและทุกคนในปาร์ตี้ที่อยู่แมพเดียวกัน (Lv9)"), TextAnchor.MiddleCenter, TextNote);
            // The font scales with the window but never goes below 11. For example, Scale 0.7
            // gives round(9.8) = 10, which is raised to 11.
            hint.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            WrapInside(hint, 2);

            // Rows start below the hint, and each one moves y down by RowH+Gap (60). Row i
            // therefore sits at 12+40+6+60i = 58+60i.
            float y = Design.Pad + Design.HintH + Design.Gap;
            var choices = RanBuffBoxClient.Choices;
            for (int i = 0; i < choices.Length; i++)
            {
                var (mid, sid) = choices[i];
                Row(i, y, mid, sid);
                y += Design.RowH + Design.Gap;
            }

            // Cancel sits at the final y, after the last choice, in the slot that Design.Height
            // reserves as CancelH.
            Cell("Cancel", new Vector4(Design.Pad, y, Design.Width - Design.Pad * 2f, Design.RowH),
                 Tr.T("ยกเลิก"), () => Hide(), new Color(0.85f, 0.85f, 0.85f));
        }

        private void Row(int index, float y, int mid, int sid)
        {
            var win = new Vector4(Design.Pad, y, Design.Width - Design.Pad * 2f, Design.RowH);
            RectTransform btn = Cell("Pick" + index, win, RanBuffBoxClient.SkillName(mid, sid), () => Pick(mid, sid), Color.white);

            // The skill's icon at the row's left. The caption is shifted right by the icon's width so
            // the name still reads as centred in what is left.
            float icon = Design.RowH - Design.IconPad * 2f;
            Sprite sprite = RanSkillTable.Get(mid, sid)?.Icon;
            // Without a usable sprite texture the row keeps only its centred name and gets no
            // icon.
            if (sprite != null && sprite.texture != null)
            {
                RawImage img = Place(btn, "Icon", new Vector4(Design.IconPad, Design.IconPad, icon, icon)).gameObject.AddComponent<RawImage>();
                img.texture = sprite.texture;
                img.raycastTarget = false;
                Rect rect = sprite.textureRect;
                // A RawImage shows its whole texture, so the sprite's atlas rectangle is turned
                // into 0..1 UVs. For example, a 32-wide sprite at x 64 in a 256-wide atlas gives x
                // 0.25 and width 0.125.
                img.uvRect = new Rect(rect.x / sprite.texture.width, rect.y / sprite.texture.height,
                                      rect.width / sprite.texture.width, rect.height / sprite.texture.height);
                Text caption = btn.GetComponentInChildren<Text>();
                if (caption != null)
                {
                    var cr = (RectTransform)caption.transform;
                    // With RowH 54 and IconPad 6 the icon is 42 wide. The caption moves right by
                    // 27 and its width shrinks by 54.
                    cr.anchoredPosition += new Vector2((icon + Design.IconPad * 2f) * 0.5f, 0f);
                    cr.sizeDelta -= new Vector2(icon + Design.IconPad * 2f, 0f);
                }
            }
        }

        private RectTransform Cell(string name, Vector4 win, string caption, System.Action onRelease, Color tint)
        {
            RectTransform btn = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null),
                Body, "BuffBox" + name, win, caption, tint, onRelease);
            Text t = btn.GetComponentInChildren<Text>();
            if (t != null)
            {
                // The caption size is max(14, round(20·Scale)). Best fit may shrink a long skill
                // name down to max(12, round(15·Scale)), but never above the size set here.
                t.fontSize = Mathf.Max(14, Mathf.RoundToInt(20f * Scale));
                t.color = TextOn;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = Mathf.Max(12, Mathf.RoundToInt(15f * Scale));
                t.resizeTextMaxSize = t.fontSize;
            }
            return btn;
        }

        /// <summary>
        /// Shows the window for the given box. The title is the box item's own name, falling back to a
        /// fixed caption when the item is unknown.
        /// </summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            // Each show clears waiting, so a result that never came for an earlier box cannot
            // block picks.
            box = owned;
            waiting = false;
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            title = item != null ? item.Name : Tr.T("กล่องบัพ");
            SetTitle(title);
            Show();
        }

        private void OnEnable() => RanBuffBoxClient.Result += OnResult;
        private void OnDisable() => RanBuffBoxClient.Result -= OnResult;

        private void OnResult(int code)
        {
            waiting = false;
            // Result codes 0 and 1 close the window; any other result leaves it open for another pick.
            if (code == 0 || code == 1) Hide();
        }

        /// <summary>
        /// Re-resolves the box guid from the current bag before every use: the box the window was
        /// opened for if it is still there, otherwise the first buff box found.
        /// </summary>
        private bool StillInBag(out long guid)
        {
            // Zero also means nothing was found, so the final check treats a zero guid as no box.
            guid = 0;
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
                if (RanItemTable.IsBuffBoxId(owned.MainId, owned.SubId))
                {
                    // An exact match on the opened box ends the scan. Otherwise the first buff box
                    // seen is kept as the fallback.
                    if (owned.Guid == box.Guid)
                    {
                        guid = owned.Guid;
                        break;
                    }
                    if (guid == 0) guid = owned.Guid;
                }

            if (guid != 0) return true;
            RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีกล่องบัพในกระเป๋า"));
            Hide();
            return false;
        }

        private void Pick(int mid, int sid)
        {
            if (waiting) return;
            if (!StillInBag(out long guid)) return;
            // The flag is set before the send, so a second tap during the round trip is dropped by
            // the check above.
            waiting = true;
            RanBuffBoxClient.SendUse(guid, mid, sid);
        }

        private static class Design
        {
            public const float Width = 460f;
            public const float Pad = 12f;
            public const float HintH = 40f;
            public const float RowH = 54f;
            public const float Gap = 6f;
            public const float IconPad = 6f;
            public const float CancelH = 54f;
            /// <summary>
            /// Rows and Height are recomputed from the current Choices each time they are read. For
            /// example, 4 choices give 12+40+6+4·60+54+12 = 364.
            /// </summary>
            public static int Rows => RanBuffBoxClient.Choices.Length;
            public static float Height => Pad + HintH + Gap + Rows * (RowH + Gap) + CancelH + Pad;
        }
    }
}
