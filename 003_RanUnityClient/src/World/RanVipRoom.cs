using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// VIP-room clock: the VIP-room pass has a daily time budget that is spent while
    /// standing in the room, and resets daily. The server is authoritative; this mirrors
    /// its status client-side.
    /// </summary>
    public static class RanVipRoom
    {
        /// <summary>Request latest status without moving into or out of protection.</summary>
        public const byte OpStatus = 1;
        public const byte OpEnter = 2;
        public const byte OpLeave = 3;

        /// <summary>VIP-room boss state: 0 = nobody alive, 1 = alive, 2 = killed, 3 = cooling down.</summary>
        public const byte BossNone = 0;
        public const byte BossAlive = 1;
        public const byte BossKilled = 2;
        public const byte BossCooldown = 3;

        /// <summary>Daily budget in seconds, updated from the status packet.</summary>
        public static int LimitSec { get; private set; } = 14400;

        public static bool HasInfo { get; private set; }
        /// <summary>Seconds already spent today, as the server last reported.</summary>
        public static int UsedSecToday { get; private set; }

        /// <summary>
        /// Remaining time of the pass card itself, as the server last reported.
        /// </summary>
        public static int CardLeftSec { get; private set; }
        public static byte BossState { get; private set; } = BossNone;
        /// <summary>Boss cooldown in seconds, as the server last reported.</summary>
        public static int BossCooldownSec { get; private set; }
        /// <summary>Seconds until the next daily budget reset, as the server last reported.</summary>
        public static int ResetInSec { get; private set; }

        /// <summary>
        /// Whether the server reported us in the room and we are still on the map
        /// where that report arrived.
        /// </summary>
        public static bool InRoom => inRoom && GameSession.MapId == mapAtReceipt;

        private static bool inRoom;
        /// <summary>
        /// -1 before any status packet; inRoom is also false until then.
        /// </summary>
        private static int mapAtReceipt = -1;

        /// <summary>Realtime at which the last status packet arrived.</summary>
        private static float receivedAt;
        /// <summary>
        /// Whole seconds since the last packet, on a clock that timeScale does not affect; 0 before
        /// any packet.
        /// </summary>
        private static int Elapsed => HasInfo ? Mathf.Max(0, (int)(Time.realtimeSinceStartup - receivedAt)) : 0;

        /// <summary>Remaining budget, extrapolated locally between server messages (only ticks while actually in the room).</summary>
        public static int SecondsLeftToday
        {
            get
            {
                // Time in the room is deducted locally only while InRoom. For example, limit
                // 14400, used 3600 and 100 s in the room since the packet give 10700.
                int left = LimitSec - UsedSecToday - (InRoom ? Elapsed : 0);
                return left > 0 ? left : 0;
            }
        }

        /// <summary>Seconds until the next daily reset, ticking locally between packets.</summary>
        public static int ResetInNow => Mathf.Max(0, ResetInSec - Elapsed);
        /// <summary>
        /// These two count down whether or not we are in the room.
        /// </summary>
        public static int BossCooldownNow => Mathf.Max(0, BossCooldownSec - Elapsed);

        public static event Action Changed;

        // ---- verb senders — body is just {Op, CardGuid} ----

        public static void Send(byte op, long cardGuid)
        {
            if (NetworkManager.Instance == null) return;
            // 9 bytes: the op byte, then the 8-byte card guid.
            var payload = new byte[9];
            payload[0] = op;
            BitConverter.GetBytes(cardGuid).CopyTo(payload, 1);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9758u, payload));
        }

        /// <summary>Ask the server for the latest remaining daily budget without changing protection.</summary>
        public static void RequestStatus() => Send(OpStatus, 0);
        public static void Enter(long cardGuid) => Send(OpEnter, cardGuid);
        public static void Leave() => Send(OpLeave, 0);

        /// <summary>Handles the VIP-room status reply. True if the message belonged to this client.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType != 9759u) return false;
            try
            {
                // int used + int limit + int cardLeft + byte inRoom + byte boss.
                if (payload == null || payload.Length < 14) return true;
                UsedSecToday = BitConverter.ToInt32(payload, 0);
                LimitSec = BitConverter.ToInt32(payload, 4);
                CardLeftSec = BitConverter.ToInt32(payload, 8);
                inRoom = payload[12] != 0;
                // Optional tail: boss cooldown and reset countdown.
                BossState = payload[13];
                // A tail shorter than 18 or 22 bytes reads the missing countdowns as 0.
                BossCooldownSec = payload.Length >= 18 ? BitConverter.ToInt32(payload, 14) : 0;
                ResetInSec = payload.Length >= 22 ? BitConverter.ToInt32(payload, 18) : 0;
                // Anchor to the map we are in right now; leaving it makes InRoom false.
                mapAtReceipt = GameSession.MapId;
                // Restarts Elapsed at 0 so every local countdown is measured from this packet.
                receivedAt = Time.realtimeSinceStartup;
                HasInfo = true;
                Changed?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[viproom] 9759 อ่านไม่ได้: {ex.Message}");
            }
            // Returns true even when parsing throws, so the message is always treated as consumed.
            return true;
        }

        public static bool IsPass(GameSession.OwnedItem it) => RanItemTable.IsVipRoomPassId(it.MainId, it.SubId);

        /// <summary>
        /// Seconds left on this specific pass card, computed from its bornTime + the
        /// item's time limit + periodEx. 0 when the item isn't a pass or has no time limit.
        /// </summary>
        public static long RemainingSeconds(GameSession.OwnedItem it)
        {
            // A missing or non-positive birth time counts as no time left.
            if (!IsPass(it) || it.BornTime <= 0) return 0;
            var item = RanItemTable.Get(it.MainId, it.SubId);
            if (item == null || !item.IsTimeLimit || item.TimeLimitSec <= 0) return 0;
            // For example, born 1000, limit 3600, extension 600 and now 4000 give 1200 s left.
            long remainingSec = it.BornTime + item.TimeLimitSec + it.PeriodEx
                                - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return remainingSec <= 0 ? 0 : remainingSec;
        }

        public static string Clock(int seconds)
        {
            if (seconds < 0) seconds = 0;
            // Hours are neither padded nor wrapped: 3725 gives "1:02:05" and 90000 gives
            // "25:00:00".
            return $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 60:00}";
        }
    }
}
