using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Grinding: a grinding stone is used on one piece of gear. The window lists the wearable
    /// pieces the character has (worn first, then the bag); picking one sends the stone and the
    /// target to the server (GRIND_ITEM). The answer (GRIND_ITEM_FB) is printed to chat and
    /// refreshes an open window without opening one.
    /// </summary>
    public sealed class RanGrindWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 440f;
            public const float Height = 400f;
            public const float Pad = 10f;
            public const float RowH = 48f;
            public const float RowGap = 4f;
        }

        /// <summary>The grind answer as WorldNet reads it.</summary>
        public struct Fb
        {
            public int Condition;
            /// <summary>1 when the grade went up.</summary>
            public int Result;
            /// <summary>0 when the grind ran; any other code is a refusal.</summary>
            public int EmFb;
            /// <summary>Non-zero when the failure put the grade back to 0.</summary>
            public int Reset;
            /// <summary>Non-zero when the failure destroyed the item.</summary>
            public int Terminate;
            public int GradePrev;
            public int GradeCurrent;
        }

        // Refusal codes of the answer.
        private const int FbOk = 0, FbNoItem = 1, FbBadStone = 2, FbNotGear = 3, FbMaxGrade = 4;

        private GameSession.OwnedItem stone;
        private Text head;
        private RectTransform listContent;

        protected override string Title => Tr.T("ตีบวก");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.78f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height), Scale, RanBotWidgets.Ground);
            head = RanBotWidgets.Label(Body, Font, "Head", new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2f, 24f),
                Scale, string.Empty, 12, TextAnchor.MiddleLeft, RanBotWidgets.Accent);
            head.fontStyle = FontStyle.Bold;
            listContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(Design.Pad, Design.Pad + 30f, Design.Width - Design.Pad * 2f, Design.Height - Design.Pad * 2f - 30f),
                Scale, Tr.T("เลือกอุปกรณ์ที่จะตีบวก"), out _, out _);
        }

        /// <summary>Opens the target list for one grinding stone from the bag.</summary>
        public void Open(GameSession.OwnedItem grindStone)
        {
            stone = grindStone;
            Redraw();
            Show();
        }

        private void Redraw()
        {
            RanItemTable.Item stoneDef = RanItemTable.Get(stone.MainId, stone.SubId);
            head.text = Tr.F("หินตีบวก: {0}  x{1}", stoneDef != null ? stoneDef.Name : stone.MainId + "/" + stone.SubId,
                CountOfStone());
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);

            float width = RanBotWidgets.PanelInner(Design.Width - Design.Pad * 2f);
            float y = 0f;
            foreach (GameSession.OwnedItem target in Targets())
            {
                GameSession.OwnedItem picked = target;
                RanItemTable.Item def = RanItemTable.Get(target.MainId, target.SubId);
                string sub = (target.Slot >= 0 ? Tr.T("สวมใส่อยู่") : Tr.T("ในกระเป๋า"))
                    + "  " + Tr.F("ตีบวก +{0}", RanItemCustom.GetGrade(target, RanItemCustom.GradeShown, def));
                RanBotWidgets.SkillRow(listContent, Font, new Vector4(0f, y, width, Design.RowH), Scale,
                    def?.Icon, RanItemCustom.GradedName(def, target), sub, null, false, true, () => Grind(picked));
                y += Design.RowH + Design.RowGap;
            }
            if (y == 0f)
            {
                RanBotWidgets.Label(listContent, Font, "None", new Vector4(2f, 0f, width - 4f, Design.RowH), Scale,
                    Tr.T("ไม่มีอุปกรณ์ที่ตีบวกได้"), 11, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y = Design.RowH;
            }
            listContent.sizeDelta = new Vector2(width * Scale, y * Scale);
        }

        private int CountOfStone()
        {
            foreach (GameSession.OwnedItem row in GameSession.Bag)
                if (row.Guid == stone.Guid && stone.HasGuid) return row.Count;
            return stone.Count;
        }

        /// <summary>Worn gear first, then the bag's wearables; costumes and pieces without a guid are left out.</summary>
        private static List<GameSession.OwnedItem> Targets()
        {
            var list = new List<GameSession.OwnedItem>();
            foreach (GameSession.OwnedItem worn in GameSession.Worn)
                if (IsTarget(worn)) list.Add(worn);
            foreach (GameSession.OwnedItem row in GameSession.Bag)
                if (IsTarget(row)) list.Add(row);
            return list;
        }

        private static bool IsTarget(GameSession.OwnedItem owned)
        {
            if (owned.Count <= 0 || !owned.HasGuid) return false;
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            return def != null && def.IsWearable && !def.IsFashion;
        }

        private void Grind(GameSession.OwnedItem target)
        {
            if (!stone.HasGuid) return;
            WorldNet.Instance?.SendGrindItem(target.Guid, stone.Guid);
        }

        /// <summary>
        /// Prints the server's grind answer. An open window is redrawn so the grades and the
        /// stone count follow; the window is never built or opened here.
        /// </summary>
        public static void PrintFb(Fb fb)
        {
            switch (fb.EmFb)
            {
                case FbOk:
                    if (fb.Result != 0 && fb.GradeCurrent > fb.GradePrev)
                        RanTradeClient.Print(Tr.F("ตีบวกสำเร็จ +{0} → +{1}", fb.GradePrev, fb.GradeCurrent));
                    else if (fb.Terminate != 0)
                        RanTradeClient.Refuse(Tr.T("ตีบวกล้มเหลว ไอเทมแตกหาย"));
                    else if (fb.Reset != 0)
                        RanTradeClient.Refuse(Tr.F("ตีบวกล้มเหลว ค่าตีบวกกลับเป็น +0 (เดิม +{0})", fb.GradePrev));
                    else
                        RanTradeClient.Refuse(Tr.F("ตีบวกล้มเหลว +{0} → +{1}", fb.GradePrev, fb.GradeCurrent));
                    break;
                case FbNoItem: RanTradeClient.Refuse(Tr.T("ไม่พบไอเทม")); break;
                case FbBadStone: RanTradeClient.Refuse(Tr.T("ไอเทมนี้ไม่ใช่หินตีบวก")); break;
                case FbNotGear: RanTradeClient.Refuse(Tr.T("ไอเทมนี้ตีบวกไม่ได้")); break;
                case FbMaxGrade: RanTradeClient.Refuse(Tr.T("ตีบวกถึงขั้นสูงสุดแล้ว")); break;
                default: RanTradeClient.Refuse(Tr.T("ตีบวกไม่สำเร็จ")); break;
            }

            RanGrindWindow open = RanHudWindows.Instance != null ? RanHudWindows.Instance.GrindIfBuilt : null;
            if (open == null || !open.IsOpen) return;
            // The stone is gone once its last piece was used.
            if (open.CountOfStone() <= 0 && StoneGone(open.stone)) { open.Hide(); return; }
            open.Redraw();
        }

        private static bool StoneGone(GameSession.OwnedItem stone)
        {
            foreach (GameSession.OwnedItem row in GameSession.Bag)
                if (row.Guid == stone.Guid) return false;
            return true;
        }
    }
}
