/*
 * Holds the daily login snapshot from the server and sends state and claim requests. Send builds a
 * body whose first byte is the op, adds the day as an int for claims, and sends it as message
 * 9706. Handle parses the 9707 snapshot into static properties and Milestones and raises Changed,
 * and passes 9708 claim results on through ClaimResult. Countdowns are aged locally from the
 * moment the last snapshot arrived. RequestState stamps requestedAt so WaitingSeconds can report
 * how long a reply has taken.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Daily Login Event client: requests the per-character progress and milestone
    /// configuration, claims milestone rewards and reports claim results.
    /// </summary>
    public static class RanDailyLoginClient
    {
        /// <summary>
        /// Op byte placed at body[0] of each request.
        /// </summary>
        public const byte OpState = 1;
        public const byte OpClaim = 2;

        /// <summary>
        /// Per-milestone State values as read from the snapshot.
        /// </summary>
        public const byte StateNotReached = 0;
        public const byte StateClaimable = 1;
        public const byte StateClaimed = 2;
        public const byte StateOrder = 3;

        /// <summary>
        /// Result codes delivered as the byte argument of ClaimResult.
        /// </summary>
        public const byte ResultOk = 0;
        public const byte ResultNotReached = 1;
        public const byte ResultAlready = 2;
        public const byte ResultOrder = 3;
        public const byte ResultDisabled = 4;
        public const byte ResultError = 5;
        public const byte ResultNotHere = 6;
        public const byte ResultUnknown = 7;
        public const byte ResultBusy = 8;

        public sealed class Milestone
        {
            public int Day;
            public byte State;
            public RewardItem[] Items = Array.Empty<RewardItem>();
        }

        public struct RewardItem { public int Mid, Sid, Count; }

        // Flags
        public static bool HasInfo { get; private set; }
        public static bool Enabled { get; private set; }
        public static bool LevelOk { get; private set; }
        public static bool TodayCounted { get; private set; }
        public static bool ClaimHere { get; private set; }
        public static bool Loaded { get; private set; }

        public static int MinLevel { get; private set; } = 270; // replaced by the server's value
        public static int TodaySec { get; private set; }
        public static int NeedSec { get; private set; } = 3600;
        public static int Days { get; private set; }
        public static int MaxDays { get; private set; } = 30;

        public static int Cycle { get; private set; } = 1;
        public static int ResetInSec { get; private set; }
        public static Milestone[] Milestones { get; private set; } = Array.Empty<Milestone>();

        // Time of the last snapshot, so countdowns can be aged locally.
        private static float receivedAt;
        /// <summary>
        /// Starting at -999 makes WaitingSeconds at least 999 before any request.
        /// </summary>
        private static float requestedAt = -999f;
        /// <summary>
        /// Whole seconds since the last snapshot, 0 before any snapshot. For example, received at
        /// 100.0 and now 165.7 gives 65, so ResetInNow turns 120 into 55.
        /// </summary>
        public static int Age { get { return HasInfo ? Mathf.Max(0, (int)(Time.realtimeSinceStartup - receivedAt)) : 0; } }
        public static int ResetInNow { get { return Mathf.Max(0, ResetInSec - Age); } }
        public static float WaitingSeconds { get { return Time.realtimeSinceStartup - requestedAt; } }

        public static event Action Changed;
        public static event Action<int, byte> ClaimResult;

        private static void Send(byte op, int day)
        {
            var networkManager = NetworkManager.Instance;
            if (networkManager == null)
            {
                return;
            }

            // The body is 1 byte for a state request and 5 for a claim: the op, then the day int.
            var body = new byte[op == OpClaim ? 5 : 1];
            body[0] = op;
            if (op == OpClaim)
            {
                BitConverter.GetBytes(day).CopyTo(body, 1);
            }
            // Both ops share message id 9706; with no NetworkManager the request is dropped.
            networkManager.SendData(PacketHandler.CreatePacket(9706u, body));
        }

        /// <summary>Asks the server for the current state.</summary>
        public static void RequestState()
        {
            requestedAt = Time.realtimeSinceStartup;
            Send(OpState, 0);
        }

        public static void Claim(int day) { Send(OpClaim, day); }

        public static void Reset()
        {
            // Clears the snapshot flag and milestones; other properties keep their last values
            // until the next snapshot.
            HasInfo = false;
            Milestones = Array.Empty<Milestone>();
        }

        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType == 9707u)
            {
                // The minimum is 31 bytes: two leading bytes and seven ints. A rejected snapshot
                // still returns true.
                if (payload == null || payload.Length < 1 + 2 + 4 * 7)
                {
                    return true;
                }
                // A first byte of 0 makes the whole snapshot ignored.
                if (payload[0] < 1)
                {
                    return true;
                }

                try
                {
                    byte flags = payload[1];
                    int o = 2;
                    int minLevel = BitConverter.ToInt32(payload, o); o += 4;
                    int needSec = BitConverter.ToInt32(payload, o); o += 4;
                    int today = BitConverter.ToInt32(payload, o); o += 4;
                    int days = BitConverter.ToInt32(payload, o); o += 4;
                    int maxDays = BitConverter.ToInt32(payload, o); o += 4;
                    int cycle = BitConverter.ToInt32(payload, o); o += 4;
                    int resetIn = BitConverter.ToInt32(payload, o); o += 4;
                    // The milestone count is one byte, so at most 255. A truncated milestone
                    // aborts the snapshot before any property is assigned, so the previous state
                    // is kept.
                    int count = payload[o++];
                    var list = new Milestone[count];
                    for (int i = 0; i < count; i++)
                    {
                        if (o + 4 + 1 + 1 > payload.Length) { return true; }
                        var m = new Milestone();
                        m.Day = BitConverter.ToInt32(payload, o); o += 4;
                        m.State = payload[o++];
                        int items = payload[o++];
                        // Each reward item is 12 bytes: mid, sid and count ints.
                        if (o + items * 12 > payload.Length) { return true; }
                        m.Items = new RewardItem[items];
                        for (int j = 0; j < items; j++)
                        {
                            var item = new RewardItem();
                            item.Mid = BitConverter.ToInt32(payload, o); o += 4;
                            item.Sid = BitConverter.ToInt32(payload, o); o += 4;
                            item.Count = BitConverter.ToInt32(payload, o); o += 4;
                            m.Items[j] = item;
                        }
                        list[i] = m;
                    }

                    // Properties are written only after the full parse succeeds. Flag bits: 1
                    // enabled, 2 level ok, 4 today counted, 8 claim here, 0x10 loaded.
                    Enabled = (flags & 1) != 0;
                    LevelOk = (flags & 2) != 0;
                    TodayCounted = (flags & 4) != 0;
                    ClaimHere = (flags & 8) != 0;
                    Loaded = (flags & 0x10) != 0;
                    MinLevel = minLevel;
                    // Clamps: NeedSec is at least 60, MaxDays and Cycle at least 1, and counters
                    // and reset time are never negative.
                    NeedSec = Mathf.Max(60, needSec);
                    TodaySec = Mathf.Max(0, today);
                    Days = Mathf.Max(0, days);
                    MaxDays = Mathf.Max(1, maxDays);
                    Cycle = Mathf.Max(1, cycle);
                    ResetInSec = Mathf.Max(0, resetIn);
                    Milestones = list;
                    // Uses unscaled real time, so Age stays correct when Time.timeScale changes.
                    receivedAt = Time.realtimeSinceStartup;
                    HasInfo = true;
                    Changed?.Invoke();
                }
                catch (Exception e)
                {
                    // A parse exception is logged and the message still counts as handled.
                    Debug.LogWarning("[dailylogin] 9707 อ่านไม่ได้: " + e.Message);
                }
                return true;
            }

            if (msgType == 9708u)
            {
                try
                {
                    if (payload != null && payload.Length >= 5)
                    {
                        // Claim result layout: day int at 0 and the result code byte at 4; shorter
                        // payloads raise nothing.
                        ClaimResult?.Invoke(BitConverter.ToInt32(payload, 0), payload[4]);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[dailylogin] 9708 อ่านไม่ได้: " + e.Message);
                }
                return true;
            }

            return false;
        }
    }
}
