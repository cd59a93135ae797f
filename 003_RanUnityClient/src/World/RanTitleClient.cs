/*
 * Title text is kept for the local player and for other characters, filled from title packets or
 * by direct calls, and handed to the nameplates. EnsureListening subscribes OnPacket to the
 * current PacketHandler instance. The sync packet sets the local title. The broadcast either sets
 * the local title, when it names the local character, or updates the remote dictionary and
 * refreshes that player's display. Clear empties both, and an unknown character reads as an empty
 * string.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The titles shown over characters' heads: the player's own (from the server's title sync)
    /// and those of the players in view (from their spawn and from title-change broadcasts).
    ///
    /// Wire (str = u16 length + UTF-8):
    ///   TITLE_SYNC        str the player's current title (empty: none)
    ///   TITLE_CHANGE_BRD  i32 ChaNum, str title
    /// </summary>
    public static class RanTitleClient
    {
        private static readonly Dictionary<int, string> remote = new Dictionary<int, string>();
        private static string mine = string.Empty;
        private static PacketHandler listening;

        public static void EnsureListening()
        {
            PacketHandler handler = PacketHandler.Instance;
            // This can be called repeatedly: it does nothing while the same handler is subscribed,
            // and when the instance has changed it unsubscribes the old one first, so OnPacket is
            // never attached twice.
            if (handler == null || handler == listening) return;
            if (listening != null) listening.OnPacketReceived -= OnPacket;
            handler.OnPacketReceived += OnPacket;
            listening = handler;
        }

        public static void Clear()
        {
            remote.Clear();
            mine = string.Empty;
        }

        public static string MyTitleText() => mine;

        public static string TitleTextOf(int chaNum)
        {
            // The local character is always answered from mine, never from the remote dictionary.
            if (chaNum == GameSession.ChaNum) return mine;
            return remote.TryGetValue(chaNum, out string title) ? title : string.Empty;
        }

        public static void SetRemote(int chaNum, string title)
        {
            // A null or empty title removes the entry, so an absent title and an empty one read
            // the same.
            if (string.IsNullOrEmpty(title)) remote.Remove(chaNum);
            else remote[chaNum] = title;
        }

        public static void ForgetRemote(int chaNum)
        {
            remote.Remove(chaNum);
        }

        private static void OnPacket(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_TITLE_SYNC:
                {
                    int at = 0;
                    if (!RanWire.ReadStr(p, ref at, out string title)) return;
                    SetMine(title);
                    break;
                }
                case NetMsgType.NET_MSG_TITLE_CHANGE_BRD:
                {
                    // Four bytes are needed for the character number before the string; a short or
                    // unreadable packet is dropped and nothing changes.
                    if (p == null || p.Length < 4) return;
                    int chaNum = BitConverter.ToInt32(p, 0);
                    int at = 4;
                    if (!RanWire.ReadStr(p, ref at, out string title)) return;
                    if (chaNum == GameSession.ChaNum)
                    {
                        SetMine(title);
                        return;
                    }
                    SetRemote(chaNum, title);
                    RemotePlayerManager.Instance?.GetPlayer(chaNum)?.RefreshTitle();
                    break;
                }
            }
        }

        private static void SetMine(string title)
        {
            mine = title ?? string.Empty;
            PlayerNameplate.Local?.SetTitle(mine);
        }
    }
}
