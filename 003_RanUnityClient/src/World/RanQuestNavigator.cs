using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Walks the character to where a quest's current step happens: the NPC to talk to, the
    /// monsters to hunt, the place to reach, through the map gates when it is on another map.
    /// Other features borrow the same walking for one-off errands (<see cref="BeginErrand"/>),
    /// e.g. the trip to the potion shop.
    /// </summary>
    public sealed class RanQuestNavigator : MonoBehaviour
    {
        private const string AutoNavKey = "Ran_QuestAutoNav";
        private const float ArriveSlack = 2f;
        private const float RethinkEvery = 0.5f;
        /// <summary>A walk that makes no headway for this long has failed.</summary>
        private const float StuckAfter = 8f;

        public static RanQuestNavigator Instance { get; private set; }

        /// <summary>The quest being walked to, 0 when none.</summary>
        public static int ActiveQuestId { get; private set; }

        /// <summary>Tapping a quest in the tracker starts walking to it.</summary>
        public static bool AutoNavOnTap
        {
            get => PlayerPrefs.GetInt(AutoNavKey, 1) != 0;
            set { PlayerPrefs.SetInt(AutoNavKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static event Action Changed;

        private Transform player;
        private float nextThink;

        // The errand (a single walk for another feature).
        private bool errand;
        private Vector3 errandTarget;
        private float errandStop;
        private Action errandDone;
        private Action<string> errandFailed;

        private Vector3 lastPos;
        private float lastProgressAt;

        public Transform PlayerTransform => player;

        /// <summary>Walking to a quest.</summary>
        public bool IsRunning => ActiveQuestId != 0;

        public bool ErrandRunning => errand;

        public static RanQuestNavigator Attach(Transform worldRoot, Transform player)
        {
            var go = new GameObject("QuestNavigator");
            go.transform.SetParent(worldRoot, false);
            var nav = go.AddComponent<RanQuestNavigator>();
            nav.player = player;
            Instance = nav;
            return nav;
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            ActiveQuestId = 0;
            Changed?.Invoke();
        }

        /// <summary>Starts walking to the quest, or stops when it is the one being walked to.</summary>
        public static void Toggle(int questId)
        {
            if (Instance == null) return;
            if (ActiveQuestId == questId) { Stop(); return; }
            if (RanQuestState.FindProc(questId) == null) return;
            Instance.CancelErrand();
            ActiveQuestId = questId;
            Instance.nextThink = 0f;
            Instance.lastProgressAt = Time.time;
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("เดินไปทำภารกิจ: {0}", RanQuestTable.TitleOf(questId)));
            Changed?.Invoke();
        }

        public static void Stop()
        {
            if (ActiveQuestId == 0) return;
            ActiveQuestId = 0;
            WorldGate.AutoEnterToMap = -1;
            PlayerMovement.LocalPlayer?.HoldPosition();
            Changed?.Invoke();
        }

        /// <summary>
        /// Walks to <paramref name="target"/> until within <paramref name="stop"/>; false when no
        /// walk can start (no character, or a quest walk is running).
        /// </summary>
        public bool BeginErrand(Vector3 target, float stop, Action onDone, Action<string> onFailed)
        {
            PlayerMovement mover = PlayerMovement.LocalPlayer;
            if (mover == null || player == null || IsRunning) return false;
            errand = true;
            errandTarget = target;
            errandStop = Mathf.Max(0f, stop);
            errandDone = onDone;
            errandFailed = onFailed;
            lastPos = player.position;
            lastProgressAt = Time.time;
            mover.MoveTo(target, errandStop);
            return true;
        }

        public void CancelErrand()
        {
            if (!errand) return;
            errand = false;
            errandDone = null;
            errandFailed = null;
            PlayerMovement.LocalPlayer?.HoldPosition();
        }

        /// <summary>
        /// The maps from <paramref name="fromMap"/> to <paramref name="toMap"/> through exit
        /// gates, both ends included (fewest gates first); null when no gate leads there.
        /// </summary>
        public static List<int> GateRoute(int fromMap, int toMap)
        {
            if (fromMap == toMap) return new List<int> { fromMap };
            var previous = new Dictionary<int, int> { [fromMap] = fromMap };
            var queue = new Queue<int>();
            queue.Enqueue(fromMap);
            while (queue.Count > 0)
            {
                int map = queue.Dequeue();
                foreach (RanGateTable.Gate gate in RanGateTable.ForMap(map))
                {
                    if (!gate.IsExit) continue;
                    foreach (int next in gate.Destinations.Keys)
                    {
                        if (previous.ContainsKey(next)) continue;
                        previous[next] = map;
                        if (next == toMap)
                        {
                            var route = new List<int> { toMap };
                            for (int at = map; at != fromMap; at = previous[at]) route.Add(at);
                            route.Add(fromMap);
                            route.Reverse();
                            return route;
                        }
                        queue.Enqueue(next);
                    }
                }
            }
            return null;
        }

        private void Update()
        {
            if (player == null) return;
            if (errand) { TickErrand(); return; }
            if (!IsRunning || Time.time < nextThink) return;
            nextThink = Time.time + RethinkEvery;
            if (GameSession.IsDown) return;

            RanQuestState.Prog prog = RanQuestState.FindProc(ActiveQuestId);
            RanQuestTable.Step step = prog?.CurrentStep;
            if (prog == null || prog.IsCompletable || step == null)
            {
                if (prog != null && prog.IsCompletable)
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("ภารกิจ {0} ทำครบแล้ว", RanQuestTable.TitleOf(ActiveQuestId)));
                Stop();
                return;
            }

            if (!TryGoal(prog, step, out int goalMap, out Vector3 goal, out float stop))
            {
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่รู้ตำแหน่งเป้าหมายของภารกิจนี้"));
                Stop();
                return;
            }

            PlayerMovement mover = PlayerMovement.LocalPlayer;
            if (mover == null) return;
            int here = GameSession.MapId;
            if (goalMap != here)
            {
                List<int> route = GateRoute(here, goalMap);
                if (route == null || route.Count < 2)
                {
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("เดินไปแผนที่ของภารกิจไม่ได้"));
                    Stop();
                    return;
                }
                RanGateTable.Gate exit = NearestExitTo(here, route[1], player.position);
                if (exit == null) { Stop(); return; }
                WorldGate.AutoEnterToMap = route[1];
                mover.MoveTo(exit.Trigger.center, 0f);
                return;
            }

            Vector3 flat = goal - player.position;
            flat.y = 0f;
            // The walk itself ends at the body's arrival radius when that is the wider one.
            if (flat.magnitude <= Mathf.Max(stop, mover.ArrivalRadius) + ArriveSlack)
            {
                // Arrived: a talk step opens the NPC's dialogue when the NPC is in sight.
                if (step.NeedsTalk && !prog.StepProg.Talk && WorldNet.Instance != null)
                {
                    int npc = WorldNet.Instance.NearestTalkableNpc(player.position, stop + ArriveSlack * 4f);
                    if (npc != 0) RanQuestState.SendNpcTalkOpen(npc);
                }
                Stop();
                return;
            }
            mover.MoveTo(goal, stop);
        }

        private void TickErrand()
        {
            Vector3 flat = errandTarget - player.position;
            flat.y = 0f;
            if (flat.magnitude <= errandStop + ArriveSlack)
            {
                Action done = errandDone;
                errand = false;
                errandDone = null;
                errandFailed = null;
                done?.Invoke();
                return;
            }
            if ((player.position - lastPos).sqrMagnitude > 1f)
            {
                lastPos = player.position;
                lastProgressAt = Time.time;
            }
            else if (Time.time - lastProgressAt > StuckAfter)
            {
                Action<string> failed = errandFailed;
                CancelErrand();
                failed?.Invoke(Tr.T("เดินต่อไม่ได้"));
            }
        }

        /// <summary>Where the step happens: the NPC to talk to first, then the hunt, then the place to reach.</summary>
        private static bool TryGoal(RanQuestState.Prog prog, RanQuestTable.Step step, out int map, out Vector3 goal, out float stop)
        {
            map = GameSession.MapId;
            goal = Vector3.zero;
            stop = 0f;
            if (step.NeedsTalk && !prog.StepProg.Talk)
            {
                stop = 6f;
                return TryCrow((int)step.npcTalkId, out map, out goal);
            }
            if (step.NeedsMobKill && !prog.StepProg.MobAll)
            {
                stop = 10f;
                return TryCrow((int)step.mobKillId, out map, out goal);
            }
            if (step.NeedsReach && !prog.StepProg.Reach)
            {
                map = (int)step.reachMapId;
                goal = new Vector3(step.reachX, 0f, step.reachY);
                stop = Mathf.Max(1f, step.reachRadius * 0.5f);
                return true;
            }
            return false;
        }

        /// <summary>The nearest known spot of a crow: on this map if it lives here, else the first map that has it.</summary>
        private static bool TryCrow(int crowId, out int map, out Vector3 at)
        {
            map = GameSession.MapId;
            Vector3 from = Instance != null && Instance.player != null ? Instance.player.position : Vector3.zero;
            if (RanNpcLocationTable.TryNearest(map, crowId, from, out at)) return true;
            foreach (RanNpcLocationTable.Entry e in RanNpcLocationTable.FindEverywhere(crowId))
            {
                if (e.Points == null || e.Points.Length == 0) continue;
                map = e.MapId;
                at = e.Points[0];
                return true;
            }
            return false;
        }

        private static RanGateTable.Gate NearestExitTo(int map, int nextMap, Vector3 from)
        {
            RanGateTable.Gate best = null;
            float bestSqr = float.MaxValue;
            foreach (RanGateTable.Gate g in RanGateTable.ForMap(map))
            {
                if (!g.IsExit || !g.Destinations.ContainsKey(nextMap)) continue;
                float d = (g.Trigger.center - from).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = g; }
            }
            return best;
        }
    }
}
