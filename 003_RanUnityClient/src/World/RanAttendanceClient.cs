using System;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Attendance book (daily event tasks): keeps the book sent by the server,
    /// follows its task updates and asks for rewards.
    /// </summary>
    public static class RanAttendanceClient
    {
        /// <summary>
        /// These values are matched against Task.Type as read from SYNC.
        /// </summary>
        public const int TypeConnection = 0;
        public const int TypeSparringSolo = 1;
        public const int TypeSparringParty = 2;
        public const int TypeWhisper = 3;
        public const int TypeParty = 4;
        public const int TypeEnchantW = 5;
        public const int TypeEnchantWc = 6;
        public const int TypeEnchantA = 7;
        public const int TypeEnchantAc = 8;
        public const int TypePointItem = 9;
        public const int TypePostSend = 10;

        public const int StatusInProgress = 0;
        public const int StatusCompleted = 1;

        // NET_MSG_ATTENDANCE_TAKE_REWARD_FB results.
        public const int TakeOk = 0;
        public const int TakeNotCompleted = 1;
        public const int TakeAlready = 2;
        public const int TakeNotReady = 3;

        /// <summary>
        /// Changing these changes how SYNC is parsed and how many slots Tasks holds.
        /// </summary>
        public const int MaxTasks = 4;
        public const int MaxItemsPerTask = 3;
        public const int MaxDays = 7;

        /// <summary>
        /// One task of the book, as read from NET_MSG_ATTENDANCE_SYNC.
        /// </summary>
        public sealed class Task
        {
            public int Type;
            public int Status;
            public int Value;
            public int ValueBase;
            public int RewardPoint;
            public int RewardExp;
            public int RewardMoney;
            /// <summary>
            /// Exactly MaxItemsPerTask slots, matching the fixed item block of the SYNC record.
            /// </summary>
            public readonly int[] ItemMid = new int[MaxItemsPerTask];
            public readonly int[] ItemSid = new int[MaxItemsPerTask];
            public int NItems;
            public bool Took;

            public bool IsCompleted { get { return Status == StatusCompleted; } }
            public float Progress
            {
                // Example: Value 30 of ValueBase 60 gives 0.5; values past the base clamp to 1; a
                // base of 0 gives 0.
                get { return ValueBase > 0 ? Mathf.Clamp01((float)Value / ValueBase) : 0f; }
            }
        }

        // ---------------------------------------------------------------- state

        /// <summary>Current day of the book, as sent by the server.</summary>
        public static int Day { get; private set; }
        public static int TaskCount { get; private set; }
        /// <summary>Received at least one SYNC. With no book there is no window to open.</summary>
        public static bool HasBook { get; private set; }

        /// <summary>
        /// True once a book is known and its first task is completed.
        /// </summary>
        public static bool DayCompleted
        {
            // Only the first task decides whether the day counts as done.
            get { return HasBook && Tasks[0].IsCompleted; }
        }

        /// <summary>
        /// Tasks are changed in place and never replaced, so references held by the UI stay
        /// current; all MaxTasks slots always exist.
        /// </summary>
        public static readonly Task[] Tasks = NewTasks();

        static Task[] NewTasks()
        {
            var t = new Task[MaxTasks];
            for (int i = 0; i < t.Length; i++) t[i] = new Task();
            return t;
        }

        public static event Action Changed;
        /// <summary>Fires after a SYNC whose open flag is set, so the UI only
        /// opens itself when the server asked it to.</summary>
        public static event Action OpenRequested;
        /// <summary>
        /// Answer to a take-reward request: task index, success, and the result
        /// code (one of Take*).
        /// </summary>
        public static event Action<int, bool, int> RewardAnswered;

        // ------------------------------------------------------------ requests

        public static void SendOpen()
        {
            Send(NetMsgType.NET_MSG_ATTENDANCE_OPEN_REQ, Array.Empty<byte>());
        }

        public static void SendTakeReward(int idx)
        {
            // Only the low byte of idx is sent, so it must lie in 0..MaxTasks-1 to match a task.
            Send(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_REQ, new[] { (byte)idx });
        }

        static void Send(NetMsgType type, byte[] body)
        {
            // With no NetworkManager the request is dropped without any answer event.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // ----------------------------------------------------------- receiving

        static PacketHandler hooked;

        /// <summary>
        /// Subscribes to the current PacketHandler so attendance packets are
        /// handled whichever handler instance is active.
        /// </summary>
        public static void EnsureListening()
        {
            var h = PacketHandler.Instance;
            if (h == null || System.Object.ReferenceEquals(h, hooked)) return;
            // Unhooks the previous handler first, so a task packet is never handled twice after
            // the handler is replaced.
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = h;
            h.OnPacketReceived += OnPacket;
        }

        static void OnPacket(uint msgType, byte[] payload) { Handle(msgType, payload); }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_ATTENDANCE_SYNC: HandleSync(p); return true;
                case NetMsgType.NET_MSG_ATTENDANCE_TASK_UPDATE: HandleUpdate(p); return true;
                case NetMsgType.NET_MSG_ATTENDANCE_TASK_RESET: HandleReset(p); return true;
                case NetMsgType.NET_MSG_ATTENDANCE_TASK_COMPLETED: HandleCompleted(p); return true;
                case NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB: HandleTakeFb(p); return true;
                case NetMsgType.NET_MSG_ATTENDANCE_POPUP_BRD:
                    // Accepted, but nothing from it is kept.
                    return true;
            }
            // False lets the caller pass non-attendance packets on to other handlers.
            return false;
        }

        static void HandleSync(byte[] p)
        {
            // Header is 3 bytes: day, task count, open flag. Example: 3 tasks need 3 + 3 × 36 =
            // 111 bytes.
            if (p == null || p.Length < 3) return;
            int o = 0;
            Day = p[o++];
            int n = p[o++];
            bool open = p[o++] != 0;
            // Counts above MaxTasks are cut, so the loop never runs past the fixed Tasks array.
            if (n > MaxTasks) n = MaxTasks;
            for (int i = 0; i < MaxTasks; i++)
            {
                Task t = Tasks[i];
                // Slots the server does not send are padding: they must not keep
                // whatever an earlier, larger book left behind.
                if (i < n && o + 36 <= p.Length)
                {
                    t.Type = p[o++]; t.Status = p[o++];
                    t.Value = BitConverter.ToInt32(p, o); o += 4;
                    t.ValueBase = BitConverter.ToInt32(p, o); o += 4;
                    t.RewardPoint = BitConverter.ToInt32(p, o); o += 4;
                    t.RewardExp = BitConverter.ToInt32(p, o); o += 4;
                    t.RewardMoney = BitConverter.ToInt32(p, o); o += 4;
                    t.NItems = p[o++];
                    // All three item slots are always on the wire, whatever NItems says, so the
                    // offset moves 12 bytes per task.
                    for (int j = 0; j < MaxItemsPerTask; j++)
                    {
                        t.ItemMid[j] = BitConverter.ToUInt16(p, o); o += 2;
                        t.ItemSid[j] = BitConverter.ToUInt16(p, o); o += 2;
                    }
                    t.Took = p[o++] != 0;
                }
                else
                {
                    t.Type = t.Status = t.Value = t.ValueBase = 0;
                    t.RewardPoint = t.RewardExp = t.RewardMoney = t.NItems = 0;
                    t.Took = false;
                }
            }
            TaskCount = n;
            HasBook = true;
            // Changed fires before OpenRequested so a window opened here already sees the new
            // book.
            if (Changed != null) Changed();
            // Open over the game only when the server asked.
            if (open && OpenRequested != null) OpenRequested();
        }

        static void HandleUpdate(byte[] p)
        {
            // Layout is the task index byte followed by the new Value as a 4-byte int; Status is
            // left as it is.
            if (p == null || p.Length < 5) return;
            int t = p[0];
            if (t < 0 || t >= MaxTasks) return;
            Tasks[t].Value = BitConverter.ToInt32(p, 1);
            if (Changed != null) Changed();
        }

        static void HandleReset(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            int t = p[0];
            if (t < 0 || t >= MaxTasks) return;
            Tasks[t].Value = 0;
            if (Changed != null) Changed();
        }

        static void HandleCompleted(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            int t = p[0];
            if (t < 0 || t >= MaxTasks) return;
            Tasks[t].Status = StatusCompleted;
            if (Changed != null) Changed();
        }

        static void HandleTakeFb(byte[] p)
        {
            if (p == null || p.Length < 3) return;
            int t = p[0];
            bool ok = p[1] != 0;
            int code = p[2];
            // Took is only set on success with an index in range, but listeners still hear every
            // answer, including an out-of-range index.
            if (ok && t >= 0 && t < MaxTasks) Tasks[t].Took = true;
            if (Changed != null) Changed();
            if (RewardAnswered != null) RewardAnswered(t, ok, code);
        }

        // ------------------------------------------------------------ labelling

        /// <summary>
        /// Caption for a task type.
        /// </summary>
        public static string TypeCaption(int type)
        {
            switch (type)
            {
                case TypeConnection: return Tr.T("ออนไลน์ต่อเนื่อง");
                case TypeSparringSolo: return Tr.T("ประลองเดี่ยว");
                case TypeSparringParty: return Tr.T("ประลองปาร์ตี้");
                case TypeWhisper: return Tr.T("กระซิบหาเพื่อน");
                case TypeParty: return Tr.T("ตั้งปาร์ตี้");
                case TypeEnchantW: return Tr.T("อัพเกรดอาวุธสำเร็จ");
                case TypeEnchantWc: return Tr.T("อัพเกรดอาวุธติดต่อกัน");
                case TypeEnchantA: return Tr.T("อัพเกรดชุดเกราะสำเร็จ");
                case TypeEnchantAc: return Tr.T("อัพเกรดชุดเกราะติดต่อกัน");
                case TypePointItem: return Tr.T("ซื้อไอเทมพอยท์");
                case TypePostSend: return Tr.T("ส่งจดหมาย");
                default: return Tr.T("ภารกิจ");
            }
        }

        /// <summary>What a task's Value is counting: minutes for the online one, people for party, otherwise times.</summary>
        public static string ValueUnit(int type)
        {
            switch (type)
            {
                case TypeConnection: return Tr.T("นาที");
                case TypeParty: return Tr.T("คน");
                default: return Tr.T("ครั้ง");
            }
        }
    }
}
