using System;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of the player-to-player exchange (NetMsgTradeTar*): reads the server's trade
    /// messages, keeps both sides of the exchange window, sends the player's actions and raises events.
    /// </summary>
    public static class RanTradeClient
    {
        /// <summary>
        /// Size of each side's exchange box. Slot numbers from the server outside 0..11 are
        /// dropped, never stored.
        /// </summary>
        public const int Slots = 12;

        // reply kinds
        public const int AnsOk     = 0;
        /// <summary>
        /// This is the answer this client sends for every refusal, whether the player chose it, the
        /// option refused it automatically, or the invitation lapsed.
        /// </summary>
        public const int AnsCancel = 1;
        /// <summary>
        /// This reply and the two after it are only ever received in HandleFb; each gets its own
        /// refusal line naming the other player.
        /// </summary>
        public const int AnsTooFar = 2;
        public const int AnsBusy   = 3;
        public const int AnsDead   = 4;

        // agreement kinds (NetMsgTradeTar_Agree_Result)
        public const int AgreeOk     = 0;
        /// <summary>
        /// A cancelled agreement is read but produces no notice and changes no state.
        /// </summary>
        public const int AgreeCancel = 1;
        public const int AgreeTime   = 2;

        // why the server ended an exchange (NET_MSG_TRADE_CANCEL_TAR_RESULT)
        public const int CancelNormal   = 0;
        /// <summary>
        /// Values with no case here, including CancelNormal itself, fall to the normal cancel line.
        /// </summary>
        public const int CancelOther    = 1;
        public const int CancelMyInven  = 2;
        public const int CancelTarInven = 3;

        /// <summary>An invitation lapses after 30 seconds.</summary>
        public const float InviteSeconds = 30f;

        /// <summary>One person's side of the exchange window as this client sees it.</summary>
        public sealed class Side
        {
            public int                 ChaNum;
            public string              Name = string.Empty;
            public long                Money;
            /// <summary>This player has added what they are putting up.</summary>
            public bool                Lock;
            /// <summary>This player has agreed to the exchange.</summary>
            public bool                Agree;
            /// <summary>
            /// Indexed by the server's slot number, not packed: a removal leaves a gap, and Count
            /// counts only the filled slots.
            /// </summary>
            public readonly GameSession.OwnedItem?[] Box = new GameSession.OwnedItem?[Slots];

            /// <summary>
            /// Clears contents, money, lock and agreement but keeps ChaNum and Name; HandleFb sets
            /// those afresh each time an exchange opens.
            /// </summary>
            public void Reset()
            {
                for (int i = 0; i < Slots; i++) Box[i] = null;
                Money = 0;
                Lock  = false;
                Agree = false;
            }

            /// <summary>Whether the exchange box holds the item with this backing row right now.</summary>
            public bool Holds(long guid)
            {
                // Empty slots are skipped, so an empty box holds nothing and any guid gives false.
                for (int i = 0; i < Slots; i++)
                    if (Box[i] is { } item && item.Guid == guid) return true;
                return false;
            }

            public int Count
            {
                get { int n = 0; for (int i = 0; i < Slots; i++) if (Box[i] != null) n++; return n; }
            }
        }

        public static bool Active { get; private set; }
        public static readonly Side Mine   = new Side();
        public static readonly Side Theirs = new Side();

        // ---- invitation ---------------------------------------------------------------------

        /// <summary>The other player's name is carried so the prompt can say who is asking.</summary>
        public sealed class InviteInfo
        {
            public int    MasterChaNum;
            public string MasterName = string.Empty;
            public float  ExpiresAt;
        }

        /// <summary>A standing invitation awaiting an answer, or null.</summary>
        public static InviteInfo PendingInvite { get; private set; }

        public static event Action Changed;
        public static event Action Opened;
        public static event Action Ended;

        /// <summary>Raised only when an invitation should be put to the player. A refused
        /// invitation is answered and reported, never announced here.</summary>
        public static event Action<InviteInfo> InviteReceived;
        public static event Action InviteCleared;

        /// <summary>
        /// True means the message type belongs to the exchange, even when its payload then fails to
        /// read and is dropped.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_TRADE_TAR:           HandleTar(payload);          return true;
                case NetMsgType.NET_MSG_TRADE_FB:            HandleFb(payload);            return true;
                case NetMsgType.NET_MSG_TRADE_ITEM_REGIST_TAR: HandleRegistTar(payload);   return true;
                case NetMsgType.NET_MSG_TRADE_ITEM_REMOVE_TAR: HandleRemoveTar(payload);   return true;
                case NetMsgType.NET_MSG_TRADE_MONEY_TAR:     HandleMoneyTar(payload);     return true;
                case NetMsgType.NET_MSG_TRADE_LOCK_TAR:      HandleLockTar(payload);       return true;
                case NetMsgType.NET_MSG_TRADE_AGREE_TAR:     HandleAgreeTar(payload);      return true;
                case NetMsgType.NET_MSG_TRADE_COMPLETE_TAR:  HandleCompleteTar();          return true;
                case NetMsgType.NET_MSG_TRADE_CANCEL_TAR:    HandleCancelTar(payload);     return true;
                default:                                     return false;
            }
        }

        // ---- other player's invitation ------------------------------------------------------

        private static void HandleTar(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int masterChaNum)) return;
            if (!ReadStr(p, ref at, out string name))       return;

            // A second invitation while one is already awaiting an answer is refused; the first
            // stands until answered.
            if (PendingInvite != null || Active || RanUnityClient.UI.Hud.RanAtlasWindow.AnyOpen)
            {
                // Refused silently: the player is busy, so no notice is shown and the standing
                // invitation, if any, is left untouched.
                SendAnswer(masterChaNum, accept: false);
                return;
            }
            // Checked only after the busy case, so only an invitation that could otherwise have
            // been shown is reported as refused by the option.
            if (RanGameOptions.RefuseTrade)
            {
                SendAnswer(masterChaNum, accept: false);
                Refuse(RanTextFormat.Boost(RanGameText.Get("TRADE_FB_CANCEL_AUTO"), name));
                return;
            }

            // Stored before InviteReceived is raised, so a listener that answers at once finds it
            // in PendingInvite.
            PendingInvite = new InviteInfo
            {
                MasterChaNum = masterChaNum, MasterName = name,
                ExpiresAt = Time.realtimeSinceStartup + InviteSeconds,
            };
            InviteReceived?.Invoke(PendingInvite);
        }

        // ---- the reply to our own invitation ------------------------------------------------

        private static void HandleFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int targetChaNum)) return;
            if (!ReadInt(p, ref at, out int result))       return;
            // The result is not checked: a missing name leaves it empty and the refusal lines then
            // show it blank.
            ReadStr(p, ref at, out string name);

            // The refusal lines carry the other player's name.
            switch (result)
            {
                case AnsTooFar: Refuse(string.Format(Tr.T("อยู่ห่างจาก {0} เกินไป"), name)); return;
                case AnsBusy:   Refuse(string.Format(Tr.T("{0} กำลังแลกเปลี่ยนกับผู้อื่นอยู่"), name)); return;
                case AnsDead:   Refuse(string.Format(Tr.T("{0} เสียชีวิตอยู่"), name));      return;

                // Any other reply is a refusal.
                default: Refuse(RanTextFormat.Boost(RanGameText.Get("TRADE_FB_CANCEL"), name)); return;

                // This case may come after default in C#; its position does not change which reply
                // reaches it.
                case AnsOk:
                    // A fresh exchange: nothing else may survive into it.
                    Mine.Reset();
                    Theirs.Reset();
                    Mine.ChaNum = GameSession.ChaNum;
                    Mine.Name   = GameSession.Name ?? string.Empty;
                    Theirs.ChaNum = targetChaNum;
                    Theirs.Name   = name ?? string.Empty;
                    Active = true;
                    // Drops any invitation awaiting this player's answer without sending an answer
                    // for it.
                    ClearInvite();
                    // Opened is raised before Changed, so listeners see the window open before the
                    // first redraw of both sides.
                    Opened?.Invoke();
                    Changed?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Mine is tested first. Any other character number, including one from an earlier exchange
        /// that no longer matches, gives null and the message is dropped.
        /// </summary>
        private static Side SideOf(int chaNum)
            => chaNum == Mine.ChaNum ? Mine : chaNum == Theirs.ChaNum ? Theirs : null;

        private static void HandleRegistTar(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (at + 1 > p.Length)                   return;
            // The slot is one unsigned byte, 0..255; only 0..11 survives the range check below.
            int slot = p[at++];
            // A record that will not read is treated as not received at all.
            if (!WorldNet.TryReadItemRecord(p, ref at, -1, out GameSession.OwnedItem item)) return;

            var side = SideOf(chaNum);
            if (side == null || slot < 0 || slot >= Slots) return;
            side.Box[slot] = item;
            // Any change to the exchange withdraws both agreements.
            Mine.Agree = false; Theirs.Agree = false;
            Changed?.Invoke();
        }

        private static void HandleRemoveTar(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (at + 1 > p.Length)                   return;
            int slot = p[at++];
            var side = SideOf(chaNum);
            if (side == null || slot < 0 || slot >= Slots) return;
            side.Box[slot] = null;
            Mine.Agree = false; Theirs.Agree = false;
            // Unlike an added item, a removed item or changed money unlocks both sides, so both
            // must lock again before agreeing.
            Mine.Lock  = false; Theirs.Lock  = false;
            Changed?.Invoke();
        }

        private static void HandleMoneyTar(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadLong(p, ref at, out long money)) return;
            var side = SideOf(chaNum);
            if (side == null) return;
            side.Money = money;
            Mine.Agree = false; Theirs.Agree = false;
            Mine.Lock  = false; Theirs.Lock  = false;
            Changed?.Invoke();
        }

        private static void HandleLockTar(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            var side = SideOf(chaNum);
            if (side == null) return;
            // The lock is set only by the server's echo; Lock() itself changes nothing locally.
            side.Lock = true;
            Mine.Agree = false; Theirs.Agree = false;
            Changed?.Invoke();
        }

        private static void HandleAgreeTar(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int result)) return;

            // A timeout is reported; any other result but an agreement is ignored.
            if (result == AgreeTime) { Refuse(RanGameText.Get("TRADE_AGREE_TIME")); return; }
            // A timeout is reported but leaves both agreement flags as they are.
            if (result != AgreeOk)     return;

            var side = SideOf(chaNum);
            if (side == null) return;
            // Agreement is likewise set only by the server's echo, for either side.
            side.Agree = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// The completion message carries nothing that is read; the exchange is simply closed.
        /// </summary>
        private static void HandleCompleteTar()
        {
            Print(RanGameText.Get("TRADE_COMPLETE"));
            End();
        }

        private static void HandleCancelTar(byte[] p)
        {
            int at = 0;
            // The result is not checked: a short payload leaves it 0 and shows the normal cancel
            // line.
            ReadInt(p, ref at, out int result);
            switch (result)
            {
                case CancelOther:    Refuse(RanGameText.Get("TRADE_CANCEL_OTHER"));    break;
                // The full-bag line is followed by the bag's usable-cell count.
                case CancelMyInven:  Refuse(RanGameText.Get("TRADE_CANCEL_MYINVEN")  + "\n"
                                            + Tr.F("(ช่องที่เปิดใช้ได้ {0}/300 - ขยายด้วยบัตรเพิ่มความจุเป้)", GameSession.UsableCells)); break;
                // The other player's bag carries no figure - it belongs to them.
                case CancelTarInven: Refuse(RanGameText.Get("TRADE_CANCEL_TARINVEN") + "\n"
                                            + Tr.T("(นับเฉพาะช่องที่อีกฝ่ายเปิดใช้แล้ว - หน้าที่ยังไม่ขยายไม่นับ)")); break;
                default:             Refuse(RanGameText.Get("TRADE_CANCEL_NORMAL"));   break;
            }
            End();
        }

        private static void End()
        {
            // Taken before clearing, so Ended is raised once for an open exchange. A cancel or
            // completion arriving with none open still resets both sides and raises Changed, but
            // not Ended.
            bool was = Active;
            Active = false;
            Mine.Reset();
            Theirs.Reset();
            Changed?.Invoke();
            if (was) Ended?.Invoke();
        }

        // ---- actions ------------------------------------------------------------------------

        /// <summary>Ask another player to exchange.</summary>
        public static void Request(int targetChaNum)
        {
            // Refused while an exchange is open, for non-positive numbers, and for the player's
            // own number.
            if (Active || targetChaNum <= 0 || targetChaNum == GameSession.ChaNum) return;
            Send(NetMsgType.NET_MSG_TRADE_REQ, new RanStorageClient.Writer().Int(targetChaNum).ToArray());
        }

        /// <summary>Answer a standing invitation.</summary>
        public static void AnswerInvite(bool accept)
        {
            var invite = PendingInvite;
            if (invite == null) return;
            // The answer is sent before the invitation is cleared, so InviteCleared listeners run
            // after it has gone out.
            SendAnswer(invite.MasterChaNum, accept);
            ClearInvite();
        }

        private static void SendAnswer(int masterChaNum, bool accept) =>
            Send(NetMsgType.NET_MSG_TRADE_TAR_ANS,
                 new RanStorageClient.Writer().Int(masterChaNum).Int(accept ? AnsOk : AnsCancel).ToArray());

        /// <summary>Put one of the player's own backpack rows up for exchange.</summary>
        public static void RegistItem(long guid)
        {
            // Only the guid is sent; the box changes only when the server answers with
            // NET_MSG_TRADE_ITEM_REGIST_TAR.
            if (!Active || Mine.Lock) return;
            Send(NetMsgType.NET_MSG_TRADE_ITEM_REGIST, new RanStorageClient.Writer().Long(guid).ToArray());
        }

        public static void RemoveItem(long guid)
        {
            if (!Active || Mine.Lock) return;
            Send(NetMsgType.NET_MSG_TRADE_ITEM_REMOVE, new RanStorageClient.Writer().Long(guid).ToArray());
        }

        /// <summary>The whole consignment at once, as <c>int64</c>.</summary>
        public static void SetMoney(long money)
        {
            // Zero is allowed and withdraws any money offered; the amount replaces the previous
            // one rather than adding to it.
            if (!Active || Mine.Lock || money < 0) return;
            Send(NetMsgType.NET_MSG_TRADE_MONEY, new RanStorageClient.Writer().Long(money).ToArray());
        }

        public static void Lock()
        {
            if (!Active || Mine.Lock) return;
            Send(NetMsgType.NET_MSG_TRADE_LOCK, Array.Empty<byte>());
        }

        /// <summary>Agreement needs both sides locked and is sent only once.</summary>
        public static void Agree()
        {
            // Mine.Agree turns true only when the server echoes the agreement.
            if (!Active || !Mine.Lock || !Theirs.Lock || Mine.Agree) return;
            Send(NetMsgType.NET_MSG_TRADE_AGREE, Array.Empty<byte>());
        }

        public static void Cancel()
        {
            if (!Active) return;
            Send(NetMsgType.NET_MSG_TRADE_CANCEL, Array.Empty<byte>());
        }

        /// <summary>An invitation ignored for long enough lapses on its own as a refusal.</summary>
        public static void TickInvite()
        {
            // This is the only lapse check in this class, so it must be called regularly.
            // realtimeSinceStartup ignores Time.timeScale, so pausing game time does not stop the
            // countdown.
            if (PendingInvite != null && Time.realtimeSinceStartup >= PendingInvite.ExpiresAt)
                AnswerInvite(accept: false);
        }

        private static void ClearInvite()
        {
            if (PendingInvite == null) return;
            PendingInvite = null;
            InviteCleared?.Invoke();
        }

        // ---- wire helpers and presentation --------------------------------------------------

        private static void Send(NetMsgType type, byte[] body)
        {
            // With no network manager the action is dropped without notice.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>A trade notice - shown in chat and as a notice.</summary>
        public static void Print(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(text, RanChatType.No);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>A refusal, shown in chat in the refusal colour and as a notice.</summary>
        public static void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // ToHtmlStringRGB gives six hex digits with no leading '#', hence the prefix below.
            // The colour tag goes only into chat; the notice gets the plain text.
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }

        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // On failure v is 0 and the cursor is unchanged, so a caller that ignores the result
            // reads 0.
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4;
            return true;
        }

        private static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at); at += 8;
            return true;
        }

        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            // The string is a 2-byte length followed by that many UTF-8 bytes. A length of 3 moves
            // the cursor by 5. The cursor has already moved past the length when the body check
            // fails.
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            // A zero length is valid and gives an empty string.
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }
    }
}
