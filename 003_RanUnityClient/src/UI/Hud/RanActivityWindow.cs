using System;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The activity book from the event menu: asks the server for a fresh sync (ACTIVITY_SYNC_REQ)
    /// and shows how many activities the book holds.
    /// </summary>
    public sealed class RanActivityWindow : RanAtlasWindow
    {
        private const float Width = 420f, Height = 200f, Pad = 12f;

        private static RanActivityWindow instance;
        private Text summary;

        protected override string Title => Tr.T("สมุดกิจกรรม (Activity)");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.45f;

        /// <summary>Opens the book from the event menu, or closes it.</summary>
        public static void ToggleFromMenu()
        {
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            if (instance == null) instance = Create<RanActivityWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            if (!instance.IsOpen) return;
            instance.summary.text = Tr.F("รายการทั้งหมด {0}", World.RanActivityClient.All.Count);
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_ACTIVITY_SYNC_REQ, Array.Empty<byte>()));
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            summary = RanBotWidgets.Label(Body, Font, "Summary", new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 2f), Scale,
                string.Empty, 12, TextAnchor.UpperLeft, RanBotWidgets.Ink);
        }
    }
}
