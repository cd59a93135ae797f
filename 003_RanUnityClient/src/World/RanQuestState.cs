using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The character's quests as the server keeps them: the running ones with the progress of
    /// their current step, the ended ones, which quests the tracker follows, and the quest marks
    /// over NPCs. Also the NPC dialogue traffic (open, page, answer, action), which is where
    /// quests are taken and handed in.
    /// </summary>
    public static class RanQuestState
    {
        public static readonly Color ColorGold = new Color(1f, 0.84f, 0.2f);
        public static readonly Color ColorOrange = new Color(1f, 0.6f, 0.1f);
        public static readonly Color ColorGreenYellow = new Color(0.68f, 1f, 0.18f);
        public static readonly Color ColorNegative = new Color(1f, 0.35f, 0.3f);
        public static readonly Color ColorDarkGray = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>Marks over an NPC: none, a quest to take, a quest to hand in.</summary>
        public const int MarkerNone = 0;
        public const int MarkerStart = 1;
        public const int MarkerComplete = 2;

        /// <summary>How many quests the tracker follows at most.</summary>
        public const int MaxTracked = 5;

        // Step progress bits on the wire.
        private const int BitTalk = 1, BitQItem = 2, BitReach = 4, BitLevel = 8, BitMobAll = 16, BitCompletable = 32;

        /// <summary>Progress of the current step of a running quest.</summary>
        public sealed class StepProg
        {
            public bool Talk;
            public bool QItem;
            public bool Reach;
            public bool Level;
            public bool MobAll;
            public int NumMob;
        }

        /// <summary>A quest item the quest holds (handed in items, picked up quest items).</summary>
        public sealed class QuestItem
        {
            public int Mid;
            public int Sid;
            public int Count;
        }

        public sealed class Prog
        {
            public int Id;
            public int Step;
            public bool Completable;
            public readonly StepProg StepProg = new StepProg();
            public readonly List<QuestItem> Items = new List<QuestItem>();

            public RanQuestTable.Quest Quest => RanQuestTable.Get(Id);

            public RanQuestTable.Step CurrentStep => Quest?.GetStep(Step);

            /// <summary>
            /// Every step done: the server says so, or the step index is past the last step.
            /// </summary>
            public bool IsCompletable
            {
                get
                {
                    if (Completable) return true;
                    RanQuestTable.Quest q = Quest;
                    return q != null && q.StepCount > 0 && Step >= q.StepCount;
                }
            }

            /// <summary>How many of a quest item (table id: mid in the low 16 bits, sid above) it holds.</summary>
            public int CountItem(long itemId)
            {
                int mid = (int)(itemId & 0xFFFF), sid = (int)((itemId >> 16) & 0xFFFF);
                int n = 0;
                foreach (QuestItem item in Items)
                    if (item.Mid == mid && item.Sid == sid) n += item.Count;
                return n;
            }
        }

        public sealed class EndRec
        {
            public int Id;
            public bool Complete;
            /// <summary>How many times it was done (or tried).</summary>
            public int Count;
        }

        /// <summary>One NPC dialogue page: the sentence and the answers that can be chosen.</summary>
        public sealed class TalkPage
        {
            public int GaeaId;
            public int CrowId;
            /// <summary>The dialogue file and the node and case shown; the text table is keyed by them.</summary>
            public string NtkName;
            public int DlgNid;
            public int CaseIdx;
            /// <summary>The sentence as the server sent it; used when the text table has none.</summary>
            public string ServerText;
            public readonly List<TalkAnswer> Answers = new List<TalkAnswer>();

            public string Sentence
            {
                get
                {
                    string text = RanNpcTalkText.Sentence(NtkName, DlgNid, CaseIdx);
                    return !string.IsNullOrEmpty(text) ? text : ServerText ?? string.Empty;
                }
            }
        }

        public sealed class TalkAnswer
        {
            public int TalkNid;
            /// <summary>What choosing it does: 0 next page, 1 basic action (Sub), 2 start quest, 3 quest step, 4 close.</summary>
            public int Action;
            /// <summary>The basic action (0 storage, 1 shop, ...), as the action answer carries it.</summary>
            public int Sub;
            /// <summary>The quest or entry this answer stands for.</summary>
            public int GlobId;
            public string ServerText;
            public TalkPage Page;

            public string Text
            {
                get
                {
                    string text = Page != null ? RanNpcTalkText.Button(Page.NtkName, Page.DlgNid, Page.CaseIdx, TalkNid) : null;
                    return !string.IsNullOrEmpty(text) ? text : ServerText ?? string.Empty;
                }
            }
        }

        public static readonly Dictionary<int, Prog> Proc = new Dictionary<int, Prog>();
        public static readonly Dictionary<int, EndRec> End = new Dictionary<int, EndRec>();

        private static readonly List<int> tracked = new List<int>();
        private static int trackedFor;
        private static readonly Dictionary<int, int> markers = new Dictionary<int, int>();

        /// <summary>The quests the tracker follows, in the order they were tracked.</summary>
        public static IReadOnlyList<int> Tracked
        {
            get
            {
                LoadTracked();
                tracked.RemoveAll(id => !Proc.ContainsKey(id) && Proc.Count > 0);
                return tracked;
            }
        }

        /// <summary>The entry id of the answer the player chose last (a hire passes it on).</summary>
        public static int LastSelectedTalkGlobId { get; private set; }

        public static event Action Changed;
        public static event Action MarkersChanged;
        public static event Action<TalkPage> PageReceived;
        /// <summary>NPC gaea id, basic action, result (0 = done).</summary>
        public static event Action<int, int, int> ActionReceived;

        public static Prog FindProc(int id) => Proc.TryGetValue(id, out Prog p) ? p : null;

        public static EndRec FindEnd(int id) => End.TryGetValue(id, out EndRec e) ? e : null;

        public static byte MarkerOf(int crowId) => markers.TryGetValue(crowId, out int kind) ? (byte)kind : (byte)MarkerNone;

        public static bool IsTracked(int questId)
        {
            LoadTracked();
            return tracked.Contains(questId);
        }

        /// <summary>
        /// Follows a quest in the tracker; with <paramref name="toggle"/>, a tracked quest is
        /// dropped instead. The oldest falls off past <see cref="MaxTracked"/>. Kept per character.
        /// </summary>
        public static void Track(int questId, bool toggle)
        {
            LoadTracked();
            if (tracked.Contains(questId))
            {
                if (!toggle) return;
                tracked.Remove(questId);
            }
            else
            {
                tracked.Add(questId);
                while (tracked.Count > MaxTracked) tracked.RemoveAt(0);
            }
            SaveTracked();
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- requests

        public static void SendComplete(int questId) => RanWire.Send(NetMsgType.NET_MSG_QUEST_COMPLETE_REQ, BitConverter.GetBytes(questId));

        public static void SendGiveUp(int questId) => RanWire.Send(NetMsgType.NET_MSG_QUEST_GIVE_UP, BitConverter.GetBytes(questId));

        /// <summary>Opens the dialogue of the NPC with this gaea id.</summary>
        public static void SendNpcTalkOpen(int gaeaId)
        {
            if (gaeaId == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_NPC_TALK_OPEN, BitConverter.GetBytes(gaeaId));
        }

        /// <summary>Chooses an answer of the page shown: [gaea id][talk nid][entry id].</summary>
        public static void SendNpcTalkSelect(TalkPage page, TalkAnswer answer)
        {
            if (page == null || answer == null) return;
            LastSelectedTalkGlobId = answer.GlobId;
            var body = new byte[12];
            BitConverter.GetBytes(page.GaeaId).CopyTo(body, 0);
            BitConverter.GetBytes(answer.TalkNid).CopyTo(body, 4);
            BitConverter.GetBytes(answer.GlobId).CopyTo(body, 8);
            RanWire.Send(NetMsgType.NET_MSG_NPC_TALK_SELECT, body);
        }

        // ---------------------------------------------------------------- receiving

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_QUEST_SYNC: OnSync(p); return true;
                case NetMsgType.NET_MSG_QUEST_PROG: OnProg(p); return true;
                case NetMsgType.NET_MSG_QUEST_PROG_DEL: OnProgDel(p); return true;
                case NetMsgType.NET_MSG_QUEST_END: OnEnd(p); return true;
                case NetMsgType.NET_MSG_QUEST_END_DEL: OnEndDel(p); return true;
                case NetMsgType.NET_MSG_QUEST_MOB_KILL: OnMobKill(p); return true;
                case NetMsgType.NET_MSG_QUEST_OBJ_DONE: OnObjDone(p); return true;
                case NetMsgType.NET_MSG_QUEST_QITEM_PICKUP: OnQItem(p); return true;
                case NetMsgType.NET_MSG_QUEST_START_FB: OnStartFb(p); return true;
                case NetMsgType.NET_MSG_QUEST_COMPLETE_FB: OnCompleteFb(p); return true;
                case NetMsgType.NET_MSG_NPC_QUEST_MARKERS: OnMarkers(p); return true;
                case NetMsgType.NET_MSG_NPC_TALK_PAGE: OnTalkPage(p); return true;
                case NetMsgType.NET_MSG_NPC_TALK_ACTION: OnTalkAction(p); return true;
                default: return false;
            }
        }

        /// <summary>Everything at once: [n u16][prog records][m u16][end records].</summary>
        private static void OnSync(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            int o = 0;
            Proc.Clear();
            End.Clear();
            int n = BitConverter.ToUInt16(p, o); o += 2;
            for (int i = 0; i < n; i++)
            {
                Prog prog = ReadProg(p, ref o);
                if (prog == null) break;
                Proc[prog.Id] = prog;
            }
            if (o + 2 <= p.Length)
            {
                int m = BitConverter.ToUInt16(p, o); o += 2;
                for (int i = 0; i < m; i++)
                {
                    EndRec rec = ReadEnd(p, ref o);
                    if (rec == null) break;
                    End[rec.Id] = rec;
                }
            }
            Changed?.Invoke();
        }

        private static void OnProg(byte[] p)
        {
            int o = 0;
            Prog prog = ReadProg(p, ref o);
            if (prog == null) return;
            bool isNew = !Proc.ContainsKey(prog.Id);
            Proc[prog.Id] = prog;
            // A quest taken again leaves the ended list while it runs.
            End.Remove(prog.Id);
            if (isNew)
            {
                UI.Hud.RanHudMobile.Instance?.AddChatLine(Tr.F("รับภารกิจ: {0}", RanQuestTable.TitleOf(prog.Id)));
                // A new quest is followed at once while the tracker has room.
                LoadTracked();
                if (tracked.Count < MaxTracked && !tracked.Contains(prog.Id)) { tracked.Add(prog.Id); SaveTracked(); }
            }
            Changed?.Invoke();
        }

        private static void OnProgDel(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            int id = BitConverter.ToInt32(p, 0);
            if (!Proc.Remove(id)) return;
            if (tracked.Remove(id)) SaveTracked();
            if (RanQuestNavigator.ActiveQuestId == id) RanQuestNavigator.Stop();
            Changed?.Invoke();
        }

        private static void OnEnd(byte[] p)
        {
            int o = 0;
            EndRec rec = ReadEnd(p, ref o);
            if (rec == null) return;
            End[rec.Id] = rec;
            Proc.Remove(rec.Id);
            if (tracked.Remove(rec.Id)) SaveTracked();
            if (RanQuestNavigator.ActiveQuestId == rec.Id) RanQuestNavigator.Stop();
            UI.Hud.RanHudMobile.Instance?.AddChatLine(rec.Complete
                ? Tr.F("ภารกิจสำเร็จ: {0}", RanQuestTable.TitleOf(rec.Id))
                : Tr.F("ภารกิจล้มเหลว: {0}", RanQuestTable.TitleOf(rec.Id)));
            Changed?.Invoke();
        }

        private static void OnEndDel(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            if (End.Remove(BitConverter.ToInt32(p, 0))) Changed?.Invoke();
        }

        /// <summary>[id][kills so far][1 = all killed].</summary>
        private static void OnMobKill(byte[] p)
        {
            if (p == null || p.Length < 8) return;
            Prog prog = FindProc(BitConverter.ToInt32(p, 0));
            if (prog == null) return;
            prog.StepProg.NumMob = BitConverter.ToInt32(p, 4);
            if (p.Length >= 9) prog.StepProg.MobAll = p[8] != 0;
            Changed?.Invoke();
        }

        /// <summary>[id][step][progress bits]: one part of the step got done.</summary>
        private static void OnObjDone(byte[] p)
        {
            if (p == null || p.Length < 9) return;
            Prog prog = FindProc(BitConverter.ToInt32(p, 0));
            if (prog == null) return;
            prog.Step = BitConverter.ToInt32(p, 4);
            ApplyBits(prog, p[8]);
            Changed?.Invoke();
        }

        /// <summary>[id][mid][sid][count now].</summary>
        private static void OnQItem(byte[] p)
        {
            if (p == null || p.Length < 16) return;
            Prog prog = FindProc(BitConverter.ToInt32(p, 0));
            if (prog == null) return;
            int mid = BitConverter.ToInt32(p, 4), sid = BitConverter.ToInt32(p, 8), count = BitConverter.ToInt32(p, 12);
            prog.Items.RemoveAll(i => i.Mid == mid && i.Sid == sid);
            if (count > 0) prog.Items.Add(new QuestItem { Mid = mid, Sid = sid, Count = count });
            Changed?.Invoke();
        }

        /// <summary>[id][result]: 0 taken; otherwise the reason it was refused.</summary>
        private static void OnStartFb(byte[] p)
        {
            if (p == null || p.Length < 8) return;
            int id = BitConverter.ToInt32(p, 0), result = BitConverter.ToInt32(p, 4);
            if (result == 0) return;
            string why = Refusal(result);
            UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("รับภารกิจ {0} ไม่ได้: {1}", RanQuestTable.TitleOf(id), why));
        }

        private static void OnCompleteFb(byte[] p)
        {
            if (p == null || p.Length < 8) return;
            int id = BitConverter.ToInt32(p, 0), result = BitConverter.ToInt32(p, 4);
            if (result == 0) return;
            UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("ส่งภารกิจ {0} ไม่ได้: {1}", RanQuestTable.TitleOf(id), Refusal(result)));
        }

        private static string Refusal(int result)
        {
            switch (result)
            {
                case 1: return Tr.T("ไม่เข้าเงื่อนไข");
                case 2: return Tr.T("เลเวลไม่ถึง");
                case 3: return Tr.T("ทำไปแล้ว");
                case 4: return Tr.T("ยังทำไม่ครบ");
                case 5: return Tr.T("กระเป๋าเต็ม");
                default: return result.ToString();
            }
        }

        /// <summary>[n u16] then [crow id i32][mark u8] per NPC; replaces all marks.</summary>
        private static void OnMarkers(byte[] p)
        {
            if (p == null || p.Length < 2) return;
            markers.Clear();
            int n = BitConverter.ToUInt16(p, 0);
            for (int i = 0, o = 2; i < n && o + 5 <= p.Length; i++, o += 5)
            {
                int kind = p[o + 4];
                if (kind != MarkerNone) markers[BitConverter.ToInt32(p, o)] = kind;
            }
            MarkersChanged?.Invoke();
        }

        private static void OnTalkPage(byte[] p)
        {
            // [gaea i32][crow i32][ntk str][dlg i32][case i32][text str][n u8] then per answer
            // [talk nid i32][action u8][sub i32][glob i32][text str].
            if (p == null || p.Length < 8) return;
            int o = 0;
            var page = new TalkPage
            {
                GaeaId = BitConverter.ToInt32(p, 0),
                CrowId = BitConverter.ToInt32(p, 4),
            };
            o = 8;
            page.NtkName = RanWire.ReadStrOrEnd(p, ref o);
            if (o + 8 > p.Length) return;
            page.DlgNid = BitConverter.ToInt32(p, o); o += 4;
            page.CaseIdx = BitConverter.ToInt32(p, o); o += 4;
            page.ServerText = RanWire.ReadStrOrEnd(p, ref o);
            int n = o < p.Length ? p[o++] : 0;
            for (int i = 0; i < n && o + 13 <= p.Length; i++)
            {
                var a = new TalkAnswer { Page = page };
                a.TalkNid = BitConverter.ToInt32(p, o); o += 4;
                a.Action = p[o++];
                a.Sub = BitConverter.ToInt32(p, o); o += 4;
                a.GlobId = BitConverter.ToInt32(p, o); o += 4;
                a.ServerText = RanWire.ReadStrOrEnd(p, ref o);
                page.Answers.Add(a);
            }
            PageReceived?.Invoke(page);
        }

        /// <summary>[gaea i32][sub i32][result i32].</summary>
        private static void OnTalkAction(byte[] p)
        {
            if (p == null || p.Length < 12) return;
            ActionReceived?.Invoke(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4), BitConverter.ToInt32(p, 8));
        }

        /// <summary>[id i32][step i32][bits u8][kills i32][n u8] then [mid i32][sid i32][count i32] per item.</summary>
        private static Prog ReadProg(byte[] p, ref int o)
        {
            if (p == null || o + 14 > p.Length) return null;
            var prog = new Prog { Id = BitConverter.ToInt32(p, o), Step = BitConverter.ToInt32(p, o + 4) };
            ApplyBits(prog, p[o + 8]);
            prog.StepProg.NumMob = BitConverter.ToInt32(p, o + 9);
            int n = p[o + 13];
            o += 14;
            for (int i = 0; i < n && o + 12 <= p.Length; i++, o += 12)
                prog.Items.Add(new QuestItem
                {
                    Mid = BitConverter.ToInt32(p, o),
                    Sid = BitConverter.ToInt32(p, o + 4),
                    Count = BitConverter.ToInt32(p, o + 8),
                });
            return prog;
        }

        /// <summary>[id i32][complete u8][count i32].</summary>
        private static EndRec ReadEnd(byte[] p, ref int o)
        {
            if (p == null || o + 9 > p.Length) return null;
            var rec = new EndRec { Id = BitConverter.ToInt32(p, o), Complete = p[o + 4] != 0, Count = BitConverter.ToInt32(p, o + 5) };
            o += 9;
            return rec;
        }

        private static void ApplyBits(Prog prog, int bits)
        {
            prog.StepProg.Talk = (bits & BitTalk) != 0;
            prog.StepProg.QItem = (bits & BitQItem) != 0;
            prog.StepProg.Reach = (bits & BitReach) != 0;
            prog.StepProg.Level = (bits & BitLevel) != 0;
            prog.StepProg.MobAll = (bits & BitMobAll) != 0;
            prog.Completable = (bits & BitCompletable) != 0;
        }


        // ---------------------------------------------------------------- tracking, kept per character

        private static string TrackKey(int chaNum) => "Ran_QuestTrack_" + chaNum;

        private static void LoadTracked()
        {
            int cha = GameSession.ChaNum;
            if (cha == trackedFor) return;
            trackedFor = cha;
            tracked.Clear();
            string saved = PlayerPrefs.GetString(TrackKey(cha), string.Empty);
            foreach (string part in saved.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(part, out int id) && !tracked.Contains(id)) tracked.Add(id);
        }

        private static void SaveTracked()
        {
            PlayerPrefs.SetString(TrackKey(trackedFor), string.Join(",", tracked));
            PlayerPrefs.Save();
        }
    }
}
