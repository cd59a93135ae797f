/*
 * Mirrors the local character's mount, fuel and boost state, and the ride state of other
 * characters, from server messages, and sends the matching requests. Incoming payloads enter
 * through Handle, which picks a parser by message type. Each parser reads its fields in order with
 * the bounds-checked Read helpers and drops the whole message if any read runs short. Parsed
 * values overwrite the static properties, then Changed and, where relevant, a feedback event are
 * raised. Outgoing bodies are built with Writer or raw byte arrays and passed to Send. Other
 * riders live in a dictionary keyed by character number, while SetRemote routes the local
 * character's own entry into the local properties instead.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client state of the rideable mount (bike / board / car), driven by the
    /// NET_MSG_VEHICLE_* / NET_MSG_BIKE_BOOST_* protocol:
    /// activation, fuel/battery, the per-character boost (speed) skill, and the learn-card.
    /// </summary>
    public static class RanVehicleClient
    {
        /// <summary>
        /// Vehicle type codes stored in Type; TypeBoard is both the initial value and the one Reset
        /// restores, and IsBoard compares against it.
        /// </summary>
        public const int TypeBoard = 0;
        public const int TypeBike = 1;
        public const int TypeCar = 2;
        public const int TypeRearCar = 3;

        /// <summary>
        /// Riding codes; the shown code assigns only RideDriver or RideOff itself, but HandleInfo
        /// copies the server's byte as-is, and IsRiding is true for any nonzero value.
        /// </summary>
        public const int RideOff = 0;
        public const int RideDriver = 1;
        public const int RidePassenger = 2;

        /// <summary>
        /// Boost states held in BoostState; only BoostUsing produces the speed factor, and
        /// BoostDelay selects the 20-second countdown in HandleBoostFb.
        /// </summary>
        public const int BoostOff = 0;
        public const int BoostUsing = 1;
        public const int BoostDelay = 2;

        // NET_MSG_VEHICLE_SET_FB result codes.
        public const int SetFbFail = 0;
        public const int SetFbOk = 1;
        public const int SetFbNotEnoughOil = 2;
        public const int SetFbMapFail = 3;
        public const int SetFbNoItem = 4;
        /// <summary>
        /// Besides SetFbOk, only SetFbReset makes HandleActiveFb apply the requested ride state;
        /// every other code leaves Riding untouched.
        /// </summary>
        public const int SetFbReset = 5;
        public const int SetFbBattling = 6;

        // NET_MSG_VEHICLE_BATTERY_FB result codes.
        public const int BatteryFbOk = 0;
        /// <summary>
        /// Unlike the other reply sets, success here is 0 (BatteryFbOk), and HandleBatteryFb
        /// updates Full only for that code.
        /// </summary>
        public const int BatteryFbFail = 1;
        public const int BatteryFbInvalidBattery = 2;
        public const int BatteryFbInvalidItem = 3;
        public const int BatteryFbDbOk = 4;
        public const int BatteryFbDbFail = 5;
        public const int BatteryFbDifferent = 6;

        // NET_MSG_BIKE_BOOST_LEARN_FB result codes.
        public const int LearnFbFail = 0;
        /// <summary>
        /// LearnFbOk is the only learn reply that sets HasBooster.
        /// </summary>
        public const int LearnFbOk = 1;
        public const int LearnFbNoItem = 2;
        public const int LearnFbBadItem = 3;
        public const int LearnFbBadClass = 4;
        public const int LearnFbCoolTime = 5;

        // NET_MSG_BIKE_BOOST_FB result codes.
        public const int UseFbFail = 0;
        /// <summary>
        /// Only UseFbOk makes HandleBoostFb adopt the state byte; every other code only raises
        /// BoostFb.
        /// </summary>
        public const int UseFbOk = 1;
        public const int UseFbNoItem = 2;
        public const int UseFbNoBike = 3;
        public const int UseFbNoDriver = 4;
        public const int UseFbNotBoosterId = 5;
        public const int UseFbDelay = 6;
        public const int UseFbUsing = 7;

        /// <summary>Movement speed multiplier while boosted.</summary>
        public const float BoostSpeed = 1.5f;
        public const int UseFbNotFull = 8;
        /// <summary>
        /// Fuel threshold for IsNotEnoughFull: with Full 9 it is true, with Full 10 it is false.
        /// </summary>
        public const int MinFull = 10;

        /// <summary>
        /// Absolute Time.unscaledTime at which the current boost countdown ends; BoostRemain
        /// subtracts the current time and clamps at 0.
        /// </summary>
        private static float boostRemainAt;
        /// <summary>
        /// Character number that the local state belongs to; OnWorldAttached compares it with
        /// GameSession.ChaNum to decide whether to Reset.
        /// </summary>
        private static int ownerChaNum;

        /// <summary>
        /// Set from NET_MSG_VEHICLE_INFO; HasVehicle treats 0 as having no vehicle.
        /// </summary>
        public static int VehicleDbNum { get; private set; }
        public static int Type { get; private set; } = TypeBoard;
        public static int Full { get; private set; }
        /// <summary>
        /// The fallback of 1000 applies when an info message carries a zero or negative maximum.
        /// </summary>
        public static int MaxFull { get; private set; } = 1000;
        public static bool HasBooster { get; private set; }
        public static int CardMid { get; private set; }
        public static int CardSid { get; private set; }
        public static int Riding { get; private set; }
        public static int BoostState { get; private set; } = BoostOff;
        /// <summary>
        /// Example: boostRemainAt 106 at unscaledTime 100 gives 6, and any time past 106 gives 0.
        /// </summary>
        public static float BoostRemain => Mathf.Max(0f, boostRemainAt - Time.unscaledTime);
        public static bool HasVehicle => VehicleDbNum != 0;
        public static bool IsRiding => Riding != RideOff;
        public static bool IsBoard => Type == TypeBoard;
        public static bool IsNotEnoughFull => Full < MinFull;
        /// <summary>
        /// What the local player is mounted on right now.
        /// </summary>
        public static int VehMid { get; private set; }
        /// <summary>
        /// Written by HandleInfo (copied from the card ids) and by SetRemote for the local
        /// character; HandleBatteryFb matches battery replies against these ids.
        /// </summary>
        public static int VehSid { get; private set; }

        /// <summary>
        /// Riding with BoostUsing gives 1.5; BoostDelay, BoostOff or not riding gives 1.
        /// </summary>
        public static float BoostFactor => IsRiding && BoostState == BoostUsing ? BoostSpeed : 1f;

        /// <summary>
        /// Per-item movement multiplier; 1 until set.
        /// </summary>
        public static float ItemMoveRate { get; private set; } = 1f;

        /// <summary>
        /// The total movement speed multiplier — item rate × boost.
        /// </summary>
        public static float SpeedMultiplier => ItemMoveRate * BoostFactor;

        /// <summary>
        /// Carries no payload; listeners re-read the properties after nearly every update,
        /// including Reset.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Arguments are the requested on/off state and the SetFb result code, raised before
        /// Changed.
        /// </summary>
        public static event Action<bool, int> ActiveFb;
        /// <summary>(result, total, item main id, item sub id).</summary>
        public static event Action<int, int, int, int> BatteryFb;
        /// <summary>(fb, state) — fb is -1 for the learn-card reply.</summary>
        public static event Action<int, int> BoostFb;
        /// <summary>
        /// Raised with the character number whenever SetRemote stores or removes a remote entry.
        /// </summary>
        public static event Action<int> RemoteChanged;
        /// <summary>
        /// Raised only when a reply moves the local character from not riding to riding.
        /// </summary>
        public static event Action Mounted;
        /// <summary>
        /// Raised from HandleActiveBrd when another character goes from not riding to riding.
        /// </summary>
        public static event Action<int> RemoteMounted;

        /// <summary>
        /// Snapshot of one other character's ride state; the default has Riding false and zero ids.
        /// </summary>
        public struct RemoteRide
        {
            public bool Riding;
            public int Type;
            public int VehMid;
            public int VehSid;
        }

        /// <summary>
        /// Keyed by character number; SetRemote returns before writing for the local character, so
        /// its own entry never lands here.
        /// </summary>
        private static readonly Dictionary<int, RemoteRide> remotes = new Dictionary<int, RemoteRide>();

        /// <summary>Last known ride state per character.</summary>
        public static RemoteRide RemoteOf(int chaNum)
        {
            // Unknown characters yield a default RemoteRide, which reads the same as not riding
            // with no vehicle.
            return remotes.TryGetValue(chaNum, out var ride) ? ride : default;
        }

        /// <summary>
        /// Single writer for remote ride state — initial list and live verbs land here. For our own
        /// character it drives the local flag (and the multiplier), so a mount-up is echoed back.
        /// </summary>
        public static void SetRemote(int chaNum, int vehMid, int vehSid, bool riding, int type)
        {
            // The local character updates the local fields and raises only Changed, not
            // RemoteChanged; any true riding becomes RideDriver.
            if (chaNum == GameSession.ChaNum)
            {
                VehMid = vehMid;
                VehSid = vehSid;
                Riding = riding ? RideDriver : RideOff;
                Type = type;
                Changed?.Invoke();
                return;
            }

            // A character with no vehicle id that is not riding is removed rather than stored,
            // while a dismount that still carries a vehicle id is kept with Riding false.
            if (vehMid == 0 && !riding) remotes.Remove(chaNum);
            else remotes[chaNum] = new RemoteRide { Riding = riding, Type = type, VehMid = vehMid, VehSid = vehSid };
            RemoteChanged?.Invoke(chaNum);
        }

        /// <summary>
        /// Removes the entry without raising RemoteChanged.
        /// </summary>
        public static void ForgetRemote(int chaNum) { remotes.Remove(chaNum); }

        public static void OnWorldAttached()
        {
            // Local state is reset only when the character differs, so reattaching with the same
            // character keeps vehicle, fuel and boost; the remote roster is cleared either way.
            if (ownerChaNum != GameSession.ChaNum) { Reset(); ownerChaNum = GameSession.ChaNum; }
            remotes.Clear();
        }

        public static void Reset()
        {
            // Restores every property to its initial default, clears the roster, then raises
            // Changed once; ownerChaNum is left as it is.
            VehicleDbNum = 0;
            Type = TypeBoard;
            Full = 0;
            MaxFull = 1000;
            HasBooster = false;
            CardSid = CardMid = 0;
            Riding = RideOff;
            BoostState = BoostOff;
            boostRemainAt = 0f;
            VehSid = VehMid = 0;
            ItemMoveRate = 1f;
            remotes.Clear();
            Changed?.Invoke();
        }

        public static void SetItemMoveRate(float rate)
        {
            // Zero, negative or NaN rates fall back to 1, so SetItemMoveRate(0) behaves like
            // SetItemMoveRate(1).
            if (rate <= 0f || float.IsNaN(rate)) rate = 1f;
            // Skips the event when the rate is effectively unchanged, so repeated calls with the
            // same value do not re-notify.
            if (Mathf.Approximately(rate, ItemMoveRate)) return;
            ItemMoveRate = rate;
            Changed?.Invoke();
        }

        /// <returns>true when the message type belongs to this subsystem.</returns>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns true for each listed type even when its parser drops a short payload;
            // NET_MSG_BIKE_BOOST_BRD is claimed without reading its payload.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_VEHICLE_INFO:
                    HandleInfo(payload);
                    return true;
                case NetMsgType.NET_MSG_VEHICLE_ACTIVE_FB:
                    HandleActiveFb(payload);
                    return true;
                case NetMsgType.NET_MSG_VEHICLE_ACTIVE_BRD:
                    HandleActiveBrd(payload);
                    return true;
                case NetMsgType.NET_MSG_VEHICLE_BATTERY:
                    HandleBattery(payload);
                    return true;
                case NetMsgType.NET_MSG_VEHICLE_GIVE_BATTERY_FB:
                    HandleBatteryFb(payload);
                    return true;
                case NetMsgType.NET_MSG_BIKE_BOOST_LEARN_FB:
                    HandleBoostLearnFb(payload);
                    return true;
                case NetMsgType.NET_MSG_BIKE_BOOST_FB:
                    HandleBoostFb(payload);
                    return true;
                case NetMsgType.NET_MSG_BIKE_BOOST_BRD:
                    return true;
                default:
                    return false;
            }
        }

        private static void HandleInfo(byte[] p)
        {
            // Fields in order are 4+4+1+4+4+1+4+4+1+1+4 bytes, so at least 32 bytes are needed;
            // anything shorter leaves every property unchanged.
            int at = 0;
            if (!ReadInt(p, ref at, out int vehMid) || !ReadInt(p, ref at, out int chaNum)
                || !ReadByte(p, ref at, out byte type) || !ReadInt(p, ref at, out int full)
                || !ReadInt(p, ref at, out int maxFull) || !ReadByte(p, ref at, out byte hasBooster)
                || !ReadInt(p, ref at, out int cardMid) || !ReadInt(p, ref at, out int cardSid)
                || !ReadByte(p, ref at, out byte riding) || !ReadByte(p, ref at, out byte boost)
                || !ReadFloat(p, ref at, out float boostSec))
                return;

            VehicleDbNum = vehMid;
            Type = type;
            Full = full;
            // Example: maxFull 0 or -5 becomes 1000, while 800 is kept.
            MaxFull = maxFull > 0 ? maxFull : 1000;
            HasBooster = hasBooster != 0;
            CardMid = cardMid; CardSid = cardSid;
            VehMid = cardMid; VehSid = cardSid;

            Riding = riding;
            BoostState = boost;
            // Turns the server's remaining seconds into an end time: boostSec 4.5 at unscaledTime
            // 200 gives 204.5.
            boostRemainAt = Time.unscaledTime + boostSec;
            Changed?.Invoke();
        }

        private static void HandleActiveFb(byte[] p)
        {
            // Byte 0 is the requested state (nonzero means mount) and byte 1 is the SetFb result.
            if (p == null || p.Length < 2) return;
            bool to = p[0] != 0;
            int result = p[1];
            // Captured before the update so that Mounted fires only on the transition into riding.
            bool wasRiding = IsRiding;

            if (result == SetFbOk)
            {
                // State follows the server's reply.
                Riding = to ? RideDriver : RideOff;
                // Dismounting clears the boost so BoostFactor and BoostRemain do not carry over to
                // the next ride.
                if (!to) { BoostState = BoostOff; boostRemainAt = 0f; }
            }
            else if (result == SetFbReset)
            {
                // A reset applies the requested ride state but keeps the current boost state.
                Riding = to ? RideDriver : RideOff;
            }

            ActiveFb?.Invoke(to, result);
            Changed?.Invoke();
            if (!wasRiding && IsRiding) Mounted?.Invoke();
        }

        /// <summary>
        /// Roster-wide ride state (NET_MSG_VEHICLE_ACTIVE_BRD) —
        /// a remote player mounting/dismounting, or this character's own verb echoed back.
        /// </summary>
        private static void HandleActiveBrd(byte[] p)
        {
            // Layout is int character number, byte riding, byte type, int vehicle main id and int
            // vehicle sub id, 14 bytes in total.
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum) || !ReadByte(p, ref at, out byte riding)
                || !ReadByte(p, ref at, out byte type) || !ReadInt(p, ref at, out int vehMid)
                || !ReadInt(p, ref at, out int vehSid))
                return;

            // Read before SetRemote overwrites the entry; an unknown remote counts as not riding.
            bool wasRiding = chaNum == GameSession.ChaNum ? IsRiding : RemoteOf(chaNum).Riding;
            SetRemote(chaNum, vehMid, vehSid, riding != 0, type);

            // The local character's echo never raises RemoteMounted; its Mounted event comes only
            // from HandleActiveFb.
            if (riding != 0 && !wasRiding && chaNum != GameSession.ChaNum)
                RemoteMounted?.Invoke(chaNum);
        }

        private static void HandleBattery(byte[] p)
        {
            // The first four bytes become the new Full; any further bytes are not read.
            if (p == null || p.Length < 4) return;
            Full = BitConverter.ToInt32(p, 0);
            Changed?.Invoke();
        }

        private static void HandleBatteryFb(byte[] p)
        {
            int at = 0;
            // Layout is byte result, int total, int item main id and int item sub id, 13 bytes in
            // total.
            if (!ReadByte(p, ref at, out byte result) || !ReadInt(p, ref at, out int total)
                || !ReadInt(p, ref at, out int itemMain) || !ReadInt(p, ref at, out int itemSub))
                return;

            // Full changes only when the battery went to the vehicle currently recorded in
            // VehMid/VehSid, but the event fires for every result.
            if (result == BatteryFbOk && VehMid == itemMain && VehSid == itemSub) Full = total;
            BatteryFb?.Invoke(result, total, itemMain, itemSub);
            Changed?.Invoke();
        }

        private static void HandleBoostLearnFb(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            if (p[0] == LearnFbOk) HasBooster = true;
            // Passing -1 as fb lets BoostFb listeners tell a learn reply, whose second value is a
            // LearnFb code, from a use reply.
            BoostFb?.Invoke(-1, p[0]);
            Changed?.Invoke();
        }

        private static void HandleBoostFb(byte[] p)
        {
            // Byte 0 is the UseFb code and byte 1 is the new boost state.
            if (p == null || p.Length < 2) return;
            int fb = p[0];
            int state = p[1];

            if (fb == UseFbOk)
            {
                // Countdown lengths are fixed here rather than read from the payload: at
                // unscaledTime 50, BoostUsing gives an end of 56, BoostDelay gives 70, and any
                // other state leaves 0 remaining.
                BoostState = state;
                // Using = 6s countdown; Delay = 20s countdown.
                boostRemainAt = state == RanVehicleClient.BoostUsing ? Time.unscaledTime + 6f
                                : state == RanVehicleClient.BoostDelay ? Time.unscaledTime + 20f
                                : Time.unscaledTime;
            }

            BoostFb?.Invoke(fb, state);
            Changed?.Invoke();
        }

        /// <summary>NET_MSG_VEHICLE_ACTIVE_REQ — one byte.</summary>
        public static void SendActive(bool active)
        {
            Send(NetMsgType.NET_MSG_VEHICLE_ACTIVE_REQ, new[] { (byte)(active ? 1 : 0) });
        }

        public static void ToggleRide()
        {
            // Requests the opposite of the current state; Riding itself changes only when the
            // reply or broadcast arrives.
            SendActive(!IsRiding);
        }

        /// <summary>NET_MSG_VEHICLE_GIVE_BATTERY — fuel the vehicle with a battery. vehicleGuid 0 = current one.</summary>
        public static void GiveBattery(long batteryGuid, long vehicleGuid = 0)
        {
            // The body is two 8-byte longs, 16 bytes in total.
            var w = new Writer().Long(batteryGuid).Long(vehicleGuid);
            Send(NetMsgType.NET_MSG_VEHICLE_GIVE_BATTERY, w.ToArray());
        }

        /// <summary>NET_MSG_BIKE_BOOST_LEARN — learn the boost from a card.</summary>
        public static void LearnBoost(long cardGuid)
        {
            Send(NetMsgType.NET_MSG_BIKE_BOOST_LEARN, new Writer().Long(cardGuid).ToArray());
        }

        /// <summary>NET_MSG_BIKE_BOOST_USE — body is empty.</summary>
        public static void UseBoost()
        {
            Send(NetMsgType.NET_MSG_BIKE_BOOST_USE, Array.Empty<byte>());
        }

        /// <summary>Dismounts when riding.</summary>
        public static void DismountForSkill()
        {
            // Sends nothing when not riding.
            if (IsRiding) SendActive(false);
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // Without a network manager the message is dropped and nothing is reported.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        public static string SetFbText(int fb)
        {
            // Any code not listed, including SetFbFail, maps to the generic failure key.
            string key = fb switch
            {
                SetFbOk => "VEHICLE_SET_FB_OK",
                SetFbNotEnoughOil => "VEHICLE_SET_FB_NOTENOUGH_OIL",
                SetFbMapFail => "VEHICLE_SET_FB_MAP_FAIL",
                SetFbNoItem => "VEHICLE_SET_FB_NO_ITEM",
                SetFbReset => "VEHICLE_SET_FB_RESET",
                SetFbBattling => "VEHICLE_SET_FB_BATTLING",
                _ => "VEHICLE_SET_FB_FAIL"
            };
            return RanGameText.Get(key);
        }

        /// <summary>Compose a little-endian payload.</summary>
        internal sealed class Writer
        {
            /// <summary>
            /// Each method appends its bytes and returns the same Writer, so calls chain: new
            /// Writer().Long(a).Long(b) yields 16 bytes.
            /// </summary>
            private readonly List<byte> bytes = new List<byte>(32);

            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Short(short v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Float(float v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                // Null is written as an empty string; the 2-byte length prefix caps the text at
                // 65535 encoded bytes, and "abc" gives a prefix of 3 followed by three bytes, 5 in
                // total.
                byte[] b = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
                if (b.Length > ushort.MaxValue) Array.Resize(ref b, ushort.MaxValue);
                bytes.AddRange(BitConverter.GetBytes((ushort)b.Length));
                bytes.AddRange(b);
                return this;
            }
            public byte[] ToArray() => bytes.ToArray();
        }

        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // A short buffer returns false with v at 0 and at unchanged, so a chain of reads stops
            // at the first missing field.
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        private static bool ReadFloat(byte[] p, ref int at, out float v)
        {
            v = 0f;
            // Same bounds rule as ReadInt, decoding four bytes as a float.
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToSingle(p, at);
            at += 4;
            return true;
        }

        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            // Needs one remaining byte; on failure at is left unchanged.
            if (p == null || at + 1 > p.Length) return false;
            v = p[at];
            at += 1;
            return true;
        }
    }
}
