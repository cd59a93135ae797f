/*
 * Keeps the local capture-the-flag state in static properties that server messages overwrite and
 * the HUD reads. Handle routes each CTF message type to a parser that decodes a fixed byte layout
 * with BitConverter, updates the shared fields and raises Changed. Events also raise Noticed, and
 * results also raise Resulted. ToggleQueue and RequestExit only send packets and wait for the
 * server's reply, except that leaving the queue is applied at once. OnWorldAttached resets the
 * battle state, and Tick runs the countdown between state packets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client mirror of the capture-the-flag battle: queue, match state, events and results.
    /// </summary>
    public static class RanCtfClient
    {
        public static bool InBattle { get; private set; }
        /// <summary>
        /// 2 is both the start value and what OnWorldAttached restores; OnJoined replaces it with
        /// the first payload byte.
        /// </summary>
        public static byte MyTeam { get; private set; } = 2;
        public static byte Phase { get; private set; }
        public static int RedScore { get; private set; }
        public static int BlueScore { get; private set; }
        /// <summary>
        /// WinPoint, QueueMinPlayers and QueueMaxPlayers are not reset by OnWorldAttached, so they
        /// keep their last received values.
        /// </summary>
        public static int WinPoint { get; private set; } = 3;

        /// <summary>Movement is locked while in battle during phase 0.</summary>
        public static bool MovementLocked => InBattle && Phase == 0;

        public struct Flag
        {
            public FlagState State;
            public float X;
            public float Z;
        }

        public enum FlagState : byte { Home, Carried, Dropped }

        public static bool InQueue { get; private set; }
        public static int QueueCount { get; private set; }
        public static int QueueMinPlayers { get; private set; } = 2;
        public static int QueueMaxPlayers { get; private set; } = 10;
        /// <summary>
        /// -1 means no start countdown is running. OnQueueFb uses a negative value to choose the
        /// waiting-for-players notice over the seconds notice.
        /// </summary>
        public static int QueueSecondsToStart { get; private set; } = -1;
        public static float SecondsLeft { get; private set; }
        public static Flag RedFlag;
        public static Flag BlueFlag;

        /// <summary>Roster by team.</summary>
        public static readonly List<string> MyTeamRoster = new List<string>();
        public static readonly List<string> EnemyTeamRoster = new List<string>();

        public static event Action Changed;
        public static event Action<string> Noticed;

        /// <summary>
        /// Win team, red and blue totals and the result rows.
        /// </summary>
        public static event Action<byte, int, int, List<ResultRow>> Resulted;

        public struct ResultRow
        {
            public string Name;
            public byte Team;
            public int Score;
            public int FlagGain;
            public int FlagReturn;
            public int Kill;
            public int Death;
            public int Contribute;
            public int Medals;
        }

        /// <summary>
        /// Clears battle, queue, flag and roster state without raising Changed. OnState calls this
        /// and then raises Changed itself.
        /// </summary>
        public static void OnWorldAttached()
        {
            InBattle = false;
            MyTeam = 2;
            Phase = 0;
            RedScore = BlueScore = 0;
            SecondsLeft = 0f;
            InQueue = false;
            QueueCount = 0;
            QueueSecondsToStart = -1;
            RedFlag = default;
            BlueFlag = default;
            MyTeamRoster.Clear();
            EnemyTeamRoster.Clear();
        }

        /// <summary>Counts the local timer down between the once-a-second states.</summary>
        public static void Tick(float dt)
        {
            // Clamped at zero, so 0.8 left with a dt of 1.5 ends at 0 rather than -0.7. The next
            // full state packet overwrites the value.
            if (SecondsLeft > 0f) SecondsLeft = Mathf.Max(0f, SecondsLeft - dt);
        }

        public static void ToggleQueue()
        {
            if (NetworkManager.Instance == null) return;
            // The request direction comes from the local flag. Joining only sends the request, and
            // InQueue turns true only when the server's queue feedback arrives.
            bool join = !InQueue;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(
                (uint)NetMsgType.NET_MSG_CTF_QUEUE_REQ, new byte[] { (byte)(join ? 1 : 0) }));
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(join ? Tr.T("กำลังเข้าคิวชิงธง...") : Tr.T("ออกจากคิวชิงธง"));
            // Leaving is applied locally right away, so the button never lags a tap
            if (!join) { InQueue = false; Changed?.Invoke(); }
        }

        /// <summary>Ask to leave the battle field.</summary>
        public static void RequestExit()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_CTF_EXIT, Array.Empty<byte>()));
        }

        /// <summary>
        /// Returns true when the message type is one of the five CTF types handled here, and false
        /// for any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CTF_QUEUE_FB: OnQueueFb(payload); return true;
                case NetMsgType.NET_MSG_CTF_JOINED:   OnJoined(payload);  return true;
                case NetMsgType.NET_MSG_CTF_STATE:    OnState(payload);   return true;
                case NetMsgType.NET_MSG_CTF_EVENT:    OnEvent(payload);   return true;
                case NetMsgType.NET_MSG_CTF_RESULT:   OnResult(payload);  return true;
                default: return false;
            }
        }

        private static void OnQueueFb(byte[] p)
        {
            // Layout is a byte in-queue flag, an int32 count at 1 and an int32 seconds-to-start at
            // 5. Shorter payloads are ignored entirely.
            if (p.Length < 9) return;
            bool was = InQueue; int oldCount = QueueCount;
            InQueue = p[0] != 0;
            QueueCount = BitConverter.ToInt32(p, 1);
            QueueSecondsToStart = BitConverter.ToInt32(p, 5);
            // Minimum and maximum player counts at 9 and 13 are optional, so a 9-byte payload
            // keeps the previous values.
            if (p.Length >= 17) { QueueMinPlayers = BitConverter.ToInt32(p, 9); QueueMaxPlayers = BitConverter.ToInt32(p, 13); }
            // The notice shows only when membership or count changes, so feedback that changes
            // only the seconds stays silent.
            if (InQueue != was || QueueCount != oldCount)
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(
                    QueueSecondsToStart >= 0
                        ? Tr.F("คิวชิงธง {0} คน - เริ่มใน {1} วินาที", QueueCount, QueueSecondsToStart)
                        : Tr.F("คิวชิงธง {0} คน (รอครบ {1} คนจึงนับถอยหลัง)", QueueCount, QueueMinPlayers));
            // The lobby is told only on the transition into the queue, not on every feedback.
            if (InQueue && !was) RanUnityClient.UI.Hud.RanBattleLobbyWindow.NotifyCtfQueue();
            Changed?.Invoke();
        }

        private static void OnJoined(byte[] p)
        {
            // Layout is a team byte and int32 seconds left at 1, then two optional rosters, each a
            // count byte followed by that many length-prefixed strings.
            if (p.Length < 5) return;
            MyTeam = p[0];
            InBattle = true;
            InQueue = false;
            QueueSecondsToStart = -1;
            Phase = 0;
            SecondsLeft = BitConverter.ToInt32(p, 1);
            MyTeamRoster.Clear();
            EnemyTeamRoster.Clear();
            int o = 5;
            if (o < p.Length)
            {
                int n = p[o]; o++;
                // Both roster loops also stop at the end of the payload, so a count larger than
                // the data yields a shorter roster.
                for (int i = 0; i < n && o < p.Length; i++) MyTeamRoster.Add(ReadStr(p, o, out o));
                if (o < p.Length)
                {
                    int m = p[o]; o++;
                    for (int i = 0; i < m && o < p.Length; i++) EnemyTeamRoster.Add(ReadStr(p, o, out o));
                }
            }
            RanUnityClient.UI.Hud.RanBattleLobbyWindow.NotifyCtfJoined();
            Changed?.Invoke();
        }

        private static void OnState(byte[] p)
        {
            if (p.Length < 1) return;
            // A first byte of 0 means no battle, and all battle and queue state resets, including
            // InBattle.
            if (p[0] == 0) { OnWorldAttached(); Changed?.Invoke(); return; }
            // A full state is 36 bytes: marker, phase, three int32 values (red, blue, seconds),
            // then for each flag a state byte and two float32 coordinates, then the int32 win
            // point at 32.
            if (p.Length < 36) return;
            int o = 1;
            Phase = p[o]; o++;
            RedScore = BitConverter.ToInt32(p, o); o += 4;
            BlueScore = BitConverter.ToInt32(p, o); o += 4;
            SecondsLeft = BitConverter.ToInt32(p, o); o += 4;
            RedFlag.State = (FlagState)p[o]; o++;
            RedFlag.X = BitConverter.ToSingle(p, o); o += 4;
            RedFlag.Z = BitConverter.ToSingle(p, o); o += 4;
            BlueFlag.State = (FlagState)p[o]; o++;
            BlueFlag.X = BitConverter.ToSingle(p, o); o += 4;
            BlueFlag.Z = BitConverter.ToSingle(p, o); o += 4;
            WinPoint = BitConverter.ToInt32(p, o);
            // Any full state marks the client as in battle, even without a prior join message.
            InBattle = true;
            Changed?.Invoke();
        }

        private static void OnEvent(byte[] p)
        {
            // The payload is one length-prefixed UTF-8 string, and an empty or truncated one
            // produces no notice.
            string raw = ReadStr(p, 0, out _);
            if (string.IsNullOrEmpty(raw)) return;
            string msg = Tr.Server(raw);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(msg);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(msg);
            // Subscribers get the untranslated server text, while the HUD shows the Tr.Server
            // result.
            Noticed?.Invoke(raw);
        }

        private static void OnResult(byte[] p)
        {
            // The header is 13 bytes: a win-team byte, the red total, the blue total and the
            // declared row count n.
            if (p.Length < 13) return;
            int o = 0;
            byte win = p[o]; o += 1;
            int red = BitConverter.ToInt32(p, o); o += 4;
            int blue = BitConverter.ToInt32(p, o); o += 4;
            int n = BitConverter.ToInt32(p, o); o += 4;
            // Each row takes at least 2 + 29 bytes, so the remaining payload bounds the capacity.
            var rows = new List<ResultRow>(Math.Max(0, Math.Min(n, (p.Length - o) / 31)));
            for (int i = 0; i < n && o < p.Length; i++)
            {
                var r = new ResultRow { Name = ReadStr(p, o, out o) };
                // A row whose name reads but lacks the 29 fixed bytes after it is dropped, and
                // parsing stops there.
                if (o + 1 + 28 > p.Length) break;
                r.Team = p[o]; o++;
                r.Score = BitConverter.ToInt32(p, o); o += 4;
                r.FlagGain = BitConverter.ToInt32(p, o); o += 4;
                r.FlagReturn = BitConverter.ToInt32(p, o); o += 4;
                r.Kill = BitConverter.ToInt32(p, o); o += 4;
                r.Death = BitConverter.ToInt32(p, o); o += 4;
                r.Contribute = BitConverter.ToInt32(p, o); o += 4;
                r.Medals = BitConverter.ToInt32(p, o); o += 4;
                rows.Add(r);
            }
            // Phase is set to 2 before listeners run, so Resulted and Changed handlers see the
            // finished phase.
            Phase = 2;
            Resulted?.Invoke(win, red, blue, rows);
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads a UInt16 length in the platform byte order, then that many UTF-8 bytes; next
        /// points just past the string.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            // With fewer than two bytes left, returns empty and leaves next at offset.
            if (offset + 2 > p.Length) return string.Empty;
            int n = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + n;
            // A length that runs past the end returns empty and moves next to the end of the
            // payload, which ends any loop bounded by p.Length.
            if (offset + 2 + n > p.Length) { next = p.Length; return string.Empty; }
            return Encoding.UTF8.GetString(p, offset + 2, n);
        }
    }
}
