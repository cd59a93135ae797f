/*
 * Runs the client side of a re-roll exchange for one piece of gear at a time. Handle is the entry
 * point for incoming messages: the open message creates the window under the HUD windows' parent
 * on first use and resets it, and the info message goes to OnInfo. Tapping a listed item sends a
 * try; a successful info reply stores that item's guid as pending, and the keep and discard
 * buttons send a decide for it and clear it. While a guid is pending, tries on other items are
 * refused locally, and the list is redrawn whenever the bag changes.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The remodel machine: re-rolls the random options of one piece of gear. The server opens it
    /// (REMODEL_OPEN: int npc gaea id); a piece is picked and REMODEL_TRY (long guid) asks for a
    /// roll; REMODEL_INFO (long guid, byte result 0 rolled / 1 no item / 2 no options / 3 money,
    /// long fee, byte count, count x (byte type, short value)) shows the new options, which
    /// REMODEL_DECIDE (long guid, byte keep) keeps or discards.
    /// </summary>
    public sealed class RanRemodelWindow : RanAtlasWindow
    {
        private const float Width = 460f, Height = 400f, Pad = 10f, RowH = 48f, RowGap = 4f;

        /// <summary>
        /// The single shared window: Handle creates it on first use and OnDestroy clears it.
        /// </summary>
        private static RanRemodelWindow instance;
        private RectTransform content;
        private Text result;
        /// <summary>
        /// Guid of the item whose roll waits for keep or discard; 0 means none.
        /// </summary>
        private long pendingGuid;

        protected override string Title => Tr.T("การ์ดปรับเรท");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.8f;

        /// <summary>
        /// Returns true for both remodel message types, even when one is dropped, and false for
        /// every other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType == (uint)NetMsgType.NET_MSG_REMODEL_OPEN)
            {
                Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
                // Without the windows manager there is no canvas to build on, so the open message
                // is dropped.
                if (canvas == null) return true;
                if (instance == null) instance = Create<RanRemodelWindow>(canvas);
                if (instance == null) return true;
                instance.pendingGuid = 0;
                instance.result.text = Tr.T("เลือกอุปกรณ์ที่จะปรับเรท");
                instance.Redraw();
                instance.Show();
                return true;
            }
            if (msgType != (uint)NetMsgType.NET_MSG_REMODEL_INFO) return false;
            // Info that arrives before the window exists is ignored, as is a body shorter than the
            // 18-byte fixed part (8 guid, 1 result, 8 fee, 1 count).
            if (instance == null || p == null || p.Length < 18) return true;
            instance.OnInfo(p);
            return true;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void OnEnable()
        {
            // The bag is tracked only while the window is enabled.
            GameSession.ItemsChanged += OnItemsChanged;
        }

        private void OnDisable()
        {
            GameSession.ItemsChanged -= OnItemsChanged;
        }

        // A kept roll reaches the bag after the window was drawn: the rows follow the bag.
        private void OnItemsChanged()
        {
            if (content != null) Redraw();
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            // The list takes the top of the body, leaving 120 units plus padding for the result
            // text and the buttons below it.
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 3f - 120f), Scale,
                null, out _, out _);
            result = RanBotWidgets.Label(Body, Font, "Result", new Vector4(Pad, Height - Pad * 2f - 110f, Width - Pad * 2f, 64f), Scale,
                string.Empty, 11, TextAnchor.UpperLeft, RanBotWidgets.Ink);
            result.horizontalOverflow = HorizontalWrapMode.Wrap;
            float w = (Width - Pad * 3f) * 0.5f;
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, Height - Pad - 40f, w, 40f), Scale, Tr.T("เก็บผลปรับเรท"), RanBotWidgets.RowHot,
                () => Decide(true));
            RanBotWidgets.Button(Body, Font, new Vector4(Pad * 2f + w, Height - Pad - 40f, w, 40f), Scale, Tr.T("ทิ้งผล"), RanBotWidgets.Row,
                () => Decide(false));
        }

        private void Redraw()
        {
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
                // Only wearable items that have a guid and random options get a row.
                if (def == null || !def.IsWearable || !owned.HasGuid || !RanItemCustom.HasRandomOptions(owned)) continue;
                // Copied to a local so each row's click lambda sends its own item's guid; the
                // pending item's row is lit.
                long guid = owned.Guid;
                RanBotWidgets.SkillRow(content, Font, new Vector4(0f, y, width, RowH), Scale, def.Icon,
                    RanItemCustom.GradedName(def, owned), RanAutoSellRules.DescribeOptions(owned), null, guid == pendingGuid, true,
                    () => Try(guid));
                y += RowH + RowGap;
            }
            // A y still at 0 means no row was added, so a placeholder label takes one 28-unit line
            // instead.
            if (y == 0f)
            {
                RanBotWidgets.Label(content, Font, "None", new Vector4(2f, 0f, width - 4f, 24f), Scale, Tr.T("ไม่มีอุปกรณ์ที่มีออปชันสุ่ม"), 11,
                    TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y = 28f;
            }
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
        }

        private void Try(long guid)
        {
            // Another item can't be tried while a roll is pending; trying the pending item again
            // is allowed and sends a new try.
            if (pendingGuid != 0 && pendingGuid != guid)
            {
                RanTradeClient.Refuse(Tr.T("มีผลสุ่มรอเลือกอยู่ - กด \"เก็บผลนี้\" หรือ \"ทิ้งผล\" ก่อน"));
                return;
            }
            RanWire.Send(NetMsgType.NET_MSG_REMODEL_TRY, BitConverter.GetBytes(guid));
        }

        private void OnInfo(byte[] p)
        {
            // Fixed layout: guid at 0, result at 8, fee at bytes 9 to 16, count at 17, then the
            // options from 18.
            long guid = BitConverter.ToInt64(p, 0);
            int code = p[8];
            long fee = BitConverter.ToInt64(p, 9);
            int count = p[17];
            if (code != 0)
            {
                pendingGuid = 0;
                result.text = code == 3 ? Tr.T("เงินไม่พอ") : code == 2 ? Tr.T("ไอเทมนี้ไม่มีออปชันสุ่ม") : Tr.T("ไม่พบไอเทม");
                Redraw();
                return;
            }
            pendingGuid = guid;
            var parts = new List<string>();
            int at = 18;
            // Each option takes 3 bytes, and the loop stops at count or at the end of the body,
            // whichever comes first. A short body therefore shows fewer options instead of
            // throwing; count 2 in a 24-byte body reads options at 18 and 21.
            for (int i = 0; i < count && at + 3 <= p.Length; i++, at += 3)
            {
                int type = p[at];
                short value = BitConverter.ToInt16(p, at + 1);
                parts.Add(RanAutoSellRules.OptionName(type) + " " + value);
            }
            result.text = Tr.F("จะถูกสุ่มใหม่: {0}", parts.Count > 0 ? string.Join(", ", parts) : "-")
                + "\n" + Tr.F("ค่าปรับ {0:N0}", fee);
            Redraw();
        }

        private void Decide(bool keep)
        {
            if (pendingGuid == 0)
            {
                RanTradeClient.Refuse(Tr.T("ยังไม่มีผลสุ่มให้เก็บ - กด \"สุ่มใหม่\" ก่อน"));
                return;
            }
            // Nine bytes: the pending guid, then 1 to keep or 0 to discard.
            var body = new byte[9];
            BitConverter.TryWriteBytes(new Span<byte>(body, 0, 8), pendingGuid);
            body[8] = keep ? (byte)1 : (byte)0;
            RanWire.Send(NetMsgType.NET_MSG_REMODEL_DECIDE, body);
            // Pending is cleared at once, without waiting for a reply; a kept roll shows up
            // through the bag change.
            pendingGuid = 0;
            result.text = keep ? Tr.T("เก็บผลปรับเรท") : Tr.T("ทิ้งผล");
        }
    }
}
