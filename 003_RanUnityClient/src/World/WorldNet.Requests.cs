/*
 * Builds the fixed-layout request payloads the world client sends and parses several server
 * feedback payloads, handing the results to the session, HUD, skill effects and player objects.
 * Every sender writes fields with BitConverter, so byte order is the machine's own, then passes an
 * id and payload to PacketHandler.CreatePacket and NetworkManager.Instance.SendData; most senders
 * drop the request silently when there is no NetworkManager. Every handler checks a minimum
 * payload length before reading and returns without effect on short or null input. PollForItems
 * shares the itemRequests and nextItemRequest counters across calls, and RequestArmSwap shares
 * armSwapSentAt with the GameSession swap flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Sends at most one item-info request per call, spaced by SkillRequestGap and capped at
        /// three tries in all. Example: a call at now=10 sends try 1 and sets nextItemRequest to 10
        /// plus the gap; calls before then return early.
        /// </summary>
        void PollForItems(float now)
        {
            if (itemRequests >= 3) return;
            // Pinning the counter at 3 makes the first check end every later call, so no further
            // sends and no warning happen once items have arrived.
            if (GameSession.ItemsReceived) { itemRequests = 3; return; }
            if (now < nextItemRequest) return;

            // The try is counted even when there is no NetworkManager, so a missing manager still
            // uses up the three attempts.
            itemRequests++;
            nextItemRequest = now + SkillRequestGap;   /* same cadence as the skill list */
            if (NetworkManager.Instance != null)
                // ReqItemInfo - sHoldItem is a bare header, GLChar.cpp:777.
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9120u));
            // The warning is logged once, at the moment the third and last request goes out.
            if (itemRequests == 3)
                Debug.LogWarning("[items] the world came up with no items and the server did not answer the resend - "
                               + "the inventory will stay empty. Check the server's '[items] sent N worn' line for this ChaNum.");
        }

        // ---- sending ------------------------------------------------

        public void SendSkillsRequest()
        {
            // Header-only request with no payload bytes.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9118u));
        }

        public void SendSortInventory()
        {
            // Header-only request with no payload bytes.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9146u));
        }

        public void SendOpenBox(int mainId, int subId, long guid = 0)
        {
            SendOpenBox(mainId, subId, guid, 0, 0);
        }

        public void SendOpenBox(int mainId, int subId, long guid, int line, int weaponType)
        {
            // Layout: mainId at 0-3, subId at 4-7, guid at 8-15, then an optional 3-byte tail of
            // marker, line and weapon type.
            if (NetworkManager.Instance == null) return;
            bool hasChoice = (line >= 1 && line <= 3) || weaponType > 0;
            int total = hasChoice ? 19 : 16;
            byte[] p = new byte[total];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),  0, p, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid),   0, p, 8, 8);
            if (hasChoice)
            {
                p[16] = 0xF1;
                // The line is checked again because the tail may exist only due to weaponType, and
                // then an out-of-range line must be written as 0.
                p[17] = (byte)(line >= 1 && line <= 3 ? line : 0);
                p[18] = (byte)Mathf.Clamp(weaponType, 0, 255);
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9147u, p));
        }

        public void SendCtfJoin(bool join)
        {
            // One payload byte: 1 to join, 0 to leave.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(RanCtfWarClient.MsgJoin, new byte[] { (byte)(join ? 1 : 0) }));
        }

        public void SendCtfQuit()
        {
            if (NetworkManager.Instance == null) return;
            // Empty payload; only the message id matters.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(RanCtfWarClient.MsgQuit, Array.Empty<byte>()));
        }

        public void SendFashionWear(int mainId, int subId, long guid = 0)
        {
            // Same 16-byte main, sub, guid layout as SendUseItem and the short SendOpenBox form.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),  0, p, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid),   0, p, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9895u, p));
        }

        /* GLInventory.cpp:875 - switches only when the fashion slot holds a weapon. */
        public void SendFashionUnwear(int slot)
        {
            // The payload is only the slot as a 4-byte int.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9896u, BitConverter.GetBytes(slot)));
        }

        public void SendUseItem(int mainId, int subId, long guid = 0)
        {
            // 16 bytes: mainId 0-3, subId 4-7, guid 8-15.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),  0, p, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid),   0, p, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9121u, p));
        }

        /// <summary>Grind - <c>targetGuid</c> the item being worked on,
        /// <c>stoneGuid</c> the organizer.</summary>
        public void SendGrindItem(long targetGuid, long stoneGuid)
        {
            // Two 8-byte guids back to back: target at 0-7, stone at 8-15.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(targetGuid), 0, p, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(stoneGuid),  0, p, 8, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9165u, p));
        }
        /// <summary>
        /// Raised by HandleItemSourceFb with the main id, the sub id and the two parsed lists in
        /// wire order; static, so subscribers need no reference to this instance.
        /// </summary>
        public static event Action<int, int,
            List<(string q, string src)>,
            List<(string q, string src)>> ItemSourceReceived;

        public void SendItemSourceReq(int mainId, int subId)
        {
            // 8 bytes: mainId then subId.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),  0, p, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9976u, p));
        }

        /// <summary>
        /// Layout: uint16 title length, UTF-8 title, uint16 message length, UTF-8 message; any
        /// overrun drops the whole modal.
        /// </summary>
        void HandleWarnModal(byte[] p)
        {
            // Four bytes is the smallest valid payload: two zero length prefixes and two empty
            // strings.
            if (p == null || p.Length < 4) return;
            int at = 0;
            int tl = BitConverter.ToUInt16(p, at); at += 2;
            // Checks that the title and the following 2-byte message length both fit. Example:
            // length 10 with title length 5 passes, since 2+5+2=9.
            if (at + tl + 2 > p.Length) return;
            string title = Encoding.UTF8.GetString(p, at, tl); at += tl;
            int ml = BitConverter.ToUInt16(p, at); at += 2;
            if (at + ml > p.Length) return;
            string msg = Encoding.UTF8.GetString(p, at, ml);
            RanUnityClient.UI.RanLoginAlert.Show(title, msg);
        }

        public void SendCharLookReq(string name)
        {
            // Layout: 4-byte byte count, then the UTF-8 name; null or empty names send nothing.
            if (NetworkManager.Instance == null || string.IsNullOrEmpty(name)) return;
            byte[] nb = Encoding.UTF8.GetBytes(name);
            // The limit counts encoded bytes, not characters, so names in multi-byte scripts reach
            // it sooner.
            if (nb.Length > 64) return;
            byte[] pkt = new byte[4 + nb.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(nb.Length), 0, pkt, 0, 4);
            Buffer.BlockCopy(nb, 0, pkt, 4, nb.Length);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9982u, pkt));
        }

        public static void SendClientGuard(byte kind, string detail)
        {
            // Unlike most senders, this one also requires an open connection, and being static it
            // works without a WorldNet instance.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) return;
            // Null detail becomes an empty string, giving a 5-byte packet with length 0.
            byte[] db = Encoding.UTF8.GetBytes(detail ?? string.Empty);
            // Detail is cut at 400 encoded bytes, which can split a multi-byte character at the
            // end.
            int len = Math.Min(db.Length, 400);
            byte[] pkt = new byte[5 + len];
            pkt[0] = kind;
            Buffer.BlockCopy(BitConverter.GetBytes(len), 0, pkt, 1, 4);
            Buffer.BlockCopy(db, 0, pkt, 5, len);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9985u, pkt));
        }

        public static bool RequestArmSwap()
        {
            // Returns true only when a request is actually sent; each early return leaves session
            // state unchanged.
            if (!RanUnityClient.Network.GameSession.IsExtreme) return false;
            // A pending request blocks new ones for three seconds only. Example: sent at 10.0, a
            // call at 11.5 is refused, one at 13.1 sends again even with no reply yet.
            if (RanUnityClient.Network.GameSession.ReqSwapArms &&
                Time.realtimeSinceStartup - armSwapSentAt < 3f) return false;
            // Casting refuses the swap with a notice; the later checks return false without any
            // notice.
            if (RanSkillEffects.Instance != null && RanSkillEffects.Instance.IsCasting)
            {
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("สลับชุดอาวุธระหว่างใช้สกิลไม่ได้"));
                return false;
            }
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) return false;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9986u, new byte[0]));
            // The pending flag and timestamp are set only after SendData, and listeners are
            // notified so the UI can reflect the pending swap.
            RanUnityClient.Network.GameSession.ReqSwapArms = true;
            armSwapSentAt = Time.realtimeSinceStartup;
            RanUnityClient.Network.GameSession.NotifyArmSetChanged();
            return true;
        }

        void HandlePutOnChange(byte[] payload)
        {
            // Byte 0 nonzero selects the sub weapon set; an optional byte 1 carries a reason.
            if (payload == null || payload.Length < 1) return;
            bool sub = payload[0] != 0;
            int reason = payload.Length >= 2 ? payload[1] : 0;
            // The set is applied whatever the reason; a nonzero reason only adds a notice.
            RanUnityClient.Network.GameSession.SetUseArmSub(sub);
            if (reason != 0)
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("สลับชุดอาวุธได้เฉพาะอาชีพ Extreme"));
        }

        public static void SendHandInput(byte kind, int slot)
        {
            // 3 bytes: kind, then the slot as a 16-bit value.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[3];
            p[0] = kind;
            // The cast to short wraps large slots: 40000 is sent as -25536.
            Buffer.BlockCopy(BitConverter.GetBytes((short)slot), 0, p, 1, 2);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9984u, p));
        }

        /// <summary>
        /// Raised with found=false and a default Look when the server reports no such character.
        /// </summary>
        public event Action<string, bool, RemotePlayer.Look> CharLookReceived;

        void HandleCharLookFb(byte[] p)
        {
            // Layout: int32 name length, UTF-8 name, found byte, then 15 int32 look fields; 5
            // bytes covers an empty name plus the flag.
            if (p == null || p.Length < 5) return;
            int at = 0;
            // N reads at the shared cursor and advances it; the declarators below run left to
            // right, so the fields are read in wire order.
            int N() { int v = BitConverter.ToInt32(p, at); at += 4; return v; }
            int nl = BitConverter.ToInt32(p, at); at += 4;
            // A negative length or a name that leaves no room for the found byte drops the
            // payload.
            if (nl < 0 || at + nl + 1 > p.Length) return;
            string name = Encoding.UTF8.GetString(p, at, nl); at += nl;
            bool found = p[at] != 0; at += 1;
            if (!found) { CharLookReceived?.Invoke(name, false, default); return; }
            // The 15 fields need 60 bytes; a shorter payload raises no event at all.
            if (at + 15 * 4 > p.Length) return;
            int cls = N(), sex = N(), hair = N(), face = N(), hcol = N(),
                body = N(), upper = N(), pants = N(), hand = N(),
                lower = N(), foot = N(), neck = N(), wrist = N(), l = N(), r = N();
            // The constructor takes the fields in a different order than the wire gives them, so a
            // layout change must update both the read order and this argument list.
            CharLookReceived?.Invoke(name, true,
                new RemotePlayer.Look(cls, sex, hair, face, hcol, body, pants, lower, neck,
                                      upper, hand, foot, wrist, l, r));
        }

        void HandleItemSourceFb(byte[] p)
        {
            // Layout: int32 main id, int32 sub id, then two source lists read by ReadSourceList.
            if (p == null || p.Length < 9) return;
            int at = 0;
            int mid = BitConverter.ToInt32(p, at); at += 4;
            int sid = BitConverter.ToInt32(p, at); at += 4;
            var q   = new List<(string, string)>();
            var s   = new List<(string, string)>();
            // The event fires only when both lists parse; a failure in either drops the whole
            // reply.
            if (!ReadSourceList(p, ref at, q) || !ReadSourceList(p, ref at, s)) return;
            ItemSourceReceived?.Invoke(mid, sid, q, s);
        }

        public void SendProductCraft(uint key, int count)
        {
            // 8 bytes: the uint key then the count.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(key),   0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, p, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9700u, p));
        }

        public void SendReferChar(int targetChaNum)
        {
            // The payload is only the target character number.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9702u, BitConverter.GetBytes(targetChaNum)));
        }

        public void SendDropItem(int mainId, int subId, long guid = 0, int count = 1)
        {
            if (NetworkManager.Instance == null) return;
            // Counts below 1 are raised to 1. Layout: mainId 0-3, subId 4-7, guid 8-15, count
            // 16-19.
            if (count < 1) count = 1;
            byte[] p = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p,  0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),  0, p,  4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid),   0, p,  8, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(count),  0, p, 16, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9136u, p));
        }

        public void SendNpcShopRequest(int gaeaId, int channel)
        {
            // 8 bytes: NPC id then channel.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(gaeaId),  0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(channel), 0, p, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9137u, p));
        }

        public void SendBuyFromNpc(int gaeaId, int channel, int mainId, int subId, int count)
        {
            // 20 bytes: NPC id, channel, mainId, subId, count, each 4 bytes.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(gaeaId),  0, p,  0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(channel), 0, p,  4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(mainId),  0, p,  8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),   0, p, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count),   0, p, 16, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9139u, p));
        }

        public void SendSaleToNpc(int gaeaId, int mainId, int subId, int count, long guid = 0)
        {
            // Unlike the buy request there is no channel, and the 8-byte guid comes last at 16-23.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[24];
            Buffer.BlockCopy(BitConverter.GetBytes(gaeaId),  0, p,  0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(mainId),  0, p,  4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),   0, p,  8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(count),   0, p, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid),    0, p, 16, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9140u, p));
        }

        public void SendEquipItem(int mainId, int subId, int slot = -1, long guid = 0)
        {
            // Slot sits at 8-11 and guid at 12-19; the default -1 is sent as is.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId),  0, p, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(slot),   0, p, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid),   0, p, 12, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9122u, p));
        }

        public void SendPickupItem(int dropId)
        {
            // Plain pickups send the pet flag as 0.
            SendPickupItem(dropId, false);
        }

        public void SendPickupItem(int dropId, bool byPet)
        {
            // 5 bytes: drop id, then 1 for a pet pickup or 0.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[5];
            Buffer.BlockCopy(BitConverter.GetBytes(dropId), 0, p, 0, 4);
            p[4] = (byte)(byPet ? 1 : 0);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9127u, p));
        }

        public void SendUnequipItem(int slot)
        {
            // The payload is only the slot as a 4-byte int.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(slot), 0, p, 0, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9123u, p));
        }

        public void SendStatPreviewRequest(int[] pending)
        {
            // Only the first six entries are sent; shorter arrays send nothing and extra entries
            // are ignored.
            if (NetworkManager.Instance == null || pending == null || pending.Length < 6) return;
            byte[] p = new byte[24];
            for (int i = 0; i < 6; i++)
                BitConverter.GetBytes(pending[i]).CopyTo(p, i * 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9134u, p));
        }

        private void HandleOptionStats(byte[] payload)
        {
            // Three tiers by length: 48 bytes for 12 option floats, 64 adds four bonus floats, 128
            // adds totals and per-item values. Example: a 100-byte payload sets the 12 options and
            // the bonus but not the totals.
            if (payload == null || payload.Length < 12 * 4)
                return;
            var opts = new float[12];
            for (int i = 0; i < 12; i++) opts[i] = BitConverter.ToSingle(payload, i * 4);
            GameSession.SetOptionStats(opts);
            // The bonus floats sit at 48-63, before the totals block.
            if (payload.Length >= 64)
                RanBonusChip.Set(BitConverter.ToSingle(payload, 48), BitConverter.ToSingle(payload, 52),
                                 BitConverter.ToSingle(payload, 56), BitConverter.ToSingle(payload, 60));
            // Totals reuse the 12 options, append four floats from 64-79, and replace the 12-value
            // set passed above.
            if (payload.Length >= 128)
            {
                var totals = new float[16];
                Array.Copy(opts, totals, 12);
                for (int i = 0; i < 4; i++) totals[12 + i] = BitConverter.ToSingle(payload, 64 + i * 4);
                // Fills the per-item values from 80-127 in place, so OptionFromItems must already
                // hold at least 12 entries.
                for (int i = 0; i < 12; i++) GameSession.OptionFromItems[i] = BitConverter.ToSingle(payload, 80 + i * 4);
                GameSession.SetOptionStats(totals);
            }
        }

        void HandleStatPreviewFb(byte[] payload)
        {
            // Reads 11 int32 deltas from the start; nothing happens if the status window has not
            // been built.
            if (payload == null || payload.Length < MobRecordSize) return;
            RanStatusWindow status = FindAnyObjectByType<RanHudWindows>()?.StatusIfBuilt;
            if (status == null) return;
            for (int i = 0; i < 11; i++)   /* slot 11 is the card fill gauge, not a stat */
                status.SetDerivedDelta(i, BitConverter.ToInt32(payload, i * 4));
        }

        public void SendSkillUpRequest(IList<(int skillId, int level)> wanted)
        {
            // Layout: int32 count, then an 8-byte skill id and level per entry. Example: two
            // entries give 20 bytes with ids at 4 and 12 and levels at 8 and 16.
            if (NetworkManager.Instance == null || wanted == null || wanted.Count == 0) return;
            byte[] p = new byte[4 + wanted.Count * 8];
            BitConverter.GetBytes(wanted.Count).CopyTo(p, 0);
            for (int i = 0; i < wanted.Count; i++)
            {
                BitConverter.GetBytes(wanted[i].skillId).CopyTo(p, 4 + i * 8);
                BitConverter.GetBytes(wanted[i].level).CopyTo(p, 8 + i * 8);
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9142u, p));
        }

        public void SendSkillQuickSet(int slot, int mainId, int subId)
        {
            // 12 bytes: slot, mainId, subId.
            if (NetworkManager.Instance == null) return;
            byte[] p = new byte[12];
            BitConverter.GetBytes(slot).CopyTo(p, 0);
            BitConverter.GetBytes(mainId).CopyTo(p, 4);
            BitConverter.GetBytes(subId).CopyTo(p, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9144u, p));
        }

        /// <summary>
        /// Bytes 8..11 are not read. refusal 0 means the row was accepted, and the effect depends on
        /// whether the session already shows the skill above level 0.
        /// </summary>
        void HandleSkillUpFb(byte[] payload)
        {
            if (payload == null || payload.Length < 16) return;
            int mid = BitConverter.ToInt32(payload, 0);
            int sid = BitConverter.ToInt32(payload, 4);
            // The refusal code sits at 12-15.
            int refusal = BitConverter.ToInt32(payload, 12);
            if (refusal == 0)
            {
                // The level is read from the session as it stands now: above 0 plays the level-up
                // effect, 0 plays the learn effect; neither plays without a player transform.
                bool learned = GameSession.SkillLevel(mid, sid) > 0;
                if (player != null) RanCharEffects.PlayAt(
                    learned ? "strSKILL_UP_EFFECT" : "strSKILL_LEARN_EFFECT", player.position, player.rotation);
            }
            else
            {
                var sk = RanSkillTable.Get(mid, sid);
                // Skills missing from the table are named by their ids, such as "12/3".
                string name = sk != null ? sk.Name : $"{mid}/{sid}";
                /* refusal is sGRADE_X in GLCharacter.h:1206-1213 - the reason the row was refused. */
                string why  = RanSkillLearn.RefusalText(refusal);
                RanHudMobile.Instance?.AddChatLine(Tr.F("<color=#FF5555>[สกิล] {0}: {1}</color>", name, why));
                RanHudMobile.Instance?.ShowNotice($"{name}: {why}");
                Debug.Log($"[skills] '{name}' refused: {why} (check {refusal})");
            }
        }

        public void SendStatUpRequest(int statType)
        {
            // The stat type is cut to one byte, so values above 255 wrap.
            if (NetworkManager.Instance == null) return;
            byte[] pkt = new byte[1];
            pkt[0] = (byte)statType;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9116u, pkt));
        }

        void HandleSkillStart(byte[] payload)
        {
            // Layout: caster 0-3, main 4-7, sub 8-11, target 12-15, level 16-19, then optional
            // hand byte, position, scale, record count, rate records and a final emvset byte.
            if (payload == null || payload.Length < 20) return;
            int casterId = BitConverter.ToInt32(payload, 0);
            int mid = BitConverter.ToInt32(payload, 4);
            int sid = BitConverter.ToInt32(payload, 8);

            // The server echoes the local cast back - SkillCastFC sends every nearby
            // client, the caster included.  The activity bar already put the new one on
            // the screen the moment the client predicted it; this echo only name-checks
            // and times that SAME activity.  Pushing a second one would stack two of
            // them - the visible "plays twice".
            if (casterId == RanUnityClient.Network.GameSession.ChaNum)
            {
                var bar = UnityEngine.Object.FindAnyObjectByType<RanUnityClient.UI.Hud.RanSkillBar>();
                if (bar != null) bar.CastAccepted();
                return;
            }
            // Target and level are read only for remote casters.
            int targetId = BitConverter.ToInt32(payload, 12);
            int level    = BitConverter.ToInt32(payload, 16);
            // TYPEREADY is the first byte after sData, the target, the skill id and the
            // gaea id (GLMSG GLMsgSkillFactionCrAdFC, 0x027E): C1/C2/C3, read by
            // GLGaeaClient.cpp:3585 as DxEffSkillCharData::EMCHARINDEX.  A missing byte
            // reads as 2, which is the C2 that the cape and lightning effects are filed under.
            int hand = 2;
            Vector3? at = null;
            // 33 bytes covers the hand byte and the position at 21-32; an all-zero position is
            // treated as no position.
            if (payload.Length >= 33)
            {
                hand = payload[20];
                float x = BitConverter.ToSingle(payload, 21);
                float y = BitConverter.ToSingle(payload, 25);
                float z = BitConverter.ToSingle(payload, 29);
                if (x != 0f || y != 0f || z != 0f) at = new Vector3(x, y, z);
            }
            // Scale sits at 33-36 and defaults to 1 when absent.
            float objScale = payload.Length >= 37 ? BitConverter.ToSingle(payload, 33) : 1f;
            List<(int type, int value)> rate = null;
            // The count at byte 37 sets how many 5-byte records (type byte plus int32) follow from
            // ItemRecordMin; reading stops early when a record no longer fits, and rate stays null
            // with none.
            if (payload.Length >= ItemRecordMin)
            {
                int n = payload[37];
                for (int i = ItemRecordMin, c = 0; c < n && i + 5 <= payload.Length; i += 5, c++)
                    (rate ??= new List<(int, int)>(n)).Add((payload[i], BitConverter.ToInt32(payload, i + 1)));
            }
            int emvset = -1;
            if (payload.Length >= ItemRecordMin)
            {
                // The index uses the declared count even if fewer records fit. Example: count 2
                // puts emvset at ItemRecordMin+10, and -1 stays when that is past the end.
                int idx = ItemRecordMin + payload[37] * 5;
                if (idx < payload.Length) emvset = payload[idx];
            }
            var fx = UnityEngine.Object.FindAnyObjectByType<RanSkillEffects>();
            if (fx != null) fx.PlayRemoteCast(casterId, RanSkillTable.Get(mid, sid), targetId, level, hand, at, objScale, rate, emvset);
        }

        void HandlePlayerPushPull(byte[] payload)
        {
            // Layout: id 0-3, position 4-15, speed 16-19, animate flag 20; the local player and
            // remote players take different paths.
            if (payload == null || payload.Length < 21) return;
            int id = BitConverter.ToInt32(payload, 0);
            var pos = new Vector3(BitConverter.ToSingle(payload, 4), BitConverter.ToSingle(payload, 8),
                                  BitConverter.ToSingle(payload, 12));
            float speed = BitConverter.ToSingle(payload, 16);
            bool animate = payload[20] != 0;
            if (id == RanUnityClient.Network.GameSession.ChaNum)
            {
                PlayerMovement.LocalPlayer?.BeginPushPull(pos, speed, animate);
                return;
            }
            RemotePlayerManager.Instance?.GetPlayer(id)?.PushTo(pos, speed, animate);
        }

        void HandleSkillCancelBrd(byte[] payload)
        {
            // The caster id goes to the static OnCasterGone, not to an instance.
            if (payload == null || payload.Length < 4) return;
            RanSkillEffects.OnCasterGone(BitConverter.ToInt32(payload, 0));
        }

        void HandleSpawnProtect(byte[] p)
        {
            // Layout: character id then protection seconds as a float.
            if (p == null || p.Length < 8) return;
            int id = BitConverter.ToInt32(p, 0);
            float seconds = BitConverter.ToSingle(p, 4);
            // The time is recorded by id before the lookup, even when no nameplate exists for that
            // id.
            PlayerNameplate.RememberSpawnProtect(id, seconds);
            PlayerNameplate nameplate = id == RanUnityClient.Network.GameSession.ChaNum
                ? PlayerNameplate.Local
                : RemotePlayerManager.Instance?.GetPlayer(id)?.Nameplate;
            nameplate?.SetSpawnProtect(seconds);
        }

        void HandleAttackDamage(byte[] payload)
        {
            // Only a zero value at 4-7 is handled; any other value returns at once.
            if (payload == null || payload.Length < 17) return;
            if (BitConverter.ToInt32(payload, 4) != 0) return;     // damage came back
            var fx = UnityEngine.Object.FindAnyObjectByType<RanSkillEffects>();
            if (fx != null && fx.IsCasting)
            {
                Debug.Log("[SkillFX] the server refused the cast - nothing to hit.");
                fx.CancelCast();
            }
            // payload[20] is sSkillFB.emFB (GLMsgSkillFactionCrAdFC::HEADER + sData)
            // and arrives AFTER the 4-byte target id, not in it.
            if (payload.Length >= 21) ShowSkillRefused(payload[20]);
            // sSkillAttackDamageFb carries the skill's remaining reuse delay at the end (once per cast,
            // not per victim), so the gauge shows the value the client must time Q/W/E against - not an
            // estimate, and not the raw proto value either, which would ignore LIMIT_TIME.
            if (payload.Length >= 33)
            {
                float actualDelay = BitConverter.ToSingle(payload, 21);
                int mainId = BitConverter.ToInt32(payload, 25);
                int subId  = BitConverter.ToInt32(payload, 29);
                // The old remaining time is read only so the log can compare it with the server
                // value.
                float before = RanSkillCooldowns.Remaining(mainId, subId);
                RanSkillCooldowns.Resync(mainId, subId, actualDelay);
                Debug.Log($"[SkillFX] cooldown resync {mainId}/{subId} (reason {payload[20]}): "
                        + $"this side had {before:F1}s left, server says {actualDelay:F1}s.");
            }
        }
    }
}
