// Stand-in for the game server (not the real server): the talk NPCs - a guide and a merchant on either side of the school gates of the start map, never attackable.
using System.Linq;

namespace GameServer
{
    /// <summary>
    /// The NPCs Play.cs's talk pages speak for. They come with GM_MOB_GEN as crows carrying the
    /// NPC flag (bit 1 of the record's flags, WorldNet's MobFlagNpc) and are named by CROW_NAMES
    /// with the NPC kind (3). Their gaea ids are outside the numbers MobFor knows, so attacks and
    /// skills on them find no mob; their parity tells Play.cs's TalkNpcOf which of the two they are.
    /// </summary>
    public sealed partial class Server
    {
        private const int MobFlagNpc = 1;
        private const byte CrowKindNpc = 3;
        /// <summary>Play.cs's number of the guide (the merchant is 2).</summary>
        private const int NpcGuide = 1;

        public const int GuideCrowId = 11, MerchantCrowId = 12;
        /// <summary>The guide (odd) and the merchant (even): Play.cs's TalkNpcOf reads the parity.</summary>
        public const int GuideGaeaId = 901, MerchantGaeaId = 902;

        /// <summary>
        /// How far beyond the outer school gates the two stand: clear of the ring of mobs around
        /// any school's spawn (a crow's body is about 40 wide), so a tap on either finds it alone.
        /// </summary>
        private const float NpcBeyondGates = 150f;

        /// <summary>The crow of a talk NPC, by Play.cs's number (1 guide, 2 merchant).</summary>
        private static int NpcCrowOf(int npc) => npc == NpcGuide ? GuideCrowId : MerchantCrowId;

        /// <summary>The name CROW_NAMES gives a talk NPC, by Play.cs's number (1 guide, 2 merchant).</summary>
        private static string NpcNameOf(int npc) => npc == NpcGuide ? "ครูแนะแนว" : "พ่อค้า";

        /// <summary>
        /// On the start map, GM_MOB_GEN with the guide to the left of the row of school gates and
        /// the merchant to the right of it, then their CROW_NAMES.
        /// </summary>
        private void SendNpcsAround(Session s, Character c)
        {
            if (c.MapId != StartMapId) return;
            float[] left = SchoolGateSpawn(0), right = SchoolGateSpawn(2);
            var w = new PacketWriter().I32(2);
            foreach (var (gaeaId, crowId, x, at) in new[]
            {
                (GuideGaeaId, GuideCrowId, left[0] - NpcBeyondGates, left),
                (MerchantGaeaId, MerchantCrowId, right[0] + NpcBeyondGates, right),
            })
            {
                w.I32(gaeaId).I32(crowId).I32(1)
                 .F32(x).F32(at[1]).F32(at[2])
                 .F32(180f)
                 .I32(100).I32(100)
                 .F32(1f)
                 .I32(MobFlagNpc);
            }
            s.Send(Msg.GmMobGen, w);

            var names = new PacketWriter().I32(2);
            foreach (var (crowId, name) in new[] { (GuideCrowId, NpcNameOf(NpcGuide)), (MerchantCrowId, NpcNameOf(2)) })
            {
                names.I32(crowId).U8(CrowKindNpc).Str(name);
            }
            s.Send(Msg.CrowNames, names);
        }

        private float[] SchoolGateSpawn(int school)
        {
            GateInfo gate = Gates().FirstOrDefault(g => g.MapId == StartMapId && g.GateId == school);
            return gate != null ? gate.Spawn : new[] { -60f + 60f * school, 0f, 0f };
        }
    }
}
