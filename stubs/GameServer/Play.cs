// Stand-in for the game server (not the real server): skills, quests and NPC talk, bonus events and activities, club death match, last survivor and the cross-server war's sign-up.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PlayerSkills = 9107;
        public const uint SkillsReq = 9118;
        public const uint SkillUpReq = 9142;
        public const uint SkillUpFb = 9143;
        public const uint SkillQuickSet = 9144;
        public const uint NpcTalkOpen = 9148;
        public const uint NpcTalkSelect = 9149;
        public const uint NpcTalkPage = 9150;
        public const uint NpcTalkAction = 9151;
        public const uint QuestStartFb = 9152;
        public const uint QuestProg = 9153;
        public const uint QuestProgDel = 9154;
        public const uint QuestEnd = 9155;
        public const uint QuestSync = 9157;
        public const uint QuestGiveUp = 9161;
        public const uint QuestCompleteReq = 9162;
        public const uint QuestCompleteFb = 9163;
        public const uint NpcQuestMarkers = 9164;
        public const uint EventRateInfo = 9580;
        public const uint BonusTimeInfo = 9581;
        public const uint BonusTimeReq = 9582;
        public const uint ActivitySyncReq = 9620;
        public const uint ActivitySync = 9621;
        public const uint PveInfoReq = 9644;
        public const uint PveInfo = 9645;
        public const uint CdmState = 9950;
        public const uint CdmStateReq = 9951;
        public const uint CdmNotice = 9952;
        public const uint CdmGoReq = 9958;
        public const uint CdmLeaveReq = 9959;
        public const uint LsStateReq = 9920;
        public const uint LsState = 9921;
        public const uint LsRegisterReq = 9922;
        public const uint LsRegisterFb = 9923;
        public const uint LsLeaveReq = 9927;
        public const uint XWarJoinReq = 9911;
        public const uint XWarJoinFb = 9913;
    }

    /// <summary>A running quest of a character and the progress of its current step.</summary>
    public sealed class QuestProg
    {
        public int Id;
        public int Step;
        /// <summary>Step progress bits as the client reads them (1 talk, 2 item, 4 reach, 8 level, 16 all mobs, 32 completable).</summary>
        public int Bits;
        public int Kills;
        /// <summary>The quest items its step asks for that it holds (QuestProgress.cs).</summary>
        public int QItems;
    }

    public sealed class QuestDone
    {
        public int Id;
        public bool Complete;
        public int Count;
    }

    public sealed partial class Character
    {
        public List<QuestProg> Quests = new List<QuestProg>();
        public List<QuestDone> QuestsDone = new List<QuestDone>();
        public bool LsRegistered;
    }

    public sealed partial class Server
    {
        // ------------------------------------------------------------------ skills

        /// <summary>Highest rank of a skill, and the character level each rank needs (rank r: 1 + 4(r-1)).</summary>
        private const int SkillMaxLevel = 9;

        // Skill-up refusals, as the client's learn check numbers them.
        private const int SkillUpOk = 0, SkillUpMax = 1, SkillUpLevel = 2, SkillUpPoints = 3;

        /// <summary>The learnable skills of a class group: the group's three skills (main id = group).</summary>
        private static bool SkillExists(int mid, int sid) => mid >= 0 && mid < 6 && sid >= 0 && sid < 3;

        /// <summary>PLAYER_SKILLS: int n, then (mid, sid, level); int bar count, then (mid, sid).</summary>
        private static void SendSkills(Session s, Character c)
        {
            var w = new PacketWriter().I32(c.Skills.Count);
            foreach (Skill k in c.Skills) w.I32(k.Mid).I32(k.Sid).I32(k.Level);
            w.I32(c.SkillBar.Count);
            foreach (Skill k in c.SkillBar) w.I32(k.Mid).I32(k.Sid);
            s.Send(Msg.PlayerSkills, w);
        }

        [Packet(Msg.SkillsReq)]
        private void OnSkillsReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            SendSkills(s, s.InWorld);
        }

        /// <summary>
        /// SKILL_UP_REQ: int n, then (mid, sid) per rank wanted. Each row costs one skill point and
        /// needs the level of the next rank -> SKILL_UP_FB per row (int mid, sid, new level, int
        /// refusal: 0 done, 1 max, 2 level, 3 points), then the new PLAYER_SKILLS.
        /// </summary>
        [Packet(Msg.SkillUpReq)]
        private void OnSkillUp(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int n = r.I32();
            if (c == null || !r.Ok || n <= 0 || n > 64) return;
            for (int i = 0; i < n; i++)
            {
                int mid = r.I32(), sid = r.I32();
                if (!r.Ok) break;
                int at = c.Skills.FindIndex(k => k.Mid == mid && k.Sid == sid);
                int rank = at >= 0 ? c.Skills[at].Level : 0;
                int refusal = !SkillExists(mid, sid) || rank >= SkillMaxLevel ? SkillUpMax
                    : c.Level < 1 + 4 * rank ? SkillUpLevel
                    : c.SkillPoint < 1 ? SkillUpPoints
                    : SkillUpOk;
                // The answer goes out before the skill list changes, so the client can tell a
                // first learning from a rank-up.
                s.Send(Msg.SkillUpFb, new PacketWriter().I32(mid).I32(sid).I32(rank + (refusal == SkillUpOk ? 1 : 0)).I32(refusal));
                if (refusal != SkillUpOk) continue;
                c.SkillPoint -= 1;
                if (at >= 0) c.Skills[at] = new Skill(mid, sid, rank + 1);
                else c.Skills.Add(new Skill(mid, sid, 1));
            }
            Store.Save();
            SendSkills(s, c);
            SendExp(s, false);
        }

        /// <summary>SKILL_QUICK_SET: int slot, int mid, int sid (-1: empty the slot). The bar grows to the slot; the new PLAYER_SKILLS answers.</summary>
        [Packet(Msg.SkillQuickSet)]
        private void OnSkillQuickSet(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int slot = r.I32(), mid = r.I32(), sid = r.I32();
            if (c == null || !r.Ok || slot < 0 || slot >= 40) return;
            while (c.SkillBar.Count <= slot) c.SkillBar.Add(new Skill(-1, -1, 0));
            c.SkillBar[slot] = mid < 0 ? new Skill(-1, -1, 0) : new Skill(mid, sid, 0);
            // Empty slots at the end are dropped again.
            while (c.SkillBar.Count > 0 && c.SkillBar[c.SkillBar.Count - 1].Mid < 0) c.SkillBar.RemoveAt(c.SkillBar.Count - 1);
            Store.Save();
            SendSkills(s, c);
        }

        // ------------------------------------------------------------------ quests and NPC talk

        private sealed class QuestDef
        {
            public int Id;
            public string Title;
            /// <summary>The NPC (by the order it is talked to: 1 guide, 2 merchant) the quest's single step asks for.</summary>
            public int TalkNpc;
            public int Prerequisite;
            public long Exp;
            public long Money;
            public int SkillPoints;
            /// <summary>The other step kinds (QuestProgress.cs): a crow to kill KillNum times, a quest item its QItemCrow drops, a place, a level.</summary>
            public int KillCrow, KillNum, QItemMid, QItemSid, QItemNum, QItemCrow, ReachMap, Level;
            public float ReachX, ReachZ, ReachRadius;
            /// <summary>The item gift (quests.json's giftItems): GiftNum pieces of one item.</summary>
            public int GiftMid, GiftSid, GiftNum;
        }

        /// <summary>The quests of the client's quest table (Resources/Data/quests.json), by id.</summary>
        private static readonly QuestDef[] QuestDefs =
        {
            new QuestDef { Id = 1, Title = "First Steps", TalkNpc = 1, Exp = 50, Money = 100 },
            new QuestDef { Id = 2, Title = "A Word with the Merchant", TalkNpc = 2, Prerequisite = 1, Exp = 120, Money = 200, SkillPoints = 1 },
            new QuestDef { Id = 3, Title = "Slime Hunt", Prerequisite = 1, KillCrow = 1, KillNum = 3, Exp = 80, Money = 150, GiftMid = 1, GiftSid = 1, GiftNum = 1 },
            new QuestDef { Id = 4, Title = "Slime Goo", Prerequisite = 1, QItemMid = 60, QItemNum = 2, QItemCrow = 1, Exp = 80, Money = 150 },
            new QuestDef { Id = 5, Title = "Out to the Field", Prerequisite = 1, ReachMap = 2, ReachX = 0f, ReachZ = -250f, ReachRadius = 50f, Exp = 60, Money = 100 },
            new QuestDef { Id = 6, Title = "Growing Up", Prerequisite = 1, Level = 2, Exp = 40, Money = 100 },
        };

        private const int BitTalk = 1, BitCompletable = 32;
        private const byte TalkNextPage = 0, TalkBasic = 1, TalkStartQuest = 2, TalkQuestStep = 3, TalkClose = 4;

        /// <summary>
        /// Which of the talk NPCs a gaea id stands for: NPCs are told apart by their gaea id, odd ones
        /// the guide (1), even ones the merchant (2).
        /// </summary>
        private static int TalkNpcOf(int gaeaId) => (gaeaId & 1) != 0 ? 1 : 2;

        private static void WriteProg(PacketWriter w, QuestProg q)
        {
            w.I32(q.Id).I32(q.Step).U8((byte)q.Bits).I32(q.Kills).U8(q.QItems > 0 ? (byte)1 : (byte)0);
            if (q.QItems > 0)
            {
                QuestDef def = QuestDefs.FirstOrDefault(d => d.Id == q.Id);
                w.I32(def.QItemMid).I32(def.QItemSid).I32(q.QItems);
            }
        }

        private void SendQuestSync(Session s, Character c)
        {
            var w = new PacketWriter().U16((ushort)c.Quests.Count);
            foreach (QuestProg q in c.Quests) WriteProg(w, q);
            w.U16((ushort)c.QuestsDone.Count);
            foreach (QuestDone d in c.QuestsDone) w.I32(d.Id).U8(d.Complete ? (byte)1 : (byte)0).I32(d.Count);
            s.Send(Msg.QuestSync, w);
        }

        private static bool CanStart(Character c, QuestDef q) =>
            c.Quests.All(p => p.Id != q.Id)
            && c.QuestsDone.All(d => d.Id != q.Id || !d.Complete)
            && (q.Prerequisite == 0 || c.QuestsDone.Any(d => d.Id == q.Prerequisite && d.Complete));

        /// <summary>
        /// NPC_QUEST_MARKERS for the NPCs the character talks to: 2 over one that finishes a
        /// running quest, 1 over one with a quest to take, keyed by the NPC's crow (Npc.cs).
        /// </summary>
        private void SendMarkers(Session s, Character c)
        {
            var marks = new Dictionary<int, byte>();
            foreach (QuestDef q in QuestDefs)
            {
                QuestProg p = c.Quests.FirstOrDefault(x => x.Id == q.Id);
                if (p != null && q.TalkNpc != 0 && (p.Bits & BitTalk) == 0) marks[q.TalkNpc] = 2;
                else if (p != null && q.TalkNpc == 0 && (p.Bits & BitCompletable) != 0) marks[1] = 2;
                else if (p == null && CanStart(c, q) && !marks.ContainsKey(1)) marks[1] = 1;
            }
            var w = new PacketWriter().U16((ushort)marks.Count);
            foreach (var m in marks) w.I32(NpcCrowOf(m.Key)).U8(m.Value);
            s.Send(Msg.NpcQuestMarkers, w);
        }

        /// <summary>
        /// NPC_TALK_OPEN: int gaeaId -> QUEST_SYNC and NPC_TALK_PAGE (int gaeaId, int crowId, str ntk,
        /// int dlg, int case, str text, byte n, then per answer int talkNid, byte action, int sub,
        /// int globId, str text). Talking to the NPC a running quest asks for does that step.
        /// </summary>
        [Packet(Msg.NpcTalkOpen)]
        private void OnNpcTalkOpen(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int gaeaId = r.I32();
            if (c == null || !r.Ok || gaeaId == 0) return;
            int npc = TalkNpcOf(gaeaId);
            // The talk step of every running quest that asks for this NPC is done now.
            foreach (QuestProg p in c.Quests)
            {
                QuestDef def = QuestDefs.FirstOrDefault(q => q.Id == p.Id);
                if (def == null || def.TalkNpc != npc || (p.Bits & BitTalk) != 0) continue;
                p.Bits |= BitTalk | BitCompletable;
                p.Step = 1;
            }
            Store.Save();
            SendQuestSync(s, c);
            SendMarkers(s, c);

            var answers = new List<(int nid, byte action, int sub, int glob, string text)>();
            foreach (QuestDef q in QuestDefs)
            {
                QuestProg p = c.Quests.FirstOrDefault(x => x.Id == q.Id);
                if (p != null && (p.Bits & BitCompletable) != 0)
                    answers.Add((100 + q.Id, TalkQuestStep, 0, q.Id, "Hand in: " + q.Title));
                else if (p == null && npc == 1 && CanStart(c, q))
                    answers.Add((200 + q.Id, TalkStartQuest, 0, q.Id, "Quest: " + q.Title));
            }
            if (npc == 2)
            {
                answers.Add((1, TalkBasic, 1, 0, "Trade"));
                answers.Add((2, TalkBasic, 0, 0, "Storage"));
                answers.Add((3, TalkBasic, 6, 0, "Bus"));
                answers.Add((4, TalkBasic, 13, 0, "Odd or even"));
                answers.Add((RemodelTalkNid, TalkBasic, -1, 0, "Remodel"));
                answers.Add((HireTalkNid, TalkBasic, TalkActionHire, HireCrowId, "Hire a follower"));
            }
            if (npc == 1)
            {
                answers.Add((ClubMakeTalkNid, TalkBasic, TalkActionClubMake, 0, "Make a club"));
                answers.Add((ClubTaxTalkNid, TalkBasic, TalkActionClubTax, 0, "Club war tax"));
                answers.Add((ClubRankTalkNid, TalkBasic, TalkActionClubRank, 0, "Club rank up"));
                answers.Add((ClubStorageTalkNid, TalkBasic, TalkActionClubStorage, 0, "Club storage"));
            }
            answers.Add((9, TalkClose, 0, 0, "Goodbye"));

            string ntk = npc == 1 ? "npc_guide.ntk" : "npc_merchant.ntk";
            string line = npc == 1 ? "Welcome, student. How can I help you?" : "Fine goods for sale. Take a look.";
            var w = new PacketWriter().I32(gaeaId).I32(NpcCrowOf(npc)).Str(ntk).I32(1).I32(0).Str(line).U8((byte)answers.Count);
            foreach (var a in answers) w.I32(a.nid).U8(a.action).I32(a.sub).I32(a.glob).Str(a.text);
            s.Send(Msg.NpcTalkPage, w);
        }

        /// <summary>
        /// NPC_TALK_SELECT: int gaeaId, int talkNid, int globId. A quest answer starts the quest
        /// (QUEST_START_FB int id, int result, then QUEST_PROG) or hands it in; a basic answer is
        /// confirmed with NPC_TALK_ACTION (int gaeaId, int sub, int result 0).
        /// </summary>
        [Packet(Msg.NpcTalkSelect)]
        private void OnNpcTalkSelect(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int gaeaId = r.I32(), nid = r.I32(), glob = r.I32();
            if (c == null || !r.Ok) return;
            if (nid > 200)
            {
                QuestDef q = QuestDefs.FirstOrDefault(x => x.Id == glob);
                int result = q == null ? 1 : !CanStart(c, q) ? 3 : 0;
                s.Send(Msg.QuestStartFb, new PacketWriter().I32(glob).I32(result));
                if (result != 0) return;
                var p = new QuestProg { Id = q.Id };
                c.Quests.Add(p);
                Store.Save();
                var w = new PacketWriter();
                WriteProg(w, p);
                s.Send(Msg.QuestProg, w);
                SendMarkers(s, c);
                Log(s, $"{c.Name} took quest {q.Id}");
                QuestObjectives(s);
                return;
            }
            if (nid > 100)
            {
                CompleteQuest(s, c, glob);
                return;
            }
            if (nid == RemodelTalkNid) { s.Send(Msg.RemodelOpen, new PacketWriter().I32(gaeaId)); return; }
            if (ClubTalkSelect(s, gaeaId, nid)) return;
            if (nid == HireTalkNid) { s.Send(Msg.NpcTalkAction, new PacketWriter().I32(gaeaId).I32(TalkActionHire).I32(0)); return; }
            if (nid >= 1 && nid <= 4)
            {
                // Bus (3) sends its route list before the action; gamble (4) opens the odd-even table.
                if (nid == 3) SendBusStations(s, gaeaId);
                s.Send(Msg.NpcTalkAction, new PacketWriter().I32(gaeaId).I32(new[] { 0, 1, 0, 6, 13 }[nid]).I32(0));
                return;
            }
            s.Send(Msg.NpcTalkAction, new PacketWriter().I32(gaeaId).I32(-1).I32(0));
        }

        [Packet(Msg.QuestCompleteReq)]
        private void OnQuestComplete(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int id = r.I32();
            if (c == null || !r.Ok) return;
            CompleteQuest(s, c, id);
        }

        /// <summary>
        /// Hands a quest in when its step is done: the rewards (EXP, money, skill points, the item
        /// gift into the bag), then QUEST_END (int id, byte complete, int count) and
        /// QUEST_COMPLETE_FB (int id, int result: 0 done, 4 not finished, 5 no room for the gift).
        /// </summary>
        private void CompleteQuest(Session s, Character c, int id)
        {
            QuestProg p = c.Quests.FirstOrDefault(x => x.Id == id);
            QuestDef q = QuestDefs.FirstOrDefault(x => x.Id == id);
            int refusal = p == null || q == null || (p.Bits & BitCompletable) == 0 ? 4 : q.GiftNum > 0 && FreeCell(c) < 0 ? 5 : 0;
            if (refusal != 0)
            {
                s.Send(Msg.QuestCompleteFb, new PacketWriter().I32(id).I32(refusal));
                return;
            }
            c.Quests.Remove(p);
            QuestDone done = c.QuestsDone.FirstOrDefault(d => d.Id == id);
            if (done == null) c.QuestsDone.Add(done = new QuestDone { Id = id });
            done.Complete = true;
            done.Count++;
            c.Money += q.Money;
            c.SkillPoint += q.SkillPoints;
            if (q.GiftNum > 0 && GiveItem(c, q.GiftMid, q.GiftSid, q.GiftNum)) SendItems(s);
            s.Send(Msg.QuestEnd, new PacketWriter().I32(id).U8(1).I32(done.Count));
            s.Send(Msg.QuestCompleteFb, new PacketWriter().I32(id).I32(0));
            GiveExp(s, q.Exp);
            SendMoney(s, q.Money);
            SendMarkers(s, c);
            Log(s, $"{c.Name} completed quest {id}");
        }

        /// <summary>QUEST_GIVE_UP: int id -> QUEST_PROG_DEL (int id) and QUEST_END (int id, byte 0, int count).</summary>
        [Packet(Msg.QuestGiveUp)]
        private void OnQuestGiveUp(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int id = r.I32();
            if (c == null || !r.Ok) return;
            QuestProg p = c.Quests.FirstOrDefault(x => x.Id == id);
            if (p == null) return;
            c.Quests.Remove(p);
            QuestDone done = c.QuestsDone.FirstOrDefault(d => d.Id == id);
            if (done == null) c.QuestsDone.Add(done = new QuestDone { Id = id });
            done.Count++;
            Store.Save();
            s.Send(Msg.QuestProgDel, new PacketWriter().I32(id));
            s.Send(Msg.QuestEnd, new PacketWriter().I32(id).U8(done.Complete ? (byte)1 : (byte)0).I32(done.Count));
            SendMarkers(s, c);
        }

        // ------------------------------------------------------------------ events

        /// <summary>
        /// The bonus time runs on the half hours of the clock: its first 30 minutes of each hour
        /// for levels 1-200, at double EXP and 1.5 times drops, with the last 10 minutes a buster
        /// (triple EXP).
        /// </summary>
        private static (bool on, bool buster, float exp, float item, int remain) BonusNow(DateTime now)
        {
            int minute = now.Minute, second = now.Second;
            bool on = minute < 30;
            int remain = on ? (30 - minute) * 60 - second : 0;
            bool buster = on && minute >= 20;
            return (on, buster, buster ? 3f : on ? 2f : 1f, on ? 1.5f : 1f, remain);
        }

        /// <summary>
        /// BONUS_TIME_REQ -> BONUS_TIME_INFO (byte on, byte buster, float exp, float item, int
        /// remain secs, int min level, int max level), EVENT_RATE_INFO (float exp, item, money) and
        /// the character's ACTIVITY_SYNC.
        /// </summary>
        [Packet(Msg.BonusTimeReq)]
        private void OnBonusTimeReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            var b = BonusNow(DateTime.Now);
            s.Send(Msg.BonusTimeInfo, new PacketWriter().Bool(b.on).Bool(b.buster).F32(b.exp).F32(b.item).I32(b.remain).I32(1).I32(200));
            s.Send(Msg.EventRateInfo, new PacketWriter().F32(b.exp).F32(b.item).F32(1f));
            SendActivities(s, s.InWorld);
            OnWorldBuilt(s);
            SendWarStates(s);
            // The join answer carries plain item rows: the full records (grades, options) follow once the world listens.
            SendItems(s);
            OnWindowsWorldAttached(s);
            OnSocial3WorldAttached(s);
            SendCombatStats(s);
        }

        [Packet(Msg.ActivitySyncReq)]
        private void OnActivitySyncReq(Session s, PacketReader r)
        {
            if (s.InWorld != null) SendActivities(s, s.InWorld);
        }

        /// <summary>
        /// ACTIVITY_SYNC: ushort n, then int id, int value, int target, byte done, str title. The
        /// activities follow the character: its level, its finished quests, its learned skill ranks.
        /// </summary>
        private static void SendActivities(Session s, Character c)
        {
            var rows = new List<(int id, int value, int target, string title)>
            {
                (1, c.Level, 10, "Reach level 10"),
                (2, c.QuestsDone.Count(d => d.Complete), 2, "Complete 2 quests"),
                (3, c.Skills.Sum(k => k.Level), 10, "Learn 10 skill ranks"),
            };
            var w = new PacketWriter().U16((ushort)rows.Count);
            foreach (var a in rows)
                w.I32(a.id).I32(Math.Min(a.value, a.target)).I32(a.target).Bool(a.value >= a.target).Str(a.title);
            s.Send(Msg.ActivitySync, w);
        }

        /// <summary>PVE_INFO_REQ -> PVE_INFO (byte in run, int stage, int stages): the event dungeon's run going on (Dungeon.cs), if any.</summary>
        [Packet(Msg.PveInfoReq)]
        private void OnPveInfoReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            DungeonRun run = RunOf(s);
            bool inRun = run != null && !run.Over;
            s.Send(Msg.PveInfo, new PacketWriter().Bool(inRun).I32(inRun ? run.Stage : 0).I32(inRun ? DungeonStages : 0));
        }

        // ------------------------------------------------------------------ club death match

        /// <summary>The arena's map, and the weekly round (without Options.CdmOpenSeconds): Mondays from 18:00, open 10 minutes, then an hour of fighting.</summary>
        private const int CdmMapId = 230;

        private static (byte state, float remain, long nextStart) CdmNow(DateTime now)
        {
            DateTime monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            DateTime open = monday.AddHours(18);
            DateTime fight = open.AddMinutes(10), end = fight.AddHours(1);
            if (now >= open && now < fight) return (1, (float)(fight - now).TotalSeconds, 0);
            if (now >= fight && now < end) return (2, (float)(end - now).TotalSeconds, 0);
            DateTime next = now < open ? open : open.AddDays(7);
            return (0, 0f, new DateTimeOffset(next).ToUnixTimeSeconds());
        }

        /// <summary>CDM_STATE_REQ -> CDM_STATE (byte state, float remain secs, long next start unix, int arena map).</summary>
        [Packet(Msg.CdmStateReq)]
        private void OnCdmStateReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            SendCdmState(s);
        }

        /// <summary>CDM_GO_REQ: a club member goes into the arena while it is open or fighting (Wars.cs).</summary>
        [Packet(Msg.CdmGoReq)]
        private void OnCdmGo(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            CdmGo(s);
        }

        [Packet(Msg.CdmLeaveReq)]
        private void OnCdmLeave(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            CdmLeave(s);
        }

        // ------------------------------------------------------------------ last survivor

        /// <summary>Held on channel 1 for level 50 and up; sign-up runs in the 30 minutes before each even hour.</summary>
        private const int LsHostChannel = 1;
        private int LsMinLevel => Options.LsMinLevel;

        private static (byte phase, int secsToNext) LsNow(DateTime now)
        {
            bool evenHour = now.Hour % 2 == 0;
            int secsIntoHour = now.Minute * 60 + now.Second;
            // The half hour before an even hour is sign-up; the rest waits.
            if (!evenHour && secsIntoHour >= 1800) return (1, 3600 - secsIntoHour);
            int toNext = evenHour ? 3600 + 1800 - secsIntoHour : 1800 - secsIntoHour;
            return (0, toNext);
        }

        private int LsRegisteredCount() => Sessions.Count(x => x.InWorld != null && x.InWorld.LsRegistered);

        /// <summary>
        /// LS_STATE: byte enabled, byte phase, int host channel, int min level, int secs to next,
        /// int registered, int round, byte final, int remaining, byte my status.
        /// </summary>
        private void SendLsState(Session s)
        {
            Character c = s.InWorld;
            var st = LsPhaseNow();
            if (st.phase != 1) c.LsRegistered = false;
            var w = new PacketWriter().U8(1).U8(st.phase).I32(LsHostChannel).I32(LsMinLevel).I32(st.secsToNext).I32(LsRegisteredCount());
            WriteLsRound(w, c);
            s.Send(Msg.LsState, w);
        }

        [Packet(Msg.LsStateReq)]
        private void OnLsStateReq(Session s, PacketReader r)
        {
            if (s.InWorld != null) SendLsState(s);
        }

        /// <summary>
        /// LS_REGISTER_REQ: byte 1 sign up / 0 withdraw -> LS_REGISTER_FB (byte ok, byte code: 0
        /// done, 1 not open, 2 level, 3 wrong channel, 4 full), then the new LS_STATE. LastSurvivor's
        /// tick starts the event from the sign-ups.
        /// </summary>
        [Packet(Msg.LsRegisterReq)]
        private void OnLsRegister(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            bool join = r.U8() != 0;
            if (c == null || !r.Ok) return;
            byte code = 0;
            if (join)
            {
                if (LsPhaseNow().phase != 1) code = 1;
                else if (c.Level < LsMinLevel) code = 2;
                else if (s.Channel == null || s.Channel.ChannelNo != LsHostChannel) code = 3;
                else if (!c.LsRegistered && LsRegisteredCount() >= Math.Max(2, Options.LsCap)) code = 4;
                if (code == 0) c.LsRegistered = true;
                EnsurePlayTicker();
            }
            else c.LsRegistered = false;
            s.Send(Msg.LsRegisterFb, new PacketWriter().Bool(join && code == 0).U8(code));
            SendLsState(s);
        }

        [Packet(Msg.LsLeaveReq)]
        private void OnLsLeave(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            c.LsRegistered = false;
            LsLeave(s);
            SendLsState(s);
        }

        // ------------------------------------------------------------------ cross-server war

        /// <summary>
        /// The rounds, as the event card tells them: Tuesdays, Thursdays, Fridays and Sundays at
        /// 20:00 for 45 minutes, sign-up open from 15 minutes before; level 200 and up.
        /// </summary>
        private static readonly DayOfWeek[] XWarDays = { DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Sunday };
        private const int XWarStartHour = 20, XWarMinutes = 45, XWarSignUpMinutes = 15, XWarMinLevel = 200;
        private const int XWarJoinNotOpen = 1, XWarJoinLevel = 2, XWarJoinNoRival = 3;

        /// <summary>
        /// XWAR_JOIN_REQ (empty) -> XWAR_JOIN_FB: int code (1 sign-up not open, 2 level, 3 no other
        /// server), str line. One side is one server, and the stand-in is a single server with no
        /// battle server to move to (XWAR_REDIRECT), so a join that passes the rules finds no rival.
        /// </summary>
        [Packet(Msg.XWarJoinReq)]
        private void OnXWarJoin(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            bool open = RoundNow(XWarDays, new[] { new TimeSpan(XWarStartHour, 0, 0) }, XWarSignUpMinutes * 60, XWarSignUpMinutes * 60, XWarMinutes * 60).phase > 0;
            var (code, line) = c.Level < XWarMinLevel ? (XWarJoinLevel, $"เลเวลไม่ถึง ต้อง Lv.{XWarMinLevel} ขึ้นไป")
                : !open ? (XWarJoinNotOpen, "ยังไม่เปิดรับสมัคร")
                : (XWarJoinNoRival, "ไม่มีเซิร์ฟอื่นให้ข้ามไปรบ");
            Log(s, $"{c.Name} asks to join the cross-server war -> {code}");
            s.Send(Msg.XWarJoinFb, new PacketWriter().I32(code).Str(line));
        }
    }
}
