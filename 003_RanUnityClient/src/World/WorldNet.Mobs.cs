/*
 * Keeps client-side mob views in step with server packets and answers world queries about them.
 * Damage, state and death packets update entries in the shared `mobs` dictionary by id, then
 * refresh the HP bar and play sounds, animator triggers, damage numbers and effects. Each frame
 * LateUpdate turns and scales name plates and decides from that per-mob state whether names and
 * bars show. The picking and targeting queries read the same dictionary; the ray-based ones share
 * one static hit buffer, which a later call with a different ray overwrites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// Mob replication: the server streams crow state, damage and death; this
    /// keeps each mob's GameObject, HP bar and name plate in step, and answers
    /// picking and targeting queries about them.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        void HandleCrowUpdateState(byte[] payload)
        {
            // Layout is three little-endian ints: id at 0, HP at 4, max HP at 8. Packets for ids
            // not in `mobs` are dropped.
            if (payload == null || payload.Length < 12) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            if (!mobs.TryGetValue(gaeaId, out var v)) return;
            v.Hp = BitConverter.ToInt32(payload, 4);
            int maxHp = BitConverter.ToInt32(payload, 8);
            // A max HP of zero or less keeps the previous MaxHp, so the bar ratio never divides by
            // a bad value from this packet.
            if (maxHp > 0) v.MaxHp = maxHp;
            UpdateBar(v);
        }

        void HandleMobDamage(byte[] payload)
        {
            // Only 12 bytes are required. The later fields are read when the packet is long
            // enough: attacker int at 12, critical byte at 16, a flag byte at 17 (bit 0 avoided,
            // bit 2 crushing) and a ushort at 18. Shorter packets leave them false or 0.
            if (payload.Length < 12) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int damage = BitConverter.ToInt32(payload, 4);
            int hp = BitConverter.ToInt32(payload, 8);
            bool critical = payload.Length >= 17 && payload[16] != 0;
            bool avoided = payload.Length >= 18 && (payload[17] & 1) != 0;
            bool crushing = payload.Length >= 18 && (payload[17] & 4) != 0;
            int attacker = payload.Length >= 16 ? BitConverter.ToInt32(payload, 12) : 0;
            int holdout = payload.Length >= 20 ? BitConverter.ToUInt16(payload, 18) : 0;

            if (!mobs.TryGetValue(gaeaId, out var v)) return;
            // HP comes straight from the packet rather than from subtracting damage, so a lost or
            // reordered packet can't make the bar drift.
            v.Hp = hp;
            UpdateBar(v);
            // Hit by us: keep its name and bar up for a while.
            if (payload.Length >= 16 && attacker == GameSession.ChaNum)
                v.EngagedUntil = Time.time + 6f;

            // Hit feedback is skipped for killing blows, which the death packet handles, and for
            // avoided attacks. The damage number below still spawns in both cases.
            if (hp > 0 && !avoided)
            {
                PlayOneShot(v, "Hit");
                bool hasClip = false;
                RanClipSound.Clip clip = null;
                // Reaction code 5 is looked up for this crow. If a clip exists it plays; otherwise
                // the fallback plays a weapon impact sound and a per-crow hurt sound at the mob's
                // position.
                if (v.Root != null) clip = RanClipSound.ForCrowReaction(v.CrowId, 5, out hasClip);
                if (v.Root != null && hasClip)
                {
                    RanClipSound.PlayReaction(this, v.Root.transform, clip, 1f, 0.75f);
                }
                else if (v.Root != null)
                {
                    Vector3 pos = v.Root.transform.position;
                    RanAniSubType weapon = RanWeaponSubtype.Resolve(GameSession.WeaponMid, GameSession.WeaponSid);
                    // Criticals use a fixed sound id instead of the impact sound for the player's
                    // current weapon subtype.
                    int impact = critical ? 464 : RanSoundTable.GetWeaponImpactSound((int)weapon);
                    RanAudioManager.Instance.PlaySFXAt(impact, pos, critical ? 1f : 0.85f, 200f, 2000f);
                    int hurt = RanSoundTable.GetMobHurtSound(v.CrowId, 0);
                    RanAudioManager.Instance.PlaySFXAt(hurt, pos, 0.75f, 200f, 2000f);
                }
            }

            SpawnDamageNumber(v, damage, critical, crushing, attacker);
            if (RanSkillEffects.Instance != null)
            {
                RanSkillEffects.Instance.PlayHitEffectOnTarget(gaeaId);
                if (crushing && damage > 0 && attacker != 0)
                    RanSkillEffects.Instance.PlayCrushingBlow(gaeaId, 2, attacker, 0);
                if (holdout != 0)
                    RanSkillEffects.Instance.PlayHoldout(gaeaId, 2, attacker, 0, holdout);
            }
            if (VerboseCombatLog)
                Debug.Log(string.Format("[WorldNet] mob {0} took {1}{2} -> {3}/{4} HP",
                    gaeaId, damage, critical ? " CRIT" : "", hp, v.MaxHp));
        }

        public void SpawnPvpDamageNumber(Vector3 worldPos, int damage, bool dealt, bool critical, bool crushing = false, int attackerCha = -1)
        {
            // An attackerCha below zero skips the option check, so numbers with no known attacker
            // always show. Otherwise the damage-number option is asked whether the attacker is the
            // local character.
            if (attackerCha >= 0 && !RanGameOptions.ShowDamageNumber(attackerCha == GameSession.ChaNum)) return;
            RanDamageNumber.Spawn(mobRoot, worldCamera, worldPos, damage, dealt, critical, crushing);
        }

        public void ShowPvpDamageTaken(int damage, bool avoided = false, bool critical = false, bool crushing = false)
        {
            // Shows a zero-damage entry only for an avoided hit, and drops the critical and
            // crushing flags when nothing landed.
            if (damage > 0 || avoided)
                ShowDamageTaken(damage, critical && damage > 0, crushing && damage > 0);
        }

        void SpawnDamageNumber(MobView view, int damage, bool critical, bool crushing = false, int attackerCha = 0)
        {
            if (view.Root == null) return;
            // The damage-number option is given whether the attacker is the local character, so
            // the player's own hits and other players' hits can be shown or hidden separately.
            if (!RanGameOptions.ShowDamageNumber(attackerCha == GameSession.ChaNum)) return;
            // The number spawns above the root at 1.35 body heights, e.g. a BodyHeight of 10 puts
            // it 13.5 units up.
            Vector3 at = view.Root.transform.position + new Vector3(0f, view.BodyHeight * 1.35f, 0f);
            RanDamageNumber.Spawn(mobRoot, worldCamera, at, damage, true, critical, crushing);
        }

        void SpawnDamageTakenNumber(Vector3 rootPos, float bodyHeight, int damage, bool critical = false, bool crushing = false)
        {
            Vector3 at = rootPos + new Vector3(0f, bodyHeight * 1.35f, 0f);
            RanDamageNumber.Spawn(mobRoot, worldCamera, at, damage, false, critical, crushing);
        }

        /// <summary>Fires <paramref name="trigger"/> if the mob's animator has it,
        /// clearing every other pending trigger first.</summary>
        static bool PlayOneShot(MobView view, string trigger)
        {
            // Returns false with no animator or no controller. Callers such as hit and death go on
            // with their sounds and effects regardless.
            if (view.Anim == null || view.Anim.runtimeAnimatorController == null) return false;
            bool found = false;
            foreach (var p in view.Anim.parameters)
            {
                // Clearing every other trigger stops a queued one (say "Hit") from firing right
                // after "Die" and pulling the mob out of its death pose.
                if (p.type != AnimatorControllerParameterType.Trigger) continue;
                if (p.name == trigger) found = true;
                else view.Anim.ResetTrigger(p.name);
            }
            if (found) view.Anim.SetTrigger(trigger);
            return found;
        }

        void HandleMobDeath(byte[] payload)
        {
            // Reason is an optional int at offset 4 and defaults to 0, a normal death.
            if (payload.Length < 4) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int reason = payload.Length >= 8 ? BitConverter.ToInt32(payload, 4) : 0;
            // This per-id cleanup runs before the dictionary lookup, so it happens even for ids
            // that never finished spawning or are already gone.
            CancelPendingSpawn(gaeaId);
            RanBuffClient.ForgetCrow(gaeaId);
            RanStateBlowVisual.ForgetMob(gaeaId);
            RanSkillEffects.OnCrowGone(gaeaId);
            RanDominateClient.OnTargetGone(2, gaeaId);

            // -1: removed outright, no death to play.
            if (reason == -1)
            {
                // Removal destroys the GameObject and drops the entry entirely. No death sound or
                // effect plays, and MobDied is not raised.
                if (mobs.TryGetValue(gaeaId, out var gone))
                {
                    if (gone.Root != null) Destroy(gone.Root);
                    mobs.Remove(gaeaId);
                    UnpinMobBucket(gaeaId);
                }
                return;
            }

            if (!mobs.TryGetValue(gaeaId, out var v)) return;
            // The entry stays in `mobs` with Dead set, so the queries that require Hp > 0 or an
            // active root skip it while the corpse lingers.
            v.Hp = 0;
            v.Dead = true;
            UnpinMobBucket(gaeaId);
            v.MoveSpeed = 0f;
            SetLocomotion(v);
            PlayOneShot(v, "Die");
            if (v.Root != null)
            {
                // Reaction code 6 is tried first, with a per-crow death sound from the sound table
                // as the fallback.
                var clip = RanClipSound.ForCrowReaction(v.CrowId, 6, out bool hasClip);
                if (hasClip)
                {
                    RanClipSound.PlayReaction(this, v.Root.transform, clip, 1f, 0.95f);
                }
                else
                {
                    int death = RanSoundTable.GetMobDeathSound(v.CrowId, 0);
                    RanAudioManager.Instance.PlaySFXAt(death, v.Root.transform.position, 0.95f, 200f, 2000f);
                }
                SpawnMobDeathEffect(v.Root.transform.position);
                // With a working animator the corpse stays for the death animation and is hidden
                // later by HideCorpse. Without one there is nothing to play, so it hides at once.
                if (v.Anim != null && v.Anim.runtimeAnimatorController != null)
                    StartCoroutine(HideCorpse(v));
                else
                    v.Root.SetActive(false);
            }
            // Raised only after a normal death of a known mob, never for the reason -1 removal
            // path.
            MobDied?.Invoke(gaeaId);
        }

        void SpawnMobDeathEffect(Vector3 position)
        {
            // Does nothing when no prefab name is mapped or the bundle asset fails to load. A
            // spawned effect is destroyed after the lifetime RanSkillEffects reports for it.
            string prefab = RanCharEffects.PrefabFor("strMOB_DIE_BLOOD");
            if (string.IsNullOrEmpty(prefab)) return;
            var asset = RanMapBundles.Load<GameObject>("Effects/" + prefab);
            if (asset == null) return;
            var fx = Instantiate(asset, position, Quaternion.identity);
            fx.name = prefab;
            Destroy(fx, RanSkillEffects.Lifetime(fx));
        }

        IEnumerator HideCorpse(MobView view)
        {
            yield return new WaitForSeconds(3f);
            // The view may have changed during the three-second wait, so Dead and Root are checked
            // again. Only a still-dead mob with a live root is hidden.
            if (view.Dead && view.Root != null) view.Root.SetActive(false);
        }

        void UpdateBar(MobView view)
        {
            if (view.BarFill == null) return;
            // Fill is the clamped HP ratio, e.g. 30 of 120 HP gives an x scale of 0.25. A MaxHp of
            // zero shows an empty bar.
            float fill = view.MaxHp > 0 ? Mathf.Clamp01((float)view.Hp / view.MaxHp) : 0f;
            Vector3 s = view.BarFill.localScale;
            // A y or z scale of zero or less is reset to 1, so a prefab with a collapsed axis
            // still shows a visible bar.
            view.BarFill.localScale = new Vector3(fill, s.y <= 0f ? 1f : s.y, s.z <= 0f ? 1f : s.z);
        }

        /// <summary>
        /// Runs after every Update, so plates face and scale against the camera where it ends up
        /// after Update has moved it.
        /// </summary>
        void LateUpdate()
        {
            if (worldCamera == null) return;
            Quaternion camRot = worldCamera.transform.rotation;
            Vector3 camPos = worldCamera.transform.position;
            var combat = CombatController.Instance;
            // Only a mob target counts. A player target yields 0, so no mob is treated as
            // targeted.
            int targetId = combat != null && !combat.TargetIsPlayer ? combat.TargetGaeaId : 0;
            float now = Time.time;

            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf || v.BarPivot == null) continue;

                // Plate faces the camera and grows with distance, up to a cap.
                v.BarPivot.rotation = camRot;
                // A zero PlateScale0 means the prefab scale hasn't been captured yet. It is
                // captured once, so growth always multiplies the original size and never
                // compounds.
                if (v.PlateScale0 == Vector3.zero) v.PlateScale0 = v.BarPivot.localScale;
                // Distance over PlateRefDistance is clamped to between 1 and PlateMaxGrowth. A
                // plate three reference distances away is three times its base size if the cap
                // allows, and closer plates never shrink below base.
                float growth = Mathf.Clamp(Vector3.Distance(camPos, v.BarPivot.position) / PlateRefDistance, 1f, PlateMaxGrowth);
                v.BarPivot.localScale = v.PlateScale0 * growth;

                if (v.NameLabel != null && !v.HideName)
                {
                    // A targeted mob, or one hit by us in the last six seconds, always shows its
                    // name. Other mobs need to be within 160 units of the player (or of the camera
                    // when there is no player) and in sight.
                    bool show = v.GaeaId == targetId || now < v.EngagedUntil;
                    if (!show)
                    {
                        Vector3 anchor = player != null ? player.position : camPos;
                        if ((anchor - v.Root.transform.position).sqrMagnitude <= 160f * 160f)
                        {
                            // Line of sight is re-checked a few times a second, staggered per mob.
                            if (now >= v.NextSightCheck)
                            {
                                // Adds 0 to 0.14 s by the id's low three bits, e.g. id 13 gives 13
                                // & 7 = 5, so +0.1 s. This spreads the linecasts across frames.
                                v.NextSightCheck = now + NameSightCheckEvery + (v.GaeaId & 7) * 0.02f;
                                // The name counts as sighted when nothing in layer mask 256 lies
                                // between camera and plate. Triggers are ignored.
                                v.Sighted = !Physics.Linecast(camPos, v.BarPivot.position, 256, QueryTriggerInteraction.Ignore);
                            }
                            show = v.Sighted;
                        }
                    }
                    // SetActive is called only when the state flips, not every frame.
                    if (show != v.NameVisible)
                    {
                        v.NameVisible = show;
                        v.NameLabel.gameObject.SetActive(show);
                    }
                }

                if (v.BarRoot != null)
                {
                    // Dead mobs never show a bar. Living ones show it when the auto-HP option is
                    // on, when the mob was recently hit by us, or when it is targeted.
                    bool bar = !v.Dead && (RanGameOptions.AutoCrowHp || now < v.EngagedUntil || v.GaeaId == targetId);
                    if (bar != v.BarShown)
                    {
                        v.BarShown = bar;
                        v.BarRoot.SetActive(bar);
                    }
                }
            }
        }

        /// <summary>Sizes a name plate's backdrop to fit its label's text, and
        /// hides it when there's no text.</summary>
        internal static void SizeNameBackdrop(TextMesh label, Transform plate)
        {
            if (label == null || plate == null) return;
            bool hasText = !string.IsNullOrEmpty(label.text);
            if (plate.gameObject.activeSelf != hasText) plate.gameObject.SetActive(hasText);
            if (!hasText) return;

            // Glyph advances are summed after RequestCharactersInTexture, since glyph info may not
            // exist until the characters are in the font texture. Unknown characters add nothing.
            float unit = label.characterSize * 0.1f;
            int fontSize = label.fontSize > 0 ? label.fontSize
                : label.font != null && label.font.fontSize > 0 ? label.font.fontSize : 16;
            float width = 0f;
            Font font = label.font;
            if (font != null)
            {
                string text = label.text;
                font.RequestCharactersInTexture(text, label.fontSize, label.fontStyle);
                foreach (char ch in text)
                {
                    if (font.GetCharacterInfo(ch, out CharacterInfo info, label.fontSize, label.fontStyle))
                        width += info.advance;
                }
            }
            // The fallback assumes half the font size per character. With 4 characters, font size
            // 20 and characterSize 1, unit is 0.1, so width 40 becomes 4 and height 23 becomes
            // 2.3. That gives a plate scale of (5.15, 2.53) raised 1.15 above the label.
            if (width <= 0.01f) width = label.text.Length * (fontSize * 0.5f);   // glyphs not ready: estimate
            float height = fontSize * 1.15f;
            width *= unit;
            height *= unit;
            Vector3 lp = label.transform.localPosition;
            plate.localScale = new Vector3(width + height * 0.5f, height * 1.1f, 1f);
            // The small local z offset keeps the backdrop off the label's own depth.
            plate.localPosition = new Vector3(lp.x, lp.y + height * 0.5f, 0.01f);
        }

        /// <summary>The nearest living, attackable mob under <paramref name="ray"/>, or 0.</summary>
        public int TryPickMob(Ray ray)
        {
            // Hits come back sorted by pickOrder, so the first one that passes the filters is
            // returned.
            int count = GatherMobLayerHits(ray);
            for (int i = 0; i < count; i++)
            {
                var target = pickHits[i].collider.GetComponent<MobClickTarget>();
                if (target == null || !mobs.TryGetValue(target.GaeaId, out var v)) continue;
                // Inactive roots (hidden corpses) and dead mobs are skipped. Hits behind them
                // along the ray can still be picked.
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;
                return target.GaeaId;
            }
            return 0;
        }

        /// <summary>The nearest NPC under <paramref name="ray"/>, or 0.</summary>
        public int TryPickNpc(Ray ray)
        {
            int count = GatherMobLayerHits(ray);
            for (int i = 0; i < count; i++)
            {
                var target = pickHits[i].collider.GetComponent<MobClickTarget>();
                if (target == null || !mobs.TryGetValue(target.GaeaId, out var v)) continue;
                // Unlike TryPickMob there is no HP check, so an NPC is returned whatever its Hp.
                if (v.Root == null || !v.Root.activeSelf || v.IsAlly) continue;
                if (v.IsNpc || CheckIsNpc(v.CrowId)) return target.GaeaId;
            }
            return 0;
        }

        /// <summary>The nearest player body under <paramref name="ray"/>, or 0.</summary>
        public int TryPickPlayer(Ray ray)
        {
            int count = GatherMobLayerHits(ray);
            for (int i = 0; i < count; i++)
            {
                var target = pickHits[i].collider.GetComponent<PlayerClickTarget>();
                // Any PlayerClickTarget hit with a nonzero ChaNum counts. There is no PvP skip
                // check here, unlike TryPickNearest.
                if (target != null && target.ChaNum != 0) return target.ChaNum;
            }
            return 0;
        }

        /// <summary>Whatever pickable thing is nearest along <paramref name="ray"/>:
        /// a player, an NPC or a living mob.</summary>
        public PickKind TryPickNearest(Ray ray, out int gaeaId, out int chaNum)
        {
            gaeaId = 0;
            chaNum = 0;
            int count = GatherMobLayerHits(ray);
            for (int i = 0; i < count; i++)
            {
                Collider col = pickHits[i].collider;
                // Each hit is tested as a player body first, then as a mob. The first hit that
                // qualifies wins, whichever kind it is.
                var body = col.GetComponent<PlayerClickTarget>();
                if (body != null && body.ChaNum != 0)
                {
                    // A body the PvP client says to skip does not stop the search; later hits
                    // along the ray are still tried.
                    if (RanPvpClient.SkipPickTarget(body)) continue;
                    chaNum = body.ChaNum;
                    return PickKind.Player;
                }

                var target = col.GetComponent<MobClickTarget>();
                if (target == null || !mobs.TryGetValue(target.GaeaId, out var v)) continue;
                if (v.Root == null || !v.Root.activeSelf || v.IsAlly) continue;
                // gaeaId is set before the NPC and HP checks so both returns can report it. The
                // corpse branch clears it again.
                gaeaId = target.GaeaId;
                if (v.IsNpc || CheckIsNpc(v.CrowId)) return PickKind.Npc;
                if (v.Hp > 0) return PickKind.Mob;
                gaeaId = 0;   // a corpse: look further along the ray
            }
            return PickKind.Nothing;
        }

        /// <summary>Raycasts the mob layer into <c>pickHits</c>, nearest first.
        /// The same ray within one frame reuses the previous result.</summary>
        static int GatherMobLayerHits(Ray ray)
        {
            // The cache key is frame number plus exact ray, so several pick calls with one ray in
            // a frame share a single raycast.
            if (lastPickFrame == Time.frameCount
                && lastPickRay.origin == ray.origin && lastPickRay.direction == ray.direction)
                return lastPickCount;

            // Uses layer mask 512, ignores triggers and reaches 100000 units.
            int count = Physics.RaycastNonAlloc(ray, pickHits, 100000f, 512, QueryTriggerInteraction.Ignore);
            // A count equal to the buffer length may mean hits were dropped, and non-alloc results
            // come in no set order. Every hit is fetched, sorted, and the first buffer-length of
            // them kept.
            if (count >= pickHits.Length)
            {
                // Buffer full: take every hit and keep the nearest that fit.
                RaycastHit[] all = Physics.RaycastAll(ray, 100000f, 512, QueryTriggerInteraction.Ignore);
                Array.Sort(all, pickOrder);
                count = Mathf.Min(all.Length, pickHits.Length);
                Array.Copy(all, pickHits, count);
            }
            else if (count > 1)
            {
                Array.Sort(pickHits, 0, count, pickOrder);
            }

            lastPickRay = ray;
            lastPickCount = count;
            lastPickFrame = Time.frameCount;
            return count;
        }

        /// <summary>Tap callback for a player body.</summary>
        public event Action<int> PlayerTapped;
        public void RaisePlayerTapped(int chaNum)
        {
            // The delegate is copied to a local first, so the null check and the call see the same
            // value even if a handler unsubscribes between them.
            var h = PlayerTapped;
            if (h != null) h(chaNum);
        }

        /// <summary>Tap callback for an NPC.</summary>
        public event Action<int> NpcTapped;
        public void RaiseNpcTapped(int gaeaId)
        {
            var h = NpcTapped;
            if (h != null) h(gaeaId);
        }

        /// <summary>The nearest living one of our own mobs, for Tab targeting.</summary>
        public int NearestAliveMob(Vector3 from, float maxRange)
        {
            int best = 0;
            // The limit is exclusive and horizontal only: y is zeroed, so height differences don't
            // count. Squared distances avoid a square root.
            float bestSqr = maxRange * maxRange;
            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;   // NPCs aren't attackable
                if (!MobOnScreen(v)) continue;   // Tab cycles what the player can see
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                if (d.sqrMagnitude >= bestSqr) continue;
                bestSqr = d.sqrMagnitude;
                best = v.GaeaId;
            }
            return best;
        }

        /// <summary>The next living mob after <paramref name="currentGaeaId"/>
        /// going outward, wrapping back to the nearest when there's no further
        /// one, so Tab steps through targets instead of always returning the
        /// same one. currentGaeaId=0 (nothing targeted) is just NearestAliveMob.</summary>
        public int NextAliveMob(Vector3 from, float maxRange, int currentGaeaId)
        {
            // -1 means no usable current target, so every candidate counts as farther out and the
            // loop finds the nearest.
            float currentSqr = -1f;
            if (currentGaeaId != 0 && mobs.TryGetValue(currentGaeaId, out var cur)
                && cur.Root != null)
            {
                Vector3 d = cur.Root.transform.position - from; d.y = 0f;
                currentSqr = d.sqrMagnitude;
            }

            int next = 0;
            float nextSqr = maxRange * maxRange;
            foreach (var v in mobs.Values)
            {
                if (v.GaeaId == currentGaeaId) continue;
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;
                if (!MobOnScreen(v)) continue;
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                // Skips candidates at or inside the current target's distance. If the current one
                // is at 10 and others are at 5, 15 and 20, the result is 15. A mob at exactly the
                // same distance as the current one is never reached this way.
                if (sqr <= currentSqr) continue;   // not farther out than the current target
                if (sqr >= nextSqr) continue;
                nextSqr = sqr; next = v.GaeaId;
            }
            // With nothing farther out, e.g. the current target is the farthest, this wraps to the
            // nearest. That may be the current target itself.
            return next != 0 ? next : NearestAliveMob(from, maxRange);
        }

        /// <summary>
        /// Whether a mob currently shows on the main camera's screen, for Tab/
        /// auto-attack targeting.
        /// </summary>
        static bool MobOnScreen(MobView v)
        {
            var cam = Camera.main;
            if (cam == null) return true;   // no camera to test against: treat as visible
            // Tests a point 8 units above the root. A mob whose feet are just off the screen's
            // bottom edge can still count.
            Vector3 world = v.Root.transform.position + Vector3.up * 8f;   // roughly chest height, not the feet
            Vector3 vp = cam.WorldToViewportPoint(world);
            // z > 0 rules out points behind the camera, whose x and y can still land in the 0–1
            // viewport range.
            return vp.z > 0f && vp.x >= 0f && vp.x <= 1f && vp.y >= 0f && vp.y <= 1f;
        }

        /// <summary>The NPC nearest the player, or 0 when there's none. Not
        /// <see cref="NearestAliveMob"/>: that's the Tab attack pool, which
        /// filters out NPCs.</summary>
        public int NearestStorageNpc()
        {
            // There is no range limit, and with no player the distance is measured from the world
            // origin.
            Vector3 from = player != null ? player.position : Vector3.zero;
            int best = 0;
            float bestSqr = float.MaxValue;
            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf) continue;
                // Allies are excluded. Both the IsNpc flag and the crow-id check count as an NPC,
                // and HP is not tested.
                if (v.IsAlly || !(v.IsNpc || CheckIsNpc(v.CrowId))) continue;
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr; best = v.GaeaId;
            }
            return best;
        }

        /// <summary>
        /// Distinct names of the living attackable mobs, ordered by the
        /// distance of each name's nearest mob to the player.
        /// </summary>
        public List<string> VisibleCrowNames()
        {
            var best = new List<(string Name, float Sqr)>();
            Vector3 from = player != null ? player.position : Vector3.zero;
            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;
                string name = MobPlainName(v);
                if (string.IsNullOrEmpty(name)) continue;
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                // Linear search per mob, keeping each name's smallest squared distance. Two mobs
                // with the same name yield one entry at the nearer one's distance.
                int existing = best.FindIndex(x => x.Name == name);
                if (existing < 0) best.Add((name, sqr));
                else if (sqr < best[existing].Sqr) best[existing] = (name, sqr);
            }
            best.Sort((a, b) => a.Sqr.CompareTo(b.Sqr));
            var result = new List<string>(best.Count);
            foreach (var entry in best) result.Add(entry.Name);
            return result;
        }

        /// <summary>The nearest living mob within <paramref name="maxRange"/> of
        /// <paramref name="from"/> that <paramref name="allowed"/> accepts (given
        /// its id, name and position). 0 = none. Live crows only, never
        /// NPCs/allies.</summary>
        public int NearestAllowedMob(Vector3 from, float maxRange, Func<int, string, Vector3, bool> allowed)
        {
            int best = 0;
            float bestSqr = maxRange * maxRange;
            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;
                string nm = MobPlainName(v);
                // A null filter accepts every living attackable mob. The filter runs before the
                // distance test, so it is called even for mobs out of range.
                if (allowed != null && !allowed(v.GaeaId, nm, v.Root.transform.position)) continue;
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr >= bestSqr) continue;
                bestSqr = sqr; best = v.GaeaId;
            }
            return best;
        }

        /// <summary>A mob's plain name, or null if unknown.</summary>
        public string MobName(int gaeaId)
        {
            if (!mobs.TryGetValue(gaeaId, out var v)) return null;
            return MobPlainName(v);
        }

        /// <summary>Every living attackable mob within horizontal
        /// <paramref name="radius"/> of <paramref name="centre"/>, as
        /// (gaeaId, position) pairs. NPCs and allies are left out.</summary>
        public void CollectMobsInRadius(Vector3 centre, float radius, List<(int gaeaId, Vector3 pos)> into)
        {
            // Appends to the caller's list without clearing it. Mobs exactly on the radius are
            // included.
            if (into == null) return;
            float radiusSqr = radius * radius;
            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;
                Vector3 pos = v.Root.transform.position;
                Vector3 d = pos - centre; d.y = 0f;
                if (d.sqrMagnitude > radiusSqr) continue;
                into.Add((v.GaeaId, pos));
            }
        }

        /// <summary>
        /// Every living attackable mob in horizontal range, for the mob-list
        /// panel, sorted nearest first. Optionally only those on screen.
        /// </summary>
        public void CollectAliveMobsSorted(Vector3 from, float maxRange, bool onScreenOnly, List<MobListEntry> into)
        {
            // Unlike CollectMobsInRadius this clears the list first, and the range bound is
            // inclusive.
            if (into == null) return;
            into.Clear();
            float maxSqr = maxRange * maxRange;
            foreach (var v in mobs.Values)
            {
                if (v.Root == null || !v.Root.activeSelf || v.Hp <= 0) continue;
                if (v.IsNpc || v.IsAlly || CheckIsNpc(v.CrowId)) continue;
                if (onScreenOnly && !MobOnScreen(v)) continue;
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr > maxSqr) continue;
                int level = v.Level;
                // A level of 0 or less falls back to the per-crow table. If that has no entry,
                // TryGetValue leaves the level at 0.
                if (level <= 0) crowLevels.TryGetValue(v.CrowId, out level);
                into.Add(new MobListEntry {
                    GaeaId = v.GaeaId, CrowId = v.CrowId, Level = level,
                    Hp = v.Hp, MaxHp = v.MaxHp, Name = MobPlainName(v), Sqr = sqr,
                });
            }
            into.Sort((a, b) => a.Sqr.CompareTo(b.Sqr));
        }

        public bool IsMobAlive(int gaeaId)
        {
            // Requires an entry with an active root, positive HP and no NPC marking. Ally status
            // is not checked here.
            return mobs.TryGetValue(gaeaId, out var v) && v.Root != null && v.Root.activeSelf && v.Hp > 0 && !v.IsNpc && !CheckIsNpc(v.CrowId);
        }

        /// <summary>A mob's current world position, or null if it's gone.</summary>
        public Vector3? MobPosition(int gaeaId)
        {
            // Returns a position for dead mobs and hidden corpses too, as long as the root exists.
            return mobs.TryGetValue(gaeaId, out var v) && v.Root != null
                ? (Vector3?)v.Root.transform.position : null;
        }

        /// <summary>A mob's Root Transform (for en-route pursuit of a target), or null.</summary>
        public Transform MobRoot(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out var v) && v.Root != null ? v.Root.transform : null;
        }

        /// <summary>A mob's Animator, or null.</summary>
        public Animator MobAnimator(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out var v) && v.Root != null ? v.Anim : null;
        }

        /// <summary>The closest NPC a player standing at <paramref name="from"/>
        /// can actually talk to: within 50 plus the asker's radius plus the
        /// NPC's own hit radius. 0 when none is close enough.</summary>
        public int NearestTalkableNpc(Vector3 from, float askerRadius)
        {
            int best = 0;
            float bestSqr = float.MaxValue;
            foreach (var kv in mobs)
            {
                var v = kv.Value;
                // Only the IsNpc flag counts here, not the crow-id check, and neither HP nor
                // activeSelf is tested.
                if (!v.IsNpc || v.Root == null) continue;
                // Hit radius is a quarter of body height. With a BodyHeight of 20 and an
                // askerRadius of 3, the range is 50 + 3 + 5 = 58 horizontal units, inclusive.
                float hitRadius = v.BodyHeight * 0.25f;
                float range = 50f + askerRadius + hitRadius;
                Vector3 d = v.Root.transform.position - from; d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr > range * range || sqr >= bestSqr) continue;
                bestSqr = sqr;
                best = kv.Key;
            }
            return best;
        }

        /// <summary>A mob's body height, or the unit scale when it's unknown.</summary>
        public float MobBodyHeight(int gaeaId)
        {
            // Unknown ids get unitScale, so callers always get a usable height.
            return mobs.TryGetValue(gaeaId, out var v) ? v.BodyHeight : unitScale;
        }

        /// <summary>A mob's display name + current/max HP for the targeting
        /// panel, or false if unknown/despawned.</summary>
        public bool TryGetMobStatus(int gaeaId, out string name, out int hp, out int maxHp)
        {
            name = null; hp = 0; maxHp = 0;
            // A dead mob whose root still exists returns true with hp 0, so the panel can show it
            // at zero HP.
            if (!mobs.TryGetValue(gaeaId, out var v) || v.Root == null)
                return false;
            name = MobPlainName(v);
            hp = v.Hp;
            maxHp = v.MaxHp;
            return true;
        }
    }
}
