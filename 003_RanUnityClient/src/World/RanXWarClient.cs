/*
 * Keeps the client's view of a cross-server war event. Handle sends incoming event packets by type
 * to parsers, which decode the body with the bounds-checked readers at the bottom and overwrite
 * the shared static fields. State packets refresh timing, sides and pillars, stamp the arrival
 * time that InWar depends on, and raise Changed. Stats packets fill the Tab sheet and raise
 * StatsChanged, and result packets set the winner and raise Changed. Roster packets map character
 * numbers to worlds and update nameplate suffixes, which appear only while InWar holds. Join,
 * leave and stats requests go out with empty bodies through NetworkManager.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of the cross-server war event. All event traffic goes over
    /// the game connection.
    /// </summary>
    public static class RanXWarClient
    {
        public const uint MsgJoinReq  = 9911; // C->S
        public const uint MsgRedirect = 9912; // S->C
        public const uint MsgJoinFb   = 9913; // S->C
        public const uint MsgState    = 9914; // S->C
        public const uint MsgLeaveReq = 9915; // C->S
        public const uint MsgStats    = 9916; // S->C (Tab sheet)
        public const uint MsgStatsReq = 9917; // C->S
        public const uint MsgResult   = 9918; // S->C (end screen)
        public const uint MsgRoster   = 9919; // S->C (world names / world tags)

        // ---- State (refreshed on every MSG_XWAR_STATE) ----
        public static XState State { get; private set; }
        /// <summary>
        /// These are Unix-second times from the last state packet. Clock turns one into a mm:ss
        /// countdown.
        /// </summary>
        public static long ReadyUnix;
        public static long StartUnix;
        public static long EndUnix;
        public static int MyWorld;
        /// <summary>
        /// Stays -1 until a state packet supplies a side index.
        /// </summary>
        public static int MySide = -1;
        /// <summary>
        /// There are two fixed slots. OnState writes into them in place, so references to these
        /// Side objects stay valid.
        /// </summary>
        public static readonly Side[] Sides = {new Side(), new Side()};
        public static readonly List<Pillar> Pillars = new List<Pillar>();

        // ---- Tab score / end screen ----
        public static readonly List<StatRow> Stats = new List<StatRow>();
        public static int WinnerWorld = -2; // -2 undecided, -1 draw

        // ---- Who runs where (MSG_XWAR_ROSTER) ----
        // chanum -> world.
        private static readonly Dictionary<int, int> rosterWorld = new Dictionary<int, int>();
        /// <summary>
        /// Maps a world id to its display name from roster packets. Entries are only added or
        /// overwritten, never cleared.
        /// </summary>
        private static readonly Dictionary<int, string> worldNames = new Dictionary<int, string>();

        // The event counts as running while state updates keep arriving.
        private static float lastStateAt = -100f;
        /// <summary>
        /// True for 20 real-time seconds after the last state packet. The initial -100 keeps it
        /// false before any packet arrives, and realtimeSinceStartup ignores time scale.
        /// </summary>
        public static bool InWar
        { get { return Time.realtimeSinceStartup - lastStateAt < 20f; } }

        /// <summary>
        /// Changed fires after state and result packets, and StatsChanged fires only after stats
        /// packets.
        /// </summary>
        public static event Action Changed;
        public static event Action StatsChanged;

        public static void SendJoin()   { Send(MsgJoinReq, Array.Empty<byte>()); }
        public static void SendLeave()  { Send(MsgLeaveReq, Array.Empty<byte>()); }
        public static void RequestStats() { Send(MsgStatsReq, Array.Empty<byte>()); }

        private static void Send(uint type, byte[] body)
        {
            // If no NetworkManager instance exists, the request is dropped without notice.
            if (NetworkManager.Instance == null) return;
            var pkt = PacketHandler.CreatePacket(type, body);
            NetworkManager.Instance.SendData(pkt);
        }

        /// <summary>Returns true if the packet was ours.</summary>
        public static bool Handle(uint type, byte[] p)
        {
            // MsgRedirect is not in this switch and returns false. ParseRedirect decodes that body
            // separately.
            switch (type)
            {
                case MsgJoinFb: OnJoinFb(p); return true;
                case MsgState:  OnState(p); return true;
                case MsgStats:  OnStats(p); return true;
                case MsgResult: OnResult(p); return true;
                case MsgRoster: OnRoster(p); return true;
            }
            return false;
        }

        // ---- the battle-server move ----
        public struct Redirect
        {
            public string Host;
            public int Port;
            public string Name;
            public string EventId;
        }

        /// <summary>
        /// Fields are read in wire order: host string, port int, name string, event id string. A
        /// short body gives empty strings and a zero port instead of throwing.
        /// </summary>
        public static Redirect ParseRedirect(byte[] p)
        {
            int a = 0;
            return new Redirect
            {
                Host = Str(p, ref a),
                Port = Int(p, ref a),
                Name = Str(p, ref a),
                EventId = Str(p, ref a)
            };
        }

        private static void OnJoinFb(byte[] p)
        {
            int a = 0;
            // The result code is read only to move the cursor past it. What is shown depends on
            // the text alone.
            Int(p, ref a); // code
            string msg = Tr.Server(Str(p, ref a));
            // When the translated text is empty, nothing is printed or shown.
            if (msg.Length == 0) return;
            RanChatManager.PrintSystem(msg);
            RanHudMobile.Instance?.ShowNotice(msg);
        }

        private static void OnState(byte[] p)
        {
            int a = 0;
            // The layout is a state byte, three 8-byte times, side and world ints, then a side
            // count byte with 9 bytes per side, then a pillar count byte with 11 bytes per pillar.
            State = (XState)Byte(p, ref a);
            ReadyUnix = Long(p, ref a);
            StartUnix = Long(p, ref a);
            EndUnix = Long(p, ref a);
            MySide = Int(p, ref a);
            MyWorld = Int(p, ref a);
            int sides = Byte(p, ref a);
            for (int i = 0; i < sides && i < Sides.Length; i++)
            {
                Sides[i].World = Int(p, ref a);
                Sides[i].Players = Int(p, ref a);
                Sides[i].Pillars = Byte(p, ref a);
            }
            int n = Byte(p, ref a);
            // The pillar list is rebuilt on every packet, so pillars missing from the packet
            // disappear. Pillar objects held from earlier keep their old values.
            Pillars.Clear();
            for (int i = 0; i < n; i++)
            {
                var pillar = new Pillar();
                int own = Byte(p, ref a);
                // A value of 255 on the wire means no owner and becomes -1, which matches Pillar's
                // default.
                pillar.Owner = own == 255 ? -1 : own;
                pillar.X = Float(p, ref a);
                pillar.Z = Float(p, ref a);
                pillar.HpPct[0] = Byte(p, ref a);
                pillar.HpPct[1] = Byte(p, ref a);
                Pillars.Add(pillar);
            }
            // Any state other than Done clears the previous winner, so a new round starts
            // undecided. In Done, the winner set by OnResult is kept.
            if (State != XState.Done) WinnerWorld = -2;
            // Stamping the arrival time here is what keeps InWar true.
            lastStateAt = Time.realtimeSinceStartup;
            RanXWarHud.Ensure();
            Changed?.Invoke();
        }

        // ---- MSG_XWAR_STATS ----
        private static void OnStats(byte[] p)
        {
            int a = 0;
            // The loop also stops once the cursor reaches the end of the body. If the last row is
            // cut short, it is still added, with zero or empty fields.
            int n = Int(p, ref a);
            Stats.Clear();
            for (int i = 0; i < n && a < p.Length; i++)
            {
                Stats.Add(new StatRow
                {
                    World = Int(p, ref a),
                    School = Byte(p, ref a),
                    Class = Byte(p, ref a),
                    Name = Str(p, ref a),
                    Kills = Int(p, ref a),
                    Deaths = Int(p, ref a),
                    Damage = Long(p, ref a),
                    Heal = Long(p, ref a)
                });
            }
            StatsChanged?.Invoke();
        }

        private static void OnResult(byte[] p)
        {
            int a = 0;
            // Any negative value, including -2, takes the draw text. Zero or above is a world id,
            // named through WorldName.
            WinnerWorld = Int(p, ref a);
            string msg = WinnerWorld < 0
                ? Tr.T("ไฟฟ้าข้ามเซิร์ฟจบแล้ว - เสมอ")
                : Tr.F("ไฟฟ้าข้ามเซิร์ฟจบแล้ว - {0} ชนะ!", WorldName(WinnerWorld));
            RanHudMobile.Instance?.ShowNotice(msg, 8f);
            Changed?.Invoke();
        }

        // ---- MSG_XWAR_ROSTER: chanum->world + world names ----
        private static void OnRoster(byte[] p)
        {
            int a = 0;
            // World names come first, behind a one-byte count. Then comes an int count of
            // character-and-world pairs. Both maps are merged into rather than replaced, so
            // earlier entries stay.
            int nw = Byte(p, ref a);
            for (int i = 0; i < nw; i++)
            {
                int w = Int(p, ref a);
                worldNames[w] = Str(p, ref a);
            }
            int n = Int(p, ref a);
            for (int i = 0; i < n && a < p.Length; i++)
            {
                int chanum = Int(p, ref a);
                rosterWorld[chanum] = Int(p, ref a);
            }
            // Plates that already exist get the new suffix at once. Plates created later get it
            // through DecorateNew.
            RefreshNameplates();
        }

        /// <summary>Realm name for a world; falls back to a numbered label.</summary>
        public static string WorldName(int world)
        {
            string n;
            // A stored empty name also takes the fallback. For example, world 3 with no name gives
            // the numbered label formatted with 3.
            return worldNames.TryGetValue(world, out n) && n.Length > 0
                ? Tr.Server(n)
                : Tr.F("เซิร์ฟ {0}", world);
        }

        /// <summary>
        /// Whether `chaNum` fights on ANOTHER server than ours.
        /// false when not in the event or unknown.
        /// </summary>
        public static bool TryIsEnemy(int chaNum, out bool enemy)
        {
            enemy = false;
            int w;
            // Returns false outside the event, while MyWorld is still 0, or for a character
            // missing from the roster. In those cases enemy stays false.
            if (!InWar || MyWorld == 0 || !rosterWorld.TryGetValue(chaNum, out w)) return false;
            enemy = w != MyWorld;
            return true;
        }

        /// <summary>"@RealmName" when we know where `chaNum` runs, else "".</summary>
        public static string SuffixOf(int chaNum)
        {
            int w;
            return InWar && rosterWorld.TryGetValue(chaNum, out w) ? "@" + WorldName(w) : "";
        }

        /// <summary>
        /// Stamps the server suffix on a newly created nameplate.
        /// </summary>
        public static void DecorateNew(int chaNum, PlayerNameplate plate)
        {
            // Outside the event, the plate is left as it is.
            if (plate != null && InWar) plate.SetServerSuffix(SuffixOf(chaNum));
        }

        private static void RefreshNameplates()
        {
            // Covers every tracked remote player and the local player's plate. Outside the event,
            // SuffixOf passes an empty suffix.
            var rpm = RemotePlayerManager.Instance;
            if (rpm != null)
                foreach (var kv in rpm.All)
                    if (kv.Value != null && kv.Value.Nameplate != null)
                        kv.Value.Nameplate.SetServerSuffix(SuffixOf(kv.Key));
            PlayerNameplate.Local?.SetServerSuffix(SuffixOf(GameSession.ChaNum));
        }

        public static string Clock(long unixTarget)
        {
            // Counts the seconds left, with 0 as the floor. For example, 125 seconds gives 02:05.
            // Minutes are not folded into hours, so 3700 seconds gives 61:40.
            long sec = unixTarget - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (sec < 0) sec = 0;
            return $"{sec / 60:00}:{sec % 60:00}";
        }

        // ---- tiny wire readers ----
        private static int Byte(byte[] p, ref int at) { return at < p.Length ? p[at++] : 0; }

        /// <summary>
        /// Each reader returns 0 instead of throwing on a short body. The numeric readers also move
        /// the cursor to the end, so later reads return 0 too. BitConverter uses the machine's byte
        /// order.
        /// </summary>
        private static int Int(byte[] p, ref int at)
        {
            if (at + 4 > p.Length) { at = p.Length; return 0; }
            int v = BitConverter.ToInt32(p, at);
            at += 4;
            return v;
        }

        private static long Long(byte[] p, ref int at)
        {
            if (at + 8 > p.Length) { at = p.Length; return 0; }
            long v = BitConverter.ToInt64(p, at);
            at += 8;
            return v;
        }

        private static float Float(byte[] p, ref int at)
        {
            if (at + 4 > p.Length) { at = p.Length; return 0; }
            float v = BitConverter.ToSingle(p, at);
            at += 4;
            return v;
        }

        private static string Str(byte[] p, ref int at)
        {
            // A string is a 2-byte length followed by UTF-8 bytes. If the length runs past the
            // body, "" is returned and the cursor sits just after the length prefix.
            if (at + 2 > p.Length) return "";
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            if (n == 0 || at + n > p.Length) return "";
            string s = System.Text.Encoding.UTF8.GetString(p, at, n);
            at += n;
            return s;
        }
        /// <summary>
        /// The numeric values match the first byte of a state packet.
        /// </summary>
        public enum XState : byte { Stop = 0, Ready = 1, Start = 2, Done = 3 }

        public sealed class Side
        {
            public int World;
            public int Players;
            public int Pillars;
        }

        public sealed class Pillar
        {
            public float X, Z;
            public int Owner = -1;
            /// <summary>
            /// Holds one percentage per side index, filled from two bytes in OnState.
            /// </summary>
            public int[] HpPct = {100, 100};
        }

        public sealed class StatRow
        {
            public int World;
            public int School;
            public int Class;
            public int Kills;
            public int Deaths;
            public string Name;
            public long Damage;
            public long Heal;
        }
    }
}
