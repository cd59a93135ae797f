// Stand-in for the game server (not the real server): the world area - movement, gates, mobs that fight back, die and drop, death and revive, pickups, the inspect option and the map bosses' board.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint MoveState = 412;
        public const uint PlayerMoveBrd = 413;
        public const uint Attack = 419;
        public const uint PlayerAttackBrd = 420;
        public const uint AttackDmg = 425;
        public const uint CrowAttack = 747;
        public const uint MobDamaged = 749;
        public const uint GmMobDel = 889;
        public const uint PlayerVitals = 9101;
        public const uint PlayerExp = 9103;
        public const uint GateEnter = 9105;
        public const uint MapChange = 9106;
        public const uint SkillCast = 9108;
        public const uint SkillStartBrd = 9109;
        public const uint PlayerItems = 9119;
        public const uint ItemsReq = 9120;
        public const uint SortInventory = 9146;
        public const uint ItemDrop = 9125;
        public const uint ItemDropGone = 9126;
        public const uint PickupItem = 9127;
        public const uint PickupItemAck = 9129;
        public const uint ResurrectInfo = 9240;
        public const uint ResurrectReq = 9241;
        public const uint ResurrectFb = 9242;
        public const uint ActionStateBrd = 9243;
        public const uint ReferCharPublic = 9704;
        public const uint CrowNames = 9102;
        public const uint BossInfoReq = 9830;
        public const uint BossInfoAc = 9831;
    }

    public sealed partial class Character
    {
        /// <summary>Down (HP 0) and waiting for a revive; not saved.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public bool Down;
        /// <summary>Others may inspect this character's items (the option window's switch).</summary>
        public bool InspectPublic = true;
    }

    /// <summary>
    /// Payloads (little-endian) as the client's PlayerStateReporter, CombatController,
    /// WorldNet, WorldGate and RanDeathClient write and read them. Mobs are the ones GM_MOB_GEN
    /// announced on join (Login.cs): their numbers tell which character they were made for.
    /// </summary>
    public sealed partial class Server
    {
        private sealed class Mob
        {
            public int GaeaId, CrowId, Level, Hp, MaxHp, MapId;
            public float X, Y, Z;
            public Session Owner;
            public bool Dead;
            /// <summary>Who killed it last and when (unix), and when it stands up again.</summary>
            public string Killer = string.Empty;
            public long KilledAt;
            public DateTime RespawnAt;
        }

        private sealed class Drop
        {
            public int DropNum, MapId, Mid, Sid, Count, OwnerChaNum;
            public float X, Y, Z;
            public ChannelInfo Channel;
        }

        private sealed class GateInfo
        {
            public int MapId, GateId;
            public float[] Spawn = new float[3];
            public bool Exit;
            public int[] ToMaps = Array.Empty<int>();
            public int[] ToGates = Array.Empty<int>();
        }

        private readonly Dictionary<int, Mob> mobs = new Dictionary<int, Mob>();
        private readonly Dictionary<int, Drop> drops = new Dictionary<int, Drop>();
        private int nextDropNum = 1;
        private readonly Random worldRandom = new Random(1234);
        private List<GateInfo> gates;

        public const float MobRespawnSeconds = 15f;
        public const float AttackRange = 60f;
        /// <summary>Share of the EXP to the next level given back by a recovery revive, and its price per EXP point.</summary>
        public const long ReviveMoneyPerExp = 2;
        private const int ReviveCheckpoint = 1, ReviveRecoverExp = 2;
        private const int ReviveOk = 1, ReviveNoMoney = 2, ReviveNotDown = 5, ReviveNotAllowed = 6;
        private const int ActionIdle = 0, ActionDie = 1;

        // ------------------------------------------------------------------ helpers

        /// <summary>Sessions in the world on the same channel and map as the character.</summary>
        private IEnumerable<Session> OnSameMap(Session s) =>
            Sessions.Where(x => x.InWorld != null && x.Channel == s.Channel && x.InWorld.MapId == s.InWorld.MapId);

        private void SendToMap(Session s, uint type, PacketWriter w, bool includeSelf)
        {
            byte[] payload = w.ToArray();
            foreach (Session x in OnSameMap(s))
                if (includeSelf || x != s) x.Send(type, payload);
        }

        /// <summary>The gaea id of a character's i-th mob: 1000000 + chaNum*100 + i, unique per character.</summary>
        private static int MobGaea(Character c, int i) => 1000000 + c.ChaNum * 100 + i;

        /// <summary>The mob GM_MOB_GEN announced to this session (Login.SendMobsAround numbers them by MobGaea).</summary>
        private Mob MobFor(Session s, int gaeaId)
        {
            Character c = s.InWorld;
            // A record left by an earlier connection of the same character is made afresh.
            if (mobs.TryGetValue(gaeaId, out Mob mob) && mob.Owner == s && mob.MapId == c.MapId) return mob;
            int i = gaeaId - MobGaea(c, 0);
            if (i < 0 || i >= 3) return null;
            int level = Math.Max(1, c.Level + i - 1);
            double angle = Math.PI * 2.0 * i / 3;
            mob = new Mob
            {
                GaeaId = gaeaId, CrowId = 1 + i, Level = level, MaxHp = 40 + 20 * level, MapId = c.MapId, Owner = s,
                X = c.X + (float)(40.0 * Math.Cos(angle)), Y = c.Y, Z = c.Z + (float)(40.0 * Math.Sin(angle)),
            };
            mob.Hp = mob.MaxHp;
            mobs[gaeaId] = mob;
            return mob;
        }

        /// <summary>The stand-in's creatures by crow id (the ones GM_MOB_GEN spawns): the Thai name, all hostile (kind 0).</summary>
        private static readonly string[] CrowNameTable = { "", "สไลม์", "หมาป่า", "ราชาค้างคาว" };

        /// <summary>The map's boss: the last and strongest of the ring GM_MOB_GEN puts around a player.</summary>
        private const int BossCrowId = 3;

        /// <summary>CROW_NAMES: int count, then per crow int crowId, byte kind, u16 length, UTF-8 name.</summary>
        private void SendCrowNames(Session s)
        {
            var w = new PacketWriter().I32(CrowNameTable.Length - 1);
            for (int crowId = 1; crowId < CrowNameTable.Length; crowId++)
            {
                w.I32(crowId).U8(0).Str(CrowNameTable[crowId]);
            }
            s.Send(Msg.CrowNames, w);
        }

        /// <summary>
        /// BOSS_INFO_REQ (empty) -> BOSS_INFO_AC: int count, then per boss int map, int crow main,
        /// int crow sub, int level, byte state (1 up, 0 waiting), int seconds to its respawn, str
        /// name, str last killer, long killed at (unix). The bosses of the player's world: the boss
        /// of the ring on the player's map, as it stands now.
        /// </summary>
        [Packet(Msg.BossInfoReq)]
        private void OnBossInfoReq(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            Mob boss = MobFor(s, MobGaea(c, BossCrowId - 1));
            int respawnIn = boss.Dead ? Math.Max(1, (int)Math.Ceiling((boss.RespawnAt - DateTime.UtcNow).TotalSeconds)) : 0;
            s.Send(Msg.BossInfoAc, new PacketWriter().I32(1)
                .I32(boss.MapId).I32(boss.CrowId).I32(0).I32(boss.Level).U8(boss.Dead ? (byte)0 : (byte)1).I32(respawnIn)
                .Str(CrowNameTable[boss.CrowId]).Str(boss.Killer).I64(boss.KilledAt));
        }

        // ------------------------------------------------------------------ movement

        /// <summary>
        /// MOVESTATE: float x, y, z, float speed, byte run -> PLAYER_MOVE_BRD: int chaNum, float x,
        /// y, z, float speed, byte run, to everyone on the map, the sender included.
        /// </summary>
        [Packet(Msg.MoveState)]
        private void OnMoveState(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            float x = r.F32(), y = r.F32(), z = r.F32(), speed = r.F32();
            byte run = r.U8();
            if (!r.Ok || float.IsNaN(x) || float.IsNaN(z)) return;
            // A move sent before a map change that waits for its rebuilt world (MoveToMap's mark) is of the old map.
            if (c.Down || s.WorldBuiltFor == -1) return;
            c.X = x; c.Y = y; c.Z = z;
            if (speed <= 0f) Log(s, $"{c.Name} stops at ({x:0.0}, {y:0.0}, {z:0.0})");
            SendToMap(s, Msg.PlayerMoveBrd, new PacketWriter().I32(c.ChaNum).F32(x).F32(y).F32(z).F32(speed).U8(run), true);
            MoveSummon(s, c);
            SendPartyMemberUpdate(s);
            QuestObjectives(s);
        }

        // ------------------------------------------------------------------ gates

        /// <summary>
        /// GATE_ENTER: int gateId -> MAP_CHANGE: int mapId, int gateId, float x, y, z (the arrival
        /// gate's spawn), then GM_MOB_GEN for the new map. A gate that is not an exit of the
        /// character's map changes nothing. On the event dungeon's map, Dungeon.cs's portal.
        /// </summary>
        [Packet(Msg.GateEnter)]
        private void OnGateEnter(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int gateId = r.I32();
            if (c == null || !r.Ok || c.Down) return;
            if (c.MapId == DungeonMapId) { DungeonGate(s); return; }
            GateInfo gate = Gates().FirstOrDefault(g => g.MapId == c.MapId && g.GateId == gateId && g.Exit);
            if (gate == null || gate.ToMaps.Length == 0)
            {
                Log(s, $"gate {gateId} on map {c.MapId}: no such exit");
                return;
            }
            int toMap = gate.ToMaps[0];
            int toGate = gate.ToGates.Length > 0 ? gate.ToGates[0] : 0;
            GateInfo arrival = Gates().FirstOrDefault(g => g.MapId == toMap && g.GateId == toGate);
            float[] at = arrival != null ? arrival.Spawn : new float[3];
            MoveToMap(s, toMap, toGate, at[0], at[1], at[2]);
            Log(s, $"gate {gateId}: map {gate.MapId} -> {toMap} gate {toGate}");
        }

        private void MoveToMap(Session s, int mapId, int gateId, float x, float y, float z)
        {
            Character c = s.InWorld;
            ForgetMobsOf(s);
            DismissSummon(s);
            c.MapId = mapId; c.GateId = gateId;
            c.X = x; c.Y = y; c.Z = z;
            Store.Save();
            s.Send(Msg.MapChange, new PacketWriter().I32(mapId).I32(gateId).F32(x).F32(y).F32(z));
            // The client rebuilds its world on every MAP_CHANGE, to the same map too: the new world gets the mobs again (Pk.cs's OnWorldBuilt).
            s.WorldBuiltFor = -1;
            SendMobsAround(s, c);
            SendPartyMemberMap(s);
            SendClubMemberState(s, true);
            QuestObjectives(s);
        }

        private void ForgetMobsOf(Session s)
        {
            foreach (int id in mobs.Where(kv => kv.Value.Owner == s).Select(kv => kv.Key).ToList()) mobs.Remove(id);
        }

        /// <summary>The gate table the client reads (Resources/Data/map_gates.json), found above the working or program folder.</summary>
        private List<GateInfo> Gates()
        {
            if (gates != null) return gates;
            gates = new List<GateInfo>();
            string path = FindDataFile("map_gates.json");
            if (path == null) return gates;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (JsonElement g in doc.RootElement.GetProperty("gates").EnumerateArray())
            {
                var info = new GateInfo
                {
                    MapId = g.GetProperty("map").GetInt32(),
                    GateId = g.GetProperty("gate").GetInt32(),
                    Exit = g.TryGetProperty("exit", out JsonElement e) && e.GetBoolean(),
                };
                if (g.TryGetProperty("spawn", out JsonElement sp))
                    info.Spawn = sp.EnumerateArray().Select(v => v.GetSingle()).Take(3).ToArray();
                if (g.TryGetProperty("toMaps", out JsonElement tm)) info.ToMaps = tm.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                if (g.TryGetProperty("toGates", out JsonElement tg)) info.ToGates = tg.EnumerateArray().Select(v => v.GetInt32()).ToArray();
                gates.Add(info);
            }
            return gates;
        }

        private static string FindDataFile(string name)
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "003_RanUnityClient", "Resources", "Data", name);
                    if (File.Exists(path)) return path;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------ fighting

        /// <summary>
        /// ATTACK: int targetId, int anim, int crow (2 = a mob) -> PLAYER_ATTACK_BRD to the others
        /// on the map (int chaNum, int targetId, int counter, byte anim, float speed), then the
        /// mob's damage; a mob still standing strikes back. On a player (crow 0), PvpAndRankings's HitPlayer.
        /// </summary>
        [Packet(Msg.Attack)]
        private void OnAttack(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int target = r.I32(), anim = r.I32(), crow = r.I32();
            if (c == null || !r.Ok || c.Down || (crow != 2 && crow != 0)) return;
            SendToMap(s, Msg.PlayerAttackBrd, new PacketWriter().I32(c.ChaNum).I32(target).I32(0).U8((byte)anim).F32(1f), false);
            if (crow == 0) { HitPlayer(s, target); return; }
            if (HitPillar(s, target)) return;
            Mob mob = MobFor(s, target);
            if (mob == null || mob.Dead) return;
            bool critical = worldRandom.Next(10) == 0;
            int damage = 4 + c.Pow * 2 + c.Str + c.Level * 2 + worldRandom.Next(5);
            if (critical) damage *= 2;
            HitMob(s, mob, damage, critical);
        }

        /// <summary>
        /// SKILL_CAST: int mid, sid, level, target, int crow, [float x, y, z], ... -> SKILL_START_BRD
        /// (int caster, mid, sid, target, level) to everyone on the map, then the skill's damage on
        /// a mob target. A skill the character does not know is refused with ATTACK_DMG (int target,
        /// int 0, ..., byte reason 1 at 20).
        /// </summary>
        [Packet(Msg.SkillCast)]
        private void OnSkillCast(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int mid = r.I32(), sid = r.I32(), level = r.I32(), target = r.I32(), crow = r.I32();
            if (c == null || !r.Ok || c.Down) return;
            Skill known = c.Skills.FirstOrDefault(k => k.Mid == mid && k.Sid == sid);
            if (known.Level <= 0)
            {
                var refuse = new PacketWriter().I32(target).I32(0).Bytes(new byte[12]).U8(1);
                s.Send(Msg.AttackDmg, refuse);
                return;
            }
            SendToMap(s, Msg.SkillStartBrd, new PacketWriter().I32(c.ChaNum).I32(mid).I32(sid).I32(target).I32(known.Level), true);
            if (crow != 2) return;
            Mob mob = MobFor(s, target);
            if (mob == null || mob.Dead) return;
            int damage = 10 + c.Pow * 2 + c.Int * 2 + c.Level * 3 + known.Level * 6 + worldRandom.Next(7);
            HitMob(s, mob, damage, false);
        }

        /// <summary>
        /// MOB_DAMAGED: int gaeaId, int damage, int hp, int attacker, byte critical, byte flags,
        /// ushort holdout, to everyone on the map. At 0 HP the mob dies: GM_MOB_DEL (int gaeaId,
        /// int reason 0), PLAYER_EXP for the killer, an ITEM_DROP where it stood, and a respawn
        /// later (none in the event dungeon, whose stage counts it). Otherwise it strikes back.
        /// </summary>
        private void HitMob(Session s, Mob mob, int damage, bool critical)
        {
            Character c = s.InWorld;
            mob.Hp = Math.Max(0, mob.Hp - damage);
            SendToMap(s, Msg.MobDamaged, new PacketWriter().I32(mob.GaeaId).I32(damage).I32(mob.Hp).I32(c.ChaNum)
                .U8(critical ? (byte)1 : (byte)0).U8(0).U16(0), true);
            if (mob.Hp > 0)
            {
                MobStrikesBack(s, mob);
                return;
            }
            mob.Dead = true;
            mob.Killer = c.Name;
            mob.KilledAt = UnixNow;
            mob.RespawnAt = DateTime.UtcNow.AddSeconds(MobRespawnSeconds);
            SendToMap(s, Msg.GmMobDel, new PacketWriter().I32(mob.GaeaId).I32(0), true);
            GiveExp(s, 10L * mob.Level + 5);
            DropItem(s, mob.MapId, mob.X, mob.Y, mob.Z, 5, 0, 1);
            QuestMobKilled(s, mob);
            DungeonMobKilled(s);
            Log(s, $"mob {mob.GaeaId} killed");
            _ = RespawnLater(s, mob);
        }

        private async Task RespawnLater(Session s, Mob mob)
        {
            await Task.Delay(TimeSpan.FromSeconds(MobRespawnSeconds));
            lock (Gate)
            {
                if (!mobs.TryGetValue(mob.GaeaId, out Mob now) || now != mob || s.InWorld == null || s.InWorld.MapId != mob.MapId || mob.MapId == DungeonMapId) return;
                mob.Dead = false;
                mob.Hp = mob.MaxHp;
                s.Send(Msg.GmMobGen, new PacketWriter().I32(1).I32(mob.GaeaId).I32(mob.CrowId).I32(mob.Level)
                    .F32(mob.X).F32(mob.Y).F32(mob.Z).F32(0f).I32(mob.Hp).I32(mob.MaxHp).F32(1f).I32(0));
            }
        }

        /// <summary>
        /// CROW_ATTACK: int gaeaId, int targetChaNum, int damage, int hp, int maxHp, byte flags,
        /// then PLAYER_VITALS (int chaNum, int hp, int maxHp, int down). At 0 HP the character is
        /// down: RESURRECT_INFO to it and ACTION_STATE_BRD (Die) to the others.
        /// </summary>
        private void MobStrikesBack(Session s, Mob mob)
        {
            Character c = s.InWorld;
            if (c.Down || Dist(c.X, c.Z, mob.X, mob.Z) > AttackRange * 4) return;
            int damage = Math.Max(1, mob.Level * 3 + 2 - c.Sta / 2);
            c.Hp = Math.Max(0, c.Hp - damage);
            s.Send(Msg.CrowAttack, new PacketWriter().I32(mob.GaeaId).I32(c.ChaNum).I32(damage).I32(c.Hp).I32(c.MaxHp).U8(0));
            if (c.Hp == 0) GoDown(s);
            else SendVitals(s);
        }

        private void SendVitals(Session s)
        {
            Character c = s.InWorld;
            SendToMap(s, Msg.PlayerVitals, new PacketWriter().I32(c.ChaNum).I32(c.Hp).I32(c.MaxHp).I32(c.Down ? 1 : 0).I32(c.Mp), true);
            SendPartyMemberUpdate(s);
        }

        private void GoDown(Session s)
        {
            Character c = s.InWorld;
            c.Down = true;
            SendVitals(s);
            EndPkStreak(s);
            long lost = ExpLost(c);
            s.Send(Msg.ResurrectInfo, new PacketWriter()
                .I32(ReviveCheckpoint | ReviveRecoverExp)
                .F32(30f).F32(0f)
                .I64(lost).I64(lost).I64(lost * ReviveMoneyPerExp)
                .I32(StartMapId));
            SendToMap(s, Msg.ActionStateBrd, new PacketWriter().I32(c.ChaNum).I32(ActionDie).I32(0).I32(0), false);
            Log(s, $"{c.Name} went down");
        }

        /// <summary>EXP a fall costs: a tenth of the EXP held, never below 0.</summary>
        private static long ExpLost(Character c) => Math.Max(0L, c.Exp / 10);

        /// <summary>
        /// RESURRECT_REQ: int type (1 checkpoint, 2 recover EXP) -> RESURRECT_FB: int type, int
        /// result, long EXP recovered, long money paid. A checkpoint revive loses the EXP and goes
        /// to the start gate (MAP_CHANGE); a recovery pays money, keeps the EXP and stands up in
        /// place. Either way PLAYER_VITALS stands the character up and ACTION_STATE_BRD tells the others.
        /// </summary>
        [Packet(Msg.ResurrectReq)]
        private void OnResurrect(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int type = r.I32();
            if (c == null || !r.Ok) return;
            if (!c.Down)
            {
                s.Send(Msg.ResurrectFb, new PacketWriter().I32(type).I32(ReviveNotDown).I64(0).I64(0));
                return;
            }
            long lost = ExpLost(c), paid = 0, recovered = 0;
            if (type == ReviveRecoverExp)
            {
                paid = lost * ReviveMoneyPerExp;
                if (c.Money < paid)
                {
                    s.Send(Msg.ResurrectFb, new PacketWriter().I32(type).I32(ReviveNoMoney).I64(0).I64(0));
                    return;
                }
                c.Money -= paid;
                recovered = lost;
            }
            else if (type == ReviveCheckpoint) c.Exp -= lost;
            else
            {
                s.Send(Msg.ResurrectFb, new PacketWriter().I32(type).I32(ReviveNotAllowed).I64(0).I64(0));
                return;
            }
            c.Down = false;
            c.Hp = c.MaxHp;
            c.Mp = c.MaxMp;
            c.Sp = c.MaxSp;
            Store.Save();
            s.Send(Msg.ResurrectFb, new PacketWriter().I32(type).I32(ReviveOk).I64(recovered).I64(paid));
            SendVitals(s);
            SendToMap(s, Msg.ActionStateBrd, new PacketWriter().I32(c.ChaNum).I32(ActionIdle).I32(0).I32(0), false);
            SendExp(s, false);
            if (type == ReviveCheckpoint) MoveToSchoolStart(s);
            Log(s, $"{c.Name} revived ({type})");
        }

        /// <summary>
        /// PLAYER_EXP: int chaNum, long exp, long expToNext, int level, statPoints, skillPoints, hp, maxHp,
        /// mp, maxMp, stamina, maxStamina, byte levelUp (57 bytes).
        /// </summary>
        private void GiveExp(Session s, long amount)
        {
            Character c = s.InWorld;
            c.Exp += amount;
            bool up = false;
            while (c.Exp >= ExpToNext(c.Level))
            {
                c.Exp -= ExpToNext(c.Level);
                c.Level++;
                c.StatPoint += 3;
                c.SkillPoint += 1;
                c.MaxHp += 12; c.MaxMp += 6; c.MaxSp += 4;
                c.Hp = c.MaxHp; c.Mp = c.MaxMp; c.Sp = c.MaxSp;
                up = true;
            }
            Store.Save();
            SendExp(s, up);
            if (up) QuestObjectives(s);
        }

        private void SendExp(Session s, bool levelUp)
        {
            Character c = s.InWorld;
            s.Send(Msg.PlayerExp, new PacketWriter().I32(c.ChaNum).I64(c.Exp).I64(ExpToNext(c.Level)).I32(c.Level)
                .I32(c.StatPoint).I32(c.SkillPoint).I32(c.Hp).I32(c.MaxHp).I32(c.Mp).I32(c.MaxMp).I32(c.Sp).I32(c.MaxSp)
                .U8(levelUp ? (byte)1 : (byte)0));
            SendPartyMemberUpdate(s);
        }

        // ------------------------------------------------------------------ drops and items

        /// <summary>
        /// ITEM_DROP: int mapId, int dropNum, int mid, int sid, int count, float x, y, z, int owner
        /// chaNum, int owner party, byte grade, to everyone on the map.
        /// </summary>
        private void DropItem(Session s, int mapId, float x, float y, float z, int mid, int sid, int count)
        {
            Character c = s.InWorld;
            var drop = new Drop
            {
                DropNum = nextDropNum++, MapId = mapId, Mid = mid, Sid = sid, Count = count, OwnerChaNum = c.ChaNum,
                X = x, Y = y, Z = z, Channel = s.Channel,
            };
            drops[drop.DropNum] = drop;
            SendToMap(s, Msg.ItemDrop, new PacketWriter().I32(drop.MapId).I32(drop.DropNum).I32(mid).I32(sid).I32(count)
                .F32(drop.X).F32(drop.Y).F32(drop.Z).I32(c.ChaNum).I32(0).U8(0), true);
        }

        /// <summary>A drop the player took: off the ground, ITEM_DROP_GONE to the map and PICKUP_ITEM_ACK 0 (taken).</summary>
        private void TakeDrop(Session s, int dropNum, Drop drop)
        {
            drops.Remove(dropNum);
            SendToMap(s, Msg.ItemDropGone, new PacketWriter().I32(dropNum).I32(s.InWorld.ChaNum), true);
            s.Send(Msg.PickupItemAck, new PacketWriter().I32(0).I32(drop.Mid).I32(drop.Sid).I32(drop.Count));
        }

        /// <summary>
        /// PICKUP_ITEM: int dropNum, byte byPet -> ITEM_DROP_GONE (int dropNum, int taker) to the
        /// map, PICKUP_ITEM_ACK (int result 0 taken / 1 bag full / 2 gone, int mid, sid, count) and
        /// the new PLAYER_ITEMS. A stack of the same item grows; otherwise the first free cell takes it.
        /// </summary>
        [Packet(Msg.PickupItem)]
        private void OnPickup(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int dropNum = r.I32();
            if (c == null || !r.Ok) return;
            if (!drops.TryGetValue(dropNum, out Drop drop) || drop.MapId != c.MapId || drop.Channel != s.Channel)
            {
                s.Send(Msg.PickupItemAck, new PacketWriter().I32(2).I32(0).I32(0).I32(0));
                return;
            }
            if (QuestItemPickedUp(s, dropNum, drop)) return;
            Item stack = c.Items.FirstOrDefault(i => i.Slot < 0 && i.Mid == drop.Mid && i.Sid == drop.Sid);
            if (stack != null) stack.Count += drop.Count;
            else
            {
                int cell = FreeCell(c);
                if (cell < 0)
                {
                    s.Send(Msg.PickupItemAck, new PacketWriter().I32(1).I32(drop.Mid).I32(drop.Sid).I32(drop.Count));
                    return;
                }
                c.Items.Add(new Item { Cell = cell, Mid = drop.Mid, Sid = drop.Sid, Count = drop.Count, Guid = Store.NewGuid() });
            }
            Store.Save();
            TakeDrop(s, dropNum, drop);
            SendItems(s);
        }

        public const int BagCells = 60;

        private static int FreeCell(Character c)
        {
            for (int cell = 0; cell < UsableCells(c); cell++)
                if (BagItemAt(c, cell) == null) return cell;
            return -1;
        }

        /// <summary>ITEMS_REQ (empty) -> PLAYER_ITEMS.</summary>
        [Packet(Msg.ItemsReq)]
        private void OnItemsRequest(Session s, PacketReader r)
        {
            if (s.InWorld != null) SendItems(s);
        }

        /// <summary>
        /// SORT_INVENTORY (empty) -> PLAYER_ITEMS with the bag sorted: the client draws each row at
        /// its cell, so the rows take cells 0, 1, 2, ... in item order (mid, then sid; equal items
        /// keep their old order), and go out in that order too.
        /// </summary>
        [Packet(Msg.SortInventory)]
        private void OnSortInventory(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            List<Item> bag = c.Items.Where(i => i.Slot < 0).OrderBy(i => i.Mid).ThenBy(i => i.Sid).ThenBy(i => i.Cell).ToList();
            for (int cell = 0; cell < bag.Count; cell++) bag[cell].Cell = cell;
            c.Items.RemoveAll(i => i.Slot < 0);
            c.Items.AddRange(bag);
            Store.Save();
            SendItems(s);
        }

        /// <summary>
        /// PLAYER_ITEMS: int wornCount, per worn item int slot + item record; int bagCount, per bag
        /// item int cell + item record. The item record (WorldNet.TryReadItemRecord): int mid, int
        /// sid, int count, long guid, byte genType, byte gradeDamage, byte gradeDefense, 5 resist
        /// bytes, long bornTime, byte flags, byte option count (0 here).
        /// </summary>
        private void SendItems(Session s)
        {
            Character c = s.InWorld;
            var w = new PacketWriter();
            List<Item> worn = c.Items.Where(i => i.Slot >= 0).ToList();
            w.I32(worn.Count);
            foreach (Item i in worn) WriteItemRecord(w.I32(i.Slot), i);
            List<Item> bag = c.Items.Where(i => i.Slot < 0).ToList();
            w.I32(bag.Count);
            foreach (Item i in bag) WriteItemRecord(w.I32(i.Cell), i);
            s.Send(Msg.PlayerItems, w);
        }

        public static PacketWriter WriteItemRecord(PacketWriter w, Item i)
        {
            // flags: 1 a locked box, 2 wrapped (the wrapper's mid and sid follow the options); options are byte type + int value.
            w.I32(i.Mid).I32(i.Sid).I32(i.Count).I64(i.Guid).U8((byte)i.GenType).U8((byte)i.GradeDamage).U8((byte)i.GradeDefense)
                .Bytes(new byte[5]).I64(i.BornTime).U8((byte)((i.Wrapped ? 2 : 0) | (LockedBox(i) ? 1 : 0))).U8((byte)i.Options.Count);
            foreach (ItemOptionRoll o in i.Options) w.U8(o.Type).I32(o.Value);
            if (i.Wrapped) w.I32(i.WrapMid).I32(i.WrapSid);
            return w;
        }

        // ------------------------------------------------------------------ options

        /// <summary>REFER_CHAR_PUBLIC: byte allow - whether others may inspect this character's items.</summary>
        [Packet(Msg.ReferCharPublic)]
        private void OnReferCharPublic(Session s, PacketReader r)
        {
            byte allow = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            s.InWorld.InspectPublic = allow != 0;
            Store.Save();
        }

        private void OnWorldSessionClosed(Session s)
        {
            ForgetMobsOf(s);
        }
    }
}
