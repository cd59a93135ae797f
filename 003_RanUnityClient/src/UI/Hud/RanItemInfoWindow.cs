using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The item panel: what an item is and does (name, icon, detail lines) and the actions that
    /// apply to it. A bag or worn item offers use / equip / drop / sell and the rest through the
    /// events the inventory binder listens to; a preview (shop, stall, mall, another player's
    /// gear) offers at most the one action its caller hands in.
    /// </summary>
    public sealed class RanItemInfoWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 460f;
            public const float Pad = 10f;
            public const float Icon = 64f;
            public const float ButtonW = 94f;
            public const float ButtonH = 40f;
            public const float ButtonGap = 6f;
        }

        private static readonly Color PanelBack = new Color(0.09f, 0.095f, 0.11f, 1f);
        private static readonly Color PanelEdge = new Color(0.45f, 0.47f, 0.52f, 1f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        private static readonly Color TextDim = new Color(0.70f, 0.72f, 0.76f);
        private static readonly Color Gold = new Color(1.0f, 0.86f, 0.36f);
        private static readonly Color Better = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color Worse = new Color(1.0f, 0.46f, 0.42f);

        // Item types: 26 is quest items.
        private const int TypeQuestItem = 26;

        public event Action<GameSession.OwnedItem> UsePressed;
        public event Action<GameSession.OwnedItem> EquipPressed;
        public event Action<int> UnequipPressed;
        public event Action<GameSession.OwnedItem> DropPressed;
        public event Action<GameSession.OwnedItem> SellPressed;
        public event Action<GameSession.OwnedItem> GrindPressed;
        public event Action<GameSession.OwnedItem> SplitPressed;
        public event Action<GameSession.OwnedItem> GarbagePressed;
        public event Action<GameSession.OwnedItem> FashionPressed;
        public event Action<GameSession.OwnedItem> RefundPressed;

        /// <summary>Whether the NPC shop is open; only then does a bag item offer Sell.</summary>
        public bool ShopOpen { get; set; }

        /// <summary>Counts every Display, so a caller can tell whether the panel still shows what it put there.</summary>
        public int DisplayGeneration { get; private set; }

        /// <summary>The guid of the item on show (0 for an item shown by its ids).</summary>
        public long ShownGuid => shown.Guid;

        private GameSession.OwnedItem shown;
        private Image icon;
        private Text nameText;
        private Text bodyText;
        private RectTransform actions;

        protected override string Title => Tr.T("ข้อมูลไอเทม");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.78f;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            RectTransform iconRt = Place(Body, "Icon", new Vector4(Design.Pad, Design.Pad, Design.Icon, Design.Icon));
            icon = iconRt.gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            RanPartyWindowParts.Outline(iconRt, PanelEdge);

            float textX = Design.Pad * 2f + Design.Icon;
            nameText = TextAt(Body, "Name", new Vector4(textX, Design.Pad, Design.Width - textX - Design.Pad, 28f),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            nameText.fontStyle = FontStyle.Bold;
            WrapInside(nameText, 2);

            float bodyTop = Design.Pad * 2f + Design.Icon;
            float bodyH = Design.Height - bodyTop - Design.ButtonH * 2f - Design.ButtonGap - Design.Pad * 2f;
            bodyText = TextAt(Body, "Details", new Vector4(Design.Pad, bodyTop, Design.Width - Design.Pad * 2f, 18f),
                string.Empty, TextAnchor.UpperLeft, TextDim);
            bodyText.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            WrapInside(bodyText, Mathf.Max(1, Mathf.FloorToInt(bodyH / 18f)));

            actions = Place(Body, "Actions", new Vector4(Design.Pad,
                Design.Height - Design.Pad - Design.ButtonH * 2f - Design.ButtonGap,
                Design.Width - Design.Pad * 2f, Design.ButtonH * 2f + Design.ButtonGap));
        }

        // ---------- showing ----------

        /// <summary>
        /// Shows an item. worn/slot name a worn piece (it offers Unequip); preview shows the item
        /// without the owner's actions, only actionLabel/action when given; compare is the worn
        /// piece a bag wearable is weighed against.
        /// </summary>
        public void Display(GameSession.OwnedItem owned, bool worn = false, int slot = -1, bool preview = false,
            GameSession.OwnedItem compare = default, string actionLabel = null, Action action = null)
        {
            shown = owned;
            DisplayGeneration++;
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);

            Color colour;
            string name = NameOf(def, owned, out colour);
            nameText.text = name + (owned.Count > 1 ? "  x" + owned.Count : string.Empty);
            nameText.color = colour;
            icon.sprite = def != null ? def.Icon : null;
            icon.enabled = icon.sprite != null;
            bodyText.text = string.Join("\n", DetailLines(owned, worn, compare));

            ClearActions();
            if (!preview && def != null && owned.Count > 0)
                AddOwnerActions(def, owned, worn, slot);
            if (!string.IsNullOrEmpty(actionLabel) && action != null)
                AddAction("Action", actionLabel, Gold, () => { Hide(); action(); });
            Show();
        }

        /// <summary>Shows an item by its ids, with no owner actions (shop rows, recipes, wish list).</summary>
        public void Display(int mainId, int subId, bool preview)
        {
            Display(new GameSession.OwnedItem(-1, mainId, subId, 1), false, -1, true);
        }

        /// <summary>Another player's worn piece: the details only.</summary>
        public void DisplayInspected(GameSession.OwnedItem piece)
        {
            Display(piece, false, -1, true);
        }

        // ---------- text ----------

        /// <summary>The name as shown (grade in front) and its colour by the item's rank.</summary>
        public static string NameOf(RanItemTable.Item item, GameSession.OwnedItem owned, out Color colour)
        {
            if (item == null)
            {
                colour = RanItemColors.Default;
                return string.Format("({0},{1})", owned.MainId, owned.SubId);
            }
            colour = RanItemColors.Rank(item.Level);
            return RanItemCustom.GradedName(item, owned);
        }

        /// <summary>The detail lines of an item, as the panel and the hover tooltip show them.</summary>
        public List<string> DetailLines(GameSession.OwnedItem owned, bool worn, GameSession.OwnedItem compare)
        {
            var lines = new List<string>();
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null)
            {
                lines.Add(Tr.T("ไม่รู้จักไอเทมนี้"));
                return lines;
            }

            if (worn) lines.Add(Tr.T("สวมใส่อยู่"));
            if (def.DamageMax > 0)
                lines.Add(Tr.F("พลังโจมตี {0} - {1}", def.DamageMin, def.DamageMax));
            int grade = RanItemCustom.GetGrade(owned, RanItemCustom.GradeShown, def);
            if (grade > 0) lines.Add(Tr.F("ตีบวก +{0}", grade));
            if (def.ReqLevelMin > 0 || def.ReqLevelMax > 0)
            {
                bool fits = (def.ReqLevelMin == 0 || GameSession.Level >= def.ReqLevelMin)
                    && (def.ReqLevelMax == 0 || GameSession.Level <= def.ReqLevelMax);
                string range = def.ReqLevelMax > 0
                    ? Tr.F("เลเวล {0} - {1}", def.ReqLevelMin, def.ReqLevelMax)
                    : Tr.F("เลเวล {0} ขึ้นไป", def.ReqLevelMin);
                lines.Add(Paint(range, fits ? TextDim : Worse));
            }
            if (def.CureVolume > 0 && def.IsDrug)
                lines.Add(Tr.F("ฟื้นฟู {0}{1}", def.CureVolume, def.Ratio ? "%" : string.Empty));
            string options = RanAutoSellRules.DescribeOptions(owned);
            if (!string.IsNullOrEmpty(options)) lines.Add(Paint(options, Better));
            if (def.PileMax > 1) lines.Add(Tr.F("ซ้อนได้ {0}", def.PileMax));
            if (def.IsTimeLimit && def.TimeLimitSec > 0)
                lines.Add(Tr.F("ใช้ได้ {0} ชั่วโมง", Mathf.Max(1, Mathf.RoundToInt(def.TimeLimitSec / 3600f))));
            if (owned.Locked) lines.Add(Paint(Tr.T("ล็อกอยู่"), Worse));
            if (owned.IsWrapped) lines.Add(Tr.T("ห่อของขวัญอยู่"));
            if (def.SellPrice > 0) lines.Add(Paint(Tr.F("ราคาขาย {0:N0}", def.SellPrice), Gold));
            if (!string.IsNullOrEmpty(def.Description)) lines.Add(def.Description);

            // The worn piece this bag item would replace, with the grade it carries.
            if (compare.Count > 0)
            {
                RanItemTable.Item other = RanItemTable.Get(compare.MainId, compare.SubId);
                if (other != null)
                {
                    int otherGrade = RanItemCustom.GetGrade(compare, RanItemCustom.GradeShown, other);
                    lines.Add(Paint(Tr.F("สวมอยู่: {0}", RanItemCustom.GradedName(other, compare)), TextOn));
                    if (def.DamageMax > 0 || other.DamageMax > 0)
                    {
                        int delta = def.DamageMax - other.DamageMax;
                        lines.Add(Paint(Tr.F("พลังโจมตีสูงสุด {0:+#;-#;0}", delta), delta >= 0 ? Better : Worse));
                    }
                    if (grade != otherGrade)
                        lines.Add(Paint(Tr.F("ตีบวก {0:+#;-#;0}", grade - otherGrade), grade >= otherGrade ? Better : Worse));
                }
            }
            return lines;
        }

        /// <summary>
        /// Whether the item may be destroyed at all: a bag row with a guid, not locked, not a
        /// quest item and not a permanent top-up costume.
        /// </summary>
        public static bool CanDestroy(RanItemTable.Item def, GameSession.OwnedItem owned)
        {
            if (def == null || !owned.HasGuid || owned.Count <= 0) return false;
            if (owned.Slot >= 0 || owned.Locked) return false;
            if (def.TypeId == TypeQuestItem) return false;
            return !RanItemTable.IsPermanentTopupFashion(owned.MainId, owned.SubId);
        }

        private static string Paint(string text, Color colour)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">" + text + "</color>";
        }

        // ---------- actions ----------

        private void AddOwnerActions(RanItemTable.Item def, GameSession.OwnedItem owned, bool worn, int slot)
        {
            if (worn)
            {
                int wornSlot = slot >= 0 ? slot : owned.Slot;
                AddAction("Unequip", Tr.T("ถอด"), Color.white, () => UnequipPressed?.Invoke(wornSlot));
                return;
            }
            // A wrapped item is only unwrapped (its use), whatever it is.
            if (def.IsWearable && !owned.IsWrapped)
            {
                if (def.IsFashion) AddAction("Fashion", Tr.T("ใส่แฟชั่น"), Color.white, () => FashionPressed?.Invoke(owned));
                else AddAction("Equip", Tr.T("สวมใส่"), Color.white, () => EquipPressed?.Invoke(owned));
            }
            else if (def.IsGrindingStone)
                AddAction("Grind", Tr.T("ตีบวก"), Color.white, () => GrindPressed?.Invoke(owned));
            else
                AddAction("Use", Tr.T("ใช้"), Color.white, () => UsePressed?.Invoke(owned));

            if (ShopOpen && def.SellPrice > 0)
                AddAction("Sell", Tr.T("ขาย"), Gold, () => SellPressed?.Invoke(owned));
            if (def.PileMax > 1 && owned.Count > 1)
                AddAction("Split", Tr.T("แยก"), Color.white, () => SplitPressed?.Invoke(owned));
            if (!owned.Locked)
                AddAction("Drop", Tr.T("ทิ้ง"), Color.white, () => DropPressed?.Invoke(owned));
            if (CanDestroy(def, owned))
                AddAction("Garbage", Tr.T("ทำลาย"), new Color(1f, 0.7f, 0.66f), () => GarbagePressed?.Invoke(owned));
            if (RanItemRefund.CanOfferBag(owned))
                AddAction("Refund", Tr.T("คืนไอเทม"), Color.white, () => RefundPressed?.Invoke(owned));
        }

        private void ClearActions()
        {
            for (int i = actions.childCount - 1; i >= 0; i--)
            {
                GameObject child = actions.GetChild(i).gameObject;
                // Detached at once so the next buttons are laid out from an empty row.
                child.transform.SetParent(null, false);
                Destroy(child);
            }
        }

        private void AddAction(string name, string caption, Color tint, Action onPress)
        {
            int index = actions.childCount;
            int perRow = Mathf.Max(1, Mathf.FloorToInt((Design.Width - Design.Pad * 2f + Design.ButtonGap)
                / (Design.ButtonW + Design.ButtonGap)));
            float x = (index % perRow) * (Design.ButtonW + Design.ButtonGap);
            float y = (index / perRow) * (Design.ButtonH + Design.ButtonGap);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleCenter),
                actions, name, new Vector4(x, y, Design.ButtonW, Design.ButtonH), caption, tint, onPress);
        }
    }
}
