/*
 * Decodes server payloads for inventory feedback, buyback, auto-sell, coin exchange, item
 * destruction, player progress and stats, crow names and levels, mob attacks and mob skills, and
 * boss damage rankings. It pushes the results into GameSession, HUD notices, animators, sounds,
 * effects or events for other listeners. Each handler first checks a minimum payload length and
 * returns without effect on a short buffer, then reads fixed offsets with BitConverter; several
 * read optional trailing fields only while enough bytes remain. The vital-pop helpers diff
 * incoming HP/MP/SP against GameSession's stored values, so they must run before
 * GameSession.UpdateProgress overwrites them, and they keep per-lane carries and next-pop times in
 * instance fields between packets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using RanUnityClient.Assets;
using RanUnityClient.Character;
using RanUnityClient.Equipment;
using RanUnityClient.Nav;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>Apply EMINVENLINE_INFO, the inventory's line counts.</summary>
        private void HandleInvenLineInfo(byte[] payload)
        {
            // Needs 10 bytes: three 16-bit counts at offsets 0, 2 and 4, then a 32-bit usable cell
            // count at 6. A shorter payload leaves the session's inventory lines unchanged.
            if (payload == null || payload.Length < 10) return;
            int cardLines = BitConverter.ToUInt16(payload, 0);
            int basicLines = BitConverter.ToUInt16(payload, 2);
            int maxLines = BitConverter.ToUInt16(payload, 4);
            int usableCells = BitConverter.ToInt32(payload, 6);
            GameSession.SetInvenLine(cardLines, basicLines, maxLines, usableCells);
            Debug.Log($"[items] inven lines: {cardLines} card line(s) on {basicLines} default (max {maxLines}) -> {usableCells} usable cells.");
        }

        /// <summary>Inventory-expansion card result: 1 = card line added, 2 = no such card,
        /// 3 = backpack already at its maximum size.</summary>
        private void HandleInvenLineFb(byte[] payload)
        {
            if (payload == null || payload.Length < 6) return;
            int code = BitConverter.ToInt32(payload, 0);
            int lineCount = BitConverter.ToUInt16(payload, 4);
            // Codes outside 1-3, including 0, show the generic failure text; for example, code 7
            // shows EMREQ_INVENLINE_FB_FAIL.
            string key = code == 1 ? "EMREQ_INVENLINE_FB_OK"
                       : code == 2 ? "EMREQ_INVENLINE_FB_NOITEM"
                       : code == 3 ? "EMREQ_INVENLINE_FB_MAXLINE"
                       : "EMREQ_INVENLINE_FB_FAIL";
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(RanGameText.Get(key));
            // Listeners get the raw code and line count for every result, including failures.
            InvenLineFbReceived?.Invoke(code, lineCount);
        }

        /// <summary>
        /// Reads a 32-bit move or split result. Result 0 shows no notice, results 3 to 6 each have
        /// their own text, and any other non-zero code gets a generic failure text.
        /// </summary>
        private void HandleInvenMoveFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            string notice = result switch
            {
                0 => null,
                3 => RanGameText.Get("INVENTORY_INVALID_SLOT"),
                4 => Tr.T("ไอเทมนี้แยกไม่ได้"),
                5 => RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT"),
                6 => Tr.T("จำนวนที่แยกไม่ถูกต้อง"),
                _ => Tr.T("ย้ายไอเทมไม่สำเร็จ"),
            };
            // Only non-zero results produce a notice, but the event fires for every result,
            // including success.
            if (notice != null) RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(notice);
            InvenMoveFbReceived?.Invoke(result);
        }

        /// <summary>The buyback rail - the items this character has sold, newest tail, with their buy-back price.</summary>
        private void HandleRebuyList(byte[] payload)
        {
            // Layout: a flag byte at 0 that is passed on as add, a 32-bit row count at 1, then
            // rows from offset 5.
            if (payload == null || payload.Length < 5) return;
            bool add = payload[0] != 0;
            int count = BitConverter.ToInt32(payload, 1);
            int at = 5;
            // The capacity is clamped to zero so that a negative count cannot throw here; a
            // negative count also skips the loop.
            var rows = new List<RebuyItem>(Mathf.Max(0, count));
            // Each row is an 8-byte price followed by an item record. The loop also stops when
            // fewer than 8 + ItemRecordMin bytes remain, so a count of 3 with only two rows of
            // data yields two rows.
            for (int i = 0; i < count && at + 8 + ItemRecordMin <= payload.Length; i++)
            {
                long price = BitConverter.ToInt64(payload, at); at += 8;
                // A record that fails to parse ends the list, and the price already read for it is
                // dropped.
                if (!TryReadItemRecord(payload, ref at, -1, out GameSession.OwnedItem item)) break;
                rows.Add(new RebuyItem { Price = price, Item = item });
            }
            // Listeners receive whatever rows parsed, which may be fewer than count or none at
            // all.
            RebuyListReceived?.Invoke(add, rows);
        }

        /// <summary>
        /// Parses auto-sell feedback: a fixed header, then an optional block of refused ids, then
        /// an optional block of accepted rows.
        /// </summary>
        private void HandleAutoSellFb(byte[] payload)
        {
            // Fixed header: result (4 bytes), the number sold (4), the gold earned (8).
            if (payload == null || payload.Length < 16) return;
            int result = BitConverter.ToInt32(payload, 0);
            int soldCount = BitConverter.ToInt32(payload, 4);
            long earned = BitConverter.ToInt64(payload, 8);
            // Both lists are reset on every feedback. A response without the trailing blocks
            // therefore leaves them null instead of holding the previous sale's data.
            LastAutoSellRefused = null;
            LastAutoSellAccepted = null;
            int offset = 16;
            if (payload.Length >= 20)
            {
                int count = BitConverter.ToInt32(payload, 16);
                offset = 20;
                // With a count of 0, no ids follow and the accepted block starts at 20. A count of
                // 2 needs 36 bytes and moves offset to 36.
                if (count > 0 && count <= 300 && payload.Length >= 20 + count * 8)
                {
                    var ids = new List<long>(count);
                    for (int i = 0; i < count; i++) ids.Add(BitConverter.ToInt64(payload, 20 + i * 8));
                    LastAutoSellRefused = ids;
                    offset = 20 + count * 8;
                }
            }
            // Accepted findings follow, each carrying its proceeds.
            if (payload.Length >= offset + 4)
            {
                // Each accepted row is 20 bytes: an 8-byte id, a 4-byte count and 8 bytes of gold.
                // Two rows need offset + 4 + 40 bytes.
                int acceptedCount = BitConverter.ToInt32(payload, offset);
                // With offset 20 and two accepted rows, the payload needs 64 bytes, and the rows
                // start at 24 and 44.
                if (acceptedCount > 0 && acceptedCount <= 300 && payload.Length >= offset + 4 + acceptedCount * 20)
                {
                    var accepted = new List<(long id, int count, long gold)>(acceptedCount);
                    int p = offset + 4;
                    for (int i = 0; i < acceptedCount; i++)
                    {
                        // Within a row, the id is at p, the count at p+8 and the gold at p+12.
                        accepted.Add((BitConverter.ToInt64(payload, p), BitConverter.ToInt32(payload, p + 8), BitConverter.ToInt64(payload, p + 12)));
                        p += 20;
                    }
                    LastAutoSellAccepted = accepted;
                } else if (acceptedCount == 0)
                {
                    // A count present and equal to zero yields an empty list. This differs from
                    // null, which means the block was missing or its count was out of range.
                    LastAutoSellAccepted = new List<(long id, int count, long gold)>();
                }
            }
            // The event carries only the header. Listeners read the details from
            // LastAutoSellRefused and LastAutoSellAccepted, which are set before it fires.
            AutoSellFbReceived?.Invoke(result, soldCount, earned);
        }

        /// <summary>
        /// Shows a notice for a buyback attempt and forwards the code and item guid.
        /// </summary>
        private void HandleRebuyFb(byte[] payload)
        {
            // A 4-byte result code followed by the 8-byte guid of the item bought back.
            if (payload == null || payload.Length < 12) return;
            int code = BitConverter.ToInt32(payload, 0);
            long guid = BitConverter.ToInt64(payload, 4);
            // Here code 5 is the success case; 0 and any unlisted code fall to the failure text.
            string key = code switch
            {
                1 => "BUY_REBUYITEM_NOT_ENOUGH_MONEY",
                2 => "BUY_REBUYITEM_CAN_NOT_BUY_ITEM",
                3 => "BUY_REBUYITEM_NOT_ENOUGH_INVEN",
                4 => "BUY_REBUYITEM_OVER_DURATION",
                5 => "BUY_REBUYITEM_SUCCESS",
                _ => "BUY_REBUYITEM_FAILED",
            };
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(RanGameText.Get(key));
            RebuyFbReceived?.Invoke(code, guid);
        }

        /// <summary>The outcome of an EMKIETC coin exchange. On success the message names the received coin.</summary>
        private void HandleExchangeFb(byte[] payload)
        {
            // Needs 12 bytes: a 32-bit result code, then the coin's main and sub ids as 32-bit
            // values.
            if (payload == null || payload.Length < 12) return;
            int code = BitConverter.ToInt32(payload, 0);
            int mainId = BitConverter.ToInt32(payload, 4);
            int subId = BitConverter.ToInt32(payload, 8);
            string key = code switch
            {
                1 => "BUYITEM_EXCHANGE_SUCCESS",
                2 => "BUYITEM_ITEM_EXCHANGE",
                3 => "BUYITEM_RANPT_EXCHANGE",
                4 => "BUYITEM_LVPT_EXCHANGE",
                5 => "BUYITEM_NOSPACE",
                _ => "BUYITEM_EXCHANGE_FAILED",
            };
            string message = RanGameText.Get(key);
            // The coin name is substituted only on success; other codes show their text unchanged.
            if (code == 1)
            {
                var coin = RanItemTable.Get(mainId, subId);
                // Replace swaps every "%s" in the text. If the coin is missing from the item
                // table, the placeholder stays in the notice.
                if (coin != null && message.Contains("%s")) message = message.Replace("%s", coin.Name);
            }
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(message);
            ExchangeFbReceived?.Invoke(code, mainId, subId);
        }

        /// <summary>
        /// Shows a notice for an item destruction attempt. Code 1 uses the game text; codes 3 and 4
        /// and any other code use translated strings.
        /// </summary>
        private void HandleGarbageFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int code = BitConverter.ToInt32(payload, 0);
            string notice = code switch
            {
                1 => RanGameText.Get("EMGARBAGE_RESULT_FB_MSG"), // "items were destroyed"
                3 => Tr.T("ไอเทมนี้ทำลายไม่ได้"),
                4 => Tr.T("เงินไม่พอ (ค่าทำลาย 10,000)"),
                _ => Tr.T("ทำลายไอเทมไม่สำเร็จ"),
            };
            // Unlike the move handler, every code here, including success, produces a notice.
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(notice);
            GarbageFbReceived?.Invoke(code);
        }

        /// <summary>
        /// Applies an experience/vitals packet, but only when it names this session's character;
        /// packets for other character numbers are ignored.
        /// </summary>
        private void HandlePlayerExp(byte[] payload)
        {
            // Needs 57 bytes: chaNum at 0, 64-bit exp and exp max at 4 and 12, nine 32-bit values
            // from 20 to 52, and the level-up flag byte at 56.
            if (payload.Length < 57) return;
            int chaNum = BitConverter.ToInt32(payload, 0);
            if (chaNum != GameSession.ChaNum) return;

            long exp = BitConverter.ToInt64(payload, 4);
            long expMax = BitConverter.ToInt64(payload, 12);
            int level = BitConverter.ToInt32(payload, 20);
            int sp = BitConverter.ToInt32(payload, 24);
            int skillPoints = BitConverter.ToInt32(payload, 28);
            int hp = BitConverter.ToInt32(payload, 32);
            int maxHp = BitConverter.ToInt32(payload, 36);
            int mp = BitConverter.ToInt32(payload, 40);
            int maxMp = BitConverter.ToInt32(payload, 44);
            int stamina = BitConverter.ToInt32(payload, 48);
            int maxStamina = BitConverter.ToInt32(payload, 52);
            bool leveledUp = payload[56] != 0;
            // Must read the BEFORE values, so this runs ahead of UpdateProgress.
            PopPetRegenNumber(hp, maxHp);
            // Both pop helpers diff against GameSession's current HP, MP and SP, so they must be
            // called while those still hold the previous packet's values.
            PopVitalChanges(hp, maxHp, mp, maxMp, stamina, maxStamina, leveledUp);
            // After this call, GameSession holds the new values, and the next packet's deltas are
            // measured from here.
            GameSession.UpdateProgress(exp, expMax, level, sp, skillPoints, hp, maxHp, mp, maxMp, stamina, maxStamina);

            // The level-up trigger, effect and log run after the session update, so the level
            // shown is already the new one.
            if (leveledUp)
            {
                SetPlayerTrigger("LevelUp");
                if (player != null) RanCharEffects.PlayAt("strLEVELUP_EFFECT", player.position, player.rotation);
                Debug.Log($"[WorldNet] level up! now Lv.{level} (+{sp} stat pts, exp {exp}/{expMax})");
            }
        }

        /// <summary>Pops the player's HP/MP/SP changes as numbers over the head.</summary>
        private void PopVitalChanges(int hp, int maxHp, int mp, int maxMp, int sp, int maxSp, bool leveled)
        {
            // Without a player transform there is no anchor for numbers. The method returns before
            // the level-up reset, so the credit and carries keep their values.
            if (player == null) return;
            // Deltas are taken against the stored values; for example, a stored Hp of 800 and an
            // incoming hp of 740 give an hpDelta of -60.
            int hpDelta = hp - GameSession.Hp;
            int mpDelta = mp - GameSession.Mp;
            int spDelta = sp - GameSession.Sp;
            if (leveled)
            {
                // A level-up's refill pops nothing; the HP credit and the loss carries start over.
                hpPopCredit = 0;
                // Index 0 is HP, 1 is MP and 2 is SP, matching the lane numbers passed to
                // PopVitalLoss.
                vitalLossCarry[0] = vitalLossCarry[1] = vitalLossCarry[2] = 0;
                return;
            }
            // Numbers appear above the player at 1.55 times unitScale.
            Vector3 at = player.position + new Vector3(0f, unitScale * 1.55f, 0f);
            if (hpDelta > 0)
            {
                // HP gain already shown elsewhere is credited; the credit is spent on this top-up so it
                // does not print twice.
                int credited = Mathf.Min(hpDelta, hpPopCredit);
                // Worked example: with hpPopCredit at 50 and hpDelta at 80, credited is 50, the
                // credit drops to 0 and 30 remains. With hpDelta at 20, credited is 20, 30 credit
                // is left and nothing remains to show.
                hpPopCredit -= credited;
                // The gain must reach RoundToInt(maxHp * VitalGainFraction) and at least 1. If
                // that fraction were 0.03 with maxHp 1000, the threshold would be 30, so a natural
                // gain of 29 would show nothing.
                int natural = hpDelta - credited;
                // Natural regen is a steady trickle; gains below 3% of max go by silently.
                if (natural > 0 && maxHp > 0
                    && natural >= Mathf.Max(1, Mathf.RoundToInt(maxHp * VitalGainFraction)))
                    RanUnityClient.UI.Hud.RanVitalPop.Pop(RanUnityClient.UI.Hud.RanVitalPop.Pool.Hp, natural, at);
            }
            else if (hpDelta < 0) PopVitalLoss(0, RanUnityClient.UI.Hud.RanVitalPop.Pool.Hp, hpDelta, at);
            // MP and SP use lanes 1 and 2. Unlike HP, they spend no credit.
            PopVitalPool(1, RanUnityClient.UI.Hud.RanVitalPop.Pool.Mp, mpDelta, maxMp, at);
            PopVitalPool(2, RanUnityClient.UI.Hud.RanVitalPop.Pool.Sp, spDelta, maxSp, at);
        }

        /// <summary>
        /// Routes one MP or SP change. A gain pops only if it reaches the fraction-of-max
        /// threshold, and never when max is 0; a loss goes to the throttled loss path.
        /// </summary>
        private void PopVitalPool(int lane, RanUnityClient.UI.Hud.RanVitalPop.Pool pool,
            int delta, int max, Vector3 at)
        {
            if (delta > 0)
            {
                // MP and SP need no credit; the refill threshold alone keeps small natural changes from stacking.
                if (max > 0 && delta >= Mathf.Max(1, Mathf.RoundToInt(max * VitalGainFraction)))
                    RanUnityClient.UI.Hud.RanVitalPop.Pop(pool, delta, at);
            }
            else if (delta < 0) PopVitalLoss(lane, pool, delta, at);
        }

        /// <summary>
        /// Rolls a steady drain into one number per interval. The carry accumulates between prints, and the
        /// next print shows the whole of it as a single value.
        /// </summary>
        private void PopVitalLoss(int lane, RanUnityClient.UI.Hud.RanVitalPop.Pool pool, int delta, Vector3 at)
        {
            // Every loss is added to the lane's carry, even while that lane's interval is still
            // running.
            vitalLossCarry[lane] += delta;
            // Before the lane's next-pop time, losses only accumulate.
            if (Time.time < vitalLossNextPop[lane]) return;
            int burst = vitalLossCarry[lane];
            // Only negative deltas are added, so a carry that is not negative means nothing is
            // pending. In that case the timer is not restarted.
            if (burst >= 0) return;
            vitalLossCarry[lane] = 0;
            // Example: three drains of 5 in quick succession. If the lane is not waiting, the
            // first prints -5 at once; the next two build the carry to -10, which prints as one
            // number at the first call after the interval ends.
            vitalLossNextPop[lane] = Time.time + VitalLossPopInterval;
            RanUnityClient.UI.Hud.RanVitalPop.Pop(pool, burst, at);
        }

        /// <summary>
        /// A pet's HP regeneration arrives as nothing but a higher HP value, so it never popped a number.
        /// The pet's rate and the elapsed packet gap bound the amount, and this prints it softly, one number
        /// per second.
        /// </summary>
        private void PopPetRegenNumber(int hp, int maxHp)
        {
            float now = Time.time;
            // The first call, with petRegenAt still 0, counts as zero elapsed time. Longer packet
            // gaps are capped at 5 seconds, so a pause cannot inflate the bound.
            float elapsed = petRegenAt > 0f ? Mathf.Clamp(now - petRegenAt, 0f, 5f) : 0f;
            petRegenAt = now;
            float rate = RanPetClient.RegenRateHp;
            // When any input is missing, such as no regen rate or no player, the partial carry is
            // discarded rather than printed later.
            if (rate <= 0f || elapsed <= 0f || player == null || maxHp <= 0)
            {
                petRegenCarry = 0f;
                return;
            }
            int delta = hp - GameSession.Hp;
            // Only the part of an HP rise that the pet's rate could explain is counted. With maxHp
            // 1000, rate 0.01 and 2 s elapsed, the bound is 20: a rise of 50 adds 20, and a rise
            // of 8 adds 8.
            if (delta > 0) petRegenCarry += Mathf.Min(delta, maxHp * rate * elapsed);
            // Whatever was counted above stays in the carry until the one-second spacing allows
            // the next number.
            if (now < petRegenNextPop) return;
            int whole = Mathf.FloorToInt(petRegenCarry);
            if (whole <= 0) return;
            // The fractional remainder is kept; a carry of 20.4 pops 20 and keeps 0.4 for later.
            petRegenCarry -= whole;
            petRegenNextPop = now + 1f;
            RanUnityClient.UI.Hud.RanVitalPop.Pop(RanUnityClient.UI.Hud.RanVitalPop.Pool.Hp, whole,
                player.position + new Vector3(0f, unitScale * 1.55f, 0f));
        }

        /// <summary>Applies the player's stat update.</summary>
        private void HandlePlayerStatsUpdate(byte[] payload)
        {
            // Needs 16 bytes: six 16-bit stats at two-byte steps from 0, then a 32-bit value at 12
            // that is passed to UpdateStats as its last argument.
            if (payload.Length < 16) return;
            // Wire order is pow, dex, spi, int, str, sta.
            int pow = BitConverter.ToUInt16(payload, 0);
            int dex = BitConverter.ToUInt16(payload, 2);
            int spi = BitConverter.ToUInt16(payload, 4);
            int intel = BitConverter.ToUInt16(payload, 6);
            ushort str = BitConverter.ToUInt16(payload, 8);
            int sta = BitConverter.ToUInt16(payload, 10);
            // UpdateStats takes its arguments in another order than the wire's.
            RanUnityClient.Network.GameSession.UpdateStats(str, sta, dex, intel, spi, pow,
                BitConverter.ToInt32(payload, 12));
        }

        /// <summary>The damage number and the self-inflicted hit SFX that play when this character takes a hit.</summary>
        private void ShowDamageTaken(int damage, bool critical = false, bool crushing = false)
        {
            // With no player transform, no number is spawned.
            if (player == null) return;
            SpawnDamageTakenNumber(player.position, unitScale, damage, critical, crushing);
        }

        /// <summary>
        /// Plays the controller's death state on the self character, advanced to its held pose, after clearing
        /// any pending reaction triggers. Returns false when the body's controller has no such state.
        /// </summary>
        private static bool LieSelfDown(GameObject player, Animator anim)
        {
            // When no Animator is passed, the first one under the player's hierarchy is used.
            if (anim == null && player != null) anim = player.GetComponentInChildren<Animator>();
            if (anim == null || anim.runtimeAnimatorController == null) return false;
            if (!anim.HasState(0, SelfDieStateHash)) return false;
            // Rebind sets up an Animator that has not initialised yet, so the trigger resets and
            // Play below act on a set-up controller.
            if (!anim.isInitialized) anim.Rebind();
            // Only triggers that are both declared on the controller and listed in PlayerReactions
            // are reset. This keeps a queued reaction from firing after the death pose starts.
            foreach (var param in anim.parameters)
            {
                if (param.type != AnimatorControllerParameterType.Trigger) continue;
                foreach (string reaction in PlayerReactions)
                {
                    if (param.name == reaction)
                    {
                        anim.ResetTrigger(reaction);
                        break;
                    }
                }
            }
            // A normalized time of 1 starts the state at its end, so the body appears already
            // lying down; SetPlayerTrigger's fallback uses 0 to play the fall itself.
            anim.Play(SelfDieStateHash, 0, 1f);
            return true;
        }

        /// <summary>
        /// Sets one reaction trigger on the player's Animator and logs a warning for each way the
        /// trigger could fail to arrive.
        /// </summary>
        private void SetPlayerTrigger(string trigger)
        {
            // The Animator is looked up again on every call so a replaced body model is picked up.
            // If none is found, the previously cached playerAnim is kept.
            if (player != null)
            {
                var found = player.GetComponentInChildren<Animator>();
                if (found != null) playerAnim = found;
            }
            if (playerAnim == null)
            {
                Debug.LogWarning($"[WorldNet] '{trigger}' not delivered: no Animator on the player "
                    + $"(player transform is {(player == null ? "null" : player.name)}).");
                return;
            }
            // SetTrigger with a name that is not a declared trigger does nothing, so every failure is reported.
            if (playerAnim.runtimeAnimatorController == null)
            {
                Debug.LogWarning($"[WorldNet] '{trigger}' not delivered: the player's Animator has no controller."
                    + " Run RAN Mobile > Build Locomotion Clips.");
                return;
            }
            // The controller's parameters are scanned, because an undeclared trigger name would be
            // ignored without any error.
            bool declared = false;
            foreach (var param in playerAnim.parameters)
                if (param.type == AnimatorControllerParameterType.Trigger && param.name == trigger)
                {
                    declared = true;
                    break;
                }
            if (!declared)
            {
                // Without a Die trigger, death is played directly when the controller has the state.
                if (trigger == "Die" && playerAnim.HasState(0, SelfDieStateHash))
                {
                    // This fallback starts the death state from its beginning (time 0), unlike
                    // LieSelfDown, which jumps to its end.
                    playerAnim.Play(SelfDieStateHash, 0, 0f);
                    return;
                }
                Debug.LogWarning($"[WorldNet] '{trigger}' not delivered: controller "
                    + $"'{playerAnim.runtimeAnimatorController.name}' has no such trigger. Rebuild the"
                    + " locomotion controllers so the reaction states exist.");
                return;
            }
            // SetTrigger on a disabled Animator is silent, so say so.
            if (!playerAnim.enabled || !playerAnim.gameObject.activeInHierarchy)
                Debug.LogWarning($"[WorldNet] '{trigger}' set on an inactive Animator "
                    + $"(enabled={playerAnim.enabled}, active={playerAnim.gameObject.activeInHierarchy}).");
            // Every other reaction trigger is reset first, so this one is the only PlayerReactions
            // trigger left pending.
            foreach (string stale in PlayerReactions)
                if (stale != trigger) playerAnim.ResetTrigger(stale);
            playerAnim.SetTrigger(trigger);
        }

        /// <summary>
        /// Replaces the whole crow level table from the payload, then relabels the mobs.
        /// </summary>
        private void HandleCrowLevels(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            // The table is cleared before parsing. Levels missing from this list are dropped, even
            // if the payload is cut short partway through.
            crowLevels.Clear();
            int count = BitConverter.ToInt32(payload, 0);
            int o = 4;
            int n = 0;
            // Each entry is 6 bytes: a 32-bit crow id and a 16-bit level. Parsing stops at the
            // last complete entry, and a repeated id keeps the later level.
            for (int i = 0; i < count && o + 6 <= payload.Length; i++)
            {
                int crowId = BitConverter.ToInt32(payload, o);
                int level = BitConverter.ToUInt16(payload, o + 4);
                o += 6;
                crowLevels[crowId] = level;
                n++;
            }
            // Nameplates are redrawn so that already spawned mobs show the new levels.
            RepaintMobNames();
        }

        /// <summary>
        /// Stores the crow names and fills them in on crows already spawned, which would otherwise sit
        /// nameless until they respawned.
        /// </summary>
        private void HandleCrowNames(byte[] payload)
        {
            // Unlike the level table, names are merged into crowNames: ids absent from this packet
            // keep their earlier labels.
            if (payload.Length < 4) return;
            int count = BitConverter.ToInt32(payload, 0);
            int o = 4;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                // Each entry has a 7-byte header: a 32-bit id, a kind byte and a 16-bit name
                // length. A truncated header or name ends parsing, but earlier entries are kept.
                if (o + 7 > payload.Length) break;
                int crowId = BitConverter.ToInt32(payload, o);
                byte kind = payload[o + 4];
                int len = BitConverter.ToUInt16(payload, o + 5);
                o += 7;
                if (o + len > payload.Length) break;
                crowNames[crowId] = new CrowLabel
                {
                    Name = RanLocaleText.CrowName(Encoding.UTF8.GetString(payload, o, len)),
                    Kind = kind,
                };
                o += len;
                n++;
            }
            Debug.Log($"[WorldNet] received {n} crow names");
            // Only views whose crow id now has a label are updated; the others are skipped.
            foreach (var view in mobs.Values)
            {
                if (!crowNames.TryGetValue(view.CrowId, out var label)) continue;
                // Kinds 2 and 3 are NPCs.
                if (label.Kind == 3 || label.Kind == 2) view.IsNpc = true;

                if (view.NameLabel != null)
                {
                    // A hidden name gets empty text, but its colour and backdrop are still set.
                    view.NameLabel.text = view.HideName ? string.Empty : MobPlateText(label, view.Level, view.IsNpc, view.CrowId);
                    view.NameLabel.color = view.IsAlly ? NameColorAlly : MobNameColor(view.CrowId, label, view.IsNpc);
                    SizeNameBackdrop(view.NameLabel, view.NameBackdrop);
                }
                // NPC views also get their quest marker refreshed from the current quest state.
                if (view.IsNpc) ApplyQuestMarker(view, RanQuestState.MarkerOf(view.CrowId));
            }
        }

        /// <summary>
        /// Handles one mob hit. It animates the attacking mob, then updates either a remote victim
        /// or this character's own HP, numbers and sounds.
        /// </summary>
        private void HandleMobAttack(byte[] payload)
        {
            // Needs 20 bytes: attacker crow id, target id, damage, target HP and target max HP,
            // all 32-bit. The flag byte at 20 and the motion at 21 are optional.
            if (payload.Length < 20) return;
            int crowId = BitConverter.ToInt32(payload, 0);
            // Only hits on this character are reported to the auto bot.
            if (BitConverter.ToInt32(payload, 4) == GameSession.ChaNum)
                RanAutoBot.NoteAttackedBy(crowId);
            int targetId = BitConverter.ToInt32(payload, 4);
            int damage = BitConverter.ToInt32(payload, 8);
            int targetHp = BitConverter.ToInt32(payload, 12);
            int targetMaxHp = BitConverter.ToInt32(payload, 16);
            // Flag bits: 0x01 marks a dodge, 0x02 a heal and 0x08 a critical hit, which counts
            // only when damage is positive. A 20-byte payload leaves all three false.
            bool avoided = payload.Length >= 21 && (payload[20] & 0x01) != 0;
            bool heal = payload.Length >= 21 && (payload[20] & 0x02) != 0;
            bool critical = payload.Length >= 21 && (payload[20] & 0x08) != 0 && damage > 0;
            // The 16-bit motion needs 23 bytes; 0 means no holdout effect.
            int attackMotion = payload.Length >= 23 ? BitConverter.ToUInt16(payload, 21) : 0;

            // The layer 2 holdout on the receiver, played even when the attacker is not in view.
            if (attackMotion != 0)
                RanSkillEffects.Instance?.PlayHoldout(targetId, 0, crowId, 2, attackMotion);

            // Heals do not animate the attacker. A mob that is not spawned locally is skipped
            // here, but the victim is still updated below.
            if (!heal && mobs.TryGetValue(crowId, out var view))
            {
                // A striking mob stands still.
                view.MoveSpeed = 0f;
                SetLocomotion(view);
                // A strike on me marks the mob as engaged for 6 s.
                if (targetId == GameSession.ChaNum)
                    view.EngagedUntil = Time.time + 6f;
                // While a skill pose from HandleMobSkill is running, the plain attack clip and
                // swing sound are skipped so the skill animation is not cut short.
                if (Time.time >= view.SkillPoseUntil)
                {
                    PlayOneShot(view, "Attack");
                    if (view.Root != null)
                    {
                        int swing = RanSoundTable.GetMobAttackSound(view.CrowId, 0);
                        RanAudioManager.Instance.PlaySFXAt(swing, view.Root.transform.position,
                            0.8f, 200f, 2000f);
                    }
                }
            }

            // A hit on someone else only updates that remote player's bars and numbers, and the
            // method ends before touching this character's vitals.
            if (targetId != GameSession.ChaNum)
            {
                var remote = RemotePlayerManager.Instance?.GetPlayer(targetId);
                if (remote != null)
                {
                    remote.SetRemoteVitals(targetHp, targetMaxHp);
                    if (damage > 0)
                    {
                        // The victim flinches.
                        remote.PlayHurt();
                        SpawnPvpDamageNumber(remote.transform.position + Vector3.up * 20f,
                            damage, true, critical);
                    }
                    else if (avoided)
                    {
                        SpawnPvpDamageNumber(remote.transform.position + Vector3.up * 20f, 0, true, false);
                    }
                }
                return;
            }

            // Only HP comes from the packet; MP and SP are kept at their current session values.
            GameSession.UpdateVitals(targetHp, GameSession.Mp, GameSession.Sp, targetMaxHp);
            // A dodge with zero damage still calls ShowDamageTaken, so a zero number appears.
            if (damage > 0 || avoided) ShowDamageTaken(damage, critical);
            if (damage > 0)
            {
                // The shock sound is chosen by sex and local weapon subtype when clip sounds are
                // available; otherwise a fixed SFX plays.
                if (RanClipSound.Available && player != null)
                    RanClipSound.PlayReaction(this, player, RanClipSound.ForShock(
                        GameSession.Sex, (int)RanWeaponSubtype.ResolveLocal()), 1f, 0.75f);
                else
                    RanAudioManager.Instance.PlaySFX(139, 0.75f);
            }
            if (VerboseCombatLog) Debug.Log($"[WorldNet] mob {crowId} hit me for {damage} -> {targetHp}/{targetMaxHp} HP");
        }

        /// <summary>Plays a mob's skill cast: its pose, its sound and its effects.</summary>
        private void HandleMobSkill(byte[] payload)
        {
            // crow id 4 + nBegin 4 + skill id 4 + strLength 2 + string len + nLevel 1
            if (payload.Length < 14) return;

            int crowId = BitConverter.ToInt32(payload, 0);
            var strLength = BitConverter.ToInt16(payload, 12);
            // A negative clip length, or one running past the buffer, rejects the whole packet.
            if (strLength < 0 || 14 + strLength > payload.Length) return;
            string crowClip = strLength > 0
                ? Encoding.UTF8.GetString(payload, 14, strLength)
                : string.Empty;
            int nBegin = BitConverter.ToInt32(payload, 4);
            // The level byte after the clip is optional and reads as 0 when absent.
            int level = 14 + strLength < payload.Length ? payload[14 + strLength] : 0;

            // For a mob that is unknown or has no root, nothing plays, not even effects.
            if (!mobs.TryGetValue(crowId, out var view) || view.Root == null) return;

            // Only a skill with a table entry plays a skill clip; otherwise the attack clip stands in.
            bool posed = false;
            // A negative nBegin skips the skill clips and goes straight to Attack. A level above 0
            // tries Skill{level+1} first: level 2 tries "Skill3", then "Skill", then "Attack".
            if (nBegin >= 0)
            {
                posed = level > 0 && PlayOneShot(view, $"Skill{level + 1}");
                if (!posed) posed = PlayOneShot(view, "Skill");
            }
            if (!posed) posed = PlayOneShot(view, "Attack");
            if (posed)
                view.SkillPoseUntil = Time.time + 1.6f;

            int skillId = BitConverter.ToInt32(payload, 8);

            // Offset 15 + strLength skips the level byte that sits right after the clip name.
            int o = 15 + strLength;
            int target = 0;
            Vector3 targetPosition = view.Root.transform.position;
            bool hasPlacement = false;
            // Receivers that act while the effect flies, each with its kind.
            var casterRecipients = new List<(int type, int target)>();
            // The motion speeds, in wire order.
            float[] skillAnimSpeeds = null;
            int skillFxKind = 0;
            string skillFxOverride = string.Empty;
            string skillCbSound = string.Empty;
            int skillFlashAnim = 0;
            float skillTimeScale = 1f;
            float skillMotionLength = 0f;
            string skillActionClip = string.Empty;
            // The crow's own clip sound for the cast, when it has one.
            RanClipSound.Clip mobCastClip = null;

            // The placement block needs 15 bytes: a 16-bit target, three floats and the recipient
            // count byte. Every later field is optional and is read only while bytes remain.
            if (payload.Length >= o + 15)
            {
                target = BitConverter.ToInt16(payload, o);
                o += 2;
                targetPosition = new Vector3(BitConverter.ToSingle(payload, o),
                                             BitConverter.ToSingle(payload, o + 4),
                                             BitConverter.ToSingle(payload, o + 8));
                o += 12;
                hasPlacement = true;

                int recipientCount = payload[o++];
                // Each recipient is 5 bytes, a type byte followed by a 32-bit id; a truncated list
                // stops at the last complete one.
                for (int i = 0; i < recipientCount && o + 5 <= payload.Length; i++)
                {
                    int type = payload[o];
                    int recipient = BitConverter.ToInt32(payload, o + 1);
                    o += 5;
                    casterRecipients.Add((type, recipient));
                }

                // A count byte comes first, then that many floats; the array holds only the speeds
                // actually present.
                if (o < payload.Length)
                {
                    int count = payload[o++];
                    var speeds = new List<float>();
                    for (int i = 0; i < count && o + 4 <= payload.Length; i++, o += 4)
                        speeds.Add(BitConverter.ToSingle(payload, o));
                    skillAnimSpeeds = speeds.ToArray();
                }
                if (o < payload.Length)
                {
                    skillFxKind = payload[o++];
                }
                // Each string is a 16-bit length followed by its bytes. A length that runs past
                // the end leaves the string empty but still advances o, so the later length checks
                // fail and the remaining fields keep their defaults.
                if (o + 2 <= payload.Length)
                {
                    short len = BitConverter.ToInt16(payload, o);
                    o += 2;
                    if (len > 0 && o + len <= payload.Length) skillFxOverride = Encoding.UTF8.GetString(payload, o, len);
                    o += Mathf.Max(0, len);
                }
                if (o + 2 <= payload.Length)
                {
                    short len = BitConverter.ToInt16(payload, o);
                    o += 2;
                    if (len > 0 && o + len <= payload.Length) skillCbSound = Encoding.UTF8.GetString(payload, o, len);
                    o += Mathf.Max(0, len);
                }
                if (o < payload.Length)
                {
                    skillFlashAnim = payload[o++];
                }
                if (o + 8 <= payload.Length)
                {
                    // The time scale is held at 0.01 or more, because the pose length below is
                    // divided by it.
                    skillTimeScale = Mathf.Max(0.01f, BitConverter.ToSingle(payload, o));
                    skillMotionLength = BitConverter.ToSingle(payload, o + 4);
                    o += 8;
                }
                if (o + 2 <= payload.Length)
                {
                    short len = BitConverter.ToInt16(payload, o);
                    o += 2;
                    if (len > 0 && o + len <= payload.Length) skillActionClip = Encoding.UTF8.GetString(payload, o, len);
                    o += Mathf.Max(0, len);
                }
            }

            // With an action clip and clip sounds available, the crow's clip is handed to the
            // effect system. Otherwise the table sound plays here and now; an action clip without
            // clip sounds also takes this path.
            if (!string.IsNullOrEmpty(skillActionClip) && RanClipSound.Available)
                mobCastClip = RanClipSound.ForCrowClip(skillActionClip);
            else if (view.Root != null)
            {
                int cast = RanSoundTable.GetMobAttackSound(view.CrowId, 0);
                RanAudioManager.Instance.PlaySFXAt(cast, view.Root.transform.position,
                    0.8f, 200f, 2000f);
            }

            if (posed)
            {
                // The pose lasts for the skill's motion, at least 1.6 s, scaled by its time scale.
                view.SkillPoseUntil = Time.time
                    + Mathf.Max(skillMotionLength, 1.6f)
                    / skillTimeScale;
                // The pose lasts the larger of the motion length and 1.6 s, divided by the scale.
                // A motion of 2.4 s at scale 1.2 gives 2.0 s; a motion of 0.8 s at scale 0.5 gives
                // 3.2 s.
                if (view.Anim != null && !Mathf.Approximately(skillTimeScale, 1f)
                    && !RanStateBlowVisual.IsMobFrozen(crowId))
                {
                    // The animator speed changes only for a scale that is not about 1 and a mob
                    // that is not frozen. PoseSpeedUntil matches the pose end, so the speed is
                    // tied to the pose.
                    view.Anim.speed = skillTimeScale;
                    view.PoseSpeed = skillTimeScale;
                    view.PoseSpeedUntil = view.SkillPoseUntil;
                }
            }
            // The mob turns toward the target only when the packet carried a placement.
            if (hasPlacement) FaceMob(view, targetPosition);

            var fx = RanSkillEffects.Instance;
            // Without the effect system, only the pose, the facing and any table sound have
            // happened.
            if (fx == null) return;

            // The skill is looked up only for a non-negative nBegin; otherwise the cast plays with
            // a null skill.
            var skill = nBegin >= 0 ? RanSkillTable.Get(nBegin, skillId) : null;
            fx.PlayCrowCast(crowId, view.Root.transform, skill, target, targetPosition, casterRecipients,
                skillAnimSpeeds, skillFxKind, skillFxOverride, skillCbSound, skillFlashAnim,
                skillTimeScale, mobCastClip);
            // A non-empty clip name from the packet head also spawns as an extra effect attached
            // to the mob's root.
            if (crowClip.Length > 0) fx.SpawnOneShot(crowClip, view.Root.transform.position, view.Root.transform);
        }

        /// <summary>EMGET_BOSS_DAMAGE_RANK_FB ranking snapshot -> RanBossDamageMeter.</summary>
        private void HandleBossDamageRank(byte[] p)
        {
            // int ok(=1) | N<MAP> bossName | int hp
            if (p == null || p.Length < 4) return;
            int o = 0;
            // The leading 4-byte field is skipped without being checked.
            o += 4; // ok
            // A null name from ReadMeterStr is treated as a failure and ends handling.
            string bossName = ReadMeterStr(p, ref o);
            // After the boss name come hp (4), maxHp (4), the total (8), the dead flag (1) and the
            // owner's chaNum (4).
            if (bossName == null || p.Length < o + 21) return;
            int hp = BitConverter.ToInt32(p, o); o += 4;
            int maxHp = BitConverter.ToInt32(p, o); o += 4;
            long total = BitConverter.ToInt64(p, o); o += 8;
            bool dead = p[o] != 0; o += 1;
            int ownerChaNum = BitConverter.ToInt32(p, o); o += 4;
            // The entry count is a single byte, and anything above 5 is capped at 5, so at most
            // five entries are read.
            int n = p[o]; o += 1;
            if (n < 0 || n > 5) n = 5;
            var entries = new RanUnityClient.UI.Hud.RanBossDamageMeter.Entry[n];
            for (int i = 0; i < n; i++)
            {
                // Any truncated entry abandons the whole snapshot, and nothing is pushed to the
                // meter.
                if (p.Length < o + 4) return;
                entries[i].ChaNum = BitConverter.ToInt32(p, o); o += 4;
                string name = ReadMeterStr(p, ref o);
                if (name == null || p.Length < o + 8) return;
                entries[i].Name = name;
                entries[i].Damage = BitConverter.ToInt64(p, o); o += 8;
                // A DPS of -1 marks the value as unknown until the DPS trailer fills it in.
                entries[i].Dps = -1;
            }
            // Optional trailer: the damager's server PartyID, one per entry. Older servers stop here -
            // PartyID 0 simply means "no emblem".
            if (p.Length >= o + n * 2)
            {
                // PartyIds are read only when all n of them are present; otherwise every entry
                // keeps 0.
                for (int i = 0; i < n; i++) { entries[i].PartyId = BitConverter.ToUInt16(p, o); o += 2; }
            }
            // Optional trailer: the regen per second, then the server-measured per-character DPS in
            // the same order as the entries.
            int regenPerSecond = 0;
            // regenPerSecond stays 0 when the trailer is absent.
            if (p.Length >= o + 4)
            {
                regenPerSecond = BitConverter.ToInt32(p, o);
                o += 4;
            }
            // The DPS trailer is all-or-nothing: with fewer than n * 4 bytes left, every entry
            // keeps -1.
            if (p.Length >= o + n * 4)
            {
                for (int i = 0; i < n; i++) { entries[i].Dps = BitConverter.ToInt32(p, o); o += 4; }
            }
            // GameSession.ChaNum is passed along with the snapshot, together with the owner's
            // chaNum read from the packet.
            RanUnityClient.UI.Hud.RanBossDamageMeter.Push(bossName, hp, maxHp, total, dead, ownerChaNum,
                entries, GameSession.ChaNum, regenPerSecond);
        }
    }
}
