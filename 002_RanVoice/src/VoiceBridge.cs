/*
 * Bridges a script-facing API to Unity's Vivox voice service. Callers record the wanted player,
 * rooms, mic, volumes and mutes through static setters. A hidden Runner component calls Step about
 * every 0.4 seconds to bring Vivox in line with those wishes, one stage per call: log out a stale
 * player, initialize services, log in, leave an unwanted channel, join a wanted one, then set
 * transmission, mic mute and volume. Token requests from Vivox are queued for the script to poll
 * and are answered through SubmitToken. Failures set an error state with a growing retry delay;
 * repeated login failures are held until Retry, and a room that keeps refusing joins is paused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Vivox;

namespace RanVoice
{
    [UnityEngine.Scripting.Preserve]
    public static class VoiceBridge
    {
        /// <summary>
        /// Version reports this only when the Vivox types resolve; a build lacking them reports 0.
        /// </summary>
        public const int ApiVersion = 2;

        /// <summary>
        /// Lifecycle seen by the script: idle, starting, ready or error; Step, Start and Retry move
        /// it between these.
        /// </summary>
        static string state = "idle";
        static string lastError = "";
        static string playerId = "";
        /// <summary>
        /// Player the current Vivox session actually logged in as; a mismatch with wantPlayer, or
        /// an empty wantPlayer, makes the next step log out first.
        /// </summary>
        static string loggedInAs = "";

        // What the script wants, set from outside and merely applied by Step().
        static string wantPlayer = "";
        /// <summary>
        /// Credentials for the one-time services initialization; Start updates them only until that
        /// initialization has succeeded.
        /// </summary>
        static string server = "", domain = "", issuer = "";
        /// <summary>
        /// Party and club room names, plus talkTo, which names the room to speak in as p or g;
        /// empty means none.
        /// </summary>
        static string wantParty = "", wantClub = "", talkTo = "";
        static bool listenParty = true, listenClub = true;
        /// <summary>
        /// Slider values from 0 to 100, clamped in SetVolumes; StepAsync maps 80 to Vivox volume 0.
        /// </summary>
        static int volParty = 80, volClub = 80;
        /// <summary>
        /// Players this device has chosen not to hear, matched by exact player id.
        /// </summary>
        static readonly HashSet<string> mutedPlayers = new HashSet<string>(StringComparer.Ordinal);

        static string stage = "";   // which call Step is in: shown in the warning log
        /// <summary>
        /// Join failures per room, cleared when a join of that room succeeds or Retry is called.
        /// </summary>
        static readonly Dictionary<string, int> roomFails = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Time.unscaledTime until which a room is skipped; an entry is dropped when the room is
        /// next wanted after expiry, or on Retry.
        /// </summary>
        static readonly Dictionary<string, float> roomHoldUntil = new Dictionary<string, float>(StringComparer.Ordinal);

        // What was last applied to Vivox. Diffed rather than reapplied
        // every step, since every change is a call to Vivox.
        static string appliedTransmit = "?";
        /// <summary>
        /// Last mute state sent for the mic; it counts only while micMuteKnown is true, and a false
        /// micMuteKnown makes the next step send mute or unmute regardless.
        /// </summary>
        static bool appliedMicMuted = true;
        static bool micMuteKnown;
        /// <summary>
        /// Vivox volume last set per channel, so each step sends only changes.
        /// </summary>
        static readonly Dictionary<string, int> appliedVolume = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Seconds a polled token request may stay unanswered before Runner fails it; also bounds
        /// the logout used to reset a stuck login.
        /// </summary>
        const float TokenTimeout = 15f;
        /// <summary>
        /// Bound on a single login call; going past it throws a TimeoutException that counts as a
        /// login failure.
        /// </summary>
        const float LoginWaitSeconds = 40f;
        const float RoomHoldSeconds = 600f;   // room that keeps refusing us: stop asking
        const float LoginWait = 40f;
        const int MaxLoginFailures = 3;       // past this the error is held until Retry()
        /// <summary>
        /// Ids for token requests, starting at 1 and increasing for as long as the class is loaded.
        /// </summary>
        static int nextReq = 1;
        /// <summary>
        /// A token request moves from outbox to waiting when the script polls it, and leaves
        /// waiting when answered or timed out; only requests in waiting are timed out.
        /// </summary>
        static readonly Queue<TokenReq> outbox = new Queue<TokenReq>();
        static readonly Dictionary<int, TokenReq> waiting = new Dictionary<int, TokenReq>();
        /// <summary>
        /// Clock counts seconds on this stopwatch, independent of Unity time; it dates token
        /// requests and sets Wait deadlines.
        /// </summary>
        static readonly Stopwatch clockWatch = Stopwatch.StartNew();
        static float Clock { get { return (float)clockWatch.Elapsed.TotalSeconds; } }
        static Runner runner;

        // A login that never completes must not spend the session's attempts.
        static Task pendingLogin;
        /// <summary>
        /// Failures in the init, login and reset stages; reaching MaxLoginFailures holds the error
        /// until Retry, and a successful login sets it back to 0.
        /// </summary>
        static int loginFailures;

        /// <summary>
        /// True in the WebGL player, where StepAsync joins one room at a time and never sends
        /// volume changes.
        /// </summary>
        static bool Web { get { return Application.platform == RuntimePlatform.WebGLPlayer; } }

        // ------------------------------------------------------------------
        // What the script reads

        [UnityEngine.Scripting.Preserve]
        public static int Version()
        {
            // Zero tells the script that voice is unavailable in this build.
            if (!VivoxPresent())
                return 0;
            return ApiVersion;
        }

        static bool VivoxPresent()
        {
            // vivoxProbe caches the answer as 0 untested, 1 present or 2 absent, so the probe runs
            // once.
            if (vivoxProbe == 0)
            {
                try { vivoxProbe = ProbeVivox() ? 1 : 2; }
                catch { vivoxProbe = 2; } // a build without Vivox
            }
            return vivoxProbe == 1;
        }

        static int vivoxProbe;

        /// <summary>
        /// Kept out of line so that a failure to resolve the Vivox type is raised at the call
        /// inside VivoxPresent's try, not when the caller itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool ProbeVivox()
        {
            return typeof(VivoxService) != null;
        }

        [UnityEngine.Scripting.Preserve]
        public static bool Supported() { return true; }

        [UnityEngine.Scripting.Preserve]
        public static void Start(string vivoxServer, string vivoxDomain, string vivoxIssuer, string player)
        {
            // The Runner, and so every Step, exists only once Start has been called.
            EnsureRunner();
            // After services are initialized, later calls change only the wanted player.
            if (!servicesReady)
            {
                server = vivoxServer ?? "";
                domain = vivoxDomain ?? "";
                issuer = vivoxIssuer ?? "";
            }
            wantPlayer = player ?? "";
            if (state == "error") { state = "idle"; retryAt = 0; } // a fresh attempt clears an old failure
        }

        [UnityEngine.Scripting.Preserve]
        public static void Stop()
        {
            // An empty player makes the next step leave all channels and log out; rooms and mic
            // are cleared too, so a later Start begins with none.
            wantPlayer = "";
            wantParty = wantClub = talkTo = "";
            micOn = false;
            // Logout happens in Step.
        }

        [UnityEngine.Scripting.Preserve]
        public static void SetRooms(string party, string club, bool listenToParty, bool listenToClub, string talk)
        {
            // Only records the wish; joins and leaves happen in later steps, one channel per step.
            wantParty = party ?? "";
            wantClub = club ?? "";
            listenParty = listenToParty;
            listenClub = listenToClub;
            talkTo = talk ?? "";
        }

        /// <summary>
        /// Whether the player wants to speak; StepAsync transmits only when this is on and the talk
        /// room is already joined.
        /// </summary>
        static bool micOn;
        [UnityEngine.Scripting.Preserve]
        public static void SetMic(bool on) { micOn = on; }

        [UnityEngine.Scripting.Preserve]
        public static void Retry()
        {
            bool wasHeld = Held();
            failures = 0;
            // MaxLoginFailures is 3, so this sets loginFailures to 2 and a single further
            // login-stage failure holds the error again.
            if (wasHeld) loginFailures = MaxLoginFailures - 1; // one manual try, then held again
            roomFails.Clear();
            roomHoldUntil.Clear();
            // Only an error state is reset, and lastError is cleared along with it.
            if (state == "error") { state = "idle"; lastError = ""; }
            retryAt = 0;
        }
        [UnityEngine.Scripting.Preserve]
        public static bool Held() { return state == "error" && retryAt == float.MaxValue; }
        [UnityEngine.Scripting.Preserve]
        public static string HeldRooms()
        {
            // Comma-joined rooms whose hold has not yet expired; expired entries stay in the map
            // until the room is next wanted but are left out here.
            if (roomHoldUntil.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var kv in roomHoldUntil)
                if (UnityEngine.Time.unscaledTime < kv.Value)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(kv.Key);
                }
            return sb.ToString();
        }

        [UnityEngine.Scripting.Preserve]
        public static void SetVolumes(int party, int club)
        {
            // Values outside 0 to 100 are clamped, so 150 becomes 100 and -5 becomes 0.
            volParty = Mathf.Clamp(party, 0, 100);
            volClub = Mathf.Clamp(club, 0, 100);
        }

        [UnityEngine.Scripting.Preserve]
        public static void SetPlayerMuted(string player, bool muted)
        {
            if (string.IsNullOrEmpty(player)) return;
            // Add and Remove return true only when the set changed, so local mutes are reapplied
            // only on an actual change.
            if (muted ? mutedPlayers.Add(player) : mutedPlayers.Remove(player))
                ApplyLocalMutes();
        }

        [UnityEngine.Scripting.Preserve] public static string State() { return state; }
        [UnityEngine.Scripting.Preserve] public static string LastError() { return lastError; }
        [UnityEngine.Scripting.Preserve]
        public static string Joined()
        {
            if (!LoggedIn) return "";
            // Channel names joined by commas, or empty when not logged in.
            return string.Join(",", (IEnumerable<string>)VivoxService.Instance.ActiveChannels.Keys);
        }
        [UnityEngine.Scripting.Preserve]
        public static string Transmitting()
        {
            // While the input device is muted nothing is sent, so no channels are reported even if
            // transmission targets one.
            if (!LoggedIn || VivoxService.Instance.IsInputDeviceMuted) return "";
            return string.Join(",", (IEnumerable<string>)VivoxService.Instance.TransmittingChannels);
        }

        /// <summary>One line per remote participant in each joined channel:
        /// channel|player|speaking|muted.</summary>
        [UnityEngine.Scripting.Preserve]
        public static string Participants()
        {
            if (!LoggedIn) return "";
            var sb = new StringBuilder();
            foreach (var kv in VivoxService.Instance.ActiveChannels)
                foreach (var p in kv.Value)
                {
                    if (p == null || p.IsSelf) continue;
                    sb.Append(kv.Key).Append('|')
                      .Append(p.PlayerId).Append('|')
                      .Append(p.SpeechDetected ? '1' : '0').Append('|')
                      .Append(mutedPlayers.Contains(p.PlayerId) ? '1' : '0').Append('\n');
                }
            return sb.ToString();
        }

        /// <summary>Local SDK state, independent of a teammate's participant list.</summary>
        [UnityEngine.Scripting.Preserve]
        public static bool SelfSpeaking()
        {
            // Scans every joined channel for this device's own participant with speech detected.
            if (!LoggedIn) return false;
            foreach (var kv in VivoxService.Instance.ActiveChannels)
                foreach (var p in kv.Value)
                    if (p != null && p.IsSelf && p.SpeechDetected) return true;
            return false;
        }

        [UnityEngine.Scripting.Preserve]
        public static string MicPermission() { return "granted"; }

        [UnityEngine.Scripting.Preserve]
        public static void RequestMicPermission() { askedMic = true; }

        static bool askedMic;

        // Vivox asks for tokens through the script: it polls the requests
        // and submits the answers.

        [UnityEngine.Scripting.Preserve]
        public static string PollTokenRequest()
        {
            // Returns null when nothing is queued; each request is handed out once and then waits
            // for SubmitToken or the timeout.
            if (outbox.Count == 0) return null;
            var r = outbox.Dequeue();
            waiting[r.Id] = r;
            return r.Line;
        }

        [UnityEngine.Scripting.Preserve]
        public static void SubmitToken(int id, string token, string error)
        {
            TokenReq r;
            // Unknown or already answered ids are ignored, so an answer arriving after a timeout
            // does nothing.
            if (!waiting.TryGetValue(id, out r)) return;
            waiting.Remove(id);
            // A non-empty token completes the task Vivox awaits; otherwise the task fails with the
            // given error, or with no token when none was given, and a given error also becomes
            // lastError.
            if (!string.IsNullOrEmpty(token))
                r.Done.TrySetResult(token);
            else
            {
                if (!string.IsNullOrEmpty(error)) lastError = error;
                r.Done.TrySetException(new Exception(string.IsNullOrEmpty(error) ? "no token" : error));
            }
        }

        /// <summary>
        /// One pending token request: its id, the text handed to the script, its Clock time of
        /// creation, and the task Vivox awaits.
        /// </summary>
        sealed class TokenReq
        {
            public int Id;
            public string Line;
            public float At;
            public TaskCompletionSource<string> Done;
        }

        /// <summary>
        /// Token provider registered with Vivox during initialization; it makes no tokens itself
        /// but queues a request and returns a task that SubmitToken finishes.
        /// </summary>
        sealed class ServerTokens : IVivoxTokenProvider
        {
            public Task<string> GetTokenAsync(
                string issuer = null, TimeSpan? expiration = null,
                string targetUserUri = null, string action = null,
                string channelUri = null, string fromUserUri = null, string realm = null)
            {
                var req = new TokenReq
                {
                    Id = nextReq++,
                    At = Clock,
                    Done = new TaskCompletionSource<string>()
                };
                // Five newline-separated fields: id, action, channel URI, sender URI, target URI,
                // each empty when missing; for id 7 with only action and fromUserUri set, the
                // fields are 7, the action, empty, the sender URI, empty.
                req.Line = req.Id + "\n" + (action ?? "")
                         + "\n" + (channelUri ?? "")
                         + "\n" + (fromUserUri ?? "")
                         + "\n" + (targetUserUri ?? "");
                outbox.Enqueue(req);
                return req.Done.Task;
            }
        }

        // ------------------------------------------------------------------
        // Step: brings Vivox's real state in line with what the script asked.

        sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Unscaled time of the next allowed Step, so there is at most one step per 0.4
            /// seconds.
            /// </summary>
            float nextStep;
            void Update()
            {
                // Token timeouts are checked every frame, even while a step is running, because
                // that step may itself be waiting on the token.
                if (waiting.Count > 0)
                {
                    // Late ids are collected first because SubmitToken removes entries from
                    // waiting, which cannot happen while it is being enumerated.
                    List<int> late = null;
                    foreach (var kv in waiting)
                        if (Clock - kv.Value.At > TokenTimeout)
                            (late ?? (late = new List<int>())).Add(kv.Key);
                    if (late != null)
                        foreach (var id in late)
                            SubmitToken(id, null, "เซิร์ฟเวอร์ไม่ตอบ");
                }
                // No new step starts while one is still awaiting Vivox; the 0.4 second interval
                // restarts only when a step actually begins.
                if (Time.unscaledTime < nextStep || busy) return;
                nextStep = Time.unscaledTime + 0.4f;
                VoiceBridge.Step();
            }
            void OnApplicationQuit()
            {
                // Fire-and-forget: on quit nothing waits for the logout.
                try { if (servicesReady && VivoxService.Instance != null && VivoxService.Instance.IsLoggedIn) VivoxService.Instance.LogoutAsync(); }
                catch { }
            }
        }

        static async void Step()
        {
            // Re-entrancy would start a second login, and the second one's error
            // would be the one the UI shows.
            busy = true;
            try { await StepAsync(); }
            catch (Exception e)
            {
                failures++;
                lastError = Short(e);
                state = "error";
                // Backoff grows by 5 seconds per consecutive failure up to 60: failures 1, 2 and
                // 12 give delays of 5, 10 and 60 seconds.
                retryAt = Time.unscaledTime + Mathf.Min(60f, 5f * failures);

                // Failures while initializing, logging in or resetting a stuck login count toward
                // the login hold; other stages get only the timed backoff.
                if (stage == "login" || stage == "reset" || stage == "init")
                {
                    loginFailures++;
                    if (loginFailures >= MaxLoginFailures)
                    {
                        retryAt = float.MaxValue;
                        // The held error shows a fixed message in place of the exception text.
                        lastError = NotReadyText;
                    }
                }
                else if (stage.StartsWith("join:", StringComparison.Ordinal))
                {
                    // The room name follows the join: prefix that StepAsync puts in stage.
                    var r = stage.Substring(5);
                    int n; n = roomFails.TryGetValue(r, out n) ? n + 1 : 1;
                    roomFails[r] = n;
                    if (n >= 3)
                    {
                        // Three failures in a row: stop asking for this room for a while.
                        roomHoldUntil[r] = Time.unscaledTime + RoomHoldSeconds;
                        // With the room held, the error is cleared at once so the remaining rooms
                        // and settings are applied on the next step.
                        failures = 0;
                        retryAt = 0; // let the login step through at once
                        state = LoggedIn ? "ready" : "idle";
                    }
                }
                UnityEngine.Debug.LogWarning("[voice] " + stage + ": " + e.Message);
            }
            finally { busy = false; stage = ""; }
        }

        /// <summary>
        /// Each call does one kind of work and returns, so a full reconcile takes several steps;
        /// stage names the call in progress so Step can classify a failure.
        /// </summary>
        static async Task StepAsync()
        {
            // A pool slot moved to a new player: leave under the old name and sign
            // in again under the new one.
            if (LoggedIn && (wantPlayer.Length == 0 || loggedInAs != wantPlayer))
            {
                // Leaving and logging out are each bounded at 20 seconds; on a timeout loggedInAs
                // stays set, and because this branch runs before the backoff check, the next step
                // tries again.
                stage = "logout";
                await Wait(VivoxService.Instance.LeaveAllChannelsAsync(), 20f);
                await Wait(VivoxService.Instance.LogoutAsync(), 20f);
                loggedInAs = "";
                pendingLogin = null;
                // Cached applied values belong to the old session, so they are reset to force
                // everything to be set again.
                appliedVolume.Clear();
                appliedTransmit = "?";
                micMuteKnown = false; // the next session opens muted by construction
                state = "idle";
                return;
            }

            if (wantPlayer.Length == 0)
            {
                // An error stays visible while no player is wanted.
                if (state != "error") state = "idle";
                return;
            }

            // While backing off nothing below runs; the logout above still does.
            if (state == "error" && Time.unscaledTime < retryAt) return;

            if (!servicesReady)
            {
                // Initialization waits until Start has supplied all three credentials.
                if (server.Length == 0 || domain.Length == 0 || issuer.Length == 0) return;
                state = "starting";
                stage = "init";
                // When UnityServices is already initialized, the credentials here are not passed
                // and only Vivox itself is initialized.
                if (UnityServices.State != ServicesInitializationState.Initialized)
                {
                    var options = new InitializationOptions()
                        .SetVivoxCredentials(server, domain, issuer, "");
                    await Wait(UnityServices.InitializeAsync(options));
                }
                // The provider is set before Vivox initializes, so token requests from then on are
                // queued for the script.
                VivoxService.Instance.SetTokenProvider(new ServerTokens());
                await Wait(VivoxService.Instance.InitializeAsync());
                // Players muted earlier are muted again as they join a room.
                VivoxService.Instance.ParticipantAddedToChannel += OnParticipantAdded;
                // Set only after both initializations complete; a failure leaves it false and the
                // whole init runs again after the backoff.
                servicesReady = true;
                return;
            }

            if (!VivoxService.Instance.IsLoggedIn)
            {
                state = "starting";
                playerId = wantPlayer;

                // A login still in flight is reset, not joined by a second one.
                if (pendingLogin != null && !pendingLogin.IsCompleted)
                {
                    // A login that outlived its Wait may still be running; logging out resets it,
                    // then it gets 5 seconds to finish, and errors from both are only logged or
                    // ignored.
                    stage = "reset";
                    var stuck = pendingLogin;
                    try { await Wait(VivoxService.Instance.LogoutAsync(), TokenTimeout); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[voice] reset: " + Short(e)); }
                    try { await Wait(stuck, 5f); } catch { }
                    pendingLogin = null;
                    return;
                }

                stage = "login";
                // The name is captured before awaiting, so loggedInAs records who actually logged
                // in; if wantPlayer changed meanwhile, the next step sees the mismatch and logs
                // out.
                var loginAs = wantPlayer;
                pendingLogin = VivoxService.Instance.LoginAsync(new LoginOptions { PlayerId = loginAs });
                await Wait(pendingLogin, LoginWaitSeconds);
                pendingLogin = null;
                loggedInAs = loginAs;
                // Every session starts with the mic muted and recorded as such, so speaking needs
                // an explicit unmute once a talk room is joined.
                VivoxService.Instance.MuteInputDevice();
                appliedMicMuted = true;
                micMuteKnown = true;
                failures = 0;
                loginFailures = 0;
                lastError = "";
                state = "ready";
                return;
            }

            state = "ready";

            // Who we should be in.
            var want = new List<string>(2);
            // talkTo p picks the party room, g the club room, and anything else no room.
            var talk = talkTo == "p" ? wantParty : talkTo == "g" ? wantClub : "";
            if (Web)
            {
                // The WebGL build joins a single room: the one spoken in, else
                // the one listened to. The native build joins them all at once.
                var send = micOn && talk.Length > 0 ? talk
                         : listenParty && wantParty.Length > 0 ? wantParty
                         : listenClub && wantClub.Length > 0 ? wantClub
                         : talk;
                // With the mic on and a talk room set, send is the talk room; otherwise the party
                // room if listened to, else the club room, else the talk room, which may be empty.
                if (send.Length > 0) want.Add(send);
            }
            else
            {
                // Native builds listen to each enabled room and add the talk room only if the mic
                // is on and it is not already listed.
                if (listenParty && wantParty.Length > 0) want.Add(wantParty);
                if (listenClub && wantClub.Length > 0) want.Add(wantClub);
                if (micOn && talk.Length > 0 && !want.Contains(talk)) want.Add(talk);
            }

            // Leave one per step, and change nothing else on a step that does that.
            foreach (var have in new List<string>(VivoxService.Instance.ActiveChannels.Keys))
                if (!want.Contains(have))
                {
                    // The key list is copied first because leaving changes ActiveChannels;
                    // forgetting the room's volume and transmission makes them set again if it is
                    // rejoined.
                    await Wait(VivoxService.Instance.LeaveChannelAsync(have), 20f);
                    appliedVolume.Remove(have);
                    if (appliedTransmit == have) appliedTransmit = "?";
                    return;
                }

            foreach (var have in want)
            {
                if (!VivoxService.Instance.ActiveChannels.ContainsKey(have))
                {
                    float held;
                    // A held room is skipped until its hold expires; after that its hold and
                    // failure count are dropped and it is tried afresh.
                    if (roomHoldUntil.TryGetValue(have, out held))
                    {
                        if (Time.unscaledTime < held) continue;
                        roomHoldUntil.Remove(have);
                        roomFails.Remove(have);
                    }
                    // Stage carries the room name, so a failure here counts against this room
                    // only.
                    stage = "join:" + have;
                    await Wait(VivoxService.Instance.JoinGroupChannelAsync(have, ChatCapability.AudioOnly));
                    roomFails.Remove(have);
                    lastError = "";
                    // Transmission is marked unknown so the next step sets it again with the new
                    // room present.
                    appliedTransmit = "?";
                    return;
                }
            }

            // Transmit only into the talk room, and only once it is joined; in every other case
            // target is empty and transmission is turned off.
            var target = micOn && talk.Length > 0 && VivoxService.Instance.ActiveChannels.ContainsKey(talk) ? talk : "";
            if (appliedTransmit != target)
            {
                if (target.Length > 0)
                    await Wait(VivoxService.Instance.SetChannelTransmissionModeAsync(TransmissionMode.Single, target));
                else
                    await Wait(VivoxService.Instance.SetChannelTransmissionModeAsync(TransmissionMode.None));
                appliedTransmit = target;
            }

            // The mic is unmuted exactly when some channel is the transmission target.
            var mute = target.Length == 0;
            if (!micMuteKnown || appliedMicMuted != mute)
            {
                if (mute) VivoxService.Instance.MuteInputDevice(); else VivoxService.Instance.UnmuteInputDevice();
                appliedMicMuted = mute;
                micMuteKnown = true;
            }

            foreach (var have in VivoxService.Instance.ActiveChannels.Keys)
            {
                // The party room uses the party slider; any other room uses the club slider.
                var slider = have == wantParty ? volParty : volClub;
                // Maps the 0 to 100 slider piecewise onto -50 to 50, with 80 as 0: a slider of 40
                // gives -25, 80 gives 0, 90 gives 25 and 100 gives 50.
                var level = slider <= 80 ? Mathf.RoundToInt((slider - 80) * 50f / 80f) : Mathf.RoundToInt((slider - 80) * 50f / 20f);
                int was;
                if (appliedVolume.TryGetValue(have, out was) && was == level) continue;
                // On WebGL the level is only recorded, never sent.
                if (Web) { appliedVolume[have] = level; continue; }
                // One volume change per step; any others follow on later steps.
                await Wait(VivoxService.Instance.SetChannelVolumeAsync(have, level));
                appliedVolume[have] = level;
                return;
            }
        }

        // ------------------------------------------------------------------

        public const string NotReadyText = "ระบบเสียงไม่พร้อม แตะไมค์เพื่อลองใหม่";

        static float retryAt;
        static int failures;
        static bool busy;

        /// <summary>
        /// Polls the task, yielding between checks, and throws TimeoutException once Clock passes
        /// the deadline, while the task itself keeps running; once it completes, awaiting it
        /// rethrows its own failure.
        /// </summary>
        static async Task Wait(Task t, float seconds = 20f)
        {
            var until = Clock + seconds;
            while (!t.IsCompleted)
            {
                if (Clock > until) throw new TimeoutException("หมดเวลารอระบบเสียง");
                await Task.Yield();
            }
            await t;
        }

        static void EnsureRunner()
        {
            if (runner != null) return;
            var go = new GameObject("RanVoice");
            // Hidden, never saved and kept across scene loads, so the single Runner survives scene
            // changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        static bool servicesReady;
        static bool initializing;
        /// <summary>
        /// True only after initialization and while Vivox reports a session; the read-only queries
        /// return empty values otherwise.
        /// </summary>
        static bool LoggedIn { get { return servicesReady && VivoxService.Instance != null && VivoxService.Instance.IsLoggedIn; } }

        /// <summary>
        /// Subscribed once at init, so a player on the mute list is muted again whenever they
        /// appear in a channel; errors are ignored.
        /// </summary>
        static void OnParticipantAdded(VivoxParticipant p)
        {
            try { if (p != null && !p.IsSelf && mutedPlayers.Contains(p.PlayerId)) p.MutePlayerLocally(); }
            catch { /* best-effort */ }
        }

        /// <summary>Apply what the player chose to every participant in our
        /// channels, with Vivox's local mute: only this device stops hearing them.</summary>
        static void ApplyLocalMutes()
        {
            // Without a session there are no participants to change; players who join later are
            // handled by OnParticipantAdded.
            if (!LoggedIn) return;
            try
            {
                foreach (var ch in VivoxService.Instance.ActiveChannels)
                    foreach (var p in ch.Value)
                    {
                        if (p == null || p.IsSelf) continue;
                        bool want = mutedPlayers.Contains(p.PlayerId);
                        // IsMuted is checked first, so only participants whose state differs get a
                        // call.
                        if (want && !p.IsMuted) p.MutePlayerLocally();
                        else if (!want && p.IsMuted) p.UnmutePlayerLocally();
                    }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[voice] mute: " + e.Message); }
        }

        // AggregateException's message collapses to "One or more errors
        // occurred"; unwrap so the player sees the real failure.
        static string Short(Exception e)
        {
            var root = e;
            // Descends through AggregateExceptions, and through exceptions with empty messages, to
            // the first exception that carries a useful message.
            while (root.InnerException != null && (root is AggregateException || root.Message.Length == 0))
                root = root.InnerException;
            var m = root.Message ?? "";
            // Capped at 120 characters for display.
            return m.Length > 120 ? m.Substring(0, 120) : m;
        }
    }
}
