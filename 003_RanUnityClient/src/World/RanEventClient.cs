using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The server's bonus events: the bonus time (EXP and drop rates for a level band, for a
    /// while) with its "buster" hours, and the event rates in force. Listens on its own and asks
    /// for the bonus time whenever a world is entered.
    /// </summary>
    public static class RanEventClient
    {
        /// <summary>A bonus time runs on the server (whatever the character's level).</summary>
        public static bool BonusOn { get; private set; }
        public static bool BusterRunning { get; private set; }
        public static float BonusExpGain { get; private set; } = 1f;
        public static float BonusItemGain { get; private set; } = 1f;
        public static int BonusRemainSeconds { get; private set; }
        /// <summary>When the remaining seconds were stamped (realtime since startup).</summary>
        public static float BonusStampedAt { get; private set; }
        public static int BonusMinLevel { get; private set; }
        public static int BonusMaxLevel { get; private set; }

        /// <summary>The event rates in force (1 = none).</summary>
        public static float RateExp { get; private set; } = 1f;
        public static float RateItem { get; private set; } = 1f;
        public static float RateMoney { get; private set; } = 1f;

        /// <summary>The bonus runs and the character is in its level band (a max of 0 means no band).</summary>
        public static bool BonusActive
        {
            get
            {
                if (!BonusOn) return false;
                if (BonusMaxLevel <= 0) return true;
                int lv = GameSession.Level;
                return lv >= BonusMinLevel && lv <= BonusMaxLevel;
            }
        }

        public static event Action Changed;

        private static PacketHandler hooked;

        public static void EnsureListening()
        {
            PacketHandler h = PacketHandler.Instance;
            if (h == null || ReferenceEquals(h, hooked)) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = h;
            h.OnPacketReceived += OnPacket;
        }

        public static void SendBonusTimeReq()
        {
            RanWire.Send(NetMsgType.NET_MSG_BONUS_TIME_REQ, Array.Empty<byte>());
        }

        private static void OnPacket(uint msgType, byte[] payload) { Handle(msgType, payload); }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_BONUS_TIME_INFO: OnBonus(p); return true;
                case NetMsgType.NET_MSG_EVENT_RATE_INFO: OnRates(p); return true;
                default: return false;
            }
        }

        /// <summary>[on u8][buster u8][exp f32][item f32][remain secs i32][min level i32][max level i32].</summary>
        private static void OnBonus(byte[] p)
        {
            if (p == null || p.Length < 22) return;
            bool wasBuster = BusterRunning;
            BonusOn = p[0] != 0;
            BusterRunning = p[1] != 0;
            BonusExpGain = BitConverter.ToSingle(p, 2);
            BonusItemGain = BitConverter.ToSingle(p, 6);
            BonusRemainSeconds = BitConverter.ToInt32(p, 10);
            BonusMinLevel = BitConverter.ToInt32(p, 14);
            BonusMaxLevel = BitConverter.ToInt32(p, 18);
            BonusStampedAt = Time.realtimeSinceStartup;
            if (BusterRunning && !wasBuster && BonusActive)
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(
                    Tr.F("Buster! EXP x{0:0.#} ดรอป x{1:0.#}", BonusExpGain, BonusItemGain));
            Changed?.Invoke();
        }

        /// <summary>[exp f32][item f32][money f32].</summary>
        private static void OnRates(byte[] p)
        {
            if (p == null || p.Length < 12) return;
            RateExp = BitConverter.ToSingle(p, 0);
            RateItem = BitConverter.ToSingle(p, 4);
            RateMoney = BitConverter.ToSingle(p, 8);
            Changed?.Invoke();
        }
    }
}
