using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        // Press skill -> (mainId, subId, level, targetGaeaId) for the skill request.
        // The target kind is 0 for a player and 2 for anything else.
        public void SendSkillCast (int mainId, int subId, int level, int target,
            bool? targetIsPlayer = null, IList<RanSkillTargeting.Target> secondTargets = null)
        {
            // Casting goes to the pad: the authored animation is ground-based.
            RanVehicleClient.DismountForSkill ();

            var ma = CombatController.Instance;
            // An explicit flag wins. Otherwise the target counts as a player only when it is the
            // combat controller's current player target.
            bool kind = targetIsPlayer ?? (ma != null && ma.TargetIsPlayer && ma.TargetGaeaId == target);

            // A curve skill's ground point rides the cast as a 12-byte x/y/z
            // block; without one (and without second targets) the frame
            // stops after the first 20 bytes.
            Vector3? land = RanLandAim.PendingPoint;
            // Consumed here, so the aimed point rides this cast only and a later cast without
            // aiming sends none.
            RanLandAim.PendingPoint = null;
            // A multi-target second part rides the cast as (crow, id) pairs,
            // at most 24; the ground-point block is then always present,
            // zeroed when no point was aimed.
            int st = secondTargets == null ? 0 : secondTargets.Count;
            if (st > 24) st = 24;
            // Frame sizes: with neither a point nor second targets it is 20 bytes; with only a
            // point, 32; with st second targets, 36 + 8*st. For example, 3 targets give 60 and the
            // cap of 24 gives 228.
            int total = st > 0 ? 4 + 32 + st * 8 : (land != null ? 32 : 20);
            byte[] frame = new byte[total];
            Buffer.BlockCopy (BitConverter.GetBytes (mainId), 0, frame, 0, 4);
            Buffer.BlockCopy (BitConverter.GetBytes (subId), 0, frame, 4, 4);
            Buffer.BlockCopy (BitConverter.GetBytes (level), 0, frame, 8, 4);
            Buffer.BlockCopy (BitConverter.GetBytes (target), 0, frame, 12, 4);
            Buffer.BlockCopy (BitConverter.GetBytes (kind ? 0 : 2), 0, frame, 16, 4);
            if (land != null && total >= 32) {
                Buffer.BlockCopy (BitConverter.GetBytes (land.Value.x), 0, frame, 20, 4);
                Buffer.BlockCopy (BitConverter.GetBytes (land.Value.y), 0, frame, 24, 4);
                Buffer.BlockCopy (BitConverter.GetBytes (land.Value.z), 0, frame, 28, 4);
            }
            if (st > 0) {
                // The second-target count sits at 32, right after the zeroed or filled point
                // block, and the pairs start at 36.
                Buffer.BlockCopy (BitConverter.GetBytes (st), 0, frame, 32, 4);
                for (int i = 0; i < st; i++) {
                    var t = secondTargets[i];
                    Buffer.BlockCopy (BitConverter.GetBytes (t.Crow), 0, frame, 36 + i * 8, 4);
                    Buffer.BlockCopy (BitConverter.GetBytes (t.Id), 0, frame, 40 + i * 8, 4);
                }
            }
            // Without a network manager the frame is built but nothing is sent.
            if (NetworkManager.Instance == null) return;
            // 9108 = skill cast request.
            NetworkManager.Instance.SendData (PacketHandler.CreatePacket (9108u, frame));
        }

        // Vitals: the server echoes hp/max hp and a down flag. Own-player
        // updates land in GameSession; anyone else's go to their nameplate
        // and the PK party board.
        void HandlePlayerVitals (byte[] payload)
        {
            if (payload.Length < 16) return;
            int id = BitConverter.ToInt32 (payload, 0);
            int hp = BitConverter.ToInt32 (payload, 4);
            int maxHp = BitConverter.ToInt32 (payload, 8);
            bool down = BitConverter.ToInt32 (payload, 12) != 0;
            // Optional trailing mp - pre-mp servers send 16 bytes.
            if (payload.Length >= 20) BitConverter.ToInt32 (payload, 16);
            if (id != GameSession.ChaNum) {
                // A remote player's hp bar (nameplate) tracks these too.
                var remote = RemotePlayerManager.Instance?.GetPlayer (id);
                remote?.SetRemoteVitals (hp, maxHp);
                // So does the PK scoreboard's party board.
                RanPvpClient.SetRemoteHp (id, hp, maxHp);
                return;
            }
            // Only hp and max hp come from this packet; mp and sp keep their session values.
            GameSession.UpdateVitals (hp, GameSession.Mp, GameSession.Sp, maxHp);
            bool wasDown = GameSession.IsDown;
            // wasDown is read before SetDown so that only the up-to-down transition plays the
            // death sound.
            GameSession.SetDown (down);
            // The death beat: play the reaction sound only on the fall itself.
            if (down && !wasDown && player != null && RanClipSound.Available)
                RanClipSound.PlayReaction (this, player, RanClipSound.ForDeath (GameSession.Sex), 1f, 0.95f);
            SetPlayerTrigger (down ? "Die" : "Revive");
            // Back up means it: hide the overlay and drop any late-decoded
            // death response that's queued.
            if (!down) {
                RanDeathOverlay.Hide ();
                RanDeathClient.ClearPending ();
            }
            Debug.Log (down
                ? $"[WorldNet] you went down ({hp}/{maxHp}); the server will stand you back up."
                : $"[WorldNet] back up: {hp}/{maxHp} HP");
        }

        // A kill was recorded. Goes to the session ticker AND the war
        // board's record.
        void HandlePkKillHistory (byte[] p)
        {
            // 20 is the 12-byte header plus two 4-byte name lengths with both names empty.
            if (p == null || p.Length < 20) return;
            int killerId = BitConverter.ToInt32 (p, 0);
            int victimId = BitConverter.ToInt32 (p, 4);
            // Levels and schools are single bytes, so each is 0..255.
            int kLvl = p[8], vLvl = p[9], kSch = p[10], vSch = p[11];
            int off = 12;
            int kLen = BitConverter.ToInt32 (p, off); off += 4;
            // This check also covers the 4-byte victim length that follows. For kLen 5 the name
            // spans 16..20 and the payload must hold at least 25 bytes.
            if (kLen < 0 || p.Length < off + kLen + 4) return;
            string killer = kLen > 0 ? Encoding.UTF8.GetString (p, off, kLen) : "?";
            off += kLen;
            int vLen = BitConverter.ToInt32 (p, off); off += 4;
            if (vLen < 0 || p.Length < off + vLen) return;
            string victim = vLen > 0 ? Encoding.UTF8.GetString (p, off, vLen) : "?";
            RanPkTickerHud.Push (killerId, victimId, kLvl, vLvl, kSch, vSch, killer, victim);
            RanWarBoardHud.PushKill (killerId, victimId, kSch, vSch, killer, victim);
        }

        // CROW_ACT_STATE_BRD: someone else went down (or came back up). The
        // server hands over the hp separately, so all that's needed here is
        // the fallen pose and the party board's hp.
        void HandleActionBrd (byte[] payload)
        {
            if (payload.Length < 16) return;
            int id = BitConverter.ToInt32 (payload, 0);
            int eAction = BitConverter.ToInt32 (payload, 4);
            // The own character's down state comes through the vitals handler instead.
            if (id == GameSession.ChaNum) return;
            var remote = RemotePlayerManager.Instance?.GetPlayer (id);
            if (remote == null) return;
            if (eAction == (int)CharacterAction.Die) {
                remote.SetDown (true);
                // The server doesn't always pair the Die broadcast with a
                // matching hp change, so the card could otherwise stay at
                // whatever hp it had left.
                var hp = RanPvpClient.RemoteHpOf (id);
                // Max hp falls back from the nameplate's value to the board's stored max, and then
                // to 1, so the card never gets a zero max.
                int maxHpZ = remote.MaxHp > 0 ? remote.MaxHp : (hp?.Item2 ?? 1);
                RanPvpClient.SetRemoteHp (id, 0, maxHpZ);
            } else if (eAction == (int)CharacterAction.Idle) {
                remote.SetDown (false);
                // Back to idle drops the board's hp entry rather than writing a value.
                RanPvpClient.ClearRemoteHp (id);
            }
        }

        void HandlePutOnTurnUpdate (byte[] payload)
        {
            if (payload.Length < 8) return;
            int crowId = BitConverter.ToInt32 (payload, 0);
            int sItemID = BitConverter.ToInt32 (payload, 4);
        }

        // Skills are asked for once the world is up, at most three times,
        // SkillRequestGap apart, until the session holds a skill list.
        void PollForSkills (float now)
        {
            // Three is the terminal count, reached either by three sends or by an answer, and
            // after it polling stops for good.
            if (skillRequests >= 3) return;
            // A non-empty skill list is the "answered" signal.
            if (GameSession.Skills != null && GameSession.Skills.Count > 0) {
                skillRequests = 3;
                return;
            }
            if (now < nextSkillRequest) return;

            skillRequests++;
            nextSkillRequest = now + SkillRequestGap;
            SendSkillsRequest ();
            // The warning goes out with the third send itself, so it fires even if that last
            // request is answered afterwards.
            if (skillRequests == 3) {
                Debug.LogWarning ("[skills] the world came up with no skills and the server "
                    + "did not answer the resend - the wheel will stay on its placeholder "
                    + "glyphs. If this character should know skills, check the server's "
                    + "'[skills] sent N skill(s)' line for this ChaNum.");
            }
        }

        // CROW_MOVETO payload: count(int), then count x {crowId(int), destX(f),
        // y(f, unused), destZ(f), speed(f), curX(f), curZ(f)}.
        void HandleMoveBurst (byte[] payload)
        {
            if (payload.Length < 4) return;
            int count = BitConverter.ToInt32 (payload, 0);
            int needed = 4 + count * MoveRecordSize;
            if (payload.Length < needed) {
                Debug.LogWarning ($"[WorldNet] CROW_MOVETO truncated: count={count} " +
                                  $"payload={payload.Length} expected={needed}");
                // On a short payload only the whole records that fit are read, so no read goes
                // past the end.
                count = (payload.Length - 4) / MoveRecordSize;
            }
            for (int i = 0; i < count; i++) {
                int o = 4 + i * MoveRecordSize;
                // Each record reads up to o + 28, so MoveRecordSize must be at least 28 bytes.
                int crowId = BitConverter.ToInt32 (payload, o);
                float destX = BitConverter.ToSingle (payload, o + 4);
                float destZ = BitConverter.ToSingle (payload, o + 12);
                float speed = BitConverter.ToSingle (payload, o + 16);
                float curX = BitConverter.ToSingle (payload, o + 20);
                float curZ = BitConverter.ToSingle (payload, o + 24);

                // A move can arrive before the mob's view is up: park the
                // latest one so it can be replayed once the view exists.
                if (!mobs.TryGetValue (crowId, out var a) || a.Root == null) {
                    // Only the newest move per crow is kept; an earlier parked move for the same
                    // crow is overwritten.
                    pendingMoves[crowId] = new PendingMove (destX, destZ, speed, curX, curZ);
                    continue;
                }
                var pos = a.Root.transform.position;

                // Speeds at or below 0.01 count as a stop. Dest is set to the position itself so
                // locomotion settles to idle.
                if (speed <= 0.01f) {
                    // Stopped: settle on the ground at the reported spot.
                    var stopped = new Vector3 (destX, pos.y, destZ);
                    // If no ground is found, the current height is kept.
                    if (TrySampleGround (stopped, a.BodyHeight, out float stopY))
                        stopped.y = stopY;
                    a.Root.transform.position = stopped;
                    a.GroundY = stopped.y;
                    a.Dest = stopped;
                    a.MoveSpeed = 0f;
                } else {
                    var cur = new Vector3 (curX, pos.y, curZ);
                    // The error is measured against the reported current point.
                    float err = Vector3.Distance (pos, cur);
                    if (err > MobSnapDistance)
                        a.Root.transform.position = cur;            // teleport -> snap
                    else if (err > 0.01f)
                        a.Root.transform.position = Vector3.Lerp (pos, cur, MobCorrectionRate); // converge
                    a.Dest = new Vector3 (destX, pos.y, destZ);
                    a.MoveSpeed = speed;
                }
                SetLocomotion (a);
            }
        }

        // Re-expresses each skinned renderer's local bounds in its root
        // bone's space and doubles them, so an animated body is not culled
        // while its pose leaves the bind-pose box.
        internal static void RepairSkinnedBounds (GameObject body)
        {
            if (body == null) return;
            foreach (var smr in body.GetComponentsInChildren<SkinnedMeshRenderer> (true)) {
                // A renderer that is its own root bone would get an identity transform, so it is
                // left untouched. So is one with no bones root or an empty box.
                if (smr == null || smr.rootBone == null || smr.rootBone == smr.transform)
                    continue;
                Bounds local = smr.localBounds;
                if (local.size.sqrMagnitude <= 0.0001f)
                    continue;
                // Maps points from the renderer's local space into the root bone's space, which is
                // the space the skinned bounds are read in.
                Matrix4x4 toRoot = smr.rootBone.worldToLocalMatrix * smr.transform.localToWorldMatrix;
                Vector3 center = local.center;
                Vector3 ext = local.extents;
                Vector3 min = toRoot.MultiplyPoint3x4 (center + new Vector3 (-ext.x, -ext.y, -ext.z));
                Vector3 max = min;
                // Bit 0 of the corner index picks the x sign, bit 1 y and bit 2 z; corner 0, all
                // minus, already seeded min and max.
                for (int corner = 1; corner < 8; corner++) {
                    var offset = new Vector3 (
                        (corner & 1) == 0 ? -ext.x : ext.x,
                        (corner & 2) == 0 ? -ext.y : ext.y,
                        (corner & 4) == 0 ? -ext.z : ext.z);
                    Vector3 point = toRoot.MultiplyPoint3x4 (center + offset);
                    min = Vector3.Min (min, point);
                    max = Vector3.Max (max, point);
                }
                var fixedBounds = new Bounds ((min + max) * 0.5f, max - min);
                // Expand grows each side by half the given size, so passing the full size doubles
                // the box: a 2 m tall box becomes 4 m, still around the same centre.
                fixedBounds.Expand (fixedBounds.size);
                smr.localBounds = fixedBounds;
            }
        }

        // Slash-joined names from just below `root` down to `t`.
        static string PathUnder (Transform root, Transform t)
        {
            if (t == null || root == null) return "-";
            var names = new List<string> ();
            // The root itself is excluded. If t is not under root, the walk runs to the scene top
            // and names every ancestor.
            for (var cur = t; cur != null && cur != root; cur = cur.parent)
                names.Add (cur.name);
            names.Reverse ();
            return string.Join ("/", names);
        }

        // Diagnostics: does the mob's animator actually move its arm and leg
        // bones? Samples one of each, waits 0.35 s and logs how far they turned.
        IEnumerator AuditMobAnimator (MobView view, string modelId)
        {
            // Two frames pass before sampling so the animator has evaluated its first poses.
            yield return null;
            yield return null;
            if (view.Root == null || view.Anim == null) yield break;
            var anim = view.Anim;
            var smrs = view.Root.GetComponentsInChildren<SkinnedMeshRenderer> (true);
            Transform armProbe = null;
            Transform legProbe = null;
            Transform anyBone = null;
            int outsideRig = 0;
            foreach (var smr in smrs) {
                foreach (var bone in smr.bones) {
                    if (bone == null) continue;
                    if (!bone.IsChildOf (anim.transform)) outsideRig++;
                    if (armProbe == null
                        && (bone.name.IndexOf ("UpperArm", StringComparison.OrdinalIgnoreCase) >= 0
                            || bone.name.IndexOf ("Forearm", StringComparison.OrdinalIgnoreCase) >= 0))
                        armProbe = bone;
                    if (legProbe == null
                        && (bone.name.IndexOf ("Calf", StringComparison.OrdinalIgnoreCase) >= 0
                            || bone.name.IndexOf ("Thigh", StringComparison.OrdinalIgnoreCase) >= 0))
                        legProbe = bone;
                    if (anyBone == null) anyBone = bone;
                }
                if (anyBone == null && smr.bones.Length > 1)
                    anyBone = smr.bones[smr.bones.Length / 2];
            }
            Transform probe = armProbe ?? legProbe ?? anyBone;
            // A missing probe is logged as -1 degrees.
            Quaternion armBefore = armProbe != null ? armProbe.localRotation : Quaternion.identity;
            Quaternion legBefore = legProbe != null ? legProbe.localRotation : Quaternion.identity;
            yield return new WaitForSeconds (0.35f);
            // No bone at all means no audit line is logged.
            if (view.Root == null || view.Anim == null || probe == null) yield break;

            float armMoved = armProbe != null ? Quaternion.Angle (armBefore, armProbe.localRotation) : -1f;
            float legMoved = legProbe != null ? Quaternion.Angle (legBefore, legProbe.localRotation) : -1f;
            bool hasController = anim.runtimeAnimatorController != null;
            string controller = hasController ? anim.runtimeAnimatorController.name : "<none>";
            AnimatorStateInfo state = hasController ? anim.GetCurrentAnimatorStateInfo (0) : default (AnimatorStateInfo);
            AnimatorClipInfo[] clipInfo = hasController
                ? anim.GetCurrentAnimatorClipInfo (0) : Array.Empty<AnimatorClipInfo> ();
            string clips = clipInfo.Length == 0
                ? "<no clip on layer 0>"
                : string.Join (", ", Array.ConvertAll (clipInfo,
                    c => $"{(c.clip != null ? c.clip.name : "<null>")}@{c.weight:F2}"));
            string armName = armProbe != null ? armProbe.name : "-";
            string legName = legProbe != null ? legProbe.name : "-";
            string armPath = armProbe != null ? PathUnder (anim.transform, armProbe) : "-";
            Debug.Log ("[WorldNet] MOB ANIM AUDIT '" + modelId + "': controller=" + controller + ", "
                + $"enabled={anim.enabled}, culling={anim.cullingMode}, speed={anim.speed:F2}, "
                + $"stateHash={state.fullPathHash}, normTime={state.normalizedTime:F2}, "
                + $"Speed param={anim.GetFloat (MobSpeedHash):F2}, clips=[{clips}], "
                + $"ARM '{armName}' moved {armMoved:F2}deg, "
                + $"LEG '{legName}' moved {legMoved:F2}deg in 0.35s, "
                + "arm path='" + armPath + "', "
                + $"skinned renderers={smrs.Length}, bones outside the animated rig={outsideRig}. "
                + "LEG > 0 with ARM ~0 means the arm chain's curves bind to nothing - compare the arm "
                + "path printed here against the path stored in the clip. Both ~0 means no curve binds "
                + "at all; both > 0 means the rig animates and the pose itself is the question.");
        }

        // Diagnostics: after half a second, logs where the mob's mesh and
        // left foot sit relative to its root and the probed ground.
        IEnumerator LogFootprint (MobView view, int crowId)
        {
            yield return new WaitForSeconds (0.5f);
            if (view.Root == null) yield break;
            var renderers = view.Root.GetComponentsInChildren<Renderer> (true);
            if (renderers.Length == 0) yield break;
            // The span is the world-space union of every renderer, inactive ones included.
            Bounds span = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                span.Encapsulate (renderers[i].bounds);
            Transform foot = null;
            foreach (var t in view.Root.GetComponentsInChildren<Transform> (true)) {
                if (string.Equals (t.name, "Bip01_L_Foot", StringComparison.OrdinalIgnoreCase)) {
                    foot = t;
                    break;
                }
            }
            float rootY = view.Root.transform.position.y;
            string footAbove = foot != null ? (foot.position.y - rootY).ToString ("F2") : "<no Bip01_L_Foot>";
            Debug.Log ($"[WorldNet] FOOTPRINT crow {crowId}: root y={rootY:F2}, probed ground={view.GroundY:F2}. "
                + $"Live mesh spans y {span.min.y:F2}..{span.max.y:F2}, so the lowest vertex sits "
                + $"{span.min.y - rootY:F2} above the root and Bip01_L_Foot sits {footAbove} above it. "
                + "A lowest-vertex figure near 0 means the placement is wrong; a large positive one "
                + "means the model floats inside its own prefab.");
        }

        // Lowest ground-layer hit straight down from the map ceiling.
        bool TryFindFloor (float x, float z, out float groundY)
        {
            const int groundMask = 1 << 8;
            // Casts 1000 units down from MapCeiling on layer 8 only and ignores triggers. Taking
            // the lowest hit picks the bottom surface wherever surfaces stack.
            var hits = Physics.RaycastAll (new Vector3 (x, MapCeiling, z), Vector3.down,
                1000f, groundMask, QueryTriggerInteraction.Ignore);
            groundY = 0f;
            if (hits.Length == 0) return false;
            groundY = hits[0].point.y;
            for (int i = 1; i < hits.Length; i++) {
                if (hits[i].point.y < groundY)
                    groundY = hits[i].point.y;
            }
            return true;
        }

        // Short cast from just above the body; a miss falls back to the
        // full-height floor search.
        bool TrySampleGround (Vector3 pos, float bodyHeight, out float groundY)
        {
            const int groundMask = 1 << 8;
            // The cast starts at least 1 unit above the body and reaches 4 times that distance.
            // With body height 2 it starts 2 above and reaches 6 below the start, which is 4 below
            // pos.
            float start = Mathf.Max (bodyHeight, 1f);
            if (Physics.Raycast (new Vector3 (pos.x, pos.y + start, pos.z), Vector3.down,
                out var hit, start * 4f, groundMask, QueryTriggerInteraction.Ignore)) {
                groundY = hit.point.y;
                return true;
            }
            return TryFindFloor (pos.x, pos.z, out groundY);
        }

        // Pillar badge: per school a logo whose lit part shows its pool %,
        // or the occupied label for the owning school.
        void ApplyPillarBadge (MobView view)
        {
            // A negative index means this crow is not a pillar and nothing is touched.
            int idx = PillarIndexOf (view.CrowId);
            if (idx < 0)
                return;
            // A default war state or a missing pivot hides any existing badge and builds nothing.
            if (RanCtfWarClient.State == default || view.BarPivot == null) {
                if (view.PillarBadge != null)
                    view.PillarBadge.gameObject.SetActive (false);
                return;
            }
            // Any failure is logged and the badge keeps whatever state it had reached.
            try {
                if (view.PillarBadge == null) {
                    BuildPillarBadge (view);
                }
                // The builder leaves the badge null when school 0 has no logo, so the build is
                // attempted again on the next call.
                if (view.PillarBadge == null) return;   // logos not loaded
                view.PillarBadge.gameObject.SetActive (true);
                var pi = RanCtfWarClient.Pillars[idx];
                for (int s = 0; s < 3; s++) {
                    // A pillar with no pool data shows every school at 100%; reported values are
                    // clamped to 0..100.
                    int pct = pi.PoolPct != null ? Mathf.Clamp (pi.PoolPct[s], 0, 100) : 100;
                    // The fill sprite is only swapped when the pct changes.
                    if (view.PillarShownPct[s] != pct) {
                        view.PillarShownPct[s] = pct;
                        // Fill crops from the bottom of the logo.
                        view.PillarFill[s].sprite = PillarFillSprite (s, pct);
                    }
                    bool owned = pi.Owner == s;
                    // The owning school shows the translated label in gold instead of its
                    // percentage.
                    view.PillarPct[s].text = owned ? Tr.T ("ครอง") : $"{pct}%";
                    view.PillarPct[s].color = owned ? new Color (1f, 0.84f, 0.2f) : Color.white;
                }
                // Occupying school's badge grows a touch.
                for (int s = 0; s < 3; s++)
                    view.PillarFill[s].transform.parent.localScale =
                        Vector3.one * (pi.Owner == s ? 1.3f : 1f);
            } catch (Exception ex) {
                Debug.LogWarning ($"[CTF] pillar badge: {ex.Message}");
            }
        }

        // Three logo sprites above the name label - the logos carry
        // their own school colours.
        void BuildPillarBadge (MobView view)
        {
            // No logo sprites at all means there is nothing worth building.
            if (RanSchoolLogo.Get (0) == null)
                return;
            var root = new GameObject ("PillarBadge").transform;
            root.SetParent (view.BarPivot, false);
            // The label height is characterSize * 16; a characterSize of 0.05 puts the badge base
            // 0.8 up, plus a quarter logo.
            float charH = view.NameLabel != null
                ? view.NameLabel.characterSize * 10f * 1.6f : view.BodyHeight * 0.3f;
            float size = unitScale * 0.16f;
            root.localPosition = new Vector3 (0f,
                charH + size * 0.25f, -0.02f);
            view.PillarBadge = root;
            view.PillarFill = new SpriteRenderer[3];
            view.PillarPct = new TextMesh[3];
            view.PillarShownPct = new[] { -1, -1, -1 };
            for (int i = 0; i < 3; i++) {
                var logo = RanSchoolLogo.Get (i);
                var wrap = new GameObject ($"School{i}").transform;
                wrap.SetParent (root, false);
                // Logos sit at -1.2, 0 and +1.2 logo heights from the centre.
                wrap.localPosition = new Vector3 ((i - 1) * size * 1.2f, 0f, 0f);
                // Scales each logo so that its height equals size.
                float scale = logo != null && logo.bounds.size.y > 0.0001f
                    ? size / logo.bounds.size.y : 1f;
                // Dim silhouette as the base.
                var dim = new GameObject ("Dim").AddComponent<SpriteRenderer> ();
                dim.transform.SetParent (wrap, false);
                dim.transform.localScale = Vector3.one * scale;
                dim.sprite = logo;
                dim.color = new Color (0.30f, 0.30f, 0.30f, 0.85f);
                // Sorting orders 10, 11 and 12, together with the small z offsets, keep the dim
                // base under the fill and the fill under the text.
                dim.sortingOrder = 10;
                dim.shadowCastingMode = ShadowCastingMode.Off;
                dim.receiveShadows = false;
                // Lit part, cropped by pool %: an empty pool stays dim.
                var fill = new GameObject ("Fill").AddComponent<SpriteRenderer> ();
                fill.transform.SetParent (wrap, false);
                fill.transform.localScale = Vector3.one * scale;
                // The fill sprite's pivot is at its bottom, so half a logo down puts its base at
                // the wrap's centre minus half the logo height.
                fill.transform.localPosition = new Vector3 (0f, -size * 0.5f, -0.001f);
                fill.sortingOrder = 11;
                fill.shadowCastingMode = ShadowCastingMode.Off;
                fill.receiveShadows = false;
                view.PillarFill[i] = fill;
                var pctGo = new GameObject ("Pct");
                pctGo.transform.SetParent (wrap, false);
                pctGo.transform.localPosition = new Vector3 (0f, -size * 0.55f, -0.002f);
                var tm = pctGo.AddComponent<TextMesh> ();
                RanWorldText.ApplyGameFont (tm);
                tm.anchor = TextAnchor.UpperCenter;
                tm.alignment = TextAlignment.Center;
                tm.fontSize = 64;
                tm.fontStyle = FontStyle.Bold;
                tm.characterSize = unitScale * 0.009f * 0.8f;
                tm.text = "";
                pctGo.GetComponent<MeshRenderer> ().sortingOrder = 12;
                view.PillarPct[i] = tm;
            }
        }

        // Sprite cropped to the logo's own bottom pct% - the part that
        // fills up from the pool.
        static Sprite PillarFillSprite (int school, int pct)
        {
            // At 0% there is no fill sprite and only the dim base shows.
            if (pct <= 0) return null;
            // The percentage stays within 1..100 here, so school * 1000 + pct is unique per pair:
            // school 2 at 45% gives 2045.
            int key = school * 1000 + pct;
            if (pillarFillCache.TryGetValue (key, out var s)) return s;
            var full = RanSchoolLogo.Get (school);
            if (full == null) return null;
            var tex = full.texture;
            // Crop height example: a 256 px texture at 45% gives 115.2 px. The height is never
            // below 1 px.
            float h = Mathf.Max (1f, tex.height * pct / 100f);
            s = Sprite.Create (tex, new Rect (0f, 0f, tex.width, h),
                new Vector2 (0.5f, 0f), full.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            pillarFillCache[key] = s;
            return s;
        }

        // Re-evaluates the quest marker of every NPC view.
        void RefreshQuestMarkers ()
        {
            // Only NPC views carry quest markers.
            foreach (var view in mobs.Values) {
                if (view.IsNpc)
                    ApplyQuestMarker (view, RanQuestState.MarkerOf (view.CrowId));
            }
        }

        // kind 0 hides the marker; 2 shows the in-progress icon in gold,
        // anything else the start icon in green-yellow.
        void ApplyQuestMarker (MobView view, byte kind)
        {
            // The same kind is skipped once it is settled. A visible kind whose marker was never
            // built, for lack of pivot or art, is retried on every call.
            if (view.MarkerKind == kind && (kind == 0 || view.Marker != null))
                return;
            view.MarkerKind = kind;
            if (kind == 0) {
                if (view.Marker != null)
                    view.Marker.gameObject.SetActive (false);
                return;
            }
            if (view.BarPivot == null) return;
            var art = RanUiAtlas.SpriteFor (kind == 2 ? "DIALOGUE_ICON_QUEST_ING" : "DIALOGUE_ICON_QUEST_START");
            if (art == null) return;
            if (view.Marker == null) {
                var go = new GameObject ("QuestMarker");
                go.transform.SetParent (view.BarPivot, false);
                view.Marker = go.AddComponent<SpriteRenderer> ();
                view.Marker.shadowCastingMode = ShadowCastingMode.Off;
                view.Marker.receiveShadows = false;
                // The layout is computed only when the marker is first made, using the art current
                // at that time.
                LayoutQuestMarker (view, art);
            }
            view.Marker.sprite = art;
            view.Marker.color = kind == 2 ? RanQuestState.ColorGold : RanQuestState.ColorGreenYellow;
            view.Marker.gameObject.SetActive (true);
        }

        // The marker sits above the name label, sized to 22% of the body
        // height, with an 8% gap beneath it.
        static void LayoutQuestMarker (MobView view, Sprite art)
        {
            if (view.Marker == null) return;
            var t = view.Marker.transform;
            float charH = view.NameLabel != null
                ? view.NameLabel.characterSize * 10f * 1.6f : view.BodyHeight * 0.3f;
            t.localPosition = new Vector3 (0f,
                charH + view.BodyHeight * 0.08f, -0.02f);
            // Body height 2 gives a 0.44-tall marker with a 0.16 gap below it.
            float target = view.BodyHeight * 0.22f;
            float art_h = art != null && art.bounds.size.y > 0.0001f
                ? art.bounds.size.y : 0.12f;
            t.localScale = Vector3.one * (target / art_h);
        }
    }
}
