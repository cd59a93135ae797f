using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Moving the character to another channel of the same world: the channel list for the HUD's
    /// channel picker, a move to a chosen channel, and a move to the channel that hosts an event.
    /// The server answers a move with the channel to take; the client then leaves the world and
    /// logs the same character back in on that channel (as a reconnect does), with
    /// <see cref="GameSession.PendingTransfer"/> set so the drop is not taken for a lost connection.
    ///
    /// Wire (little-endian, str = u16 length + UTF-8):
    ///   CHANNEL_LIST_REQ (empty)
    ///   CHANNEL_LIST_FB      i32 count, then per channel i32 number, u8 flags (1 PK, 2 full,
    ///                        4 maintenance, 8 war only), i32 online, i32 capacity
    ///   CHANNEL_TRANSFER_REQ i32 channel (0: the event's host channel), str event id
    ///   CHANNEL_TRANSFER_FB  i32 result (0 ok, 1 full, 2 already there, 3 no such channel, 4 busy),
    ///                        i32 channel, u8 PK, i32 world group, str event id, str host, i32 port
    /// </summary>
    public static class RanChannelTransfer
    {
        public const int FbOk = 0;
        public const int FbFull = 1;
        public const int FbSame = 2;
        public const int FbNone = 3;
        public const int FbBusy = 4;

        public sealed class ChannelInfo
        {
            public int No;
            public bool Pk;
            public bool Full;
            public bool Maintenance;
            public bool WarOnly;
            public int Online;
            public int Max;
            /// <summary>The channel the character is on.</summary>
            public bool Current;
        }

        private static PacketHandler listening;
        private static Action<List<ChannelInfo>> pendingList;
        private static bool moving;
        /// <summary>An event's host channel was asked for: an answer to go is put to the player first.</summary>
        private static bool asking;

        public static void EnsureListening()
        {
            PacketHandler handler = PacketHandler.Instance;
            if (handler != null && handler != listening)
            {
                if (listening != null) listening.OnPacketReceived -= OnPacket;
                handler.OnPacketReceived += OnPacket;
                listening = handler;
            }
            // Back in a world after a move: the move is over.
            GameSession.ChannelTransfer done = GameSession.PendingTransfer;
            if (done != null && GameSession.ChannelNo == done.ChannelNo)
            {
                GameSession.PendingTransfer = null;
                moving = false;
                RanChatManager.PrintSystem(Tr.F("ย้ายมาชาแนล {0} แล้ว", done.ChannelNo));
                // The event that asked for the move runs once the new world's HUD is up.
                if (!string.IsNullOrEmpty(GameSession.PendingEventAction))
                    new GameObject("RanPendingEventAction").AddComponent<PendingEventRunner>();
            }
        }

        /// <summary>Runs GameSession.PendingEventAction on the first frame with a HUD, then goes.</summary>
        private sealed class PendingEventRunner : MonoBehaviour
        {
            private void Update()
            {
                if (RanHudMobile.Instance == null) return;
                string eventId = GameSession.PendingEventAction;
                GameSession.PendingEventAction = null;
                Destroy(gameObject);
                if (!string.IsNullOrEmpty(eventId)) RanEventWindow.RunAction(eventId, false);
            }
        }

        private static bool Connected => NetworkManager.Instance != null && NetworkManager.Instance.IsConnected;

        /// <summary>Asks for the channel list; false when nothing could be asked.</summary>
        public static bool RequestList(Action<List<ChannelInfo>> onList)
        {
            if (!Connected) return false;
            EnsureListening();
            pendingList = onList;
            RanWire.Send(NetMsgType.NET_MSG_CHANNEL_LIST_REQ, Array.Empty<byte>());
            return true;
        }

        /// <summary>Asks to move to this channel; false when no request went out.</summary>
        public static bool SwitchTo(int channelNo)
        {
            if (channelNo <= 0 || channelNo == GameSession.ChannelNo || moving || !Connected) return false;
            if (RanTradeClient.Active || RanMarketClient.MyStallOpen)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ปิดการแลกเปลี่ยนหรือร้านค้าก่อนย้ายชาแนล"));
                return false;
            }
            EnsureListening();
            moving = true;
            RanWire.Send(NetMsgType.NET_MSG_CHANNEL_TRANSFER_REQ, new RanStorageClient.Writer().Int(channelNo).Str(string.Empty).ToArray());
            return true;
        }

        /// <summary>
        /// Asks the server which channel hosts this event: on it already, the event's action runs
        /// here; elsewhere the move is put to the player. True when the question went out (the
        /// caller does nothing more), false when it could not.
        /// </summary>
        public static bool Ask(string eventId)
        {
            if (string.IsNullOrEmpty(eventId) || moving || !Connected) return false;
            EnsureListening();
            moving = asking = true;
            RanWire.Send(NetMsgType.NET_MSG_CHANNEL_TRANSFER_REQ, new RanStorageClient.Writer().Int(0).Str(eventId).ToArray());
            return true;
        }

        /// <summary>Puts the move to the event's host channel, as the server named it, to the player.</summary>
        private static void Confirm(Action move)
        {
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ย้ายชาแนล"),
                Headline = Tr.T("กิจกรรมนี้จัดที่ชาแนลเจ้าภาพ"),
                ConfirmLabel = Tr.T("ย้ายไปเลย"),
                OnConfirm = () =>
                {
                    if (moving || !Connected) return;
                    moving = true;
                    move();
                },
            };
            req.Line(Tr.T("ต้องย้ายไปชาแนลเจ้าภาพก่อน ตัวละครจะออกจากโลกแล้วเข้ากลับที่ชาแนลนั้น"));
            RanConfirmDialog.Show(req);
        }

        private static void OnPacket(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CHANNEL_LIST_FB:     HandleList(p); break;
                case NetMsgType.NET_MSG_CHANNEL_TRANSFER_FB: HandleTransfer(p); break;
            }
        }

        private static void HandleList(byte[] p)
        {
            var rows = new List<ChannelInfo>();
            int at = 0;
            if (RanWire.ReadInt(p, ref at, out int count))
            {
                for (int i = 0; i < count; i++)
                {
                    if (!RanWire.ReadInt(p, ref at, out int no) || at + 1 > p.Length) break;
                    int flags = p[at++];
                    RanWire.ReadInt(p, ref at, out int online);
                    RanWire.ReadInt(p, ref at, out int max);
                    rows.Add(new ChannelInfo
                    {
                        No = no, Pk = (flags & 1) != 0, Full = (flags & 2) != 0,
                        Maintenance = (flags & 4) != 0, WarOnly = (flags & 8) != 0,
                        Online = online, Max = max, Current = no == GameSession.ChannelNo,
                    });
                }
            }
            Action<List<ChannelInfo>> then = pendingList;
            pendingList = null;
            then?.Invoke(rows);
        }

        private static void HandleTransfer(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            RanWire.ReadInt(p, ref at, out int channel);
            bool pk = at < p.Length && p[at++] != 0;
            RanWire.ReadInt(p, ref at, out int group);
            RanWire.ReadStr(p, ref at, out string eventId);
            RanWire.ReadStr(p, ref at, out string host);
            RanWire.ReadInt(p, ref at, out int port);
            bool asked = asking;
            asking = false;
            if (result != FbOk || channel <= 0)
            {
                moving = false;
                // Already on the event's host channel: the event's action runs here.
                if (result == FbSame && !string.IsNullOrEmpty(eventId) && RanEventWindow.RunAction(eventId, false)) return;
                string why = result == FbFull ? Tr.F("ชาแนล {0} เต็มแล้ว", channel)
                           : result == FbSame ? Tr.T("อยู่ชาแนลนี้อยู่แล้ว")
                           : result == FbBusy ? Tr.T("ตอนนี้ย้ายชาแนลไม่ได้")
                           : Tr.T("ย้ายชาแนลไม่สำเร็จ กรุณาลองใหม่");
                RanHudMobile.Instance?.ShowNotice(why);
                RanChatManager.PrintSystem(why);
                return;
            }
            if (asked)
            {
                moving = false;
                Confirm(() => Move(channel, pk, group, eventId, host, port));
                return;
            }
            Move(channel, pk, group, eventId, host, port);
        }

        private static void Move(int channel, bool pk, int group, string eventId, string host, int port)
        {
            int worldGroup = group > 0 ? group : GameSession.WorldGroup;
            GameSession.PendingTransfer = new GameSession.ChannelTransfer
            {
                Host = host, Port = port, ChannelNo = channel, Pk = pk,
                Name = GameSession.Name, ChaNum = GameSession.ChaNum,
                EventId = string.IsNullOrEmpty(eventId) ? null : eventId, WorldGroup = worldGroup,
            };
            GameSession.PendingEventAction = string.IsNullOrEmpty(eventId) ? null : eventId;
            Rejoin(GameSession.ChaNum, worldGroup, channel);
        }

        /// <summary>Leaves the world and logs the same character in on the new channel.</summary>
        private static void Rejoin(int chaNum, int worldGroup, int channel)
        {
            if (NetworkManager.Instance != null)
            {
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }
            if (WorldNet.Instance != null) WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(false);
            LoginUIController login = LoginUIController.Instance;
            if (login != null) login.BeginReconnect(chaNum, worldGroup, channel);
            else
            {
                moving = false;
                GameSession.PendingTransfer = null;
                Debug.LogWarning("[Channel] no login controller to rejoin channel " + channel);
            }
        }
    }
}
