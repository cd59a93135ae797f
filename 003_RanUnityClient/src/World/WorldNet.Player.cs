/*
 * Decodes server messages about the own character and its surroundings: skills, appearance,
 * question-item buffs, ground drops, money, item-action and shop verdicts, combat stats, crafting,
 * grinding and character lookups. Each handler takes a raw payload, returns early when it is
 * shorter than its fixed head, and reads little-endian fields at fixed offsets or through a
 * running cursor. Many layouts grow by length, so a trailing field is read only when the payload
 * reaches its end and otherwise takes a default such as 0, -1 or 65535. Results go to GameSession,
 * HUD notices and chat, window classes, or the events ItemActionAnswered, NpcShopStockReceived and
 * NpcShopRefused. The only state kept between calls here is the skill-refusal throttle in
 * skillRefusedLast and skillRefusedNoticeAt.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using UnityEngine;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// Client side of the map and movement protocols: asks for the map file, receives whoever
    /// else is here, tracks the character and the mobs, and sends movement to the server.
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// Shows why the server refused a skill as a notice.
        ///
        /// The same reason is shown once per gap and then held back, so a skill that is
        /// retried on every tick does not repeat the notice.
        private static void ShowSkillRefused(int reason)
        {
            // Reason codes 1 to 8 each pick a notice text. Any other code maps to null and is
            // dropped by the next check, so it shows nothing and leaves the throttle fields
            // untouched.
            string text = reason switch
            {
                1 => "ต้องเปิดโหมด PK ก่อน",
                2 => "สกิลยังติดคูลดาวน์",
                3 => "HP ไม่พอ",
                4 => "MP ไม่พอ",
                5 => "CP ไม่พอ",
                6 => "อาวุธไม่ตรงกับสกิล",
                7 => "พื้นที่ปลอดภัย ใช้สกิลโจมตีผู้เล่นไม่ได้",
                8 => "ใช้สกิลนี้กับเป้าหมายนี้ไม่ได้",
                _ => null,
            };
            if (text is null)
            {
                return;
            }
            // Unscaled time is used so that a paused or slowed timeScale does not stretch the gap.
            // Example: reason 2 at time t shows; another reason 2 before t plus SkillRequestGap is
            // swallowed; a reason 3 in between shows at once and becomes the held reason, so a
            // following reason 2 shows again.
            if (reason == skillRefusedLast && Time.unscaledTime - skillRefusedNoticeAt < SkillRequestGap)
            {
                return;
            }
            // Both fields change only when a notice is actually shown, so the gap counts from the
            // last visible notice and not from the last refusal.
            skillRefusedLast = reason;
            skillRefusedNoticeAt = Time.unscaledTime;
            RanHudMobile.Instance?.ShowNotice(Tr.T(text));
        }

        /// Fill the known skills and the skill bar from PLAYER_SKILLS.
        ///
        /// Layout: int knownCount, then per known skill int mid, int sid and a third int,
        /// then int barCount and per bar slot int mid, int sid.
        private void HandlePlayerSkills(byte[] payload)
        {
            // Under 4 bytes there is no known count; SetSkills is not called, so the session keeps
            // whatever skills it had before.
            if (payload.Length < 4)
            {
                return;
            }

            int at = 0;
            // The count bounds the loop, but so does the data: it stops as soon as fewer than 12
            // bytes remain. Example: known = 2 in a 30-byte payload reads entries at 4 and 16, and
            // the cursor ends at 28.
            int known = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
            at += 4;

            var skills = new System.Collections.Generic.List<GameSession.KnownSkill>(known);
            for (int i = 0; i < known && at + 12 <= payload.Length; i++)
            {
                int main = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                at += 4;
                int sub = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                at += 4;
                int levels = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                at += 4;
                skills.Add(new GameSession.KnownSkill(main, sub, levels));
            }

            // The bar block is optional. With the 28-byte cursor above, a payload of 31 bytes or
            // less skips it and the bar stays empty.
            var bar = new System.Collections.Generic.List<GameSession.KnownSkill>();
            if (at + 4 <= payload.Length)
            {
                int count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                at += 4;
                // Each bar slot needs 8 bytes; the loop ends early on a short tail, keeping the
                // slots read so far.
                for (int i = 0; i < count && at + 8 <= payload.Length; i++)
                {
                    int main = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                    at += 4;
                    int sub = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                    at += 4;
                    // Bar slots carry no third int, so the entry is built with 0 in that place.
                    bar.Add(new GameSession.KnownSkill(main, sub, 0));
                }
            }

            // Both lists are handed over together on every call that passes the length check,
            // including when either is empty.
            GameSession.SetSkills(skills, bar);

            // Say so when the list is empty rather than silently having no skills.
            if (skills.Count == 0)
            {
                // An empty known list is logged with a hint and returns before the count summary
                // below.
                UnityEngine.Debug.Log("[skills] this character knows none - if that is unexpected, run RanMobileServer.exe --grantskills (characters made before starting skills existed have an empty ChaSkills).");
                return;
            }

            UnityEngine.Debug.LogWarning(string.Format("[skills] {0} known, {1} bar slot(s).", skills.Count, bar.Count));
        }
        /// <summary>
        /// Layout grows by length. 20 bytes hold chaNum and the upper, lower, foot and weapon mids.
        /// 36 adds their four sids, 46 the vehicle, 54 the head, 70 both hands, 83 the back, 91 the
        /// weapon look and 99 the aura; the glow bytes start at 70 and at 99.
        /// </summary>
        private void HandlePlayerAppearance(byte[] payload)
        {
            if (payload == null || payload.Length < 20)
            {
                return;
            }
            // The first 20 bytes are always present and hold chaNum and the four base mids. Every
            // later block depends on the payload length, as the summary above lists.
            int chaNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            int upper = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
            int lower = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
            int foot = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(12));
            int weapon = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16));
            // Without the sid block all four sids read -1. Example: a 20-byte payload gives upper,
            // lower, foot and weapon mids with sids -1, no vehicle, head 0/-1 and no hand or back
            // look.
            bool hasSet = payload.Length >= 36;
            int upperSid = hasSet ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(20)) : -1;
            int lowerSid = hasSet ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(24)) : -1;
            int footSid = hasSet ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(28)) : -1;
            int weaponSid = hasSet ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(32)) : -1;
            // The vehicle block is applied for any chaNum, own or remote, before the two branches
            // split. Byte 44 becomes a flag that is true for any nonzero value, and byte 45 is
            // passed on as it is.
            if (payload.Length >= 46)
            {
                int sVehMid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(36));
                int sVehSid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(40));
                RanVehicleClient.SetRemote(chaNum, sVehMid, sVehSid,
                    payload[44] != 0, payload[45]);
            }
            // Without the head block the mid reads 0 and the sid reads -1.
            int headMid = payload.Length >= 54 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(46)) : 0;
            int headSid = payload.Length >= 54 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(50)) : -1;
            // The items in the left and right hand.
            bool hasLook = payload.Length >= 70;
            int mLeftMid = hasLook ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(54)) : 0;
            int mLeftSid = hasLook ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(58)) : -1;
            int mRightMid = hasLook ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(62)) : 0;
            int mRightSid = hasLook ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(66)) : -1;
            // The grade glow at 70, then what is worn on the back.
            var remoteGlow = RanGradeGlow.GradePack.Read(payload, 70);
            // The back block is 8 bytes at 75 to 82, five bytes past the glow offset, and needs 83
            // bytes to be read.
            int mBackMid = payload.Length >= 83 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(75)) : 0;
            int mBackSid = payload.Length >= 83 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(79)) : -1;
            // The weapon look and the aura; 65535 means none.
            bool hasLook2 = payload.Length >= 91;
            // 65535 is the none value in both halves; the weapon look and the aura keep it when
            // their blocks are missing.
            int weaponMid2 = hasLook2 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(83)) : 65535;
            int weaponSid2 = hasLook2 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(87)) : 65535;
            bool hasAura = payload.Length >= 99;
            int auraMid = hasAura ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(91)) : 65535;
            int auraSid = hasAura ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(95)) : 65535;
            // The trailer at 99 goes into the same glow pack.
            remoteGlow.ReadReal(payload, 99);
            // The own character is redressed from GameSession and the scene, while any other
            // chaNum goes to the remote-player registries below.
            if (chaNum == GameSession.ChaNum)
            {
                // This call runs before the redress. The redress call takes its sids and head from
                // GameSession properties and not from the locals parsed here.
                GameSession.SetWornAppearance(upper, lower, foot, weapon, upperSid, lowerSid, footSid, weaponSid, headMid, headSid);
                if (hasLook2)
                {
                    GameSession.SetWeaponLook(weaponMid2, weaponSid2);
                }
                // The own character is found by the Player tag first, then by two object names. If
                // all three fail, the session is updated but nothing is redressed.
                GameObject self = GameObject.FindWithTag("Player")
                    ?? GameObject.Find("PlayerCharacter")
                    ?? GameObject.Find("Player");
                if (self == null)
                {
                    return;
                }
                // The left hand and the back use the parsed values only when the payload is long
                // enough and fall back to the session's look slots 3 and 14 otherwise. The right
                // hand comes from held slot 6, and the vehicle from RanVehicleClient, which
                // SetRemote above may just have updated.
                Animator ranim = RanCharacterDress.Redress(self, GameSession.Sex, GameSession.ClassIndex, GameSession.Face, GameSession.Hair, weapon,
                    upper, lower, foot, GameSession.HairColor, GameSession.WeaponSid, GameSession.UpperSid,
                    GameSession.LowerSid, GameSession.FootSid, 0, 0,
                    RanVehicleClient.VehMid, RanVehicleClient.VehSid, RanVehicleClient.IsRiding,
                    GameSession.HeadMid, GameSession.HeadSid,
                    hasLook ? mLeftMid : GameSession.LookAt(3).Mid,
                    hasLook ? mLeftSid : GameSession.LookAt(3).Sid,
                    GameSession.HeldAt(6).AppearanceId.Mid, GameSession.HeldAt(6).AppearanceId.Sid,
                    payload.Length >= 83 ? mBackMid : GameSession.LookAt(14).Mid,
                    payload.Length >= 83 ? mBackSid : GameSession.LookAt(14).Sid,
                    RanGradeGlow.GradePack.FromGameSession(),
                    GameSession.WeaponLookMid, GameSession.WeaponLookSid,
                    GameSession.FashionAt(15).Mid, GameSession.FashionAt(15).Sid);
                // lastSelfLook is cleared after every own redress.
                lastSelfLook = null;
                // A redress can return no Animator. In that case the movement component keeps the
                // one it had.
                if (ranim != null)
                {
                    self.GetComponent<PlayerMovement>()?.SetAnimator(ranim);
                }
                // Glow and skin effects are attached after the redress, from the session's own
                // grade data rather than from the glow pack read from this payload.
                RanGradeGlow.Attach(self, RanGradeGlow.GradePack.FromGameSession());
                RanEffSkin.AttachSelf(self);
                // A character that is down is laid down again after the redress.
                if (GameSession.IsDown)
                {
                    LieSelfDown(self, ranim);
                }
                return;
            }
            // The glow pack and the weapon look are stored for every remote appearance, with 65535
            // standing for no weapon look. The aura is stored only when its block arrived, so a
            // short payload leaves an earlier aura in place.
            RanGradeGlow.Remember(chaNum, remoteGlow);
            RanRemoteWeaponLook.Set(chaNum, weaponMid2, weaponSid2);
            if (hasAura) RanRemoteAura.Set(chaNum, auraMid, auraSid);
            // If the remote player is not spawned, nothing is redressed here, but the remembered
            // glow, weapon look and aura are already stored.
            RemotePlayerManager.Instance?.GetPlayer(chaNum)?.Redress(
                upper, lower, foot, weapon,
                upperSid, lowerSid, footSid, weaponSid, headMid, headSid,
                mLeftMid, mLeftSid,
                mRightMid, mRightSid,
                mBackMid,
                mBackSid);
        }
        /// A question-item buff took effect on a character. The caster gets a sound, the
        /// countdown display and a chat line; the effect is shown for whoever it names.
        private void HandleQItemFactBrd(byte[] payload)
        {
            // 20 bytes cover chaNum, the type, a float duration and the mid/sid pair at 12 and 16.
            if (payload == null || payload.Length < 20)
            {
                return;
            }
            int chaNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            int factType = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
            float seconds = BitConverter.ToSingle(payload, 8);
            int gmid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(12));
            int gsid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16));
            // Type 0 means no fact; it produces no sound, countdown, chat line or effect.
            if (factType == 0)
            {
                return;
            }

            // The sound, the display and the chat line are only for the own character. The effect
            // below is spawned for anyone.
            bool mine = chaNum == GameSession.ChaNum;
            if (mine)
            {
                RanAudioManager.Instance?.PlayUISound(203, 1f);

                RanQuestionItemDisplay fact = RanQuestionItemDisplay.Instance;
                if (fact != null)
                {
                    // Every type is played on the display, but only the listed types start a
                    // countdown with the duration and the mid/sid pair.
                    fact.Play(factType);
                    // Only the timed types get a countdown.
                    switch (factType)
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                        case 6:
                        case 9:
                        case 10:
                        case 11:
                            fact.KeepStart(factType, seconds, gmid, gsid);
                            break;
                    }
                }
                // An empty type name adds no chat line.
                string factName = RanQuestionItemDisplay.TypeName(factType);
                if (!string.IsNullOrEmpty(factName))
                {
                    RanHudMobile.Instance?.AddChatLine(factName);
                }
            }

            // Runs for mine and remote characters alike. SpawnQItemEffect applies the skill-effect
            // option and looks up where to place the effect.
            SpawnQItemEffect(chaNum, factType, mine);
        }

        /// Shows the effect a question-item type names at the character's position and
        /// frees it once its lifetime is over.
        private void SpawnQItemEffect(int chaNum, int emType, bool mine)
        {
            // Types with no effect name stop here, before any scene lookup.
            string effect = RanQuestionItemDisplay.EffectFor(emType);
            if (string.IsNullOrEmpty(effect))
            {
                return;
            }

            // The player's skill-effect option decides whether this is drawn at all.
            if (!RanSkillFxOption.Admit(mine))
            {
                return;
            }

            // The own character is found the same way as in HandlePlayerAppearance, by the Player
            // tag and then by two names.
            Transform parent = null;
            if (mine)
            {
                GameObject me = GameObject.FindWithTag("Player")
                    ?? GameObject.Find("PlayerCharacter")
                    ?? GameObject.Find("Player");
                if (me != null)
                {
                    parent = me.transform;
                }
            }
            else
            {
                // A remote player that is not spawned leaves parent null, and nothing is drawn.
                parent = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.transform;
            }
            if (parent == null)
            {
                return;
            }

            // Only the file name without its extension is used, so a value such as dir/name.ext
            // loads Effects/name from the map bundles.
            string name = System.IO.Path.GetFileNameWithoutExtension(effect);
            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + name);
            if (prefab == null)
            {
                Debug.LogWarning("[qitem] Effects/" + name + " has no prefab - run 'RAN Mobile/Build Skill Effects'.");
                return;
            }

            // This Instantiate overload sets no parent, so the effect is placed once at the
            // character's position and rotation and does not follow it afterwards.
            GameObject fx = UnityEngine.Object.Instantiate(
                prefab, parent.position, parent.rotation);
            fx.name = name;
            // The instance is destroyed after the lifetime RanSkillEffects reports for it, so no
            // effect is kept after that.
            UnityEngine.Object.Destroy(fx, RanSkillEffects.Lifetime(fx));
        }

        /// Clears the own character's fact when the server says the buff has ended.
        private void HandleQItemFactEnd(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
            {
                return;
            }
            int chaNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            // An end for any other character is ignored; remote effects are only spawned and left
            // to expire.
            if (chaNum != GameSession.ChaNum)
            {
                return;
            }
            RanQuestionItemDisplay fact = RanQuestionItemDisplay.Instance;
            // The active type is read before KeepStop, so the check reflects the fact that was
            // running. A missing display counts as not folded.
            bool wasFolded = fact != null && fact.ActiveType != 0;
            fact?.KeepStop();

            // The notice appears only when a fact was active and ReleaseOnBuffEnd returns true;
            // KeepStop has been called either way.
            if (wasFolded && RanQBoxOption.ReleaseOnBuffEnd())
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("บัพกล่อง ? หมดแล้ว - กลับมาเก็บกล่อง ? ตามปกติ (แตะไอคอนเพื่อล็อคใหม่)"));
            }
        }

        /// <summary>
        /// Layout: map, drop number, mid, sid, count, position floats at 20..28 and the owner's chaNum
        /// at 32. The owner's party at 36 needs 40 bytes and the grade at 40 needs 41; both read 0
        /// otherwise.
        /// </summary>
        private void HandleItemDrop(byte[] payload)
        {
            // 36 bytes reach the owner's chaNum. Example: a 40-byte payload also carries the party
            // id, and its grade reads 0.
            if (payload == null || payload.Length < 36)
            {
                return;
            }
            int mapId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            int dropNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
            int mid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
            int sid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(12));
            int count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16));
            var pos = new UnityEngine.Vector3(
                BitConverter.ToSingle(payload, 20),
                BitConverter.ToSingle(payload, 24),
                BitConverter.ToSingle(payload, 28));
            int ownerChaNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(32));
            int ownerPartyId = payload.Length >= 40 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(36)) : 0;
            byte grade = payload.Length >= 41 ? payload[40] : (byte)0;
            // Adding goes through Require, while HandleItemDropGone removes through Instance with
            // a null check, so a removal with no drop list present does nothing. The fifth
            // argument is passed as 0.
            RanGroundDrops.Require().Add(dropNum, mid, sid, count, 0, pos, ownerChaNum, ownerPartyId, grade);
        }
        /// A dropped item was taken or its time ran out. The drop number identifies it;
        /// the optional second int, the taker's chaNum, is passed on with it.
        private void HandleItemDropGone(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
            {
                return;
            }
            int dropNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            // Payloads of 4 to 7 bytes pass 0 as the taker.
            int takerChaNum = payload.Length >= 8 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)) : 0;
            RanGroundDrops.Instance?.Remove(dropNum, takerChaNum);
        }
        /// PLAYER_MONEY: the character's exact money on login, then a running balance after each pickup.
        private void HandlePlayerMoney(byte[] payload)
        {
            // 16 bytes hold the balance and the change; the optional third long, starting at 16,
            // needs 24.
            if (payload == null || payload.Length < 16)
            {
                return;
            }

            long now = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(0));
            long delta = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(8));
            // The amount that arrived, not the running balance. Shorter payloads carry none.
            long got = payload.Length >= 24 ? BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(16)) : 0;

            // The balance and the change go to the session whether or not a chat line follows.
            GameSession.SetMoney(now, delta);

            // "+1673 G", only while the pickup chat lines are switched on.
            if (got > 0 && RanGameOptions.ChatPickupLines)
            {
                // With a 16-byte payload got is 0, so no pickup line appears even when the option
                // is on.
                RanHudMobile.Instance?.AddChatLine(RanTextFormat.Boost(RanGameText.Get("PICKUP_MONEY"), got));
            }
        }

        /// The server's verdict on an item action - equipping, dropping, or opening,
        /// unlocking and wrapping a box.
        private void HandleItemActionFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
            {
                return;
            }
            int fb = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            // Listeners get every code before a message is chosen, including codes that the
            // default branch drops without a notice.
            ItemActionAnswered?.Invoke(fb);

            string message;
            switch (fb)
            {
                // Codes 0, 17, 20 and 29, and 12 when a reason is attached, also put the message
                // in chat. Codes 16 and 30 add their chat lines inside PrizeLines. Every message
                // is then shown as a notice at the end.
                case 0:
                    message = Tr.T("ใส่ไม่ได้ - ไม่ผ่านเงื่อนไขของไอเทม (อาชีพ/สถาบัน/เลเวล/ค่าสเตตัส)");
                    RanHudMobile.Instance?.AddChatLine(message);
                    break;
                case 1:
                    message = Tr.T("ใส่ในช่องนี้ไม่ได้");
                    break;
                case 2:
                    message = RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT");
                    break;
                case 3:
                    message = Tr.T("ไอเทมนี้ใส่ได้ชิ้นเดียว");
                    break;
                case 4:
                    message = Tr.T("ไอเทมนี้ทิ้งไม่ได้");
                    break;
                case 10:
                    message = Tr.T("เปิดกล่องแล้ว - ได้รับของด้านในทั้งหมด");
                    break;
                case 11:
                    message = Tr.T("ไม่พบกล่องในกระเป๋า");
                    break;
                case 12:
                    message = Tr.T("ไอเทมนี้ไม่ใช่กล่อง");
                    // With a reason attached: which of the box's conditions failed.
                    if (payload.Length >= 16)
                    {
                        // The reason block is 12 bytes at 4: the reason, then the minimum and
                        // maximum level. Reasons other than 1, 2 and 3 keep the base text but
                        // still go to chat.
                        int why = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
                        int minLevel = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
                        int maxLevel = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(12));
                        if (why == 2)
                        {
                            message = Tr.T("อาชีพของคุณเปิดกล่องนี้ไม่ได้");
                        }
                        else if (why == 3)
                        {
                            message = Tr.T("สถาบันของคุณเปิดกล่องนี้ไม่ได้");
                        }
                        else if (why == 1)
                        {
                            // The maximum message needs a positive maximum that the character's
                            // level exceeds; every other level failure uses the minimum. Example:
                            // min 30 and max 50 gives the maximum text with 50 at level 55 and the
                            // minimum text with 30 at level 20.
                            message = maxLevel > 0 && GameSession.Level > maxLevel
                                ? Tr.F("เลเวลเกินกำหนด - กล่องนี้เปิดได้ถึง Lv.{0}", maxLevel)
                                : Tr.F("เลเวลไม่ถึง - กล่องนี้ต้อง Lv.{0} ขึ้นไป", minLevel);
                        }
                        RanHudMobile.Instance?.AddChatLine(message);
                    }
                    break;
                case 13:
                    message = Tr.T("กล่องนี้ว่างเปล่า");
                    break;
                case 14:
                    message = Tr.T("ช่องกระเป๋าไม่พอ เคลียร์กระเป๋าก่อนเปิดกล่อง");
                    break;
                case 15:
                    message = Tr.T("ของในกล่องไม่ถูกต้อง");
                    break;
                case 16:
                    // Prizes start at 4; PrizeLines writes one chat line per prize and returns the
                    // notice text.
                    message = PrizeLines(payload, 4, Tr.T("เปิดกล่องสำเร็จ"));
                    break;
                case 17:
                    // The second int chooses between two texts only when it is exactly 1; a
                    // payload without it gets the second text.
                    message = payload.Length >= 8 && BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)) == 1
                        ? Tr.T("สินค้านี้ถูกถอนจากร้านแล้ว จึงเปิดไม่ได้ - กล่องยังอยู่ในกระเป๋า")
                        : Tr.T("กล่องนี้ว่างเปล่า");
                    RanHudMobile.Instance?.AddChatLine(message);
                    break;
                case 18:
                    message = Tr.T("ของรางวัลในกล่องไม่ถูกต้อง");
                    break;
                case 19:
                    message = Tr.T("ช่องกระเป๋าไม่พอ เคลียร์กระเป๋าก่อนเปิดกล่อง");
                    break;
                case 20:
                    message = Tr.T("เปิดกล่องพลาด - ไม่ได้รับของ");
                    RanHudMobile.Instance?.AddChatLine(message);
                    break;
                case 21:
                    message = Tr.T("เปิดกล่องแล้ว");
                    break;
                case 22:
                    message = Tr.T("เปิดกล่องไม่สำเร็จ");
                    break;
                case 23:
                    message = RanGameText.Get("EMREQ_BOXOPEN_FB_NOTINVEN");
                    break;
                case 24:
                    message = Tr.T("ปลดล็อกไม่สำเร็จ");
                    break;
                case 25:
                    message = Tr.T("ปลดล็อกกล่องแล้ว");
                    break;
                case 26:
                    message = Tr.T("กล่องนี้ปลดล็อกอยู่แล้ว");
                    break;
                case 27:
                    message = Tr.T("กุญแจนี้ใช้กับกล่องนี้ไม่ได้");
                    break;
                case 28:
                    message = Tr.T("กุญแจนี้ใช้ไม่ได้");
                    break;
                case 29:
                    message = payload.Length >= 8 && BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)) == 1
                        ? Tr.T("เปิดกล่องพลาด ไม่ได้รับของ - กล่องถูกใช้ไปแล้ว")
                        : Tr.T("เปิดกล่องไม่สำเร็จ");
                    RanHudMobile.Instance?.AddChatLine(message);
                    break;
                case 30:
                    message = PrizeLines(payload, 4, Tr.T("เปิดกล่องแล้ว"));
                    break;
                case 31:
                    message = RanGameText.Get("EMREQ_BOXOPEN_FB_NOTINVEN");
                    break;
                case 32:
                    message = Tr.T("กล่องยังล็อกอยู่ ต้องใช้กุญแจปลดล็อกก่อน");
                    break;
                case 33:
                    message = Tr.T("จำนวนกุญแจไม่พอ");
                    break;
                case 34:
                    message = RanGameText.Get("EMREQ_BOXWRAPPING_FB_OK");
                    break;
                case 35:
                    message = RanGameText.Get("EMREQ_BOXWRAPPING_FB_FAIL");
                    break;
                case 36:
                    message = RanGameText.Get("EMREQ_BOXWRAPPING_FB_NOTALLOWED");
                    break;
                case 37:
                    message = RanGameText.Get("EMREQ_BOXUNWRAPPING_FB_OK");
                    break;
                case 38:
                    message = RanGameText.Get("EMREQ_BOXUNWRAPPING_FB_FAIL");
                    break;
                default:
                    // Unlisted codes return without a notice; ItemActionAnswered has already been
                    // raised for them.
                    return;
            }
            // Every listed code reaches this notice, including those that were also written to
            // chat.
            RanHudMobile.Instance?.ShowNotice(message);
        }
        /// <summary>
        /// Static, so it fires for whichever WorldNet instance handled the verdict, with the raw
        /// feedback code.
        /// </summary>
        public static event Action<int> ItemActionAnswered;

        /// The names of what a box paid out, one chat line each, and what to show in the notice.
        private static string PrizeLines(byte[] payload, int at, string fallback)
        {
            // first holds the first prize line and more counts all prizes read.
            string first = null;
            int more = 0;
            // Prizes are 12-byte triples of mid, sid and count read until fewer than 12 bytes
            // remain; a partial tail is ignored.
            while (at + 12 <= payload.Length)
            {
                int main = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                int sub = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 4));
                int count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 8));
                at += 12;

                RanItemTable.Item item = RanItemTable.Get(main, sub);
                // An item missing from the table shows as mid/sid, and a count of 1 or less adds
                // no multiplier.
                string line = Tr.F("ได้รับ {0}", (item != null ? item.Name : string.Format("{0}/{1}", main, sub))) +
                    (count > 1 ? string.Format(" x{0}", count) : string.Empty);
                RanHudMobile.Instance?.AddChatLine(line);
                // Only the first line is kept for the notice; every line has already gone to chat.
                first ??= line;
                more++;
            }

            // With no complete triple, the fallback text goes to chat and is also returned for the
            // notice.
            if (first == null)
            {
                // No prize list in the payload: the generic line.
                RanHudMobile.Instance?.AddChatLine(fallback);
                return fallback;
            }
            // Example: three prizes give the first line followed by a count of 2 further items; a
            // single prize gives its line alone.
            return more <= 1 ? first : first + Tr.F(" และอีก {0} ชิ้น", more - 1);
        }

        // ------------------------------------------------------------------------
        // NPC shop (NPC_SHOP_STOCK / NPC_SHOP_FB)
        // ------------------------------------------------------------------------

        /// Fires when a NPC_SHOP_STOCK lands, with the dealer's Mid, the counter's name and
        /// its items.
        public event Action<int, string, List<NpcShopItem>> NpcShopStockReceived;

        /// Fires when an NPC_SHOP_FB arrives - the server's verdict on a purchase.
        public event Action<int> NpcShopRefused;

        /// <summary>
        /// Decodes a dealer's stock with a cursor and hands the list to NpcShopStockReceived.
        /// Example: nameLen 5 puts the count at 13 and the first entry at 17; each entry is 26
        /// bytes plus 12 per needed item.
        /// </summary>
        private void HandleNpcShopStock(byte[] payload)
        {
            if (payload == null || payload.Length < 12)
            {
                return;
            }

            // NPC_SHOP_STOCK layout:
            //   int npcMid;
            //   int nameLen; then that many bytes of the counter's name (UTF-8);
            //   int count, then per entry:
            //     int mid, sid, turnNum; long price;   // 20 bytes
            //     byte exType;                         //  1 byte
            //     int giveCount;                       //  4 bytes
            //     byte needCount;                      //  1 byte
            //     then needCount x (int mid, int sid, int count).
            int npcMid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            int nameLen = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4));
            // The name and the following count must both fit; a negative length or an overrun
            // drops the whole message without raising the event.
            if (nameLen < 0 || 8 + nameLen + 4 > payload.Length)
            {
                return;
            }
            // A zero-length name becomes an empty string instead of being decoded.
            string name = nameLen > 0 ? System.Text.Encoding.UTF8.GetString(payload, 8, nameLen) : string.Empty;
            int count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8 + nameLen));

            var items = new List<NpcShopItem>(count);
            int at = 12 + nameLen;
            // Each entry must have its 26 fixed bytes before it is read; the count is only an
            // upper bound.
            for (int i = 0; i < count && at + 20 + 1 + 4 + 1 <= payload.Length; i++)
            {
                // Grid places come from the entry's index, six to a row. Example: index 7 gives
                // PosX 1 and PosY 1.
                var entry = new NpcShopItem
                {
                    MainId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at)),
                    SubId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 4)),
                    TurnNum = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 8)),
                    Price = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(at + 12)),
                    PosX = i % 6,
                    PosY = i / 6,
                };
                at += 20;
                entry.ExType = payload[at];
                at += 1;                  // exchange type
                entry.GiveCount = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
                at += 4;                  // giveCount
                int need = payload[at];
                at += 1;                  // the recipe's length
                // A recipe that overruns the payload ends the loop, and that entry is not added.
                // Earlier entries are still delivered.
                if (at + need * 12 > payload.Length)
                {
                    break;
                }
                entry.Needs = new ExchangeNeed[need];
                for (int n = 0; n < need; n++)
                {
                    entry.Needs[n] = new ExchangeNeed
                    {
                        MainId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at)),
                        SubId = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 4)),
                        Count = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 8)),
                    };
                    at += 12;
                }
                // An entry is added only after its recipe is read, so every listed item has its
                // Needs array, empty when need is 0.
                items.Add(entry);
            }

            // The event fires even when no entry could be read, with an empty list.
            NpcShopStockReceived?.Invoke(npcMid, name, items);
        }
        /// <summary>
        /// Raises NpcShopRefused with the raw code and then shows a notice for codes 0 to 6.
        /// </summary>
        private void HandleNpcShopFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
            {
                return;
            }
            int emFb = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0));
            // The event is raised for every code, including those with no notice text.
            NpcShopRefused?.Invoke(emFb);
            string message = emFb switch
            {
                0 => Tr.T("ร้านนี้ไม่ได้เปิดขาย / ไม่พบพ่อค้า"),
                1 => Tr.T("อยู่ไกลจากพ่อค้าเกินไป"),
                2 => Tr.T("ร้านนี้ไม่มีของชิ้นนี้ขาย"),
                3 => Tr.T("เงินไม่พอ"),
                4 => RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT"),
                5 => Tr.T("ไอเทมนี้ขายไม่ได้"),
                6 => Tr.T("ไม่มีไอเทมนี้ในกระเป๋า"),
                _ => null,
            };
            // Codes outside 0 to 6 give null and no notice.
            if (message != null)
            {
                RanHudMobile.Instance?.ShowNotice(message);
            }
        }

        /// <summary>
        /// Applies the character's combat numbers. Ints run from 0 to 104, floats from 108 to 128,
        /// and the item-set block from 132 to 188, each part read only when the payload is long
        /// enough.
        /// </summary>
        private void HandlePlayerCombatStats(byte[] payload)
        {
            // 60 bytes are the fifteen ints that are always read.
            if (payload == null || payload.Length < 60)
            {
                return;
            }
            // Fifteen ints always, twelve more from 108 bytes on, the item-set block from
            // 192 bytes on, and optional floats after 108.
            if (payload.Length < 192)
            {
                // Without the item-set block its sets are unknown.
                GameSession.SetItemSet(false, 0, 0, 0, 0, 0, 0, null);
            }
            else
            {
                // The item-set block is a flag at 132, six ints from 136 to 156 and eight item
                // ints from 160 to 188; it ends at byte 192.
                int[] items = new int[8];
                for (int i = 0; i < 8; i++)
                {
                    items[i] = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(160 + i * 4));
                }
                // The set flag is true for any nonzero int.
                GameSession.SetItemSet(
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(132)) != 0,
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(136)),
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(140)),
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(144)),
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(148)),
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(152)),
                    BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(156)),
                    items);
            }

            // The twelve ints from 60 to 104 are read only from 108 bytes on, all together, and
            // each is 0 otherwise; a 100-byte payload sets all twelve to 0.
            GameSession.SetCombatStats(
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(12)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(16)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(20)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(24)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(28)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(32)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(36)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(40)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(44)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(48)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(52)),
                BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(56)),
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(60)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(64)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(68)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(72)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(76)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(80)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(84)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(88)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(92)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(96)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(100)) : 0,
                payload.Length >= 108 ? BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(104)) : 0);

            // The item move rate.
            if (payload.Length >= 112)
            {
                // Each float is guarded by the offset where it ends. The move rate and attack
                // speed are left as they were when absent, while the three later settings are
                // reset to 0.
                RanVehicleClient.SetItemMoveRate(BitConverter.ToSingle(payload, 108));
            }

            // The attack speed.
            if (payload.Length >= 116)
            {
                GameSession.SetAttackSpeed(BitConverter.ToSingle(payload, 112));
            }

            // Optional: a shorter payload reads 0.
            GameSession.SetRangePsyLong(payload.Length >= 120
                ? BitConverter.ToSingle(payload, 116) : 0f);

            // Skill attack range and skill range adjustment. Optional, same reason.
            GameSession.SetSkillRangeSums(
                payload.Length >= 124 ? BitConverter.ToSingle(payload, 120) : 0f,
                payload.Length >= 128 ? BitConverter.ToSingle(payload, 124) : 0f);

            // Skill global delay. Optional, same reason.
            GameSession.SetSkillGlobalDelay(payload.Length >= 132
                ? BitConverter.ToSingle(payload, 128) : 0f);
        }
        /// <summary>
        /// 13 bytes: a uint key, a state byte at 4 and two ints at 5 and 9, passed to the product
        /// window as they are.
        /// </summary>
        private void HandleProductCraftFb(byte[] payload)
        {
            if (payload == null || payload.Length < 13)
            {
                return;
            }

            RanProductWindow.PrintFb(new RanProductWindow.Fb
            {
                Key = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(0)),
                State = payload[4],
                Requested = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(5)),
                Made = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(9)),
            });
        }
        /// One character's record, for the character-information window it opens - see
        /// <see cref="RanReferCharWindow"/>.
        private void HandleReferCharInfo(byte[] payload)
        {
            // 8 bytes cover chaNum and the name length; everything after is read through the
            // cursor.
            if (payload == null || payload.Length < 8)
            {
                return;
            }

            int at = 0;
            int I() => BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at));
            int Step(int read) { at += 4; return read; }

            // Read strictly in order; the name's length decides where the rest starts.
            var info = new RanReferCharWindow.Info();
            // Reading order is fixed: chaNum, the name, nineteen ints, then the optional blocks.
            info.ChaNum = Step(I());

            int nameLen = Step(I());
            // A negative or overrunning name length drops the message, and no window opens.
            if (nameLen < 0 || at + nameLen > payload.Length)
            {
                return;
            }
            info.Name = System.Text.Encoding.UTF8.GetString(payload, at, nameLen);
            at += nameLen;

            info.Level = Step(I());
            info.ClassIndex = Step(I());
            info.School = Step(I());
            info.Sex = Step(I());
            info.Pow = Step(I());
            info.Str = Step(I());
            info.Spi = Step(I());
            info.Dex = Step(I());
            info.Int = Step(I());
            info.Sta = Step(I());
            info.MaxHp = Step(I());
            info.MaxMp = Step(I());
            info.MaxSp = Step(I());
            info.Defense = Step(I());
            info.PowMelee = Step(I());
            info.PowRange = Step(I());
            info.PowMagic = Step(I());

            // Four worn items.
            for (int i = 0; i < 4 && at + 4 + 4 + 1 <= payload.Length; i++)
            {
                // Each worn item is 9 bytes: mid, sid and a grade byte. The loop stops early on a
                // short tail and leaves the remaining Worn slots as they were set at construction.
                info.Worn[i] = new RanReferCharWindow.WornRef
                {
                    Mid = I(),
                    Sid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 4)),
                    Grade = payload[at + 8],
                };
                at += 9;
            }

            // Then the skills, a byte count and then a fixed triple at a time.
            if (at < payload.Length)
            {
                // The skill block starts with a one-byte count, so at most 255 skills; each is 9
                // bytes of mid, sid and rank.
                int skill = payload[at];
                at++;
                var ranks = new List<RanReferCharWindow.SkillRef>(skill);
                for (int i = 0; i < skill && at + 4 + 4 + 1 <= payload.Length; i++)
                {
                    ranks.Add(new RanReferCharWindow.SkillRef
                    {
                        Mid = I(),
                        Sid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 4)),
                        Rank = payload[at + 8],
                    });
                    at += 9;
                }
                info.Skills = ranks;
            }

            // Every worn slot, optional by length.
            bool knewAll = false;
            {
                if (at < payload.Length)
                {
                    // The full worn list starts with a one-byte count, and each slot is 10 bytes:
                    // slot, mid, sid and grade.
                    int worn = payload[at];
                    at++;
                    var wornAll = new List<RanReferCharWindow.WornSlotRef>(worn);
                    for (int i = 0; i < worn && at + 1 + 4 + 4 + 1 <= payload.Length; i++)
                    {
                        wornAll.Add(new RanReferCharWindow.WornSlotRef
                        {
                            Slot = payload[at],
                            Mid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 1)),
                            Sid = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at + 5)),
                            Grade = payload[at + 9],
                        });
                        at += 10;
                    }
                    info.WornAll = wornAll;
                    // The list counts as complete only if every announced slot was read; otherwise
                    // the cursor is not known to sit at the detail tail.
                    knewAll = wornAll.Count == worn;
                }
                // The detail tail is optional; one that cannot be read is dropped and the
                // window still opens.
                if (knewAll && at < payload.Length)
                {
                    // The detail tail is parsed only after a complete worn list, because only then
                    // does the cursor point to where the tail begins.
                    try
                    {
                        info.Details = RanReferCharWindow.ParseDetailTail(payload, at);
                        // The hidden flag is bit 0 of the trailer and is set only when details
                        // were parsed.
                        info.DetailHidden = info.Details != null && (RanReferCharWindow.DetailTrailer(payload, at) & 1) != 0;
                    }
                    catch (Exception ex)
                    {
                        // A tail that throws clears the details, so the window opens with the
                        // fixed part alone.
                        info.Details = null;
                        Debug.LogWarning("[refer] detail tail ignored: " + ex.Message);
                    }
                }
                // The window opens whether or not the optional blocks were present.
                RanReferCharWindow.ShowInfo(info);
            }
        }
        /// <summary>
        /// 13 bytes: two ints, then five single bytes at 8 to 12, passed to the grind window
        /// without further checks.
        /// </summary>
        private void HandleGrindItemFb(byte[] payload)
        {
            if (payload == null || payload.Length < 13)
            {
                return;
            }

            RanGrindWindow.PrintFb(new RanGrindWindow.Fb
            {
                Condition = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(0)),
                Result = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(4)),
                EmFb = payload[8],
                Reset = payload[9],
                Terminate = payload[10],
                GradePrev = payload[11],
                GradeCurrent = payload[12],
            });
        }
    }
}
