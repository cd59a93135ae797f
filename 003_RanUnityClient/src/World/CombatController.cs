using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// Combat controller: tap-to-select, F auto-attack, send GCTRL_ATTACK
    /// { idTarget, anim, crow }.
    /// </summary>
    public sealed class CombatController : MonoBehaviour
    {
        const float AcquireMarginInHeights = 6f;
        const float ReservationTimeout = 8f;

        Transform player;
        Camera worldCamera;
        WorldNet net;
        PlayerMovement movement;

        int targetGaeaId;
        bool targetIsPlayer;
        bool autoAttacking;
        bool playerInterrupted;

        GameObject selectionRing;
        GameObject headMarker;
        GameObject duelRing;
        Transform ringRoot;

        /// <summary>
        /// The start value lies far in the past, so the first swing is never held back by the
        /// clock.
        /// </summary>
        float lastAttackAt = -999f;
        float[] strikeFractions = Array.Empty<float>();
        float[] attackClipLengths = Array.Empty<float>();
        int attackVariantCount = 1;

        GameObject projectilePrefab;
        string projectileEffect;

        Action reservedCast;
        float reservedReach;
        int reservedTarget;
        bool reservedIsPlayer;
        // A revive: the reserved player is walked to while down.
        bool reservedCorpse;
        float reservedUntil;
        bool autoAfterReservedCast;

        RanSkillEffects skillEffects;

        bool drawnState;
        bool drawnStateValid;
        GameObject drawnFor;
        /// <summary>
        /// -1 can never equal a dress generation, so the first tick always applies the drawn state.
        /// </summary>
        int drawnGeneration = -1;

        /// <summary>When set, a tap that hits nothing selects the nearest target.</summary>
        public static bool TapMissPicksNearest = true;

        static readonly Color RingColor = new Color(0.72f, 0.28f, 0.98f);
        static readonly Color HeadMarkerColor = new Color(1f, 0.22f, 0.18f);

        public static CombatController Instance { get; private set; }

        /// <summary>Gaea id of the current attack target (mob or other player).</summary>
        public int TargetGaeaId => targetGaeaId;

        /// <summary>True when the current target is a player, not a mob.</summary>
        public bool TargetIsPlayer => targetIsPlayer;

        /// <summary>Where the current target is. Mobs and players live in different registries.</summary>
        Vector3? TargetPosition()
        {
            if (!targetIsPlayer)
                return net != null ? net.MobPosition(targetGaeaId) : null;

            var other = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
            return other != null ? other.transform.position : (Vector3?)null;
        }

        /// <summary>False once a target is dead, gone from view or otherwise unreachable.</summary>
        bool TargetAlive()
        {
            if (targetGaeaId == 0) return false;
            if (!targetIsPlayer) return net != null && net.IsMobAlive(targetGaeaId);

            var other = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
            if (other == null || other.IsDown) return false;
            var hp = RanPvpClient.RemoteHpOf(targetGaeaId);
            // A player with no hp report counts as alive. IsCorpse reads the same absence the
            // other way, so an unknown player is neither a corpse nor dead.
            return !hp.HasValue || hp.Value.now > 0;
        }

        // ---------- Attack timing ----------

        const float BaseAttackSpeed = 1f;

        /// <summary>Swing-rate multiplier.</summary>
        float AttackSpeed => LocalAttackSpeed;

        /// <summary>
        /// Swing-rate multiplier from the player's session stats; when those are missing,
        /// the question-item buff is the best local stand-in.
        /// </summary>
        public static float LocalAttackSpeed
        {
            get
            {
                if (GameSession.HasAttackSpeed)
                    return GameSession.AttackSpeed;

                var question = RanQuestionItemDisplay.Instance;
                if (question == null) return BaseAttackSpeed;

                int t = question.ActiveType;
                if (t != 2 && t != 10) return BaseAttackSpeed;

                // Only question-item types 2 and 10 change the rate. ActiveParam2 is read as a
                // percentage, so 25 gives 1.25.
                return BaseAttackSpeed + question.ActiveParam2 / 100f;
            }
        }

        /// <summary>True while the last swing's clip is still playing.</summary>
        public bool IsSwinging => Time.time - lastAttackAt < currentSwingDuration;

        static readonly HashSet<string> reportedMissingProjectiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the GameObject prefab of a weapon's projectile effect from Effects/, named
        /// after the effect file without its extension.
        /// </summary>
        internal static GameObject LoadProjectile(string effectFile, RanAniSubType subtype)
        {
            if (string.IsNullOrEmpty(effectFile)) return null;

            // Only the last extension is cut. A name that starts with its only dot is kept whole.
            int dot = effectFile.LastIndexOf('.');
            string baseName = dot > 0 ? effectFile.Substring(0, dot) : effectFile;
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + baseName);
            if (prefab != null) return prefab;

            // A bow without its own prefab falls back to the generic Arrow_ASN0004, which
            // keeps the shot visible instead of skipping the effect.
            if (subtype == RanAniSubType.Bow)
            {
                prefab = RanMapBundles.Load<GameObject>("Effects/Arrow_ASN0004");
                if (prefab != null)
                {
                    // The set is static and case-insensitive, so each missing effect is reported
                    // once per process, not once per shot.
                    if (reportedMissingProjectiles.Add(baseName))
                        Debug.LogWarning(
                            $"[Combat] weapon asks for projectile effect '{effectFile}' but " +
                            $"Resources/Effects/{baseName} does not exist - falling back to " +
                            $"Arrow_ASN0004. Run RAN Mobile > Build Skill Effects.");
                    return prefab;
                }
            }

            if (reportedMissingProjectiles.Add(baseName))
                Debug.LogError(
                    $"[Combat] {subtype} asks for projectile effect '{effectFile}' and " +
                    $"Resources/Effects/{baseName} does not exist, so this weapon fires nothing " +
                    $"visible. Run RAN Mobile > Build Skill Effects.");
            return null;
        }

        float currentSwingDuration;

        int attackVariantNext;

        /// <summary>True when the last swing played its own clip sound.</summary>
        bool lastSwingClipSounded;

        RanAniSubType weaponSubtype;

        /// <summary>Weapon subtype the range test uses; follows equipment changes.</summary>
        RanAniSubType rangeSubtype;

        /// <summary>True once equipment has changed since rangeSubtype was last resolved.</summary>
        bool rangeDirty = true;

        void MarkRangeDirty() => rangeDirty = true;

        RanAniSubType RangeSubtype
        {
            get
            {
                // This is resolved lazily and cached until an equipment, fashion or appearance
                // event sets rangeDirty.
                if (!rangeDirty) return rangeSubtype;
                rangeDirty = false;

                // Main-hand and off-hand weapon slots.
                var mainItem = GameSession.HeldAt(5);
                var subItem = GameSession.HeldAt(6);
                // Until items have arrived, or with an empty main hand, the subtype resolved at
                // attach time is used. The off-hand contributes only when it holds something.
                if (GameSession.ItemsReceived && mainItem.Count > 0)
                    rangeSubtype = RanWeaponSubtype.Resolve(
                        mainItem.MainId, mainItem.SubId, subItem.Count > 0 ? subItem.MainId : 0,
                        subItem.Count > 0 ? subItem.SubId : 0, GameSession.ClassIndex);
                else
                    rangeSubtype = weaponSubtype;
                return rangeSubtype;
            }
        }

        /// <summary>
        /// How close the attacker has to stand before a swing counts: a body allowance,
        /// the weapon's own attack range, a fixed margin and the long-range bonus.
        /// </summary>
        public float ReachTo(int gaeaId)
        {
            int psyRange = (int)GameSession.RangePsyLong;
            if (targetIsPlayer && gaeaId == targetGaeaId)
            {
                // Reach against a held player is 8 + weapon range + 9 + the long-range bonus. A
                // range of 20 with no bonus gives 37. This branch applies only when gaeaId is the
                // player currently held.
                float reach = 8f + RanWeaponSubtype.AttackRange(RangeSubtype) +
                              9f + psyRange;
                // A negative sum falls back to 17, which equals the reach with a zero weapon range
                // and no bonus.
                return reach < 0f ? 17f : reach;
            }
            // Mob reach starts from a quarter of the mob's body height. Without a net, a quarter
            // of our own height is used.
            float targetHeight = net != null ? net.MobBodyHeight(gaeaId) * 0.25f : playerHeight * 0.25f;
            // A mob 40 tall with a weapon range of 20 and no bonus gives 10 + 4 + 20 + 4 = 38.
            float mobReach = targetHeight + 4f + RanWeaponSubtype.AttackRange(RangeSubtype) + 4f + psyRange;
            // A negative sum falls back to the body allowance plus both fixed margins (8).
            return mobReach < 0f ? targetHeight + 8f : mobReach;
        }

        /// <summary>Acquire range: full chase reach plus a margin of player heights.</summary>
        float AcquireRange => ReachTo(targetGaeaId) + playerHeight * AcquireMarginInHeights;

        /// <summary>Full-reach target radius for the cycle button.</summary>
        public float CycleRange => AcquireRange;

        /// <summary>
        /// Target for the skill a key or button just named, or 0 for none. Hold what is selected while
        /// it is still alive and wanted, otherwise take the nearest in full cast range. Selection and
        /// attack order are untouched, so pressing a skill does not start auto-attack.
        /// </summary>
        public int AcquireSkillTarget(float reach)
        {
            if (net == null || player == null) return 0;
            // A held live target wins unless a duel needs a different one.
            if (targetGaeaId != 0 && TargetAlive() && !DuelTargetWrong) return targetGaeaId;

            // A freshly dead target must not be reported as one.
            DropDeadTarget();
            if (!AcquireAndSelect(reach)) return 0;
            return targetGaeaId; // still 0 while a duel alone is being waited out
        }

        /// <summary>Clear a selection whose target just died, so the next cast retargets.</summary>
        public bool DropDeadTarget()
        {
            if (targetGaeaId == 0 || TargetAlive()) return false;
            targetGaeaId = 0;
            targetIsPlayer = false;
            autoAttacking = false;
            if (selectionRing != null) selectionRing.SetActive(false);
            return true;
        }

        /// <summary>
        /// Snap to the nearest target when a tap misses everything. Only while head lock is on
        /// and the skill bar is the touch one.
        /// </summary>
        void SelectNearestOnTapMiss()
        {
            if (!TapMissPicksNearest || !RanGameOptions.HeadLockUse || RanPcSkillBar.UsesPcLayout) return;
            AcquireAndSelect();
        }

        /// <summary>
        /// Ally target for a supportive skill: a held live ally the skill accepts, else the
        /// nearest party mate, else the caster.
        /// </summary>
        public int AcquireAllyTarget(float reach, bool anybody, bool preferSelf = false)
        {
            // The && binds tighter than the ||. A held live player is kept when the skill accepts
            // anyone and self is not preferred, or when the held player is the caster, or when the
            // held player is a party mate. With preferSelf set, a held party mate is still kept.
            int self = GameSession.ChaNum;
            // A standing ally target is kept only by the skills that accept anyone.
            if (targetIsPlayer && targetGaeaId != 0 && TargetAlive() &&
                (anybody && !preferSelf || targetGaeaId == self || RanPartyClient.IsPartyMate(targetGaeaId)))
                return targetGaeaId;

            if (!anybody && !preferSelf)
            {
                // The party search runs only for party-only skills. Skills that accept anyone, and
                // skills that prefer self, go straight to self.
                int mate = AcquireNearestPartyMate(Mathf.Max(AcquireRange, reach));
                if (mate != 0) return mate;
            }
            // Untargeted falls back to self.
            return self;
        }

        /// <summary>
        /// Target a revive skill accepts: a held corpse that is a party mate or, on a
        /// battlefield, a same-school player; otherwise the nearest such corpse in reach.
        /// </summary>
        public int AcquireReviveTarget(float reach)
        {
            float range = Mathf.Max(AcquireRange, reach);
            // A party-mate corpse is accepted anywhere. A same-school corpse is accepted only on a
            // battlefield. The corpse check comes first, so a live player is never held for a
            // revive.
            if (targetIsPlayer && targetGaeaId != 0 && IsCorpse(targetGaeaId) &&
                (RanPartyClient.IsPartyMate(targetGaeaId) || RanCtfWarClient.InBattleField &&
                 RemotePlayerManager.Instance?.GetPlayer(targetGaeaId) is { } keptFriend &&
                 keptFriend.School == GameSession.School))
                return targetGaeaId;
            return NearestCorpse(range, true);
        }

        static bool IsCorpse(int chaNum)
        {
            // Only a body that is present and fallen counts. A player we have never seen
            // carries no hp fact, so reading that absence as "dead" would accept every
            // unknown stranger as a corpse.
            if (RemotePlayerManager.Instance?.GetPlayer(chaNum) == null) return false;
            // Only a reported hp of zero or less counts. A missing report is not a corpse.
            var hp = RanPvpClient.RemoteHpOf(chaNum);
            return hp.HasValue && hp.Value.now <= 0;
        }

        /// <summary>The party's corpse target for revive skills - nearest downed mate, or 0.</summary>
        public int NearestPartyCorpse(float range) => NearestCorpse(range, true);

        /// <summary>Nearest downed player, optionally only a party mate.</summary>
        int NearestCorpse(float range, bool partyOnly)
        {
            var mgr = RemotePlayerManager.Instance;
            if (mgr == null || player == null) return 0;

            int best = 0;
            // The search starts at the range squared and compares squared ground distances. Height
            // is ignored so slopes do not skew the choice.
            float bestD = range * range;
            foreach (var kv in mgr.All)
            {
                RemotePlayer other = kv.Value;
                if (other == null || !other.gameObject.activeInHierarchy) continue;
                bool corpse = IsCorpse(kv.Key);
                if (!other.Dressed && !corpse) continue;

                bool inBattleField = RanCtfWarClient.InBattleField &&
                                     other.School == GameSession.School;
                if (partyOnly && !RanPartyClient.IsPartyMate(kv.Key) && !inBattleField) continue;
                // ...and only when the target really is dead.
                if (!corpse) continue;

                Vector3 delta = other.transform.position - player.position;
                delta.y = 0f;
                float d = delta.sqrMagnitude;
                if (d < bestD) { bestD = d; best = kv.Key; }
            }
            return best;
        }

        /// <summary>Nearest alive player in the party, or 0.</summary>
        int AcquireNearestPartyMate(float range)
        {
            var mgr = RemotePlayerManager.Instance;
            if (mgr == null || player == null) return 0;

            int best = 0;
            float bestD = range * range;
            foreach (var kv in mgr.All)
            {
                RemotePlayer other = kv.Value;
                if (other == null || !other.gameObject.activeInHierarchy) continue;
                if (!RanPartyClient.IsPartyMate(kv.Key)) continue;
                var hp = RanPvpClient.RemoteHpOf(kv.Key);
                if (hp.HasValue && hp.Value.now <= 0) continue; // a corpse is not a heal target

                Vector3 delta = other.transform.position - player.position;
                delta.y = 0f;
                float d = delta.sqrMagnitude;
                if (d < bestD) { bestD = d; best = kv.Key; }
            }
            return best;
        }

        /// <summary>A scripted duel keeps the player on its opponent until the round closes.</summary>
        bool DuelTargetWrong =>
            RanPvpClient.DuelPartner != 0 && (!targetIsPlayer || targetGaeaId != RanPvpClient.DuelPartner);

        /// <summary>
        /// Why a swing has nothing to hit, in words. A duel limits targeting to its
        /// partner, so only they count as a foe while one is fighting.
        /// </summary>
        public string NoTargetReason()
        {
            if (RanPvpClient.DuelPartner != 0 && !RanPvpClient.DuelFighting)
                return Tr.T("รอสัญญาณเริ่มประลองก่อน ยังตีกันไม่ได้");
            if (RanPvpClient.DuelPartner != 0)
                return Tr.T("คู่ประลองอยู่ไกลเกินไป เข้าไปใกล้อีกหน่อย");
            if (RanMapCatalog.IsPeaceZone(GameSession.MapId))
                return Tr.T("ที่นี่เป็นเขตปลอดภัย ตีกันไม่ได้");
            return Tr.T("ไม่มีเป้าหมายในระยะ");
        }

        /// <summary>Retarget to the next alive mob around the player.</summary>
        public void CycleTarget()
        {
            if (net == null || player == null) return;
            // People first, within the same acquire range.
            if (!targetIsPlayer)
            {
                int player2 = AcquireNearestPlayer(AcquireRange);
                if (player2 != 0) { SelectPlayerTarget(player2); return; }
            }
            // A held player makes the next press step to mobs. A held mob tries players first. So
            // presses alternate between the two when both are near.
            int mob = net.NextAliveMob(player.position, AcquireRange, targetGaeaId);
            if (mob != 0) SelectTarget(mob);
        }

        public static CombatController Attach(
            Transform worldRoot, Transform player, Camera camera, float playerHeight)
        {
            var go = new GameObject("CombatController");
            go.transform.SetParent(worldRoot, false);
            var ctrl = go.AddComponent<CombatController>();
            ctrl.player = player;
            ctrl.worldCamera = camera;
            // A height of 1 or less is treated as unknown and replaced with 20.
            ctrl.playerHeight = playerHeight > 1f ? playerHeight : 20f;
            ctrl.net = WorldNet.Instance;
            ctrl.movement = player.GetComponent<PlayerMovement>();
            // Clip lengths, the weapon subtype, strike fractions and the projectile are fixed
            // here. Equipment events refresh only the range subtype.
            ctrl.attackClipLengths = MeasureAttackClips(
                ctrl.movement != null ? ctrl.movement.Animator : null);
            ctrl.attackVariantCount = Mathf.Max(1, ctrl.attackClipLengths.Length);

            ctrl.weaponSubtype = RanWeaponSubtype.ForRig(GameSession.Sex, RanWeaponSubtype.ResolveLocal());
            ctrl.strikeFractions = RanStrikeTimes.For(GameSession.Sex, ctrl.weaponSubtype, ctrl.attackVariantCount);
            // Long-range weapons carry a projectile effect; melee has none.
            ctrl.projectileEffect = RanWeaponSubtype.IsLongRange(ctrl.weaponSubtype) ?
                RanWeaponSubtype.ProjectileEffectFile(
                    RanWeaponSubtype.EquippedRangedWeapon(), ctrl.weaponSubtype) : null;
            ctrl.projectilePrefab = LoadProjectile(ctrl.projectileEffect, ctrl.weaponSubtype);
            Debug.Log($"[Combat] weapon {GameSession.WeaponMid}/{GameSession.WeaponSid} " +
                      $"-> {ctrl.weaponSubtype}, attack range " +
                      $"{RanWeaponSubtype.AttackRange(ctrl.weaponSubtype)} units, " +
                      $"{ctrl.attackVariantCount} swing variant(s).");

            // Every subscription here has a matching removal in OnDestroy. The static events would
            // otherwise keep calling a destroyed controller.
            if (ctrl.net != null)
                ctrl.net.MobDied += ctrl.OnMobDied;
            Instance = ctrl;
            RanPvpClient.PvpDamaged += ctrl.OnPvpDamaged;
            RanPvpClient.DuelFightBegun += ctrl.OnDuelFight;
            RanPvpClient.DuelStarted += ctrl.OnDuelStarted;
            RanPvpClient.DuelEnded += ctrl.OnDuelEnded;
            GameSession.ItemsChanged += ctrl.MarkRangeDirty;
            GameSession.FashionChanged += ctrl.MarkRangeDirty;
            GameSession.AppearanceChanged += ctrl.MarkRangeDirty;

            // ringRoot is kept for the duel ring, which is built later on first use.
            ctrl.ringRoot = worldRoot;
            ctrl.BuildSelectionRing(worldRoot);
            ctrl.BuildHeadMarker(worldRoot);
            return ctrl;
        }

        float playerHeight = 20f;

        void OnDestroy()
        {
            // Instance is cleared only if it still points here, so a newer controller is not
            // unset.
            if (net != null)
                net.MobDied -= OnMobDied;
            RanPvpClient.PvpDamaged -= OnPvpDamaged;
            RanPvpClient.DuelFightBegun -= OnDuelFight;
            RanPvpClient.DuelStarted -= OnDuelStarted;
            RanPvpClient.DuelEnded -= OnDuelEnded;
            GameSession.ItemsChanged -= MarkRangeDirty;
            GameSession.FashionChanged -= MarkRangeDirty;
            GameSession.AppearanceChanged -= MarkRangeDirty;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Clear a player target the instant they die, so a kill that lands mid-chase is
        /// visible the same frame.
        /// </summary>
        void OnPvpDamaged(int attacker, int victim, int damage, int hpNow, int maxHp, bool critical, int kind, int aniSel)
        {
            // Only a kill of the held player target clears it. Damage that leaves hp above zero
            // changes nothing.
            if (!targetIsPlayer || victim != targetGaeaId) return;
            if (hpNow > 0) return;

            // Stop chasing and drop the target: a body on the ground is no longer
            // something to attack.
            targetGaeaId = 0;
            targetIsPlayer = false;
            autoAttacking = false;
            if (selectionRing != null) selectionRing.SetActive(false);
        }

        /// <summary>
        /// The scripted round opening: with head lock on, lock onto the duel partner so
        /// the player can attack right when the countdown ends.
        /// </summary>
        void OnDuelFight()
        {
            if (!RanGameOptions.HeadLockUse) return;

            if (RanPvpClient.DuelPartner != 0)
                SelectPlayerTarget(RanPvpClient.DuelPartner);
        }

        /// <summary>
        /// A scripted duel with a boundary shows it as a red ring around the duel centre.
        /// </summary>
        void OnDuelStarted()
        {
            if (!RanPvpClient.DuelBound) return;

            if (duelRing == null)
                BuildDuelRing();

            // The flat ring mesh spans 1.0 at unit scale, so the scale is its diameter.
            const float diameter  = 280f;
            duelRing.transform.position = RanPvpClient.DuelCenter + Vector3.up * 1.5f;
            // The ring is lifted 1.5 above the duel centre.
            duelRing.transform.localScale = new Vector3(diameter, 1f, diameter);
            duelRing.SetActive(true);
        }

        void OnDuelEnded(int endReason)
        {
            // A finished fight has no ring.
            if (duelRing != null)
                duelRing.SetActive(false);
        }

        static readonly Color DuelRingColor = new Color(0.95f, 0.32f, 0.22f);

        void BuildDuelRing()
        {
            duelRing = new GameObject("DuelBoundRing");
            // Same flat ring as the selection ring; only the colour, width and radius differ.
            duelRing.transform.SetParent(ringRoot != null ? ringRoot : transform.parent, false);

            var filter = duelRing.AddComponent<MeshFilter>();
            // Outer radius 0.5 and inner radius 0.488 leave a band 1.2 % of the diameter wide. At
            // 280 that is about 3.4 units.
            filter.sharedMesh = BuildRingMesh(96, 0.5f, 0.488f);

            var renderer = duelRing.AddComponent<MeshRenderer>();
            var mat = new Material(
                Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("Unlit/Color") ??
                Shader.Find("Sprites/Default"))
            { color = DuelRingColor };
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", DuelRingColor);
            // Draw both faces; URP's default cull hides the back face.
            if (mat.HasProperty("_Cull"))
                mat.SetInt("_Cull", 0);
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            duelRing.SetActive(false);
        }

        /// <summary>
        /// Queue a skill to fire once the player reaches the target. Any hand-issued
        /// action - a move, a new selection, another skill - drops it (CancelReservation).
        /// </summary>
        public void ReserveSkill(int targetGaeaId, float reach, Action cast, bool isPlayer = false, bool corpse = false)
        {
            reservedTarget = targetGaeaId;
            reservedIsPlayer = isPlayer;
            reservedCorpse = corpse;
            reservedReach = reach;
            reservedCast = cast;
            reservedUntil = Time.time + ReservationTimeout;

            // Selecting here also drops any other player or mob selection. Under a taunt, it may
            // select the taunter instead.
            if (isPlayer)
                SelectPlayerTarget(targetGaeaId);
            else
                SelectTarget(targetGaeaId);

            Debug.Log($"[Combat] skill reserved on {(isPlayer ? "player" : "mob")} {targetGaeaId}; " +
                      $"closing to {reach:F0} units.");
        }

        /// <summary>Drop a queued skill without casting it.</summary>
        public void CancelReservation()
        {
            autoAfterReservedCast = false;
            if (reservedCast == null) return;
            reservedCast = null;
            Debug.Log("[Combat] reserved cast dropped - the player gave a new order.");
        }

        /// <summary>A move order supersedes anything that was waiting on the player's body.</summary>
        public void OnPlayerMoveOrder()
        {
            CancelReservation();
            if (RanBotSettings.Running) return; // bot walks to its goal while holding the target
            if (autoAttacking)
                BreakOff();
        }

        /// <summary>
        /// Close to a reserved target, then fire. The target stays selected while walking
        /// so the cast faces it.
        /// </summary>
        void TickReservedSkill()
        {
            if (reservedCast == null) return;

            // Eight seconds without closing in drops the reservation. Losing the net or the player
            // drops it too.
            if (Time.time > reservedUntil || net == null || player == null)
            {
                reservedCast = null;
                autoAfterReservedCast = false;
                return;
            }

            Vector3? aim;
            if (reservedIsPlayer)
            {
                var other = RemotePlayerManager.Instance != null
                    ? RemotePlayerManager.Instance.GetPlayer(reservedTarget) : null;
                var hp = RanPvpClient.RemoteHpOf(reservedTarget);
                aim = other != null && (reservedCorpse || !hp.HasValue || hp.Value.now > 0) ? other.transform.position : (Vector3?)null;
            }
            else
            {
                aim = net.IsMobAlive(reservedTarget) ? net.MobPosition(reservedTarget) : null;
            }

            if (!aim.HasValue)
            {
                // Target died or despawned.
                reservedCast = null;
                autoAfterReservedCast = false;
                return;
            }

            Vector3 offset = aim.Value - player.position;
            offset.y = 0f;
            float dist = offset.magnitude;

            if (dist > reservedReach)
            {
                // Stand near the foe, never on top of it.
                if (movement != null)
                {
                    // Aim for a point short of the target, inside reach by the arrival radius plus
                    // 1. With reach 30 and an arrival radius of 2, that is 27 from the target. The
                    // 35 % floor covers short reaches: reach 3 gives 1.05 instead of 0.
                    float pull = Mathf.Max(reservedReach * 0.35f, reservedReach - (movement.ArrivalRadius + 1f));
                    movement.MoveTo(aim.Value - offset.normalized * pull);
                }
                return; // keep target selected while moving
            }

            // In range: stop, face them, fire.
            if (movement != null) movement.HoldPosition();
            if (offset.sqrMagnitude > 0.001f)
                player.rotation = Quaternion.LookRotation(offset.normalized, Vector3.up);

            // The field is cleared before the call, so a cast that reserves again is not wiped out
            // afterward.
            var cast = reservedCast;
            reservedCast = null;
            cast();

            // Keep attacking after the reserved skill when that was asked for and a live
            // foe is still held.
            if (autoAfterReservedCast)
            {
                autoAfterReservedCast = false;
                if (targetGaeaId != 0 && TargetAlive())
                {
                    autoAttacking = true;
                    playerInterrupted = false;
                }
            }
        }

        void Update()
        {
            // Re-resolve every frame until late-joining singletons exist.
            if (net == null)
                net = WorldNet.Instance;

            // While the player is down, no input or combat runs, but the target bar and ring still
            // update.
            if (GameSession.IsDown)
            {
                if (autoAttacking) BreakOff();
                UpdateSelectionRing();
                return;
            }

            // Selection is handled first, so a target picked by tap this frame is seen by the
            // reserved skill and auto-attack ticks in the same frame.
            HandleTapToSelect();
            HandleAttackKey();
            TickReservedSkill();
            TickAutoAttack();
            UpdateSelectionRing();
        }

        void HandleTapToSelect()
        {
            if (worldCamera == null || net == null) return;

            if (RanPointerGesture.TapReleasedThisFrame(out Vector2 screen, out bool overHud))
            {
                if (overHud) return;
                // A tap that is really a ground-aimed skill cast must not also pick a target.
                if (RanLandAim.Active) return;

                var ray = worldCamera.ScreenPointToRay(screen);
                // Unified pick, so the nearer body wins.
                var kind = net.TryPickNearest(ray, out int gaeaId, out int playerGaeaId);
                // A mob or an attackable player picked by tap starts auto-attack at once.
                if (kind == WorldNet.PickKind.Mob)
                {
                    SelectTarget(gaeaId);
                    autoAttacking = true;
                }
                else if (kind == WorldNet.PickKind.Npc)
                {
                    net.RaiseNpcTapped(gaeaId);
                }
                else if (playerGaeaId != 0)
                {
                    // An attackable player is targeted. Otherwise a stall opens, and failing that
                    // a plain player tap is raised. During a war, a non-ally who cannot be
                    // attacked gets neither.
                    var rp = RemotePlayerManager.Instance?.GetPlayer(playerGaeaId);
                    if (rp != null && RanPvpClient.CanAttack(rp))
                    {
                        SelectPlayerTarget(playerGaeaId);
                        autoAttacking = true;
                    }
                    else if ((!RanPvpClient.WarActive || RanPvpClient.IsWarAlly(rp)) &&
                             !string.IsNullOrEmpty(RanMarketClient.StallTitleOf(playerGaeaId)))
                    {
                        // A player with a stall opens its listing.
                        RanMarketClient.RequestStall(playerGaeaId);
                        RanHudWindows.Instance?.Stall.Show();
                    }
                    else if (!RanPvpClient.WarActive || RanPvpClient.IsWarAlly(rp))
                    {
                        net.RaisePlayerTapped(playerGaeaId);
                    }
                }
                else
                {
                    SelectNearestOnTapMiss();
                }
                // A handled primary tap skips the second-finger check for this frame.
                return;
            }

            // A tap made with a second finger (while a joystick is held) still picks a target.
            if (RanPointerGesture.OtherFingerTapThisFrame(out var extra) && !RanLandAim.Active)
                SelectFromOtherFinger(extra);
        }

        /// <summary>
        /// The second finger picked a foe, so make it the focus. Players keep the
        /// same PvP eligibility rule as a direct tap.
        /// </summary>
        void SelectFromOtherFinger(Vector2 screen)
        {
            var ray = worldCamera.ScreenPointToRay(screen);
            var kind = net.TryPickNearest(ray, out int gaeaId, out int playerGaeaId);
            if (kind == WorldNet.PickKind.Mob)
            {
                SelectTarget(gaeaId);
                autoAttacking = true;
                return;
            }
            // A non-attackable player under the second finger does nothing, and so does an NPC.
            // The nearest-snap runs only on a true miss.
            if (playerGaeaId != 0)
            {
                var rp = RemotePlayerManager.Instance?.GetPlayer(playerGaeaId);
                if (rp != null && RanPvpClient.CanAttack(rp))
                {
                    SelectPlayerTarget(playerGaeaId);
                    autoAttacking = true;
                }
            }
            else if (kind == WorldNet.PickKind.Nothing)
            {
                // Nothing was under the second finger either, so the tap-miss
                // snap applies there too.
                SelectNearestOnTapMiss();
            }
        }

        void HandleAttackKey()
        {
            var kb = Keyboard.current;
            if (kb != null && kb.fKey.wasPressedThisFrame)
                OnAttackButton();
        }

        /// <summary>Attack button / F key: acquire a target if needed and start the autoattack loop.</summary>
        public void OnAttackButton()
        {
            if (net == null) return;

            // With head lock off the player picks targets by tapping; the bot and a
            // scripted duel acquire on their own.
            if (targetGaeaId == 0 || !TargetAlive() || DuelTargetWrong)
            {
                // The notice is shown only when nothing else would pick a target: head lock off,
                // bot idle and no duel.
                if (!RanGameOptions.HeadLockUse && !RanBotSettings.Running &&
                    RanPvpClient.DuelPartner == 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("แตะเลือกเป้าหมายก่อน (ปิด \"ใช้ล็อคหัว\" ไว้ในตั้งค่า)"));
                    return;
                }

                if (!AcquireAndSelect())
                {
                    RanHudMobile.Instance?.ShowNotice(NoTargetReason());
                    Debug.Log("[Combat] nothing in range to attack");
                    return;
                }
            }

            autoAttacking = true;
            playerInterrupted = false;
            // The first swing fires now instead of on the next tick. If it is out of reach, the
            // tick's chase takes over.
            SwingOnce();
        }

        /// <summary>
        /// True when a live, fightable target is held. A state question only - unlike
        /// <see cref="DropDeadTarget"/> it clears nothing.
        /// </summary>
        public bool HasLiveEnemyTarget => targetGaeaId != 0 && TargetAlive() && !DuelTargetWrong;

        /// <summary>Acquire the nearest fightable target.</summary>
        public bool AcquireNearestEnemy(float reach) => AcquireAndSelect(reach);

        /// <summary>
        /// Begin auto-attacking the currently selected, live target. Unlike
        /// <see cref="OnAttackButton"/> this never acquires.
        /// </summary>
        public void FightCurrentTarget()
        {
            if (net == null || targetGaeaId == 0 || !TargetAlive() || DuelTargetWrong) return;

            // A reserved skill fires first; the autoattack starts after it.
            if (reservedCast != null)
            {
                autoAfterReservedCast = true;
                return;
            }

            // This is reached only with no skill reserved. With one reserved, the flag above
            // defers the loop until the cast fires.
            autoAttacking = true;
            playerInterrupted = false;

            // A skill still casting plays out before the first swing.
            if (skillEffects != null && skillEffects.IsCasting)
                return;

            SwingOnce();
        }

        /// <summary>Reach to the current target, for skill gates.</summary>
        public float ReachToTarget() => ReachTo(targetGaeaId);

        /// <summary>
        /// Fire one attack if the clock allows, bypassing the autoattack loop.
        /// </summary>
        public bool SwingOnce() => SwingOnce(out _);

        /// <summary>SwingOnce that reports why a swing was refused.</summary>
        public bool SwingOnce(out string why)
        {
            why = null;
            if (net == null || player == null) { why = "no net/player"; return false; }
            // A stunned body cannot swing.
            if (RanBuffClient.IsStunned) { why = "stunned"; return false; }
            // Charmed or otherwise controlled: no swing either.
            if (RanBuffClient.ControlLost) { why = "dominated"; return false; }
            // A pushed body never swings.
            if (movement != null && movement.IsPushed) { why = "being pushed"; return false; }
            if (targetGaeaId == 0) { why = "combat has no target"; return false; }
            if (!TargetAlive()) { why = $"combat target {targetGaeaId} not alive"; return false; }

            // A 0.05 s grace lets a swing that arrives a frame early through. The auto-attack tick
            // uses the same margin.
            float since = Time.time - lastAttackAt;
            if (since < currentSwingDuration - 0.05f)
            {
                why = $"swing clock: {since:F2}s of {currentSwingDuration:F2}s";
                return false;
            }

            Vector3? pos = TargetPosition();
            if (!pos.HasValue) { why = $"combat target {targetGaeaId} has no position"; return false; }

            Vector3 flat = pos.Value - player.position;
            flat.y = 0f;
            float dist = flat.magnitude;
            float reach = ReachTo(targetGaeaId);
            if (dist > reach)
            {
                why = $"out of reach: {dist:F0} > {reach:F0} (combat target {targetGaeaId})";
                return false;
            }

            // Sight: the line to the target must be clear.
            if (movement != null && !movement.HasClearShot(pos.Value))
            {
                why = $"obstacle between us and combat target {targetGaeaId}";
                return false;
            }

            // Holding position is skipped while the player is moving the body, so a swing does not
            // cancel a manual move.
            if (movement != null && !movement.IsPlayerMoving) movement.HoldPosition();

            Swing();
            return true;
        }

        void TickStance()
        {
            var anim = movement != null ? movement.Animator : null;
            bool moving = anim != null && HasParameter(anim, "Speed") && anim.GetFloat("Speed") > 0.01f;
            bool swinging = Time.time - lastAttackAt < currentSwingDuration;
            bool casting = skillEffects != null && skillEffects.IsCasting;

            RanIdleStance.TickIdle(!moving && !swinging && !casting, Time.deltaTime, GameSession.MapId);

            if (anim == null) return;

            var stance = RanIdleStance.Resolve(
                GameSession.MapId, RanIdleStance.PeaceMode,
                GameSession.Sp, GameSession.MaxSp,
                false, RanPvpClient.DuelActive);

            RanIdleStance.Apply(anim, RanIdleStance.RigOf(anim), stance);
        }

        void TickAutoAttack()
        {
            if (net == null || player == null) return;

            if (skillEffects == null)
                skillEffects = RanSkillEffects.Instance != null
                    ? RanSkillEffects.Instance : FindAnyObjectByType<RanSkillEffects>();

            TickStance();

            // The weapon is drawn outside peace zones and during a duel, unless the idle
            // stance is in peace mode. The dress generation re-applies it after the
            // character's look is rebuilt.
            bool shouldBeDrawn = (!RanMapCatalog.IsPeaceZone(GameSession.MapId) ||
                                  RanPvpClient.DuelActive) && !RanIdleStance.PeaceMode;
            int generation = CharacterCreation.RanWeaponCarry.DressGeneration;
            // SetDrawn runs only when the wanted state, the player object or the dress generation
            // changes, not every frame.
            if (!drawnStateValid || drawnState != shouldBeDrawn ||
                drawnFor != player.gameObject || drawnGeneration != generation)
            {
                CharacterCreation.RanWeaponCarry.SetDrawn(player.gameObject, shouldBeDrawn);
                drawnState = shouldBeDrawn;
                drawnFor = player.gameObject;
                drawnGeneration = generation;
                drawnStateValid = true;
            }

            if (movement != null) movement.SetCombatMode(shouldBeDrawn);

            // A casting skill plays out until it can be chained from; then an
            // autoattack cancels the rest of the cast.
            if (skillEffects != null && skillEffects.IsCasting)
            {
                // While the cast cannot be chained, the whole loop waits, including the
                // dead-target checks below. Once it can be chained, auto-attack cancels it.
                if (!skillEffects.CanChainSkill)
                    return;
                if (autoAttacking) skillEffects.CancelCast();
            }

            if (!autoAttacking) return;

            // A dead player target ends the attack outright.
            if (targetIsPlayer && !TargetAlive())
            {
                BreakOff();
                return;
            }

            // The bot keeps the hunt going, so a target that dies is followed by the
            // next one instead of an autoattack loop that goes to sleep.
            if (targetGaeaId == 0 || !TargetAlive())
            {
                // Without the bot, a lost target ends the loop. With the bot, the loop ends only
                // when nothing is left to acquire.
                if (!RanBotSettings.Running) { BreakOff(); return; }
                if (!AcquireAndSelect()) { BreakOff(); return; }
            }

            Vector3? pos = TargetPosition();
            if (!pos.HasValue)
            {
                BreakOff();
                return;
            }

            // While the player is moving the body, the loop yields. Manual steering
            // outside the bot ends the autoattack.
            if (movement != null && movement.IsPlayerMoving)
            {
                if (!RanBotSettings.Running && movement.IsPlayerSteering) { BreakOff(); return; }
                // The swing pose is cancelled once per interruption. The flag is what tells the
                // loop, when the player stops, to reset the clock.
                if (!playerInterrupted)
                {
                    playerInterrupted = true;
                    CancelSwingPose();
                }
                return;
            }
            // Resuming after the player moved the body swings at once instead of waiting out the
            // old cycle.
            if (playerInterrupted)
            {
                playerInterrupted = false;
                lastAttackAt = -999f;  // make the first swing fire immediately
            }

            Vector3 delta = pos.Value - player.position;
            delta.y = 0f;
            float distance = delta.magnitude;
            float maxReach = ReachTo(targetGaeaId);

            // Sight: the straight line between us and the foe must be clear or the
            // pursuit paths around the wall until it is - never swings through one.
            bool clearShot = movement == null || movement.HasClearShot(pos.Value);
            if (distance > maxReach || !clearShot)
            {
                if (movement != null)
                {
                    // A clear shot stands at 2 inside reach, but never closer than half of it.
                    // Reach 38 gives 36, and reach 3 gives 1.5. A blocked shot closes to 4, or to
                    // half the reach if that is less, so the path can get round the obstacle.
                    Vector3 chaseTo = pos.Value;

                    // Land inside reach so the swing fires on arrival. An unclear shot walks
                    // to within 4 instead.
                    float standoff = clearShot
                        ? Mathf.Max(maxReach - 2f, maxReach * 0.5f)
                        : Mathf.Min(4f, maxReach * 0.5f);

                    // A fresh chase stops the swing pose.
                    if (!movement.IsChasing) CancelSwingPose();
                    movement.MoveTo(chaseTo, standoff);
                }
                return;
            }

            // In reach: stand, face the target and swing.
            if (movement != null) movement.HoldPosition();

            if (delta.sqrMagnitude > 0.001f)
                player.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);

            // Client clock with a little grace.
            if (Time.time - lastAttackAt >= currentSwingDuration - 0.05f)
                Swing();
        }

        void Swing()
        {
            if (RanBuffClient.IsStunned || RanBuffClient.ControlLost ||
                movement != null && movement.IsPushed) return;

            // The clock is stamped before anything else. RestoreAnimatorSpeed and IsSwinging both
            // key on this value.
            lastAttackAt = Time.time;
            RanIdleStance.BreakPeace();
            // Face the target on release.
            {
                Vector3? target = TargetPosition();
                if (target.HasValue && player != null)
                {
                    Vector3 faceDelta = target.Value - player.position;
                    faceDelta.y = 0f;
                    if (faceDelta.sqrMagnitude > 0.001f)
                        player.rotation = Quaternion.LookRotation(faceDelta.normalized, Vector3.up);
                }
            }

            // Attack speed shortens the cycle. Clock and animation both scale by
            // 1/attackSpeed, so the strike lands at the same point of the clip at any speed.
            int variant = attackVariantNext;
            // Variants cycle in order, 0, 1, …, count-1, then back to 0. The count is never below
            // 1, so the modulo is defined.
            attackVariantNext = (attackVariantNext + 1) % Mathf.Max(1, attackVariantCount);

            float anim = AttackSpeed;
            currentSwingDuration = SwingDuration(variant);
            // The strike lands at a fraction of the scaled swing. A 0.8 s swing with a fraction of
            // 0.4 strikes at 0.32 s. A variant with no entry in strikeFractions strikes at half
            // the swing.
            float strikeDelay = currentSwingDuration *
                (variant < strikeFractions.Length ? strikeFractions[variant] : 0.5f);

            var animator = movement != null ? movement.Animator : null;
            if (animator != null && HasParameter(animator, "Attack"))
            {
                // AttackSel pins the clip to the variant sent to the server.
                if (HasParameter(animator, "AttackSel"))
                    animator.SetInteger("AttackSel", variant);

                if (!Mathf.Approximately(anim, 1f))
                {
                    // The speed is set before the trigger fires, so the clip starts already
                    // scaled. The coroutine returns it to 1 after the scaled duration.
                    animator.speed = anim;
                    StartCoroutine(RestoreAnimatorSpeed(animator, lastAttackAt, currentSwingDuration));
                }
                else
                {
                    animator.speed = 1f;
                }
                animator.SetTrigger("Attack");
            }

            // Swing sound: the clip sound when clip sounds are available, otherwise the
            // class/weapon sound from the sound table, played ahead of the strike.
            var clip = RanClipSound.Available
                ? RanClipSound.ForSwing(GameSession.Sex, (int)weaponSubtype, variant)
                : null;
            lastSwingClipSounded = clip != null;

            if (RanClipSound.Available)
            {
                if (clip != null && player != null)
                    StartCoroutine(RanClipSound.Play(player, clip, anim, 1f));
            }
            else
            {
                // The table sound leads the strike at 60 % of its delay. A 0.32 s strike plays the
                // sound at about 0.19 s.
                float soundDelay = strikeDelay * 0.6f;
                int soundId = RanSoundTable.GetAttackSwingSound(
                    GameSession.ClassIndex, (int)weaponSubtype);
                if (soundDelay > 0f) StartCoroutine(PlaySwingSoundDelayed(soundDelay, soundId));
                else RanAudioManager.Instance.PlaySFXAt(soundId, player.position);
            }

            // Payload: { int idTarget; int anim; int crow } = 12 bytes.
            // crow 0 when the target is a player, 2 for a mob.
            var body = new byte[12];
            // Layout: target id at 0, animation variant at 4, crow at 8, each a 4-byte int.
            // BitConverter writes in the host's byte order.
            BitConverter.GetBytes(targetGaeaId).CopyTo(body, 0);
            BitConverter.GetBytes(variant).CopyTo(body, 4);          // anim
            BitConverter.GetBytes(targetIsPlayer ? 0 : 2).CopyTo(body, 8);

            // An attack drops the rider off a vehicle.
            RanVehicleClient.DismountForSkill();
            // Dismount runs before the attack is sent.
            Send(NetMsgType.NET_MSG_GCTRL_ATTACK, body);

            // No prefab means nothing to carry the strike to the target, so resolve
            // it here rather than swinging at nothing.
            if (projectilePrefab == null)
                ScheduleLocalHit(strikeDelay, targetGaeaId, targetIsPlayer, false, 0f);

            // A projectile weapon gets its local hit from FireProjectileAt, after the flight time.
            // Melee gets it directly at the strike delay. No swing schedules both.
            if (projectilePrefab != null)
            {
                // The projectile leaves at the weapon's strike frame, toward the lock-on target.
                float figureTime = variant < strikeFractions.Length
                    ? strikeFractions[variant] : 0.5f;
                StartCoroutine(FireProjectileAt(currentSwingDuration * figureTime, targetGaeaId));
            }
        }

        /// <summary>Plays the table swing sound after a delay, at the player's position.</summary>
        System.Collections.IEnumerator PlaySwingSoundDelayed(float delay, int soundId)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (player != null) RanAudioManager.Instance.PlaySFXAt(soundId, player.position);
        }

        /// <summary>
        /// Delayed projectile fire from the weapon toward the target, followed by the
        /// local hit at the end of the flight.
        /// </summary>
        System.Collections.IEnumerator FireProjectileAt(float delay, int gaeaId)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (net == null || player == null) yield break;
            if (projectilePrefab == null)
            {
                if (!string.IsNullOrEmpty(projectileEffect) &&
                    reportedMissingProjectiles.Add("fire:" + projectileEffect))
                    Debug.LogError(
                        $"[Combat] shot with {weaponSubtype} cancelled: no prefab for projectile " +
                        $"effect '{projectileEffect}'. Run RAN Mobile > Build Skill Effects.");
                yield break;
            }

            // A shot goes at a mob or at the current player target.
            Vector3? target;
            // The id was captured at swing time. The player branch applies only while that id is
            // still the held player target. Any other id goes through the mob checks.
            if (targetIsPlayer && gaeaId == targetGaeaId)
            {
                if (!TargetAlive()) yield break;
                target = TargetPosition();
            }
            else
            {
                if (!net.IsMobAlive(gaeaId)) yield break;
                target = net.MobPosition(gaeaId);
            }
            if (!target.HasValue) yield break;

            // Without a clip sound, the fire sound comes from the weapon family.
            if (!lastSwingClipSounded)
            {
                if (weaponSubtype == RanAniSubType.Bow || weaponSubtype == RanAniSubType.Bow)
                    RanAudioManager.Instance.PlaySFX(275);
                else if (weaponSubtype == RanAniSubType.Pistol || weaponSubtype == RanAniSubType.Rifle)
                    RanAudioManager.Instance.PlaySFX(754);
            }

            string projectileId = projectilePrefab.name;
            // The flight time is read from the prefab's parameters, with 0.2 s as the default. The
            // same value times the local hit below, so the hit and the visual arrive together.
            RanProjectile.Fire(projectilePrefab, ShotOrigin(), null, target.Value,
                RanEffectParams.Float(projectileId, "flightTime", 0.2f), 15f,
                RanEffectParams.Colour(projectileId, "colorStart", Color.white),
                RanEffectParams.Colour(projectileId, "colorEnd", new Color(1f, 1f, 1f, 0f)));

            // Local hit on the shot's own target, at the end of its flight.
            ScheduleLocalHit(0f, gaeaId, targetIsPlayer && gaeaId == targetGaeaId, true,
                RanEffectParams.Float(projectileId, "flightTime", 0.2f));
        }

        /// <summary>Local predicted hit for a melee swing or a projectile shot.</summary>
        void ScheduleLocalHit(float strikeDelay, int gaeaId, bool onPlayer, bool ranged, float flight)
        {
            var fx = RanSkillEffects.Instance;
            if (fx == null || gaeaId == 0 || player == null) return;

            var weapon = RanItemTable.Get(GameSession.WeaponMid, GameSession.WeaponSid);
            int element = RanSkillEffects.LocalWeaponElement();
            // Crow 0 is a player and 2 is a mob, the same values as in the attack payload.
            fx.PlayPlainHit(player, gaeaId, onPlayer ? 0 : 2, null,
                element, weapon?.TargetEffect, weapon?.TargBodyEffect,
                ranged, strikeDelay + Mathf.Max(0f, flight));
        }

        /// <summary>
        /// Where the shot leaves: the weapon renderer on the body, falling back to
        /// chest height.
        /// </summary>
        Vector3 ShotOrigin()
        {
            // The first child is taken as the character's view. The first renderer whose parent is
            // named "Weapon…" decides the origin.
            var view = player.childCount > 0 ? player.GetChild(0) : null;
            if (view != null)
            {
                bool drawn = FashionWeaponDrawn();
                foreach (var renderer in view.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.transform.parent != null &&
                        renderer.transform.parent.name.StartsWith("Weapon", StringComparison.OrdinalIgnoreCase))
                    {
                        // A drawn fashion weapon leaves from the frame above its weapon node.
                        var skin = renderer.transform.parent.parent;
                        if (drawn && skin != null)
                            return skin.position;

                        return renderer.bounds.center;
                    }
                }
            }
            // With no weapon renderer the shot leaves at 60 % of the player's height, 12 for a
            // height of 20.
            return player.position + Vector3.up * (playerHeight * 0.6f);
        }

        /// <summary>True when the worn or shown weapon is a fashion weapon.</summary>
        static bool FashionWeaponDrawn()
        {
            var worn = RanItemTable.Get(GameSession.WeaponMid, GameSession.WeaponSid);
            if (worn != null && worn.IsFashionWeapon) return true;

            if (!GameSession.HasWeaponLook) return false;
            var shown = RanItemTable.Get(GameSession.WeaponLookMid, GameSession.WeaponLookSid);
            return shown != null && shown.IsFashionWeapon;
        }

        /// <summary>
        /// Per-clip attack durations off the live animator, ordered by their
        /// trailing index (Attack1..AttackN -> 0..N-1), read once at setup.
        /// </summary>
        internal static float[] MeasureAttackClips(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null)
                return Array.Empty<float>();

            // Numeric order rather than import order - Attack11 would otherwise sort
            // between Attack1 and Attack2 and shift every later variant.
            var found = new SortedDictionary<int, float>();
            var pattern = new System.Text.RegularExpressions.Regex(@"Attack(\d+)$");

            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null) continue;
                var match = pattern.Match(clip.name);
                // Clips are keyed by the number after "Attack", not by list position. Attack1,
                // Attack2 and Attack11 become variants 0, 1 and 2. A gap does not leave an empty
                // slot: Attack1 and Attack3 give two variants. A second clip with the same number
                // overwrites the first one's length.
                if (match.Success && int.TryParse(match.Groups[1].Value, out int index))
                    found[index] = clip.length;
            }

            if (found.Count == 0)
                return Array.Empty<float>();

            float[] lengths = new float[found.Count];
            int n = 0;
            foreach (var length in found.Values)
                lengths[n++] = length;
            return lengths;
        }

        float SwingDuration(int variant) {
            float clip = variant >= 0 && variant < attackClipLengths.Length
                ? attackClipLengths[variant] : 0f;
            // A variant with no measured clip, or a clip of 0.01 s or less, gets a fixed 1 s cycle
            // that attack speed does not scale.
            if (clip <= 0.01f) return 1f;

            float speed = AttackSpeed;
            // A 1.2 s clip at speed 1.5 gives a 0.8 s swing. The 0.01 floor keeps a zero or
            // negative speed from dividing by zero; it stretches the clip a hundredfold instead.
            return clip / Mathf.Max(0.01f, speed);
        }

        int AcquireNearest()
        {
            // Only a mob, never another character.
            return net.NearestAliveMob(player.position, AcquireRange);
        }

        /// <summary>
        /// The nearest attackable player on screen, gated by <see cref="RanPvpClient.CanAttack"/>,
        /// or 0.
        /// </summary>
        int AcquireNearestPlayer(float range)
        {
            var mgr = RemotePlayerManager.Instance;
            if (mgr == null || player == null || worldCamera == null) return 0;

            int best = 0;
            float bestSq = range * range;

            foreach (var kv in mgr.All)
            {
                RemotePlayer other = kv.Value;
                if (other == null || !other.gameObject.activeInHierarchy) continue;
                // Undressed means still loading; a downed player is no target either.
                if (!other.Dressed || !RanPvpClient.CanAttack(other) || other.IsDown) continue;
                var visual = other.GetComponent<RanTransformVisual>();
                if (visual != null && visual.InvisibleToMe) continue;

                // A confirmed zero hp is a corpse.
                var hp = RanPvpClient.RemoteHpOf(other.ChaNum);
                if (hp.HasValue && hp.Value.now <= 0) continue;

                Vector3 pos = other.transform.position;
                // Only players inside the viewport and in front of the camera qualify.
                Vector3 view = worldCamera.WorldToViewportPoint(pos);
                if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f)
                    continue;

                Vector3 delta = pos - player.position;
                delta.y = 0f;
                float d = delta.sqrMagnitude;
                if (d < bestSq)
                {
                    bestSq = d;
                    best = other.ChaNum;
                }
            }

            return best;
        }

        bool AcquireAndSelect(float reach = 0f)
        {
            if (net == null || player == null) return false;

            // A caller's reach only widens the search. It never shrinks it below the acquire
            // range.
            float range = Mathf.Max(AcquireRange, reach);

            // A scripted duel only ever targets the opponent.
            if (RanPvpClient.DuelPartner != 0)
            {
                if (RanPvpClient.DuelFighting)
                {
                    SelectPlayerTarget(RanPvpClient.DuelPartner);
                    return true;
                }
                // Between bouts the opponent may not be attacked yet.
                return false;
            }

            // People first, only while someone is actually attackable; otherwise mobs.
            int playerTarget = AcquireNearestPlayer(range);
            // Attackable players always take priority over mobs, even a mob that is nearer.
            if (playerTarget != 0)
            {
                SelectPlayerTarget(playerTarget);
                return true;
            }

            int mob = net.NearestAliveMob(player.position, range);
            if (mob == 0) return false;
            SelectTarget(mob);
            return true;
        }

        /// <summary>Restore the animator speed to 1 after a scaled swing finishes, but only if no newer swing reset it.</summary>
        System.Collections.IEnumerator RestoreAnimatorSpeed(Animator animator, float swingStartedAt, float duration)
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, duration));
            // Swings are told apart by start time. If a newer swing has set lastAttackAt, that
            // swing owns the speed and this restore does nothing.
            if (animator == null || !Mathf.Approximately(lastAttackAt, swingStartedAt)) yield break;
            // A skill being cast owns the animator speed.
            if (skillEffects != null && skillEffects.IsCasting) yield break;

            animator.speed = 1f;
        }

        /// <summary>
        /// A manual order cuts a running swing short and returns to locomotion.
        /// </summary>
        public void EndSwingForPlayerOrder()
        {
            if (!IsSwinging) return;
            lastAttackAt = -999f;  // a fresh order is honoured, not denied by the clock
            CancelSwingPose();
        }

        void CancelSwingPose()
        {
            var animator = movement != null ? movement.Animator : null;
            if (animator == null || animator.runtimeAnimatorController == null) return;

            animator.speed = 1f;
            if (HasParameter(animator, "Attack"))
                animator.ResetTrigger("Attack");
            // This fades over 0.1 s to the "Locomotion" state on base layer 0, which the animator
            // must contain.
            animator.CrossFade("Locomotion", 0.1f, 0);
        }

        /// <summary>Stop auto-attacking and any chase in flight.</summary>
        public void BreakOff()
        {
            // The target stays selected. Only the loop and the chase stop.
            autoAttacking = false;
            playerInterrupted = false;
            // Stop walking if a chase is in flight.
            if (movement != null) movement.StopChase();
        }

        /// <summary>Feed the HUD target HP bar.</summary>
        void UpdateTargetBar()
        {
            var hud = RanHudMobile.Instance;
            if (hud == null) return;

            if (targetGaeaId == 0)
            {
                hud.ClearTarget();
                return;
            }

            string name;
            int hp;
            int max;
            if (targetIsPlayer)
            {
                var rp = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
                if (rp == null) { hud.ClearTarget(); return; }
                var hpFact = RanPvpClient.RemoteHpOf(targetGaeaId);
                // Without an hp report the player's own values are used; 1/1 while MaxHp is unknown.
                hp = hpFact?.now ?? (rp.MaxHp > 0 ? rp.Hp : 1);
                // Without an hp report, the player's own values are used, or 1/1 while their max
                // is unknown, so the bar never divides by zero.
                max = hpFact?.max ?? (rp.MaxHp > 0 ? rp.MaxHp : 1);
                hud.SetTarget(
                    RanLastSurvivorClient.HideNames ? "???" : (rp.DisplayName ?? "?"),
                    hp, max, false);
                return;
            }
            // A mob reported at zero hp clears the bar even before the death event.
            if (!net.TryGetMobStatus(targetGaeaId, out name, out hp, out max) || hp <= 0)
                hud.ClearTarget();
            else
                hud.SetTarget(name, hp, max, true);
        }

        /// <summary>Tell the server we are targeting a mob, so it accepts GCTRL_ATTACK.</summary>
        public void SelectTarget(int gaeaId)
        {
            // Reselecting what is already held sends nothing.
            if (gaeaId == targetGaeaId && !targetIsPlayer) return;
            // The taunt check comes after the early return, so re-selecting the mob already held
            // is neither refused nor announced.
            if (TauntBlocks(gaeaId, false)) return;

            targetGaeaId = gaeaId;
            targetIsPlayer = false;
            SendSelectTarget(gaeaId, 2);
        }

        /// <summary>
        /// While taunted, only the taunter may be selected; any other selection is refused
        /// and the taunter is selected instead.
        /// </summary>
        bool TauntBlocks(int id, bool isPlayer)
        {
            int taunter = RanBuffClient.TaunterChaNum;
            // No taunt, or a selection of the taunter itself, passes through.
            if (taunter == 0 || (isPlayer && id == taunter)) return false;
            // A taunter that is not in view cannot be selected, so the taunt is not enforced.
            if (RemotePlayerManager.Instance == null ||
                RemotePlayerManager.Instance.GetPlayer(taunter) == null)
                return false;

            RanInputBlockNotice.Say(Tr.T("ถูกยั่วยุอยู่ - เลือกเป้าหมายอื่นไม่ได้จนกว่าผลจะหมด"),
                $"taunter={taunter} wanted={id}");

            // Re-select the taunter only if it is not already held, so repeated refusals do not
            // resend the select message.
            if (!targetIsPlayer || targetGaeaId != taunter)
            {
                targetGaeaId = taunter;
                targetIsPlayer = true;
                SendSelectTarget(taunter, 0);
            }
            // True tells the caller not to overwrite the target, which is now the taunter.
            return true;
        }

        /// <summary>
        /// Select another player. Selection still matters for chase even when the swing
        /// itself is blocked.
        /// </summary>
        public void SelectPlayerTarget(int chaNum)
        {
            if (chaNum == targetGaeaId && targetIsPlayer) return;
            if (TauntBlocks(chaNum, true)) return;

            targetGaeaId = chaNum;
            targetIsPlayer = true;
            SendSelectTarget(chaNum, 0);
        }

        /// <summary>Shared by mob and player selection.</summary>
        static void SendSelectTarget(int id, int crow)
        {
            var body = new byte[8];
            BitConverter.GetBytes(id).CopyTo(body, 0);
            BitConverter.GetBytes(crow).CopyTo(body, 4);
            Send(NetMsgType.NET_MSG_GCTRL_SELECT_TARGET, body);
        }

        /// <summary>Clear the lock-on the instant the targeted mob dies.</summary>
        void OnMobDied(int gaeaId)
        {
            if (targetIsPlayer || gaeaId != targetGaeaId) return;

            // Only the id is cleared, and autoAttacking is left as it is. The auto-attack tick
            // then either breaks off or, under the bot, acquires the next mob.
            targetGaeaId = 0;
            if (selectionRing != null)
                selectionRing.SetActive(false);
        }

        static void Send(NetMsgType type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            var packet = PacketHandler.CreatePacket((uint)type, body);
            NetworkManager.Instance.SendData(packet);
        }

        static bool HasParameter(Animator animator, string name)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            foreach (var p in animator.parameters)
                if (p.name == name) return true;
            return false;
        }

        void BuildSelectionRing(Transform worldRoot)
        {
            static UnityEngine.Rendering.ShadowCastingMode Off()
                => UnityEngine.Rendering.ShadowCastingMode.Off;

            selectionRing = new GameObject("TargetRing");
            selectionRing.transform.SetParent(worldRoot, false);

            var filter = selectionRing.AddComponent<MeshFilter>();
            // Outer 0.5 and inner 0.44 leave a band 6 % of the diameter. A ring scaled to 36 is
            // about 2.2 units thick.
            filter.sharedMesh = BuildRingMesh(64, 0.5f, 0.44f);

            var renderer = selectionRing.AddComponent<MeshRenderer>();
            // An unlit material, so the ring does not draw black without a light source.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ??
                                   Shader.Find("Unlit/Color") ??
                                   Shader.Find("Sprites/Default"))
            {
                color = RingColor
            };
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", RingColor);
            // Draw both faces, so the ring is not backface-culled.
            if (mat.HasProperty("_Cull"))
                mat.SetInt("_Cull", 0);
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = Off();
            renderer.receiveShadows = false;
            selectionRing.SetActive(false);
        }

        static Mesh BuildRingMesh(int segments, float outerRadius, float innerRadius)
        {
            // Two vertices per segment, outer then inner, and two triangles per segment. 64
            // segments make 128 vertices and 384 indices.
            var verts = new Vector3[segments * 2];
            var tris = new int[segments * 6];

            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                verts[i * 2] = new Vector3(cos * outerRadius, 0f, sin * outerRadius);
                verts[i * 2 + 1] = new Vector3(cos * innerRadius, 0f, sin * innerRadius);

                // The last segment wraps back to vertex pair 0, which closes the ring without a
                // duplicate vertex.
                int next = (i + 1) % segments;
                int t = i * 6;
                tris[t] = i * 2;
                tris[t + 1] = next * 2;
                tris[t + 2] = i * 2 + 1;
                tris[t + 3] = next * 2;
                tris[t + 4] = next * 2 + 1;
                tris[t + 5] = i * 2 + 1;
            }

            var mesh = new Mesh { name = "TargetRingMesh", vertices = verts, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A flat triangle built in code, pointing down at the target.
        void BuildHeadMarker(Transform worldRoot)
        {
            headMarker = new GameObject("TargetHeadMarker");
            headMarker.transform.SetParent(worldRoot, false);

            // Unit triangle in the XY plane, tip at the local origin.
            var mesh = new Mesh { name = "TargetHeadMarkerMesh" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 1f, 0f),
                new Vector3(0.5f, 1f, 0f),
                new Vector3(0f, 0f, 0f)
            };
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var filter = headMarker.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            var renderer = headMarker.AddComponent<MeshRenderer>();
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ??
                                   Shader.Find("Unlit/Color") ??
                                   Shader.Find("Sprites/Default"))
            {
                color = HeadMarkerColor
            };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", HeadMarkerColor);
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0); // visible from both sides
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            headMarker.SetActive(false);
        }

        void UpdateHeadMarker(Vector3? targetPos)
        {
            if (headMarker == null) return;

            // Marker switched off (or no target): no marker. The ring under the foe remains.
            if (!targetPos.HasValue || targetGaeaId == 0 || !RanGameOptions.HeadLockMarkerActive)
            {
                if (headMarker.activeSelf) headMarker.SetActive(false);
                return;
            }

            float bodyH = targetIsPlayer
                ? (RemotePlayerManager.Instance?.GetPlayer(targetGaeaId) is { } rp && rp.BodyHeight > 0.01f
                    ? rp.BodyHeight : playerHeight)
                : net.MobBodyHeight(targetGaeaId);

            // The bob amplitude is 15 % of the marker size. At a size of 8.8 it moves about ±1.3
            // units, with a period of about 1.6 s.
            float bob = Mathf.Sin(Time.time * 4f) * Mathf.Clamp(bodyH * 0.22f, 3f, 40f) * 0.15f;

            // 1.35x body height sits just above the target's head bar.
            headMarker.transform.position = targetPos.Value + new Vector3(0f, bodyH * 1.35f + bob, 0f);
            // The size is 22 % of the body height, held between 3 and 40. A body 40 tall gives
            // 8.8. The mesh tip is at its origin, so the tip sits at 1.35 × body height plus the
            // bob.
            float size = Mathf.Clamp(bodyH * 0.22f, 3f, 40f);
            headMarker.transform.localScale = new Vector3(size, size, size);

            // Billboard about the vertical axis only - a full LookAt pitches the
            // marker edge-on when the camera sits above the target.
            var cam = worldCamera != null ? worldCamera : Camera.main;
            if (cam != null)
            {
                Vector3 toCam = cam.transform.forward;
                toCam.y = 0f;
                if (toCam.sqrMagnitude > 0.0001f)
                    headMarker.transform.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
            }

            if (!headMarker.activeSelf) headMarker.SetActive(true);
        }

        void UpdateSelectionRing()
        {
            if (net == null) return;

            UpdateTargetBar();

            if (selectionRing == null) return;

            if (targetGaeaId == 0 || !TargetAlive())
            {
                if (selectionRing.activeSelf) selectionRing.SetActive(false);
                UpdateHeadMarker(null);
                return;
            }

            Vector3? pos = TargetPosition();
            UpdateHeadMarker(pos);

            if (!pos.HasValue)
            {
                selectionRing.SetActive(false);
                return;
            }

            float bodyH = targetIsPlayer ? playerHeight : net.MobBodyHeight(targetGaeaId);
            selectionRing.transform.position = pos.Value + new Vector3(0f, bodyH * 0.05f, 0f);
            // The ring diameter is 0.9 of the body height, lifted by 5 % of it. A body 40 tall
            // gives a ring 36 wide, raised 2. Players use our own height, not their own.
            selectionRing.transform.localScale = new Vector3(bodyH * 0.9f, 1f, bodyH * 0.9f);
            if (!selectionRing.activeSelf) selectionRing.SetActive(true);
        }

        static bool IsPointerOverUI(Vector2 screenPosition)
        {
            if (UnityEngine.EventSystems.EventSystem.current == null) return false;

            var data = new UnityEngine.EventSystems.PointerEventData(
                UnityEngine.EventSystems.EventSystem.current) { position = screenPosition };
            var hits = new List<UnityEngine.EventSystems.RaycastResult>();
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(data, hits);
            return hits.Count > 0;
        }
    }
}
