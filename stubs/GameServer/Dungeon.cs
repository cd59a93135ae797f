// Stand-in for the game server (not the real server): the event dungeon's run - its map, its stages and their mobs, the portal and the way back out.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint GatePrompt = 9104;
        public const uint PveStageStart = 9640;
        public const uint PveStageState = 9641;
        public const uint PvePortalOpen = 9642;
        public const uint PveStageResult = 9643;
    }

    /// <summary>
    /// Payloads as the client's RanPveClient and WorldGate read them. An entry taken in the hub
    /// (Windows.cs) takes the character to the dungeon's map, one stage after the other: each
    /// stage's mobs are the ring GM_MOB_GEN puts around the arrival (Login.SendMobsAround), fought
    /// through the world's kill path (World.cs), and do not stand again here.
    /// </summary>
    public sealed partial class Server
    {
        private const int DungeonMapId = 240, DungeonStages = 2, StageMobs = 3;
        /// <summary>The gate the dungeon's map prompts: the portal to the next stage, and the way out once the run is over.</summary>
        private const int DungeonPortal = 1;
        /// <summary>Seconds from a stage's result to its portal: the HUD's one notice line shows the result first.</summary>
        private const double DungeonPortalDelay = 3;

        private sealed class DungeonRun
        {
            public int Dungeon, Stage;
            public bool PortalOpen, Over;
            public DateTime StageAt;
            /// <summary>When the cleared stage's portal opens; null while none waits.</summary>
            public DateTime? PortalAt;
            /// <summary>Where the character stood when it entered.</summary>
            public (int Map, float X, float Y, float Z) Back;
        }

        /// <summary>Runs by character.</summary>
        private readonly Dictionary<int, DungeonRun> dungeonRuns = new Dictionary<int, DungeonRun>();

        /// <summary>The run of a character on the dungeon's map, or null.</summary>
        private DungeonRun RunOf(Session s) =>
            s.InWorld != null && s.InWorld.MapId == DungeonMapId && dungeonRuns.TryGetValue(s.InWorld.ChaNum, out DungeonRun run) ? run : null;

        /// <summary>An entry taken: the run starts at its first stage (one entered again from inside keeps its way back).</summary>
        private void EnterDungeon(Session s, int id)
        {
            Character c = s.InWorld;
            var run = new DungeonRun { Dungeon = id, Back = RunOf(s)?.Back ?? (c.MapId, c.X, c.Y, c.Z) };
            dungeonRuns[c.ChaNum] = run;
            StartStage(s, run, 1);
            Log(s, $"{c.Name} enters event dungeon {id}");
        }

        /// <summary>MAP_CHANGE to the dungeon's map with the stage's mobs; the stage's notices wait for the world it rebuilds (SendStageStart).</summary>
        private void StartStage(Session s, DungeonRun run, int stage)
        {
            run.Stage = stage;
            run.PortalOpen = false;
            run.PortalAt = null;
            run.StageAt = DateTime.UtcNow;
            MoveToMap(s, DungeonMapId, 0, 0f, 0f, 0f);
        }

        /// <summary>
        /// To the world rebuilt for a stage started (Pk.cs's OnWorldBuilt): PVE_STAGE_START (int stage,
        /// int stages, float seconds of the stage so far) and PVE_STAGE_STATE (int mobs left, float seconds).
        /// </summary>
        private void SendStageStart(Session s)
        {
            DungeonRun run = RunOf(s);
            if (run == null || run.Over || run.PortalOpen || run.PortalAt != null) return;
            s.Send(Msg.PveStageStart, new PacketWriter().I32(run.Stage).I32(DungeonStages).F32(0f));
            s.Send(Msg.PveStageState, new PacketWriter().I32(StageMobs).F32(0f));
        }

        /// <summary>
        /// A mob of the stage fell: PVE_STAGE_STATE with the mobs left; the last one clears the stage,
        /// PVE_STAGE_RESULT (byte cleared, byte last); but after the last stage, its portal opens a few seconds later (TickDungeons).
        /// </summary>
        private void DungeonMobKilled(Session s)
        {
            DungeonRun run = RunOf(s);
            if (run == null || run.Over) return;
            int left = StageMobs - mobs.Values.Count(m => m.Owner == s && m.Dead);
            s.Send(Msg.PveStageState, new PacketWriter().I32(left).F32((float)(DateTime.UtcNow - run.StageAt).TotalSeconds));
            if (left > 0) return;
            run.Over = run.Stage == DungeonStages;
            if (!run.Over) run.PortalAt = DateTime.UtcNow.AddSeconds(DungeonPortalDelay);
            s.Send(Msg.PveStageResult, new PacketWriter().Bool(true).Bool(run.Over));
            Log(s, $"{s.InWorld.Name} clears stage {run.Stage} of event dungeon {run.Dungeon}");
        }

        /// <summary>
        /// GATE_ENTER on the dungeon's map: the open portal leads to the next stage; once the run is
        /// over (or with none) the gate takes the character back where it entered (the school's
        /// start gate when no run knows it). A portal still shut changes nothing.
        /// </summary>
        private void DungeonGate(Session s)
        {
            Character c = s.InWorld;
            DungeonRun run = RunOf(s);
            if (run != null && run.PortalOpen) StartStage(s, run, run.Stage + 1);
            else if (run != null && !run.Over) Log(s, "the dungeon's portal is shut");
            else
            {
                dungeonRuns.Remove(c.ChaNum);
                if (run == null) MoveToSchoolStart(s);
                else MoveToMap(s, run.Back.Map, 0, run.Back.X, run.Back.Y, run.Back.Z);
                Log(s, $"{c.Name} leaves the event dungeon");
            }
        }

        /// <summary>
        /// Each tick to a character on the dungeon's map: PVE_PORTAL_OPEN (empty) once its cleared stage's
        /// portal is due, and GATE_PROMPT (int gate) while its portal or way out is open: the client shows its gate button while prompted.
        /// </summary>
        private void TickDungeons()
        {
            foreach (Session x in InWorldSessions.Where(x => x.InWorld.MapId == DungeonMapId))
            {
                DungeonRun run = RunOf(x);
                if (run?.PortalAt <= DateTime.UtcNow)
                {
                    run.PortalAt = null;
                    run.PortalOpen = true;
                    x.Send(Msg.PvePortalOpen, new PacketWriter());
                }
                if (run == null || run.PortalOpen || run.Over) x.Send(Msg.GatePrompt, new PacketWriter().I32(DungeonPortal));
            }
        }
    }
}
