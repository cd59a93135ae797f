// Stand-in for the game server (not the real server): the quest steps beyond talks - mobs killed, quest items that mobs drop picked up, a place reached and a level reached - counted as the player plays.
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint QuestMobKill = 9158;
        public const uint QuestObjDone = 9159;
        public const uint QuestQItemPickup = 9160;
    }

    public sealed partial class Server
    {
        private const int BitQItem = 2, BitReach = 4, BitLevel = 8, BitMobAll = 16;

        /// <summary>The parts a quest's step asks for, as progress bits.</summary>
        private static int StepNeeds(QuestDef q) =>
            (q.TalkNpc != 0 ? BitTalk : 0) | (q.KillNum > 0 ? BitMobAll : 0) | (q.QItemNum > 0 ? BitQItem : 0)
            | (q.ReachMap != 0 ? BitReach : 0) | (q.Level > 0 ? BitLevel : 0);

        /// <summary>
        /// One part of a running quest's step got done: its bit, and the completable bit once
        /// every part is, then QUEST_OBJ_DONE (int id, int step, byte bits) and the NPC marks.
        /// </summary>
        private void QuestPartDone(Session s, QuestProg p, QuestDef q, int bit)
        {
            p.Bits |= bit;
            if ((p.Bits & StepNeeds(q)) == StepNeeds(q)) p.Bits |= BitCompletable;
            Store.Save();
            s.Send(Msg.QuestObjDone, new PacketWriter().I32(p.Id).I32(p.Step).U8((byte)p.Bits));
            SendMarkers(s, s.InWorld);
        }

        /// <summary>The running quests of the character with their table rows.</summary>
        private static (QuestProg p, QuestDef q)[] RunningQuests(Character c) =>
            c.Quests.Select(p => (p, q: QuestDefs.FirstOrDefault(d => d.Id == p.Id))).Where(x => x.q != null).ToArray();

        /// <summary>
        /// A mob the character killed (World's HitMob): QUEST_MOB_KILL (int id, int kills, byte all
        /// killed) for each running quest that asks for its crow, and a quest item on the ground
        /// for each that wants one the crow drops.
        /// </summary>
        private void QuestMobKilled(Session s, Mob mob)
        {
            foreach (var (p, q) in RunningQuests(s.InWorld))
            {
                if (q.KillCrow == mob.CrowId && (p.Bits & BitMobAll) == 0)
                {
                    p.Kills++;
                    bool all = p.Kills >= q.KillNum;
                    s.Send(Msg.QuestMobKill, new PacketWriter().I32(p.Id).I32(p.Kills).Bool(all));
                    if (all) QuestPartDone(s, p, q, BitMobAll);
                    else Store.Save();
                }
                if (q.QItemCrow == mob.CrowId && (p.Bits & BitQItem) == 0) DropItem(s, mob.MapId, mob.X, mob.Y, mob.Z, q.QItemMid, q.QItemSid, 1);
            }
        }

        /// <summary>
        /// PICKUP_ITEM of a quest item a running quest wants (World's OnPickup): it goes to the
        /// quest, not the bag - ITEM_DROP_GONE to the map, PICKUP_ITEM_ACK, QUEST_QITEM_PICKUP (int
        /// id, int mid, int sid, int count held) and the item part done at the count asked.
        /// </summary>
        private bool QuestItemPickedUp(Session s, int dropNum, Drop drop)
        {
            var (p, q) = RunningQuests(s.InWorld)
                .FirstOrDefault(x => x.q.QItemNum > 0 && x.q.QItemMid == drop.Mid && x.q.QItemSid == drop.Sid && (x.p.Bits & BitQItem) == 0);
            if (p == null) return false;
            p.QItems += drop.Count;
            TakeDrop(s, dropNum, drop);
            s.Send(Msg.QuestQItemPickup, new PacketWriter().I32(p.Id).I32(q.QItemMid).I32(q.QItemSid).I32(p.QItems));
            if (p.QItems >= q.QItemNum) QuestPartDone(s, p, q, BitQItem);
            else Store.Save();
            return true;
        }

        /// <summary>
        /// The place and level parts of the running quests, checked where the character stands
        /// and what level it is: on taking a quest, moving, changing map and gaining EXP.
        /// </summary>
        private void QuestObjectives(Session s)
        {
            Character c = s.InWorld;
            foreach (var (p, q) in RunningQuests(c))
            {
                if (q.ReachMap != 0 && (p.Bits & BitReach) == 0 && c.MapId == q.ReachMap
                    && Dist(c.X, c.Z, q.ReachX, q.ReachZ) <= q.ReachRadius)
                    QuestPartDone(s, p, q, BitReach);
                if (q.Level > 0 && (p.Bits & BitLevel) == 0 && c.Level >= q.Level) QuestPartDone(s, p, q, BitLevel);
            }
        }
    }
}
