// Stand-in for the game server (not the real server): the world area's sight - who is told about whom on a map.
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PlayerSpawn = 9114;
        public const uint PlayerDespawn = 9115;
    }

    /// <summary>
    /// Every character in the world is shown to the others on the same channel and map, and taken
    /// away when it leaves (another map, the lobby, a closed connection). <see cref="SyncSight"/>
    /// compares what each client has been told with who stands on its map now and sends the
    /// difference; it runs after any change of who is where.
    /// </summary>
    public sealed partial class Server
    {
        /// <summary>What one client has been shown: the place it was shown on and the characters.</summary>
        private sealed class Sight
        {
            public int ChaNum, MapId, GateId;
            public ChannelInfo Channel;
            public readonly HashSet<int> Shown = new HashSet<int>();
        }

        private readonly Dictionary<int, Sight> sights = new Dictionary<int, Sight>();

        /// <summary>Another area tells a client what it shows of a character that just came into its sight (Market.cs: an open stall).</summary>
        partial void OnSightShown(Session viewer, Session shown);

        /// <summary>
        /// Sends PLAYER_SPAWN and PLAYER_APPEARANCE (with its costumes) for each character that came
        /// onto a client's map and PLAYER_DESPAWN (int chaNum) for each that left it. A client whose
        /// character entered the world or went through a gate (a new map or gate: its world was
        /// rebuilt and holds nobody) is shown everyone afresh. Call under <see cref="Gate"/>.
        /// </summary>
        private void SyncSight()
        {
            List<Session> inWorld = Sessions.Where(x => x.InWorld != null && x.Channel != null).ToList();
            foreach (int id in sights.Keys.Where(id => !inWorld.Any(x => x.Id == id)).ToList()) sights.Remove(id);
            foreach (Session s in inWorld)
            {
                Character c = s.InWorld;
                if (!sights.TryGetValue(s.Id, out Sight sight) || sight.ChaNum != c.ChaNum || sight.MapId != c.MapId
                    || sight.GateId != c.GateId || sight.Channel != s.Channel)
                {
                    sight = new Sight { ChaNum = c.ChaNum, MapId = c.MapId, GateId = c.GateId, Channel = s.Channel };
                    sights[s.Id] = sight;
                }
                List<Session> near = inWorld.Where(x => x != s && x.Channel == s.Channel && x.InWorld.MapId == c.MapId
                    && x.InWorld.ChaNum != c.ChaNum).ToList();
                foreach (Session x in near)
                    if (sight.Shown.Add(x.InWorld.ChaNum))
                    {
                        s.Send(Msg.PlayerSpawn, WriteSpawn(x.InWorld));
                        s.Send(Msg.PlayerAppearance, Appearance(x.InWorld));
                        OnSightShown(s, x);
                    }
                foreach (int gone in sight.Shown.Where(cha => !near.Any(x => x.InWorld.ChaNum == cha)).ToList())
                {
                    sight.Shown.Remove(gone);
                    s.Send(Msg.PlayerDespawn, new PacketWriter().I32(gone));
                }
            }
        }

        /// <summary>
        /// PLAYER_SPAWN as WorldNet.ParseSpawnLook reads it: int chaNum, class, school, sex, face,
        /// hair, upper mid, lower mid, foot mid, weapon mid, float x, y, z, rotY, int hp, maxHp,
        /// level, int name length + UTF-8 name, int hairColor, upper sid, lower sid, foot sid,
        /// weapon sid; then the club block (int id 0, two empty strs), the vehicle block (int mid,
        /// int sid, byte riding, byte type: none), the stall block (empty str, byte premium), the
        /// head (int mid, sid), the title (empty str), the hand and left hand (int mid, sid each),
        /// five grade bytes, the belt (int mid, sid), the GM byte and the weapon look (0xFFFF:
        /// none). Each slot shows its costume over the gear (ItemActionsAndMall.ShownAt). An empty slot is
        /// mid 0, sid -1, as in the character list.
        /// </summary>
        private static PacketWriter WriteSpawn(Character c)
        {
            (int Mid, int Sid) At(int slot) => ShownAt(c, slot);
            var w = new PacketWriter().I32(c.ChaNum).I32(c.ClassIndex).I32(c.School).I32(c.Sex).I32(c.Face).I32(c.Hair)
                .I32(At(1).Mid).I32(At(2).Mid).I32(At(4).Mid).I32(At(5).Mid)
                .F32(c.X).F32(c.Y).F32(c.Z).F32(0f)
                .I32(c.Hp).I32(c.MaxHp).I32(c.Level)
                .Str32(c.Name)
                .I32(c.HairColor).I32(At(1).Sid).I32(At(2).Sid).I32(At(4).Sid).I32(At(5).Sid);
            w.I32(0).Str(string.Empty).Str(string.Empty);
            w.I32(0).I32(0).U8(0).U8(0);
            w.Str(string.Empty).U8(0);
            w.I32(At(0).Mid).I32(At(0).Sid);
            w.Str(string.Empty);
            w.I32(At(3).Mid).I32(At(3).Sid).I32(At(6).Mid).I32(At(6).Sid);
            w.Bytes(new byte[5]);
            w.I32(At(14).Mid).I32(At(14).Sid);
            w.U8(0);
            Item look = WeaponLookOf(c);
            w.I32(look?.Mid ?? 0xFFFF).I32(look?.Sid ?? 0xFFFF);
            return w;
        }

        partial void OnWorld2SessionClosed(Session session)
        {
            // The closed session is already out of Sessions, so the others lose sight of it here.
            sights.Remove(session.Id);
            SyncSight();
        }
    }
}
