/*
 * Turns School War server messages into static state that the HUD and windows read, raising
 * Changed after most updates so listeners can redraw. Handle routes each message id to one
 * handler. Each handler length-checks its payload and reads fixed offsets with BitConverter, so a
 * short payload is ignored and leaves the state as it was. OnReady, OnStart, OnStop and OnReward
 * move State to Ready, Start, Stop and Reward, while OnPillarState overwrites State with the
 * server's own byte. Joined and Queued are set by join results and queue updates, and are cleared
 * by Stop and by a Ready whose open flag is zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// School War client state machine.
    ///
    /// Lifecycle: Ready (notice + schedule) -> Start (battle, timer runs) -> Stop (winner
    /// announced, next start time). Joining is user-initiated (MsgJoin); the server answers
    /// with the join result and queue position updates.
    /// </summary>
    public static class RanCtfWarClient
    {
        /// <summary>
        /// InBattleField compares this map id against GameSession.MapId.
        /// </summary>
        public const int WarMapId = 222;

        /// <summary>
        /// Message ids for this protocol; Handle returns true only for the ids listed in its
        /// switch.
        /// </summary>
        public const uint MsgReady = 9900u;
        public const uint MsgJoin = 9901u;
        public const uint MsgJoinResult = 9902u;
        public const uint MsgQueueUpdate = 9903u;
        public const uint MsgStart = 9904u;
        public const uint MsgStop = 9905u;
        public const uint MsgPillarState = 9906u;
        public const uint MsgQuit = 9907u;
        public const uint MsgStatistics = 9908u;
        public const uint MsgReward = 9909u;
        public const uint MsgPositions = 9910u;

        /// <summary>
        /// The numeric order matters: OnPillarState casts the first payload byte straight to this
        /// enum, so 0 is Stop, 1 Ready, 2 Start, 3 Done and 4 Reward.
        /// </summary>
        public enum CtfState { Stop, Ready, Start, Done, Reward }

        /// <summary>
        /// True only while you're actually in the School War battlefield (Start + on the war map).
        /// </summary>
        public static bool InBattleField => State == CtfState.Start && GameSession.MapId == WarMapId;
        public static CtfState State { get; private set; } = CtfState.Stop;
        /// <summary>Timer to the upcoming event start during Ready.</summary>
        public static int ReadyRemainMinutes { get; private set; }
        /// <summary>
        /// Set by both the Ready message (offset 6) and the Stop message (offset 2), whichever
        /// arrived last.
        /// </summary>
        public static long NextStartUnix { get; private set; }
        /// <summary>Rules from the server Ready message (level gate / battle length /
        /// roster cap) — 0 until the first Ready that carries them.</summary>
        public static int ServerLevel { get; set; }
        public static int ServerDurationMin { get; set; }
        /// <summary>Per-school player cap.</summary>
        public static int ServerMaxPerSchool { get; set; }
        /// <summary>
        /// Set only from byte 5 of the Ready message; 0xFF on the wire becomes -1 and any other
        /// byte is kept as a school index.
        /// </summary>
        public static int BlockedSchool { get; private set; } = -1;   // repeat-win guard (-1 none)
        public static long StartUnix { get; private set; }
        public static long StopUnix { get; private set; }
        /// <summary>
        /// True after a join result with result 0, ok set and a position of zero or more. It is
        /// cleared by Stop, by a cancel result and by a Ready whose open flag is zero.
        /// </summary>
        public static bool Joined { get; private set; }
        /// <summary>Queue position: 0 = next in line, -2 = not registered or not yet known.</summary>
        public static int Queued { get; private set; } = -2;
        /// <summary>Result of the last join result message: 0 ok, 1 character not alive,
        /// 2 wrong channel, 3 level too low.</summary>
        public static byte LastJoinResult { get; private set; }
        /// <summary>Battle seconds remaining, synced from the pillar-state ticks.</summary>
        public static int BattleRemainSec { get; private set; }
        /// <summary>
        /// Reset to -1 by Start, then set from byte 0 of the Stop and Reward messages, where 0xFF
        /// maps to -1.
        /// </summary>
        public static int WinnerSchool { get; private set; } = -1;
        /// <summary>
        /// Indexed by school 0-2 and overwritten by every pillar-state message.
        /// </summary>
        public static readonly int[] PlayerCounts = new int[3];

        /// <summary>
        /// Pillars holds this struct by value, so updates go through Pillars[i] in place; a
        /// copied-out element would not change the stored one, though PoolPct is a shared array
        /// either way.
        /// </summary>
        public struct PillarInfo
        {
            public int Owner;            // school 0-2, -1 neutral
            public byte[] PoolPct;       // 0-100 per school
        }
        /// <summary>
        /// Exactly three pillars; OnPillarState rewrites all three in place on each message.
        /// </summary>
        public static readonly PillarInfo[] Pillars =
        {
            new PillarInfo { Owner = -1, PoolPct = new byte[3] },
            new PillarInfo { Owner = -1, PoolPct = new byte[3] },
            new PillarInfo { Owner = -1, PoolPct = new byte[3] },
        };

        /// <summary>
        /// Raised by every handler except OnPositions, which only bumps AllyVersion; handlers that
        /// return early on a short payload do not raise it.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Raised by OnReady only when the open flag byte is zero, right after Changed.
        /// </summary>
        public static event Action ReadyOpened;

        // ── handlers ──
        public static void OnReady(byte[] p)
        {
            // The 14-byte minimum covers the open flag at 0, the minutes int at 1, the
            // blocked-school byte at 5 and the next-start long at 6-13.
            if (p == null || p.Length < 14) return;
            bool open = p[0] != 0;
            State = CtfState.Ready;
            ReadyRemainMinutes = BitConverter.ToInt32(p, 1);
            BlockedSchool = p[5] == 0xFF ? -1 : p[5];
            NextStartUnix = BitConverter.ToInt64(p, 6);
            // Optional rules tail at offset 14: level gate / battle length / per-school cap.
            if (p.Length >= 26)
            {
                // The rules tail occupies offsets 14-25; a Ready message of 14 to 25 bytes keeps
                // the rule values from the previous one.
                ServerLevel = BitConverter.ToInt32(p, 14);
                ServerDurationMin = BitConverter.ToInt32(p, 18);
                ServerMaxPerSchool = BitConverter.ToInt32(p, 22);
            }
            Changed?.Invoke();
            // A zero open flag drops the registration (Queued back to -2) and raises ReadyOpened;
            // a non-zero flag leaves Joined and Queued as they were.
            if (!open) { Queued = -2; Joined = false; ReadyOpened?.Invoke(); }
        }

        public static void OnJoinResult(byte[] p)
        {
            // Layout: ok byte, position int at 1, result code at 5, and for result 3 the required
            // level as an int at 6.
            if (p == null || p.Length < 6) return;
            bool ok = p[0] != 0;
            int pos = BitConverter.ToInt32(p, 1);
            byte result = p[5];
            // Join state changes only when the result is 0: ok with a non-negative position
            // registers, and not ok unregisters. A negative position or a non-zero result leaves
            // Joined and Queued alone, but LastJoinResult is still recorded.
            if (result == 0 && ok && pos >= 0) { Joined = true; Queued = pos; }
            else if (result == 0 && !ok) { Joined = false; Queued = -2; }
            LastJoinResult = result;
            string note = null;
            // For result 0 the notice is the cancel text, the called-next text (position 0) or the
            // queue text; ok with a negative position shows nothing. For example, ok=1, pos=4,
            // result=0 gives the queue text with 4. Result 3 with at least 10 bytes shows the
            // level from the payload, and every other case goes through JoinReason.
            if (result == 0)
                note = !ok ? Tr.T("ยกเลิกการสมัคร School War แล้ว")
                    : pos == 0 ? Tr.T("สมัคร School War แล้ว - รอเรียกเข้าสนาม")
                    : pos > 0 ? Tr.F("สมัคร School War แล้ว - อยู่ในคิวลำดับที่ {0}", pos) : (string)null;
            else if (result == 3 && p.Length >= 10)
                note = Tr.F("สมัคร School War ไม่ได้: เลเวลไม่ถึง ต้อง Lv.{0} ขึ้นไป", BitConverter.ToInt32(p, 6));
            else
                note = Tr.F("สมัคร School War ไม่ได้: {0}", JoinReason(result));
            if (note != null) RanHudMobile.Instance?.ShowNotice(note);
            Changed?.Invoke();
        }
        /// <summary>
        /// Turns non-zero join codes into localized text, and any code outside 1-7 shows as its raw
        /// number. Code 3 reaches this method only when the payload is too short to carry the
        /// level.
        /// </summary>
        private static string JoinReason(byte result)
        {
            switch (result)
            {
                case 1: return Tr.T("ตัวละครไม่พร้อม (ตายอยู่ตอนเรียกเข้าสนาม)");
                case 2: return Tr.T("ต้องอยู่ชาแนลที่จัดศึก");
                case 3: return Tr.T("เลเวลของตัวละครน้อยเกินไป");
                case 4: return Tr.T("ไม่สามารถสมัครขณะอยู่ในดันเจี้ยน");
                case 5: return Tr.T("ยังไม่เปิดรับสมัคร");
                case 6: return Tr.T("สถาบันของคุณชนะติดต่อกัน - รอบนี้สมัครไม่ได้");
                case 7: return Tr.Pick("ตรวจพบว่าเป็นผู้เล่นคนเดียวกับตัวที่ลงศึกรอบนี้แล้ว (1 คนลงได้ 1 ตัว)",
                    "You already have a character in this war (one character per player)");
                default: return Tr.F("รหัส {0}", result);
            }
        }

        public static void OnQueueUpdate(byte[] p)
        {
            // The whole payload is one int; it replaces the queue position and leaves Joined
            // untouched.
            if (p == null || p.Length < 4) return;
            Queued = BitConverter.ToInt32(p, 0);
            Changed?.Invoke();
        }

        public static void OnStart(byte[] p)
        {
            // Two longs: the start time at 0 and the stop time at 8.
            if (p == null || p.Length < 16) return;
            State = CtfState.Start;
            StartUnix = BitConverter.ToInt64(p, 0);
            StopUnix = BitConverter.ToInt64(p, 8);
            // Start clears the previous round's statistics rows and winner; StatisticsVersion is
            // not bumped here.
            Statistics.Clear();
            WinnerSchool = -1;
            Changed?.Invoke();
        }

        public static void OnStop(byte[] p)
        {
            if (p == null || p.Length < 10) return;
            // Stop also drops the join registration, so the next round starts unregistered. Byte 1
            // is not read, and the next start time is at offset 2.
            State = CtfState.Stop;
            WinnerSchool = p[0] == 0xFF ? -1 : p[0];
            NextStartUnix = BitConverter.ToInt64(p, 2);
            Joined = false;
            Queued = -2;
            Changed?.Invoke();
        }

        /// <summary>
        /// Pillar positions, taken from the optional tail of the pillar-state message:
        /// used for the in-battle minimap markers.
        /// </summary>
        public static bool HasPillarPositions { get; private set; }
        /// <summary>
        /// Filled only when the pillar-state tail is present. HasPillarPositions stays true after
        /// the first tail, so later messages without one keep the last positions.
        /// </summary>
        public static readonly Vector2[] PillarPositions = new Vector2[3];

        /// <summary>
        /// Server→client pillar state: state, seconds left, per-school player counts,
        /// then per pillar { owner school (0xFF none), 3 school pool % }, and optionally
        /// the pillar positions. Drives the HUD pillar bars + battle timer.
        /// </summary>
        public static void OnPillarState(byte[] p)
        {
            // 29 bytes = state (1) + seconds left (4) + three player counts (12) + three 4-byte
            // pillar records (12).
            if (p == null || p.Length < 29) return;
            // Unlike the other handlers, State comes straight from the server here, so a byte
            // outside 0-4 yields an unnamed enum value.
            State = (CtfState)p[0];
            BattleRemainSec = BitConverter.ToInt32(p, 1);
            for (int i = 0; i < 3; i++) PlayerCounts[i] = BitConverter.ToInt32(p, 5 + i * 4);
            // Pillar records start after 1 + 4 + 12 = 17 bytes.
            int off = 17;
            for (int i = 0; i < 3; i++)
            {
                // Each pillar record is an owner byte (0xFF -> -1) followed by three pool
                // percentages, so off ends at 29.
                Pillars[i].Owner = p[off] == 0xFF ? -1 : p[off];
                off++;
                for (int k = 0; k < 3; k++) Pillars[i].PoolPct[k] = p[off++];
            }
            // optional tail: pillar positions
            if (p.Length >= off + 24)
            {
                // The tail is 24 bytes of three (x, y) float pairs; for example, a 53-byte payload
                // has positions at offsets 29, 37 and 45.
                for (int i = 0; i < 3; i++)
                {
                    PillarPositions[i] = new Vector2(BitConverter.ToSingle(p, off), BitConverter.ToSingle(p, off + 4));
                    off += 8;
                }
                HasPillarPositions = true;
            }
            Changed?.Invoke();
        }

        // ── reward + statistics ──
        public sealed class StatRow
        {
            public string Name = "";
            public byte School, ClassIndex;
            public bool IsClub;
            public long Damage, Heal;
            public int Kills, Deaths;
        }

        public sealed class RewardInfo
        {
            /// <summary>
            /// InWar and the fields below keep their defaults when the reward payload is shorter
            /// than 20 bytes.
            /// </summary>
            public bool InWar;
            public int ItemMid, ItemSid, ItemCount;
            public byte Given;
            public int Contribution;
            public readonly System.Collections.Generic.List<(int Mid, int Sid)> Buffs = new System.Collections.Generic.List<(int Mid, int Sid)>();
            /// <summary>Time.time at which the exit countdown ends (0 when not sent).</summary>
            public float ExitAtTime;
        }

        /// <summary>
        /// Each reward message replaces this with a new instance rather than changing it, so an old
        /// reference keeps the old values.
        /// </summary>
        public static RewardInfo MyReward { get; private set; } = new RewardInfo();
        /// <summary>
        /// Cleared by OnStart and rebuilt by each statistics message.
        /// </summary>
        public static readonly List<StatRow> Statistics = new List<StatRow>();
        /// <summary>Bumped on every list push so the window can reset its scroll.</summary>
        public static int StatisticsVersion { get; private set; }
        /// <summary>
        /// Rebuilt on each positions message.
        /// </summary>
        public static readonly List<Vector2> AllyPositions = new List<Vector2>();
        public static int AllyVersion { get; private set; }

        public static void OnPositions(byte[] p)
        {
            // The version bump and clear happen before the length check, so a null or short
            // payload still empties the list.
            AllyVersion++;
            AllyPositions.Clear();
            if (p == null || p.Length < 4) return;
            int n = BitConverter.ToInt32(p, 0);
            // The count is at 0, followed by 8-byte x/y float pairs. The loop stops at the count
            // or when fewer than 8 bytes remain, so a count larger than the data yields only the
            // pairs present. Changed is not raised; listeners watch AllyVersion.
            for (int off = 4, i = 0; i < n && off + 8 <= p.Length; off += 8, i++)
                AllyPositions.Add(new Vector2(BitConverter.ToSingle(p, off), BitConverter.ToSingle(p, off + 4)));
        }

        public static void OnReward(byte[] p)
        {
            // A 1-byte payload still sets the Reward state and the winner, and installs an empty
            // RewardInfo.
            if (p == null || p.Length < 1) return;
            State = CtfState.Reward;
            WinnerSchool = p[0] == 0xFF ? -1 : p[0];
            var info = new RewardInfo();
            // The fixed part is 1 winner + 1 in-war + 12 item ints + 1 given + 4 contribution + 1
            // buff count = 20 bytes.
            if (p.Length >= 20)
            {
                int o = 1;
                info.InWar = p[o++] != 0;
                info.ItemMid = BitConverter.ToInt32(p, o); o += 4;
                info.ItemSid = BitConverter.ToInt32(p, o); o += 4;
                info.ItemCount = BitConverter.ToInt32(p, o); o += 4;
                info.Given = p[o++];
                info.Contribution = BitConverter.ToInt32(p, o); o += 4;
                int n = p[o++];
                // Each buff is 8 bytes (two ints). An optional int of seconds after the buffs
                // becomes an absolute Time.time deadline: 30 received at Time.time 100 gives
                // ExitAtTime 130.
                for (int i = 0; i < n && o + 8 <= p.Length; i++, o += 8)
                    info.Buffs.Add((BitConverter.ToInt32(p, o), BitConverter.ToInt32(p, o + 4)));
                // optional tail: seconds until the exit countdown ends
                if (o + 4 <= p.Length) info.ExitAtTime = Time.time + BitConverter.ToInt32(p, o);
            }
            MyReward = info;
            Changed?.Invoke();
        }

        public static void OnStatistics(byte[] p)
        {
            // The version increments before any parsing, so the window resets even for an empty
            // list, and a null or short payload still raises Changed.
            StatisticsVersion++;
            Statistics.Clear();
            if (p == null || p.Length < 4) { Changed?.Invoke(); return; }
            int n = BitConverter.ToInt32(p, 0);
            int off = 4;
            // Each row is school, class, club flag, a ushort name length, the UTF-8 name, damage
            // and heal longs, then kills and deaths ints: 29 bytes plus the name. This guard
            // checks only the 5-byte header.
            for (int i = 0; i < n && off + 3 + 2 <= p.Length; i++)
            {
                var row = new StatRow { School = p[off], ClassIndex = p[off + 1], IsClub = p[off + 2] != 0 };
                off += 3;
                int nameLen = BitConverter.ToUInt16(p, off); off += 2;
                // A truncated row stops parsing, and the rows already added are kept.
                if (off + nameLen + 8 + 8 + 4 + 4 > p.Length) break;
                row.Name = Encoding.UTF8.GetString(p, off, nameLen); off += nameLen;
                row.Damage = BitConverter.ToInt64(p, off); off += 8;
                row.Heal = BitConverter.ToInt64(p, off); off += 8;
                row.Kills = BitConverter.ToInt32(p, off); off += 4;
                row.Deaths = BitConverter.ToInt32(p, off); off += 4;
                Statistics.Add(row);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns true once a handler has run, even if that handler ignored a short payload, and
        /// false for any other id.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch (msgType)
            {
                case MsgReady: OnReady(payload); return true;
                case MsgJoinResult: OnJoinResult(payload); return true;
                case MsgQueueUpdate: OnQueueUpdate(payload); return true;
                case MsgStart: OnStart(payload); return true;
                case MsgStop: OnStop(payload); return true;
                case MsgPillarState: OnPillarState(payload); return true;
                case MsgStatistics: OnStatistics(payload); return true;
                case MsgReward: OnReward(payload); return true;
                case MsgPositions: OnPositions(payload); return true;
                default: return false;
            }
        }

        /// <summary>
        /// School index 0-2 maps to a localized name; anything else, including -1, gives a dash.
        /// </summary>
        public static string SchoolNameOf(int sch) => sch == 0 ? Tr.T("เซนต์การ์เดียน") : sch == 1 ? Tr.T("ฮันบุล") : sch == 2 ? Tr.T("ฟีนิกซ์") : "-";
        /// <summary>
        /// Uses the same index scheme; unknown schools get grey.
        /// </summary>
        public static Color SchoolColorOf(int sch) => sch == 0 ? new Color(1f, 0.45f, 0.4f) : sch == 1 ? new Color(0.45f, 0.7f, 1f) : sch == 2 ? new Color(1f, 0.8f, 0.35f) : new Color(0.7f, 0.7f, 0.7f);
    }
}
