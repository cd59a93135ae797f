/*
 * Intercepts the use of certain fashion boxes so the player first picks which weapon type the box
 * may roll, then sends the open request with that choice. TryOpenFor decides whether the use is
 * handled here. It collects the distinct attack types of the box's fashion-weapon prizes, shows a
 * loading notice when none are known yet, hands back to the caller when there is only one, and
 * otherwise opens the single shared window. Open stores the owned item, box, type list and
 * callback in fields that ShowTypeStep and Choose read later, so Open must run before any button
 * is built. The active flag lets only the first Choose after an Open send a request; Cancel and
 * the window's Closed event clear it.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanFashionLineWindow : RanAtlasWindow
    {
        // Fashion boxes that let the player pick a weapon type before rolling.
        private static readonly int[] TypeChoiceBoxes = { 380 };

        private static readonly Color PanelBack = new Color(0.085f, 0.09f, 0.105f, 1f);
        private static readonly Color HeadBack = new Color(0.12f, 0.125f, 0.145f, 1f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f, 1f);
        private static readonly Color Edge = new Color(0.5f, 0.52f, 0.56f, 1f);
        private static readonly Color BtnType = new Color(0.86f, 0.74f, 0.42f, 1f);
        private static readonly Color BtnCancel = new Color(0.8f, 0.8f, 0.82f, 1f);
        private const string HexGood = "#7CE08A";
        private const string HexDim = "#9EA3AB";

        /// <summary>
        /// Layout in unscaled units used for placing Body children; font sizes are multiplied by
        /// Scale separately. The button area starts at Pad + HeadH + 10 = 114 and is 400 - 114 - 12
        /// = 274 tall.
        /// </summary>
        private static class Design
        {
            public const float Width = 440f;
            public const float Height = 400f;
            public const float Pad = 12f;
            public const float HeadH = 92f;
            public const float ButtonH = 48f;
        }

        /// <summary>
        /// The one shared window. Ensure creates it on first need, and OnDestroy clears it so the
        /// next use builds a new one.
        /// </summary>
        private static RanFashionLineWindow instance;

        private RectTransform buttonArea;
        private Text headText;

        /// <summary>
        /// Per-open state written by Open and read by ShowTypeStep and Choose.
        /// </summary>
        private GameSession.OwnedItem owned;
        private RanItemTable.Item box;
        private List<int> types;
        private Action afterSend;
        /// <summary>
        /// True from Open until the first Choose, Cancel or close, so a second click, or a click
        /// after closing, cannot send a second open request.
        /// </summary>
        private bool active;

        /// <summary>Open the picker for a two-line fashion box; true when the use was handled here.</summary>
        public static bool TryOpenFor(GameSession.OwnedItem owned, RanItemTable.Item box, Action afterSend)
        {
            // Anything that is not MainId 2000 with a listed SubId returns false, so the caller
            // uses its normal open path.
            if (box == null || owned.MainId != 2000) return false;
            if (Array.IndexOf(TypeChoiceBoxes, owned.SubId) < 0) return false;
            List<int> weaponTypes = WeaponTypesIn(box);
            // Not decoded yet (the live prize list arrives lazily): ask and tell the player why.
            if (weaponTypes.Count == 0)
            {
                // Returning true after asking for this SubId's info means nothing is sent now; the
                // player has to use the box again once the prize list is known.
                RanWebBoxCatalog.RefreshInfo(owned.SubId);
                RanInputBlockNotice.Say(Tr.Pick(
                    "กำลังโหลดรายการในกล่อง - กดใช้อีกครั้งในอีกสักครู่",
                    "Loading the box contents - tap Use again in a moment"), null);
                return true;
            }
            // One possible line is no choice at all: let the caller send directly.
            if (weaponTypes.Count < 2) return false;
            // Ensure returns null when there is no root canvas, and the use then falls back to the
            // caller.
            RanFashionLineWindow window = Ensure();
            if (window == null) return false;
            window.Open(owned, box, weaponTypes, afterSend);
            return true;
        }

        // The box's weapon lines, in first-prize order.
        private static List<int> WeaponTypesIn(RanItemTable.Item box)
        {
            var types = new List<int>();
            if (box.RandomBox == null) return types;
            // Types are added the first time they are seen, so prizes Sword, Bow, Sword give [1,
            // 7], and the buttons follow that order. A null prize list gives an empty list, which
            // TryOpenFor treats as not loaded.
            foreach (RanItemTable.Item.RandomBoxEntry entry in box.RandomBox)
            {
                RanItemTable.Item weapon = FashionPrize(entry.MainId, entry.SubId);
                if (weapon != null && !types.Contains(weapon.AttackType)) types.Add(weapon.AttackType);
            }
            return types;
        }

        private static RanItemTable.Item FashionPrize(int mid, int sid)
        {
            // Only MainId 900 with SubId from 500 to 589 qualifies, and the table entry must also
            // be flagged IsFashionWeapon. Every other prize is ignored by both WeaponTypesIn and
            // LooksOf.
            if (mid != 900 || sid < 500 || sid >= 590) return null;
            RanItemTable.Item weapon = RanItemTable.Get(mid, sid);
            return weapon != null && weapon.IsFashionWeapon ? weapon : null;
        }

        // Distinct looks of one weapon type: one per group of three colour variants.
        private static int LooksOf(RanItemTable.Item box, List<int> types)
        {
            var bases = new HashSet<int>();
            // RandomBox is not null-checked here; this is only reached after WeaponTypesIn found
            // types, which needs a prize list. Each SubId is snapped to the first of its group of
            // three counted from 500: for 507, (507 - 500) % 3 = 1, giving base 506, which 506 and
            // 508 share.
            foreach (RanItemTable.Item.RandomBoxEntry entry in box.RandomBox)
            {
                RanItemTable.Item weapon = FashionPrize(entry.MainId, entry.SubId);
                if (weapon != null && types.Contains(weapon.AttackType))
                    bases.Add(entry.SubId - (entry.SubId - 500) % 3);
            }
            return bases.Count;
        }

        // Weapon types worn in the two weapon slots right now.
        private static List<int> HeldTypes()
        {
            var types = new List<int>();
            // An empty slot (Count 0) is skipped, and a type held in both slots is listed once.
            foreach (int slot in new[] { 5, 11 })
            {
                GameSession.OwnedItem o = GameSession.WornAt(slot);
                if (o.Count <= 0) continue;
                RanItemTable.Item def = RanItemTable.Get(o.MainId, o.SubId);
                if (def != null && !types.Contains(def.AttackType)) types.Add(def.AttackType);
            }
            return types;
        }

        private static string TypeName(int attackType)
        {
            // An unknown type gets the generic label with its number appended, so 3 shows as
            // "Weapon 3".
            switch (attackType)
            {
                case 1: return Tr.Pick("ดาบ", "Sword");
                case 2: return Tr.Pick("เซเบอร์", "Sabre");
                case 4: return Tr.Pick("ไม้เท้า / หลาว", "Staff / Pike");
                case 6: return Tr.Pick("สนับหมัด", "Knuckles");
                case 7: return Tr.Pick("ธนู", "Bow");
                case 9: return Tr.Pick("ปืนคู่", "Dual Guns");
                case 10: return Tr.Pick("ไรเฟิล", "Rifle");
                case 11: return Tr.Pick("ปืนไฟฟ้า", "Shock Gun");
                case 12: return Tr.Pick("เคียว", "Scythe");
                case 13: return Tr.Pick("หอกคู่", "Twin Spears");
                case 14: return Tr.Pick("กงจักร", "Chakram");
                case 15: return Tr.Pick("สนับ Extreme", "Extreme Gauntlet");
                case 16: return Tr.Pick("ไม้กล", "Wand");
                case 17: return Tr.Pick("กล่องกล", "Cube");
                case 18: return Tr.Pick("แส้", "Whip");
                default: return Tr.Pick("อาวุธ", "Weapon") + " " + attackType;
            }
        }

        protected override string Title
        {
            get { return Tr.Pick("เลือกชนิดอาวุธ", "Choose weapon type"); }
        }

        protected override Vector2 ClientSize
        {
            get { return new Vector2(Design.Width, Design.Height); }
        }

        protected override float HeightFraction { get { return 0.66f; } }
        protected override float MaxScreenFraction { get { return 0.92f; } }
        protected override bool IsDraggable { get { return false; } }

        private static Transform FindCanvas()
        {
            // Once the window exists, its current parent is reused. Otherwise the root canvas with
            // the highest sortingOrder is chosen so the picker draws above the other UI; nested
            // canvases are skipped.
            if (instance != null) return instance.transform.parent;
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best == null ? null : best.transform;
        }

        private static RanFashionLineWindow Ensure()
        {
            if (instance == null)
            {
                Transform canvas = FindCanvas();
                if (canvas == null) return null;
                instance = Create<RanFashionLineWindow>(canvas);
            }
            return instance;
        }

        private void OnDestroy()
        {
            // Only the live instance clears the static, so destroying any other copy leaves the
            // reference in place.
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            // Builds the fixed parts (background, header text and an empty button area); the
            // buttons for each open are added later by ShowTypeStep.
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, Edge);

            RectTransform head = Place(Body, "Head", new Vector4(Design.Pad, Design.Pad,
                Design.Width - Design.Pad * 2f, Design.HeadH));
            var headImage = head.gameObject.AddComponent<Image>();
            headImage.color = HeadBack;
            headImage.raycastTarget = false;
            // The text is inset 8 units on each side inside the header. Best fit shrinks it from
            // the scaled 14 (at least 10) down to the scaled 9 (at least 8), so a long box name
            // plus the two description lines stay within the 92-unit header.
            headText = TextAt(head, "Text", new Vector4(8f, 4f, Design.Width - 2f * (Design.Pad + 8f),
                Design.HeadH - 8f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            headText.fontSize = Mathf.Max(10, Mathf.RoundToInt(14f * Scale));
            headText.horizontalOverflow = HorizontalWrapMode.Wrap;
            headText.verticalOverflow = VerticalWrapMode.Truncate;
            headText.resizeTextForBestFit = true;
            headText.resizeTextMinSize = Mathf.Max(8, Mathf.RoundToInt(9f * Scale));
            headText.resizeTextMaxSize = headText.fontSize;
            headText.supportRichText = true;

            float top = Design.Pad + Design.HeadH + 10f;
            buttonArea = Place(Body, "Buttons", new Vector4(Design.Pad, top,
                Design.Width - Design.Pad * 2f, Design.Height - top - Design.Pad));

            // Closing the window by any route clears active, so a late button callback cannot
            // send.
            Closed += delegate { active = false; };
        }

        private void Open(GameSession.OwnedItem item, RanItemTable.Item def, List<int> typeList, Action onSent)
        {
            owned = item;
            box = def;
            types = typeList;
            afterSend = onSent;
            // active is set before the buttons are built and shown, which enables Choose for this
            // open only.
            active = true;
            ShowTypeStep();
            Show();
        }

        // Hide and rename the old buttons before destroying them: Destroy only takes effect at end of frame.
        private void ClearButtons()
        {
            for (int i = buttonArea.childCount - 1; i >= 0; i -= 1)
            {
                GameObject child = buttonArea.GetChild(i).gameObject;
                child.SetActive(false);
                child.name = child.name + " (retired)";
                Destroy(child);
            }
        }

        private RectTransform Btn(string id, float x, float y, float w, float h, string caption,
            Color tint, Action onClick, int fontPx)
        {
            // The lambda adapts TextAt to the label factory that RectButton expects, passing a
            // null colour. The first Text child then gets a scaled font size of at least 10 and
            // rich text, so captions can carry size and colour tags.
            RectTransform rect = RanPartyWindowParts.RectButton(Place, Scale, (RectTransform p, string n,
                Vector4 q, string c) => TextAt(p, n, q, c, TextAnchor.MiddleLeft, null), buttonArea,
                id, new Vector4(x, y, w, h), caption, tint, onClick);
            var label = rect.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = Mathf.Max(10, Mathf.RoundToInt(fontPx * Scale));
                label.supportRichText = true;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            return rect;
        }

        private string Small(string text, string hex)
        {
            // A null hex leaves the text uncoloured. The size is 11 times Scale with a floor of 8,
            // so Scale 0.5 gives 8 rather than 6.
            string inner = hex == null ? text : "<color=" + hex + ">" + text + "</color>";
            return "<size=" + Mathf.Max(8, Mathf.RoundToInt(11f * Scale)) + ">" + inner + "</size>";
        }

        private void ShowTypeStep()
        {
            SetTitle(Tr.Pick("เลือกชนิดอาวุธ", "Choose weapon type"));
            headText.text = "<b>" + (box.Name ?? string.Empty) + "</b>\n" +
                Tr.Pick("เลือกชนิดอาวุธก่อนสุ่ม - กล่องจะสุ่มเฉพาะอาวุธแฟชั่นชนิดที่เลือก (ใส่ทับอาวุธที่ถือได้ทุกชนิด)",
                    "Pick a weapon type before rolling - the box only rolls fashion weapons of that type (they fit any held weapon)") +
                "\n<color=" + HexDim + ">" + Tr.Pick("โอกาสได้อาวุธและของรางวัลอื่นเท่าเดิม",
                    "Same odds as before for weapons and other prizes") + "</color>";
            ClearButtons();
            List<int> held = HeldTypes();
            float panelW = Design.Width - Design.Pad * 2f;
            // Matches the height given to buttonArea in BuildContent: 400 - 114 - 12 = 274.
            float areaH = Design.Height - (Design.Pad + Design.HeadH + 10f) - Design.Pad;
            float rowH = Design.ButtonH;
            float gap = 8f;
            // Two columns, so rows is the count halved and rounded up; 5 types give 3 rows.
            int rows = (types.Count + 2 - 1) / 2;
            // Row height is capped at 56 and otherwise shares the space left above the Cancel row
            // and the gaps. With 4 types (2 rows), (274 - 48 - 8 - 8) / 2 = 105, so 56 is used;
            // with 8 types (4 rows), (274 - 48 - 8 - 24) / 4 = 48.5.
            float rowHeight = Mathf.Min(rowH + 8f, (areaH - rowH - gap - gap * (rows - 1)) / Mathf.Max(1, rows));
            // Two columns with one gap between them: (416 - 8) / 2 = 204.
            float halfW = (panelW - gap) / 2f;
            for (int i = 0; i < types.Count; i += 1)
            {
                // Copying the value into a local declared inside the loop gives each button's
                // delegate its own type instead of a shared loop variable.
                int weaponTypeCopy = types[i];
                var one = new List<int>();
                one.Add(weaponTypeCopy);
                int looks = LooksOf(box, one);
                string suffix = "(" + looks + " " + Tr.Pick("แบบ", looks == 1 ? "look" : "looks") + ")";
                // A type already held in a weapon slot gets a second, green starred line.
                string caption = "<b>" + TypeName(weaponTypeCopy) + "</b>  " + Small(suffix, null) +
                    (held.Contains(weaponTypeCopy)
                        ? "\n" + Small("★ " + Tr.Pick("ชนิดเดียวกับอาวุธที่ถือ",
                            "Same type as your weapon"), HexGood)
                        : string.Empty);
                int column = i % 2;
                int row = i / 2;
                Btn("Type" + weaponTypeCopy, column * (halfW + gap), row * (rowHeight + gap),
                    halfW, rowHeight, caption, BtnType, delegate { Choose(weaponTypeCopy); }, 15);
            }
            // Cancel spans the full width at the bottom of the area, at y = 274 - 48 = 226.
            Btn("Cancel", 0f, areaH - rowH, panelW, rowH,
                Tr.Pick("ยกเลิก (ไม่ใช้กล่อง)", "Cancel (keep the box)"), BtnCancel, Cancel, 14);
        }

        private void Choose(int weaponType)
        {
            // The guard, with active cleared before Hide, means a repeated click, or one after
            // Cancel, sends nothing.
            if (!active) return;
            active = false;
            Hide();
            // The request carries the owned item's MainId, SubId and Guid plus the chosen type.
            // The null-conditional skips the send when there is no WorldNet instance, and
            // afterSend runs either way.
            WorldNet.Instance?.SendOpenBox(owned.MainId, owned.SubId, owned.Guid, 0, weaponType);
            afterSend?.Invoke();
        }

        private void Cancel()
        {
            // Only closes the window; no request is sent, so the box is not used.
            active = false;
            Hide();
        }
    }
}
