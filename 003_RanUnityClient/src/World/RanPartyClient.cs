/*
 * Keeps the client's picture of one party (id, master, loot rule, goal, name, members and nearby
 * party tags) in static state. Only the handlers that Handle dispatches incoming packets to update
 * that state, and the UI reads it through properties and the Changed, GoalChanged and invite
 * events. Outgoing requests are built with the nested Writer and go out through Send, usually
 * after an InParty or IsMaster check. Most party-scoped packets are dropped unless their id
 * matches PartyId. With CoalesceStats on, hp and position updates reach subscribers only when
 * FlushStats runs. OnWorldAttached should run on every world entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Party (ปาร์ตี้): an ordinary party of up to 8 players. Invite / accept /
    /// leave / kick / pass leadership / dissolve, the party's loot & money rule,
    /// per-member HP and position, the party goal, the party finder and the
    /// item distribution roll.
    /// </summary>
    public static class RanPartyClient
    {
        // ---- public limits / reply codes ------------------------------

        /// <summary>Largest party size.</summary>
        public const int MaxMembers = 8;

        /// <summary>Invitation (lure) reply codes.</summary>
        public const int LureOk           = 0;
        /// <summary>
        /// HandleLureFb shows each nonzero result as a refusal line. Only codes 1, 2 and 3 put the
        /// invitee's name into the text.
        /// </summary>
        public const int LureRefuse       = 1;
        public const int LureFull         = 2;
        public const int LureOther        = 3;
        public const int LureNoChar       = 4;
        public const int LureOpt          = 5;
        public const int LureOtherSchool  = 6;
        public const int LureClubBattle   = 7;
        public const int LureCtf          = 8;
        public const int LureTimeOver     = 9;
        public const int LureCreateFail   = 10;

        /// <summary>Party error codes.</summary>
        public const int ErrorOk             = 0;
        /// <summary>
        /// HandleError shows a refusal line for most of these codes. Codes 2, 3 and 4 may instead
        /// wipe the party state, and 0 or any unlisted code does nothing.
        /// </summary>
        public const int ErrorNoChar         = 1;
        public const int ErrorNoParty        = 2;
        public const int ErrorNoExpedition   = 3;
        public const int ErrorNoMember       = 4;
        public const int ErrorNoMaster       = 5;
        public const int ErrorLinkFullParty  = 6;
        public const int ErrorLureFullParty  = 7;
        public const int ErrorLinkRejoin     = 8;
        public const int ErrorLureRejoin     = 9;
        public const int ErrorLinkClubBattle = 10;
        public const int ErrorLureClubBattle = 11;
        public const int ErrorLinkCtf        = 12;
        public const int ErrorLureCtf        = 13;
        public const int ErrorOtherSchool    = 14;
        public const int ErrorPrison         = 15;

        /// <summary>Why a member left the party.</summary>
        public const int ActionNone    = 0;
        /// <summary>Leader removed one member.</summary>
        public const int ActionBan     = 1;
        /// <summary>Member left of their own accord.</summary>
        public const int ActionSecede  = 2;

        // Item distribution (tender) opcodes.
        private const uint MsgTenderAdd      = 9840;
        /// <summary>
        /// These raw numbers are cast to NetMsgType in Handle and Send. A bid is sent automatically
        /// for mode 5 tenders, and an incoming bid is claimed by Handle without action. Transfer
        /// and junk go out from the master's TenderTransfer and TenderJunk, and junk also arrives
        /// as a broadcast.
        /// </summary>
        private const uint MsgTenderBid      = 9841;
        private const uint MsgTenderFb       = 9842;
        private const uint MsgTenderJunk     = 9843;
        private const uint MsgTenderTransfer = 9844;

        // Party finder, join request, party name and warp opcodes.
        private const uint MsgFinderListReq   = 9860;
        private const uint MsgFinderList      = 9861;
        private const uint MsgJoinAskReq      = 9862;
        private const uint MsgJoinAskToMaster = 9863;
        private const uint MsgJoinAskAnswer   = 9864;
        private const uint MsgJoinAskFb       = 9865;
        private const uint MsgSetName         = 9866;
        private const uint MsgNameBrd         = 9867;
        private const uint MsgWarpReq         = 9997;
        private const uint MsgWarpFb          = 9989;

        // ---- state ----------------------------------------------------

        public static int PartyId { get; private set; }
        /// <summary>
        /// This is the leader's character number. HandleNew, HandleAuthority and HandleOptionBrd
        /// set it, and IsMaster compares it with GameSession.ChaNum.
        /// </summary>
        public static int MasterChaNum { get; private set; }
        /// <summary>
        /// This is the loot, money and filter rule. Invite sends it with every invitation, so the
        /// invitee is offered our current rule.
        /// </summary>
        public static RanPartyOption Option { get; private set; } = RanPartyOption.Default;
        /// <summary>Party name (empty when there is no party).</summary>
        public static string PartyName { get; private set; } = string.Empty;

        /// <summary>Current members, master first.</summary>
        public static readonly List<Member> Members = new List<Member>();

        /// <summary>The invitation waiting for an answer, or null.</summary>
        public static InviteInfo PendingInvite { get; private set; }

        // Party tags broadcast for nearby characters: chaNum -> (party id, flags).
        private static readonly Dictionary<int, (int partyId, int flags)> tags =
            new Dictionary<int, (int partyId, int flags)>();

        // ---- mini goal ------------------------------------------------

        /// <summary>Party goal kinds; valid goals lie below <see cref="GoalNSize"/>.</summary>
        public const int GoalNone  = 0;
        public const int GoalLevel = 1;
        public const int GoalBoss  = 2;
        public const int GoalEvent = 3;
        public const int GoalOther = 4;
        public const int GoalNSize = 5;

        /// <summary>
        /// This value always stays inside 0..GoalNSize-1. HandleNew and SetGoal turn any
        /// out-of-range value into GoalNone before storing it, and Reset sets GoalNone.
        /// </summary>
        public static int Goal { get; private set; } = GoalNone;
        public static string GoalNote { get; private set; } = string.Empty;

        /// <summary>Fired when the party's goal changes.</summary>
        public static event System.Action GoalChanged;

        /// <summary>The bare goal word (localised), no note appended.</summary>
        public static string GoalWord(int goal)
        {
            // Each of 1 to 4 maps to its own word. GoalNone, and any value outside the valid
            // range, gets the not-set word.
            switch (goal)
            {
                case GoalLevel: return Tr.T("เก็บเวล");
                case GoalBoss:  return Tr.T("ล่าบอส");
                case GoalEvent: return Tr.T("กิจกรรม");
                case GoalOther: return Tr.T("อื่นๆ");
                default:        return Tr.T("ยังไม่ตั้งเป้าหมาย");
            }
        }

        /// <summary>
        /// The goal as one display line - the word followed by the free-text note.
        /// </summary>
        public static string GoalLine(int goal, string note)
        {
            string word = GoalWord(goal);
            // Example: GoalBoss with the note "tonight" gives the boss word, a spaced dash, then
            // "tonight". A null or empty note gives the word alone.
            return string.IsNullOrEmpty(note) ? word : word + " - " + note;
        }

        /// <summary>
        /// Fires after roster, leader, option, name and goal changes. It also fires for hp and
        /// position updates through MarkStats and FlushStats, and subscribers can read StatsOnly to
        /// tell the two apart.
        /// </summary>
        public static event Action Changed;
        /// <summary>A party invitation arrived. Not modal - shown for a while.</summary>
        public static event Action<InviteInfo> InviteReceived;
        /// <summary>
        /// Fires only when a pending invite is actually removed: by an answer, by expiry, by a new
        /// roster or by Reset. ClearInvite stays silent when nothing was pending.
        /// </summary>
        public static event Action InviteCleared;

        public static bool InParty => PartyId != 0;
        /// <summary>
        /// Example: in party 42 with MasterChaNum 1001, we are master only while GameSession.ChaNum
        /// is 1001. Without a party this is false regardless of MasterChaNum.
        /// </summary>
        public static bool IsMaster => InParty && MasterChaNum == GameSession.ChaNum;

        /// <summary>Find a member by character number, or null.</summary>
        public static Member Find(int chaNum)
        {
            // Linear scan that returns the first entry with that number. HandleAdd never adds a
            // second entry for a number already in the list.
            foreach (Member m in Members)
            {
                if (m.ChaNum == chaNum)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>Our own member entry, or null when not in a party.</summary>
        public static Member Self => Find(GameSession.ChaNum);

        /// <summary>
        /// True when <paramref name="chaNum"/> is one of our party mates, either in
        /// the member list or tagged with our party id by the party broadcast.
        /// </summary>
        public static bool IsPartyMate(int chaNum)
        {
            // We are never counted as our own mate, and nobody is a mate while we have no party.
            if (!InParty || chaNum == GameSession.ChaNum)
            {
                return false;
            }
            if (Find(chaNum) != null)
            {
                return true;
            }
            // Characters outside the roster count when the last HandleBrd tag for them carries our
            // party id. A tag with another id, or no tag at all, gives false.
            return tags.TryGetValue(chaNum, out var t) && t.partyId == PartyId;
        }

        /// <summary>
        /// Is <paramref name="chaNum"/> the party master?
        /// </summary>
        public static bool IsPartyMaster(int chaNum)
        {
            // Only the number is compared, so an offline master still counts.
            return InParty && chaNum == MasterChaNum;
        }

        /// <summary>
        /// Party mates present on the map we are on right now, as minimap
        /// coordinates, with a flag for the master.
        /// </summary>
        public static void CollectMinimapDots(List<(Vector2 worldPos, bool master)> into)
        {
            // The caller's list is cleared first, so an empty result means no dots rather than
            // dots left over from a previous call.
            into.Clear();
            if (!InParty)
            {
                return;
            }

            int mapId = GameSession.MapId;
            foreach (Member m in Members)
            {
                // Skipped are ourselves, anyone whose position went stale after a map move
                // (HasPosition false), and anyone on another map. That includes offline members,
                // whose MapId HandleNew sets to -1.
                if (m.ChaNum == GameSession.ChaNum || !m.HasPosition || m.MapId != mapId)
                {
                    continue;
                }

                // Maps without usable bounds give no dot.
                if (RanMapAxis.TryMinimapUv(mapId, m.Position, out Vector2 worldPos))
                {
                    // The flag lets the minimap draw the leader's dot differently from the others.
                    into.Add((worldPos, m.ChaNum == MasterChaNum));
                }
            }
        }

        /// <summary>
        /// The character this party state belongs to; a different character
        /// entering the world wipes the state of the previous one.
        /// </summary>
        private static int ownerChaNum;

        /// <summary>
        /// Call this on each world entry. A ChaNum different from the last owner, including the
        /// very first entry when the owner is still 0, wipes everything through Reset before the
        /// new owner is recorded. The same character keeps its party but drops all nearby tags, and
        /// asks the server to refresh the roster.
        /// </summary>
        public static void OnWorldAttached()
        {
            if (ownerChaNum != GameSession.ChaNum)
            {
                Reset();
                ownerChaNum = GameSession.ChaNum;
            }
            tags.Clear();
            if (InParty)
            {
                SendRefreshReq();
            }
        }

        /// <summary>Forget party state when the link drops or the character changes.</summary>
        public static void Reset()
        {
            // Every field is cleared before GoalChanged and Changed fire, so subscribers see the
            // whole empty state. ClearInvite fires InviteCleared first if an invite was pending,
            // and both later events fire even when there was no party.
            PartyId = 0;
            PartyName = string.Empty;
            Goal = GoalNone;
            GoalNote = string.Empty;
            MasterChaNum = 0;
            Option = RanPartyOption.Default;
            Members.Clear();
            tags.Clear();
            ClearInvite();
            GoalChanged?.Invoke();
            Changed?.Invoke();
        }

        /// <summary>Handle a party packet. Returns false when the message is not a party packet.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // NET_MSG_* enum members and the raw opcode constants share one switch by casting.
            // True means the packet was consumed here, including the tender bid, which is claimed
            // without any action. QBOX options are passed to RanQBoxOption, and any other type
            // returns false so the caller can route it elsewhere.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PARTY_INVITE_TAR:    HandleInviteTar(payload); return true;
                case NetMsgType.NET_MSG_PARTY_LURE_FB:       HandleLureFb(payload);    return true;
                case NetMsgType.NET_MSG_PARTY_ERROR:         HandleError(payload);     return true;
                case NetMsgType.NET_MSG_PARTY_NEW:           HandleNew(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_ADD:           HandleAdd(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_DEL:           HandleDel(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_DISSOLVE:      HandleDissolve(payload);  return true;
                case NetMsgType.NET_MSG_PARTY_AUTHORITY:     HandleAuthority(payload); return true;
                case NetMsgType.NET_MSG_PARTY_MBR_UPDATE:    HandleMbrUpdate(payload); return true;
                case NetMsgType.NET_MSG_PARTY_MBR_MOVEMAP:   HandleMbrMoveMap(payload);return true;
                case NetMsgType.NET_MSG_PARTY_BRD:           HandleBrd(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_OPTION_BRD:    HandleOptionBrd(payload); return true;
                case NetMsgType.NET_MSG_PARTY_QBOX_OPTION_BRD: RanQBoxOption.HandleBrd(payload); return true;
                case NetMsgType.NET_MSG_PARTY_MBR_PICKUP_BRD: HandlePickupBrd(payload); return true;
                // ---- party finder, join requests, name, warp ----
                case (NetMsgType)MsgFinderList:              HandleFinderList(payload);  return true;
                case (NetMsgType)MsgJoinAskToMaster:         HandleJoinAskToMaster(payload); return true;
                case (NetMsgType)MsgJoinAskFb:               HandleJoinAskFb(payload);   return true;
                case (NetMsgType)MsgNameBrd:                 HandleNameBrd(payload);     return true;
                case (NetMsgType)MsgWarpFb:                  HandleWarpFb(payload);      return true;
                case NetMsgType.NET_MSG_PARTY_GOAL_BRD:      HandleGoalBrd(payload);     return true;
                // ---- item distribution ----
                case (NetMsgType)MsgTenderAdd:   HandleTenderAdd(payload);  return true;
                case (NetMsgType)MsgTenderBid:   return true;
                case (NetMsgType)MsgTenderFb:    HandleTenderFb(payload);   return true;
                case (NetMsgType)MsgTenderJunk:  HandleTenderJunk(payload); return true;
                default:                                     return false;
            }
        }

        // ---- incoming ---------------------------------------------------

        private static void HandleInviteTar(byte[] p)
        {
            // Wire order is party id, token, master, timeout seconds, master name, then item,
            // money and filter. A short packet is dropped without sending any reply.
            int at = 0;
            if (!ReadInt(p, ref at, out int partyId))  return;
            if (!ReadInt(p, ref at, out int token))    return;
            if (!ReadInt(p, ref at, out int master))   return;
            if (!ReadInt(p, ref at, out int timeout))  return;
            if (!ReadStr(p, ref at, out string name))  return;
            if (!ReadInt(p, ref at, out int item))     return;
            if (!ReadInt(p, ref at, out int money))    return;
            if (!ReadInt(p, ref at, out int filter))   return;

            // ExpiresAt uses realtimeSinceStartup, so timeScale does not stretch it. A timeout of
            // 0 or less still gives one second. Example: an invite received at 100.0 with timeout
            // 30 expires at 130.0.
            var inv = new InviteInfo
            {
                PartyId = partyId,
                Token = token,
                MasterChaNum = master,
                MasterName = name,
                Option = new RanPartyOption(item, money, filter),
                ExpiresAt = Time.realtimeSinceStartup + Mathf.Max(1, timeout),
            };

            // One offer at a time: the same master may renew the offer, while
            // another master is refused as long as the pending one is still live.
            if (PendingInvite != null && PendingInvite.MasterChaNum == inv.MasterChaNum)
            {
                // When the same master sends again, the newer offer replaces the older one and is
                // shown afresh, even if the old one had already expired.
                PendingInvite = inv;
                InviteReceived?.Invoke(inv);
                return;
            }
            // A live offer from another master makes the new offer get an immediate refusal,
            // carrying the default rule. An expired offer falls through and is replaced.
            if (PendingInvite != null && Time.realtimeSinceStartup < PendingInvite.ExpiresAt)
            {
                SendInviteAnswer(inv, accept: false);
                return;
            }

            // Auto-refuse option.
            if (RanGameOptions.RefuseParty)
            {
                // The auto-refuse option answers the master and prints a refusal line naming them.
                // The invite is never stored or shown.
                SendInviteAnswer(inv, accept: false);
                Refuse(RanTextFormat.Boost(RanGameText.Get("PARTY_LURE_REFUSE_AUTO"), name));
                return;
            }

            // This line is reached only when no invite is pending or the pending one has expired.
            PendingInvite = inv;
            InviteReceived?.Invoke(inv);
        }

        private static void HandleLureFb(byte[] p)
        {
            int at = 0;
            // Result and invitee are required, but the name is optional. A missing or empty name
            // is taken from the nearby player's display name, and stays empty when that player is
            // unknown.
            if (!ReadInt(p, ref at, out int result)) return;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            ReadStr(p, ref at, out string name);

            if (string.IsNullOrEmpty(name))
            {
                name = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.DisplayName ?? string.Empty;
            }

            // Codes not listed, LureOk included, print nothing. Only codes 1, 2 and 3 put the name
            // into the text.
            switch (result)
            {
                case LureCreateFail: Refuse(RanGameText.Get("EMPARTY_LURE_CREATE_FAIL")); break;
                case LureRefuse:     Refuse(RanTextFormat.Boost(RanGameText.Get("PARTY_LURE_REFUSE"), name)); break;
                case LureFull:       Refuse(RanTextFormat.Boost(RanGameText.Get("PARTY_LURE_FULL"), name)); break;
                case LureOther:      Refuse(RanTextFormat.Boost(RanGameText.Get("PARTY_LURE_OTHER"), name)); break;
                case LureOtherSchool:Refuse(RanGameText.Get("EMPARTY_LURE_OTHERSCHOOL")); break;
                case LureClubBattle: Refuse(RanGameText.Get("EMPARTY_LURE_CLUBBATTLE")); break;
                case LureCtf:        Refuse(RanGameText.Get("EMPARTY_LURE_CTF")); break;
                case LureTimeOver:   Refuse(RanGameText.Get("EMPARTY_LURE_TIME_OVER")); break;
                case LureNoChar:     Refuse(RanGameText.Get("EMPARTY_LINK_LURE_FB_NOCHAR")); break;
                case LureOpt:        Refuse(RanGameText.Get("PARTY_OPTION_CHANGE_FAIL")); break;
                    // LureOk: the invitation is in the air - no line.
            }
        }

        private static void HandleError(byte[] p)
        {
            int at = 0;
            // The name is optional. Only the lure-full and link-rejoin codes put it into their
            // text.
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int result))  return;
            ReadStr(p, ref at, out string name);

            switch (result)
            {
                case ErrorNoChar:         Refuse(RanGameText.Get("EMPARTY_LINK_JOIN_FB_NOCHAR")); break;
                case ErrorNoMaster:       Refuse(RanGameText.Get("EMPARTY_LINK_JOIN_FB_NOMASTER")); break;
                case ErrorLinkFullParty:  Refuse(RanGameText.Get("EMPARTY_LINK_JOIN_FB_FULL")); break;
                case ErrorLureFullParty:  Refuse(RanTextFormat.Boost(RanGameText.Get("PARTY_LURE_FULL"), name)); break;
                case ErrorLinkRejoin:     Refuse(RanTextFormat.Boost(RanGameText.Get("PARTY_LURE_OTHER"), name)); break;
                case ErrorLureRejoin:     Refuse(RanGameText.Get("EMPARTY_LINK_JOIN_FB_REJOIN")); break;
                // The link and lure variants of the club-battle and CTF errors share one text
                // each.
                case ErrorLinkClubBattle:
                case ErrorLureClubBattle: Refuse(RanGameText.Get("EMPARTY_LINK_JOIN_FB_CLUBBATTLE")); break;
                case ErrorLinkCtf:
                case ErrorLureCtf:        Refuse(RanGameText.Get("EMPARTY_LURE_CTF")); break;
                case ErrorOtherSchool:    Refuse(RanGameText.Get("EMPARTY_LINK_JOIN_FB_OTHERSCHOOL")); break;
                case ErrorPrison:         Refuse(RanGameText.Get("PARTY_INVITE_PRISION_LIMIT")); break;

                // These drop the party, but only when they name our party (or none):
                // a stale reply about another party must not wipe a live one.
                case ErrorNoParty:
                case ErrorNoExpedition:
                case ErrorNoMember:
                    // Example: in party 42, an error naming party 17 is ignored, while one naming
                    // 42 or 0 resets. With no party, any of these codes resets, which also drops a
                    // pending invite.
                    if (InParty && partyId != 0 && partyId != PartyId)
                    {
                        Debug.Log($"[party] error {result} names party #{partyId}, not ours (#{PartyId}) - ignored.");
                        break;
                    }
                    Reset();
                    break;
            }
        }

        /// <summary>
        /// NET_MSG_PARTY_NEW: the full roster, then an optional goal block and an
        /// optional block of offline members.
        /// </summary>
        private static void HandleNew(byte[] p)
        {
            // Wire order is party id, master, item, money, filter, a member count and that many
            // member records. After them come the optional goal block and the optional offline
            // block.
            int at = 0;
            if (!ReadInt(p, ref at, out int partyId))  return;
            if (!ReadInt(p, ref at, out int master))   return;
            if (!ReadInt(p, ref at, out int item))     return;
            if (!ReadInt(p, ref at, out int money))    return;
            if (!ReadInt(p, ref at, out int filter))   return;
            if (!ReadInt(p, ref at, out int count))    return;

            // Parse the roster into a staging list: a truncated record leaves the
            // shown list alone.
            var incoming = new List<Member>(count);
            // A member record that runs past the end abandons the whole packet before any state
            // has changed.
            for (int i = 0; i < count; i++)
            {
                Member m = ReadMember(p, ref at);
                if (m == null)
                {
                    return;
                }
                // The roster carries no position; keep the one we already hold.
                Member kept = Find(m.ChaNum);
                // Example: member 1001 had a position from an earlier MBR_UPDATE, so the new
                // record for 1001 keeps it. A newcomer stays without a position until its first
                // update.
                if (kept != null && kept.HasPosition)
                {
                    m.Position = kept.Position;
                    m.HasPosition = true;
                }
                incoming.Add(m);
            }

            // These defaults keep the current goal, note and name when the roster is for the party
            // we already track.
            int incomingGoal = Goal;
            string incomingGoalNote = GoalNote;
            string incomingName = PartyName;

            // A roster for a different party, for example right after joining, starts with no goal
            // and no name unless the goal block supplies them.
            if (partyId != PartyId)
            {
                incomingGoal = GoalNone;
                incomingGoalNote = string.Empty;
                incomingName = string.Empty;
            }

            // Optional goal block: goal, note and party name.
            if (ReadInt(p, ref at, out int goal) && ReadStr(p, ref at, out string goalNote))
            {
                // An out-of-range goal becomes GoalNone. The party name is a third, separately
                // optional string, so a packet with goal and note but no name keeps the name
                // chosen above.
                incomingGoal = goal >= GoalNone && goal < GoalNSize ? goal : GoalNone;
                incomingGoalNote = goalNote ?? string.Empty;
                if (ReadStr(p, ref at, out string incomingNote))
                {
                    incomingName = incomingNote ?? string.Empty;
                }
            }

            // Optional trailing block of offline members.
            if (ReadInt(p, ref at, out int offCount) && offCount > 0 && offCount <= MaxMembers)
            {
                // A count of 0, a negative count or a count above MaxMembers skips the block. A
                // truncated offline record stops the loop but keeps the offline entries already
                // read. Offline entries get MapId -1 and zero bars.
                for (int i = 0; i < offCount; i++)
                {
                    Member off = ReadMember(p, ref at);
                    if (off == null)
                    {
                        break;
                    }
                    off.Offline = true;
                    off.MapId = -1;
                    off.Hp = off.MaxHp = off.Mp = off.MaxMp = 0;
                    incoming.Add(off);
                }
            }

            // State is replaced only here, after parsing, so a failed parse above never leaves a
            // half-updated roster. goalChanged compares old and new values before assignment, so
            // GoalChanged fires only on a real change, while Changed always fires.
            PartyId = partyId;
            MasterChaNum = master;
            Option = new RanPartyOption(item, money, filter);
            Members.Clear();
            Members.AddRange(incoming);
            bool goalChanged = Goal != incomingGoal || GoalNote != incomingGoalNote;
            Goal = incomingGoal;
            GoalNote = incomingGoalNote;
            PartyName = incomingName;
            // Any pending invitation is dropped once a roster arrives.
            ClearInvite();
            if (goalChanged)
            {
                GoalChanged?.Invoke();
            }
            Changed?.Invoke();
            Debug.Log($"[party] #{PartyId}: {Members.Count} member(s), master {MasterChaNum}, goal {Goal}.");
        }

        private static void HandleAdd(byte[] p)
        {
            int at = 0;
            // The packet is dropped if it names another party, repeats a member, or the list
            // already holds MaxMembers entries. Offline entries count towards that limit.
            if (!ReadInt(p, ref at, out int partyId)) return;
            Member m = ReadMember(p, ref at);
            if (m == null) return;
            if (partyId != PartyId) return;
            if (Find(m.ChaNum) != null) return;
            if (Members.Count >= MaxMembers) return;

            Members.Add(m);
            Changed?.Invoke();
        }

        private static void HandleDel(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int chaNum))  return;
            if (!ReadInt(p, ref at, out int action))  return;

            if (partyId != PartyId) return;

            // Our own removal clears all party state through Reset before the message prints, so
            // the UI is already empty when it appears. ActionNone prints nothing.
            if (chaNum == GameSession.ChaNum)
            {
                Reset();
                switch (action)
                {
                    case ActionBan:    Print(RanGameText.Get("PARTY_BAN_SELF_RESULT")); break;
                    case ActionSecede: Print(RanGameText.Get("PARTY_QUIT_SELF_RESULT")); break;
                }
                return;
            }

            // IsMaster tells whether we were the one who did the kicking.
            Member member = Find(chaNum);
            // This is read before the removal. True means we hold the lead, so a ban is reported
            // as our own kick rather than another leader's.
            bool leaderDid = IsMaster;

            if (member != null)
            {
                switch (action)
                {
                    case ActionBan:    Print(RanTextFormat.Boost(RanGameText.Get(leaderDid ? "PARTY_BAN_MASTER_RESULT" : "PARTY_BAN_OTHER_RESULT"), member.Name)); break;
                    case ActionSecede: Print(RanTextFormat.Boost(RanGameText.Get("PARTY_QUIT_OTHER_RESULT"), member.Name)); break;
                    // ActionNone: silent removal, nothing to say.
                }
                // A number not in the list is not removed from it, but its tag is still dropped
                // and Changed still fires.
                Members.Remove(member);
            }
            tags.Remove(chaNum);
            Changed?.Invoke();
        }

        private static void HandleDissolve(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (partyId != PartyId) return;
            Reset();
            Print(RanGameText.Get("PARTY_DISSOLVE_RESULT"));
        }

        private static void HandleAuthority(byte[] p)
        {
            int at = 0;
            // The fields are the new master, the old master, then an optional name for the old
            // master.
            if (!ReadInt(p, ref at, out int partyId))    return;
            if (!ReadInt(p, ref at, out int newMaster))  return;
            if (!ReadInt(p, ref at, out int oldMaster))  return;
            ReadStr(p, ref at, out string oldName);      // optional

            if (partyId != PartyId) return;

            // Swap the old and new master's places in the list.
            int iNew = Members.FindIndex(m => m.ChaNum == newMaster);
            // Example: [A master, B, C] with C taking over becomes [C, B, A], so the new master
            // takes the old one's slot. If either member is missing, no swap happens, but
            // MasterChaNum still changes.
            int iOld = Members.FindIndex(m => m.ChaNum == oldMaster);
            if (iNew >= 0 && iOld >= 0)
            {
                (Members[iOld], Members[iNew]) = (Members[iNew], Members[iOld]);
            }
            MasterChaNum = newMaster;

            Member nm = Find(newMaster);
            // The fallback looks the old master up by number, so the swap above does not affect
            // which entry it finds.
            if (string.IsNullOrEmpty(oldName))
            {
                oldName = Find(oldMaster)?.Name ?? string.Empty;
            }
            Print(RanTextFormat.Boost(
                RanGameText.Get("PARTY_AUTHORITY_CHANGE"),
                oldName,
                nm?.Name ?? string.Empty));
            Changed?.Invoke();
        }

        private static void HandleMbrUpdate(byte[] p)
        {
            int at = 0;
            // Wire order is party, member, position x y z, then hp, max hp, level, mp and max mp.
            // Every field must be present.
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int chaNum))  return;
            if (!ReadFloat(p, ref at, out float x))   return;
            if (!ReadFloat(p, ref at, out float y))   return;
            if (!ReadFloat(p, ref at, out float z))   return;
            if (!ReadInt(p, ref at, out int hp))      return;
            if (!ReadInt(p, ref at, out int maxHp))   return;
            if (!ReadInt(p, ref at, out int level))   return;
            if (!ReadInt(p, ref at, out int mp))      return;
            if (!ReadInt(p, ref at, out int maxMp))   return;

            if (partyId != PartyId) return;
            Member m = Find(chaNum);
            // Unknown members are ignored. Only HandleNew and HandleAdd grow the list.
            if (m == null) return;

            m.Position = new Vector3(x, y, z);
            m.HasPosition = true;
            m.Hp = hp;
            m.MaxHp = maxHp;
            m.Level = level;
            m.Mp = mp;
            m.MaxMp = maxMp;
            // Changed is not fired directly here; MarkStats decides when it fires.
            MarkStats();
        }

        // ---- stats coalescing ------------------------------------------

        /// <summary>
        /// True while <see cref="Changed"/> is firing for a hp/mp/level update
        /// rather than a roster change, so subscribers that rebuild rows can skip it.
        /// </summary>
        public static bool StatsOnly { get; private set; }

        /// <summary>
        /// Counts updates folded into an already pending notification, and nothing here resets it.
        /// Example: three updates before one FlushStats add 2 to this count and produce a single
        /// Changed.
        /// </summary>
        public static int StatsCoalesced { get; private set; }
        /// <summary>
        /// MarkStats sets this and FlushStats clears it before firing.
        /// </summary>
        private static bool statsDirty;

        /// <summary>When false, every stats update fires <see cref="Changed"/> at once.</summary>
        public static bool CoalesceStats = true;

        /// <summary>
        /// A member's hp/mp/level arrived. Batched rather than fired at once
        /// when <see cref="CoalesceStats"/> is set.
        /// </summary>
        private static void MarkStats()
        {
            // With coalescing off, each update fires Changed at once with StatsOnly false.
            // Subscribers then cannot tell it apart from a roster change.
            if (!CoalesceStats)
            {
                Changed?.Invoke();
                return;
            }

            if (statsDirty)
            {
                StatsCoalesced++;
            }
            statsDirty = true;
            // Delivered by FlushStats.
        }

        /// <summary>
        /// Deliver a pending stats-only change, so a burst of updates costs one
        /// notification.
        /// </summary>
        public static void FlushStats()
        {
            if (!statsDirty)
            {
                return;
            }
            // The flag is cleared before firing, so an update that arrives during a subscriber's
            // handler marks a new pending flush instead of being lost.
            statsDirty = false;

            StatsOnly = true;
            // The finally block restores StatsOnly even if a subscriber throws, so later roster
            // changes are not mistaken for stats-only ones.
            try
            {
                Changed?.Invoke();
            }
            finally
            {
                StatsOnly = false;
            }
        }

        private static void HandleMbrMoveMap(byte[] p)
        {
            int at = 0;
            // Wire order is party, member, then the new map id.
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int chaNum))  return;
            if (!ReadInt(p, ref at, out int mapId))   return;

            if (partyId != PartyId) return;
            Member m = Find(chaNum);
            if (m == null) return;

            // CollectMinimapDots skips members without HasPosition, so the member's dot disappears
            // until a fresh position arrives.
            m.MapId = mapId;
            m.HasPosition = false; // stale until the next MBR_UPDATE
            Changed?.Invoke();
        }

        private static void HandleBrd(byte[] p)
        {
            int at = 0;
            // This packet is not party-scoped: tags come for any nearby character, in the order
            // character, party id, flags. Party id 0 removes the tag.
            if (!ReadInt(p, ref at, out int chaNum))   return;
            if (!ReadInt(p, ref at, out int partyId))  return;
            if (!ReadInt(p, ref at, out int flags))    return;

            if (partyId == 0) tags.Remove(chaNum);
            else tags[chaNum] = (partyId, flags);

            // Refreshes the nearby player's overhead tag. Nothing happens when the manager does
            // not know that player.
            RemotePlayerManager.Instance?.GetPlayer(chaNum)?.RefreshPartyTag();
        }

        private static void HandleOptionBrd(byte[] p)
        {
            int at = 0;
            // This packet also carries the master, so a rule change re-syncs the leader number.
            // The printed line names the new item and money rule words.
            if (!ReadInt(p, ref at, out int partyId))  return;
            if (!ReadInt(p, ref at, out int master))   return;
            if (!ReadInt(p, ref at, out int item))     return;
            if (!ReadInt(p, ref at, out int money))    return;
            if (!ReadInt(p, ref at, out int filter))   return;

            if (partyId != PartyId) return;
            Option = new RanPartyOption(item, money, filter);
            MasterChaNum = master;
            Print(RanTextFormat.Boost(
                RanGameText.Get("PARTY_OPTION_CHANGE"),
                Option.ItemWord,
                Option.MoneyWord));
            Changed?.Invoke();
        }

        private static void HandlePickupBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum))    return;
            if (!ReadInt(p, ref at, out int mainId))    return;
            if (!ReadInt(p, ref at, out int subId))     return;

            // Our own pickups are not announced.
            if (chaNum == GameSession.ChaNum) return;

            string who = Find(chaNum)?.Name ?? string.Empty;
            // An unknown picker gives an empty name. An unknown item falls back to its ids: mainId
            // 7 and subId 2 give "(7,2)".
            string itemName = RanItemTable.Get(mainId, subId)?.Name ?? $"({mainId},{subId})";
            Print(RanTextFormat.Boost(
                RanGameText.Get("PARTY_MBR_PICKUP_BRD"),
                who,
                itemName));
        }

        // ---- distribution feedback --------------------------------------

        private static readonly Dictionary<int, string> tenderNames = new Dictionary<int, string>();

        /// <summary>
        /// NET_MSG_PARTY_TENDER_ADD: a pickup is up for distribution. Mode 5 starts
        /// the dice roll and bids at once; any other mode shows the item with its
        /// time limit.
        /// </summary>
        private static void HandleTenderAdd(byte[] p)
        {
            int at = 0;
            // Wire order is party, character, mode, main id, sub id, the packet's item name, then
            // the time limit as a float.
            if (!ReadInt(p, ref at, out int party))    return;
            if (!ReadInt(p, ref at, out int chaNum))   return;
            if (!ReadInt(p, ref at, out int mode))     return;
            if (!ReadInt(p, ref at, out int mid))      return;
            if (!ReadInt(p, ref at, out int sid))      return;
            if (!ReadStr(p, ref at, out string cached)) return;
            if (!ReadFloat(p, ref at, out float time)) return;

            if (party != PartyId)
            {
                return;
            }

            // The item table's name wins unless the client is Thai and the
            // packet brought its own name.
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            // A non-Thai client always replaces the packet text with the table name when the table
            // has one. A Thai client keeps the packet text when present and uses the table name
            // only when it is empty. If neither exists, the ids are shown.
            if (item != null && !string.IsNullOrEmpty(item.Name) &&
                (!RanLanguage.IsThai || string.IsNullOrEmpty(cached)))
            {
                cached = item.Name;
            }
            if (string.IsNullOrEmpty(cached))
            {
                cached = string.Format("({0},{1})", mid, sid);
            }

            // The name is remembered per character number so the later FB or JUNK for that
            // character can reuse it. A newer ADD for the same character overwrites the stored
            // name.
            tenderNames[chaNum] = cached;

            // Mode 5 prints the dice-start line and bids at once with the party and character
            // numbers, without asking the player.
            if (mode == 5)
            {
                RanChatManager.Instance?.LocalSystem(
                    RanTextFormat.Boost(RanGameText.Get("PARTY_TENDER_DICE_BEGIN"), cached));

                var w = new Writer();
                w.Int(party);
                w.Int(chaNum);
                Send((NetMsgType)MsgTenderBid, w.ToArray());
                return;
            }

            // Other modes show the name and the time limit cut to whole seconds; for example 12.7
            // shows as 12s.
            RanChatManager.Instance?.LocalSystem(string.Format("{0}: {1}s", cached, (int)time));
        }

        /// <summary>
        /// NET_MSG_PARTY_TENDER_FB - the distribution result, followed by each
        /// member's roll.
        /// </summary>
        private static void HandleTenderFb(byte[] p)
        {
            int at = 0;
            // Wire order is party, character, winner, winner message, the packet's item name, then
            // a row count.
            if (!ReadInt(p, ref at, out int party))    return;
            if (!ReadInt(p, ref at, out int chaNum))   return;
            if (!ReadInt(p, ref at, out int winner))   return;
            if (!ReadStr(p, ref at, out string message)) return;
            if (!ReadStr(p, ref at, out string cached)) return;
            if (!ReadInt(p, ref at, out int rows))     return;

            if (party != PartyId)
            {
                return;
            }

            // Prefer our cached name unless the client is Thai.
            if (tenderNames.TryGetValue(chaNum, out string pending))
            {
                if (!RanLanguage.IsThai)
                {
                    cached = pending;
                }
                tenderNames.Remove(chaNum);
            }

            // One row per roll: member, roll text, number. Only members on our map are shown.
            for (int i = 0; i < rows; i++)
            {
                if (!ReadInt(p, ref at, out int memberId))  return;
                if (!ReadStr(p, ref at, out string roll))   return;
                if (!ReadInt(p, ref at, out int candidate)) return;

                Member m = Find(memberId);
                if (m == null || !m.IsSameMap)
                {
                    continue;
                }

                RanChatManager.Instance?.LocalSystem(
                    RanTextFormat.Boost(RanGameText.Get("PARTY_TENDER_DICE_RESULT"), roll, candidate.ToString()));
            }

            // No line when nobody won or when we won ourselves.
            if (winner != 0 && winner != GameSession.ChaNum)
            {
                RanChatManager.Instance?.LocalSystem(
                    RanTextFormat.Boost(RanGameText.Get("PARTY_TENDER_ITEM_RESULT"), message, cached));
            }
        }

        /// <summary>
        /// NET_MSG_PARTY_TENDER_JUNK: the pickup was discarded.
        /// </summary>
        private static void HandleTenderJunk(byte[] p)
        {
            // Wire order is party, character, then the packet's item name.
            int at = 0;
            if (!ReadInt(p, ref at, out int party))   return;
            if (!ReadInt(p, ref at, out int chaNum))  return;
            if (!ReadStr(p, ref at, out string cached)) return;

            if (party != PartyId)
            {
                return;
            }

            // A non-Thai client uses the name remembered from ADD, and a Thai client uses the
            // packet's name. Either way the stored entry is removed.
            if (tenderNames.TryGetValue(chaNum, out string pending))
            {
                if (!RanLanguage.IsThai)
                {
                    cached = pending;
                }
                tenderNames.Remove(chaNum);
            }
            RanChatManager.Instance?.LocalSystem(
                RanTextFormat.Boost(RanGameText.Get("PARTY_DISTRIBUTION_ITEM_JUNK"), cached));
        }

        // ---- master-driven loot distribution ------------------------------

        /// <summary>
        /// Transfer a pending pickup to one party member. No-op unless we are the
        /// party master and <paramref name="chaNum"/> is actually a member.
        /// </summary>
        public static void TenderTransfer(int dropId, int chaNum)
        {
            // Does nothing for a non-master or for a number missing from the roster. Offline
            // entries are in the roster, so they pass this check.
            if (!IsMaster || Find(chaNum) == null)
            {
                return;
            }

            var w = new Writer();
            w.Int(PartyId);
            w.Int(dropId);
            w.Int(chaNum);
            Send((NetMsgType)MsgTenderTransfer, w.ToArray());
        }

        /// <summary>
        /// Discard a pending pickup. Master only.
        /// </summary>
        public static void TenderJunk(int dropId)
        {
            if (!IsMaster)
            {
                return;
            }

            // Mastership is the only check; the drop id is passed through as given.
            var w = new Writer();
            w.Int(PartyId);
            w.Int(dropId);
            Send((NetMsgType)MsgTenderJunk, w.ToArray());
        }

        // ---- outgoing ---------------------------------------------------

        /// <summary>
        /// Invite a player, with our current loot/money/filter rule.
        /// </summary>
        public static void Invite(int chaNum, string name = null)
        {
            // There is no InParty or IsMaster check here. Our current Option travels with the
            // invite, and the name goes out empty when the caller only has a number.
            var w = new Writer();
            w.Int(chaNum);
            w.Str(name ?? string.Empty);
            w.Int(Option.Item);
            w.Int(Option.Money);
            w.Int(Option.Filter);
            Send(NetMsgType.NET_MSG_PARTY_INVITE, w.ToArray());
        }

        /// <summary>Accept or refuse the pending invitation.</summary>
        public static void AnswerInvite(bool accept)
        {
            // With no pending invite nothing is sent. After an answer the invite is cleared at
            // once, firing InviteCleared, so the prompt closes whether the player accepted or
            // refused.
            InviteInfo inv = PendingInvite;
            if (inv == null)
            {
                return;
            }

            SendInviteAnswer(inv, accept);
            ClearInvite();
        }

        private static void SendInviteAnswer(InviteInfo inv, bool accept)
        {
            // Accepting adopts the inviter's loot/money/filter rule; refusing sends the default.
            RanPartyOption o = accept ? inv.Option : RanPartyOption.Default;
            var w = new Writer();
            w.Int(inv.Token);
            w.Int(inv.MasterChaNum);
            // On the wire, 0 means accept and 1 means refuse.
            w.Int(accept ? 0 : 1);
            w.Int(o.Item);
            w.Int(o.Money);
            w.Int(o.Filter);
            Send(NetMsgType.NET_MSG_PARTY_INVITE_ANSWER, w.ToArray());
        }

        /// <summary>
        /// Remove <paramref name="chaNum"/> from the party. Used for leaving
        /// (own character number) and for the leader kicking someone else.
        /// </summary>
        public static void Secede(int chaNum, int actionType)
        {
            // Guards run in order: we need a party, only the leader may remove someone else, and
            // the target must be in the roster.
            if (!InParty)
            {
                return;
            }
            // A member may only remove themselves; only the leader removes others.
            if (chaNum != GameSession.ChaNum && !IsMaster)
            {
                return;
            }
            // Only someone who is in the list.
            if (Find(chaNum) == null)
            {
                return;
            }

            var w = new Writer();
            w.Int(PartyId);
            w.Int(chaNum);
            w.Int(actionType);
            Send(NetMsgType.NET_MSG_PARTY_SECEDE, w.ToArray());
        }

        /// <summary>
        /// Leave removes our own character with ActionSecede. Kick removes another character with
        /// ActionBan, and Secede's leader check applies to it.
        /// </summary>
        public static void Leave() => Secede(GameSession.ChaNum, ActionSecede);
        public static void Kick(int chaNum) => Secede(chaNum, ActionBan);

        public static void GiveLead(int chaNum)
        {
            if (!IsMaster)
            {
                NoticeOnlyLeader();
                return;
            }
            // Passing the lead to ourselves is ignored, without a notice.
            if (chaNum == GameSession.ChaNum)
            {
                return;
            }

            Member m = Find(chaNum);

            // Leadership cannot go to a member who is missing or offline.
            if (m == null || m.Offline)
            {
                RanUnityClient.UI.Hud.RanHudMobile.Instance
                    ?.ShowNotice(Tr.T("สมาชิกคนนี้ออฟไลน์อยู่ โอนหัวหน้าไม่ได้"));
                return;
            }

            // The roster is not changed here; HandleAuthority reorders it when the authority
            // packet arrives.
            var w = new Writer();
            w.Int(PartyId);
            w.Int(chaNum);
            Send(NetMsgType.NET_MSG_PARTY_AUTHORITY_REQ, w.ToArray());
        }

        /// <summary>
        /// Tell the player that only the party leader may do this.
        /// </summary>
        private static void NoticeOnlyLeader()
        {
            RanUnityClient.UI.Hud.RanHudMobile.Instance
                ?.ShowNotice(Tr.T("เฉพาะหัวหน้าปาร์ตี้เท่านั้นที่ทำได้"));
        }

        public static void Dissolve()
        {
            if (!IsMaster)
            {
                NoticeOnlyLeader();
                return;
            }
            // The body is just the party id. Local state is cleared only when a DISSOLVE for this
            // party reaches HandleDissolve.
            Send(NetMsgType.NET_MSG_PARTY_DISSOLVE_REQ, new Writer().IntAndArray(PartyId));
        }

        public static void ChangeOption(RanPartyOption option)
        {
            if (!IsMaster)
            {
                NoticeOnlyLeader();
                return;
            }
            // Option and MasterChaNum change only when an OPTION_BRD for this party arrives.
            var w = new Writer();
            w.Int(PartyId);
            w.Int(option.Item);
            w.Int(option.Money);
            w.Int(option.Filter);
            Send(NetMsgType.NET_MSG_PARTY_CHANGE_OPTION, w.ToArray());
        }

        /// <summary>
        /// Ask the server for the party roster again.
        /// </summary>
        public static void SendRefreshReq()
        {
            if (!InParty)
            {
                return;
            }
            // The body is the party id followed by an int 0.
            var w = new Writer();
            w.Int(PartyId);
            w.Int(0);
            Send(NetMsgType.NET_MSG_PARTY_REFRESH_REQ, w.ToArray());
        }

        /// <summary>Drop the pending invitation once it has expired.</summary>
        public static void TickInvite()
        {
            // Must be polled. Until it runs, an expired invite stays shown, although
            // HandleInviteTar already treats it as expired when another master invites.
            if (PendingInvite != null && Time.realtimeSinceStartup >= PendingInvite.ExpiresAt)
            {
                ClearInvite();
            }
        }

        private static void ClearInvite()
        {
            // Returning early keeps InviteCleared from firing when there was nothing to clear.
            if (PendingInvite == null)
            {
                return;
            }
            PendingInvite = null;
            InviteCleared?.Invoke();
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // Without a network manager the packet is silently dropped. Otherwise
            // PacketHandler.CreatePacket wraps the opcode and body.
            if (NetworkManager.Instance == null)
            {
                return;
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>A party line in chat, also shown as a notice.</summary>
        private static void Print(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Only the chat line is wrapped in a rich-text color tag; the notice shows the bare
            // text.
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Party);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>A refusal line in chat, also shown as a notice.</summary>
        private static void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Same as Print, but the chat line uses the refused color.
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }

        // ---- wire reading -------------------------------------------------

        private static Member ReadMember(byte[] p, ref int at)
        {
            // Reads ten fields in fixed order, with the name last. A short field returns null with
            // at possibly moved past the fields already read, so every caller abandons the rest of
            // that section.
            var m = new Member();
            if (!ReadInt(p, ref at, out m.ChaNum))     return null;
            if (!ReadInt(p, ref at, out m.ClassIndex)) return null;
            if (!ReadInt(p, ref at, out m.School))     return null;
            if (!ReadInt(p, ref at, out m.Level))      return null;
            if (!ReadInt(p, ref at, out m.MapId))      return null;
            if (!ReadInt(p, ref at, out m.Hp))         return null;
            if (!ReadInt(p, ref at, out m.MaxHp))      return null;
            if (!ReadInt(p, ref at, out m.Mp))         return null;
            if (!ReadInt(p, ref at, out m.MaxMp))      return null;
            if (!ReadStr(p, ref at, out m.Name))       return null;
            return m;
        }

        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // The bounds check comes before the read; on failure v is 0 and at is unchanged.
            // Example: at 8 in a 12-byte payload reads bytes 8 to 11 and moves at to 12, after
            // which another read fails.
            if (p == null || at + 4 > p.Length)
            {
                return false;
            }
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        private static bool ReadFloat(byte[] p, ref int at, out float v)
        {
            v = 0f;
            if (p == null || at + 4 > p.Length)
            {
                return false;
            }
            // Same bounds rule as ReadInt, with the four bytes read as a float.
            v = BitConverter.ToSingle(p, at);
            at += 4;
            return true;
        }

        /// <summary>A UTF-8 string prefixed by its 16-bit byte length.</summary>
        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length)
            {
                return false;
            }
            // Example: a prefix of 3 followed by three bytes gives a 3-byte string and moves at by
            // 5, and a prefix of 0 gives an empty string and moves at by 2. A length that runs
            // past the end returns false with at already past the prefix.
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            if (at + len > p.Length)
            {
                return false;
            }
            if (len > 0)
            {
                v = Encoding.UTF8.GetString(p, at, len);
                at += len;
            }
            return true;
        }

        // ---- mini goal (NET_MSG_PARTY_GOAL_SET / NET_MSG_PARTY_GOAL_BRD) ------

        /// <summary>
        /// Set our party's goal and note. Goals outside the valid range are not sent.
        /// </summary>
        public static void SendSetGoal(int goal, string note)
        {
            // Only the range is checked, not InParty or IsMaster. The local Goal changes only when
            // a GOAL_BRD for our party arrives.
            if (goal < GoalNone || goal >= GoalNSize)
            {
                return;
            }
            var w = new Writer();
            w.Int(goal);
            w.Str(note ?? string.Empty);
            Send(NetMsgType.NET_MSG_PARTY_GOAL_SET, w.ToArray());
        }

        private static void HandleGoalBrd(byte[] p)
        {
            int at = 0;
            // Wire order is party id, goal, then the note.
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int goal)) return;
            if (!ReadStr(p, ref at, out string note)) return;

            if (partyId != PartyId)
            {
                return;
            }

            SetGoal(goal, note);
        }

        private static void SetGoal(int goal, string note)
        {
            // Example: goal 9 becomes GoalNone. If that value and the note already match the
            // current ones, neither event fires.
            int valid = goal >= GoalNone && goal < GoalNSize ? goal : GoalNone;
            string text = note ?? string.Empty;
            if (Goal == valid && GoalNote == text)
            {
                return;
            }
            Goal = valid;
            GoalNote = text;
            GoalChanged?.Invoke();
            Changed?.Invoke();
        }

        // ---- party finder / join requests ---------------------------------

        /// <summary>A row of the party finder list.</summary>
        public struct FinderRow
        {
            /// <summary>
            /// HandleFinderList fills these rows. Members and Max are single bytes on the wire, and
            /// Goal and GoalNote come from an optional trailing block, defaulting to GoalNone and
            /// empty.
            /// </summary>
            public int PartyId;
            public int Level;
            public int MapId;
            public string Name;
            public string Master;
            public byte Members;
            public byte Max;
            public int Goal;
            public string GoalNote;
        }

        /// <summary>
        /// Each reply delivers a new list, and the handler keeps no copy of it.
        /// </summary>
        public static event Action<List<FinderRow>> FinderListReceived;
        /// <summary>
        /// A player wants into our party: character number, name, level and a
        /// trailing code.
        /// </summary>
        public static event Action<int, string, int, int> JoinAskReceived;

        /// <summary>Ask for the party finder list.</summary>
        public static void SendFinderListReq()
        {
            // The body is empty; the reply is handled by HandleFinderList.
            Send((NetMsgType)MsgFinderListReq, Array.Empty<byte>());
        }

        /// <summary>
        /// Ask to join a party.
        /// </summary>
        public static void SendJoinAsk(int partyId)
        {
            // The body is the target party id; the outcome is shown by HandleJoinAskFb.
            var w = new Writer();
            w.Int(partyId);
            Send((NetMsgType)MsgJoinAskReq, w.ToArray());
        }

        /// <summary>Master's answer to a join request.</summary>
        public static void SendJoinAskAnswer(int askerChaNum, bool accept)
        {
            // The asker's number comes first, then one byte: 1 to accept, 0 to refuse.
            var w = new Writer();
            w.Int(askerChaNum);
            w.Byte((byte)(accept ? 1 : 0));
            Send((NetMsgType)MsgJoinAskAnswer, w.ToArray());
        }

        /// <summary>
        /// Warp to the party leader. No payload.
        /// </summary>
        public static void SendWarpToLeader()
        {
            Send((NetMsgType)MsgWarpReq, Array.Empty<byte>());
        }

        private static void HandleWarpFb(byte[] p)
        {
            // A result byte, optionally followed by a server text.
            int at = 1;
            // Byte 0 holds the result, and the optional string starts at offset 1. A non-empty
            // server text wins and goes through Tr.Server. Otherwise a nonzero result gives the
            // success notice, and a zero result or an empty payload gives the failure notice.
            // Example: payload 01 00 00 carries an empty string, so the success notice shows.
            string msg =
                p != null && p.Length >= 1 && ReadStr(p, ref at, out string t) && t.Length > 0
                    ? Tr.Server(t)
                    : p != null && p.Length >= 1 && p[0] != 0
                        ? Tr.T("วาร์ปไปหาหัวปาร์ตี้แล้ว")
                        : Tr.T("วาร์ปไม่สำเร็จ");
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(msg);
        }

        /// <summary>Name our party for the finder listing.</summary>
        public static void SendSetPartyName(string name)
        {
            // There is no party or leadership check here. PartyName changes only when the name
            // broadcast arrives.
            var w = new Writer();
            w.Str(name ?? string.Empty);
            Send((NetMsgType)MsgSetName, w.ToArray());
        }

        private static void HandleFinderList(byte[] p)
        {
            int at = 0;
            // Row layout is party id, name, master name, level, two bytes for member count and
            // maximum, then map id. Any short row drops the whole reply, and no event fires.
            if (!ReadInt(p, ref at, out int count)) return;
            var rows = new List<FinderRow>(count);
            for (int i = 0; i < count; i++)
            {
                FinderRow r = new FinderRow();
                if (!ReadInt(p, ref at, out r.PartyId)) return;
                if (!ReadStr(p, ref at, out r.Name))    return;
                if (!ReadStr(p, ref at, out r.Master))  return;
                if (!ReadInt(p, ref at, out r.Level))   return;
                if (at + 2 > p.Length) return;
                r.Members = p[at]; r.Max = p[at + 1]; at += 2;
                if (!ReadInt(p, ref at, out r.MapId))   return;
                r.Goal = GoalNone;
                r.GoalNote = string.Empty;
                rows.Add(r);
            }

            // The goal block is optional and matched to rows by party id. Ids with no row are
            // skipped, and a short entry ends the block while keeping the rows.
            if (ReadInt(p, ref at, out int goalCount) && goalCount >= 0)
            {
                for (int i = 0; i < goalCount; i++)
                {
                    if (!ReadInt(p, ref at, out int rowPartyId)) break;
                    if (!ReadInt(p, ref at, out int rowGoal)) break;
                    if (!ReadStr(p, ref at, out string rowNote)) break;
                    for (int j = 0; j < rows.Count; j++)
                    {
                        if (rows[j].PartyId == rowPartyId)
                        {
                            // FinderRow is a struct, so the element is copied, edited and written
                            // back; C# rejects assigning a field of rows[j] directly.
                            FinderRow updated = rows[j];
                            updated.Goal = rowGoal >= 0 && rowGoal < GoalNSize ? rowGoal : GoalNone;
                            updated.GoalNote = rowNote ?? string.Empty;
                            rows[j] = updated;
                            break;
                        }
                    }
                }
            }

            FinderListReceived?.Invoke(rows);
        }

        private static void HandleJoinAskToMaster(byte[] p)
        {
            int at = 0;
            // The fields are joiner, name, level, then the int read as classIndex, which becomes
            // the last event argument. The master answers with SendJoinAskAnswer.
            if (!ReadInt(p, ref at, out int joiner)) return;
            if (!ReadStr(p, ref at, out string name)) return;
            if (!ReadInt(p, ref at, out int level))   return;
            if (!ReadInt(p, ref at, out int classIndex))     return;
            JoinAskReceived?.Invoke(joiner, name, level, classIndex);
        }

        private static void HandleJoinAskFb(byte[] p)
        {
            // The code is the first byte, or 0 for an empty payload. Codes 1 to 5 each have their
            // own notice, and any other code, 0 included, gets the default one. Nothing is shown
            // when there is no HUD.
            int code = (p != null && p.Length >= 1) ? p[0] : 0;
            var hud = RanUnityClient.UI.Hud.RanHudMobile.Instance;
            if (hud == null) return;
            hud.ShowNotice(code switch
            {
                5 => Tr.T("หัวตี้ไม่ตอบรับภายในเวลา"),
                1 => Tr.T("หัวตี้รับเข้าปาร์ตี้แล้ว"),
                2 => Tr.T("ตี้เต็มแล้ว"),
                3 => Tr.T("ตี้นั้นไม่อยู่แล้ว"),
                4 => Tr.T("คุณมีปาร์ตี้อยู่แล้ว"),
                _ => Tr.T("หัวตี้ปฏิเสธคำขอ"),
            });
        }

        private static void HandleNameBrd(byte[] p)
        {
            int at = 0;
            // The packet carries no party id, so the name applies to whatever party we hold.
            // Changed fires even when the name is unchanged.
            if (!ReadStr(p, ref at, out string n)) return;
            PartyName = n ?? string.Empty;
            Changed?.Invoke();
        }

        // ---- data types -----------------------------------------------------

        /// <summary>One party member as the server reports it.</summary>
        public sealed class Member
        {
            /// <summary>
            /// ChaNum is the key for Find and every handler. HasPosition is false until the first
            /// MBR_UPDATE and again after a map move. Offline is set only for entries from
            /// HandleNew's trailing block.
            /// </summary>
            public int ChaNum;
            public int ClassIndex;
            public int School;
            public int Level;
            public int MapId;
            public int Hp;
            public int MaxHp;
            public int Mp;
            public int MaxMp;
            public Vector3 Position;
            public bool HasPosition;
            public bool Offline;
            public string Name = string.Empty;

            /// <summary>True when the member is on the map we are on.</summary>
            public bool IsSameMap => MapId == GameSession.MapId;
        }

        /// <summary>A party invitation waiting for an answer.</summary>
        public sealed class InviteInfo
        {
            /// <summary>
            /// SendInviteAnswer sends Token and MasterChaNum back. ExpiresAt is measured in
            /// realtimeSinceStartup seconds.
            /// </summary>
            public int PartyId;
            public int Token;
            public int MasterChaNum;
            public RanPartyOption Option;
            public float ExpiresAt;
            public string MasterName = string.Empty;
        }

        /// <summary>Builds a little-endian packet body.</summary>
        private sealed class Writer
        {
            /// <summary>
            /// Each call appends to one growing buffer, and ToArray returns a copy of it. Every
            /// call site here uses a fresh Writer for each packet.
            /// </summary>
            private readonly List<byte> bytes = new List<byte>(64);

            public void Int(int v)
            {
                // BitConverter writes in the machine's byte order, the same order ReadInt and
                // ReadFloat read in.
                bytes.AddRange(BitConverter.GetBytes(v));
            }

            public void Byte(byte v)
            {
                bytes.Add(v);
            }

            /// <summary>A UTF-8 string prefixed by its 16-bit byte length.</summary>
            public void Str(string s)
            {
                byte[] data = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // The length prefix is 16 bits, so the byte data is cut to 65535 bytes to fit it.
                if (data.Length > 65535)
                {
                    Array.Resize(ref data, 65535);
                }
                bytes.AddRange(BitConverter.GetBytes((ushort)data.Length));
                bytes.AddRange(data);
            }

            public byte[] ToArray()
            {
                return bytes.ToArray();
            }

            /// <summary>
            /// Shortcut for a body made of a single int, used by Dissolve.
            /// </summary>
            public byte[] IntAndArray(int v)
            {
                Int(v);
                return ToArray();
            }
        }
    }
}
