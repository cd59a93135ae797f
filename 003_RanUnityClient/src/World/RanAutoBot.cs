using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The auto-battle bot. While <see cref="RanBotSettings.Running"/> it keeps the character
    /// fighting on its own, as the bot window sets it up: drinks potions under the set
    /// percentages, keeps the buffs up, picks the nearest mob it may attack within its range of
    /// the anchor (or the whole map), opens with the bot skills and fights on with the normal
    /// attack, fights back whoever hits it first, picks up drops and walks back to the anchor
    /// when it has strayed. A move or attack by the player pauses it for a moment.
    /// </summary>
    public sealed class RanAutoBot : MonoBehaviour
    {
        private const float ThinkEvery = 0.25f;
        /// <summary>How long a player's own action holds the bot back.</summary>
        private const float PlayerActionPause = 3f;
        private const float PotionGap = 1.5f;
        private const float BuffGap = 60f;
        private const float PickupGap = 1f;
        private const float AnchorSlack = 6f;
        private const float WholeMapRange = 100000f;
        /// <summary>A target the character could not reach or hurt for this long is given up.</summary>
        private const float TargetTimeout = 20f;

        public static RanAutoBot Instance { get; private set; }

        private static float lastPlayerActionAt = -100f;
        private static int lastAttacker;
        private static float lastAttackedAt = -100f;

        private Transform player;
        private CombatController combat;
        private WorldNet net;

        private bool running;
        private Vector3 anchor;
        private int anchorMap;
        private double nextCheckAt;
        private float nextThink;
        private float nextPotionAt;
        private float nextPickupAt;
        private int target;
        private float targetSince;
        private readonly Dictionary<(int, int), float> buffCastAt = new Dictionary<(int, int), float>();
        private readonly HashSet<int> givenUp = new HashSet<int>();

        public bool IsRunning => running;

        public static RanAutoBot Attach(Transform worldRoot, Transform player, CombatController combat, WorldNet net)
        {
            var go = new GameObject("AutoBot");
            go.transform.SetParent(worldRoot, false);
            var bot = go.AddComponent<RanAutoBot>();
            bot.player = player;
            bot.combat = combat;
            bot.net = net;
            Instance = bot;
            // The bot's helpers live in the same world: the range ring, the walker it shares with
            // the quest navigation, and the junk seller that sells while it hunts.
            RanBotRangeVisualizer.Attach(worldRoot, player);
            RanQuestNavigator.Attach(worldRoot, player);
            RanAutoSell.Attach(worldRoot, player, bot, net);
            // A bot left running from before (the settings say so) carries on in this world.
            if (RanBotSettings.Running) bot.Begin();
            return bot;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>The player did something by hand (moved, cast): the bot holds back for a moment.</summary>
        public static void NotePlayerAction()
        {
            lastPlayerActionAt = Time.time;
        }

        /// <summary>A mob (gaea id) hit the character: the bot answers it first.</summary>
        public static void NoteAttackedBy(int gaeaId)
        {
            lastAttacker = gaeaId;
            lastAttackedAt = Time.time;
        }

        /// <summary>Starts hunting here: the current spot becomes the anchor.</summary>
        public void Begin()
        {
            BeginAt(player != null ? player.position : Vector3.zero, 0d);
        }

        /// <summary>Starts hunting around a kept anchor (after a reconnect).</summary>
        public void BeginAt(Vector3 at, double checkAt)
        {
            running = true;
            anchor = at;
            anchorMap = GameSession.MapId;
            nextCheckAt = checkAt;
            target = 0;
            givenUp.Clear();
            UpdateRing();
            RanAutoSell.SetBotRunning(true);
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            target = 0;
            combat?.BreakOff();
            RanBotRangeVisualizer.Instance?.SetAnchor(null);
            RanAutoSell.SetBotRunning(false);
        }

        /// <summary>The anchor kept for a reconnect: where, on which map, and when the bot next checks its stray.</summary>
        public bool TryGetAnchor(out Vector3 at, out int map, out double checkAt)
        {
            at = anchor;
            map = anchorMap;
            checkAt = nextCheckAt;
            return running;
        }

        private void UpdateRing()
        {
            RanBotRangeVisualizer ring = RanBotRangeVisualizer.Instance;
            if (ring == null) return;
            ring.SetAnchor(Anchored ? anchor : (Vector3?)null);
        }

        private void Update()
        {
            if (!running || player == null || Time.time < nextThink) return;
            nextThink = Time.time + ThinkEvery;
            if (!RanBotSettings.Running) { Stop(); return; }
            // A down character waits for the revive window (which the bot may answer itself).
            if (GameSession.IsDown) { target = 0; return; }
            if (Time.time - lastPlayerActionAt < PlayerActionPause) return;
            if (GameSession.MapId != anchorMap)
            {
                // A new map makes a new anchor.
                anchor = player.position;
                anchorMap = GameSession.MapId;
                UpdateRing();
            }

            DrinkPotions();
            if (KeepBuffs()) return;

            if (RanBotSettings.AutoPickup && Time.time >= nextPickupAt && (target == 0 || !MobAlive(target)))
            {
                nextPickupAt = Time.time + PickupGap;
                RanPickup.PickUpNearest();
            }

            if (target != 0 && (!MobAlive(target) || Time.time - targetSince > TargetTimeout))
            {
                if (MobAlive(target)) givenUp.Add(target);
                target = 0;
            }
            if (target == 0) target = PickTarget();
            if (target == 0)
            {
                ReturnToAnchor();
                return;
            }
            Fight();
        }

        private bool MobAlive(int gaeaId) => net != null && net.IsMobAlive(gaeaId);

        private float Range => RanBotSettings.WholeMap ? WholeMapRange : Mathf.Max(1f, RanBotSettings.Range);

        /// <summary>The bot keeps to its anchor: return is on, it hunts within a range (not the whole map) and does not stand still.</summary>
        private static bool Anchored => RanBotSettings.ReturnToAnchor && !RanBotSettings.WholeMap && !RanBotSettings.StandStill;

        private Vector3 Centre => Anchored ? anchor : player.position;

        private int PickTarget()
        {
            if (net == null) return 0;
            // Whoever hit the character lately is answered first, if it is still there.
            if (lastAttacker != 0 && Time.time - lastAttackedAt < 10f && MobAlive(lastAttacker) && !givenUp.Contains(lastAttacker))
            {
                int attacker = lastAttacker;
                lastAttacker = 0;
                targetSince = Time.time;
                return attacker;
            }
            float reach = RanBotSettings.StandStill ? Mathf.Min(Range, combat != null ? combat.CycleRange : 10f) : Range;
            int found = net.NearestAllowedMob(Centre, reach, (id, name, pos) =>
                !givenUp.Contains(id) && RanBotSettings.MayAttack(name));
            if (found != 0) targetSince = Time.time;
            return found;
        }

        private void Fight()
        {
            if (combat == null) return;
            if (combat.TargetGaeaId != target || combat.TargetIsPlayer) combat.SelectTarget(target);
            // The bot's skills go first whenever one is ready and in reach; else the plain attack.
            if (TryCastBotSkill()) return;
            combat.FightCurrentTarget();
        }

        private bool TryCastBotSkill()
        {
            RanSkillEffects fx = RanSkillEffects.Instance;
            if (fx == null || (fx.IsCasting && !fx.CanStartNextSkill) || GameSession.SkillGlobalDelayLeft > 0f) return false;
            foreach (var (mid, sid) in RanBotSettings.Skills)
            {
                if (mid == 0 && sid == 0) continue;
                int level = GameSession.SkillLevel(mid, sid);
                RanSkillTable.Skill skill = RanSkillTable.Get(mid, sid);
                if (skill == null || level <= 0 || !RanSkillCooldowns.IsReady(mid, sid)) continue;
                if (combat.ReachToTarget() > skill.TarRange + 6f) continue;
                RanSkillTable.LevelData data = skill.At(level);
                if (data != null && (GameSession.Mp < data.UseMp || GameSession.Hp <= data.UseHp)) continue;
                fx.BeginCast(skill, level, target, false);
                if (fx.IsCasting) RanSkillCooldowns.Begin(skill, level);
                return true;
            }
            return false;
        }

        /// <summary>Casts a set buff whose time is up; true while a buff cast went out this tick.</summary>
        private bool KeepBuffs()
        {
            if (!RanBotSettings.AutoBuff) return false;
            RanSkillEffects fx = RanSkillEffects.Instance;
            if (fx == null || fx.IsCasting || GameSession.SkillGlobalDelayLeft > 0f) return false;
            foreach (var (mid, sid) in RanBotSettings.Buffs)
            {
                if (mid == 0 && sid == 0) continue;
                int level = GameSession.SkillLevel(mid, sid);
                RanSkillTable.Skill skill = RanSkillTable.Get(mid, sid);
                if (skill == null || level <= 0 || !RanSkillCooldowns.IsReady(mid, sid)) continue;
                float life = skill.At(level)?.Life ?? 0f;
                float gap = life > 0f ? Mathf.Max(5f, life - 5f) : BuffGap;
                if (buffCastAt.TryGetValue((mid, sid), out float at) && Time.time - at < gap) continue;
                buffCastAt[(mid, sid)] = Time.time;
                fx.BeginCast(skill, level, GameSession.ChaNum, true);
                if (fx.IsCasting) RanSkillCooldowns.Begin(skill, level);
                return true;
            }
            return false;
        }

        private void DrinkPotions()
        {
            if (Time.time < nextPotionAt || net == null) return;
            if (Below(GameSession.Hp, GameSession.MaxHp, RanBotSettings.HpPercent)
                && Use(RanBotSettings.HpItemMid, RanBotSettings.HpItemSid)) return;
            if (Below(GameSession.Mp, GameSession.MaxMp, RanBotSettings.MpPercent)
                && Use(RanBotSettings.MpItemMid, RanBotSettings.MpItemSid)) return;
            if (Below(GameSession.Sp, GameSession.MaxSp, RanBotSettings.SpPercent)
                && Use(RanBotSettings.SpItemMid, RanBotSettings.SpItemSid)) return;
        }

        private static bool Below(int value, int max, int percent)
        {
            return percent > 0 && max > 0 && value * 100 < max * percent;
        }

        private bool Use(int mid, int sid)
        {
            if (mid == 0 && sid == 0) return false;
            foreach (GameSession.OwnedItem item in GameSession.Bag)
            {
                if (item.MainId != mid || item.SubId != sid || item.Count <= 0) continue;
                net.SendUseItem(mid, sid, item.Guid);
                nextPotionAt = Time.time + PotionGap;
                return true;
            }
            return false;
        }

        private void ReturnToAnchor()
        {
            if (!Anchored) return;
            PlayerMovement mover = PlayerMovement.LocalPlayer;
            if (mover == null) return;
            Vector3 d = anchor - player.position;
            d.y = 0f;
            if (d.magnitude > AnchorSlack && !mover.IsPlayerMoving) mover.MoveTo(anchor, AnchorSlack * 0.5f);
        }
    }
}
