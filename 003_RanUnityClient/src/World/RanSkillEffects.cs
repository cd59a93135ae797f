using System.Collections;
using System.Collections.Generic;
using System.IO;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Skill casting and the effects around it. For the player's own casts it runs the cast
    /// (motion, self effects, the request to the server, the window in which the next skill may
    /// follow); for everyone it plays the effects the server reports: other players' and mobs'
    /// casts, hits, crushing blows, hold-outs and delayed actions. Effects are prefabs of the
    /// map bundles ("Effects/name"); an effect that is not built is skipped.
    /// </summary>
    public sealed class RanSkillEffects : MonoBehaviour
    {
        public static RanSkillEffects Instance { get; private set; }

        /// <summary>Effects alive now (all instances this class spawned and has not seen end).</summary>
        public static int LiveCount
        {
            get
            {
                live.RemoveAll(l => l.Fx == null);
                return live.Count;
            }
        }

        /// <summary>The share of a cast after which the next skill may start (the motion's tail is cut).</summary>
        private const float NextSkillFraction = 0.7f;

        /// <summary>The share of a cast after which an attack may chain into it.</summary>
        private const float ChainFraction = 0.5f;

        private const float DefaultLifetime = 2f;
        private const float MaxLifetime = 12f;

        private sealed class Live
        {
            public GameObject Fx;
            /// <summary>Player ChaNum (crow 0) or mob gaea id (crow 2) the effect belongs to.</summary>
            public int Owner;
            public int OwnerCrow;
        }

        private static readonly List<Live> live = new List<Live>();
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> missing = new HashSet<string>();

        private Transform player;
        private float unitScale = 1f;
        private int localFxDepth;

        private RanSkillTable.Skill castSkill;
        private float castStartedAt;
        private float castLength;

        public Transform PlayerTransform => player;

        public bool IsCasting => castSkill != null && Time.time - castStartedAt < castLength;

        /// <summary>Whether the running cast is far enough along for the next skill to start.</summary>
        public bool CanStartNextSkill => !IsCasting || Time.time - castStartedAt >= castLength * NextSkillFraction;

        /// <summary>Whether the running cast may be cut by a chained attack.</summary>
        public bool CanChainSkill => !IsCasting || Time.time - castStartedAt >= castLength * ChainFraction;

        public static RanSkillEffects Attach(Transform worldRoot, Transform player, float characterHeight)
        {
            var go = new GameObject("SkillEffects");
            go.transform.SetParent(worldRoot, false);
            var fx = go.AddComponent<RanSkillEffects>();
            fx.player = player;
            fx.unitScale = characterHeight > 1f ? characterHeight / 20f : 1f;
            Instance = fx;
            return fx;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            foreach (Live l in live)
                if (l.Fx != null) Destroy(l.Fx);
            live.Clear();
        }

        /// <summary>Drops the loaded prefabs; the next world loads its own.</summary>
        public static void FlushPrefabCache()
        {
            prefabs.Clear();
            missing.Clear();
        }

        /// <summary>
        /// How long an effect object runs: its longest particle lifetime, at least
        /// <paramref name="atLeast"/>, capped so a looping effect is still removed.
        /// </summary>
        public static float Lifetime(GameObject fx, float atLeast = 0f)
        {
            if (fx == null) return Mathf.Max(atLeast, DefaultLifetime);
            float longest = 0f;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                longest = Mathf.Max(longest, ps.main.startLifetime.constantMax);
            float length = longest > 0f ? longest : RanEffectParams.Float(fx.name, "lifetime", DefaultLifetime);
            return Mathf.Clamp(Mathf.Max(length, atLeast), 0.1f, Mathf.Max(MaxLifetime, atLeast));
        }

        /// <summary>The element the player's weapon strikes with (its state blow).</summary>
        public static int LocalWeaponElement()
        {
            RanItemTable.Item weapon = RanItemTable.Get(GameSession.WeaponMid, GameSession.WeaponSid);
            return RanCharEffects.ElementOfBlow(weapon?.StateBlow != null ? weapon.StateBlow.Type : 0);
        }

        /// <summary>A player left or cancelled: their effects end, and so does a cast of ours.</summary>
        public static void OnCasterGone(int chaNum)
        {
            RemoveOwned(chaNum, 0);
            if (Instance != null && chaNum == GameSession.ChaNum) Instance.CancelCast();
        }

        public static void OnCrowGone(int gaeaId)
        {
            RemoveOwned(gaeaId, 2);
        }

        private static void RemoveOwned(int owner, int crow)
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Live l = live[i];
                if (l.Fx == null) { live.RemoveAt(i); continue; }
                if (l.Owner != owner || l.OwnerCrow != crow) continue;
                Destroy(l.Fx);
                live.RemoveAt(i);
            }
        }

        // ---------------------------------------------------------------- own casts

        /// <summary>
        /// Starts the player's cast: the request to the server (with the second-part targets
        /// of a multi-target skill), the cast motion and the effects on the caster. A cast that
        /// may not start yet is dropped; <see cref="IsCasting"/> then tells the caller.
        /// </summary>
        public void BeginCast(RanSkillTable.Skill skill, int level, int target, bool? targetIsPlayer)
        {
            if (skill == null || GameSession.IsDown) return;
            if (IsCasting && !CanStartNextSkill) return;
            bool isPlayer = targetIsPlayer ?? (CombatController.Instance != null && CombatController.Instance.TargetIsPlayer
                && CombatController.Instance.TargetGaeaId == target);

            WorldNet net = WorldNet.Instance;
            if (net != null)
            {
                List<RanSkillTargeting.Target> second = skill.HasSubSkill
                    ? RanSkillTargeting.SecondTargets(skill, level, target, isPlayer) : null;
                net.SendSkillCast(skill.MainId, skill.SubId, level, target, targetIsPlayer, second);
            }
            GameSession.NoteSkillCastSent();

            Animator anim = PlayerMovement.LocalPlayer != null ? PlayerMovement.LocalPlayer.Animator : null;
            castSkill = skill;
            castStartedAt = Time.time;
            castLength = RanSkillAnimation.LengthOf(anim, skill);
            if (anim != null)
            {
                string clip = RanSkillAnimation.ClipOf(anim, skill);
                if (!string.IsNullOrEmpty(clip)) anim.Play(clip);
                else anim.SetTrigger("Skill");
            }

            // The caster's own body and ground effects play at once; the target's at the impact.
            BeginLocalFx();
            PlaySelf(skill, player, GameSession.ChaNum, 0, LocalWeaponElement());
            EndLocalFx();
            if (target != 0 && skill.ImpactTarget != RanSkillTable.TarSelf)
                StartCoroutine(ImpactLater(skill, target, isPlayer ? 0 : 2, LocalWeaponElement(),
                    Mathf.Max(0f, skill.DelayForDamage)));
        }

        public void CancelCast()
        {
            castSkill = null;
            castLength = 0f;
        }

        // ---------------------------------------------------------------- spawning

        /// <summary>Marks the spawns between this and <see cref="EndLocalFx"/> as the player's own (effect option).</summary>
        public void BeginLocalFx() { localFxDepth++; }

        public void EndLocalFx() { if (localFxDepth > 0) localFxDepth--; }

        /// <summary>Plays an effect once at a place (under <paramref name="parent"/> when given); removed when it has run.</summary>
        public GameObject SpawnOneShot(string effect, Vector3 position, Transform parent)
        {
            GameObject fx = Spawn(effect, position, parent, localFxDepth > 0);
            if (fx != null) Destroy(fx, Lifetime(fx));
            return fx;
        }

        /// <summary>Spawns an effect that stays on its holder (an aura) until the caller removes it.</summary>
        public GameObject SpawnHeld(string effect, Vector3 position, Transform holder, RanSkillTable.Skill skill)
        {
            bool mine = holder != null && holder == player;
            return Spawn(effect, position, holder, mine);
        }

        private GameObject Spawn(string effect, Vector3 position, Transform parent, bool mine, int owner = 0, int ownerCrow = -1)
        {
            if (string.IsNullOrEmpty(effect) || !RanSkillFxOption.Admit(mine)) return null;
            GameObject prefab = PrefabOf(effect);
            if (prefab == null) return null;
            GameObject fx = Instantiate(prefab, position, parent != null ? parent.rotation : Quaternion.identity);
            fx.name = prefab.name;
            if (parent != null) fx.transform.SetParent(parent, true);
            fx.transform.localScale = fx.transform.localScale * unitScale;
            live.Add(new Live { Fx = fx, Owner = owner, OwnerCrow = ownerCrow });
            return fx;
        }

        private static GameObject PrefabOf(string effect)
        {
            string name = Path.GetFileNameWithoutExtension(effect.Replace('\\', '/'));
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out GameObject cached)) return cached;
            if (missing.Contains(name)) return null;
            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + name);
            if (prefab == null)
            {
                missing.Add(name);
                Debug.Log("[SkillFX] Effects/" + name + " is not built - not shown.");
                return null;
            }
            prefabs[name] = prefab;
            return prefab;
        }

        // ---------------------------------------------------------------- server-reported effects

        /// <summary>The generic struck-flash on a mob that took damage.</summary>
        public void PlayHitEffectOnTarget(int gaeaId)
        {
            Transform at = BodyOf(gaeaId, 2);
            if (at == null) return;
            Spawn(RanCharEffects.EgpFor("strHIT_EFFECT"), at.position, null, false, gaeaId, 2);
        }

        public void PlayCrushingBlow(int target, int targetCrow, int attacker, int attackerCrow)
        {
            Transform at = BodyOf(target, targetCrow);
            if (at == null) return;
            bool mine = attackerCrow == 0 && attacker == GameSession.ChaNum || targetCrow == 0 && target == GameSession.ChaNum;
            Spawn(RanCharEffects.EgpFor("strCRUSHING_BLOW_EFFECT"), at.position, null, mine, target, targetCrow);
        }

        /// <summary>A hold-out (the target is held in place for <paramref name="hold"/> ms of motion).</summary>
        public void PlayHoldout(int target, int targetCrow, int attacker, int attackerCrow, int hold)
        {
            Transform at = BodyOf(target, targetCrow);
            if (at == null || hold <= 0) return;
            bool mine = targetCrow == 0 && target == GameSession.ChaNum || attackerCrow == 0 && attacker == GameSession.ChaNum;
            GameObject fx = Spawn(RanCharEffects.EgpFor("strHOLDOUT_EFFECT"), at.position, at, mine, target, targetCrow);
            if (fx != null) Destroy(fx, Mathf.Max(0.2f, hold / 1000f));
        }

        /// <summary>
        /// A plain weapon hit landing after <paramref name="delay"/>: the weapon's target effect
        /// at the target's feet and its body effect on it, else the element's generic hit.
        /// </summary>
        public void PlayPlainHit(Transform attacker, int targetGaeaId, int targetCrow, GameObject projectile, int element,
            string targetEffect, string bodyEffect, bool ranged, float delay)
        {
            if (targetGaeaId == 0) return;
            bool mine = attacker != null && attacker == player;
            StartCoroutine(PlainHitLater(targetGaeaId, targetCrow, element, targetEffect, bodyEffect, mine, Mathf.Max(0f, delay)));
        }

        private IEnumerator PlainHitLater(int target, int crow, int element, string targetEffect, string bodyEffect, bool mine, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            Transform at = BodyOf(target, crow);
            if (at == null) yield break;
            bool any = false;
            if (!string.IsNullOrEmpty(targetEffect)) any |= Spawn(targetEffect, at.position, null, mine, target, crow) != null;
            if (!string.IsNullOrEmpty(bodyEffect)) any |= Spawn(bodyEffect, at.position, at, mine, target, crow) != null;
            if (!any) Spawn(RanCharEffects.EgpFor("strHIT_EFFECT"), at.position, null, mine, target, crow);
        }

        /// <summary>Another player's cast, as the server reports it.</summary>
        public void PlayRemoteCast(int casterId, RanSkillTable.Skill skill, int targetId, int level, int hand, Vector3? at,
            float objScale, List<(int type, int value)> rate, int emvset)
        {
            if (skill == null) return;
            RemotePlayer caster = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(casterId) : null;
            Transform body = caster != null ? caster.transform : null;
            if (body == null) return;
            PlaySelf(skill, body, casterId, 0, 0);
            if (at.HasValue && skill.Effects?.TargetZone != null)
            {
                foreach (RanSkillTable.EffectGroup group in skill.Effects.TargetZone)
                    Spawn(group?.For(0), at.Value, null, false, casterId, 0);
            }
            if (targetId != 0)
                StartCoroutine(ImpactLater(skill, targetId, RemotePlayerManager.Instance?.GetPlayer(targetId) != null ? 0 : 2, 0,
                    Mathf.Max(0f, skill.DelayForDamage)));
        }

        /// <summary>A mob's cast: its own effect file (or the override the server names), then the impact.</summary>
        public void PlayCrowCast(int crowId, Transform root, RanSkillTable.Skill skill, int target, Vector3 targetPosition,
            List<(int type, int target)> recipients, float[] animSpeeds, int fxKind, string fxOverride, string cbSound,
            int flashAnim, float timeScale, RanClipSound.Clip castClip)
        {
            if (root == null) return;
            if (!string.IsNullOrEmpty(fxOverride)) Spawn(fxOverride, root.position, root, false, crowId, 2);
            else if (skill != null) PlaySelf(skill, root, crowId, 2, 0);
            float delay = skill != null ? Mathf.Max(0f, skill.DelayForDamage) / Mathf.Max(0.01f, timeScale) : 0.3f;
            if (recipients != null && recipients.Count > 0)
            {
                foreach (var (type, who) in recipients)
                    if (skill != null) StartCoroutine(ImpactLater(skill, who, type, 0, delay));
            }
            else if (skill != null && target != 0)
            {
                StartCoroutine(ImpactLater(skill, target, 0, 0, delay));
            }
        }

        /// <summary>A delayed part of a skill (a second strike) at its point.</summary>
        public void PlayDelayedAction(RanSkillTable.Skill skill, int targetGaeaId, int delayStep, int effectResult,
            Vector3 position, List<int> effects)
        {
            if (skill?.Effects == null) return;
            RanSkillTable.EffectGroup[] zone = skill.Effects.TargetZone;
            if (zone != null && zone.Length > 0)
            {
                RanSkillTable.EffectGroup group = zone[Mathf.Clamp(delayStep, 0, zone.Length - 1)];
                Spawn(group?.For(0), position, null, false);
            }
            if (targetGaeaId != 0) PlayTargetBody(skill, targetGaeaId, 2, 0, false);
        }

        // ---------------------------------------------------------------- pieces

        private void PlaySelf(RanSkillTable.Skill skill, Transform body, int owner, int ownerCrow, int element)
        {
            if (skill?.Effects == null || body == null) return;
            bool mine = body == player;
            if (skill.Effects.SelfBody != null)
                Spawn(skill.Effects.SelfBody.For(element), body.position, body, mine, owner, ownerCrow);
            if (skill.Effects.SelfZone != null)
                foreach (RanSkillTable.EffectGroup group in skill.Effects.SelfZone)
                    Spawn(group?.For(element), body.position, null, mine, owner, ownerCrow);
        }

        private IEnumerator ImpactLater(RanSkillTable.Skill skill, int target, int crow, int element, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            bool mine = crow == 0 && target == GameSession.ChaNum;
            Transform at = BodyOf(target, crow);
            if (at == null || skill?.Effects == null) yield break;
            if (skill.Effects.Target != null) Spawn(skill.Effects.Target.For(element), at.position, null, mine, target, crow);
            PlayTargetBody(skill, target, crow, element, mine);
        }

        private void PlayTargetBody(RanSkillTable.Skill skill, int target, int crow, int element, bool mine)
        {
            Transform at = BodyOf(target, crow);
            if (at == null || skill.Effects?.TargetBody == null) return;
            foreach (RanSkillTable.EffectGroup group in skill.Effects.TargetBody)
            {
                // Passive groups are auras, which the buff display holds.
                if (group == null || group.When == RanSkillTable.TimePassive) continue;
                Spawn(group.For(element), at.position, at, mine, target, crow);
            }
        }

        /// <summary>The transform of a player (crow 0) or a mob (any other crow).</summary>
        private Transform BodyOf(int id, int crow)
        {
            if (id == 0) return null;
            if (crow == 0)
            {
                if (id == GameSession.ChaNum) return player;
                RemotePlayer rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(id) : null;
                return rp != null ? rp.transform : null;
            }
            return WorldNet.Instance != null ? WorldNet.Instance.MobRoot(id) : null;
        }
    }
}
