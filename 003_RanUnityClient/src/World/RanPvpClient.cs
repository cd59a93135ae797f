/*
 * Mirrors on the client the PvP state the server grants: hostile marks, brightness points, other
 * players' last HP, PK mode and filter, the school free-PK switch, the one-on-one duel (confront)
 * cycle and team duels. Handle sends each incoming message type to a private parser, which checks
 * the length, reads fields with BitConverter, updates static state and raises events for the UI.
 * The Send methods build small byte bodies and pass them to NetworkManager. CanAttack and
 * SkipPickTarget combine this state with the party, club, war and arena clients to decide who a
 * strike or a tap may pick. A duel runs CONFRONT_TAR, then an answer, then CONFRONT_START, then
 * CONFRONT_FIGHT, then CONFRONT_END; OnMapChanged and ClearSession reset the state between maps
 * and sessions.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RanUnityClient.Network;
using RanUnityClient.Contracts;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Sparring and duel client state. Everything the server told us lives
    /// here; the rules that matter (may we attack X, may we be struck) are
    /// decided server-side - this class only mirrors what was granted.
    /// </summary>
    public static class RanPvpClient
    {
        /// <summary>
        /// Hostile marks keyed by character number. IsHostile tests only whether a key is present,
        /// so adding the same character again replaces its entry without duplicating it.
        /// </summary>
        private static readonly Dictionary<int, Hostile> hostiles =
            new Dictionary<int, Hostile>();
        /// <summary>
        /// Brightness of other characters, filled only by BRIGHT_BRD and emptied on map change;
        /// BrightOf turns a missing entry into 0.
        /// </summary>
        private static readonly Dictionary<int, int> brightOf =
            new Dictionary<int, int>();
        /// <summary>
        /// Last HP and MaxHP reported for characters other than ours. It is filled by SetRemoteHp
        /// and by PvP damage reports, and emptied by ClearRemoteHp, CONFRONT_END_BRD and map
        /// change.
        /// </summary>
        private static readonly Dictionary<int, (int Hp, int MaxHp)> remoteHp =
            new Dictionary<int, (int Hp, int MaxHp)>();

        /// <summary>
        /// The latest duel request, kept so SendDuelAnswer can send back the same confront type.
        /// Any answer sets it back to 0, and so does CONFRONT_START.
        /// </summary>
        private static int pendingAskFrom;
        private static int pendingAskType;

        /// <summary>
        /// Local map-id sets, each consulted before or instead of RanMapCatalog. FullPkMaps lets
        /// CanAttack treat every non-clubmate as a target.
        /// </summary>
        private static readonly HashSet<int> PkZoneMaps = new HashSet<int>();
        private static readonly HashSet<int> FullPkMaps = new HashSet<int>();
        private static readonly HashSet<int> SparringMaps = new HashSet<int>();
        /// <summary>
        /// Matches each &lt;...&gt; run; [^&gt;]* keeps a match from running past the first closing
        /// bracket, so "&lt;b&gt;Bob&lt;/b&gt;" becomes "Bob".
        /// </summary>
        private static readonly Regex RichTag = new Regex("<[^>]*>");
        /// <summary>
        /// False until the first BRIGHT_UPDATE of a session, so that the login value does not print
        /// a gain or loss line; ClearSession sets it back to false.
        /// </summary>
        private static bool brightSynced;
        /// <summary>
        /// Looked up by kill count in HandleComboBrd after the count is clamped into the array's
        /// index range.
        /// </summary>
        private static readonly string[] StreakNames = { string.Empty };

        /// <summary>
        /// Message ids not in the NetMsgType enum; Handle matches them next to the enum members
        /// through these casts.
        /// </summary>
        private const NetMsgType TeamConfrontStartMsg = (NetMsgType)9783;
        private const NetMsgType TeamConfrontMemberOutMsg = (NetMsgType)9784;

        /// <summary>
        /// Character numbers on each side of a team duel. They are filled by TEAM start, trimmed by
        /// member-out, and cleared on map change, on our own exit and when our duel ends.
        /// </summary>
        public static readonly HashSet<int> TeamMine = new HashSet<int>();
        public static readonly HashSet<int> TeamEnemy = new HashSet<int>();

        /// <summary>
        /// Changed only by PK_MODE_FB and ClearSession; SendPkMode asks the server and does not set
        /// it.
        /// </summary>
        public static bool PkMode { get; private set; }

        /// <summary>Bit 1 spares clubmates, bit 2 spares the own school.</summary>
        public static int PkFilter
        {
            // The & 3 keeps only the two filter bits, so a stored 6 reads as 2; any PlayerPrefs
            // exception reads as 0, which means no filter.
            get
            {
                try { return PlayerPrefs.GetInt("Ran_Opt_PkFilter", 0) & 3; }
                catch { return 0; }
            }
            // The value is masked before storing, so 7 is saved as 3. Save runs at once so the
            // choice lasts across runs, and exceptions are swallowed.
            set
            {
                try
                {
                    PlayerPrefs.SetInt("Ran_Opt_PkFilter", value & 3);
                    PlayerPrefs.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// The int that came with the last PK_MODE_FB. A nonzero value makes the handler raise
        /// PkModeChanged even when the mode did not change.
        /// </summary>
        public static int PkModeReason { get; private set; }
        /// <summary>
        /// Own brightness: set by BRIGHT_UPDATE, and by BRIGHT_BRD when that broadcast names our
        /// own character.
        /// </summary>
        public static int BrightPoint { get; private set; }
        public static int Living { get; private set; }
        /// <summary>
        /// When true on a PK zone, CanAttack lets us strike other schools without PK mode.
        /// </summary>
        public static bool SchoolFreePk { get; private set; }

        /// <summary>
        /// Listeners run synchronously inside the packet handler that raises them, before it
        /// returns.
        /// </summary>
        public static event Action PkModeChanged;
        public static event Action BrightChanged;
        /// <summary>
        /// Raised with a character number on hostile add, on a hostile removal that found an entry,
        /// and on every BRIGHT_BRD.
        /// </summary>
        public static event Action<int> HostileChanged;
        /// <summary>attackerChaNum, targetChaNum, damage, targetHp, targetMaxHp, crit, type, skillId</summary>
        public static event Action<int, int, int, int, int, bool, int, int> PvpDamaged;
        /// <summary>
        /// An empty name string means that character's streak ended.
        /// </summary>
        public static event Action<int, string> StreakChanged;

        /// <summary>Last HP/MaxHP the server reported for another character.</summary>
        public static void SetRemoteHp(int chaNum, int hp, int maxHp)
        {
            // Zero ids, our own character and a MaxHP of 0 or less are ignored; hp itself is
            // stored as given, including negatives.
            if (chaNum == 0 || chaNum == GameSession.ChaNum || maxHp <= 0) return;
            remoteHp[chaNum] = (hp, maxHp);
        }

        public static void ClearRemoteHp(int chaNum) { remoteHp.Remove(chaNum); }

        public static bool IsHostile(int chaNum) { return hostiles.ContainsKey(chaNum); }
        /// <summary>
        /// Returns 0 both for an unknown character and for one reported at 0.
        /// </summary>
        public static int BrightOf(int chaNum) { return brightOf.TryGetValue(chaNum, out int v) ? v : 0; }

        public static (int now, int max)? RemoteHpOf(int chaNum)
        {
            // The cast to a nullable tuple lets both branches of the conditional have one type;
            // null means nothing has been reported.
            return remoteHp.TryGetValue(chaNum, out var v) ? ((int now, int max)?)v : null;
        }

        /// <summary>
        /// Nonzero from CONFRONT_START until ClearDuel; DuelFighting becomes true only at
        /// CONFRONT_FIGHT, so DuelActive is false during the countdown.
        /// </summary>
        public static int DuelPartner { get; private set; }
        public static string DuelPartnerName { get; private set; }
        public static bool DuelFighting { get; private set; }
        /// <summary>
        /// Read from CONFRONT_START as a uint16; ClearDuel resets it to ushort.MaxValue.
        /// </summary>
        public static int DuelRecoverLimit { get; private set; }
        public static bool DuelActive => DuelPartner != 0 && DuelFighting;

        /// <summary>
        /// DuelCenter and DuelBound come straight from CONFRONT_START, and ClearDuel leaves them as
        /// they were.
        /// </summary>
        public static Vector3 DuelCenter { get; private set; }
        public static bool DuelBound { get; private set; }
        /// <summary>Time.time (s) when the duel's fight phase begins or began.</summary>
        public static float DuelFightAt { get; private set; }
        /// <summary>
        /// Fight time plus ConfrontSeconds; for example a fight at Time.time 100 gives 1900.
        /// </summary>
        public static float DuelEndAt { get; private set; }

        /// <summary>
        /// Raised with the requester's number and name unless the RefuseDuel option answers on its
        /// own.
        /// </summary>
        public static event Action<int, string> DuelAsked;
        /// <summary>fb reason, chaNum, extra seconds</summary>
        public static event Action<int, int, float> DuelFb;
        public static event Action DuelStarted;
        public static event Action DuelFightBegun;
        /// <summary>
        /// Carries the outcome code of our own CONFRONT_END.
        /// </summary>
        public static event Action<int> DuelEnded;

        // Confrontation reason codes.
        public const int FbAgree = 1;
        public const int FbRefuse = 2;
        public const int FbVehicle = 15;

        // Outcome codes for CONFRONT_END / CONFRONT_END_BRD.
        public const int EndFail = 0;
        public const int EndWin = 1;
        public const int EndLoss = 2;
        public const int EndTime = 3;
        public const int EndMoveMap = 4;
        public const int EndDisWin = 5;
        public const int EndDisLoss = 6;
        public const int EndParty = 7;

        /// <summary>
        /// Delay in seconds passed to StandUpAfter for every CONFRONT_END_BRD.
        /// </summary>
        public const float DownAfterDuelSeconds = 2.5f;
        // Time-limited duel length.
        public const float ConfrontSeconds = 30f * 60f;
        public const float ConfrontBoundRadius = 140f;

        /// <summary>
        /// True if either the local set or the catalog lists the map.
        /// </summary>
        public static bool IsPkZone(int mapId)
        {
            return PkZoneMaps.Contains(mapId) || RanMapCatalog.IsPkZone(mapId);
        }

        /// <summary>
        /// Whether we stand in a running war: CTF battle field, a club map
        /// with a battle, the CDM arena in battle, the xwar, or the Last
        /// Survivor arena in its fight stage.
        /// </summary>
        public static bool InWarField
        {
            get
            {
                // Checks run in order and the first match wins. The Last Survivor arena counts
                // only in its Fight stage, and a club map counts only while LandBattle is set.
                if (RanCtfWarClient.InBattleField) return true;
                if (RanClubWarClient.LandIsClubMap && RanClubWarClient.LandBattle) return true;
                if (RanCdmClient.OnArena && RanCdmClient.InBattle) return true;
                if (RanXWarClient.InWar) return true;
                return RanLastSurvivorClient.InArena
                       && RanLastSurvivorClient.BoardStage == RanLastSurvivorClient.LsStage.Fight;
            }
        }

        public static bool IsSparringMap(int mapId)
        {
            // Same union of the local set and the catalog as IsPkZone.
            return SparringMaps.Contains(mapId) || RanMapCatalog.IsSparringMap(mapId);
        }

        /// <summary>
        /// The club-war area: the qualifying field 201-204 and the final
        /// 211-214. Anywhere in this set our club's other members are comrades,
        /// so it must override the hostile/PK paths.
        /// </summary>
        public static bool OnClubWarArea
        {
            get
            {
                int mapId = GameSession.MapId;
                // Two fixed inclusive ranges: 203 and 212 are inside, 205 through 210 are not.
                return (mapId >= 201 && mapId <= 204)
                    || (mapId >= 211 && mapId <= 214);
            }
        }

        /// <summary>
        /// Club-friendly on the club-war area: own clubmates always, the
        /// alliance's too unless the battle turned it off.
        /// </summary>
        public static bool IsClubWarFriend(int chaNum)
        {
            // Off the area nobody counts as a friend here. Clubmates count even when the alliance
            // is switched off.
            if (!OnClubWarArea) return false;
            if (RanClubClient.IsClubMate(chaNum)) return true;
            return !RanClubWarClient.LandAllianceOff
                && RanClubClient.IsAllianceMate(chaNum);
        }

        /// <summary>Alliance kills disallowed in the local battle.</summary>
        public static bool ClubWarAllianceOff
        {
            // False off the club-war area even if LandAllianceOff is still set.
            get { return OnClubWarArea && RanClubWarClient.LandAllianceOff; }
        }

        /// <summary>
        /// A fight is under way: on a war field, or anywhere on the club-war
        /// area while a battle actually stands.
        /// </summary>
        public static bool WarActive
        {
            // SkipPickTarget reads this to decide whether non-plate targets need checking at all.
            get { return InWarField || (OnClubWarArea && ClubWarBattleOn); }
        }

        /// <summary>Whether a club-war battle is actually under way on this area.</summary>
        public static bool ClubWarBattleOn
        {
            get
            {
                // Three sources in turn: the land battle flag, the land room's flag, then the room
                // looked up by the current map id.
                if (RanClubWarClient.LandBattle) return true;
                if (RanClubWarClient.LandRoom != null && RanClubWarClient.LandRoom.Battle) return true;
                var room = RanClubWarClient.RoomOfMap(GameSession.MapId);
                return room != null && room.Battle;
            }
        }

        /// <summary>
        /// A club battle the client can already see, on a club battle zone,
        /// against another club that has a war color: such players are
        /// attackable.
        /// </summary>
        public static bool IsClubBattleEnemy(int chaNum)
        {
            // Needs our own club, a running club battle and a club battle zone before any tag is
            // looked up.
            if (!RanClubClient.InClub || !RanClubBattleClient.InBattle) return false;
            if (!RanClubBattleClient.IsClubBattleZone(GameSession.MapId)) return false;
            // The first item of the tag is the club id. 0 means no club, our own club is excluded,
            // and a null war color means that club has no part in the battle.
            int clubId = RanClubClient.TagOf(chaNum).Item1;
            return clubId != 0 && clubId != RanClubClient.ClubId
                   && RanClubBattleClient.WarColorOf(clubId) != null;
        }

        /// <summary>War arena: where room tips and friend tags belong.</summary>
        public static bool OnCrowdedWarMap
        {
            // The war field checks, or the fixed club-war map ranges.
            get { return InWarField || OnClubWarArea; }
        }

        /// <summary>
        /// Any of the crowded event maps: war fields, the club-war area,
        /// map 222, the CDM arena, the xwar and the Last Survivor arena.
        /// </summary>
        public static bool OnEventMap
        {
            get
            {
                // Map 222 is tested by id here; the other checks come from the arena and war
                // clients.
                return OnCrowdedWarMap || GameSession.MapId == 222
                    || RanCdmClient.OnArena || RanXWarClient.InWar
                    || RanLastSurvivorClient.InArena;
            }
        }

        /// <summary>
        /// Player titles stay hidden on map 222, in the xwar and on the
        /// club-war area.
        /// </summary>
        public static bool HideTitles
        {
            get
            {
                // Map 222, the xwar and the club-war ranges hide titles; the CDM and Last Survivor
                // arenas do not.
                return GameSession.MapId == 222
                    || RanXWarClient.InWar
                    || OnClubWarArea;
            }
        }

        /// <summary>
        /// Strip rich-text markup from a display name. If nothing readable
        /// survives the strip, the original is kept rather than showing a
        /// blank name.
        /// </summary>
        public static string PlainName(string name)
        {
            // Null, empty and bracket-free names come back untouched without running the regex.
            if (string.IsNullOrEmpty(name) || name.IndexOf('<') < 0) return name;
            string plain = RichTag.Replace(name, string.Empty);
            // "<color=red></color>" strips to nothing, so the original is returned; a result of
            // only spaces also falls back, but a kept result is not trimmed.
            return plain.Trim().Length > 0 ? plain : name;
        }

        /// <summary>
        /// Someone on our side: party, clubmates, alliance members (unless the
        /// club war turned them off), xwar teammates, and the own school on a
        /// CTF battle field.
        /// </summary>
        public static bool IsWarAlly(RemotePlayer other)
        {
            // Checks run in order: party, club, alliance unless switched off, then the xwar
            // verdict when it has one. Only after those does the CTF school test apply.
            if (other == null) return false;

            if (RanPartyClient.IsPartyMate(other.ChaNum)) return true;
            if (RanClubClient.IsClubMate(other.ChaNum)) return true;
            if (!ClubWarAllianceOff
                && RanClubClient.IsAllianceMate(other.ChaNum)) return true;
            // When TryIsEnemy reports a verdict, it settles the answer, and the CTF check below is
            // not reached.
            if (RanXWarClient.TryIsEnemy(other.ChaNum, out bool xEnemy)) return !xEnemy;
            return RanCtfWarClient.InBattleField
                   && other.School == GameSession.School;
        }

        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        public static bool AllyTapOpensPopup
        {
            get { return true; }
        }

        /// <summary>
        /// Returns true unconditionally.
        /// </summary>
        public static bool PkSurvivesMapChange
        {
            get { return true; }
        }

        /// <summary>
        /// Whether a tap must not pick this target at all: outside a war only
        /// plates are checked; characters that can't be attacked fall through
        /// (plates always, non-allies in a war too).
        /// </summary>
        public static bool SkipPickTarget(PlayerClickTarget t)
        {
            // A null target or character 0 is never pickable.
            if (t == null || t.ChaNum == 0) return true;
            // Outside an active war, ordinary players are pickable without further checks; only
            // plates go through the tests below.
            if (!t.IsPlate && !WarActive) return false;

            RemotePlayer rp = RemotePlayerManager.Instance != null
                ? RemotePlayerManager.Instance.GetPlayer(t.ChaNum)
                : null;
            // A player the manager does not know, or no manager, makes the tap skip the target.
            if (rp == null) return true;
            // Anything CanAttack allows stays pickable, plate or not.
            if (CanAttack(rp)) return false;
            // A target that can't be attacked is skipped if it is a plate. In a war, a non-ally
            // that can't be attacked is skipped; an ally stays pickable, so its tap opens the stall
            // or the player menu.
            return t.IsPlate || !IsWarAlly(rp);
        }

        /// <summary>
        /// Which remote players a strike may land on. A duel beats everything.
        /// </summary>
        public static bool CanAttack(RemotePlayer other)
        {
            // The rules are ordered from strongest to weakest, and each early return hides every
            // rule below it.
            if (other == null) return false;

            // Once a partner is set, only that partner can be struck, and only after the fight
            // phase begins; everyone else is off limits, even on PK maps.
            if (DuelPartner != 0) return DuelFighting && other.ChaNum == DuelPartner;

            // A peace zone blocks everything below, including hostiles and war fields.
            if (RanMapCatalog.IsPeaceZone(GameSession.MapId)) return false;

            // Last Survivor battlefield: every character is an enemy during the fight stage.
            if (RanLastSurvivorClient.InArena)
                return RanLastSurvivorClient.BoardStage == RanLastSurvivorClient.LsStage.Fight;

            // Party members and club-war friends are safe before any war or PK rule is checked.
            if (RanPartyClient.IsPartyMate(other.ChaNum)) return false;
            if (IsClubWarFriend(other.ChaNum)) return false;

            // CTF field: the school decides friend or foe.
            if (RanCtfWarClient.InBattleField)
                return other.School != GameSession.School;

            // An xwar verdict settles the answer when TryIsEnemy reports one.
            if (RanXWarClient.TryIsEnemy(other.ChaNum, out bool xwarEnemy))
                return xwarEnemy;

            // Club war area with a battle standing: clubmates are friends, and the
            // alliance too unless the battle switched it off.
            if (OnClubWarArea && ClubWarBattleOn)
                return !RanClubClient.IsClubMate(other.ChaNum)
                       && (RanClubWarClient.LandAllianceOff
                           || !RanClubClient.IsAllianceMate(other.ChaNum));

            // Club Deathmatch arena: every club against every other. Clubmates are friends.
            if (RanCdmClient.OnArena && RanCdmClient.InBattle)
                return !RanClubClient.IsClubMate(other.ChaNum);

            // Outside the war cases above, alliance members are safe unless the club war switched
            // the alliance off.
            if (!ClubWarAllianceOff && RanClubClient.IsAllianceMate(other.ChaNum)) return false;

            // Club battle enemies and hostile marks are attackable before PkFilter runs, so the
            // filter cannot protect them.
            if (IsClubBattleEnemy(other.ChaNum)) return true;

            if (IsHostile(other.ChaNum)) return true;

            // Bit 1 spares clubmates and bit 2 spares our own school. For example, filter 2 and
            // the same school returns false even with PkMode on.
            int filter = PkFilter;
            if ((filter & 1) != 0 && RanClubClient.IsClubMate(other.ChaNum)) return false;
            if ((filter & 2) != 0 && other.School == GameSession.School) return false;

            // All-PK maps: everyone is a target but your clubmates.
            if (FullPkMaps.Contains(GameSession.MapId))
                return !RanClubClient.IsClubMate(other.ChaNum);

            // Outside a PK zone the answer is false. Inside one, for example: another school,
            // ChannelPk false, SchoolFreePk false and PkMode true returns true, while the same
            // case with PkMode false returns false.
            if (!IsPkZone(GameSession.MapId)) return false;
            if (GameSession.ChannelPk && other.School != GameSession.School) return true;
            if (SchoolFreePk && other.School != GameSession.School) return true;
            return PkMode;
        }

        public static void SendPkMode(bool on)
        {
            // A two-byte body: an on/off flag and the current filter, which is 0 to 3.
            Send(NetMsgType.NET_MSG_PK_MODE_REQ, new[] {
                on ? (byte)1 : (byte)0, (byte)PkFilter });
        }

        public static void SendDuelRequest(int targetChaNum)
        {
            // A plain duel uses confront type 1.
            SendConfrontRequest(1, targetChaNum);
        }

        public static void SendConfrontRequest(int type, int targetChaNum)
        {
            // A 19-byte body: type at 0, target at 4, a byte set to 1 at 8, the uint16 65535 at 9,
            // and the float 1.0 at 11 and at 15.
            var b = new byte[19];
            BitConverter.GetBytes(type).CopyTo(b, 0);
            BitConverter.GetBytes(targetChaNum).CopyTo(b, 4);
            b[8] = 0x01;
            BitConverter.GetBytes((ushort)65535).CopyTo(b, 9);
            BitConverter.GetBytes(1f).CopyTo(b, 11);
            BitConverter.GetBytes(1f).CopyTo(b, 15);
            Send(NetMsgType.NET_MSG_CONFRONT_REQ, b);
        }

        public static void SendDuelAnswer(int reqChaNum, int fb)
        {
            // Sends back the stored type only when answering the latest asker; any other requester
            // gets type 1.
            int type = reqChaNum == pendingAskFrom ? pendingAskType : 1;
            SendConfrontAnswer(type, reqChaNum, fb);
        }

        public static void SendConfrontAnswer(int type, int reqChaNum, int fb)
        {
            // A 12-byte body: type at 0, requester at 4, reason code at 8.
            var b = new byte[12];
            BitConverter.GetBytes(type).CopyTo(b, 0);
            BitConverter.GetBytes(reqChaNum).CopyTo(b, 4);
            BitConverter.GetBytes(fb).CopyTo(b, 8);
            Send(NetMsgType.NET_MSG_CONFRONT_ANS, b);
            // Cleared whatever the reason code, so a second answer to the same asker would use
            // type 1.
            pendingAskFrom = 0;
        }

        /// <summary>
        /// Give up the duel. The client only asks; the server settles the
        /// outcome and reports it through CONFRONT_END / CONFRONT_END_BRD.
        /// </summary>
        public static void SendGiveUp()
        {
            // An empty body; the outcome comes back through the END messages.
            Send(NetMsgType.NET_MSG_CONFRONT_GIVE_UP, Array.Empty<byte>());
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // With no NetworkManager the message is dropped without any error.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // ------------------------------------------------------------------
        // Packet handlers.
        // ------------------------------------------------------------------

        public static bool Handle(uint msgType, byte[] p)
        {
            // Returning true means the message was consumed here; false lets the caller route it
            // elsewhere. Each handler checks the length itself.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PK_MODE_FB:          HandlePkModeFb(p); return true;
                case NetMsgType.NET_MSG_PLAY_HOSTILE_ADD:     HandleHostileAdd(p); return true;
                case NetMsgType.NET_MSG_PLAY_HOSTILE_DEL:     HandleHostileDel(p); return true;
                case NetMsgType.NET_MSG_BRIGHT_UPDATE:       HandleBrightUpdate(p); return true;
                case NetMsgType.NET_MSG_BRIGHT_BRD:          HandleBrightBrd(p); return true;
                case NetMsgType.NET_MSG_LIVING_UPDATE:       HandleLivingUpdate(p); return true;
                case NetMsgType.NET_MSG_PVP_DAMAGE:          HandlePvpDamage(p); return true;
                case NetMsgType.NET_MSG_PK_COMBO_BRD:        HandleComboBrd(p); return true;
                case NetMsgType.NET_MSG_PK_COMBO_END_BRD:    HandleComboEndBrd(p); return true;
                case NetMsgType.NET_MSG_PK_KILL_HISTORY:     HandleKillHistory(p); return true;
                case NetMsgType.NET_MSG_SCHOOL_FREE_PK_STATE: HandleSchoolFreePk(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_TAR:        HandleConfrontTar(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_FB:         HandleConfrontFb(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_START:      HandleConfrontStart(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_FIGHT:      HandleConfrontFight(); return true;
                case NetMsgType.NET_MSG_CONFRONT_END:        HandleConfrontEnd(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_END_BRD:    HandleConfrontEndBrd(p); return true;
                case TeamConfrontStartMsg: HandleTeamConfrontStart(p); return true;
                case TeamConfrontMemberOutMsg: HandleTeamConfrontMemberOut(p); return true;
                default: return false;
            }
        }

        public static void OnMapChanged()
        {
            // Clears per-map lists and any local duel without raising DuelEnded. PkMode,
            // brightness and SchoolFreePk survive the map change.
            hostiles.Clear();
            brightOf.Clear();
            remoteHp.Clear();
            TeamMine.Clear();
            TeamEnemy.Clear();
            // A map change ends any duel locally.
            if (DuelPartner != 0) ClearDuel();
        }

        private static void HandlePkModeFb(byte[] p)
        {
            // Needs 5 bytes: the flag at 0 and the int32 reason at 1.
            if (p.Length < 5) return;
            bool on = p[0] != 0;
            PkModeReason = BitConverter.ToInt32(p, 1);
            // Raises the event when the mode changed, or when it did not change but the reason is
            // nonzero; an unchanged mode with reason 0 is silent.
            if (PkMode != on)
            {
                PkMode = on;
                PkModeChanged?.Invoke();
            }
            else if (PkModeReason != 0)
            {
                // A refused switch is still announced even if the state didn't change.
                PkModeChanged?.Invoke();
            }
        }

        private static void HandleHostileAdd(byte[] p)
        {
            // Layout: character at 0, flag at 8, float lifetime at 10, int32 name length at 14,
            // UTF-8 name from 18. Bytes 4–7 and 9 are not read.
            if (p.Length < 18) return;
            int chaNum = BitConverter.ToInt32(p, 0);
            bool bad = p[8] != 0;
            float lifeTime = BitConverter.ToSingle(p, 10);
            int nameLen = BitConverter.ToInt32(p, 14);
            // A name is decoded only if it fits completely; otherwise it is empty and no chat line
            // is printed.
            string name = nameLen > 0 && p.Length >= 18 + nameLen
                ? System.Text.Encoding.UTF8.GetString(p, 18, nameLen) : string.Empty;
            // Until is an absolute Time.time. A lifetime of 60 received at time 100 gives 160; a
            // lifetime of 0 or less stores 0.
            hostiles[chaNum] = new Hostile
            {
                Bad = bad,
                Until = lifeTime > 0f ? Time.time + lifeTime : 0f,
                Name = name,
            };
            HostileChanged?.Invoke(chaNum);
            if (!string.IsNullOrEmpty(name))
                SystemLine(RanTextFormat.Boost(RanGameText.Get("PK_PLAYHOSTILE_ADD"), name));
        }

        private static void HandleHostileDel(byte[] p)
        {
            if (p.Length < 4) return;
            int chaNum = BitConverter.ToInt32(p, 0);
            // The event fires only if an entry was actually removed.
            if (hostiles.Remove(chaNum)) HostileChanged?.Invoke(chaNum);
        }

        /// <summary>Per-character state dies when the socket does.</summary>
        public static void ClearSession()
        {
            // OnMapChanged runs first so lists and the duel are cleared. PkMode is turned off,
            // with an event only if it was on. Brightness resets with brightSynced, so the next
            // BRIGHT_UPDATE counts as the login value.
            OnMapChanged();
            if (PkMode)
            {
                PkMode = false;
                PkModeChanged?.Invoke();
            }
            BrightPoint = 0;
            Living = 0;
            brightSynced = false;
            BrightChanged?.Invoke();
        }

        private static void HandleBrightUpdate(byte[] p)
        {
            if (p.Length < 4) return;
            int now = BitConverter.ToInt32(p, 0);
            // Example: BrightPoint 10 and an update of 7 give delta −3, so the loss line shows 3.
            // Right after ClearSession, an update of 50 prints nothing, because it is the first
            // sync.
            int delta = now - BrightPoint;
            BrightPoint = now;
            // The first sync per session carries the login value; only real
            // gains and losses may sound off.
            bool first = !brightSynced;
            brightSynced = true;
            BrightChanged?.Invoke();
            if (first) return;
            if (delta > 0) SystemLine(RanItemCustom.Printf(RanGameText.Get("INC_BRIGHT"), delta));
            else if (delta < 0) SystemLine(RanItemCustom.Printf(RanGameText.Get("DIS_BRIGHT"), -delta));
        }

        private static void HandleBrightBrd(byte[] p)
        {
            if (p.Length < 8) return;
            int chaNum = BitConverter.ToInt32(p, 0);
            // A broadcast about ourselves also updates BrightPoint, but raises only HostileChanged
            // and not BrightChanged.
            brightOf[chaNum] = BitConverter.ToInt32(p, 4);
            if (chaNum == GameSession.ChaNum) BrightPoint = brightOf[chaNum];
            HostileChanged?.Invoke(chaNum);
        }

        private static void HandleLivingUpdate(byte[] p)
        {
            if (p.Length < 4) return;
            // Living shares BrightChanged with brightness; no chat line is printed.
            Living = BitConverter.ToInt32(p, 0);
            BrightChanged?.Invoke();
        }

        /// <summary>
        /// A PvP hit report. Byte 26 carries flags (bit 1 physical, bit 4
        /// crushing blow); the uint16 at 27 is the hold-out length.
        /// </summary>
        private static void HandlePvpDamage(byte[] p)
        {
            // 26 bytes cover the fixed fields through the skill id at 22. The flag byte at 26 and
            // the uint16 at 27–28 are optional, and when the packet is too short they read as
            // clear and 0.
            if (p.Length < 26) return;
            int attacker = BitConverter.ToInt32(p, 0);
            int target = BitConverter.ToInt32(p, 4);
            int damage = BitConverter.ToInt32(p, 8);
            int hp = BitConverter.ToInt32(p, 12);
            int maxHp = BitConverter.ToInt32(p, 16);
            bool crit = p[20] != 0;
            int type = p[21];
            int skill = BitConverter.ToInt32(p, 22);
            bool physical = p.Length >= 27 && (p[26] & 1) != 0;
            // A crushing blow only counts when damage was carried.
            bool crushing = p.Length >= 27 && (p[26] & 4) != 0 && damage > 0;
            if (crushing)
            {
                RanSkillEffects.Instance?.PlayCrushingBlow(target, 0, attacker, 0);
            }
            int hold;
            // The hold-out length needs the full 29 bytes; a 27- or 28-byte packet gives 0.
            if (p.Length < 29)
            {
                hold = 0;
            }
            else
            {
                hold = BitConverter.ToUInt16(p, 27);
            }
            if (hold != 0)
            {
                RanSkillEffects.Instance?.PlayHoldout(target, 0, attacker, 0, hold);
            }

            // For another target the HP pair is stored with no MaxHP check, unlike SetRemoteHp.
            // For our own character the damage display appears only if damage is positive or the
            // hit is physical.
            if (target != GameSession.ChaNum)
            {
                // Remember their last shown HP/MaxHP for the target card.
                remoteHp[target] = (hp, maxHp);
            }
            else if (damage > 0 || physical)
            {
                WorldNet.Instance?.ShowPvpDamageTaken(damage, physical, crit, crushing);
            }
            if (target != GameSession.ChaNum)
            {
                var tp = RemotePlayerManager.Instance?.GetPlayer(target);
                if (tp != null)
                {
                    // For types 1 and 3, the flag argument after damage is passed as false and
                    // crit and crushing are forced false; other types pass them through.
                    bool othersSee = type == 1 || type == 3;
                    WorldNet.Instance?.SpawnPvpDamageNumber(
                        tp.transform.position + Vector3.up * 20f, damage,
                        !othersSee, crit && !othersSee, crushing && !othersSee, attacker);
                    // HP at 0 or below with a valid MaxHP puts the model down. Otherwise positive
                    // damage plays the hurt animation. Vitals are set in both cases.
                    if (hp <= 0 && maxHp > 0)
                        tp.SetDown(true);
                    else if (damage > 0)
                        tp.PlayHurt();
                    tp.SetRemoteVitals(hp, maxHp);
                }
            }
            // Raised for every packet that passes the length check, including hits on our own
            // character.
            PvpDamaged?.Invoke(attacker, target, damage, hp, maxHp, crit, type, skill);
        }

        private static void HandleComboBrd(byte[] p)
        {
            // Needs 13 bytes although only the actor at 0 and the kill count at 4 are read.
            if (p.Length < 13) return;
            int actor = BitConverter.ToInt32(p, 0);
            int kills = BitConverter.ToInt32(p, 4);
            // A kill count of 0 or less is ignored entirely, with no event.
            if (kills <= 0) return;
            int index = Mathf.Clamp(kills, 1, StreakNames.Length - 1);
            string name = StreakNames[index];
            StreakChanged?.Invoke(actor, name);
            // A chat line is printed for our own streak at any count, or for anyone's streak of 2
            // or more.
            if (actor == GameSession.ChaNum || kills >= 2)
                SystemLine(name);
        }

        private static void HandleComboEndBrd(byte[] p)
        {
            if (p.Length < 4) return;
            // Sends the empty name that means the streak ended.
            StreakChanged?.Invoke(BitConverter.ToInt32(p, 0), string.Empty);
        }

        private static void HandleKillHistory(byte[] p)
        {
            if (p.Length < 20) return;
            // Reading starts at byte 12. With a killer name length of 5, the name fills 16–20 and
            // the victim length is read at 21.
            int offset = 8 + 4; // charId + type
            int killerLen = BitConverter.ToInt32(p, offset); offset += 4;
            // A missing or cut-off killer name shows "?", yet the offset still moves past the
            // declared length.
            string killer = killerLen > 0 && p.Length >= offset + killerLen
                ? System.Text.Encoding.UTF8.GetString(p, offset, killerLen) : "?";
            offset += killerLen;
            // Stops silently if there is no room for the victim length.
            if (p.Length < offset + 4) return;
            int victimLen = BitConverter.ToInt32(p, offset); offset += 4;
            string victim = victimLen > 0 && p.Length >= offset + victimLen
                ? System.Text.Encoding.UTF8.GetString(p, offset, victimLen) : "?";
            SystemLine($"{killer} ▶ {victim}");
        }

        private static void HandleSchoolFreePk(byte[] p)
        {
            // Needs 5 bytes, but only byte 0 is read. A repeat of the current state prints nothing
            // and raises nothing.
            if (p.Length < 5) return;
            bool on = p[0] != 0;
            if (on == SchoolFreePk) return;
            SchoolFreePk = on;
            SystemLine(RanGameText.Get(on ? "OTHER_SCHOOL_FREEPK_ON" : "OTHER_SCHOOL_FREEPK_OFF"));
            // PkModeChanged is raised so listeners refresh, since this switch changes what
            // CanAttack allows on PK zones.
            PkModeChanged?.Invoke();
        }

        private static void HandleConfrontTar(byte[] p)
        {
            // Layout: type at 0, requester at 4, name length at 8, name from 12; a name that does
            // not fit shows "?".
            if (p.Length < 12) return;
            int type = BitConverter.ToInt32(p, 0);
            int reqChaNum = BitConverter.ToInt32(p, 4);
            int nameLen = BitConverter.ToInt32(p, 8);
            string name = nameLen > 0 && p.Length >= 12 + nameLen
                ? System.Text.Encoding.UTF8.GetString(p, 12, nameLen) : "?";
            // The automatic refusal leaves the pending ask unset, and DuelAsked is not raised.
            if (RanGameOptions.RefuseDuel)
            {
                // No popup; the refusal goes out at once.
                SendConfrontAnswer(type, reqChaNum, FbRefuse);
                return;
            }
            pendingAskFrom = reqChaNum;
            pendingAskType = type;
            DuelAsked?.Invoke(reqChaNum, name);
        }

        private static void HandleConfrontFb(byte[] p)
        {
            // Reads the character at 4, the reason at 8 and a float in seconds at 12; bytes 0–3
            // are not read.
            if (p.Length < 16) return;
            int chaNum = BitConverter.ToInt32(p, 4);
            int fb = BitConverter.ToInt32(p, 8);
            float seconds = BitConverter.ToSingle(p, 12);
            DuelFb?.Invoke(fb, chaNum, seconds);
            SystemLine(FbText(fb, chaNum, seconds));
        }

        private static string FbText(int fb, int chaNum, float seconds)
        {
            // The name comes from the remote player list, or "?"; only the refusal text uses it.
            string name = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.DisplayName ?? "?";
            switch (fb)
            {
                case FbRefuse: return RanTextFormat.Boost(RanGameText.Get("EMCONFRONT_REFUSE"), name);
                case 4: return RanGameText.Get("EMCONFRONT_PEACE");
                case 5: return RanGameText.Get("EMCONFRONT_MAX");
                // Seconds are cut to a whole number, so 12.9 shows as 12.
                case 6: return RanItemCustom.Printf(RanGameText.Get("EMCONFRONT_ELAP"), (int)seconds);
                case 7: return RanGameText.Get("EMCONFRONT_ALREADY_ME");
                case 8: return RanGameText.Get("EMCONFRONT_ALREADY_TAR");
                case 9: return RanGameText.Get("EMCONFRONT_PARTY");
                case 10: return RanGameText.Get("EMCONFRONT_DIE_YOU");
                case 11: return RanGameText.Get("EMCONFRONT_DIE_ME");
                case FbVehicle: return RanGameText.Get("EMCONFRONT_VEHICLE");
                case 3: return RanGameText.Get("EMCONFRONT_OPTION");
                case 12: return RanGameText.Get("EMCONFRONT_MENOTPARTY");
                case 13: return RanGameText.Get("EMCONFRONT_MENOTMASTER");
                case 14: return RanGameText.Get("EMCONFRONT_TARMASTER");
                case 16: return RanGameText.Get("EMCONFRONT_EXPEDITION");
                case 17: return RanGameText.Get("EMCONFRONT_NONCONFRONTMODE");
                case 18: return Tr.T("ห้ามดวลในพื้นที่สงครามคลับ");
                case 19: return Tr.T("ท้าดวลแบบสโมสรได้เฉพาะหัวหน้าสโมสร กับหัวหน้าสโมสรอื่น");
                // Unlisted codes, FbAgree (1) among them, get the generic failure text.
                default: return RanGameText.Get("EMCONFRONT_FAIL");
            }
        }

        private static void HandleConfrontStart(byte[] p)
        {
            // Layout: partner at 4, center floats at 8, 12 and 16, bound flag at 20, uint16
            // recover limit at 21, name length at 31, name from 35. Bytes 0–3 and 23–30 are not
            // read.
            if (p.Length < 35) return;
            DuelPartner = BitConverter.ToInt32(p, 4);
            DuelCenter = new Vector3(BitConverter.ToSingle(p, 8), BitConverter.ToSingle(p, 12), BitConverter.ToSingle(p, 16));
            DuelBound = p[20] != 0;
            DuelRecoverLimit = BitConverter.ToUInt16(p, 21);
            int nameLen = BitConverter.ToInt32(p, 31);
            DuelPartnerName = nameLen > 0 && p.Length >= 35 + nameLen
                ? System.Text.Encoding.UTF8.GetString(p, 35, nameLen) : "?";
            DuelFighting = false;
            // A provisional fight time 5 seconds ahead, so the end falls 1805 seconds from now
            // until CONFRONT_FIGHT re-bases both times.
            DuelFightAt = Time.time + 5f;
            DuelEndAt = DuelFightAt + ConfrontSeconds; // until CONFRONT_FIGHT re-bases
            pendingAskFrom = 0;
            DuelStarted?.Invoke();
        }

        private static void HandleConfrontFight()
        {
            // A FIGHT message without a running duel is ignored.
            if (DuelPartner == 0) return;
            DuelFighting = true;
            DuelFightAt = Time.time;
            DuelEndAt = Time.time + ConfrontSeconds;
            DuelFightBegun?.Invoke();
            SystemLine(RanTextFormat.Boost(RanGameText.Get("CONFT_START"), DuelPartnerName));
        }

        private static void HandleConfrontEnd(byte[] p)
        {
            // Ignored when no duel is running, so a late END after a map change does nothing.
            if (p.Length < 4 || DuelPartner == 0) return;
            int end = BitConverter.ToInt32(p, 0);
            // The name is captured before ClearDuel empties it, so the end text can still show it.
            // Team state is reset here as well, with TeamChanged raised only if something was set.
            string partner = DuelPartnerName;
            ClearDuel();
            // A team duel ends together with the duel.
            if (TeamMine.Count > 0 || TeamEnemy.Count > 0 || SchoolMatch)
            {
                TeamMine.Clear(); TeamEnemy.Clear(); SchoolMatch = false;
                TeamChanged?.Invoke();
            }
            DuelEnded?.Invoke(end);
            SystemLine(EndText(end, partner));
        }

        public static string EndText(int end, string partner)
        {
            string key;
            switch (end)
            {
                case EndWin:      key = "EMCONFRONT_END_WIN"; break;
                case EndLoss:     key = "EMCONFRONT_END_LOSS"; break;
                case EndTime:     key = "EMCONFRONT_END_TIME"; break;
                case EndMoveMap:  key = "EMCONFRONT_END_MOVEMAP"; break;
                case EndDisWin:   key = "EMCONFRONT_END_DISWIN"; break;
                case EndDisLoss:  key = "EMCONFRONT_END_DISLOSS"; break;
                default:          key = "EMCONFRONT_END_FAIL"; break;
            }
            // EndParty, EndFail and unknown codes share the failure text; a null partner shows
            // "?".
            return RanTextFormat.Boost(RanGameText.Get(key), partner ?? "?");
        }

        /// <summary>
        /// NET_MSG_CONFRONT_END_BRD: someone's duel ended. Forget their HP,
        /// stand them up after a short delay, and announce winners other than
        /// ourselves and our own partner.
        /// </summary>
        private static void HandleConfrontEndBrd(byte[] p)
        {
            // Layout: character at 0, outcome at 4. HP is forgotten and a stand-up is scheduled
            // for any character, our own included.
            if (p.Length < 8) return;
            int here = BitConverter.ToInt32(p, 0);
            int end = BitConverter.ToInt32(p, 4);
            remoteHp.Remove(here);
            RemotePlayerManager.Instance?.StandUpAfter(here, DownAfterDuelSeconds);
            // Our own duel is already reported through CONFRONT_END.
            if (here == GameSession.ChaNum || here == DuelPartner) return;
            string name = RemotePlayerManager.Instance?.GetPlayer(here)?.DisplayName;
            // Only wins and disconnect wins are announced, and only for characters the list can
            // name.
            if (!string.IsNullOrEmpty(name)
                && (end == EndWin || end == EndDisWin))
                SystemLine(name + ": " + StreakLineForEnd(end));
        }

        private static string StreakLineForEnd(int end)
        {
            // Returns "WIN" for both win codes and "LOSE" for every other code.
            switch (end)
            {
                case EndWin:
                case EndDisWin:
                    return "WIN";
                default:
                    return "LOSE";
            }
        }

        /// <summary>
        /// Set from the optional tail of the team start packet, and cleared when the duel ends or
        /// we leave it.
        /// </summary>
        public static bool SchoolMatch { get; private set; }
        public static int MySchool { get; private set; }
        public static int EnemySchool { get; private set; }

        public static event Action TeamChanged;

        private static void HandleTeamConfrontStart(byte[] p)
        {
            // Layout: int32 type, uint16 skip length, that many skipped bytes, 8 more skipped
            // bytes, then our count byte and ids, the enemy count byte and ids, and an optional
            // 3-byte school tail.
            if (p.Length < 6) return;
            int type = BitConverter.ToInt32(p, 0);
            int skipLen = BitConverter.ToUInt16(p, 4);
            int offset = 6 + skipLen;
            // Needs the 8 skipped bytes plus our count byte. With a skip length of 4, offset
            // starts at 10, so the packet needs 19 bytes and the count is read at 18.
            if (offset + 9 > p.Length) return;
            offset += 8;
            TeamMine.Clear();
            TeamEnemy.Clear();
            int mineCount = p[offset++];
            // Each loop stops early when fewer than 4 bytes remain, so a short packet yields fewer
            // members than its count.
            for (int i = 0; i < mineCount && offset + 4 <= p.Length; i++, offset += 4)
                TeamMine.Add(BitConverter.ToInt32(p, offset));
            // With no enemy count byte, the method returns after filling TeamMine, with no
            // message, no event and the school fields unchanged.
            if (offset >= p.Length) return;
            int enemyCount = p[offset++];
            for (int i = 0; i < enemyCount && offset + 4 <= p.Length; i++, offset += 4)
                TeamEnemy.Add(BitConverter.ToInt32(p, offset));
            SchoolMatch = false;
            MySchool = 0;
            EnemySchool = 0;
            // Without the 3-byte tail the school fields stay false and 0.
            if (offset + 3 <= p.Length)
            {
                SchoolMatch = p[offset++] != 0;
                MySchool = p[offset++];
                EnemySchool = p[offset++];
            }
            // Type 2 picks the first title; every other type picks the second.
            string title = type == 2 ? Tr.T("การดวลปาร์ตี้เริ่มขึ้น") : Tr.T("การดวลสโมสรเริ่มขึ้น");
            SystemLine(title + Tr.F(" - ฝ่ายเรา {0} คน ปะทะ {1} คน", TeamMine.Count, TeamEnemy.Count));
            TeamChanged?.Invoke();
        }

        private static void HandleTeamConfrontMemberOut(byte[] p)
        {
            if (p.Length < 4) return;
            int chaNum = BitConverter.ToInt32(p, 0);
            // The character is removed from both sets; an id in neither set is ignored.
            bool wasMine = TeamMine.Remove(chaNum);
            bool wasEnemy = TeamEnemy.Remove(chaNum);
            if (!wasMine && !wasEnemy) return;
            string name = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.DisplayName;
            // Our own exit clears all team state and raises TeamChanged without a chat line.
            if (chaNum == GameSession.ChaNum)
            {
                TeamMine.Clear();
                TeamEnemy.Clear();
                SchoolMatch = false;
                TeamChanged?.Invoke();
                return;
            }
            TeamChanged?.Invoke();
            SystemLine(Tr.F("{0} ออกจากการดวลทีม (เหลือ {1} ต่อ {2})",
                string.IsNullOrEmpty(name) ? Tr.T("สมาชิก") : name, TeamMine.Count, TeamEnemy.Count));
        }

        private static void ClearDuel()
        {
            // Raises no event; callers announce the end themselves. Center, bound flag and timers
            // are left as they were.
            DuelPartner = 0;
            DuelPartnerName = string.Empty;
            DuelFighting = false;
            DuelRecoverLimit = ushort.MaxValue;
        }

        private static void SystemLine(string text)
        {
            // Empty text is dropped, and so is everything when no chat manager exists.
            if (string.IsNullOrEmpty(text)) return;
            RanChatManager.Instance?.LocalSystem(text);
        }

        /// <summary>
        /// A hostile mark: the flag byte, an absolute expiry time (0 when no lifetime was sent),
        /// and the decoded name.
        /// </summary>
        private sealed class Hostile
        {
            public bool Bad;
            public float Until;
            public string Name;
        }
    }
}
