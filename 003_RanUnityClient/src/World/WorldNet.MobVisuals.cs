/*
 * Turns server packets about heals, summon gates, state blows, pushes and delayed skill actions
 * into on-screen effects, and moves each mob every frame toward its server destination before
 * settling it on the ground. A mob's visual is built with a streamed model body when one is ready,
 * or with a capsule placeholder otherwise. In lite mode a mob whose bundle is not loaded waits in
 * awaitingModel: RequestMobModel asks for the bundle with a growing backoff, OnMobBundleOpened
 * sets modelSwapDirty, and PumpAwaitingModels, called from Update, swaps the body in through
 * AttachModelBody, the same placement the spawn path uses. Live mobs pin their bucket against
 * eviction until they are unpinped one by one or all together before a warp. The nameplate and the
 * health bar hang from one pivot whose height comes from OverheadYOf.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.Render;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.UI.Character;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering.Universal;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Reads a UInt16-length-prefixed UTF-8 string and advances <paramref name="at"/>.
        /// Null when the payload is too short.
        /// </summary>
        private static string ReadMeterStr(byte[] p, ref int at)
        {
            // Needs two bytes for the length prefix. For example, with a 7-byte payload, at = 0
            // and a prefix of 5, the string comes from bytes 2 to 6 and at ends at 7. If the
            // string is cut short, at has already moved past the prefix when null is returned.
            if (p.Length < at + 2) return null;
            int length = BitConverter.ToUInt16(p, at);
            at += 2;
            if (p.Length < at + length) return null;
            // A zero length gives an empty string rather than null, so callers can tell an empty
            // field from a truncated payload.
            string text = length > 0 ? Encoding.UTF8.GetString(p, at, length) : string.Empty;
            at += length;
            return text;
        }

        private void HandleSkillHealBrd(byte[] p)
        {
            // Layout: target id at byte 4 and heal amount at byte 8. Bytes 0 to 3 are not read,
            // and 12 bytes is the minimum.
            if (p.Length < 12) return;
            int targetId = BitConverter.ToInt32(p, 4);
            int amount = BitConverter.ToInt32(p, 8);
            // Zero or negative amounts show nothing.
            if (amount <= 0) return;
            if (targetId == GameSession.ChaNum)
            {
                if (player != null)
                {
                    // For the local player the number pops 1.55 body units above the player's
                    // position, and the amount is also added to hpPopCredit. If the player
                    // transform is missing, both steps are skipped.
                    RanVitalPop.Pop(RanVitalPop.Pool.Hp, amount, player.position + new Vector3(0f, unitScale * 1.55f, 0f));
                    hpPopCredit += amount;
                }
                return;
            }
            // Any other target is looked up as a remote player and shown with the PvP damage
            // number 20 units above it. Targets that match neither produce no visual.
            RemotePlayer remote = RemotePlayerManager.Instance?.GetPlayer(targetId);
            if (remote != null)
            {
                SpawnPvpDamageNumber(remote.transform.position + Vector3.up * 20f, amount, false, false, false, 0);
            }
        }

        private static void FaceMob(MobView view, Vector3 at)
        {
            // Turns the mob only around the vertical axis, because y is flattened out of the
            // direction.
            if (view.Root == null) return;
            Transform t = view.Root.transform;
            var dir = new Vector3(at.x - t.position.x, 0f, at.z - t.position.z);
            // A squared length of 0.01 means 0.1 units horizontally. Closer targets leave the
            // rotation alone, since LookRotation needs a non-zero direction.
            if (dir.sqrMagnitude > 0.01f) t.rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        private void HandleSummonGate(byte[] p)
        {
            // Layout: caster id at byte 0, position floats at bytes 12, 16 and 20, an Int16
            // effect-name length at byte 28, and the UTF-8 name from byte 30. A 10-byte name
            // therefore needs at least 40 bytes.
            if (p.Length < 30) return;
            float x = BitConverter.ToSingle(p, 12);
            float y = BitConverter.ToSingle(p, 16);
            float z = BitConverter.ToSingle(p, 20);
            short effectLength = BitConverter.ToInt16(p, 28);
            // A zero or negative length, or a name running past the payload, drops the packet.
            if (effectLength <= 0 || 30 + effectLength > p.Length) return;
            string effect = Encoding.UTF8.GetString(p, 30, effectLength);
            RanSkillEffects fx = RanSkillEffects.Instance;
            if (fx == null || string.IsNullOrEmpty(effect)) return;
            // Effects cast by the local player are wrapped in BeginLocalFx/EndLocalFx. End must
            // follow the spawn so the local bracket does not stay open.
            bool local = BitConverter.ToInt32(p, 0) == GameSession.ChaNum;
            if (local) fx.BeginLocalFx();
            // The effect is raised one thousandth of a unit above the packet's y.
            fx.SpawnOneShot(effect, new Vector3(x, y + 0.001f, z), null);
            if (local) fx.EndLocalFx();
        }

        private void HandleStateBlow(byte[] payload)
        {
            // Layout: target at byte 0, blow at byte 4, duration at byte 8, and two values at
            // bytes 12 and 16.
            if (payload.Length < 20) return;
            int targetId = BitConverter.ToInt32(payload, 0);
            int blow = BitConverter.ToInt32(payload, 4);
            float duration = BitConverter.ToSingle(payload, 8);
            float value1 = BitConverter.ToSingle(payload, 12);
            float value2 = BitConverter.ToSingle(payload, 16);
            // Only the local player gets the gameplay side of the blow. The visual below runs for
            // every target, the local player included.
            if (targetId == GameSession.ChaNum)
            {
                RanStateBlow.Apply(blow, duration, value1, value2);
                if (VerboseCombatLog)
                {
                    Debug.Log($"[WorldNet] blow {blow} on me for {duration:F2}s (var1 {value1}, var2 {value2})");
                }
            }
            RanStateBlowVisual.Apply(targetId, blow, duration);
        }

        private void HandleCureStateBlow(byte[] p)
        {
            if (p == null || p.Length < 8) return;
            int targetId = BitConverter.ToInt32(p, 0);
            int blow = BitConverter.ToInt32(p, 4);
            // Same split as applying a blow: the local player is cured in RanStateBlow, while the
            // visual is cleared for any target.
            if (targetId == GameSession.ChaNum) RanStateBlow.Cure(blow);
            RanStateBlowVisual.Cure(targetId, blow);
        }

        private void HandleCrowStateBlow(byte[] p)
        {
            if (p == null || p.Length < 12) return;
            // Mob blows are keyed by gaea id and are purely visual. Only the id, the blow and the
            // duration are read.
            int gaeaId = BitConverter.ToInt32(p, 0);
            int blow = BitConverter.ToInt32(p, 4);
            float duration = BitConverter.ToSingle(p, 8);
            RanStateBlowVisual.ApplyToMob(gaeaId, blow, duration);
        }

        private void HandleCrowCureStateBlow(byte[] p)
        {
            if (p == null || p.Length < 8) return;
            // Mob gaea id at byte 0 and blow at byte 4, as in HandleCrowStateBlow.
            RanStateBlowVisual.CureMob(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4));
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            float now = Time.time;
            // Airborne heights are ticked before the mob loop, so HeightOf below reads this
            // frame's values.
            RanAirborne.Tick(dt);
            PollForSkills(now);
            PollForItems(now);
            if (GameSession.Level != nameColorLevel) RepaintMobNames();
            // Pending spawns are drained before the loop, so new mobs are moved and grounded in
            // the same frame.
            DrainPendingSpawns();
            PumpAwaitingModels(now);

            // The distance cull centres on the player, or on the camera when there is no player,
            // or on the origin when there is neither.
            Vector3 focus = player != null ? player.position
                : worldCamera != null ? worldCamera.transform.position : Vector3.zero;
            foreach (MobView view in mobs.Values)
            {
                if (view.Root == null || !view.Root.activeSelf) continue;

                // When the timed pose speed expires, the animator speed goes back to 1 only if it
                // still equals PoseSpeed, so a speed set elsewhere in the meantime is kept. The
                // timer is cleared in both cases.
                if (view.PoseSpeedUntil > 0f && Time.time >= view.PoseSpeedUntil)
                {
                    if (view.Anim != null && Mathf.Approximately(view.Anim.speed, view.PoseSpeed)) view.Anim.speed = 1f;
                    view.PoseSpeedUntil = 0f;
                    view.PoseSpeed = 1f;
                }

                Transform t = view.Root.transform;
                Vector3 pos = t.position;
                // More than 200 units from the focus: keep moving, but skip turning and ground work.
                bool far = (pos.x - focus.x) * (pos.x - focus.x) + (pos.z - focus.z) * (pos.z - focus.z) > 40000f;
                bool moving = view.MoveSpeed > 0.01f;

                // When a push ends, locomotion is refreshed so the walk blend comes back if the
                // mob is still moving.
                if (view.PushUntil > 0f && Time.time >= view.PushUntil)
                {
                    view.PushUntil = 0f;
                    SetLocomotion(view);
                }

                if (moving)
                {
                    // Destinations are compared in x and z only. The height comes from the ground
                    // probe and the lift below.
                    var toDest = new Vector3(view.Dest.x - pos.x, 0f, view.Dest.z - pos.z);
                    float dist = toDest.magnitude;
                    // Within 0.05 units the mob counts as arrived: its speed is zeroed and the
                    // animator is set to idle.
                    if (dist <= 0.05f)
                    {
                        view.MoveSpeed = 0f;
                        SetLocomotion(view);
                        moving = false;
                    }
                    else
                    {
                        // The step is capped at the remaining distance so the mob cannot
                        // overshoot. For example, with speed 10, dt 0.1 and dist 0.5, the step is
                        // min(1, 0.5) = 0.5 and the mob lands exactly on Dest.
                        t.position += toDest / dist * Mathf.Min(view.MoveSpeed * dt, dist);
                        if (!far)
                        {
                            // The mob turns at up to 360 degrees a second toward its heading.
                            t.rotation = Quaternion.RotateTowards(t.rotation, Quaternion.LookRotation(toDest, Vector3.up), 360f * dt);
                        }
                    }
                }

                // Far mobs keep moving but skip ground probes, lift and settling.
                if (far) continue;

                if (now >= view.NextGroundProbe)
                {
                    // Moving mobs are probed every GroundProbeInterval and idle ones once a
                    // second. When the sample fails, the previous GroundY is kept.
                    view.NextGroundProbe = now + (moving ? GroundProbeInterval : 1f);
                    if (TrySampleGround(t.position, view.BodyHeight, out float groundY)) view.GroundY = groundY;
                }

                // RanAirborne is queried with the negated gaea id for mobs.
                float lift = RanAirborne.HeightOf(-view.GaeaId);
                if (lift > 0f)
                {
                    Vector3 lifted = t.position;
                    // While lifted, the height is set outright to ground plus lift instead of
                    // being eased.
                    lifted.y = view.GroundY + lift;
                    t.position = lifted;
                }
                else if (Mathf.Abs(t.position.y - view.GroundY) > 0.001f)
                {
                    Vector3 settled = t.position;
                    // Otherwise the mob eases toward the ground at twice the larger of its speed
                    // and its body height, per second. For example, an idle mob 20 units tall
                    // settles at 40 units a second.
                    settled.y = Mathf.MoveTowards(settled.y, view.GroundY, Mathf.Max(view.MoveSpeed, view.BodyHeight) * 2f * dt);
                    t.position = settled;
                }
            }
        }

        private static void SetLocomotion(MobView view)
        {
            // Does nothing without an animator controller, so capsule mobs and mobs without a
            // controller are skipped.
            if (view.Anim == null || view.Anim.runtimeAnimatorController == null) return;
            bool pushed = Time.time < view.PushUntil;
            // The speed parameter is 1 only while the mob moves and no push is active. During a
            // push it stays 0 even if MoveSpeed is set.
            view.Anim.SetFloat(MobSpeedHash, view.MoveSpeed > 0.01f && !pushed ? 1f : 0f);
        }

        private void HandleCrowPushPull(byte[] payload)
        {
            // Layout: gaea id at byte 0, x at byte 4, z at byte 12 and speed at byte 16. Bytes 8
            // to 11 are not read, and the mob keeps its current height.
            if (payload == null || payload.Length < 20) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            if (!mobs.TryGetValue(gaeaId, out MobView view) || view.Root == null) return;
            Vector3 from = view.Root.transform.position;
            var dest = new Vector3(BitConverter.ToSingle(payload, 4), from.y, BitConverter.ToSingle(payload, 12));
            // Speed is floored at 1 to keep the division bounded. For example, a distance of 10 at
            // speed 5 holds idle for 2.1 seconds.
            float speed = Mathf.Max(1f, BitConverter.ToSingle(payload, 16));
            float dist = Vector3.Distance(new Vector3(from.x, 0f, from.z), new Vector3(dest.x, 0f, dest.z));
            // Hold the idle pose while the server slides the mob.
            view.PushUntil = Time.time + dist / speed + 0.1f;
            SetLocomotion(view);
        }

        private GameObject BuildMobVisual(int gaeaId, int crowId, int level, Vector3 pos, float rotY, float scale, MobView view)
        {
            // The starting height estimate is unitScale times the clamped scale. The raw scale is
            // kept in SpawnScale so a later swap clamps it the same way.
            var root = new GameObject($"Mob_{gaeaId}_crow{crowId}");
            root.transform.SetParent(mobRoot, false);
            root.transform.position = pos;
            root.transform.rotation = Quaternion.Euler(0f, rotY, 0f);
            float clamped = ClampSpawnScale(scale);
            float bodyHeight = unitScale * clamped;
            GameObject body = null;
            view.SpawnScale = scale;

            string model = MobModelTable.Resolve(crowId);
            // Three paths: no model name gives a capsule; a model whose bundle is not ready gives
            // a capsule and a queued swap; a ready model loads its prefab, and a missing prefab
            // falls back to the capsule.
            if (!string.IsNullOrEmpty(model) && !IsMobModelReady(model))
            {
                // Still streaming: stand on a capsule until PumpAwaitingModels swaps the body in.
                view.AwaitingModel = model;
                view.CapsuleSince = Time.time;
                awaitingModel.Add(gaeaId);
                RequestMobModel(model);
            }
            else if (!string.IsNullOrEmpty(model))
            {
                GameObject prefab = RanMapBundles.Load<GameObject>("CharacterModels/Mobs/" + model);
                if (prefab != null)
                {
                    body = AttachModelBody(root.transform, prefab, model, clamped, view, ref bodyHeight);
                }
                else if (missingModelWarned.Add(model))
                {
                    Debug.Log($"[WorldNet] crow {crowId} maps to model '{model}' but no prefab "
                        + "is built yet; using placeholder capsule. Add a MobDef and run RAN Mobile > Build Mob Models.");
                }
            }

            // The capsule is stored in view.Capsule only when a swap is queued, so SwapInMobModel
            // destroys only those placeholders. The capsule's own collider is its click target,
            // while model bodies get a separate Hit capsule.
            if (body == null)
            {
                body = BuildCapsuleBody(root.transform, gaeaId, crowId, bodyHeight);
                if (view.AwaitingModel != null) view.Capsule = body;
            }
            else
            {
                AddHitCollider(root.transform, gaeaId, bodyHeight);
            }
            view.BodyHeight = bodyHeight;

            // At spawn the whole root is scanned for the head. A swap scans only the new body.
            float overheadY = OverheadYOf(root.transform, root.transform, bodyHeight);
            // NPCs get a nameplate without a health bar.
            view.BarPivot = BuildOverheadBar(root.transform, overheadY, bodyHeight, crowId, level, !view.IsNpc,
                out Transform barFill, out TextMesh nameLabel, out Transform nameBackdrop, out GameObject barRoot);
            view.BarFill = barFill;
            view.BarRoot = barRoot;
            // BarShown starts false to match the inactive Bar object built below.
            view.BarShown = false;
            view.NameLabel = nameLabel;
            view.NameBackdrop = nameBackdrop;
            return root;
        }

        private void PumpAwaitingModels(float now)
        {
            // Runs when a bundle open or an over-budget poll has set modelSwapDirty, and otherwise
            // once a second.
            if (awaitingModel.Count == 0) return;
            if (!modelSwapDirty && now < nextModelPoll) return;
            modelSwapDirty = false;
            nextModelPoll = now + 1f;

            // Iterates over a copy because the loop removes ids from awaitingModel.
            awaitingScratch.Clear();
            foreach (int id in awaitingModel) awaitingScratch.Add(id);
            int opened = 0;
            foreach (int gaeaId in awaitingScratch)
            {
                // Stale entries are dropped: the mob is gone, its root was destroyed, or it is no
                // longer waiting.
                if (!mobs.TryGetValue(gaeaId, out MobView view) ||
                    view.Root == null || view.AwaitingModel == null)
                {
                    awaitingModel.Remove(gaeaId);
                    continue;
                }
                string model = view.AwaitingModel;
                // Not ready yet, so the bundle is asked for again. RequestMobModel's backoff
                // limits how often that reaches the loader.
                if (!IsMobModelReady(model)) { RequestMobModel(model); continue; }

                // Dead or hidden mobs stay queued until they are shown again.
                if (view.Dead || view.Root.activeSelf == false) continue;

                // At most four swaps per poll; stragglers wait for the next
                // poll rather than dropping out of the set.
                if (opened >= 4) { modelSwapDirty = true; continue; }
                opened++;

                // Leaves the set before the swap. SwapInMobModel also clears AwaitingModel, so a
                // bundle that still lacks the prefab is not retried.
                awaitingModel.Remove(gaeaId);
                SwapInMobModel(view);
            }
        }

        /// <summary>
        /// For example, 0 becomes 0.05 and 25 becomes 10.
        /// </summary>
        private static float ClampSpawnScale(float scale) => Mathf.Clamp(scale, 0.05f, 10f);

        /// <summary>
        /// Body placement shared by spawn and the later model swap, so the
        /// two cannot drift apart.
        /// </summary>
        /// <returns>The attached body.</returns>
        private GameObject AttachModelBody(Transform root, GameObject prefab, string modelId,
                                           float clamped, MobView view, ref float bodyHeight)
        {
            GameObject body = UnityEngine.Object.Instantiate(prefab, root);
            body.name = "Body";
            // Carry the prefab's own offset, scaled with the body.
            float meshScale = RanModelScale.Of(modelId);
            float scale = clamped * meshScale;
            body.transform.localPosition = prefab.transform.localPosition * scale;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one * scale;
            // A scale-based height estimate, replaced further down when the renderer bounds look
            // plausible.
            bodyHeight = (unitScale * scale);
            view.Anim = body.GetComponentInChildren<Animator>();
            // Pinning here covers both the spawn path and the swap path.
            PinMobBucket(view, modelId);
            // A missing controller is counted and marked per model. SetLocomotion will skip such a
            // mob.
            if (view.Anim != null && view.Anim.runtimeAnimatorController == null) { RanRuntimeCounters.Inc(RanCounter.MobNoController, modelId); RanPage.Mark("mobnoctrl:" + modelId); }
            if (view.Anim != null)
            {
                // The server drives the mob, so root motion must not
                // also move the transform.
                view.Anim.applyRootMotion = false;
                // AlwaysAnimate keeps the pose updating off screen. Rebind followed by Update(0)
                // applies the first pose at once, before the body is measured below.
                view.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                view.Anim.Rebind();
                view.Anim.Update(0f);
                // The animator audit runs once per model id.
                if (mobAnimAudited.Add(modelId))
                {
                    StartCoroutine(AuditMobAnimator(view, modelId));
                }
            }

            // Measure the fitted model from its combined renderer bounds;
            // an implausible height keeps the scale-based estimate.
            var renderers = body.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                // World-space bounds of every renderer, inactive ones included, are merged into
                // one box.
                Bounds combined = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) combined.Encapsulate(renderers[i].bounds);
                float height = combined.size.y;
                // A plausible height lies between 0.15 and 6 times unitScale. For example, with
                // unitScale 10, heights from 1.5 to 60 are accepted.
                if (height > unitScale * 0.15f && height < unitScale * 6f)
                {
                    bodyHeight = height;
                }
                else if (height > 0.01f && missingModelWarned.Add(modelId + ":bounds"))
                {
                    // Keep the estimate, but say so once.
                    Debug.LogWarning("[WorldNet] model '" + modelId + "' reports implausible "
                        + $"height {height:F1} (player ~{unitScale:F0}); "
                        + "keeping the estimate. Rebuild the mob models so the builder can write correct localBounds.");
                }
            }
            RepairSkinnedBounds(body);
            return body;
        }

        /// <summary>
        /// Placeholder visual. Recoloured by crow id so different crows read
        /// apart on screen. Gets the click target too: without it the mob is
        /// untargetable until a skinned body replaces it.
        /// </summary>
        private GameObject BuildCapsuleBody(Transform root, int gaeaId, int crowId, float bodyHeight)
        {
            // Unity's capsule primitive is 2 units tall and 1 unit wide. Scaling by (0.4, 0.5,
            // 0.4) times bodyHeight makes it bodyHeight tall and 0.4 of that wide, and lifting it
            // by half the height puts its base on the root.
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            body.transform.SetParent(root, false);
            body.transform.localScale = new Vector3(bodyHeight * 0.4f, bodyHeight * 0.5f, bodyHeight * 0.4f);
            body.transform.localPosition = new Vector3(0f, bodyHeight * 0.5f, 0f);
            // Same layer as the Hit object from AddHitCollider. The primitive's own collider
            // serves as the click target.
            body.layer = 9;
            body.AddComponent<MobClickTarget>().GaeaId = gaeaId;
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            // Seeded by crow id, so one crow always gets the same colour. Red falls in 0.4 to 0.9,
            // and green and blue in 0.3 to 0.7.
            var rnd = new System.Random(crowId);
            var mat = new Material(shader)
            {
                color = new Color(0.40f + (float)rnd.NextDouble() * 0.5f,
                                  0.30f + (float)rnd.NextDouble() * 0.4f,
                                  0.30f + (float)rnd.NextDouble() * 0.4f)
            };
            body.GetComponent<MeshRenderer>().sharedMaterial = mat;
            RanOwnedMaterial.Own(body, mat);
            return body;
        }

        /// <summary>
        /// One capsule covering the whole standing body, so the click target
        /// does not depend on the mesh's own bounds.
        /// </summary>
        private void AddHitCollider(Transform root, int gaeaId, float bodyHeight)
        {
            var hit = new GameObject("Hit");
            hit.transform.SetParent(root, false);
            hit.layer = 9;
            var col = hit.AddComponent<CapsuleCollider>();
            // For example, a body height of 20 gives a capsule 20 tall with radius 5, centred at
            // 10 so it stands on the root.
            col.height = bodyHeight;
            col.radius = bodyHeight * 0.25f;
            col.center = new Vector3(0f, bodyHeight * 0.5f, 0f);
            hit.AddComponent<MobClickTarget>().GaeaId = gaeaId;
        }

        /// <summary>
        /// Height of the quest marker and the overhead bar above the root:
        /// the highest transform within 1.8x the head bone's height, plus a
        /// margin, or a multiple of the body height when no head is found.
        /// </summary>
        private static float OverheadYOf(Transform root, Transform scan, float bodyHeight)
        {
            Transform head = FindHead(scan);
            // The head position is taken in the root's local space, so the root's rotation and
            // scale drop out.
            float headLocalY = head != null ? root.InverseTransformPoint(head.position).y : 0f;
            float measured = headLocalY;
            // A head at 0.5 or lower, or none at all, skips the scan and uses the body-height
            // fallback.
            if (headLocalY > 0.5f)
            {
                float ceiling = headLocalY * 1.8f;
                foreach (Transform t in scan.GetComponentsInChildren<Transform>(true))
                {
                    if (t == root) continue;
                    float y = root.InverseTransformPoint(t.position).y;
                    // Takes the highest transform under the ceiling. For example, a head at 10
                    // gives a ceiling of 18, a bone at 15 wins, and the result is 15 × 1.12 =
                    // 16.8.
                    if (y > measured && y <= ceiling) measured = y;
                }
            }
            // Without a usable measurement, a body 20 tall puts the overhead at 23.
            return measured > 0.5f ? measured * 1.12f : bodyHeight * 1.15f;
        }

        /// <summary>
        /// True when the mob's bundle is loaded, or when there is nothing to
        /// wait for.
        ///
        /// On a fat-bundle page every mob prefab was decoded at boot. Lite
        /// mode ships mobs in lazy buckets, and those prefabs are
        /// legitimately absent until the bucket opens.
        /// </summary>
        public static bool IsMobModelReady(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return true;
            // Not lite: every prefab was decoded at boot.
            if (!RanPage.IsLite) return true;
            // In lite mode readiness is the bundle loader's answer for this model.
            return RanMapBundles.MobReady(modelId);
        }

        /// <summary>
        /// Request the mob's bucket, throttled per bucket by a growing backoff.
        /// </summary>
        public static void RequestMobModel(string modelId)
        {
            // Not lite: a missing prefab is a content defect, not a load wait.
            if (string.IsNullOrEmpty(modelId) || !RanPage.IsLite || RanMapBundles.MobReady(modelId)) return;
            // Throttling is per bundle, so every model in one bundle shares a single record.
            string bundle = RanMapBundles.MobBundleOf(modelId);
            if (string.IsNullOrEmpty(bundle)) return;
            float now = Time.realtimeSinceStartup;
            // (attempts, nextAllowed)
            bundleRequests.TryGetValue(bundle, out var record);
            if (now < record.nextAllowed) return;
            record.attempts++;
            // The attempt count indexes the backoff table, capped at its last entry. The first
            // request therefore waits entry 1 before the next one is allowed.
            record.nextAllowed = now + BundleRequestBackoff[Mathf.Min(record.attempts, BundleRequestBackoff.Length - 1)];
            bundleRequests[bundle] = record;
            RanMapBundles.RequestMob(modelId);
        }

        /// <summary>
        /// Fires on every bundle open, so callers cannot wait for prefab
        /// presence — only for attempts.
        /// </summary>
        private void OnMobBundleOpened(string bundle)
        {
            // Forget the opened bundle's throttle.
            if (!string.IsNullOrEmpty(bundle)) bundleRequests.Remove(bundle);
            // Only a mob awaiting its model needs the re-try.
            if (awaitingModel.Count > 0) modelSwapDirty = true;
        }

        /// <summary>
        /// Drop every pin before a warp clears the world.
        /// </summary>
        public static void ReleaseMobPinsForWarp()
        {
            // Setting warpPending makes PinMobBucket refuse new pins until the flag is cleared.
            warpPending = true;
            foreach (int gaeaId in pinnedMobs) RanLazyContent.UnpinAll("mob:" + gaeaId);
            pinnedMobs.Clear();
        }

        /// <summary>
        /// A live mob is in use, so its bucket is pinned against eviction
        /// while the mob stands.
        /// </summary>
        private void PinMobBucket(MobView view, string modelId)
        {
            // Pins are keyed "mob:" plus the gaea id. pinnedMobs records which mobs hold one.
            if (!RanLazyContent.Enabled || view == null || string.IsNullOrEmpty(modelId)
                || warpPending) return;
            string bucket = RanMapBundles.MobBundleOf(modelId);
            if (string.IsNullOrEmpty(bucket)) return;
            RanLazyContent.Pin("mob:" + view.GaeaId, bucket);
            pinnedMobs.Add(view.GaeaId);
        }

        private void UnpinMobBucket(int gaeaId)
        {
            // A mob that never pinned anything returns here without calling the lazy-content
            // system.
            if (!pinnedMobs.Remove(gaeaId)) return;
            RanLazyContent.UnpinAll("mob:" + gaeaId);
        }

        private void UnpinAllMobBuckets()
        {
            // Same release as the warp path, but warpPending is left as it is, so new pins are
            // still allowed.
            foreach (int gaeaId in pinnedMobs) RanLazyContent.UnpinAll("mob:" + gaeaId);
            pinnedMobs.Clear();
        }

        private void SwapInMobModel(MobView view)
        {
            // Both fields are cleared before any early return, so the view never stays
            // half-swapped or queued.
            string model = view.AwaitingModel;
            view.AwaitingModel = null;
            GameObject capsule = view.Capsule;
            view.Capsule = null;
            if (view.Root == null || string.IsNullOrEmpty(model)) return;

            GameObject prefab = RanMapBundles.Load<GameObject>("CharacterModels/Mobs/" + model);
            if (prefab == null)
            {
                // The bucket opened and still names no prefab. The capsule stays.
                if (missingModelWarned.Add(model))
                {
                    Debug.Log("[WorldNet] crow " + view.CrowId + " maps to model '" + model + "' but its bundle has no "
                        + "prefab; keeping the placeholder capsule.");
                }
                return;
            }

            var root = view.Root.transform;

            // The capsule is deactivated and detached before Destroy. Destroy only takes effect at
            // the end of the frame, and until then the capsule would still show and be found under
            // the root.
            if (capsule != null)
            {
                // The capsule's material is ours and nothing else uses it.
                var capsuleRenderer = capsule.GetComponent<MeshRenderer>();
                var capsuleMaterial = capsuleRenderer != null ? capsuleRenderer.sharedMaterial : null;
                capsule.SetActive(false);
                capsule.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(capsule);
                if (capsuleMaterial != null) UnityEngine.Object.Destroy(capsuleMaterial);
            }

            // Starts from the same clamped spawn scale as BuildMobVisual, so swapped bodies match
            // what spawn would have built.
            float clamped = ClampSpawnScale(view.SpawnScale);
            float bodyHeight = unitScale * clamped;
            GameObject body = AttachModelBody(root, prefab, model, clamped, view, ref bodyHeight);
            AddHitCollider(root, view.GaeaId, bodyHeight);
            view.BodyHeight = bodyHeight;

            // The overhead is placed again from the new body's head. Only the body is scanned, so
            // the old pivot does not count.
            if (view.BarPivot != null)
            {
                view.BarPivot.localPosition = new Vector3(
                    0f, OverheadYOf(root, body.transform, bodyHeight), 0f);
            }
            if (view.Marker != null)
            {
                LayoutQuestMarker(view, view.Marker.sprite);
            }
            // Brings the new animator in line with the current speed and any active push.
            SetLocomotion(view);

            // Counted from CapsuleSince, which BuildMobVisual sets. Waits over 5 seconds are
            // logged.
            float waited = Time.time - view.CapsuleSince;
            if (waited > 5f)
            {
                Debug.LogWarning("[WorldNet] mob " + view.GaeaId + " '" + model + "' was a capsule for "
                    + waited.ToString("F1") + "s before its bundle opened");
            }
        }

        /// <summary>
        /// Highest renderer bound under the root, in the root's local space.
        /// </summary>
        private static float MeasuredTop(Transform root)
        {
            // Starts at 0, so a body lying entirely below the root measures 0. Each world-space
            // bounds maximum is converted into root-local y.
            float top = 0f;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                float t = root.InverseTransformPoint(r.bounds.max).y;
                if (t > top) top = t;
            }
            return top;
        }

        /// <summary>
        /// The nameplate and the bar share one pivot so the bar can be
        /// hidden without the name moving.
        /// </summary>
        private Transform BuildOverheadBar(Transform parent, float overheadY, float bodyHeight, int crowId, int level, bool withHealthBar, out Transform barFill, out TextMesh nameLabel, out Transform nameBackdrop, out GameObject barRoot)
        {
            var pivot = new GameObject("Overhead").transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = new Vector3(0f, overheadY, 0f);

            // For example, with unitScale 10 the bar is 3 by 0.12, and the name sits 0.44 above
            // the pivot when there is a bar.
            float hpBarW = unitScale * 0.3f;
            float hpBarH = unitScale * 0.012f;
            // The name sits ABOVE the bar when there is one.
            var nameGo = new GameObject("Name");
            nameGo.transform.SetParent(pivot, false);
            nameGo.transform.localPosition = new Vector3(0f, withHealthBar ? hpBarH * 2f + unitScale * 0.02f : 0f, 0f);
            nameLabel = nameGo.AddComponent<TextMesh>();
            RanWorldText.ApplyGameFont(nameLabel);
            // Crows without an entry in crowNames get an empty name. The level, and whether the
            // bar is absent, go to MobPlateText.
            nameLabel.text = crowNames.TryGetValue(crowId, out var label)
                ? MobPlateText(label, level, !withHealthBar, crowId) : string.Empty;
            // LowerCenter: the string rises from its anchor.
            nameLabel.anchor = TextAnchor.LowerCenter;
            nameLabel.alignment = TextAlignment.Center;
            // Large glyphs at a small world scale keep the text crisp.
            nameLabel.fontSize = 64;
            nameLabel.fontStyle = FontStyle.Bold;
            // Crows without an entry fall back to the hostile colour.
            nameLabel.color = (crowNames.TryGetValue(crowId, out var crow)) ? MobNameColor(crowId, crow, false) : NameColorHostile;
            // The outline below scales with this character size: 0.17 of it, drawn in black.
            nameLabel.characterSize = unitScale * 0.009f;
            var rend = nameGo.GetComponent<MeshRenderer>();
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            RanWorldText.AddOutline(nameLabel, nameLabel.characterSize * 0.17f, Color.black, 4);

            // Translucent backdrop behind the name, rendered just before the
            // transparent queue. Sized by SizeNameBackdrop and kept disabled
            // until there is text to show.
            var nbGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            nbGo.name = "NameBg";
            // The quads lose their colliders so the overhead adds no collision to the mob.
            UnityEngine.Object.Destroy(nbGo.GetComponent<Collider>());
            nbGo.transform.SetParent(pivot, false);
            TintUnlit(nbGo, new Color(0f, 0f, 0f, 0.92f), transparent: true, queue: 2990);
            nameBackdrop = nbGo.transform;
            SizeNameBackdrop(nameLabel, nameBackdrop);
            nbGo.GetComponent<MeshRenderer>().enabled = false;

            // NPC plates return here with null bar outputs, so callers must check BarFill and
            // BarRoot before use.
            if (!withHealthBar) { barFill = null; barRoot = null; return pivot; }
            var bar = new GameObject("Bar");
            bar.transform.SetParent(pivot, false);

            // Background + fill are UNLIT quads so lighting cannot tint them.
            var bg = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bg.name = "BarBg";
            UnityEngine.Object.Destroy(bg.GetComponent<Collider>());
            bg.transform.SetParent(bar.transform, false);
            bg.transform.localScale = new Vector3(hpBarW, hpBarH, 1f);
            TintUnlit(bg, new Color(0.05f, 0.05f, 0.05f, 1f));

            // The fill's anchor is pinned to the bar's LEFT edge, so
            // shrinking the fill's scale depletes toward the left
            // instead of shrinking symmetrically around the middle.
            var fillAnchor = new GameObject("FillAnchor").transform;
            fillAnchor.SetParent(bar.transform, false);
            // The fill sits 0.01 off the background along local z, so the two quads do not share a
            // plane.
            fillAnchor.localPosition = new Vector3(-hpBarW * 0.5f, 0f, -0.01f);

            var fill = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fill.name = "BarFill";
            UnityEngine.Object.Destroy(fill.GetComponent<Collider>());
            fill.transform.SetParent(fillAnchor, false);
            fill.transform.localScale = new Vector3(hpBarW, hpBarH, 1f);
            // The fill is centred half a width into the anchor, so its left edge rests on the
            // anchor. Scaling the anchor's x to 0.5 shows the left half of the bar.
            fill.transform.localPosition = new Vector3(hpBarW * 0.5f, 0f, 0f);
            TintUnlit(fill, new Color(0.85f, 0.2f, 0.2f, 1f));

            // Hidden until the bar is shown.
            bar.SetActive(false);
            barRoot = bar;
            // barFill is the anchor, not the quad. Health is shown by scaling the anchor.
            barFill = fillAnchor;
            return pivot;
        }

        /// <summary>
        /// Locate the head of a (possibly swapped) body.
        ///
        /// Two passes: prefer a real Bip01_Head; only then accept any bone
        /// whose name mentions "head", skipping nub bones.
        /// </summary>
        internal static Transform FindHead(Transform root)
        {
            // Bones are searched in GetComponentsInChildren order, the root included, and the
            // first match wins.
            Transform[] bones = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform bone in bones)
            {
                if (string.Equals(bone.name, "Bip01_Head", StringComparison.OrdinalIgnoreCase)) return bone;
            }
            foreach (Transform bone in bones)
            {
                // For example, "Bip01_HeadNub" is skipped and "HeadBone" is accepted.
                if (bone.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0
                    && bone.name.IndexOf("nub", StringComparison.OrdinalIgnoreCase) < 0) return bone;
            }
            return null;
        }

        /// <summary>
        /// Unlit quad tinted flat, casting and receiving no shadows.
        /// </summary>
        private static void TintUnlit(GameObject quad, Color color)
            => TintUnlit(quad, color, false, 0);

        internal static void TintUnlit(GameObject quad, Color color, bool transparent, int queue)
        {
            // _BaseColor for URP Unlit, color for the fallback shaders.
            var shader = Shader.Find("Universal Render Pipeline/Unlit")
                      ?? Shader.Find("Sprites/Default")
                      ?? Shader.Find("Unlit/Color");
            // The colour is set both through color and through _BaseColor, when the shader has
            // one.
            var mat = new Material(shader) { color = color };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            // Opt-in alpha blending for overlay plates; the default stays opaque.
            if (transparent)
            {
                // The alpha-blend setup has no depth write and no alpha test. A queue of 0 or less
                // becomes 3000, while the name backdrop asks for 2990.
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.renderQueue = queue > 0 ? queue : 3000;
            }
            var rend = quad.GetComponent<MeshRenderer>();
            // Every quad gets its own new material, registered with RanOwnedMaterial.
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            RanOwnedMaterial.Own(quad, mat);
        }

        private void HandleSkillDelayAction(byte[] p)
        {
            // Layout: skill id at bytes 4 and 8, target at byte 12, a one-byte delay step at 16,
            // the result at 17, position floats at 21, 25 and 29, a one-byte count at 33, and
            // Int32 effect ids from byte 34.
            if (p.Length < 34) return;
            int skillMain = BitConverter.ToInt32(p, 4);
            int skillSub = BitConverter.ToInt32(p, 8);
            int targetGaeaId = BitConverter.ToInt32(p, 12);
            int delayStep = p[16];
            int effectResult = BitConverter.ToInt32(p, 17);
            float x = BitConverter.ToSingle(p, 21);
            float y = BitConverter.ToSingle(p, 25);
            float z = BitConverter.ToSingle(p, 29);
            int count = p[33];
            var effects = new List<int>(count);
            // Reading stops at the count or at the end of the payload. For example, a count of 3
            // with 42 bytes reads offsets 34 and 38, then stops because 42 + 4 exceeds 42, giving
            // 2 effects.
            for (int i = 0, o = 34; i < count && o + 4 <= p.Length; i++, o += 4) effects.Add(BitConverter.ToInt32(p, o));
            // A skill missing from the table plays nothing.
            var skill = RanSkillTable.Get(skillMain, skillSub); if (skill == null) return;
            RanSkillEffects.Instance?.PlayDelayedAction(skill, targetGaeaId, delayStep, effectResult, new Vector3(x, y, z), effects);
        }
    }
}
