/*
 * Routes each incoming server message, by its type, to a handler in this class or to a static
 * feature module, and builds or refreshes mob views from spawn bursts. HandlePacket handles a few
 * types directly, then offers the rest to a chain of modules whose Handle returns true when it
 * takes the message; anything left unclaimed reaches an inner switch. A spawn burst refreshes mobs
 * already in the mobs dictionary at once and queues new ones in pendingSpawns. DrainPendingSpawns
 * then builds the queued mobs a few at a time through SpawnOrUpdate, applying any move held for
 * them in pendingMoves. CancelPendingSpawn blanks queued entries, so the drain skips them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Takes the raw type and payload of one message; the handlers read the payload from fixed
        /// byte offsets with BitConverter, so the layout is agreed per message type.
        /// </summary>
        private void HandlePacket(uint msgType, byte[] payload)
        {
            // The outer cases are handled before any module sees the message, so no module can
            // take these types.
            switch (msgType)
            {
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_PLAYER_MOVE_BRD:
                    HandlePlayerMoveBrd(payload);
                    break;
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_PLAYER_HP_MP_SP_UPDATE:
                    HandlePlayerVitals(payload);
                    break;
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_MOB_DAMAGED:
                    HandleMobDamage(payload);
                    break;
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_ATTACK_DMG:
                    HandleAttackDamage(payload);
                    break;
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_PLAYER_ATTACK_BRD:
                    HandlePlayerAttackBrd(payload);
                    break;
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_SKILL_START_BRD:
                    HandleSkillStart(payload);
                    break;
                case (uint)RanUnityClient.Network.NetMsgType.NET_MSG_SERVER_MOVEBURST:
                    HandleMoveBurst(payload);
                    break;
                default:
                    // Kill history is handled here but does not end the dispatch, so the same
                    // message is still offered to every module below.
                    if (msgType == (uint)NetMsgType.NET_MSG_PK_KILL_HISTORY) HandlePkKillHistory(payload);
                    // Each module reports whether it took the message, and the first one to return
                    // true ends the dispatch. Order therefore decides ownership: a type that two
                    // modules both claim only ever reaches the earlier one.
                    if (RanPvpClient.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanOddEvenWindow.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanGambleWindow.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanEventWindow.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanEventBadge.Handle(msgType, payload)) break;
                    if (RanSkillTable.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanRouletteStatusWindow.Handle(msgType, payload)) break;
                    // The three war windows are joined with ||, so once one of them returns true
                    // the later ones are not called.
                    if (RanUnityClient.UI.Hud.RanWarResultWindow.Handle(msgType, payload)
                        || RanUnityClient.UI.Hud.RanWarLuckyWindow.Handle(msgType, payload)
                        || RanUnityClient.UI.Hud.RanWarLuckyBanner.Handle(msgType, payload)) break;
                    if (RanCtfWarClient.Handle(msgType, payload)) break;
                    if (RanXWarClient.Handle(msgType, payload)) break;
                    if (RanBuffBoxClient.Handle(msgType, payload)) break;
                    if (RanLastSurvivorClient.Handle(msgType, payload)) break;
                    if (RanCpState.Handle(msgType, payload)) break;
                    if (RanOuterState.Handle(msgType, payload)) break;
                    if (RanPartyClient.Handle(msgType, payload)) break;
                    if (RanWebBoxCatalog.Handle(msgType, payload)) break;
                    if (RanStorageClient.Handle(msgType, payload)) break;
                    if (RanTradeClient.Handle(msgType, payload)) break;
                    if (RanClubClient.Handle(msgType, payload)) break;
                    if (RanFriendClient.Handle(msgType, payload)) break;
                    if (RanPlayerReportClient.Handle(msgType, payload)) break;
                    if (RanVipRoom.Handle(msgType, payload)) break;
                    if (RanDailyLoginClient.Handle(msgType, payload)) break;
                    if (RanVoiceClient.Handle(msgType, payload)) break;
                    if (RanSettingsCloud.Handle(msgType, payload)) break;
                    if (RanPotionShopClient.Handle(msgType, payload)) break;
                    if (RanGroupChatClient.Handle(msgType, payload)) break;
                    if (RanCountryClient.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanBossInfoWindow.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanDungeonHubWindow.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanRankingWindow.Handle(msgType, payload)) break;
                    if (RanActivityClient.Handle(msgType, payload)) break;
                    if (RanPveClient.Handle(msgType, payload)) break;
                    if (RanCtfClient.Handle(msgType, payload)) break;
                    if (RanCtiClient.Handle(msgType, payload)) break;
                    if (RanClubWarClient.Handle(msgType, payload)) break;
                    // These direct type checks sit inside the chain, so only the modules above
                    // them get an earlier look at those message types.
                    if (msgType == (uint)RanUnityClient.Network.NetMsgType.NET_MSG_SKILL_SPAWN_PROTECT_BRD) { HandleSpawnProtect(payload); break; }
                    if (RanUnityClient.UI.Hud.RanMoneyExchangeWindow.Handle(msgType, payload)) break;
                    if (RanCdmClient.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanRemodelWindow.Handle(msgType, payload)) break;
                    if (RanClubBattleClient.Handle(msgType, payload)) break;
                    if (RanVehicleClient.Handle(msgType, payload)) break;
                    if (RanTransportClient.Handle(msgType, payload)) break;
                    if (RanPetClient.Handle(msgType, payload)) break;
                    if (RanUnityClient.UI.Hud.RanSummonPlaceholder.Handle(msgType, payload)) break;
                    if (RanMarketClient.Handle(msgType, payload)) break;
                    if (RanPostClient.Handle(msgType, payload)) break;
                    if (msgType == (uint)NetMsgType.NET_MSG_GESTURE_BRD) { HandleGestureBrd(payload); break; }
                    if (RanQuestState.Handle(msgType, payload)) break;
                    if (msgType == (uint)NetMsgType.NET_MSG_ACTION_STATE_BRD) { HandleActionBrd(payload); break; }
                    if (msgType == (uint)NetMsgType.NET_MSG_REQ_INVEN_PUTON_CHANGE_BRD) { HandlePutOnTurnUpdate(payload); break; }
                    // The cast only reaches the inner switch after every module has declined the
                    // message; a value with no matching case falls out of the switch and is
                    // dropped without any log.
                    var parsed = (NetMsgType)msgType;
                    switch (parsed)
                    {
                        case NetMsgType.NET_MSG_CROW_ATTACK:
                            HandleMobAttack(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_SKILL_BRD:
                            HandleMobSkill(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_UPDATE_STATE:
                            HandleCrowUpdateState(payload);
                            break;
                        case NetMsgType.NET_MSG_STATE_BLOW_BRD:
                            HandleStateBlow(payload);
                            break;
                        case NetMsgType.NET_MSG_GM_MOB_GEN:
                            HandleSpawnBurst(payload);
                            break;
                        case NetMsgType.NET_MSG_GM_MOB_DEL:
                            HandleMobDeath(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_NAMES:
                            HandleCrowNames(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_EXP:
                            HandlePlayerExp(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_SPAWN:
                            HandlePlayerSpawn(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_DESPAWN:
                            HandlePlayerDespawn(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_STATS_UPDATE:
                            HandlePlayerStatsUpdate(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_SKILLS:
                            HandlePlayerSkills(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_ITEMS:
                            HandlePlayerItems(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_APPEARANCE:
                            HandlePlayerAppearance(payload);
                            break;
                        case NetMsgType.NET_MSG_ITEM_DROP:
                            HandleItemDrop(payload);
                            break;
                        case NetMsgType.NET_MSG_ITEM_DROP_GONE:
                            HandleItemDropGone(payload);
                            break;
                        case NetMsgType.NET_MSG_PICKUP_ITEM_ACK:
                            HandlePickupItemAck(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_MONEY:
                            HandlePlayerMoney(payload);
                            break;
                        case NetMsgType.NET_MSG_GRIND_ITEM_FB:
                            HandleGrindItemFb(payload);
                            break;
                        case NetMsgType.NET_MSG_ITEM_ACTION_FB:
                            HandleItemActionFb(payload);
                            break;
                        case NetMsgType.NET_MSG_NPC_SHOP_STOCK:
                            HandleNpcShopStock(payload);
                            break;
                        case NetMsgType.NET_MSG_NPC_SHOP_FB:
                            HandleNpcShopFb(payload);
                            break;
                        case NetMsgType.NET_MSG_PLAYER_COMBAT_STATS:
                            HandlePlayerCombatStats(payload);
                            break;
                        case NetMsgType.NET_MSG_QITEM_FACT_BRD:
                            HandleQItemFactBrd(payload);
                            break;
                        case NetMsgType.NET_MSG_QITEM_FACT_END:
                            HandleQItemFactEnd(payload);
                            break;
                        case NetMsgType.NET_MSG_STAT_PREVIEW_FB:
                            HandleStatPreviewFb(payload);
                            break;
                        case NetMsgType.NET_MSG_OPTION_STATS:
                            HandleOptionStats(payload);
                            break;
                        case NetMsgType.NET_MSG_SKILL_UP_FB:
                            HandleSkillUpFb(payload);
                            break;
                        case NetMsgType.NET_MSG_INVEN_LINE_INFO:
                            HandleInvenLineInfo(payload);
                            break;
                        case NetMsgType.NET_MSG_INVEN_LINE_FB:
                            HandleInvenLineFb(payload);
                            break;
                        case NetMsgType.NET_MSG_INVEN_MOVE_FB:
                            HandleInvenMoveFb(payload);
                            break;
                        case NetMsgType.NET_MSG_REBUY_LIST:
                            HandleRebuyList(payload);
                            break;
                        case NetMsgType.NET_MSG_REBUY_FB:
                            HandleRebuyFb(payload);
                            break;
                        case NetMsgType.NET_MSG_EXCHANGE_FB:
                            HandleExchangeFb(payload);
                            break;
                        case NetMsgType.NET_MSG_RESET_SKILL_STATS_FB:
                            HandleResetSkillStatsFb(payload);
                            break;
                        case NetMsgType.NET_MSG_LOOK_CHANGE_FB:
                            HandleLookChangeFb(payload);
                            break;
                        case NetMsgType.NET_MSG_RENAME_FB:
                            HandleRenameFb(payload);
                            break;
                        case NetMsgType.NET_MSG_GENDER_CHANGE_FB:
                            HandleGenderChangeFb(payload);
                            break;
                        case NetMsgType.NET_MSG_SCHOOL_CHANGE_FB:
                            HandleSchoolChangeFb(payload);
                            break;
                        case NetMsgType.NET_MSG_FIRECRACKER_BRD:
                            HandleFireCrackerBrd(payload);
                            break;
                        case NetMsgType.NET_MSG_GARBAGE_FB:
                            HandleGarbageFb(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_PUSHPULL:
                            HandleCrowPushPull(payload);
                            break;
                        case NetMsgType.NET_MSG_SUMMON_GATE:
                            HandleSummonGate(payload);
                            break;
                        case NetMsgType.NET_MSG_SKILL_HEAL_BRD:
                            HandleSkillHealBrd(payload);
                            break;
                        case NetMsgType.NET_MSG_BOSS_DAMAGE_RANK:
                            HandleBossDamageRank(payload);
                            break;
                        case NetMsgType.NET_MSG_ITEM_SOURCE_FB:
                            HandleItemSourceFb(payload);
                            break;
                        case NetMsgType.NET_MSG_CHAR_LOOK_FB:
                            HandleCharLookFb(payload);
                            break;
                        case NetMsgType.NET_MSG_WARN_MODAL:
                            HandleWarnModal(payload);
                            break;
                        case NetMsgType.NET_MSG_CLIENT_GUARD:
                            // Layout: the byte at 0 is not read, an Int32 length sits at 1, and
                            // UTF-8 text starts at 5. Payloads shorter than 5 bytes are ignored.
                            if (payload.Length >= 5)
                            {
                                // The declared length is clamped to the bytes actually present.
                                // For example, a 12-byte payload that declares 100 reads 7 bytes
                                // (12 - 5), and a negative length reads 0.
                                int gl = Math.Max(0, Math.Min(BitConverter.ToInt32(payload, 1), payload.Length - 5));
                                RanClientGuard.ServerOrdered(System.Text.Encoding.UTF8.GetString(payload, 5, gl));
                            }
                            break;
                        case NetMsgType.NET_MSG_PLAYER_PUSHPULL:
                            HandlePlayerPushPull(payload);
                            break;
                        case NetMsgType.NET_MSG_SKILL_DELAY_INC:
                            // Layout: a float at 0, then Int32 values at 4 and 8. A null payload,
                            // or one shorter than 12 bytes, is ignored.
                            if (payload != null && payload.Length >= 12)
                                RanSkillCooldowns.ScaleRunning(BitConverter.ToSingle(payload, 0),
                                    BitConverter.ToInt32(payload, 4), BitConverter.ToInt32(payload, 8));
                            break;
                        case NetMsgType.NET_MSG_CURE_STATE_BLOW_BRD:
                            HandleCureStateBlow(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_STATE_BLOW_BRD:
                            HandleCrowStateBlow(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_CURE_STATE_BLOW_BRD:
                            HandleCrowCureStateBlow(payload);
                            break;
                        case NetMsgType.NET_MSG_SKILL_DELAY_ACTION:
                            HandleSkillDelayAction(payload);
                            break;
                        case NetMsgType.NET_MSG_FASHION_STATE:
                            HandleFashionState(payload);
                            break;
                        case NetMsgType.NET_MSG_PUTON_CHANGE:
                            HandlePutOnChange(payload);
                            break;
                        case NetMsgType.NET_MSG_PRODUCT_CRAFT_FB:
                            HandleProductCraftFb(payload);
                            break;
                        case NetMsgType.NET_MSG_REFER_CHAR_INFO:
                            HandleReferCharInfo(payload);
                            break;
                        case NetMsgType.NET_MSG_REFER_CHAR_FB:
                            RanUnityClient.UI.Hud.RanInspectPrivacy.HandleReferCharFb(payload);
                            break;
                        case NetMsgType.NET_MSG_CROW_LEVELS:
                            HandleCrowLevels(payload);
                            break;
                        case NetMsgType.NET_MSG_SHOP_NPC_LIST:
                            RanShopNpcTable.Read(payload);
                            break;
                        case NetMsgType.NET_MSG_SKILL_CANCEL_BRD:
                            HandleSkillCancelBrd(payload);
                            break;
                        case NetMsgType.NET_MSG_AUTO_SELL_FB:
                            HandleAutoSellFb(payload);
                            break;
                        case NetMsgType.NET_MSG_CLASS_CHANGE_FB:
                            HandleClassChangeFb(payload);
                            break;
                    }
                    // Ends the default branch after the inner switch, whether or not a case
                    // matched.
                    break;
            }
        }

        /// <summary>
        /// The payload is an Int32 record count followed by records of MobRecordSize bytes each.
        /// Each record holds eleven 4-byte fields at offsets 0 to 40, so a record spans at least 44
        /// bytes. SpawnsHeard is set before the records are parsed, so even a burst with a count of
        /// zero marks spawns as heard.
        /// </summary>
        private void HandleSpawnBurst(byte[] payload)
        {
            if (payload.Length < 4) return;
            SpawnsHeard = true;

            // Records are read at 4 + i * MobRecordSize, so the count alone decides how far the
            // loop reads.
            int count = BitConverter.ToInt32(payload, 0);
            // For example, if MobRecordSize were 44, a count of 3 would need 4 + 3 * 44 = 136
            // bytes.
            int expected = 4 + count * MobRecordSize;
            if (payload.Length < expected)
            {
                Debug.LogWarning($"[WorldNet] GM_MOB_GEN truncated: count={count} " +
                    $"payload={payload.Length} expected={expected}");
                // On truncation, only whole records are kept. In the same example, a 120-byte
                // payload gives (120 - 4) / 44 = 2 records, and the partial third record is
                // dropped.
                count = (payload.Length - 4) / MobRecordSize;
            }

            // A negative count never passes the length check above and runs the loop zero times.
            for (int i = 0; i < count; i++)
            {
                int off = 4 + i * MobRecordSize;
                int gaeaId = BitConverter.ToInt32(payload, off);
                int crowId = BitConverter.ToInt32(payload, off + 4);
                int level  = BitConverter.ToInt32(payload, off + 8);
                float mx = BitConverter.ToSingle(payload, off + 12);
                float my = BitConverter.ToSingle(payload, off + 16);
                float mz = BitConverter.ToSingle(payload, off + 20);
                float dir = BitConverter.ToSingle(payload, off + 24);
                int hp    = BitConverter.ToInt32(payload, off + 28);
                int maxHp = BitConverter.ToInt32(payload, off + 32);
                float scale = BitConverter.ToSingle(payload, off + 36);
                int flags = BitConverter.ToInt32(payload, off + 40);

                // A mob already on the map is refreshed at once; a new one is
                // queued and built a few per frame by DrainPendingSpawns.
                if (mobs.ContainsKey(gaeaId))
                    SpawnOrUpdate(gaeaId, crowId, level, new Vector3(mx, my, mz), dir, hp, maxHp, scale, flags);
                else
                    pendingSpawns.Add(new PendingSpawn(gaeaId, crowId, level,
                        new Vector3(mx, my, mz), dir, hp, maxHp, scale, flags));
            }

        }

        /// <summary>
        /// Builds queued spawns, a bounded number per frame, so a large spawn
        /// burst does not stall a single frame.
        /// </summary>
        private void DrainPendingSpawns()
        {
            // New mobs are built at most four per call; cancelled entries do not count against
            // this budget.
            const int budget = 4;   // mobs built per frame
            int built = 0;
            // pendingSpawnHead is a read cursor into pendingSpawns. Entries are not removed one at
            // a time, so CancelPendingSpawn can still find queued entries by index while the drain
            // is partway through the list.
            while (built < budget && pendingSpawnHead < pendingSpawns.Count)
            {
                PendingSpawn p = pendingSpawns[pendingSpawnHead++];
                // A default PendingSpawn has GaeaId 0, which CancelPendingSpawn writes in place of
                // a cancelled entry. The continue skips built++, so a skipped entry does not use
                // up the budget.
                if (p.GaeaId == 0) continue;   // cancelled before its turn
                SpawnOrUpdate(p.GaeaId, p.CrowId, p.Level, p.Pos, p.RotY,
                    p.Hp, p.MaxHp, p.Scale, p.Flags);

                // A move that arrived before the spawn is applied now, so a
                // mob that was already running resumes its run.
                PendingMove mv;
                // The held move is removed whether or not it is applied, so each stored move is
                // used at most once.
                if (pendingMoves.TryGetValue(p.GaeaId, out mv))
                {
                    pendingMoves.Remove(p.GaeaId);
                    MobView m;
                    // A speed of 0.01 or less counts as standing still, and the mob keeps its
                    // spawn position. The move is also skipped if the mob did not end up in mobs
                    // or has no Root.
                    if (mv.Speed > 0.01f && mobs.TryGetValue(p.GaeaId, out m) && m.Root != null)
                    {
                        // Start from where the move last reported the crow,
                        // not from its spawn point.
                        Vector3 rp = m.Root.transform.position;
                        // Only x and z come from the move. y stays at the height SpawnOrUpdate
                        // chose, which may be the sampled ground.
                        rp.x = mv.CurX; rp.z = mv.CurZ;
                        m.Root.transform.position = rp;
                        // Dest takes the same y, so the mob moves across the ground without
                        // climbing or sinking toward the destination.
                        m.Dest = new Vector3(mv.DestX, rp.y, mv.DestZ);
                        m.MoveSpeed = mv.Speed;
                        SetLocomotion(m);
                    }
                }
                built++;
            }
            // Once the cursor has passed the last entry, the list is cleared and the cursor reset.
            // Until then, the already-built entries stay in the list and keep the indices of the
            // queued ones stable.
            if (pendingSpawnHead >= pendingSpawns.Count && pendingSpawns.Count > 0)
            {
                pendingSpawns.Clear();
                pendingSpawnHead = 0;
            }
        }

        /// <summary>
        /// Drops a queued spawn that died before its turn. Blanking the entry
        /// keeps the indices behind it stable while the loop is mid-walk.
        /// </summary>
        private void CancelPendingSpawn(int gaeaId)
        {
            // Only the entries not yet built, from the cursor onward, are scanned. Every match is
            // blanked, so a gaeaId queued twice is cancelled in both places.
            for (int i = pendingSpawnHead; i < pendingSpawns.Count; i++)
                if (pendingSpawns[i].GaeaId == gaeaId)
                    pendingSpawns[i] = new PendingSpawn();
            // It died before its turn, so its queued move is moot too.
            pendingMoves.Remove(gaeaId);
        }

        /// <summary>
        /// An existing mob is refreshed in place; otherwise a new view is built, ground-snapped and
        /// registered. The refresh path changes health, position and movement only: crowId, level,
        /// scale, rotY and flags are not applied to a mob that is already known.
        /// </summary>
        private void SpawnOrUpdate(int gaeaId, int crowId, int level,
                                   Vector3 pos, float rotY, int hp, int maxHp, float scale,
                                   int flags = 0)
        {
            MobView existing;
            if (mobs.TryGetValue(gaeaId, out existing))
            {
                // A refresh places the mob at the server position as-is, without a ground sample,
                // and stops it: Dest equals the position and MoveSpeed is 0.
                existing.Hp = hp;
                existing.MaxHp = maxHp;
                existing.Root.transform.position = pos;
                existing.Dest = pos;
                existing.MoveSpeed = 0f;
                existing.GroundY = pos.y;
                // Clearing Dead and reactivating Root turns a mob that was hidden as a corpse into
                // a living one again.
                existing.Dead = false;
                SetLocomotion(existing);
                existing.Root.SetActive(true);
                // A corpse is left on its last pose; restart the locomotion
                // state so the respawned mob animates again.
                if (existing.Anim != null && existing.Anim.runtimeAnimatorController != null)
                    existing.Anim.Play("Locomotion", 0, 0f);
                UpdateBar(existing);
                // A mob still waiting for its model lets the pending model
                // swap run again.
                if (existing.AwaitingModel != null) modelSwapDirty = true;
                return;
            }

            // From here on, the mob is not yet in mobs; it is registered only at the end, after it
            // is fully set up.
            bool isNpc = CheckIsNpc(crowId, flags);
            // MaxHp falls back to hp when the server sends zero or less; for example, hp 500 with
            // maxHp 0 gives 500. Scale is clamped to 0.5–3 before it sizes the body, so a scale of
            // 5 gives a BodyHeight of 3 * unitScale. Flag 0x02 marks an ally and 0x04 hides the
            // name.
            MobView view = new MobView
            {
                GaeaId = gaeaId,
                CrowId = crowId,
                Hp = hp,
                MaxHp = maxHp > 0 ? maxHp : hp,
                Level = level,
                BodyHeight = unitScale * Mathf.Clamp(scale, 0.5f, 3f),
                IsNpc = isNpc,
                IsAlly = (flags & 0x02) != 0,
                HideName = (flags & 0x04) != 0,
            };
            // The view is handed to BuildMobVisual. The steps below read NameLabel, NameBackdrop,
            // BarRoot and Anim from it, and check each one for null.
            view.Root = BuildMobVisual(gaeaId, crowId, level, pos, rotY, scale, view);

            // Flag 0x08 plays the crow's birth effect once at spawn. It is held
            // back for 5 s after the scene was built so the initial spawn
            // burst does not stack effects.
            bool inSpawnSweep = Time.realtimeSinceStartup - WorldSceneBuilder.LastBuiltRealtime < 5f;
            // For example, if the scene was built at real time 100 s, a flagged spawn at 103 s
            // shows no effect, while one at 106 s plays it. Real time is used, so a paused or
            // scaled game clock does not stretch this window.
            if ((flags & 0x08) != 0 && view.Root != null && !inSpawnSweep)
            {
                // A crow's own birth effect takes precedence; the shared effect is looked up only
                // when the crow has none.
                string birthPath = RanCrowEffects.BirthOf(crowId);
                if (string.IsNullOrEmpty(birthPath))
                {
                    // Crows without their own birth effect use the shared one.
                    birthPath = RanCharEffects.EgpFor("strMOB_GEM_EFFECT");
                }
                var skillFx = World.RanSkillEffects.Instance;
                // No effect plays if the effect system has no instance yet, or if neither lookup
                // found a path.
                if (skillFx != null && !string.IsNullOrEmpty(birthPath))
                    skillFx.SpawnOneShot(birthPath, pos, null);
            }

            // A hidden-name mob shows neither its name nor its health bar.
            if (view.HideName)
            {
                // The hidden state is applied once, here at build time. The refresh path above
                // does not reapply it.
                if (view.NameLabel != null) view.NameLabel.text = string.Empty;
                if (view.NameBackdrop != null) view.NameBackdrop.gameObject.SetActive(false);
                if (view.BarRoot != null) view.BarRoot.SetActive(false);
            }

            view.Dest = pos;
            view.MoveSpeed = 0f;
            // Start from the server's height, then snap to the sampled ground
            // when there is one.
            view.GroundY = pos.y;
            // The first ground probe is staggered by a random part of the interval, so mobs from
            // one burst do not all probe on the same frame.
            view.NextGroundProbe = Time.time + UnityEngine.Random.value * GroundProbeInterval;
            // When ground is found, the position, Dest and GroundY all take the sampled height.
            // Without this, the mob would float or sink at the server's height, or walk back
            // toward it.
            if (TrySampleGround(pos, view.BodyHeight, out float groundY))
            {
                view.GroundY = groundY;
                view.Dest = new Vector3(pos.x, groundY, pos.z);
                view.Root.transform.position = view.Dest;
                // groundProbeLogs is shared by both branches, so only the first five new crows,
                // hit or miss, write these diagnostics.
                if (groundProbeLogs < 5)
                {
                    groundProbeLogs++;
                    // Lists every ground surface on the vertical through the crow.
                    RaycastHit[] hits = Physics.RaycastAll(
                        new Vector3(pos.x, MapCeiling, pos.z), Vector3.down,
                        MapCeiling - MapFloor, 256,
                        QueryTriggerInteraction.Ignore);
                    // The raycast above casts from MapCeiling down to MapFloor on layer mask 256,
                    // which is layer 8. That is the same layer the warning below names. Each
                    // surface it hits on that vertical is listed with its height to one decimal
                    // place.
                    var listed = new System.Collections.Generic.List<string>();
                    foreach (RaycastHit h in hits) listed.Add(h.point.y.ToString("F1"));
                    Debug.Log($"[WorldNet] crow {crowId} at ({pos.x:F0},{pos.z:F0}): " +
                        $"schedule y={pos.y:F1} -> floor {groundY:F1}. " +
                        $"{hits.Length} surface(s) above/below: {string.Join(", ", listed)}");
                }
            }
            else if (groundProbeLogs < 5)
            {
                // On a miss, the mob keeps the server's height as both its position and its
                // GroundY.
                groundProbeLogs++;
                Debug.LogWarning($"[WorldNet] crow {crowId} at ({pos.x:F0},{pos.z:F0}): no surface " +
                    $"anywhere on the vertical between y {MapFloor} and {MapCeiling} on " +
                    $"ground layer {8}; keeping the scheduled height.");
            }
            // Locomotion is set only after Dest and MoveSpeed are final, so the new mob starts in
            // its idle state.
            SetLocomotion(view);

            // Logs the loaded clip list once per session, for the first mob
            // that has an animator.
            if (!footprintLogged && view.Anim != null)
            {
                // The flag is set before the coroutine starts, so at most one footprint log runs
                // per session.
                footprintLogged = true;
                StartCoroutine(LogFootprint(view, crowId));
            }

            // Registering the view here means a later burst with the same gaeaId takes the refresh
            // path instead of queuing a second build.
            mobs[gaeaId] = view;
            UpdateBar(view);
            if (view.IsNpc)
                ApplyQuestMarker(view, RanQuestState.MarkerOf(crowId));
            ApplyPillarBadge(view);
        }

        // Index 0..2 of the three war pillars (host 51, numbers 29-31),
        // else -1.
        private static int PillarIndexOf(int crowId)
        {
            // The low 16 bits hold the host and the bits above them the number. For example,
            // crowId (30 << 16) | 51 = 1966131 gives host 51 and number 30, which is index 1. A
            // crowId with any other host, or a number outside 29–31, returns -1.
            int host = crowId & 0xFFFF;
            int num = crowId >> 16;
            if (host != 51) return -1;
            if (num >= 29 && num <= 31) return num - 29;
            return -1;
        }

        /// <summary>
        /// Reapplies the badge to every registered mob that is one of the three pillars and leaves
        /// all other mobs untouched. Mobs still waiting in pendingSpawns are not covered until they
        /// are built.
        /// </summary>
        private void RefreshPillarBadges()
        {
            foreach (MobView m in mobs.Values)
                if (PillarIndexOf(m.CrowId) >= 0) ApplyPillarBadge(m);
        }
    }
}
