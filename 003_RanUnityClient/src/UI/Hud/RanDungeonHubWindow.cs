/*
 * Shows the day's event dungeons from a server list and sends an entry request when a row is
 * tapped. ToggleFromMenu creates the single window on demand and, only when opening it, redraws
 * the cached list and asks the server for a fresh one. Handle receives incoming messages: it
 * refills the static rows from the list reply and redraws, and it reacts to the entry reply by
 * hiding the window or showing a refusal. Because rows is static, the last list survives the
 * window being destroyed and recreated.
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
    /// The event dungeon hub: the dungeons open today with the entries left, and Enter for each.
    /// EVENTDUN_LIST_REQ (empty) is answered by EVENTDUN_LIST_AC: byte count, then per dungeon
    /// int id, int entries per day, int entries left (negative: unlimited), name (ushort length,
    /// UTF-8). EVENTDUN_ENTER_REQ (int id) is answered by EVENTDUN_ENTER_FB: int id, int result
    /// (0 entered, 1 no entries left, 2 no such dungeon, 3 level too low, 4 needs a party).
    /// </summary>
    public sealed class RanDungeonHubWindow : RanAtlasWindow
    {
        private const float Width = 460f, Height = 380f, Pad = 10f, RowH = 48f, RowGap = 4f;

        /// <summary>
        /// One parsed dungeon entry; Left below zero means unlimited entries.
        /// </summary>
        private struct Row { public int Id, PerDay, Left; public string Name; }

        private static RanDungeonHubWindow instance;
        private static readonly List<Row> rows = new List<Row>();
        private RectTransform content;

        protected override string Title => Tr.T("ดันเจี้ยนอีเวนต์");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.8f;

        /// <summary>Opens the hub from the event menu (asking for the list), or closes it.</summary>
        public static void ToggleFromMenu()
        {
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            if (instance == null) instance = Create<RanDungeonHubWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            // Closing the window stops here; only opening it redraws and requests a new list.
            if (!instance.IsOpen) return;
            // Draws the cached list first, so the previous answer shows until the new one arrives.
            instance.Redraw();
            RanWire.Send(NetMsgType.NET_MSG_EVENTDUN_LIST_REQ, Array.Empty<byte>());
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            // Returns true whenever the message type belongs to this window, even when the payload
            // is too short to use.
            if (msgType == (uint)NetMsgType.NET_MSG_EVENTDUN_LIST_AC)
            {
                ReadList(p);
                instance?.Redraw();
                return true;
            }
            if (msgType != (uint)NetMsgType.NET_MSG_EVENTDUN_ENTER_FB) return false;
            // A reply shorter than 8 bytes is consumed without showing anything.
            if (p == null || p.Length < 8) return true;
            // The result follows the four-byte id, at offset 4.
            int result = BitConverter.ToInt32(p, 4);
            switch (result)
            {
                case 0:
                    if (instance != null) instance.Hide();
                    break;
                case 1: RanTradeClient.Refuse(Tr.T("สิทธิ์เข้าวันนี้หมดแล้ว")); break;
                case 3: RanTradeClient.Refuse(Tr.T("เลเวลไม่ถึง")); break;
                case 4: RanTradeClient.Refuse(Tr.T("ดันเจี้ยนนี้เข้าได้เฉพาะคนที่อยู่ในปาร์ตี้ - ตั้งปาร์ตี้ก่อน")); break;
                // Result 2 and any unknown code fall through to the generic refusal.
                default: RanTradeClient.Refuse(Tr.T("เข้าดันเจี้ยนไม่ได้")); break;
            }
            return true;
        }

        private static void ReadList(byte[] p)
        {
            // The list is cleared first, so a null or empty reply leaves it empty.
            rows.Clear();
            if (p == null || p.Length < 1) return;
            // The count is a single byte, so at most 255 dungeons are read.
            int n = p[0];
            int at = 1;
            for (int i = 0; i < n; i++)
            {
                if (!RanWire.ReadInt(p, ref at, out int id) || !RanWire.ReadInt(p, ref at, out int perDay)
                    || !RanWire.ReadInt(p, ref at, out int left) || !RanWire.ReadStr(p, ref at, out string name)) break;
                rows.Add(new Row { Id = id, PerDay = perDay, Left = left, Name = name });
            }
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 2f), Scale,
                null, out _, out _);
        }

        private void Redraw()
        {
            // Old rows are destroyed before the list is rebuilt; Unity removes them at the end of
            // the frame.
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;
            foreach (Row row in rows)
            {
                int id = row.Id;
                string left = row.Left < 0 ? Tr.T("ไม่จำกัด") : Tr.F("สิทธิ์วันนี้เหลือ {0}/{1}", row.Left, row.PerDay);
                // Enter is enabled unless Left is exactly zero, so unlimited dungeons with a
                // negative Left stay enterable.
                RanBotWidgets.SkillRow(content, Font, new Vector4(0f, y, width, RowH), Scale, null, row.Name, left, null, false,
                    row.Left != 0, () => RanWire.Send(NetMsgType.NET_MSG_EVENTDUN_ENTER_REQ, BitConverter.GetBytes(id)));
                // Rows stack on a 52-unit pitch: three dungeons give a content height of 156
                // before scaling.
                y += RowH + RowGap;
            }
            if (rows.Count == 0)
            {
                RanBotWidgets.Label(content, Font, "None", new Vector4(2f, 0f, width - 4f, 24f), Scale, Tr.T("ยังไม่มีข้อมูล"), 11,
                    TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                // The empty-list label needs 28 units of height.
                y = 28f;
            }
            // Content height is set in scaled units, so the scroll panel scrolls exactly over the
            // rows.
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
        }
    }
}
