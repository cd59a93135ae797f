/*
 * Tracks Country War state from server messages and sends join, certify and exit requests. Handle
 * maps NetMsgType ids to private parsers, which fill static fields (country rows, the machine,
 * accelerator slots, timers) and raise Changed; event and result messages also raise Noticed and
 * Resulted. Tick counts the battle and channel timers down between state messages. NearbyObjective
 * reads the parsed machine and accelerators to pick what the player can certify. OnWorldAttached,
 * or a state message whose first byte is zero, resets the battle state to idle.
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
    /// Country War client state machine: countries capture a machine and accelerators for
    /// points, first to the target point limit wins. Sends join / certify / exit requests
    /// and handles the joined, state, event, certify feedback and result messages.
    /// </summary>
    public static class RanCtiClient
    {
        // ── NET_MSG_CTI_* ──
        /// <summary>Interaction range around the machine and the accelerators.</summary>
        public const float InteractRange = 15f;

        /// <summary>
        /// Per-country scoreboard row; Players comes from a separate tail after all the rows.
        /// </summary>
        public struct CountryRow
        {
            public int Id;
            public string Name;
            public int Points;
            public int Certifies;
            public int Players;
        }

        /// <summary>
        /// OwnerCountry and Locked decide whether NearbyObjective offers the machine.
        /// </summary>
        public struct MachineState
        {
            public int OwnerCountry;
            public byte PointCount;
            public byte MaxPointCount;
            public bool AddPoint;
            public bool Locked;
            public float X, Z;
        }

        public struct AcceleratorState
        {
            public bool Active;
            public float X, Z;
        }

        public struct ResultRow
        {
            public int Id;
            public string Name;
            public int Points;
            public int Rank;
            public int Machines;
            public int Certifies;
        }

        public static event Action Changed;
        public static event Action<string> Noticed;
        /// <summary>
        /// Arguments are the victory flag, the title string and the parsed ranking rows.
        /// </summary>
        public static event Action<bool, string, List<ResultRow>> Resulted;

        public static bool InBattle { get; private set; }
        public static int MyCountry { get; private set; }
        public static string MyCountryName { get; private set; } = string.Empty;
        public static byte Phase { get; private set; }          // 0 idle / 1 battle / 2 result
        public static float SecondsLeft { get; private set; }
        /// <summary>
        /// Stays at 5000 until a state message supplies the target; OnWorldAttached does not reset
        /// it.
        /// </summary>
        public static int TargetPoint { get; private set; } = 5000;
        public static float ChannelSecondsLeft { get; private set; }
        public static bool Channelling => ChannelSecondsLeft > 0f;

        public static readonly List<CountryRow> Countries = new List<CountryRow>();
        /// <summary>
        /// A public struct field, so the parser assigns its members in place.
        /// </summary>
        public static MachineState Machine;
        // One slot per accelerator, sized from the state message.
        public static AcceleratorState[] Accelerators = Array.Empty<AcceleratorState>();

        /// <summary>
        /// Resets the battle state to idle but keeps TargetPoint.
        /// </summary>
        public static void OnWorldAttached()
        {
            InBattle = false;
            MyCountry = 0;
            MyCountryName = string.Empty;
            Phase = 0;
            SecondsLeft = 0f;
            ChannelSecondsLeft = 0f;
            Countries.Clear();
            Machine = default;
            Accelerators = Array.Empty<AcceleratorState>();
        }

        /// <summary>Counts the battle and channel timers down locally.</summary>
        public static void Tick(float dt)
        {
            // Clamped at zero so the timers never go negative; Channelling turns false once the
            // channel timer reaches 0.
            if (SecondsLeft > 0f) SecondsLeft = Mathf.Max(0f, SecondsLeft - dt);
            if (ChannelSecondsLeft > 0f) ChannelSecondsLeft = Mathf.Max(0f, ChannelSecondsLeft - dt);
        }

        public static void RequestJoin()
        {
            if (NetworkManager.Instance == null) return;
            // Sends an empty body under id 9870, and the notice is shown before any reply arrives.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9870u, Array.Empty<byte>()));
            RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังเข้าสงครามชิงเกาะ..."));
        }

        public static void RequestCertify(int index)
        {
            if (NetworkManager.Instance == null) return;
            // The body is the 4-byte objective index from NearbyObjective: 0 for the machine, 100
            // + i for accelerator i.
            byte[] components = BitConverter.GetBytes(index);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9874u, components));
        }

        public static void RequestExit()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9877u, Array.Empty<byte>()));
        }

        public static int NearbyObjective(Vector3 playerPos)
        {
            // Only while we're in the battle AND it's still running (phase 1).
            if (!InBattle || Phase != 1) return -1;
            // Squared distances in the x/z plane avoid a square root. 15 becomes 225, so dx 9, dz
            // 12 (81 + 144 = 225) is just in range.
            const float range = InteractRange * InteractRange;
            float dx = Machine.X - playerPos.x;
            float dz = Machine.Z - playerPos.z;
            // The machine qualifies only when it is unlocked and not owned by my country. It is
            // checked first, so it wins when an accelerator is also near.
            if (dx * dx + dz * dz <= range && !Machine.Locked && Machine.OwnerCountry != MyCountry)
                return 0;

            for (int i = 0; i < Accelerators.Length; i++)
            {
                // Inactive accelerators are skipped, and the first active one in range wins; there
                // is no ownership check.
                if (!Accelerators[i].Active) continue;
                dx = Accelerators[i].X - playerPos.x;
                dz = Accelerators[i].Z - playerPos.z;
                if (dx * dx + dz * dz <= range) return 100 + i;
            }

            return -1;
        }

        // ── packet handlers ──
        private static void OnJoined(byte[] p)
        {
            // Layout: country id int, length-prefixed name, then an optional seconds-left int. If
            // the name is cut short, ReadStr returns empty and moves to the end, so the seconds
            // are skipped.
            if (p.Length < 4) return;
            int o = 0;
            MyCountry = BitConverter.ToInt32(p, o); o += 4;
            MyCountryName = ReadStr(p, o, out o);
            if (o + 4 <= p.Length) SecondsLeft = BitConverter.ToInt32(p, o);
            InBattle = true;
            Phase = 1;
            RanBattleLobbyWindow.NotifyCtiJoined();
            Changed?.Invoke();
        }

        private static void OnState(byte[] p)
        {
            if (p.Length < 1) return;
            // A zero first byte means no active battle, and all state is reset to idle.
            if (p[0] == 0) { OnWorldAttached(); Changed?.Invoke(); return; }
            // These 10 bytes are flag, phase, seconds and target. Each later section is read only
            // if its bytes are present, and an early return keeps what was parsed without raising
            // Changed.
            if (p.Length < 10) return;
            int o = 1;
            Phase = p[o++];
            SecondsLeft = BitConverter.ToInt32(p, o); o += 4;
            TargetPoint = BitConverter.ToInt32(p, o); o += 4;
            // The machine block is 16 bytes: owner int, point count, max count, add flag, lock
            // flag, then x and z floats.
            if (o + 16 > p.Length) return;
            Machine.OwnerCountry = BitConverter.ToInt32(p, o); o += 4;
            Machine.PointCount = p[o++];
            Machine.MaxPointCount = p[o++];
            Machine.AddPoint = p[o++] != 0;
            Machine.Locked = p[o++] != 0;
            Machine.X = BitConverter.ToSingle(p, o); o += 4;
            Machine.Z = BitConverter.ToSingle(p, o); o += 4;
            if (o + 1 > p.Length) return;
            int accelCount = p[o++];
            // Reallocate when the accelerator count differs from the last state.
            if (Accelerators.Length != accelCount) Accelerators = new AcceleratorState[accelCount];
            // Slots left unread when the data runs short keep their earlier values, or defaults in
            // a new array.
            for (int i = 0; i < accelCount && o + 9 <= p.Length; i++)
            {
                Accelerators[i].Active = p[o++] != 0;
                Accelerators[i].X = BitConverter.ToSingle(p, o); o += 4;
                Accelerators[i].Z = BitConverter.ToSingle(p, o); o += 4;
            }
            // country rows (id, name, points, certifies), then an optional players tail
            Countries.Clear();
            // Countries was cleared just above, so a payload ending after the accelerators leaves
            // it empty. Each row is id, length-prefixed name, points and certifies; a truncated
            // row is dropped and ends the loop.
            if (o + 1 <= p.Length)
            {
                int count = p[o++];
                for (int i = 0; i < count && o < p.Length; i++)
                {
                    var row = new CountryRow();
                    if (o + 4 > p.Length) break;
                    row.Id = BitConverter.ToInt32(p, o); o += 4;
                    row.Name = ReadStr(p, o, out o);
                    if (o + 8 > p.Length) break;
                    row.Points = BitConverter.ToInt32(p, o); o += 4;
                    row.Certifies = BitConverter.ToInt32(p, o); o += 4;
                    Countries.Add(row);
                }
            }
            if (o + 1 <= p.Length)
            {
                int pc = p[o++];
                // Player counts match rows by position, and counts beyond the parsed rows are
                // ignored. Rows are structs, so each one is copied, changed and written back.
                for (int i = 0; i < pc && i < Countries.Count && o + 4 <= p.Length; i++)
                {
                    var row = Countries[i];
                    row.Players = BitConverter.ToInt32(p, o); o += 4;
                    Countries[i] = row;
                }
            }
            // Any state message that gets this far marks the player as in battle.
            InBattle = true;
            Changed?.Invoke();
        }

        private static void OnEvent(byte[] p)
        {
            // The payload is one length-prefixed string passed through Tr.Server; a null or empty
            // result shows nothing.
            string message = Tr.Server(ReadStr(p, 0, out _));
            if (string.IsNullOrEmpty(message)) return;
            RanHudMobile.Instance?.ShowNotice(message);
            RanHudMobile.Instance?.AddChatLine(message);
            Noticed?.Invoke(message);
        }

        private static void OnCertifyFb(byte[] p)
        {
            if (p.Length < 5) return;
            // A flag byte, then int seconds: a non-zero flag starts the local channel countdown,
            // and zero cancels it.
            ChannelSecondsLeft = p[0] != 0 ? BitConverter.ToInt32(p, 1) : 0f;
            Changed?.Invoke();
        }

        private static void OnResult(byte[] p)
        {
            if (p.Length < 5) return;
            int o = 0;
            bool victory = p[o++] != 0;
            // Bytes 1-4 are skipped; the result never updates MyCountry.
            o += 4; // my country id
            string title = ReadStr(p, o, out o);
            // If the title uses up the rest of the payload, there is no count byte and no result
            // is raised.
            if (o >= p.Length) return;
            int count = p[o++];
            var rows = new List<ResultRow>(count);
            for (int i = 0; i < count && o < p.Length; i++)
            {
                var row = new ResultRow();
                if (o + 4 > p.Length) break;
                row.Id = BitConverter.ToInt32(p, o); o += 4;
                row.Name = ReadStr(p, o, out o);
                // Each row needs 16 bytes after the name: points, rank, machines and certifies.
                if (o + 16 > p.Length) break;
                row.Points = BitConverter.ToInt32(p, o); o += 4;
                row.Rank = BitConverter.ToInt32(p, o); o += 4;
                row.Machines = BitConverter.ToInt32(p, o); o += 4;
                row.Certifies = BitConverter.ToInt32(p, o); o += 4;
                rows.Add(row);
            }
            // Phase 2 makes NearbyObjective return -1, and the channel timer is cleared with it.
            Phase = 2;
            ChannelSecondsLeft = 0f;
            Resulted?.Invoke(victory, title, rows);
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads a ushort length and then that many UTF-8 bytes. For example, a length of 3 at
        /// offset 4 returns bytes 6-8 and sets next to 9. A missing length leaves next at offset,
        /// and a length past the end sets next to p.Length, so the callers' later bounds checks
        /// stop parsing.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length) return string.Empty;
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            if (offset + 2 + len > p.Length) { next = p.Length; return string.Empty; }
            return Encoding.UTF8.GetString(p, offset + 2, len);
        }

        /// <summary>
        /// Casts the raw id to NetMsgType; any other id returns false.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CTI_JOINED: OnJoined(payload); return true;
                case NetMsgType.NET_MSG_CTI_STATE: OnState(payload); return true;
                case NetMsgType.NET_MSG_CTI_EVENT: OnEvent(payload); return true;
                case NetMsgType.NET_MSG_CTI_CERTIFY_FB: OnCertifyFb(payload); return true;
                case NetMsgType.NET_MSG_CTI_RESULT: OnResult(payload); return true;
                default: return false;
            }
        }
    }
}
