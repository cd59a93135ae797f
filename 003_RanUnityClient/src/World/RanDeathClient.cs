using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The revive offer of a downed character and the answers to a revive request. The server
    /// sends the offer (RESURRECT_INFO) when the character goes down: which ways back it allows
    /// (1 checkpoint, 2 recover EXP, 4 necklace item, 8 skill revive, 16 forced wait), the EXP
    /// lost and what recovering it costs. The offer waits in <see cref="Pending"/> until the HUD
    /// shows it, and is cleared when the character stands up again.
    /// </summary>
    public static class RanDeathClient
    {
        public const int ModeCheckpoint = 1;
        public const int ModeRecoverExp = 2;
        public const int ModeItem = 4;
        public const int ModeSkill = 8;
        public const int ModeForcedWait = 16;

        // RESURRECT_FB results.
        public const int ResultOk = 1;
        public const int ResultNoMoney = 2;
        public const int ResultNoItem = 3;
        public const int ResultItemCooling = 4;
        public const int ResultNotDown = 5;
        public const int ResultNotAllowed = 6;

        /// <summary>One revive offer, as read from RESURRECT_INFO.</summary>
        public sealed class Info
        {
            public int Flags;
            /// <summary>Seconds of a forced wait before any choice.</summary>
            public float ForcedSeconds;
            /// <summary>EXP lost by dying, and the part a recovery gives back.</summary>
            public long DecExp;
            public long ReExp;
            /// <summary>Money a recovery costs.</summary>
            public long ReCost;
            /// <summary>The map of the checkpoint the character returns to.</summary>
            public int StartMap;
            public float AutoSeconds;
            public float ReceivedAt;

            public bool Allows(int mode) => (Flags & mode) != 0;

            /// <summary>Seconds left before the default choice is taken.</summary>
            public float AutoLeft => Mathf.Max(0f, AutoSeconds - (Time.realtimeSinceStartup - ReceivedAt));
        }

        /// <summary>The offer not yet taken, or null.</summary>
        public static Info Pending { get; private set; }

        private static Action<Info> infoReceived;

        /// <summary>A new offer arrived. Subscribing makes sure the client listens.</summary>
        public static event Action<Info> InfoReceived
        {
            add { EnsureListening(); infoReceived += value; }
            remove { infoReceived -= value; }
        }

        /// <summary>Request type, result, EXP recovered, money paid.</summary>
        public static event Action<int, int, long, long> FbReceived;

        /// <summary>The offer is gone: the character is up again.</summary>
        public static event Action Cleared;

        private static float itemCoolUntil;

        /// <summary>Whether the revive necklace is still in its reuse delay.</summary>
        public static bool ReviveItemCooling => Time.realtimeSinceStartup < itemCoolUntil;

        public static string ReviveItemCoolText =>
            Tr.F("สร้อยคืนชีพยังติดดีเลย์อีก {0} วินาที",
                Mathf.CeilToInt(Mathf.Max(0f, itemCoolUntil - Time.realtimeSinceStartup)));

        private static PacketHandler hooked;

        /// <summary>Subscribes to the current packet handler once per handler instance.</summary>
        public static void EnsureListening()
        {
            PacketHandler h = PacketHandler.Instance;
            if (h == null || ReferenceEquals(h, hooked)) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = h;
            h.OnPacketReceived += OnPacket;
        }

        /// <summary>Drops a pending offer (the character is up, or a new one entered the world).</summary>
        public static void ClearPending()
        {
            EnsureListening();
            bool had = Pending != null;
            Pending = null;
            if (had) Cleared?.Invoke();
        }

        /// <summary>Asks to revive one way (one of the Mode values).</summary>
        public static void SendResurrectReq(int type)
        {
            RanWire.Send(NetMsgType.NET_MSG_RESURRECT_REQ, BitConverter.GetBytes(type));
        }

        /// <summary>The notice for a refused request; null when the request went through.</summary>
        public static string FailureText(int type, int result)
        {
            switch (result)
            {
                case 0:
                case ResultOk: return null;
                case ResultNoMoney: return RanGameText.Get("REBIRTH_WINDOW_NOT_ENOUGH_MONEY");
                case ResultNoItem: return type == ModeItem ? Tr.T("ไม่มีสร้อยคืนชีพในกระเป๋า") : Tr.T("ไม่มีไอเทมที่ต้องใช้");
                case ResultItemCooling: return ReviveItemCoolText;
                case ResultNotDown: return Tr.T("ตัวละครยังไม่ตาย");
                case ResultNotAllowed: return Tr.T("คืนชีพแบบนี้ไม่ได้ในตอนนี้");
                default: return Tr.F("คืนชีพไม่สำเร็จ ({0})", result);
            }
        }

        private static void OnPacket(uint msgType, byte[] payload) { Handle(msgType, payload); }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_RESURRECT_INFO: OnInfo(p); return true;
                case NetMsgType.NET_MSG_RESURRECT_FB: OnFb(p); return true;
                default: return false;
            }
        }

        private static void OnInfo(byte[] p)
        {
            // Layout: flags u32, auto seconds f32, forced seconds f32, dec/re EXP and cost i64,
            // checkpoint map i32 (40 bytes), then an optional necklace cooldown f32.
            if (p == null || p.Length < 40) return;
            var info = new Info
            {
                Flags = BitConverter.ToInt32(p, 0),
                AutoSeconds = BitConverter.ToSingle(p, 4),
                ForcedSeconds = BitConverter.ToSingle(p, 8),
                DecExp = BitConverter.ToInt64(p, 12),
                ReExp = BitConverter.ToInt64(p, 20),
                ReCost = BitConverter.ToInt64(p, 28),
                StartMap = BitConverter.ToInt32(p, 36),
                ReceivedAt = Time.realtimeSinceStartup,
            };
            if (p.Length >= 44) SetItemCool(BitConverter.ToSingle(p, 40));
            Pending = info;
            infoReceived?.Invoke(info);
        }

        private static void OnFb(byte[] p)
        {
            // Layout: type i32, result i32, EXP recovered i64, money paid i64, then an optional
            // necklace cooldown f32.
            if (p == null || p.Length < 8) return;
            int type = BitConverter.ToInt32(p, 0);
            int result = BitConverter.ToInt32(p, 4);
            long re = p.Length >= 16 ? BitConverter.ToInt64(p, 8) : 0L;
            long cost = p.Length >= 24 ? BitConverter.ToInt64(p, 16) : 0L;
            if (p.Length >= 28) SetItemCool(BitConverter.ToSingle(p, 24));
            FbReceived?.Invoke(type, result, re, cost);
        }

        private static void SetItemCool(float seconds)
        {
            itemCoolUntil = seconds > 0f ? Time.realtimeSinceStartup + seconds : 0f;
        }
    }
}
