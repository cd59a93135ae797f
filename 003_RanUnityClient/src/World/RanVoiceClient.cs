/*
 * Runs party and guild voice chat through a voice bridge type that is found by reflection at
 * runtime, and stores the player's voice settings in PlayerPrefs. Handle reads the server's state
 * message and sets the endpoint, the player id prefix and the party and guild room names. A hidden
 * Runner component then polls every frame: it asks the server for state, forwards the bridge's
 * token requests, starts or stops the bridge, and pushes rooms, mic and volumes to it. The talk
 * inputs (OpenMicTo, PttDown, PttUp, CloseMic) only change flags, and Runner pushes them once it
 * sees a change. Bridge errors and milestones become rate-limited diagnostic rows, and repeated
 * errors put the client into a hold that only a mic tap through RetryIfHeld clears.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// Party and guild voice chat.
    ///
    /// The voice SDK is only ever called through reflection, and every call is guarded,
    /// so a build without it still compiles and runs.
    /// </summary>
    public static class RanVoiceClient
    {
        /// <summary>
        /// Every packet this class sends uses this type, and the first body byte picks the kind: 0
        /// asks for state, 1 forwards a token request, 2 carries a diagnostic row.
        /// </summary>
        public const uint MsgReq = 0x2658;
        /// <summary>
        /// Handle consumes only this type: first byte 0 is a state message, 1 is a token answer.
        /// </summary>
        public const uint MsgInfo = 0x2659;

        /// <summary>
        /// Shown while the client holds voice after repeated bridge errors; both CanTalkNow and
        /// TrackForReport use it.
        /// </summary>
        public const string NotReadyText = "ระบบเสียงไม่พร้อม แตะไมค์เพื่อลองใหม่";
        /// <summary>
        /// Shown by CanTalkNow when the room a talk press would use is parked here or listed as
        /// held by the bridge.
        /// </summary>
        public const string RoomHeldText = "ห้องเสียงนี้เข้าไม่ได้ชั่วคราว แตะไมค์เพื่อลองใหม่";

        /// <summary>
        /// probed stays true even when the probe fails, so a missing bridge is looked up only once
        /// per process.
        /// </summary>
        static bool probed;
        static Type bridge;
        /// <summary>
        /// Caches lookups by name, including null results for methods the bridge lacks, so each
        /// name is reflected at most once.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        public static bool Available
        {
            get
            {
                // The probe resolves the type by assembly-qualified name and then requires Version
                // to return an int of at least 1. Any other answer or an exception clears bridge,
                // and every later Call then returns null.
                if (!probed)
                {
                    probed = true;
                    try
                    {
                        bridge = Type.GetType("RanVoice.VoiceBridge, RanVoice", throwOnError: false);
                        if (bridge != null && !(Call("Version") is int v && v >= 1)) bridge = null;
                    }
                    catch { bridge = null; }
                }
                return bridge != null;
            }
        }

        /// <summary>
        /// Every bridge access goes through here. It returns null when there is no bridge, no such
        /// public static method, or the invocation throws; the exception is logged by its inner
        /// message. Callers treat null as "no answer".
        /// </summary>
        static object Call(string name, params object[] args)
        {
            if (bridge == null) return null;
            try
            {
                if (!methods.TryGetValue(name, out var m))
                {
                    m = bridge.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
                    methods[name] = m;
                }
                return m?.Invoke(null, args);
            }
            catch (Exception e) { Debug.LogWarning("[voice] " + name + ": " + (e.InnerException?.Message ?? e.Message)); return null; }
        }

        /// <summary>
        /// A null or non-string result becomes an empty string, so callers can test Length without
        /// null checks.
        /// </summary>
        static string Str(string name, params object[] args) => Call(name, args) as string ?? string.Empty;

        // ================= settings =================

        const string P = "voice_";

        /// <summary>The one switch. Off stops the bridge and closes the mic.</summary>
        public static bool Enabled
        {
            // Settings live in PlayerPrefs under keys starting with "voice_". Booleans are stored
            // as 1 or 0 and default to on.
            get => PlayerPrefs.GetInt(P + "on", 1) != 0;
            set
            {
                // Turning voice off releases only the latched mic here; Runner's next Update stops
                // the bridge and also clears a held button.
                PlayerPrefs.SetInt(P + "on", value ? 1 : 0);
                if (!value) micLatched = false;
                Changed?.Invoke();
            }
        }

        public static bool ListenParty
        {
            get => PlayerPrefs.GetInt(P + "lp", 1) != 0;
            set { PlayerPrefs.SetInt(P + "lp", value ? 1 : 0); Changed?.Invoke(); }
        }

        public static bool ListenClub
        {
            get => PlayerPrefs.GetInt(P + "lc", 1) != 0;
            set { PlayerPrefs.SetInt(P + "lc", value ? 1 : 0); Changed?.Invoke(); }
        }

        public static int VolParty
        {
            get => PlayerPrefs.GetInt(P + "vp", 80);
            // Writes are clamped, so 150 is stored as 100 and -5 as 0. Reads are not clamped and
            // default to 80.
            set { PlayerPrefs.SetInt(P + "vp", Mathf.Clamp(value, 0, 100)); Changed?.Invoke(); }
        }

        public static int VolClub
        {
            get => PlayerPrefs.GetInt(P + "vc", 80);
            set { PlayerPrefs.SetInt(P + "vc", Mathf.Clamp(value, 0, 100)); Changed?.Invoke(); }
        }

        /// <summary>Master switch for hearing the party and guild rooms.</summary>
        public static bool Listen
        {
            get => PlayerPrefs.GetInt(P + "listen", 1) != 0;
            set { PlayerPrefs.SetInt(P + "listen", value ? 1 : 0); Changed?.Invoke(); }
        }

        public static string TalkTo
        {
            // Any stored value other than "g" reads as "p", so TalkTo only ever yields "p" or "g".
            get => PlayerPrefs.GetString(P + "talk", "p") == "g" ? "g" : "p";
            set { PlayerPrefs.SetString(P + "talk", value == "g" ? "g" : "p"); Changed?.Invoke(); }
        }

        /// <summary>
        /// Loaded lazily from a comma-separated list. Entries that fail to parse or are not
        /// positive are dropped, so "12,,x,-3,7" loads {12, 7}.
        /// </summary>
        static HashSet<int> muted;
        static HashSet<int> Muted
        {
            get
            {
                if (muted != null) return muted;
                muted = new HashSet<int>();
                foreach (var s in PlayerPrefs.GetString(P + "muted", string.Empty).Split(','))
                    if (int.TryParse(s, out var n) && n > 0) muted.Add(n);
                return muted;
            }
        }

        public static bool IsMuted(int chaNum) => Muted.Contains(chaNum);

        public static void SetMuted(int chaNum, bool mute)
        {
            if (chaNum <= 0) return;
            // The Add or Remove result gates everything below, so asking for the state a player
            // already has saves nothing and raises no Changed.
            if (mute ? Muted.Add(chaNum) : Muted.Remove(chaNum))
            {
                // Before the first state message PlayerIdOf gives an empty id. ApplyMutes resends
                // the whole set each time Runner starts the bridge.
                PlayerPrefs.SetString(P + "muted", string.Join(",", Muted));
                // Immediate, not on the 1 s push.
                Call("SetPlayerMuted", PlayerIdOf(chaNum), mute);
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Raised without arguments after settings, mic, state and people changes. Runner raises it
        /// every 0.25 s while refreshing people, so handlers should be cheap.
        /// </summary>
        public static event Action Changed;

        // ================= open mic =================

        static int stateCha;
        /// <summary>
        /// stateCha is the character the last state message belonged to, and Runner ignores that
        /// state for any other character. micLatched is the tap-opened mic; together with pttHeld
        /// it forms the open-mic part of Talking.
        /// </summary>
        static bool micLatched;
        static bool pttHeld;
        /// <summary>
        /// Set only by EnsureMicPermission, so a permission granted elsewhere counts only from the
        /// next mic press.
        /// </summary>
        static bool micGranted;
        /// <summary>
        /// Reports only the latched mic, not a held talk button.
        /// </summary>
        public static bool MicOpen => micLatched;

        /// <summary>Keep the mic open toward one room until told otherwise, so the player
        /// does not have to hold a button for a whole conversation.</summary>
        public static void OpenMicTo(string room)
        {
            // A tap first tries recovery. If RetryIfHeld restarted the bridge, this tap does not
            // also open the mic.
            if (RetryIfHeld()) return;
            if (!CanTalkNow(out var why))
            {
                RanHudMobile.Instance?.ShowNotice(why);
                Report("mic-blocked", why);
                return;
            }
            // Unlike EffectiveTalk, a tap toward a room that does not exist is refused with a
            // notice instead of falling back to the other room.
            if (room == "p" && PartyRoom.Length == 0) { RanHudMobile.Instance?.ShowNotice(Tr.T("ยังไม่มีปาร์ตี้")); return; }
            if (room == "g" && ClubRoom.Length == 0) { RanHudMobile.Instance?.ShowNotice(Tr.T("ยังไม่มีกิลด์")); return; }
            TalkTo = room;
            // Permission is checked last, so it is requested only when everything else would allow
            // talking. On refusal the mic stays closed until the next tap.
            if (!EnsureMicPermission()) return;
            micLatched = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears both the latch and a held button, unlike PttUp.
        /// </summary>
        public static void CloseMic() { micLatched = false; pttHeld = false; Changed?.Invoke(); }

        /// <summary>Hold the talk button. Held and latched are OR'd, so releasing the
        /// button never closes a mic the player opened by tapping.</summary>
        public static void PttDown()
        {
            // Same gates as OpenMicTo but with no room check; the destination comes from
            // EffectiveTalk.
            if (RetryIfHeld()) return;
            if (!CanTalkNow(out var why))
            {
                RanHudMobile.Instance?.ShowNotice(why);
                Report("mic-blocked", why);
                return;
            }
            if (!EnsureMicPermission()) return;
            pttHeld = true;
            Changed?.Invoke();
        }

        public static void PttUp()
        {
            // A release without a successful press raises no Changed.
            if (!pttHeld) return;
            pttHeld = false;
            Changed?.Invoke();
        }

        // ================= retry recovery =================

        static bool TalkRoomHeld
        {
            get
            {
                // Judges the room a talk press would actually use, after EffectiveTalk's fallback.
                var r = EffectiveTalk == "g" ? ClubRoom : EffectiveTalk == "p" ? PartyRoom : string.Empty;
                if (r.Length == 0) return false;
                if (Parked(r)) return true;
                var h = Str("HeldRooms");
                // The bridge's HeldRooms is a comma list. Wrapping both sides in commas makes this
                // a whole-name match: room "12" matches ",5,12," but not ",125,".
                return h.Length > 0 && ("," + h + ",").Contains("," + r + ",");
            }
        }

        /// <summary>A mic tap on a held room or a held mic retries the bridge. CanTalkNow
        /// blocks these states otherwise.</summary>
        public static bool RetryIfHeld()
        {
            // Returns true only when it acted. It acts on two cases: the client-side hold, or a
            // ready bridge whose talk room is parked or held.
            if (!Enabled || !ServerKnown || !Usable) return false;
            bool talkHeld = !holdUntilMic && BridgeState == "ready" && TalkRoomHeld;
            if (!holdUntilMic && !talkHeld) return false;
            // Leaving the hold sets errorStreak to 2 and forgets the seen bridge state. If the
            // bridge is still in "error" and has never been ready, the next TrackForReport counts
            // to 3 and holds again.
            if (holdUntilMic) { holdUntilMic = false; errorStreak = 2; seenBridge = string.Empty; }
            // Clears every room's error count and park, so both rooms are asked for again.
            roomErr.Clear();
            roomParkUntil.Clear();
            Call("Retry");
            Report("retry", talkHeld ? "room" : "mic");
            RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังลองเชื่อมต่อระบบเสียงใหม่..."));
            Changed?.Invoke();
            return true;
        }

        /// <summary>Why the player cannot transmit right now, or "" when they can.</summary>
        public static bool CanTalkNow(out string why)
        {
            why = string.Empty;
            // Checks run in priority order and only the first failure is reported, so "disabled"
            // beats every other reason. An empty why means talking is allowed.
            if (!Enabled) why = Tr.T("ระบบคุยด้วยเสียงปิดอยู่ (เปิดได้ในหน้าตั้งค่าเสียงคุย)");
            else if (!ServerKnown) why = Tr.T("กำลังเชื่อมต่อระบบเสียง...");
            else if (!Usable) why = Reason.Length > 0 ? Tr.T(Reason) : Tr.T("ระบบคุยด้วยเสียงยังไม่พร้อม");
            else if (holdUntilMic) why = Tr.T(NotReadyText);
            else if (!HasRoom) why = Tr.T("ต้องมีปาร์ตี้หรือกิลด์ก่อน จึงจะคุยด้วยเสียงได้");
            else if (BridgeState != "ready")
                why = BridgeState == "error"
                    ? Tr.F("เชื่อมต่อเสียงไม่สำเร็จ: {0}", Str("LastError"))
                    : Tr.T("กำลังเชื่อมต่อระบบเสียง...");
            else if (TalkRoomHeld) why = Tr.T(RoomHeldText);
            return why.Length == 0;
        }

        static bool EnsureMicPermission()
        {
            // Anything but "granted", including the empty answer of a bridge that did not respond,
            // counts as not granted.
            var perm = Str("MicPermission");
            if (perm == "granted") { micGranted = true; return true; }
            micGranted = false;
            Report("mic-perm", perm);
            if (perm == "denied")
                RanHudMobile.Instance?.ShowNotice(Tr.T("เกมยังไม่ได้รับสิทธิ์ใช้ไมค์ - เปิดสิทธิ์ไมค์ให้เกมในการตั้งค่าเครื่องก่อน"));
            else
                RanHudMobile.Instance?.ShowNotice(Tr.T("กดอนุญาตให้เกมใช้ไมค์ แล้วกดปุ่มไมค์อีกครั้ง"));
            // After asking for permission this always returns false, so the press is dropped and
            // the player presses again once permission is granted.
            Call("RequestMicPermission");
            return false;
        }

        // ================= state =================

        public static string BridgeState => Str("State");
        /// <summary>
        /// Text supplied by the server's state message, translated when CanTalkNow shows it.
        /// </summary>
        public static string Reason { get; private set; } = string.Empty;
        public static bool ServerKnown { get; private set; }     // a state message has arrived this session
        /// <summary>
        /// Set from each state message and cleared when the player leaves the world.
        /// </summary>
        public static bool Usable { get; private set; }
        public static string PartyRoom { get; private set; } = string.Empty;
        public static string ClubRoom { get; private set; } = string.Empty;
        public static bool HasRoom => PartyRoom.Length > 0 || ClubRoom.Length > 0;

        // Endpoint the SDK is started with.
        static string server = string.Empty;
        /// <summary>
        /// domain and issuer are replaced only together with server, and only when a state message
        /// carries a non-empty server.
        /// </summary>
        static string domain = string.Empty;
        static string issuer = string.Empty;
        /// <summary>
        /// playerId is overwritten by every state message, and playerPrefix is derived from it in
        /// Handle.
        /// </summary>
        static string playerId = string.Empty;
        static string playerPrefix = string.Empty;

        /// <summary>The channel a talk press would use. Prefers the destination the player
        /// chose, but falls back to the other room when the chosen one does not exist.</summary>
        public static string EffectiveTalk
            => TalkTo == "p" ? (PartyRoom.Length > 0 ? "p" : ClubRoom.Length > 0 ? "g" : string.Empty)
                             : (ClubRoom.Length > 0 ? "g" : PartyRoom.Length > 0 ? "p" : string.Empty);

        /// <summary>Talking needs a real destination, an open mic and mic permission.</summary>
        public static bool Talking => Enabled && Usable && EffectiveTalk.Length > 0 && (micLatched || pttHeld) && micGranted;
        /// <summary>
        /// Set in RefreshPeople when the bridge's Transmitting answer is non-empty.
        /// </summary>
        public static bool Transmitting { get; private set; }

        /// <summary>Once a room keeps erroring it is left alone for a while, so being in a
        /// group without a voice channel behind it does not turn into constant retries.</summary>
        const float RoomParkSeconds = 600f;

        /// <summary>
        /// Deadlines use unscaled time, which keeps running while timeScale is 0. An expired entry
        /// stays in the dictionary but no longer counts, and an empty room is never parked.
        /// </summary>
        static bool Parked(string room) => room.Length > 0 && roomParkUntil.TryGetValue(room, out var t) && Time.unscaledTime < t;

        // ================= join failures =================

        // Join requests counted per room; past three the room is parked.
        static readonly Dictionary<string, int> roomErr = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Room name to park deadline; cleared by RetryIfHeld and ResetReports.
        /// </summary>
        static readonly Dictionary<string, float> roomParkUntil = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Called for each "join" token request. A room matches when its name appears after a dot
        /// and before '@' or another dot in the channel URI. Party is checked before guild, and at
        /// most one room is counted per request.
        /// </summary>
        static void NoteJoinAsk(string channelUri)
        {
            if (string.IsNullOrEmpty(channelUri)) return;
            foreach (var room in new[] { PartyRoom, ClubRoom })
            {
                if (room.Length == 0 || (!channelUri.Contains("." + room + "@") && !channelUri.Contains("." + room + "."))) continue;
                roomErr.TryGetValue(room, out var n); roomErr[room] = ++n;
                // n > 3 means the fourth join request since the count was last cleared. The room
                // is then parked for 600 s and its count restarts; a joined room has its count
                // cleared by TrackForReport.
                if (n > 3 && !Parked(room))
                {
                    roomErr.Remove(room);
                    roomParkUntil[room] = Time.unscaledTime + RoomParkSeconds;
                    Report("room-parked", room + " " + Str("LastError"));
                }
                return;
            }
        }

        // ================= held for this session =================

        static bool holdUntilMic;
        public static bool Held => holdUntilMic;

        // ================= automatic diagnostic =================

        static string lastReport = string.Empty;
        /// <summary>
        /// nextReportAt enforces the 3 s spacing. lastReportAt and lastReport allow a repeat of the
        /// same row once a minute.
        /// </summary>
        static float nextReportAt, lastReportAt;
        static string seenBridge = string.Empty, seenJoined = string.Empty;
        /// <summary>
        /// errorStreak counts transitions into "error" and is reset on "ready". everReady stays set
        /// until ResetReports.
        /// </summary>
        static int reportsSent, errorStreak;
        static bool everReady, txReported;

        /// <summary>Sends one diagnostic row (stage + detail) to the server. One row per
        /// stage, at most one every 3 s, and a 40-row ceiling per session keep this from
        /// becoming traffic.</summary>
        static void Report(string stage, string detail)
        {
            // Without a connected session and a character, a row is dropped, not queued, and does
            // not use up the 40-row budget.
            if (!Available || NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected
                || GameSession.ChaNum <= 0) return;
            var now = Time.unscaledTime;
            var key = stage + "|" + detail;
            // The same stage and detail at t=10 and t=40 send one row; at t=75 a second row goes
            // out.
            if (key == lastReport && now - lastReportAt < 60f) return;   // re-announce a state once a minute
            // A row that falls inside the 3 s spacing is dropped, not deferred.
            if (now < nextReportAt || reportsSent >= 40) return;
            nextReportAt = now + 3f;
            lastReportAt = now;
            lastReport = key;
            reportsSent++;
            // Trimmed after the dedupe key was built, so two details that differ only past 200
            // characters still count as different rows.
            if (detail.Length > 200) detail = detail.Substring(0, 200);
            Send(new RanClubClient.Writer().Byte(2).Str(stage).Str(detail).ToArray());
        }

        /// <summary>
        /// Runs each time the player leaves the world, so the next session starts with a fresh
        /// 40-row budget, no hold and no room counts or parks.
        /// </summary>
        static void ResetReports()
        {
            reportsSent = 0; lastReport = string.Empty; seenBridge = string.Empty; seenJoined = string.Empty;
            txReported = false; errorStreak = 0; everReady = false; holdUntilMic = false; roomErr.Clear(); roomParkUntil.Clear();
        }

        /// <summary>Called from the runner: turns bridge state changes, joins and the first
        /// transmission into report rows, and holds the bridge after repeated errors.</summary>
        static void TrackForReport()
        {
            // Runs every 0.25 s from Runner and reacts only to transitions, not to a state that
            // persists.
            var bridge = BridgeState;
            if (bridge != seenBridge)
            {
                seenBridge = bridge;
                if (bridge == "error")
                {
                    Report("bridge-error", Str("LastError"));
                    errorStreak++;
                    bool held = Call("Held") is bool h && h;
                    // A hold starts when the bridge itself reports Held, or on the third error
                    // before the bridge has ever been ready this session. After a first ready,
                    // only the bridge's flag can cause a hold.
                    if (!holdUntilMic && (held || (!everReady && errorStreak >= 3)))
                    {
                        holdUntilMic = true;
                        Report("hold", "streak=" + errorStreak + (held ? " bridge" : " client"));
                        RanHudMobile.Instance?.ShowNotice(Tr.T(NotReadyText));
                    }
                }
                else if (bridge == "ready")
                {
                    everReady = true; errorStreak = 0;
                    Report("ready", "party=" + (PartyRoom.Length > 0) + " club=" + (ClubRoom.Length > 0)
                        + " mic=" + Str("MicPermission") + " api=" + (Call("Version") is int v ? v : 0));
                }
            }
            // Joined is a comma list of joined rooms. Any change is reported, and each listed
            // room's error count is cleared.
            var joined = Str("Joined");
            if (joined != seenJoined)
            {
                seenJoined = joined;
                if (joined.Length > 0) Report("joined", joined);
                foreach (var r in joined.Split(',')) roomErr.Remove(r);   // joined = not erroring any more
            }
            // Reported once per session, until ResetReports.
            if (!txReported && Transmitting) { txReported = true; Report("tx", "talk=" + EffectiveTalk + " mic=" + Str("MicPermission")); }
        }

        /// <summary>
        /// With prefix "abc" and chaNum 42 this gives "abc42". It is empty before any state
        /// message.
        /// </summary>
        public static string PlayerIdOf(int chaNum)
            => playerPrefix.Length > 0 ? playerPrefix + chaNum : string.Empty;

        /// <summary>
        /// Inverse of PlayerIdOf. A missing prefix, a different prefix or a non-numeric tail gives
        /// 0, which callers treat as "not a player".
        /// </summary>
        static int ChaOf(string pid)
        {
            if (playerPrefix.Length == 0 || pid == null || !pid.StartsWith(playerPrefix, StringComparison.Ordinal)) return 0;
            return int.TryParse(pid.Substring(playerPrefix.Length), out var n) ? n : 0;
        }

        /// <summary>
        /// Looks in the party first, then the guild, and falls back to "#42" for chaNum 42.
        /// </summary>
        static string NameOf(int chaNum)
        {
            foreach (var m in RanPartyClient.Members) if (m != null && m.ChaNum == chaNum) return m.Name;
            foreach (var m in RanClubClient.Members) if (m != null && m.ChaNum == chaNum) return m.Name;
            return "#" + chaNum;
        }

        public static bool SelfSpeaking { get; private set; }

        /// <summary>
        /// Rebuilt in place, so holders of People see the same list change on each refresh.
        /// </summary>
        static readonly List<Person> people = new List<Person>();
        public static IReadOnlyList<Person> People => people;

        public sealed class Person
        {
            public int ChaNum;
            public bool InParty;
            public bool InClub;
            public bool Speaking;
            public bool Muted;
            public string Name = string.Empty;
        }

        /// <summary>
        /// Participants is newline-separated lines with at least four '|' fields: room, player id,
        /// speaking flag ("1") and more. A player seen in both rooms is merged into one Person with
        /// both flags set, and the local character and unparseable ids are skipped.
        /// </summary>
        static void RefreshPeople()
        {
            people.Clear();
            var parts = Str("Participants");
            var byCha = new Dictionary<int, Person>();
            foreach (var line in parts.Split('\n'))
            {
                if (line.Length == 0) continue;
                var f = line.Split('|');
                if (f.Length < 4) continue;
                var cha = ChaOf(f[1]);
                if (cha <= 0 || cha == GameSession.ChaNum) continue;
                // Name and mute state are taken when the player is first seen in this refresh.
                if (!byCha.TryGetValue(cha, out var p)) byCha[cha] = p = new Person { ChaNum = cha, Name = NameOf(cha), Muted = IsMuted(cha) };
                if (f[0] == PartyRoom) p.InParty = true;
                if (f[0] == ClubRoom) p.InClub = true;
                if (f[2] == "1") p.Speaking = true;
            }
            foreach (var q in byCha.Values) people.Add(q);
            // Speakers come first, then names in ordinal order: a silent "Ann" and a speaking
            // "Zed" sort as Zed, Ann.
            people.Sort((a, b) => a.Speaking != b.Speaking ? (a.Speaking ? -1 : 1) : string.CompareOrdinal(a.Name, b.Name));
            SelfSpeaking = Call("SelfSpeaking") is bool sp && sp;
            Transmitting = Str("Transmitting").Length > 0;
        }

        // ================= driving =================

        public static void Attach()
        {
            // Does nothing without a bridge or when a runner already exists. The runner object
            // survives scene loads and is hidden and never saved.
            if (!Available || runner != null) return;
            var go = new GameObject("RanVoiceClient") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        static Runner runner;

        sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// lastAskAt starts at -99 and the seen ids at -1, so the first frame in the world asks
            /// for state at once.
            /// </summary>
            float nextStateAt, nextPushAt, nextPeopleAt, lastAskAt = -99f;
            int seenParty = -1, seenClub = -1;
            bool started;
            string pushed = string.Empty;

            void Update()
            {
                bool inWorld = GameSession.ChaNum > 0 && NetworkManager.Instance != null && NetworkManager.Instance.IsConnected;
                // Leaving the world or turning voice off stops the bridge and drops the mic. Only
                // leaving the world forgets the server state and resets diagnostics; turning voice
                // off keeps them.
                if (!inWorld || !Enabled)
                {
                    if (started) { Call("Stop"); started = false; pushed = string.Empty; }
                    if (!inWorld) { ServerKnown = false; Usable = false; stateCha = 0; ResetReports(); }
                    pttHeld = false; micLatched = false;
                    if (people.Count > 0) { people.Clear(); Changed?.Invoke(); }
                    return;
                }

                // Ask again when groups change, with a 60 s backstop.
                var now = Time.unscaledTime;
                bool groupsMoved = seenParty != RanPartyClient.PartyId || seenClub != RanClubClient.ClubId;
                // A state held for another character, or no state at all, forces a request.
                if (stateCha != GameSession.ChaNum || groupsMoved || now >= nextStateAt)
                {
                    // At most one request every 2 s.
                    if (now - lastAskAt >= 2f)
                    {
                        // The seen ids are recorded only when a request actually goes out. If the
                        // 2 s spacing blocks it, groupsMoved stays true and the request is retried
                        // on a later frame.
                        seenParty = RanPartyClient.PartyId; seenClub = RanClubClient.ClubId; lastAskAt = now;
                        nextStateAt = now + 60f;
                        Send(new RanClubClient.Writer().Byte(0).ToArray());
                    }
                }

                // Token requests are forwarded independently of usability.
                for (var guard = 0; guard < 4; guard++)
                {
                    // Takes at most four requests per frame. Each request is newline-separated
                    // fields: id, kind, channel, then two more strings. A request with fewer
                    // fields or a non-numeric id is dropped.
                    if (!(Call("PollTokenRequest") is string req) || string.IsNullOrEmpty(req)) break;
                    var f = req.Split('\n');
                    if (f.Length >= 5 && int.TryParse(f[0], out var id))
                    {
                        if (f[1] == "join") NoteJoinAsk(f[2]);
                        Send(new RanClubClient.Writer().Byte(1).Int(id).Str(f[1]).Str(f[2]).Str(f[3]).Str(f[4]).ToArray());
                    }
                }

                // Token forwarding above still runs here, but the bridge only stays up with a
                // usable state for the current character.
                if (!ServerKnown || !Usable || stateCha != GameSession.ChaNum)
                {
                    if (started) { Call("Stop"); started = false; pushed = string.Empty; }
                    return;
                }

                // Off is held until the player asks for voice again, not retried.
                if (holdUntilMic)
                {
                    // During a hold the bridge is stopped unless it reports Held itself, and the
                    // people list is emptied on the 0.25 s tick.
                    if (started && !(Call("Held") is bool h2 && h2)) { Call("Stop"); started = false; pushed = string.Empty; }
                    if (now >= nextPeopleAt) { nextPeopleAt = now + 0.25f; if (people.Count > 0) { people.Clear(); Changed?.Invoke(); } }
                    return;
                }

                // The bridge is started even while the mic is closed, so the player can listen.
                if (!started)
                {
                    // Starts with the endpoint from the last state message. Mutes are applied
                    // right after so a freshly started bridge knows them.
                    Call("Start", server, domain, issuer, playerId);
                    started = true;
                    ApplyMutes();
                }

                var talking = Talking; var listen = Listen;
                // A parked room is sent as empty, so the bridge leaves it until the park ends.
                var party = Parked(PartyRoom) ? string.Empty : PartyRoom;
                var club = Parked(ClubRoom) ? string.Empty : ClubRoom;
                // The key covers every value pushed below, so any change is pushed on the same
                // frame.
                var key = party + "|" + club + "|" + listen + ListenParty + ListenClub + EffectiveTalk + talking + VolParty + "," + VolClub;
                // Pushed at once when anything changes, and every second as a backstop.
                if (key != pushed || now >= nextPushAt)
                {
                    pushed = key;
                    nextPushAt = now + 1f;
                    // Listen gates both per-room listen flags and sends zero volumes while it is
                    // off.
                    Call("SetRooms", party, club, listen && ListenParty, listen && ListenClub, EffectiveTalk);
                    Call("SetMic", talking);
                    Call("SetVolumes", listen ? VolParty : 0, listen ? VolClub : 0);
                }

                if (now >= nextPeopleAt)
                {
                    nextPeopleAt = now + 0.25f;
                    RefreshPeople();
                    Changed?.Invoke();
                    TrackForReport();
                }
            }

            void OnApplicationPause(bool paused)
            {
                // Pausing the app releases the mic, so the mic is not live when the app resumes.
                if (paused) { pttHeld = false; micLatched = false; }
            }
        }

        static void ApplyMutes()
        {
            // Resends every saved mute, because a newly started bridge starts without them.
            foreach (var n in Muted) Call("SetPlayerMuted", PlayerIdOf(n), true);
        }

        // ================= server link =================

        static void Send(byte[] body)
        {
            // Without a NetworkManager the body is dropped; the connection is not checked here.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgReq, body));
        }

        /// <summary>
        /// Returns true for every MsgInfo message, even one that is ignored or malformed, so the
        /// caller knows it was consumed, and false for any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType != MsgInfo) return false;
            if (!Available || payload == null || payload.Length < 1) return true;
            int at = 1;
            if (payload[0] == 0)  // state
            {
                // State layout: one usable byte, then seven strings (reason, server, domain,
                // issuer, player id, party room, guild room). Every field is read before anything
                // is assigned, so a short payload changes nothing.
                if (!Byte(payload, ref at, out var usable) || !ReadStr(payload, ref at, out var reason) || !ReadStr(payload, ref at, out var svr) || !ReadStr(payload, ref at, out var dom) || !ReadStr(payload, ref at, out var iss) || !ReadStr(payload, ref at, out var pid) || !ReadStr(payload, ref at, out var party) || !ReadStr(payload, ref at, out var club)) return true;
                // An empty endpoint keeps the one this session already has.
                ServerKnown = true; Usable = usable != 0; Reason = reason;
                if (svr.Length > 0) { server = svr; domain = dom; issuer = iss; }
                playerId = pid;
                // pid is "...c<chaNum>" - strip the number for this character's prefix.
                var cut = pid.LastIndexOf('c');
                // For pid "x1c42" the last 'c' is at index 2, giving prefix "x1c". With no 'c', or
                // a 'c' only at index 0, the prefix is empty and PlayerIdOf and ChaOf return
                // nothing useful.
                playerPrefix = cut > 0 ? pid.Substring(0, cut + 1) : string.Empty;
                PartyRoom = party; ClubRoom = club; stateCha = GameSession.ChaNum;
                // A state arriving while unusable frees the talk press, so it does not go
                // live again the moment voice becomes usable.
                if (!Usable) { pttHeld = false; micLatched = false; }
                Changed?.Invoke();
            }
            else if (payload[0] == 1)  // a token
            {
                // Token layout: an int id, the token, then a reason. The pair is passed to the
                // bridge even when the token is empty.
                if (!Int(payload, ref at, out var id) || !ReadStr(payload, ref at, out var tok) || !ReadStr(payload, ref at, out var why)) return true;
                Call("SubmitToken", id, tok, why);
                if (tok.Length == 0 && why.Length > 0) Debug.LogWarning("[voice] server refused a token: " + why);
            }
            return true;
        }

        /// <summary>
        /// Each reader returns false without advancing at when the bytes run out. Int uses
        /// BitConverter, so it follows the machine's byte order.
        /// </summary>
        static bool Byte(byte[] p, ref int at, out byte v) { v = 0; if (at + 1 > p.Length) return false; v = p[at]; at += 1; return true; }
        static bool Int(byte[] p, ref int at, out int v) { v = 0; if (at + 4 > p.Length) return false; v = BitConverter.ToInt32(p, at); at += 4; return true; }
        /// <summary>
        /// Reads a 2-byte length and then that many UTF-8 bytes. With little-endian bytes 03 00 'a'
        /// 'b' 'c' it yields "abc" and advances at by 5; a zero length yields an empty string.
        /// </summary>
        static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (at + 2 > p.Length) return false;
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }
    }
}
