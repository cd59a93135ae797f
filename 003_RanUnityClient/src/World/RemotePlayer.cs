using System.Collections.Generic;
using System.Collections;
using RanUnityClient.CharacterCreation;
using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.Animations;

namespace RanUnityClient.World
{
    public class RemotePlayer : MonoBehaviour
    {
        /// <summary>Snapshot of a remote body's look.</summary>
        public readonly struct Look
        {
            public readonly int Sex, ClassIndex, Face, Hair, HairColor;
            public readonly int UpperMid, LowerMid, FootMid, WeaponMid;
            public readonly int UpperSid, LowerSid, FootSid, WeaponSid;
            public readonly int HeadMid, HeadSid;
            public readonly int HandMid, HandSid;

            public Look(int sex, int classIndex, int face, int hair, int hairColor,
                        int upperMid, int lowerMid, int footMid, int weaponMid,
                        int upperSid, int lowerSid, int footSid, int weaponSid,
                        int headMid, int headSid, int handMid, int handSid)
            {
                Sex = sex; ClassIndex = classIndex; Face = face; Hair = hair; HairColor = hairColor;
                UpperMid = upperMid; LowerMid = lowerMid; FootMid = footMid; WeaponMid = weaponMid;
                UpperSid = upperSid; LowerSid = lowerSid; FootSid = footSid; WeaponSid = weaponSid;
                HeadMid = headMid; HeadSid = headSid; HandMid = handMid; HandSid = handSid;
            }

            /// <summary>
            /// A look as the char-look answer carries it: one packed item id per part (main id in the
            /// low 16 bits, sub id in the high 16, as crow ids are packed). The parts a model shows are
            /// taken; body, pants, neck, wrist and the left hand are not part of a Look.
            /// </summary>
            public Look(int classIndex, int sex, int hair, int face, int hairColor, int body, int pants, int lower, int neck,
                        int upper, int hand, int foot, int wrist, int l, int r)
                : this(sex, classIndex, face, hair, hairColor,
                       upper & 0xFFFF, lower & 0xFFFF, foot & 0xFFFF, r & 0xFFFF,
                       upper >> 16, lower >> 16, foot >> 16, r >> 16,
                       0, -1, hand & 0xFFFF, hand >> 16)
            {
            }
        }

        /// <summary>Everything a model build depends on, so a staged model can be checked against it.</summary>
        private sealed class DressArgs
        {
            public int Sex, ClassIndex, Face, Hair, HairColor;
            public int UpperMid, LowerMid, FootMid, WeaponMid;
            public int UpperSid, LowerSid, FootSid, WeaponSid;
            public int HeadMid, HeadSid, HandMid, HandSid, LHandMid, LHandSid, BeltMid, BeltSid;
            public int VehMid, VehSid;
            public int LookMid, LookSid;
            public int AuraMid, AuraSid;
            public bool Riding;
            public bool Strip;

            /// <summary>
            /// Every field that affects the build must be compared here. One left out would let a
            /// stale staged model be reused.
            /// </summary>
            public bool Same(DressArgs o)
                => o != null && Sex == o.Sex && ClassIndex == o.ClassIndex && Face == o.Face && Hair == o.Hair
                   && HairColor == o.HairColor && UpperMid == o.UpperMid && LowerMid == o.LowerMid
                   && FootMid == o.FootMid && WeaponMid == o.WeaponMid && UpperSid == o.UpperSid
                   && LowerSid == o.LowerSid && FootSid == o.FootSid && WeaponSid == o.WeaponSid
                   && HeadMid == o.HeadMid && HeadSid == o.HeadSid && HandMid == o.HandMid && HandSid == o.HandSid
                   && LHandMid == o.LHandMid && LHandSid == o.LHandSid && BeltMid == o.BeltMid && BeltSid == o.BeltSid
                   && VehMid == o.VehMid && VehSid == o.VehSid && Riding == o.Riding
                   && LookMid == o.LookMid && LookSid == o.LookSid && AuraMid == o.AuraMid && AuraSid == o.AuraSid
                   && Strip == o.Strip;
        }

        public enum OutfitTier
        {
            Full = 0,
            Base = 1,
        }

        private Animator animator;
        private Vector3 targetPos;
        private Quaternion targetRot;
        private static readonly int SpeedHash = Animator.StringToHash("Speed");
        private static readonly int DieStateHash = Animator.StringToHash("Die");
        private PlayerNameplate nameplate;
        private float lastSpeed;
        private bool parkedStale;
        private int shownLookMid = int.MinValue, shownLookSid = -1;
        private int shownAuraMid, shownAuraSid = -1;
        private RanGradeGlow.GradePack shownGrades;
        private GameObject stagedModel;
        private DressArgs stagedArgs;
        private List<RanLazyContent.MissKey> stagedMisses;
        private bool soundedDown, seenAlive;
        private int frameFaults;
        private float remoteIdleSeconds;
        private bool remotePeaceMode;
        private const float RemoteSwingWindow = 2f;

        public int ChaNum { get; private set; }
        public string DisplayName { get; private set; }
        public int School { get; private set; }
        public int Level { get; private set; }
        public int Sex => sex;
        public Look Appearance => new Look(sex, classIndex, face, hair, hairColor,
            wornUpper, wornLower, wornFoot, wornWeapon, wornUpperSid, wornLowerSid, wornFootSid, wornWeaponSid,
            wornHeadMid, wornHeadSid, wornHandMid, wornHandSid);
        public Animator CastAnimator => animator;

        // Fallback equipment used when the school kit does not resolve.
        private const int FallbackUpper = 50, FallbackLower = 53, FallbackFoot = 56;
        private int sex, classIndex, face, hair, hairColor;
        // Equipment currently shown in the cached model. Updated when we redress, so a later
        // appearance packet can be compared against it to decide whether the model needs rebuilding.
        private int wornUpper, wornLower, wornFoot, wornWeapon;
        // Slot ids of the worn items; -1 means none.
        private int wornUpperSid = -1, wornLowerSid = -1, wornFootSid = -1, wornWeaponSid = -1;
        private int wornHeadMid, wornHeadSid = -1, wornHandMid, wornHandSid = -1, wornLHandMid, wornLHandSid = -1, wornBeltMid, wornBeltSid = -1;

        /// <summary>Riding state the model was built for. A ride does not come from
        /// an equipment packet, so the appearance handler watches this and redresses on change.</summary>
        private bool ridingShown;
        private int rideMidShown;
        // Speed from the server, fed into the walk cycle so the step pace matches the real run.
        // Zero until the first update arrives, in which case the controller's own pace is used.
        private float reportedSpeed;
        private const float FallbackRunSpeed = 48f;
        private int wireRunFlag = -1;
        private float lastMoveAt, pushUntil = -1f;
        private Vector3 lastTarget;
        private bool everMoved;
        // Distance covered since the last message. Sampled over the whole interval rather than per
        // frame so a late or early packet cannot stretch or compress the speed estimate.
        private float burstDistance;
        private const float ReportInterval = 0.2f;
        private float pushSpeed;
        // Action speed applied to attack clips while they play, then dropped back to 1.
        private float actionSpeed = 1f, actionSpeedSince = -999f;
        private bool actionSpeedActive;

        /// <summary>
        /// Sets the tier without redressing. This is meant for before the first build.
        /// </summary>
        internal void PresetTier(OutfitTier tier) => Tier = tier;

        public bool IsParked { get; private set; }
        internal float ParkedAt { get; private set; }

        public void FaceWorldPoint(Vector3 point)
        {
            Vector3 dir = point - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            transform.rotation = Quaternion.LookRotation(dir.normalized);
            // Kept in step so Update's slerp holds this facing. Points closer than 0.01 units are
            // ignored, since they give no direction.
            targetRot = transform.rotation;
        }

        /// <summary>
        /// Retire a body that left the area but may come back, keeping its transform and model.
        /// Returning is a Revive - not a rebuild.
        /// </summary>
        internal void Park()
        {
            // Park order: drop the transform tween, cancel any held gesture, stop coroutines and
            // clear the push, remove chat bubbles, then deactivate.
            IsParked = true;
            ParkedAt = Time.unscaledTime;
            parkedStale = false;
            RanTransformVisual tween = GetComponent<RanTransformVisual>();
            // Removed immediately rather than at the end of the frame.
            if (tween != null) Object.DestroyImmediate(tween);
            if (animator != null && RanGestureAnimation.IsHeld(animator)) RanGestureAnimation.CancelFor(animator);
            StopAllCoroutines();
            pushUntil = -1f;
            foreach (RanHeadChat b in GetComponentsInChildren<RanHeadChat>(true))
                if (b != null) Object.Destroy(b.gameObject);
            gameObject.SetActive(false);
        }

        internal void Revive(int chaNum, string name, int classIndex, int school, int sex,
            int face, int hair, int upperMid, int lowerMid, int footMid, int weaponMid,
            Vector3 pos, float rotY, int hp, int maxHp, int level,
            int hairColor,
            int upperSid, int lowerSid,
            int footSid, int weaponSid,
            int headMid, int headSid,
            int handMid, int handSid,
            int lhandMid, int lhandSid,
            int beltMid, int beltSid)
        {
            IsParked = false;
            // Activated before anything else, since coroutines started below need an active
            // object.
            gameObject.SetActive(true);
            enabled = true;
            frameFaults = 0;
            nameplate?.SuspendRebuild();
            ChaNum = chaNum;
            DisplayName = name; School = school; Level = level;
            transform.position = pos;
            transform.rotation = Quaternion.Euler(0f, rotY, 0f);
            targetPos = pos;
            targetRot = transform.rotation;
            lastTarget = pos;
            everMoved = false;
            reportedSpeed = 0f;
            burstDistance = 0f;
            lastMoveAt = 0f;
            wireRunFlag = -1;
            pushUntil = -1f;
            lastSpeed = 0f;
            cadenceShown = 1f;
            actionSpeed = 1f;
            actionSpeedActive = false; actionSpeedSince = -999f;
            remoteIdleSeconds = 0f;
            remotePeaceMode = false;
            lastRemoteAttackAt = -999f;
            // The animator kept its parameters while parked; start it over.
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.Rebind();
                animator.speed = 1f;
                animator.SetFloat(SpeedHash, 0f);
                RanIdleStance.Forget(animator);
            }
            // Down and seen-alive are re-derived from this packet. With maxHp 0 both stay false,
            // so the death sound is not played on the next down.
            soundedDown = false; seenAlive = false;
            if (maxHp > 0) { Hp = hp; MaxHp = maxHp; RanPvpClient.SetRemoteHp(chaNum, hp, maxHp); }
            if (maxHp > 0 && hp > 0) seenAlive = true;
            if (maxHp > 0 && hp <= 0) soundedDown = true;
            // The model is rebuilt when anything that went into it differs from what is shown:
            // equipment, ride, weapon look, aura or grades. This includes an effect option that
            // changed while the body was parked.
            bool redress = parkedStale
                           || wornUpper != upperMid || wornLower != lowerMid
                           || wornFoot != footMid || wornWeapon != weaponMid
                           || wornUpperSid != upperSid || wornLowerSid != lowerSid
                           || wornFootSid != footSid || wornWeaponSid != weaponSid
                           || wornHeadMid != headMid || wornHeadSid != headSid
                           || wornHandMid != handMid || wornHandSid != handSid
                           || wornLHandMid != lhandMid || wornLHandSid != lhandSid
                           || wornBeltMid != beltMid || wornBeltSid != beltSid;
            var ride = RanVehicleClient.RemoteOf(chaNum);
            if (ride.Riding != ridingShown || (ride.Riding && ride.VehMid != rideMidShown)) redress = true;
            RanRemoteWeaponLook.TryGet(chaNum, out int lm, out int ls);
            if (lm != shownLookMid || ls != shownLookSid) redress = true;
            (int am, int asid) = AuraToDraw(chaNum);
            if (am != shownAuraMid || asid != shownAuraSid) redress = true;
            RanGradeGlow.GradePack grades = StripOutfit ? default : RanGradeGlow.GradesOf(chaNum);
            if (grades.Weapon != shownGrades.Weapon || grades.Upper != shownGrades.Upper
                || grades.Lower != shownGrades.Lower || grades.Hand != shownGrades.Hand
                || grades.Foot != shownGrades.Foot)
                redress = true;
            if (!grades.SameReal(shownGrades)) redress = true;
            parkedStale = false;
            if (redress)
                Redress(upperMid, lowerMid, footMid, weaponMid, upperSid, lowerSid, footSid, weaponSid,
                        headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
            else
            {
                // Without a rebuild the rebound animator has lost the down pose, so it is put back
                // here. A rebuild lays the body down inside Redress.
                if (soundedDown) ApplyDownPose();
                // The skin bounds were settled at the old position; recompute them here.
                if (animator != null) StartCoroutine(RanCrowdPerf.SettleSkinBoundsLater(animator.gameObject));
            }
            RanAirborneLift.Attach(gameObject, ChaNum);   // ids change across a park
            if (hitCollider != null) hitCollider.enabled = true;
            SyncCorpseHide();
            if (nameplate != null)
            {
                nameplate.SetKillStreak(0);
                nameplate.SetServerSuffix(string.Empty);
                nameplate.SetSpawnProtect(0f);
                if (WorldNet.StaffTagOf.TryGetValue(ChaNum, out var sg)) nameplate.SetGmTag(sg.Item1, sg.Item2);
                nameplate.SetGm(WorldNet.GmChaNums.Contains(ChaNum));
                RanXWarClient.DecorateNew(ChaNum, nameplate);
                nameplate.ApplyRememberedProtect(ChaNum);   // a returning body carries the badge again
                RanLastSurvivorClient.DecorateNew(ChaNum, nameplate);
                nameplate.SetRemoteVitals(hp, maxHp);
                nameplate.SetRidingBoard(ride.Riding && ride.Type == 0);
            }
        }

        /// <summary>
        /// How much of its outfit this body shows.
        /// </summary>
        public OutfitTier Tier { get; private set; } = OutfitTier.Full;

        /// <summary>
        /// Drops the belt slot when it carries an aura that the current effect level hides, and
        /// records whether any aura of this body is hidden.
        /// </summary>
        private void HideAuraIfOff(ref int beltMid, ref int beltSid)
        {
            bool stamped = RanFxLevel.HideRemoteAura(beltMid, beltSid);
            if (stamped) { beltMid = 0; beltSid = -1; }
            (int skillMid, int skillSid) = RanRemoteAura.Of(ChaNum);
            auraHidden = stamped || (skillMid > 0 && RanFxLevel.HideRemoteAura(skillMid, skillSid));
        }

        /// <summary>
        /// Which aura this body gets drawn with, or (0, -1) when none is shown.
        /// </summary>
        private (int mid, int sid) AuraToDraw(int chaNum)
        {
            (int mid, int sids) = RanRemoteAura.Of(chaNum);
            // A body drawn in its base outfit never shows an aura. (0, -1) matches the starting
            // shown values, so "none" compares equal.
            if (mid <= 0 || StripOutfit || RanFxLevel.HideRemoteAura(mid, sids)) return (0, -1);
            return (mid, sids);
        }

        /// <summary>
        /// The effect option changed under a live body. The aura geometry lives in the model, so a
        /// body whose aura visibility changed has to be built again, and a parked one is marked stale.
        /// </summary>
        internal void RefreshFxOption()
        {
            if (!Dressed) return;
            // A parked body is rebuilt when it is revived.
            if (IsParked) { parkedStale = true; return; }
            (int auraMid, int auraSid) = RanRemoteAura.Of(ChaNum);
            bool hideNow = RanFxLevel.HideRemoteAura(wornBeltMid, wornBeltSid)
                           || (auraMid > 0 && RanFxLevel.HideRemoteAura(auraMid, auraSid));
            // Aura geometry is part of the model, so only a change in visibility forces a rebuild.
            // Otherwise just the effect chain is refreshed.
            if (hideNow != auraHidden) { RedressCurrent(); return; }
            RanUnityClient.World.CharEffects.RanCharEffectChain.Refresh(gameObject);
        }

        /// <summary>
        /// The base outfit shows when the lite page puts this body on the Base tier, or when the
        /// option strips all other players.
        /// </summary>
        private bool StripOutfit
            => (RanPage.IsLite && Tier == OutfitTier.Base) || RanGameOptions.StripOthers;

        /// <summary>Apply a tier decided by the manager. Redresses only when the tier changes.</summary>
        internal void SetTier(OutfitTier tier)
        {
            if (Tier == tier) return;
            Tier = tier;
            RedressCurrent();
        }

        /// <summary>
        /// Replaces the outfit with the school's starting kit and clears the accessory slots.
        /// </summary>
        private static void StripToBase(int school, int classIndex,
            ref int upperMid, ref int lowerMid, ref int footMid,
            ref int headMid, ref int handMid, ref int lhandMid, ref int beltMid,
            ref int upperSid, ref int lowerSid, ref int footSid)
        {
            headMid = handMid = lhandMid = beltMid = 0;
            // The school is clamped to 0–2. The accessory slots are emptied, and the kit pieces
            // take slot 1.
            var kit = RanUniformIndex.ResolveKit(Mathf.Clamp(school, 0, 2), classIndex);
            upperMid = Wearable(kit.UpperMid, FallbackUpper);
            lowerMid = Wearable(kit.LowerMid, FallbackLower);
            footMid = Wearable(kit.FootMid, FallbackFoot);
            upperSid = 1;
            lowerSid = 1;
            footSid = 1;
        }

        /// <summary>The kit's item when it resolves to a real item, else the fallback.</summary>
        private static int Wearable(int mid, int fallback)
            => mid > 0 && RanUniformIndex.Resolve(mid, 1) != null ? mid : fallback;

        /// <summary>
        /// Removes the character effect state and its mount from this body.
        /// </summary>
        private void DropCharEffects()
        {
            RanUnityClient.World.CharEffects.RanCharEffectState state =
                GetComponent<RanUnityClient.World.CharEffects.RanCharEffectState>();
            if (state != null) Object.DestroyImmediate(state);
            Transform fx = transform.Find("CharFX");
            // Detached before Destroy, which takes effect at the end of the frame. A Find later in
            // this frame then no longer sees the mount.
            if (fx != null) { fx.SetParent(null, false); Object.Destroy(fx.gameObject); }
        }

        public void RedressCurrent()
            => Redress(wornUpper, wornLower, wornFoot, wornWeapon, wornUpperSid, wornLowerSid, wornFootSid, wornWeaponSid,
                       wornHeadMid, wornHeadSid, wornHandMid, wornHandSid, wornLHandMid, wornLHandSid, wornBeltMid, wornBeltSid);

        public void Redress(int upperMid, int lowerMid, int footMid, int weaponMid,
                            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
                            int headMid = 0, int headSid = -1, int handMid = 0, int handSid = -1,
                            int lhandMid = 0, int lhandSid = -1, int beltMid = 0, int beltSid = -1)
        {
            // Remember what we are wearing regardless of whether the model is alive - a body can
            // wake later, and it should wake in the right clothes rather than redressing on first sight.
            wornUpper = upperMid; wornLower = lowerMid; wornFoot = footMid; wornWeapon = weaponMid;
            wornUpperSid = upperSid; wornLowerSid = lowerSid; wornFootSid = footSid; wornWeaponSid = weaponSid;
            wornHeadMid = headMid; wornHeadSid = headSid; wornHandMid = handMid; wornHandSid = handSid;
            wornLHandMid = lhandMid; wornLHandSid = lhandSid; wornBeltMid = beltMid; wornBeltSid = beltSid;
            if (!Dressed) return;
            if (IsParked) { parkedStale = true; return; }   // re-dressed at the next revive
            var ride = RanVehicleClient.RemoteOf(ChaNum);
            ridingShown = ride.Riding; rideMidShown = ride.VehMid;
            // Works on the local belt values only. The worn belt is kept, so the aura returns if a
            // later option shows it.
            HideAuraIfOff(ref beltMid, ref beltSid);
            if (StripOutfit)
            {
                StripToBase(School, classIndex, ref upperMid, ref lowerMid, ref footMid,
                    ref headMid, ref handMid, ref lhandMid, ref beltMid,
                    ref upperSid, ref lowerSid, ref footSid);
                DropCharEffects();
            }
            (shownLookMid, shownLookSid) = WeaponLook;
            (shownAuraMid, shownAuraSid) = AuraToDraw(ChaNum);
            shownGrades = StripOutfit ? default : RanGradeGlow.GradesOf(ChaNum);
            Animator newAnimator = RanCharacterDress.Redress(gameObject,
                sex, classIndex, face, hair, weaponMid, upperMid, lowerMid, footMid, hairColor,
                weaponSid, upperSid, lowerSid, footSid, 0, 0, ride.VehMid, ride.VehSid, ride.Riding,
                headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid,
                StripOutfit ? default : RanGradeGlow.GradesOf(ChaNum), shownLookMid, shownLookSid,
                AuraToDraw(ChaNum).mid, AuraToDraw(ChaNum).sid);
            if (newAnimator != null)
            {
                animator = newAnimator;
                // Redress rebuilds the model but the culling mode lives on the Animator component.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                StartCoroutine(RanCrowdPerf.SettleSkinBoundsLater(newAnimator.gameObject));
                // Redress spawned a fresh model, so the school piping must be re-applied.
                if (RanGameOptions.StripOthers)
                    RanSchoolUniform.Apply(newAnimator.gameObject, School);
                // The new animator starts standing, so a down body is laid down again.
                if (soundedDown) LieDown();
            }
            SyncCorpseHide();
            ApplyRemoteCarry();
        }

        /// <summary>
        /// Draws or sheathes the weapon by zone and duel state, and attaches the grade glow and
        /// skin effects for this body's equipment.
        /// </summary>
        private void ApplyRemoteCarry()
        {
            // The weapon is drawn everywhere except peace zones. A body in a duel with this
            // client's character draws it there too.
            bool drawn = !RanUnityClient.World.RanMapCatalog.IsPeaceZone(RanUnityClient.Network.GameSession.MapId)
                         || (RanPvpClient.DuelActive && RanPvpClient.DuelPartner == ChaNum);
            RanUnityClient.CharacterCreation.RanWeaponCarry.SetDrawn(gameObject, drawn);
            if (StripOutfit) return;
            RanGradeGlow.Attach(gameObject, RanGradeGlow.GradesOf(ChaNum));
            // The skin effect follows the weapon look when one is set, else the worn weapon.
            (int mid, int sid) weapon = RanRemoteWeaponLook.TryGet(ChaNum, out int wm, out int ws) ? (wm, ws) : (wornWeapon, wornWeaponSid);
            RanEffSkin.Attach(gameObject, weapon.mid, weapon.sid,
                wornUpper, wornUpperSid, wornLower, wornLowerSid,
                wornHeadMid, wornHeadSid, 0, -1,
                wornFoot, wornFootSid, 0, -1, sex, -1);
        }

        /// <summary>
        /// (int.MinValue, -1) means no weapon look is set, the same as the starting shown value.
        /// </summary>
        private (int mid, int sid) WeaponLook => RanRemoteWeaponLook.TryGet(ChaNum, out int m, out int s) ? (m, s) : (int.MinValue, -1);

        /// <summary>Re-board or dismount now that this body's ride is known.</summary>
        public void RefreshRide()
        {
            var ride = RanVehicleClient.RemoteOf(ChaNum);
            // Nothing changes while the ride matches what the model shows, and the vehicle id is
            // compared only while riding.
            if (ride.Riding == ridingShown && (!ride.Riding || ride.VehMid == rideMidShown)) return;
            Redress(wornUpper, wornLower, wornFoot, wornWeapon,
                    wornUpperSid, wornLowerSid, wornFootSid, wornWeaponSid, wornHeadMid, wornHeadSid,
                    wornHandMid, wornHandSid, wornLHandMid, wornLHandSid, wornBeltMid, wornBeltSid);
            nameplate?.SetRidingBoard(ride.Riding && ride.Type == 0);
        }

        public void UpdateState(Vector3 pos, float rotY, int hp, int maxHp)
        {
            targetPos = pos;
            targetRot = Quaternion.Euler(0f, rotY, 0f);
            SnapIfUndressed();
            SetRemoteVitals(hp, maxHp);
        }

        /// <summary>
        /// A body without a model has nothing to interpolate, so it jumps straight to its target.
        /// </summary>
        private void SnapIfUndressed()
        {
            if (Dressed) return;
            transform.position = targetPos;
            transform.rotation = targetRot;
        }

        public void MoveTo(Vector3 pos, float wireSpeed = -1f, int runFlag = -1)
        {
            wireRunFlag = runFlag;
            float now = Time.time;
            // A wire speed of zero or more replaces the estimate outright and restarts the
            // sampling window.
            if (wireSpeed >= 0f)
            {
                reportedSpeed = wireSpeed;
                burstDistance = 0f;
                lastMoveAt = now;
            }
            else if (!everMoved)
            {
                lastMoveAt = now;
            }
            else
            {
                // Without a wire speed, speed is estimated from the distance between successive
                // targets. Example: 10 units over a 0.2 s span is 50. From a previous 40, the 0.6
                // blend gives 40 + 0.6 × (50 − 40) = 46.
                burstDistance += Vector3.Distance(pos, lastTarget);
                float span = now - lastMoveAt;
                // Spans of 0.02 s or less keep accumulating distance, so two packets in one frame
                // can't produce a huge speed. A span of 1.5 s or more resets the sample but leaves
                // the estimate unchanged.
                if (span > 0.02f)
                {
                    if (span < 1.5f) reportedSpeed = Mathf.Lerp(reportedSpeed, burstDistance / span, 0.6f);
                    burstDistance = 0f;
                    lastMoveAt = now;
                }
            }
            lastTarget = pos;
            everMoved = true;
            targetPos = pos;
            Vector3 vel = pos - transform.position;
            vel.y = 0f;
            // The body turns only for a horizontal move above 0.1 units, so jitter in place
            // doesn't spin it.
            if (vel.sqrMagnitude > 0.01f) targetRot = Quaternion.LookRotation(vel.normalized);
            SnapIfUndressed();
        }

        /// <summary>
        /// Moves the body straight to a point at the given speed, or instantly for a jump.
        /// </summary>
        public void PushTo(Vector3 dest, float speed, bool jump)
        {
            targetPos = dest;
            lastTarget = dest;
            if (jump || !Dressed)
            {
                transform.position = dest;
                pushUntil = -1f;
                return;
            }
            pushSpeed = Mathf.Max(1f, speed);
            // The push lasts the travel time plus 0.5 s of grace. Example: 30 units at 60 units/s
            // gives 0.5 + 0.5 = 1 s. The speed is floored at 1 so the division can't blow up.
            pushUntil = Time.time + (Vector3.Distance(transform.position, dest) / pushSpeed) + 0.5f;
        }

        /// <summary>Starts playing actions at the given speed; values near zero count as 1.</summary>
        public void BeginActionSpeed(float speed)
        {
            // Speeds of 0.01 or below count as 1. A speed of about 1 leaves action scaling off.
            actionSpeed = speed > 0.01f ? speed : 1f;
            actionSpeedSince = Time.time;
            actionSpeedActive = !Mathf.Approximately(actionSpeed, 1f);
        }

        /// <summary>
        /// Everything about an attack: look at the target, play the clip and swing sound and
        /// schedule the hit. The clip is derived from the equipped weapon.
        /// </summary>
        public void PlayAttack(int targetGaeaId, int aniSel, int targetCrow = 2, float attackSpeed = 1f)
        {
            BeginActionSpeed(attackSpeed);
            // An undressed body has no model to animate. It only records the attack, so its idle
            // timer is fresh when it is dressed.
            if (!Dressed)
            {
                remoteIdleSeconds = 0f;
                remotePeaceMode = false;
                lastRemoteAttackAt = Time.time;
                return;
            }
            if (WorldNet.Instance != null)
            {
                // Crow 0 is a player looked up among remote bodies. Any other crow is a mob. An
                // unknown target leaves the facing unchanged.
                RemotePlayer other = targetCrow == 0
                    ? RemotePlayerManager.Instance?.GetPlayer(targetGaeaId) : null;
                Vector3? at = targetCrow != 0
                    ? WorldNet.Instance.MobPosition(targetGaeaId)
                    : (other != null ? other.transform.position : (Vector3?)null);
                if (at != null)
                {
                    Vector3 v = at.Value - transform.position;
                    v.y = 0f;
                    // The turn updates targetRot too, so the per-frame slerp doesn't swing the
                    // body back.
                    if (v.sqrMagnitude > 0.01f) { transform.rotation = Quaternion.LookRotation(v.normalized); targetRot = transform.rotation; }
                }
            }
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.SetInteger("AttackSel", aniSel);
                animator.SetTrigger("Attack");
            }
            // StartCoroutine cannot run on an inactive object, so the swing sound is skipped then.
            if (isActiveAndEnabled)
            {
                var sub = RanWeaponSubtype.ForRig(sex, RanWeaponSubtype.Resolve(wornWeapon, wornWeaponSid));
                RanClipSound.Clip clip = RanClipSound.ForSwing(sex, (int)sub, Mathf.Max(0, aniSel));
                if (clip != null) StartCoroutine(RanClipSound.Play(transform, clip, actionSpeed, 1f));
            }
            ScheduleRemoteHit(targetGaeaId, targetCrow, aniSel);
            remoteIdleSeconds = 0f; remotePeaceMode = false; lastRemoteAttackAt = Time.time;
        }

        /// <summary>
        /// Plays the landing of this body's strike on its target. The strike time is the tuned
        /// moment inside the clip, scaled by the action speed, plus the projectile flight for
        /// ranged weapons.
        /// </summary>
        private void ScheduleRemoteHit(int targetGaeaId, int targetCrow, int aniSel)
        {
            RanSkillEffects fx = RanSkillEffects.Instance;
            // A target id of 0 schedules nothing.
            if (fx == null || targetGaeaId == 0) return;
            RanAniSubType sub = RanWeaponSubtype.ForRig(sex, RanWeaponSubtype.Resolve(wornWeapon, wornWeaponSid));
            float[] clips = CombatController.MeasureAttackClips(animator);
            // At least one clip is assumed, so the clamp below has a valid range even when no
            // clips are measured.
            int count = Mathf.Max(1, clips.Length);
            float[] strikeFractions = RanStrikeTimes.For(sex, sub, count);
            int idx = Mathf.Clamp(aniSel, 0, count - 1);
            // A missing clip, or one of 0.05 s or less, counts as 1 s. A missing strike fraction
            // counts as 0.5.
            float clipLen = idx < clips.Length && clips[idx] > 0.05f ? clips[idx] : 1f;
            float fraction = idx < strikeFractions.Length ? strikeFractions[idx] : 0.5f;

            // Example: a 1.2 s clip, a strike at 0.5 of the clip and an action speed of 1.5 give
            // 1.2 × 0.5 / 1.5 = 0.4 s. The speed is floored at 0.01.
            float delay = clipLen * fraction / Mathf.Max(0.01f, actionSpeed);
            RanItemTable.Item loadout = RanItemTable.Get(wornWeapon, wornWeaponSid);

            int element = RanCharEffects.ElementOfBlow(loadout?.StateBlow != null
                ? loadout.StateBlow.Type : 0);

            GameObject projectile = null;
            float flightTime = 0f;
            bool ranged = RanWeaponSubtype.IsLongRange(sub);
            if (ranged)
            {
                var hit = RanWeaponSubtype.ProjectileEffectFile(loadout, sub);
                projectile = CombatController.LoadProjectile(hit, sub);
                if (projectile != null)
                {
                    flightTime = RanEffectParams.Float(projectile.name, "flightTime", 0.2f);
                    StartCoroutine(FireRemoteProjectile(delay, projectile, targetGaeaId, targetCrow));
                }
            }
            // The hit plays after the strike delay plus the projectile flight, so for ranged
            // weapons it lands when the projectile arrives. Melee has a flight of zero.
            fx.PlayPlainHit(transform, targetGaeaId, targetCrow, null, element, loadout?.TargetEffect, loadout?.TargBodyEffect, ranged, delay + flightTime);
        }

        /// <summary>Fires the weapon's projectile from the weapon towards the target after the delay.</summary>
        private IEnumerator FireRemoteProjectile(float delay, GameObject prefab, int targetGaeaId, int targetCrow)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (prefab == null || WorldNet.Instance == null) yield break;
            // The target is looked up after the delay, so the shot aims where the target stands at
            // release. A mob that died meanwhile, or a player who is gone, gets no projectile.
            // Crow 0 means a player, and this client's own character is found through the "Player"
            // tag.
            Vector3? target = targetCrow != 0
                ? (WorldNet.Instance.IsMobAlive(targetGaeaId) ? WorldNet.Instance.MobPosition(targetGaeaId) : (Vector3?)null)
                : (targetGaeaId == RanUnityClient.Network.GameSession.ChaNum
                    ? ((GameObject.FindGameObjectWithTag("Player") is GameObject self
                        && self != null) ? self.transform.position : (Vector3?)null)
                    : ((RemotePlayerManager.Instance?.GetPlayer(targetGaeaId) is RemotePlayer remote
                        && remote != null) ? remote.transform.position : (Vector3?)null));
            if (!target.HasValue) yield break;
            Vector3 origin = transform.position + Vector3.up * 12f;   // fallback when no weapon renderer is found
            // The shot starts from the first renderer under a parent whose name begins with
            // "Weapon", searched in the first child.
            Transform view = transform.childCount > 0 ? transform.GetChild(0) : null;
            if (view != null) foreach (Renderer r in view.GetComponentsInChildren<Renderer>(true))
                if (r.transform.parent != null && r.transform.parent.name.StartsWith("Weapon", System.StringComparison.OrdinalIgnoreCase))
                { origin = r.bounds.center; break; }
            string prefabName = prefab.name;
            RanProjectile.Fire(prefab, origin, null, target.Value,
                RanEffectParams.Float(prefabName, "flightTime", 0.2f),
                15f,
                RanEffectParams.Colour(prefabName, "colorStart", new Color(1f, 1f, 1f)),
                RanEffectParams.Colour(prefabName, "colorEnd", new Color(1f, 1f, 1f, 0f)));
        }

        public bool IsDown => soundedDown;

        /// <summary>Puts the body into or out of the down pose, with the death sound when it was seen alive.</summary>
        public void SetDown(bool down)
        {
            if (!Dressed)
            {
                soundedDown = down;
                if (!down) seenAlive = true;
                return;
            }
            // The death sound plays only on a change to down, and only for a body that was seen
            // alive. A body that arrives already dead stays silent.
            if (down && !soundedDown && seenAlive)
                RanClipSound.PlayReaction(this, transform, RanClipSound.ForDeath(sex), 1f, 0.95f);
            // Captured before soundedDown is overwritten, since both tests depend on the old
            // value.
            bool fellUnseen = down && !soundedDown && !seenAlive;
            soundedDown = down;
            if (!down) seenAlive = true;
            bool wasHidden = corpseHidden;
            // The corpse state is synced before any animation, so a hidden corpse gets no
            // triggers.
            SyncCorpseHide();
            if (corpseHidden) return;
            // A body coming back from hidden has its queued Die and Revive cleared, so showing the
            // parts doesn't replay a stale transition. A down body is put straight into its down
            // pose.
            if (wasHidden)
            {
                if (animator != null && animator.runtimeAnimatorController != null)
                {
                    animator.ResetTrigger("Die");
                    animator.ResetTrigger("Revive");
                    if (down) ApplyDownPose();
                }
                return;
            }
            if (animator == null || animator.runtimeAnimatorController == null) return;
            // The opposite trigger is cleared first, so a quick down-then-up doesn't leave both
            // queued.
            animator.ResetTrigger(down ? "Revive" : "Die");
            // A body first seen already down goes straight to the end of the death clip.
            if (fellUnseen && LieDown()) return;
            animator.SetTrigger(down ? "Die" : "Revive");
        }

        public bool CorpseHidden => corpseHidden;

        /// <summary>Hides or restores the model's parts depending on whether this corpse should be hidden.</summary>
        internal void SyncCorpseHide()
        {
            bool hide = soundedDown && RanWarLite.HideCorpseOf(School);
            if (!hide && !corpseHidden) return;
            if (hide)
            {
                // Only children that were active are recorded. On restore, a part that was already
                // inactive stays inactive, such as the inactive staged model.
                for (int i = 0; i < transform.childCount; i++)
                {
                    GameObject child = transform.GetChild(i).gameObject;
                    if (child.activeSelf)
                    {
                        child.SetActive(false);
                        corpseHiddenParts.Add(child);
                    }
                }
                corpseHidden = true;
                if (nameplate != null) nameplate.BodyHidden = true;
                return;
            }
            corpseHidden = false;
            if (nameplate != null) nameplate.BodyHidden = false;
            for (int i = 0; i < corpseHiddenParts.Count; i++)
                if (corpseHiddenParts[i] != null) corpseHiddenParts[i].SetActive(true);
            corpseHiddenParts.Clear();
        }

        /// <summary>Jumps to the end of the Die state; false when the controller has none.</summary>
        private bool LieDown()
        {
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            if (!animator.HasState(0, DieStateHash)) return false;
            // Play needs a bound animator, so a new one is bound first.
            if (!animator.isInitialized) animator.Rebind();
            animator.ResetTrigger("Revive");
            animator.ResetTrigger("Die");
            // Normalized time 1 jumps to the last frame of the Die clip.
            animator.Play(DieStateHash, 0, 1f);
            return true;
        }

        private static float AssumedRunSpeed
            => PlayerMovement.LocalPlayer != null && PlayerMovement.LocalPlayer.RunSpeed > 1f
                ? PlayerMovement.LocalPlayer.RunSpeed
                : FallbackRunSpeed;

        private void Update()
        {
            // Per-body guard: one body's fault must not escape into the manager's loop and stop
            // every other body. The body freezes in place; the next good frame restores it.
            try { UpdateFrame(); frameFaults = 0; }
            catch (System.Exception e)
            {
                // A clean frame resets the count. The body is disabled only when
                // RanFrameFault.Note reports too many faults.
                if (RanFrameFault.Note("RemotePlayer.Update", e, ref frameFaults, false)) enabled = false;
            }
        }

        private float cadenceShown = 1f;

        /// <summary>
        /// Per-frame order: a held gesture, then an active push, then normal catch-up toward the
        /// target, then the speed and cadence fed to the animator. A push returns early, so while
        /// it runs neither the stance nor the cadence is updated.
        /// </summary>
        private void UpdateFrame()
        {
            if (!Dressed) return;
            // A held gesture pose is left alone unless the body has to travel far.
            if (animator != null && RanGestureAnimation.IsHeld(animator))
            {
                if (Vector3.Distance(transform.position, targetPos) < 5f) return;
                RanGestureAnimation.CancelFor(animator);
            }
            float distance = Vector3.Distance(transform.position, targetPos);
            float speed = 0f;
            if (Time.time < pushUntil)
            {
                transform.position = Vector3.MoveTowards(
                    transform.position, targetPos, pushSpeed * Time.deltaTime);
                // The push ends as soon as the body is within 0.1 units. Meanwhile the walk blend
                // decays toward zero, so the body slides rather than runs.
                if ((transform.position - targetPos).sqrMagnitude < 0.01f) pushUntil = -1f;
                lastSpeed = Mathf.MoveTowards(lastSpeed, 0f, Time.deltaTime * 7f);
                if (animator != null && animator.runtimeAnimatorController != null)
                    animator.SetFloat(SpeedHash, lastSpeed);
                return;
            }
            // More than 500 units away counts as a teleport. The body snaps to the target and the
            // distance is zeroed, so no run is shown.
            if (distance > 500f)
            {
                transform.position = targetPos;
                distance = 0f;
            }
            else if (distance > 0.05f)
            {
                // The server speed counts only while fresh, meaning a sample within the last 0.35
                // s. After that the body catches up at the fallback pace instead.
                float wireSpeed = reportedSpeed > 1f && (Time.time - lastMoveAt) < 0.35f ? reportedSpeed : 0f;
                float pace;
                if (wireSpeed > 0f)
                {
                    // Stretches or shrinks the wire speed by how far behind the body is, compared
                    // with one report interval of travel. Example: at 50 units/s, 0.2 s of travel
                    // is 10 units. A lag of 15 gives a ratio of 1.5 and a pace of 75. A lag of 5
                    // is clamped to 0.75, giving 37.5. The pace never falls below 20.
                    float wireInterval = Mathf.Max(wireSpeed * ReportInterval, 1f);
                    pace = Mathf.Max(wireSpeed * Mathf.Clamp(distance / wireInterval, 0.75f, 1.5f), 20f);
                }
                else
                {
                    // With no fresh wire speed, the body runs 15% above the last estimate, and at
                    // least 60, so it closes the gap instead of trailing it.
                    pace = Mathf.Max(reportedSpeed * 1.15f, 60f);
                }
                float step = Time.deltaTime * pace;
                // The speed shown to the animator is capped at what the body actually travels this
                // frame, so the last few units of a move don't play a full-speed run.
                speed = Mathf.Min(pace, distance / Mathf.Max(Time.deltaTime, 0.0001f));
                transform.position = Vector3.MoveTowards(transform.position, targetPos, step);
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 10f);
            }
            else
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, Time.deltaTime * 10f);
                if ((Time.time - lastMoveAt) < 0.35f) speed = reportedSpeed;
            }

            // The locomotion blend is the speed as a fraction of a run. When the packet carried a
            // run flag and the body is moving, the flag decides instead: a run gives 1 and a walk
            // gives 0.5.
            float target = Mathf.Clamp01(speed / AssumedRunSpeed);
            if (wireRunFlag >= 0 && speed > 0.01f)
                target = wireRunFlag != 0 ? 1f : 0.5f;
            lastSpeed = Mathf.MoveTowards(lastSpeed, target, Time.deltaTime * 7f);
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                animator.SetFloat(SpeedHash, lastSpeed);
                // The cycle plays at the pace the server moved the body, not the pace the
                // controller assumes. Riding bodies keep the normal pace.
                float assumedSpeed = (wireRunFlag == 0 || (wireRunFlag < 0 && lastSpeed < 0.75f))
                    ? AssumedRunSpeed * 0.42307696f
                    : AssumedRunSpeed;
                // Example: moving at 60 against an assumed 48 gives a cadence of 1.25. The result
                // is clamped to 0.6–2.5. Below 5 units/s, or while riding, the cadence is 1.
                float target2 = speed > 5f && !ridingShown
                    ? Mathf.Clamp(speed / assumedSpeed, 0.6f, 2.5f) : 1f;
                cadenceShown = Mathf.Lerp(cadenceShown, target2, Time.deltaTime * 8f);
                bool inLocomotion = animator.GetCurrentAnimatorStateInfo(0).IsName("Locomotion")
                                    && !animator.IsInTransition(0);
                // Action speed is dropped only once the animator is back in Locomotion, and only
                // more than 0.25 s after the action began. Before that the attack trigger may not
                // have left Locomotion yet.
                if (actionSpeedActive && inLocomotion
                    && (Time.time - actionSpeedSince) > 0.25f) actionSpeedActive = false;
                float wantSpeed = inLocomotion ? cadenceShown : (actionSpeedActive ? actionSpeed : 1f);
                // Only write on a real change.
                if (animator.speed > 0.001f
                    && !Mathf.Approximately(animator.speed, wantSpeed))
                    animator.speed = wantSpeed;

                TickStance();
            }
        }

        /// <summary>
        /// Same idle rule the local body follows (<see cref="RanIdleStance"/>), driven by this body's
        /// own movement and attack history.
        /// </summary>
        private void TickStance()
        {
            string rig = RanIdleStance.RigOf(animator);
            if (string.IsNullOrEmpty(rig)) return;
            // A fallen body must not be steered back into a standing stance.
            if (soundedDown) return;
            int map = RanUnityClient.Network.GameSession.MapId;
            bool moving = lastSpeed > 0.01f;
            bool attacking = Time.time - lastRemoteAttackAt < RemoteSwingWindow;
            if (moving || attacking) remoteIdleSeconds = 0f;
            else
            {
                remoteIdleSeconds += Time.deltaTime;
                if (remoteIdleSeconds > 20f && !RanUnityClient.World.RanMapCatalog.IsPeaceZone(map))
                    remotePeaceMode = true;
            }
            RanIdleStance.Apply(animator, rig,
                RanIdleStance.Resolve(map, remotePeaceMode, 0, 0, false,
                    RanPvpClient.DuelActive && RanPvpClient.DuelPartner == ChaNum));
        }

        public void RefreshPartyTag()
        {
            if (nameplate == null) return;
            nameplate.SetPartyTag(RanPartyClient.IsPartyMate(ChaNum), RanPartyClient.IsPartyMaster(ChaNum));
        }

        /// <summary>Hostile marking and colour on the name tag, plus the last known HP.</summary>
        public void RefreshPkState()
        {
            if (nameplate == null) return;
            // The duel partner in an active fight is always hostile. Otherwise a club-war ally
            // never is.
            bool pk = (RanPvpClient.DuelPartner == ChaNum && RanPvpClient.DuelFighting)
                      || (!RanPvpClient.IsClubWarFriend(ChaNum)
                          && (RanPvpClient.IsHostile(ChaNum) || RanPvpClient.CanAttack(this)));
            nameplate.SetPkState(pk, RanPvpClient.BrightOf(ChaNum));
            var hp = RanPvpClient.RemoteHpOf(ChaNum);
            if (hp != null) nameplate.SetRemoteVitals(hp.Value.Item1, hp.Value.Item2);
        }

        /// <summary>
        /// Repaint the club tag from the club membership table.
        /// </summary>
        public void RefreshClubTag()
        {
            if (nameplate == null) return;
            var tag = RanClubClient.TagOf(ChaNum);
            nameplate.SetClubTag(tag.Item3, tag.Item2, RanClubClient.IsClubMate(ChaNum), tag.Item1);
            // PK colour and rank title both depend on the club, so they repaint with it.
            RefreshPkState();
            RefreshRankTitle();
        }

        /// <summary>The element of this body's weapon, or 0 when it has none.</summary>
        public int WeaponElement()
        {
            try
            {
                RanItemTable.Item wpn = RanItemTable.Get(wornWeapon, wornWeaponSid);
                int blow = wpn != null && wpn.StateBlow != null ? wpn.StateBlow.Type : 0;
                return blow != 0 ? RanCharEffects.ElementOfBlow(blow) : 0;
            }
            catch (System.Exception) { return 0; }
        }

        /// <summary>The reaction to being struck — the shock sound for this weapon's family and
        /// the "Hit" trigger (<see cref="RanClipSound.PlayReaction"/>).</summary>
        public void PlayHurt()
        {
            if (soundedDown) return;
            // Set before the dressed check, so even an undressed body that took a hit plays its
            // death sound later.
            seenAlive = true;
            if (!Dressed) return;
            RanClipSound.PlayReaction(this, transform,
                RanClipSound.ForShock(sex, (int)RanWeaponSubtype.Resolve(wornWeapon, wornWeaponSid)), 1f, 0.75f);
            if (animator == null || animator.runtimeAnimatorController == null) return;
            animator.SetTrigger("Hit");
        }

        /// <summary>Latest HP the server reported for this body. 0/0 means never told.</summary>
        public int Hp { get; private set; }
        public int MaxHp { get; private set; }

        /// <summary>Paints the HP bar from values a packet actually carried.</summary>
        public void SetRemoteVitals(int hp, int maxHp)
        {
            // max == 0 means the number was not carried, not that the body is down.
            if (maxHp > 0) { Hp = hp; MaxHp = maxHp; }
            if (maxHp > 0) RanPvpClient.SetRemoteHp(ChaNum, hp, maxHp);
            if (maxHp > 0) SetDown(hp <= 0);
            nameplate?.SetRemoteVitals(hp, maxHp);
        }

        /// <summary>
        /// Repaint the stall title from the market board and make the sign clickable while it shows.
        /// </summary>
        public void RefreshStallTitle()
        {
            if (nameplate == null) return;
            string title = RanMarketClient.StallTitleOf(ChaNum) ?? string.Empty;
            // A blocked seller's own title is replaced with a generic one.
            if (title.Length > 0 && RanFriendClient.IsBlockedName(DisplayName)) title = Tr.T("ร้านค้า");
            nameplate.SetStallTitle(title);

            GameObject sign = nameplate.StallSign;
            if (sign == null) return;
            BoxCollider c = sign.GetComponent<BoxCollider>();
            if (title.Length == 0)
            {
                if (c != null) c.enabled = false;
                return;
            }
            if (c == null)
            {
                sign.layer = 9;   // the scene raycast only sees this layer
                c = sign.AddComponent<BoxCollider>();
                sign.AddComponent<PlayerClickTarget>().ChaNum = ChaNum;
            }
            c.enabled = true;
            Vector2 plane = nameplate.StallSignSize;
            // A zero on any axis is a degenerate collider box.
            c.size = new Vector3(Mathf.Max(plane.x, 0.01f), Mathf.Max(plane.y, 0.01f), 0.02f);
        }

        /// <summary>Paint the title ribbon.</summary>
        public void RefreshTitle()
        {
            if (nameplate == null) return;
            nameplate.SetTitle(RanTitleClient.TitleTextOf(ChaNum));
        }

        public void RefreshRankTitle()
        {
            if (nameplate == null) return;
            var club = RanClubClient.TagOf(ChaNum);
            RanRankTitleClient.Apply(nameplate, ChaNum, club.Item1);
        }

        public PlayerNameplate Nameplate => nameplate;
        public float BodyHeight { get; private set; }

        public bool SameLook(string name, int classIndex, int sex, int face, int hair, int hairColor)
            => DisplayName == name && this.classIndex == classIndex && this.sex == sex
            && this.face == face && this.hair == hair && this.hairColor == hairColor;

        /// <summary>Prepares and dresses the body in one go.</summary>
        public void Init(int chaNum, string name, int classIndex, int school, int sex,
            int face, int hair, int upperMid, int lowerMid, int footMid, int weaponMid,
            Vector3 pos, float rotY, int hp, int maxHp, int level,
            int hairColor = 0,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1,
            int handMid = 0, int handSid = -1,
            int lhandMid = 0, int lhandSid = -1,
            int beltMid = 0, int beltSid = -1)
        {
            Prepare(chaNum, name, classIndex, school, sex, face, hair, upperMid, lowerMid, footMid, weaponMid,
                pos, rotY, hp, maxHp, level, hairColor, upperSid, lowerSid, footSid, weaponSid,
                headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
            // The finally resumes the nameplate even when Dress throws, so it is never left
            // suspended.
            try
            {
                Dress();
            }
            finally
            {
                nameplate?.ResumeRebuild();
            }
        }

        /// <summary>
        /// Cheap part of bringing a body in: stash what to wear without touching the rig.
        /// </summary>
        internal void Prepare(int chaNum, string name, int classIndex, int school, int sex,
            int face, int hair, int upperMid, int lowerMid, int footMid, int weaponMid,
            Vector3 pos, float rotY, int hp, int maxHp, int level,
            int hairColor = 0,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1,
            int handMid = 0, int handSid = -1,
            int lhandMid = 0, int lhandSid = -1,
            int beltMid = 0, int beltSid = -1)
        {
            ChaNum = chaNum;
            DisplayName = name;
            School = school;
            Level = level;
            this.sex = sex;
            this.classIndex = classIndex;
            this.face = face;
            this.hair = hair;
            this.hairColor = hairColor;
            targetPos = pos;
            targetRot = Quaternion.Euler(0f, rotY, 0f);
            if (maxHp > 0) { Hp = hp; MaxHp = maxHp; RanPvpClient.SetRemoteHp(chaNum, hp, maxHp); }
            if (maxHp > 0 && hp > 0) seenAlive = true;
            if (maxHp > 0 && hp <= 0) soundedDown = true;
            wornUpper = upperMid; wornLower = lowerMid; wornFoot = footMid; wornWeapon = weaponMid;
            wornUpperSid = upperSid; wornLowerSid = lowerSid; wornFootSid = footSid; wornWeaponSid = weaponSid;
            wornHeadMid = headMid; wornHeadSid = headSid; wornHandMid = handMid; wornHandSid = handSid;
            wornLHandMid = lhandMid; wornLHandSid = lhandSid; wornBeltMid = beltMid; wornBeltSid = beltSid;
        }

        /// <summary>
        /// True once <see cref="Dress"/> has built the real body.
        /// </summary>
        public bool Dressed { get; private set; }

        /// <summary>The build arguments for the current state of this body.</summary>
        private DressArgs ResolveDressArgs(RanVehicleClient.RemoteRide ride)
        {
            var a = new DressArgs {
                Sex = sex, ClassIndex = classIndex, Face = face, Hair = hair, HairColor = hairColor,
                UpperMid = wornUpper, LowerMid = wornLower, FootMid = wornFoot, WeaponMid = wornWeapon,
                UpperSid = wornUpperSid, LowerSid = wornLowerSid, FootSid = wornFootSid, WeaponSid = wornWeaponSid,
                HeadMid = wornHeadMid, HeadSid = wornHeadSid, HandMid = wornHandMid, HandSid = wornHandSid,
                LHandMid = wornLHandMid, LHandSid = wornLHandSid, BeltMid = wornBeltMid, BeltSid = wornBeltSid,
                VehMid = ride.VehMid, VehSid = ride.VehSid, Riding = ride.Riding,
                Strip = StripOutfit };
            HideAuraIfOff(ref a.BeltMid, ref a.BeltSid);
            if (a.Strip)
                StripToBase(School, classIndex, ref a.UpperMid, ref a.LowerMid, ref a.FootMid,
                    ref a.HeadMid, ref a.HandMid, ref a.LHandMid, ref a.BeltMid,
                    ref a.UpperSid, ref a.LowerSid, ref a.FootSid);
            RanRemoteWeaponLook.TryGet(ChaNum, out a.LookMid, out a.LookSid);
            (a.AuraMid, a.AuraSid) = AuraToDraw(ChaNum);
            return a;
        }

        private static GameObject AssembleFrom(DressArgs a, out List<RanLazyContent.MissKey> misses)
        {
            // Stays null unless lazy content is enabled and the build recorded misses. The list is
            // copied before the scope is disposed.
            misses = null;
            GameObject model;
            using (RanLazyContent.MissScope accounting = RanLazyContent.BeginScope("remote", 3))
            {
                model = CharacterAssembler.Assemble(
                    a.Sex, a.ClassIndex, a.Face, a.Hair, a.WeaponMid, a.UpperMid, a.LowerMid, a.FootMid, a.HairColor,
                    a.UpperSid, a.LowerSid, a.FootSid, a.WeaponSid, a.VehMid, a.VehSid, a.Riding,
                    a.HeadMid, a.HeadSid, a.HandMid, a.HandSid, a.LHandMid, a.LHandSid, a.BeltMid, a.BeltSid,
                    null, a.LookMid, a.LookSid, a.AuraMid, a.AuraSid);
                if (RanLazyContent.Enabled && accounting.Count > 0)
                    misses = new List<RanLazyContent.MissKey>(accounting.Misses);
            }
            return model;
        }

        /// <summary>A model built ahead of time — child of this body, inactive so nothing gets
        /// drawn or animated from it.</summary>
        internal bool Staged => stagedModel != null;

        internal void StageModel()
        {
            // Only an undressed body without a staged model stages one. The model stays inactive
            // until Dress takes it.
            if (Dressed || stagedModel != null) return;
            DressArgs a = ResolveDressArgs(RanVehicleClient.RemoteOf(ChaNum));
            GameObject m = AssembleFrom(a, out List<RanLazyContent.MissKey> misses);
            if (m == null) return;
            m.SetActive(false);
            m.transform.SetParent(transform, false);
            m.transform.localPosition = Vector3.zero;
            m.name = "ModelStaged";
            stagedModel = m;
            stagedArgs = a;
            stagedMisses = misses;
        }

        private void DiscardStaged()
        {
            if (stagedModel != null) Object.Destroy(stagedModel);
            stagedModel = null;
            stagedArgs = null;
            stagedMisses = null;
        }

        /// <summary>
        /// Begins loading this body's pieces ahead of dressing when preloading is possible.
        /// </summary>
        internal bool PreloadTried { get; private set; }
        internal float PreloadAt { get; private set; }
        private System.Collections.Generic.List<string> preloadPaths;
        private UnityEngine.CapsuleCollider hitCollider;
        private bool auraHidden;
        private bool corpseHidden;
        private readonly System.Collections.Generic.List<GameObject> corpseHiddenParts = new System.Collections.Generic.List<GameObject>();
        private float lastRemoteAttackAt = -999f;

        internal void StartPreload()
        {
            // Set even when preloading isn't possible, so the body is not offered for preloading
            // again.
            PreloadTried = true;
            PreloadAt = Time.unscaledTime;
            if (!RanMapBundles.CanPreload) return;
            DressArgs a = ResolveDressArgs(RanVehicleClient.RemoteOf(ChaNum));
            preloadPaths = CharacterAssembler.PreloadPieces(a.Sex, a.ClassIndex, a.Face, a.Hair,
                a.WeaponMid, a.UpperMid, a.LowerMid, a.FootMid, a.UpperSid, a.LowerSid, a.FootSid, a.WeaponSid,
                a.VehMid, a.VehSid, a.Riding, a.HeadMid, a.HeadSid, a.HandMid, a.HandSid, a.LHandMid, a.LHandSid,
                a.BeltMid, a.BeltSid, a.LookMid, a.LookSid, a.AuraMid, a.AuraSid);
            // The locomotion controller is preloaded along with the pieces.
            string modulation = WorldSceneBuilder.LocomotionPreloadPath(a.Sex, a.WeaponMid,
                Mathf.Max(0, a.WeaponSid), a.Riding, a.ClassIndex);
            // The controller path is added only when its load actually started.
            if (modulation != null && RanMapBundles.PreloadAsset(modulation,
                    typeof(RuntimeAnimatorController)) > 0)
            {
                (preloadPaths ??= new System.Collections.Generic.List<string>(1)).Add(modulation);
            }
        }

        internal bool PreloadReady
        {
            get
            {
                // No list means nothing is pending. Once every path is ready the list is cleared,
                // so later checks are immediate.
                if (preloadPaths == null) return true;
                for (int i = 0; i < preloadPaths.Count; i++)
                    if (!RanMapBundles.PreloadReady(preloadPaths[i])) return false;
                preloadPaths = null;
                return true;
            }
        }

        /// <summary>
        /// Build the real body, reusing the staged model when it still matches.
        /// </summary>
        internal void Dress()
        {
            if (Dressed) return;
            // Set before the build, so a repeat call returns at once, also when assembly throws.
            Dressed = true;
            int chaNum = ChaNum;
            string displayName = DisplayName;
            int school = School;
            int hp = Hp, maxHp = MaxHp;
            var ride = RanVehicleClient.RemoteOf(chaNum);
            ridingShown = ride.Riding;
            rideMidShown = ride.VehMid;
            DressArgs build = ResolveDressArgs(ride);
            int weaponMid = build.WeaponMid, weaponSid = build.WeaponSid;
            GameObject model;
            List<RanLazyContent.MissKey> misses;
            // A staged model is reused only when every build argument still matches. Otherwise it
            // is destroyed and the body is built again.
            if (stagedModel != null && build.Same(stagedArgs))
            {
                model = stagedModel;
                misses = stagedMisses;
                stagedModel = null; stagedArgs = null; stagedMisses = null;
                model.SetActive(true);
            }
            else
            {
                DiscardStaged();
                model = AssembleFrom(build, out misses);
            }
            // These record what the model was built with. Revive and the redress checks compare
            // against them.
            shownLookMid = build.LookMid; shownLookSid = build.LookSid;
            shownAuraMid = build.AuraMid; shownAuraSid = build.AuraSid;
            shownGrades = build.Strip ? default : RanGradeGlow.GradesOf(chaNum);
            if (model != null)
            {
                model.transform.SetParent(transform, false);
                model.transform.localPosition = Vector3.zero;
                model.name = "Model";
                if (RanGameOptions.StripOthers) RanSchoolUniform.Apply(model, school);
                RanAirborneLift.Attach(gameObject, ChaNum);

                // Reuses the model's Animator when it has one.
                animator = model.TryGetComponent(out Animator existingAnimator) ? existingAnimator : model.AddComponent<Animator>();

                RuntimeAnimatorController rc = WorldSceneBuilder.LoadLocomotionController(
                    sex, weaponMid, Mathf.Max(0, weaponSid), 0, 0, ride.Riding, classIndex, ride.VehMid, ride.VehSid);
                if (rc != null) animator.runtimeAnimatorController = rc;
                RanIdleStance.Forget(animator);   // fresh controller — no earlier stance carries over
                // The container drives the body's position, so root motion would move it twice.
                animator.applyRootMotion = false;

                ApplyRemoteCarry();
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                StartCoroutine(RanCrowdPerf.SettleSkinBoundsLater(model));   // bones exist only now

                // Reached after the controller is assigned, since the down pose needs it.
                if (soundedDown) ApplyDownPose();

                float height = WorldSceneBuilder.MeasureHeight(model);
                // A model that measures 0.01 or less gets a height of 170, so the nameplate and
                // collider still have a size.
                if (height <= 0.01f) height = 170f;
                BodyHeight = height;

                bool staffSeen = WorldNet.StaffTagOf.TryGetValue(ChaNum, out var st);
                nameplate = PlayerNameplate.Attach(gameObject, height, displayName, school,
                    false, WorldNet.GmChaNums.Contains(ChaNum),
                    staffSeen ? st.Item1 : null,
                    staffSeen ? (Color?)st.Item2 : null);
                // Rebuilds are held until Init's finally resumes them, so the decorations below
                // don't each rebuild the tag.
                nameplate.SuspendRebuild();
                RanXWarClient.DecorateNew(ChaNum, nameplate);
                nameplate.ApplyRememberedProtect(ChaNum);
                RanLastSurvivorClient.DecorateNew(ChaNum, nameplate);
                nameplate.SetRemoteVitals(hp, maxHp);
                nameplate.SetRidingBoard(ride.Riding && ride.Type == 0);

                // The clickable body.
                GameObject hit = new GameObject("Hit");
                hit.transform.SetParent(transform, false);
                hit.layer = 9;
                CapsuleCollider col = hit.AddComponent<CapsuleCollider>();
                // The capsule spans from the feet to 1.25 × the height. Example: a height of 170
                // gives a capsule of 212.5, a radius of 51 and a centre at 106.25.
                col.height = height * 1.25f;
                col.radius = height * 0.3f;
                col.center = new Vector3(0f, height * 0.625f, 0f);
                hit.AddComponent<PlayerClickTarget>().ChaNum = chaNum;
                hitCollider = col;
            }

            SyncCorpseHide();
            // Pieces that were missing at build time trigger a redress once they arrive.
            if (misses != null)
                RanLazyContent.WhenReady("remote:" + chaNum, misses, this, RedressCurrent, 3);
        }

        /// <summary>Puts the body into its down pose, directly when the controller has a Die state,
        /// otherwise through the Die trigger.</summary>
        private void ApplyDownPose()
        {
            if (animator == null || animator.runtimeAnimatorController == null) return;
            if (LieDown()) return;
            animator.ResetTrigger("Revive");
            animator.SetTrigger("Die");
        }
    }
}
