/*
 * Runs the pre-world flow as a chain of requests and replies over one connection. EnsureConnected
 * dials and sends the version; OnVersion stores servers.ini's list and runs the deferred
 * afterHandshake step. BeginLogin sends the credentials, and OnLogin runs afterLogin, which opens
 * the server list or, on a reconnect, picks the saved channel. Each request sets waiting to the
 * reply it expects, and every reader except the version one drops a reply that arrives while
 * waiting is something else. A good join reply fills GameSession, retires the login canvas and
 * enters the world; failure, drop and cancel handlers clear the pending steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Drives the login screen that <see cref="LoginSceneBuilder"/> lays out: the version
    /// handshake, register, log in, the server list, the character list, creation,
    /// deletion and joining the world. It also brings a dropped session back
    /// (<see cref="BeginReconnect"/>) and returns from the world to the lists.
    /// </summary>
    /// <remarks>
    /// Wire layouts (little-endian; str = ushort byte length + UTF-8):
    ///   CLIENT_VERSION_CS  str version
    ///   CLIENT_VERSION_SC  int result, str servers.ini
    ///   REGISTER_REQ       str account, str password           REGISTER_FB int result
    ///   LOGIN_2            str account, str password           LOGIN_FB    int result, int userNum, byte pinSet
    ///   REQ_GAME_SVR       int serverIndex
    ///   SND_GAME_SVR       int result, int serverIndex, int channelNo, int worldGroup, byte pk, str name
    ///   REQ_CHA_BINFO_CA   (empty)  -> LOBBY_CHARINFO_AC per character, then LOBBY_CHARINFO_AC_END
    ///   CHA_DEL            int chaNum, str pin                 CHA_DEL_FB  int result, int chaNum
    ///   LOBBY_CHAR_JOIN_CA int chaNum                          LOBBY_CHAR_JOIN_AC (see ReadJoin)
    /// </remarks>
    public class LoginUIController : MonoBehaviour
    {
        public static LoginUIController Instance { get; private set; }

        /// <summary>The school the server recommends for new characters; -1 when none.</summary>
        public static int RecommendedSchool { get; private set; } = -1;
        /// <summary>EXP multiplier a character of the recommended school gets.</summary>
        public static float SchoolBonusMultiplier { get; private set; } = 1f;
        /// <summary>Level up to which that bonus lasts.</summary>
        public static int SchoolBonusMaxLevel { get; private set; }

        public InputField usernameField;
        public InputField passwordField;
        public Text statusText;
        public Toggle rememberIdToggle;
        /// <summary>The account name to log in with when the field is empty (the remembered ID).</summary>
        public string usernameInput = "";

        /// <summary>
        /// Written by RememberId after each successful login; the saved name is deleted when the
        /// toggle is off.
        /// </summary>
        private const string PrefRememberId = "Ran_RememberID";
        private const string PrefSavedUsername = "Ran_SavedUsername";

        // Login results of LOGIN_FB.
        private const int LoginOk = 0, LoginNoAccount = 1, LoginWrongPassword = 2, LoginInUse = 3, LoginBlocked = 4, LoginOldVersion = 5;
        // Register results of REGISTER_FB.
        private const int RegisterOk = 0, RegisterTaken = 1, RegisterBadId = 2, RegisterBadPassword = 3;
        // Delete results of CHA_DEL_FB.
        private const int DeleteOk = 0, DeleteNotFound = 1, DeleteWrongPin = 2;

        /// <summary>
        /// These match the ranges named in the register messages; the server still answers
        /// RegisterBadId or RegisterBadPassword for its own checks.
        /// </summary>
        private const int AccountMinLength = 4, AccountMaxLength = 16;
        private const int PasswordMinLength = 4, PasswordMaxLength = 20;

        /// <summary>
        /// Each request sets this to the reply it expects, and each reply reader returns early
        /// unless it matches. A reply nobody is waiting for, such as a LOGIN_FB after CancelWait,
        /// is therefore dropped.
        /// </summary>
        private enum Waiting { None, Register, Login, Channel, CharList, Delete, Join }

        private Waiting waiting;
        /// <summary>
        /// True once Start has added the handlers, so OnDestroy removes them only then; a duplicate
        /// destroyed in Awake never added any.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// True from ConnectToServer until the connected or failed callback. A second
        /// EnsureConnected in that window only replaces the pending step instead of dialling again.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// Stops a second version message on a live connection that is still waiting for its reply.
        /// Cleared on every new dial and every drop.
        /// </summary>
        private bool versionSent;
        /// <summary>
        /// Set only by an accepted version reply; it decides whether EnsureConnected can run its
        /// step at once.
        /// </summary>
        private bool handshakeDone;
        /// <summary>Runs once the connection and the version handshake are done.</summary>
        private Action afterHandshake;

        /// <summary>
        /// Held until LOGIN_FB so that a successful reply stores this exact pair with
        /// GameSession.SetCredentials, which the relogin and reconnect paths read back.
        /// </summary>
        private string loginAccount = "";
        private string loginPassword = "";
        /// <summary>
        /// The step after a good login: ShowServers for a normal login or relogin, or the channel
        /// pick for a reconnect. Cleared on failure, cancel and BackToLoginPage.
        /// </summary>
        private Action afterLogin;
        private string registerAccount = "";
        /// <summary>
        /// Kept with the account name until REGISTER_FB; only RegisterOk invokes it.
        /// </summary>
        private Action registerDone;
        /// <summary>
        /// True from a good join until a return, relogin or reconnect. While set, a drop is left to
        /// the world, and character creation results are ignored.
        /// </summary>
        private bool inWorld;
        /// <summary>
        /// Chooses the PIN pad's prompt in AskDelete. Refreshed from LOGIN_FB and the list's end
        /// message, and set true after a delete succeeds.
        /// </summary>
        private bool pinSet;

        /// <summary>
        /// Refilled from servers.ini on every version reply, so the server page always shows the
        /// latest handshake's list.
        /// </summary>
        private readonly List<LoginSceneBuilder.WorldEntry> worlds = new List<LoginSceneBuilder.WorldEntry>();
        /// <summary>serverIndex -> (world group, channel number), for the reconnect.</summary>
        private readonly Dictionary<int, (int Group, int Channel)> channelOf = new Dictionary<int, (int Group, int Channel)>();
        /// <summary>serverIndex -> the channel's state word (open, busy, full, closed), described when the list is shown.</summary>
        private readonly Dictionary<int, string> stateOf = new Dictionary<int, string>();
        /// <summary>
        /// Set by a "Register:" line of servers.ini. Together with registerButtonShownFor, it
        /// drives the button LateUpdate shows.
        /// </summary>
        private bool registerOpen;
        /// <summary>
        /// The username field whose panel already had the register button shown; reset to null
        /// whenever the list is reread.
        /// </summary>
        private InputField registerButtonShownFor;

        /// <summary>
        /// Filled by character entries between RequestCharacterList and the end message, then
        /// handed as is to the list page.
        /// </summary>
        private readonly List<CharacterListEntry> characters = new List<CharacterListEntry>();

        // The channel chosen with SND_GAME_SVR.
        private int channelNo;
        /// <summary>
        /// The channel fields are kept from SND_GAME_SVR and copied into GameSession only when a
        /// join succeeds.
        /// </summary>
        private int worldGroup = 1;
        private bool channelPk;
        private string serverName = "";

        /// <summary>The character a reconnect joins straight away; 0 otherwise.</summary>
        private int reconnectChaNum;

        private void Awake()
        {
            // A second controller removes only its component, not its game object, so it never
            // reaches Start and never adds handlers.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            // Each service is joined only if it exists when Start runs.
            NetworkManager net = NetworkManager.Instance;
            if (net != null)
            {
                net.OnConnected += HandleConnected;
                net.OnConnectionFailed += HandleConnectionFailed;
                net.OnDisconnected += HandleDisconnected;
            }
            if (PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived += HandlePacket;
            if (CreateCharacterClient.Instance != null)
            {
                CreateCharacterClient.Instance.OnCreateSucceeded += HandleCreateSucceeded;
                CreateCharacterClient.Instance.OnCreateFailed += HandleCreateFailed;
            }
            subscribed = true;

            // The handshake brings the version gate and the server list before anyone logs in.
            if (net != null && !net.IsConnected) EnsureConnected(null);
        }

        private void OnDestroy()
        {
            if (subscribed)
            {
                NetworkManager net = NetworkManager.Instance;
                if (net != null)
                {
                    net.OnConnected -= HandleConnected;
                    net.OnConnectionFailed -= HandleConnectionFailed;
                    net.OnDisconnected -= HandleDisconnected;
                }
                if (PacketHandler.Instance != null)
                    PacketHandler.Instance.OnPacketReceived -= HandlePacket;
                if (CreateCharacterClient.Instance != null)
                {
                    CreateCharacterClient.Instance.OnCreateSucceeded -= HandleCreateSucceeded;
                    CreateCharacterClient.Instance.OnCreateFailed -= HandleCreateFailed;
                }
            }
            if (Instance == this) Instance = null;
        }

        private void LateUpdate()
        {
            // The builder makes a new login panel after a language switch or a return from the
            // world, so the register button is shown again on each new panel.
            if (registerOpen && usernameField != null && registerButtonShownFor != usernameField)
            {
                // Marking the field first means the button is shown once per panel. It is shown
                // again only for a new field from the builder, or after ReadServerList resets the
                // mark.
                registerButtonShownFor = usernameField;
                ShowRegisterButton();
            }
        }

        // ------------------------------------------------------------------ login page

        public void OnClickLogin()
        {
            string user = usernameField != null ? usernameField.text : string.Empty;
            // An empty field falls back to usernameInput, the remembered ID. Either value is
            // trimmed, but the password is taken as typed.
            if (string.IsNullOrEmpty(user)) user = usernameInput;
            user = user == null ? string.Empty : user.Trim();
            string pass = passwordField != null ? passwordField.text : string.Empty;
            if (user.Length == 0 || string.IsNullOrEmpty(pass))
            {
                SetStatus(Tr.Pick("กรุณาใส่ไอดีและรหัสผ่าน", "Please enter your ID and password."));
                return;
            }
            // Keeping the trimmed name makes it the fallback the next time the field is empty.
            usernameInput = user;
            // A manual login ends any reconnect, so OnChannel lists characters instead of joining
            // one.
            reconnectChaNum = 0;
            BeginLogin(user, pass, ShowServers);
        }

        /// <summary>
        /// Checks the fields, then asks the server to make the account. onDone runs only when the
        /// server made it.
        /// </summary>
        public void RegisterAccount(string user, string pass, string confirm, Action onDone)
        {
            user = user == null ? string.Empty : user.Trim();
            // The checks run in order and stop at the first failure, each with its own status
            // message.
            if (user.Length == 0 || string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(confirm))
            {
                SetStatus(Tr.Pick("กรุณากรอกข้อมูลให้ครบทุกช่อง", "Please fill in every field."));
                return;
            }
            if (!IsValidAccountName(user))
            {
                SetStatus(Tr.Pick("ไอดีต้องยาว 4-16 ตัว ใช้ได้เฉพาะ a-z, 0-9 และ _", "The ID must be 4-16 characters of a-z, 0-9 and _."));
                return;
            }
            if (pass.Length < PasswordMinLength || pass.Length > PasswordMaxLength)
            {
                SetStatus(Tr.Pick("รหัสผ่านต้องยาว 4-20 ตัว", "The password must be 4-20 characters."));
                return;
            }
            if (pass != confirm)
            {
                SetStatus(Tr.Pick("รหัสผ่านและการยืนยันไม่ตรงกัน", "The passwords do not match."));
                return;
            }

            // The trimmed name is kept so that a success can put it in the username field.
            registerAccount = user;
            registerDone = onDone;
            SetStatus(Tr.Pick("กำลังสมัครสมาชิก...", "Registering..."));
            // When already connected and handshaken, the request goes out at once; otherwise it
            // waits for the version reply.
            EnsureConnected(() =>
            {
                waiting = Waiting.Register;
                Send(NetMsgType.NET_MSG_REGISTER_REQ, new Writer().Str(user).Str(pass));
            });
        }

        /// <summary>Back to the login panel; a session the page held is forgotten.</summary>
        public void BackToLoginPage()
        {
            // Clearing afterHandshake and waiting makes any reply still in flight for the old step
            // drop at its reader.
            reconnectChaNum = 0;
            afterHandshake = null;
            afterLogin = null;
            waiting = Waiting.None;
            inWorld = false;
            GameSession.Clear();
            LoginSceneBuilder.HideLoginWaitNotice();
            LoginSceneBuilder.HidePinPad();
            LoginSceneBuilder.ShowLoginPage();
        }

        /// <summary>From the world back to the character list on the same connection.</summary>
        public void ReturnToCharacterSelect()
        {
            inWorld = false;
            reconnectChaNum = 0;
            GameSession.Clear();
            NetworkManager net = NetworkManager.Instance;
            // The same connection is reused only after a finished handshake; asking for the list
            // needs no new login there.
            if (net != null && net.IsConnected && handshakeDone)
            {
                RequestCharacterList();
                return;
            }
            // The connection went away meanwhile: log in again and pick the channel anew.
            ReloginForServerList();
        }

        /// <summary>From the world to the server list: the connection was closed, so log in again.</summary>
        public void ReloginForServerList()
        {
            inWorld = false;
            reconnectChaNum = 0;
            GameSession.Clear();
            // Without a saved account there is nothing to log in with, so the login page is shown
            // instead.
            if (string.IsNullOrEmpty(GameSession.Account))
            {
                BackToLoginPage();
                return;
            }
            BeginLogin(GameSession.Account, GameSession.Password, ShowServers);
        }

        /// <summary>
        /// Called by <see cref="RanReconnect"/> after a drop: log in with the saved credentials,
        /// take the same channel and join the same character.
        /// </summary>
        public void BeginReconnect(int chaNum, int group, int channel)
        {
            inWorld = false;
            // Set before the login, so that OnLogin and OnChannel stay quiet on failure and
            // OnChannel joins this character directly.
            reconnectChaNum = chaNum;
            if (string.IsNullOrEmpty(GameSession.Account))
            {
                Debug.LogWarning("[Login] reconnect without saved credentials");
                return;
            }
            BeginLogin(GameSession.Account, GameSession.Password, () =>
            {
                // This runs after the new handshake has reread servers.ini, so the index is looked
                // up afresh by world group and channel number rather than reused.
                int serverIndex = FindServerIndex(group, channel);
                if (serverIndex < 0)
                {
                    Debug.LogWarning($"[Login] channel {channel} of world {group} is no longer listed");
                    ShowServers();
                    return;
                }
                SelectServer(serverIndex);
            });
        }

        // ------------------------------------------------------------------ connection

        private void EnsureConnected(Action then)
        {
            // Only one pending step is kept, and a later call replaces an earlier one that has not
            // run yet. With no manager it shows an error. On a live connection it runs the step at
            // once if handshaken, or sends the version once. Otherwise it dials, unless a dial is
            // already running.
            afterHandshake = then;
            NetworkManager net = NetworkManager.Instance;
            if (net == null)
            {
                SetStatus(Tr.Pick("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้", "Cannot connect to the server."));
                return;
            }
            if (net.IsConnected)
            {
                // Connected but not handshaken: the version goes out only if it was never sent on
                // this connection; the step waits for its reply.
                if (handshakeDone) RunAfterHandshake();
                else if (!versionSent) SendVersion();
                return;
            }
            if (connecting) return;
            connecting = true;
            // A fresh dial restarts the handshake, so the step waits for the next version reply.
            handshakeDone = false;
            versionSent = false;
            net.ConnectToServer();
        }

        private void RunAfterHandshake()
        {
            // The step is cleared before it runs, so a step that calls EnsureConnected again can
            // store its own.
            Action then = afterHandshake;
            afterHandshake = null;
            then?.Invoke();
        }

        private void HandleConnected()
        {
            connecting = false;
            // Every new connection starts with the version message; OnVersion finishes the
            // handshake.
            SendVersion();
        }

        private void SendVersion()
        {
            versionSent = true;
            Send(NetMsgType.NET_MSG_CLIENT_VERSION_CS, new Writer().Str(Application.version));
        }

        private void HandleConnectionFailed(string message)
        {
            connecting = false;
            // The pending step is dropped, so the player has to press again to retry.
            afterHandshake = null;
            waiting = Waiting.None;
            LoginSceneBuilder.HideLoginWaitNotice();
            SetStatus(Tr.Pick("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ กรุณาลองใหม่", "Cannot connect to the server. Please try again."));
        }

        private void HandleDisconnected()
        {
            // A new connection already being dialled belongs to a later attempt; this is the
            // close of the old one.
            if (connecting) return;
            // After a drop, the next request has to handshake again.
            handshakeDone = false;
            versionSent = false;
            if (inWorld) return;   // the connection watch takes over in the world
            if (reconnectChaNum > 0) return;   // the reconnect round runs to its own deadline
            // The page is reset when a step was under way or the player is past the login panel.
            // An idle login panel is left as it is, with no message.
            bool busy = waiting != Waiting.None || afterHandshake != null;
            waiting = Waiting.None;
            afterHandshake = null;
            if (busy || !OnLoginPanel())
            {
                LoginSceneBuilder.HideLoginWaitNotice();
                LoginSceneBuilder.HidePinPad();
                LoginSceneBuilder.ShowLoginPage();
                SetStatus(Tr.Pick("การเชื่อมต่อกับเซิร์ฟเวอร์หลุด", "The connection to the server was lost."));
            }
        }

        private bool OnLoginPanel()
        {
            // activeInHierarchy is false when the panel or any parent is hidden, which is how the
            // server and character pages are told apart from the login panel.
            return usernameField != null && usernameField.gameObject.activeInHierarchy;
        }

        // ------------------------------------------------------------------ steps

        private void BeginLogin(string user, string pass, Action onOk)
        {
            // The credentials are kept here and saved to GameSession only when LOGIN_FB accepts
            // them. The wait notice's cancel button calls CancelWait.
            loginAccount = user;
            loginPassword = pass;
            afterLogin = onOk;
            SetStatus(string.Empty);
            LoginSceneBuilder.ShowLoginWaitNotice(Tr.Pick("กำลังเข้าสู่ระบบ...", "Logging in..."), CancelWait);
            // The login request waits for the handshake, so a login on a dropped connection dials
            // first.
            EnsureConnected(() =>
            {
                waiting = Waiting.Login;
                Send(NetMsgType.NET_MSG_LOGIN_2, new Writer().Str(user).Str(pass));
            });
        }

        private void CancelWait()
        {
            // Stops the chain on this side only; replies that still arrive are dropped because
            // waiting is None. It also ends a reconnect attempt.
            afterHandshake = null;
            afterLogin = null;
            waiting = Waiting.None;
            reconnectChaNum = 0;
        }

        private void ShowServers()
        {
            // The state words are recomputed each time, so a language switch between visits is
            // reflected.
            LoginSceneBuilder.HideLoginWaitNotice();
            // The state text is worked out now, in the language the list is shown in.
            foreach (LoginSceneBuilder.WorldEntry world in worlds)
                foreach (LoginSceneBuilder.ChannelEntry channel in world.Channels) channel.State = DescribeChannel(stateOf[channel.ServerIndex]);
            // A copy: the page keeps the list, and a later handshake refills this one.
            LoginSceneBuilder.ShowServerSelect(new List<LoginSceneBuilder.WorldEntry>(worlds), SelectServer, BackToLoginPage);
        }

        private void SelectServer(int serverIndex)
        {
            // The reply is SND_GAME_SVR, which OnChannel reads.
            waiting = Waiting.Channel;
            LoginSceneBuilder.ShowLoginWaitNotice(Tr.Pick("กำลังเข้าสู่เซิร์ฟเวอร์...", "Joining the server..."), CancelWait);
            Send(NetMsgType.NET_MSG_REQ_GAME_SVR, new Writer().I32(serverIndex));
        }

        private void RequestCharacterList()
        {
            // Cleared before the request, so entries from an earlier list aren't shown twice.
            characters.Clear();
            waiting = Waiting.CharList;
            // Empty body; the server answers with one character message per character, then the
            // end message.
            Send(NetMsgType.NET_MSG_REQ_CHA_BINFO_CA, null);
        }

        private void ShowCharacters()
        {
            LoginSceneBuilder.HideLoginWaitNotice();
            // The callbacks are: create, delete, back to the server list, and join.
            LoginSceneBuilder.ShowCharacterList(characters, ShowCreate, AskDelete, ShowServers, Join);
        }

        private void ShowCreate()
        {
            // Going back from creation returns to ShowCharacters with the list already held,
            // without asking the server.
            LoginSceneBuilder.ShowCreateCharacter(CreateCharacter, ShowCharacters);
        }

        /// <summary>The builder hands: name, class index, school, face, hair, sex, hair colour.</summary>
        private void CreateCharacter(string name, int classIndex, int school, int face, int hair, int sex, int hairColor)
        {
            if (CreateCharacterClient.Instance == null)
            {
                HandleCreateFailed(Tr.T("เกิดข้อผิดพลาดของระบบ หรือชื่อไม่ได้รับอนุญาต"));
                return;
            }
            // The builder hands name, class, school, face, hair, sex, hair colour; this request
            // takes hair colour before sex and the name last, so the two lists must not be matched
            // by position.
            CreateCharacterClient.Instance.RequestCreateCharacter(classIndex, (ushort)school, (ushort)face, (ushort)hair,
                (ushort)hairColor, (ushort)sex, name);
        }

        private void HandleCreateSucceeded(CreateCharacterResult result)
        {
            // Results that arrive after entering the world are ignored.
            if (inWorld) return;
            SetStatus(result.DescribeResult());
            // On success the list is fetched again so the new character appears in it.
            RequestCharacterList();
        }

        private void HandleCreateFailed(string message)
        {
            if (inWorld) return;
            SetStatus(message);
            // A failure shows twice: in the status line and in a dialog titled with the creation
            // page's word.
            LoginSceneBuilder.ShowConfirmDialog(RanGameWord.Get("CREATE_CHARACTER_PAGE", 0), message, "OK", null);
        }

        private void AskDelete(CharacterListEntry entry)
        {
            // The closures capture just the number.
            int chaNum = entry.DbNum;
            // Deleting takes two steps: a confirm dialog, then on OK the PIN pad. The pad asks for
            // the PIN when pinSet is true, or asks to set one otherwise, and hands its result to
            // SendDelete.
            LoginSceneBuilder.ShowConfirmDialog(
                RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 2),
                Tr.F("ลบตัวละคร {0} ถาวร? ตัวละครที่ลบแล้วกู้คืนไม่ได้", entry.DisplayName),
                "OK",
                () => LoginSceneBuilder.ShowPinPad(
                    pinSet ? Tr.Pick("ใส่รหัส PIN 4 หลัก", "Enter your 4-digit PIN")
                           : Tr.Pick("ตั้งรหัส PIN 4 หลักของไอดีนี้", "Set a 4-digit PIN for this ID"),
                    pin => SendDelete(chaNum, pin)));
        }

        /// <summary>
        /// The PIN of the delete in flight, kept so that a success can store it through
        /// GameSession.SetLastPin.
        /// </summary>
        private string pendingPin = "";

        private void SendDelete(int chaNum, string pin)
        {
            pendingPin = pin ?? string.Empty;
            waiting = Waiting.Delete;
            Send(NetMsgType.NET_MSG_CHA_DEL, new Writer().I32(chaNum).Str(pendingPin));
        }

        private void Join(CharacterListEntry entry)
        {
            Join(entry.DbNum);
        }

        private void Join(int chaNum)
        {
            // The reply is LOBBY_CHAR_JOIN_AC, which OnJoin reads. This path is used both from the
            // list and directly by a reconnect.
            waiting = Waiting.Join;
            LoginSceneBuilder.ShowLoginWaitNotice(Tr.Pick("กำลังเข้าสู่เกม...", "Entering the game..."), CancelWait);
            Send(NetMsgType.NET_MSG_LOBBY_CHAR_JOIN_CA, new Writer().I32(chaNum));
        }

        // ------------------------------------------------------------------ answers

        private void HandlePacket(uint msgType, byte[] payload)
        {
            // Messages not listed here are left to the other listeners of the same event; each
            // reader gets its own Reader over the payload.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CLIENT_VERSION_SC: OnVersion(new Reader(payload)); break;
                case NetMsgType.NET_MSG_REGISTER_FB: OnRegister(new Reader(payload)); break;
                case NetMsgType.NET_MSG_LOGIN_FB: OnLogin(new Reader(payload)); break;
                case NetMsgType.NET_MSG_SND_GAME_SVR: OnChannel(new Reader(payload)); break;
                case NetMsgType.NET_MSG_LOBBY_CHARINFO_AC: OnCharacterInfo(new Reader(payload)); break;
                case NetMsgType.NET_MSG_LOBBY_CHARINFO_AC_END: OnCharacterListEnd(new Reader(payload)); break;
                case NetMsgType.NET_MSG_CHA_DEL_FB: OnDelete(new Reader(payload)); break;
                case NetMsgType.NET_MSG_LOBBY_CHAR_JOIN_AC: OnJoin(new Reader(payload)); break;
            }
        }

        private void OnVersion(Reader r)
        {
            // The version reply is read whatever waiting holds. The gate settings and the server
            // list both come from the same servers.ini text, and the list is stored even when the
            // version is refused.
            int result = r.I32();
            string config = r.Str();
            RanVersionGate.Read(config);
            ReadServerList(config);
            // A nonzero result or the gate's own block stops here. The pending step is dropped and
            // handshakeDone stays false while versionSent is true, so later EnsureConnected calls
            // on this connection neither resend the version nor go on.
            if (result != 0 || RanVersionGate.Blocked)
            {
                afterHandshake = null;
                LoginSceneBuilder.HideLoginWaitNotice();
                SetStatus(Tr.Pick("มีเวอร์ชันใหม่ ต้องอัปเดตก่อนเข้าเล่น", "A new version is required to play."));
                RanVersionGate.ShowModal();
                return;
            }
            handshakeDone = true;
            RunAfterHandshake();
        }

        private void OnRegister(Reader r)
        {
            // Waiting is cleared before reading, so a second reply is ignored.
            if (waiting != Waiting.Register) return;
            waiting = Waiting.None;
            int result = r.I32();
            switch (result)
            {
                case RegisterOk:
                    SetStatus(Tr.Pick("สมัครสมาชิกสำเร็จ เข้าสู่ระบบได้เลย", "Account created. You can log in now."));
                    // The new account name goes into the login field and the password is blanked,
                    // ready for logging in.
                    if (usernameField != null) usernameField.text = registerAccount;
                    if (passwordField != null) passwordField.text = string.Empty;
                    Action done = registerDone;
                    registerDone = null;
                    done?.Invoke();
                    break;
                case RegisterTaken:
                    SetStatus(Tr.Pick("ไอดีนี้มีผู้ใช้แล้ว", "This ID is already taken."));
                    break;
                case RegisterBadId:
                    SetStatus(Tr.Pick("ไอดีต้องยาว 4-16 ตัว ใช้ได้เฉพาะ a-z, 0-9 และ _", "The ID must be 4-16 characters of a-z, 0-9 and _."));
                    break;
                case RegisterBadPassword:
                    SetStatus(Tr.Pick("รหัสผ่านต้องยาว 4-20 ตัว", "The password must be 4-20 characters."));
                    break;
                default:
                    SetStatus(Tr.F("สมัครสมาชิกไม่สำเร็จ (code {0})", result));
                    break;
            }
        }

        private void OnLogin(Reader r)
        {
            if (waiting != Waiting.Login) return;
            waiting = Waiting.None;
            int result = r.I32();
            // userNum is read only to reach the PIN flag behind it.
            r.I32();   // userNum
            // pinSet is updated even when the login failed.
            pinSet = r.U8() != 0;
            if (result != LoginOk)
            {
                afterLogin = null;
                LoginSceneBuilder.HideLoginWaitNotice();
                // A refused reconnect login is only logged, with no status shown on the login
                // page.
                if (reconnectChaNum > 0)
                {
                    Debug.LogWarning("[Login] reconnect login refused: " + result);
                    return;
                }
                SetStatus(DescribeLogin(result));
                return;
            }

            // Saved only after success; RememberId then writes or clears the stored ID, depending
            // on the toggle.
            GameSession.SetCredentials(loginAccount, loginPassword);
            RememberId(loginAccount);
            SetStatus(string.Empty);
            // Cleared before invoking, so the step can start another login of its own.
            Action then = afterLogin;
            afterLogin = null;
            then?.Invoke();
        }

        private static string DescribeLogin(int result)
        {
            switch (result)
            {
                case LoginNoAccount:     return Tr.Pick("ไม่พบไอดีนี้", "This ID does not exist.");
                case LoginWrongPassword: return Tr.Pick("รหัสผ่านไม่ถูกต้อง", "Wrong password.");
                case LoginInUse:         return Tr.Pick("ไอดีนี้กำลังเล่นอยู่", "This ID is already logged in.");
                case LoginBlocked:       return Tr.Pick("ไอดีนี้ถูกระงับการใช้งาน", "This ID is blocked.");
                case LoginOldVersion:    return Tr.Pick("มีเวอร์ชันใหม่ ต้องอัปเดตก่อนเข้าเล่น", "A new version is required to play.");
                default:                 return Tr.F("เข้าสู่ระบบไม่สำเร็จ (code {0})", result);
            }
        }

        private void RememberId(string account)
        {
            bool remember = rememberIdToggle != null && rememberIdToggle.isOn;
            // The toggle's state is stored along with the name.
            PlayerPrefs.SetInt(PrefRememberId, remember ? 1 : 0);
            if (remember) PlayerPrefs.SetString(PrefSavedUsername, account);
            else PlayerPrefs.DeleteKey(PrefSavedUsername);
            PlayerPrefs.Save();
        }

        private void OnChannel(Reader r)
        {
            if (waiting != Waiting.Channel) return;
            waiting = Waiting.None;
            int result = r.I32();
            // The echoed server index is skipped; the channel is taken from the fields behind it.
            r.I32();   // serverIndex
            int no = r.I32();
            int group = r.I32();
            bool pk = r.U8() != 0;
            string name = r.Str();
            // Result 1 shows the full-server text and any other nonzero result the closed-server
            // text. During a reconnect the dialog is skipped.
            if (result != 0)
            {
                LoginSceneBuilder.HideLoginWaitNotice();
                if (reconnectChaNum > 0) return;
                LoginSceneBuilder.ShowConfirmDialog(RanGameWord.Get("SELECT_SERVER", 0),
                    result == 1 ? RanGameExtText.Get("LOGINSTAGE_FULL", 0) : Tr.Pick("เซิร์ฟเวอร์นี้ปิดอยู่", "This server is closed."),
                    "OK", null);
                return;
            }
            channelNo = no;
            worldGroup = group;
            channelPk = pk;
            serverName = name;
            // A reconnect skips the character list and joins the saved character on this channel.
            if (reconnectChaNum > 0) Join(reconnectChaNum);
            else RequestCharacterList();
        }

        private void OnCharacterInfo(Reader r)
        {
            // waiting stays CharList here, so later entries and the end message are still taken.
            if (waiting != Waiting.CharList) return;
            int chaNum = r.I32();
            string name = r.Str();
            int classIndex = r.I32(), sex = r.I32(), face = r.I32(), hair = r.I32(), hairColor = r.I32();
            int level = r.I32(), school = r.I32();
            // Mid and sid of each worn part are read in the order upper, lower, foot, weapon,
            // head. The constructor below takes all the mids before the sids, in its own order.
            int upperMid = r.I32(), upperSid = r.I32(), lowerMid = r.I32(), lowerSid = r.I32();
            int footMid = r.I32(), footSid = r.I32(), weaponMid = r.I32(), weaponSid = r.I32();
            int headMid = r.I32(), headSid = r.I32();
            // A short entry is dropped on its own, and the rest of the list is still gathered.
            if (!r.Ok) return;
            characters.Add(new CharacterListEntry(chaNum, name, classIndex, sex, face, hair, level,
                upperMid, lowerMid, footMid, weaponMid, hairColor, upperSid, lowerSid, footSid, weaponSid,
                headMid, headSid, school));
        }

        private void OnCharacterListEnd(Reader r)
        {
            if (waiting != Waiting.CharList) return;
            waiting = Waiting.None;
            // The count and slots left are read only to skip over them.
            r.I32();   // count
            r.U16();   // slots left
            int recommended = r.I32();
            float multiplier = r.F32();
            int maxLevel = r.I32();
            bool pin = r.U8() != 0;
            // The school bonus and PIN flag change only when the whole tail was read; the list is
            // shown either way.
            if (r.Ok)
            {
                RecommendedSchool = recommended;
                SchoolBonusMultiplier = multiplier;
                SchoolBonusMaxLevel = maxLevel;
                pinSet = pin;
            }
            ShowCharacters();
        }

        private void OnDelete(Reader r)
        {
            if (waiting != Waiting.Delete) return;
            waiting = Waiting.None;
            int result = r.I32();
            switch (result)
            {
                case DeleteOk:
                    // A delete that passed means this account now has a PIN, so the next prompt
                    // asks to enter it rather than set it.
                    pinSet = true;
                    GameSession.SetLastPin(pendingPin);
                    SetStatus(Tr.Pick("ลบตัวละครแล้ว", "The character was deleted."));
                    RequestCharacterList();
                    break;
                case DeleteWrongPin:
                    SetStatus(Tr.Pick("รหัส PIN ไม่ถูกต้อง", "Wrong PIN."));
                    LoginSceneBuilder.ShowConfirmDialog(RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 2),
                        Tr.Pick("รหัส PIN ไม่ถูกต้อง", "Wrong PIN."), "OK", null);
                    break;
                // Any other result, including unknown codes, is treated like not found, and the
                // list is refreshed.
                case DeleteNotFound:
                default:
                    SetStatus(Tr.Pick("ไม่พบตัวละครนี้", "This character does not exist."));
                    RequestCharacterList();
                    break;
            }
        }

        /// <summary>
        /// LOBBY_CHAR_JOIN_AC: int result; the character (int chaNum, str name, int class, sex,
        /// face, hair, hairColor, level, school, then mid/sid of upper, lower, foot, weapon,
        /// head); the place (int mapId, int gateId, float x, y, z); the vitals (int hp, maxHp,
        /// mp, maxMp, sp, maxSp, str, sta, dex, int, spi, pow, statPoint, skillPoint, long exp,
        /// long expToNext, long money, int bright); the worn items (int count, then int slot,
        /// mid, sid, count, long guid) and the bag (int count, then int cell, mid, sid, count,
        /// long guid); the skills (int count, then int mid, sid, level; int barCount, then int
        /// mid, sid).
        /// </summary>
        private void OnJoin(Reader r)
        {
            // The reads below must follow the server's layout exactly. A short field anywhere
            // leaves r.Ok false, and the whole join is refused further down.
            if (waiting != Waiting.Join) return;
            waiting = Waiting.None;
            int result = r.I32();
            if (result != 0)
            {
                LoginSceneBuilder.HideLoginWaitNotice();
                SetStatus(Tr.F("เข้าเกมไม่สำเร็จ (code {0})", result));
                // A refused join goes back to the character list, except during a reconnect, where
                // the list request is skipped.
                if (reconnectChaNum == 0) RequestCharacterList();
                return;
            }

            int chaNum = r.I32();
            string name = r.Str();
            int classIndex = r.I32(), sex = r.I32(), face = r.I32(), hair = r.I32(), hairColor = r.I32();
            int level = r.I32(), school = r.I32();
            int upperMid = r.I32(), upperSid = r.I32(), lowerMid = r.I32(), lowerSid = r.I32();
            int footMid = r.I32(), footSid = r.I32(), weaponMid = r.I32(), weaponSid = r.I32();
            int headMid = r.I32(), headSid = r.I32();

            int mapId = r.I32(), gateId = r.I32();
            var spawn = new Vector3(r.F32(), r.F32(), r.F32());

            int hp = r.I32(), maxHp = r.I32(), mp = r.I32(), maxMp = r.I32(), sp = r.I32(), maxSp = r.I32();
            int str = r.I32(), sta = r.I32(), dex = r.I32(), intel = r.I32(), spi = r.I32(), pow = r.I32();
            int statPoint = r.I32(), skillPoint = r.I32();
            long exp = r.I64(), expToNext = r.I64(), money = r.I64();
            int bright = r.I32();

            var worn = new List<GameSession.OwnedItem>();
            int wornCount = r.I32();
            // The `&& r.Ok` test ends a loop at the first failed read, so a corrupt count such as
            // two million costs one failed pass, not two million zero entries.
            for (int i = 0; i < wornCount && r.Ok; i++)
            {
                int slot = r.I32(), mid = r.I32(), sid = r.I32(), count = r.I32();
                long guid = r.I64();
                // Worn items carry their slot in the first argument; bag items below pass -1 there
                // and put their cell last.
                worn.Add(new GameSession.OwnedItem(slot, mid, sid, count, guid, 0, 0, 0, null, 0L, null));
            }
            var bag = new List<GameSession.OwnedItem>();
            int bagCount = r.I32();
            for (int i = 0; i < bagCount && r.Ok; i++)
            {
                int cell = r.I32(), mid = r.I32(), sid = r.I32(), count = r.I32();
                long guid = r.I64();
                bag.Add(new GameSession.OwnedItem(-1, mid, sid, count, guid, 0, 0, 0, null, 0L, null, cell));
            }
            var known = new List<GameSession.KnownSkill>();
            int knownCount = r.I32();
            for (int i = 0; i < knownCount && r.Ok; i++)
                known.Add(new GameSession.KnownSkill(r.I32(), r.I32(), r.I32()));
            var bar = new List<GameSession.KnownSkill>();
            int barCount = r.I32();
            // Bar entries carry no level on the wire, so 0 is passed for it.
            for (int i = 0; i < barCount && r.Ok; i++)
                bar.Add(new GameSession.KnownSkill(r.I32(), r.I32(), 0));

            // Checked once after all reads; any short field before this point refuses the join
            // with code -1.
            if (!r.Ok)
            {
                LoginSceneBuilder.HideLoginWaitNotice();
                SetStatus(Tr.F("เข้าเกมไม่สำเร็จ (code {0})", -1));
                return;
            }

            // Cleared before every setter, so nothing from an earlier character remains.
            GameSession.Clear();
            // The channel first: SetVitals's listeners read it (a channel move ends on it).
            GameSession.SetChannel(channelNo, channelPk, serverName, worldGroup);
            GameSession.SetCharacter(chaNum, name, classIndex, sex, face, hair, level, weaponMid, weaponSid,
                upperMid, lowerMid, footMid, school, hairColor, upperSid, lowerSid, footSid, headMid, headSid);
            GameSession.SetVitals(hp, maxHp, mp, maxMp, sp, maxSp, str, sta, dex, intel, spi, pow,
                statPoint, skillPoint, exp, money, bright);
            // UpdateProgress also receives expToNext, which SetVitals doesn't take.
            GameSession.UpdateProgress(exp, expToNext, level, statPoint, skillPoint, hp, maxHp, mp, maxMp, sp, maxSp);
            GameSession.SetItems(worn, bag);
            GameSession.SetSkills(known, bar);
            GameSession.SetDestination(mapId, gateId);
            GameSession.SetSpawnPosition(spawn);

            // Set before the world is entered, so from here on a drop is left to the world.
            inWorld = true;
            reconnectChaNum = 0;
            LoginSceneBuilder.HideLoginWaitNotice();
            LoginSceneBuilder.HidePinPad();
            // The canvas is retired before WorldSceneBuilder.Enter builds the world.
            RetireLoginCanvas();
            Debug.Log($"[Login] entering the world as {name} (ChaNum {chaNum}) on map {mapId}");
            WorldSceneBuilder.Enter();
        }

        /// <summary>The login canvas goes when the world comes; the next BuildLoginUI makes a new one.</summary>
        private static void RetireLoginCanvas()
        {
            GameObject canvas = GameObject.Find("LoginCanvas");
            if (canvas == null) return;
            // Destroy only takes effect after the frame, so the canvas is hidden and renamed
            // first; until then a lookup by the old name cannot return it.
            canvas.SetActive(false);
            canvas.name = "LoginCanvas (retired)";
            Destroy(canvas);
        }

        // ------------------------------------------------------------------ server list

        /// <summary>
        /// Reads the world and channel lines of servers.ini:
        ///   World:group|name[|new]
        ///   Channel:serverIndex|channelNo|label|state[|pk]   (state: open, busy, full, closed)
        /// A channel belongs to the world line above it.
        /// </summary>
        private void ReadServerList(string config)
        {
            // Everything is cleared first, so an empty config leaves no worlds, no channels and
            // registration closed.
            worlds.Clear();
            channelOf.Clear();
            stateOf.Clear();
            registerOpen = false;
            if (string.IsNullOrEmpty(config)) return;

            LoginSceneBuilder.WorldEntry world = null;
            // A channel needs a world line above it; channel lines before the first "World:" line
            // are skipped.
            int group = 1;
            // Splitting on both \r and \n leaves empty strings between CRLF pairs. They match no
            // prefix and are skipped.
            foreach (string raw in config.Split('\r', '\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("World:", StringComparison.OrdinalIgnoreCase))
                {
                    string[] f = line.Substring("World:".Length).Split('|');
                    // "World:2|Alpha|new" gives group 2, the name Alpha and IsNew true. "World:x"
                    // gives group 1 and the name "World 1".
                    group = f.Length > 0 && int.TryParse(f[0].Trim(), out int g) ? g : 1;
                    world = new LoginSceneBuilder.WorldEntry
                    {
                        Name = f.Length > 1 ? f[1].Trim() : "World " + group,
                        IsNew = f.Length > 2 && f[2].Trim().Equals("new", StringComparison.OrdinalIgnoreCase),
                    };
                    worlds.Add(world);
                }
                else if (line.StartsWith("Channel:", StringComparison.OrdinalIgnoreCase) && world != null)
                {
                    string[] f = line.Substring("Channel:".Length).Split('|');
                    // Lines with fewer than four fields, or whose index or channel number doesn't
                    // parse, are skipped. "Channel:7|3|CH 3|busy|pk" gives index 7, channel 3, the
                    // label "CH 3 (PK)", the busy colour, open and not full.
                    if (f.Length < 4 || !int.TryParse(f[0].Trim(), out int serverIndex)
                        || !int.TryParse(f[1].Trim(), out int no)) continue;
                    // The state is lower-cased, so its case in the file doesn't matter. It is kept
                    // raw in stateOf so ShowServers can word it later in the current language.
                    string state = f[3].Trim().ToLowerInvariant();
                    bool pk = f.Length > 4 && f[4].Trim().Equals("pk", StringComparison.OrdinalIgnoreCase);
                    // Open is false only for "closed", and an unknown word counts as open with the
                    // normal colour.
                    world.Channels.Add(new LoginSceneBuilder.ChannelEntry
                    {
                        Label = f[2].Trim() + (pk ? " (PK)" : string.Empty),
                        StateColor = ChannelColor(state),
                        Full = state == "full",
                        Open = state != "closed",
                        ServerIndex = serverIndex,
                    });
                    // The current world's group is paired with the channel number. A repeated
                    // server index overwrites the earlier entry here, while both channel entries
                    // stay on the page.
                    channelOf[serverIndex] = (group, no);
                    stateOf[serverIndex] = state;
                }
                else if (line.StartsWith("Register:", StringComparison.OrdinalIgnoreCase))
                {
                    string v = line.Substring("Register:".Length).Trim();
                    registerOpen = v == "1" || v.Equals("on", StringComparison.OrdinalIgnoreCase);
                }
            }
            // Reset so that LateUpdate shows the button again on the current panel when
            // registration is open.
            registerButtonShownFor = null;
        }

        private static string DescribeChannel(string state)
        {
            switch (state)
            {
                case "busy":   return Tr.Pick("หนาแน่น", "Busy");
                case "full":   return Tr.Pick("เต็ม", "Full");
                case "closed": return Tr.Pick("ปิด", "Closed");
                // Any other state, including "open", reads as normal.
                default:       return Tr.Pick("ปกติ", "Normal");
            }
        }

        private static Color ChannelColor(string state)
        {
            switch (state)
            {
                case "busy":   return new Color(1f, 0.75f, 0.25f);
                case "full":   return new Color(1f, 0.3f, 0.3f);
                case "closed": return new Color(0.6f, 0.6f, 0.6f);
                default:       return new Color(0.35f, 0.95f, 0.5f);
            }
        }

        private int FindServerIndex(int group, int channel)
        {
            // Returns the first match in dictionary order. -1 means the pair is not listed, which
            // BeginReconnect treats as a channel that is gone.
            foreach (KeyValuePair<int, (int Group, int Channel)> pair in channelOf)
                if (pair.Value.Group == group && pair.Value.Channel == channel) return pair.Key;
            return -1;
        }

        /// <summary>The login panel's register button shows only when the server takes new accounts.</summary>
        private void ShowRegisterButton()
        {
            Transform panel = usernameField != null ? usernameField.transform.parent : null;
            if (panel == null) return;
            // The button is found by child name on the username field's parent; a missing panel or
            // button is skipped without a message.
            Transform register = panel.Find("RegisterNavButton");
            if (register == null) return;
            register.gameObject.SetActive(true);
            // Login and register sit side by side.
            if (panel.Find("LoginButton") is RectTransform login)
                login.anchoredPosition = new Vector2(-145f, login.anchoredPosition.y);
        }

        // ------------------------------------------------------------------ helpers

        private static bool IsValidAccountName(string user)
        {
            if (user.Length < AccountMinLength || user.Length > AccountMaxLength) return false;
            foreach (char c in user)
            {
                // Upper-case letters pass this check too.
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        private void SetStatus(string message)
        {
            if (!string.IsNullOrEmpty(message)) Debug.Log("[Login] " + message);
            if (statusText == null) return;
            statusText.text = message ?? string.Empty;
            // The status object is hidden for an empty message, so no blank strip shows.
            statusText.gameObject.SetActive(!string.IsNullOrEmpty(message));
        }

        private static void Send(NetMsgType type, Writer payload)
        {
            // A null writer sends a null payload, as the character list request does.
            RanWire.Send(type, payload != null ? payload.ToArray() : null);
        }

        /// <summary>Little-endian payload writer; strings are a ushort byte length and UTF-8.</summary>
        private sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(64);

            public Writer I32(int value)
            {
                // BitConverter uses the running machine's byte order, which the little-endian wire
                // layout relies on.
                bytes.AddRange(BitConverter.GetBytes(value));
                return this;
            }

            public Writer Str(string value)
            {
                byte[] text = Encoding.UTF8.GetBytes(value ?? string.Empty);
                // Text longer than 65535 bytes is cut to that length, so the prefix fits in a
                // ushort.
                int length = Math.Min(text.Length, ushort.MaxValue);
                bytes.AddRange(BitConverter.GetBytes((ushort)length));
                for (int i = 0; i < length; i++) bytes.Add(text[i]);
                return this;
            }

            public byte[] ToArray() => bytes.ToArray();
        }

        /// <summary>
        /// Little-endian payload reader. A read past the end gives 0 or "" and clears Ok, so a
        /// short packet is noticed once at the end instead of at every field.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] data;
            private int at;

            public bool Ok { get; private set; } = true;

            public Reader(byte[] payload)
            {
                // A null payload reads as empty: the first read fails and clears Ok.
                data = payload ?? new byte[0];
            }

            private bool Take(int count)
            {
                // Once cleared, Ok never returns to true, and a failed take doesn't advance the
                // position.
                if (at + count <= data.Length) return true;
                Ok = false;
                return false;
            }

            public int I32()
            {
                if (!Take(4)) return 0;
                int v = BitConverter.ToInt32(data, at);
                at += 4;
                return v;
            }

            public long I64()
            {
                if (!Take(8)) return 0L;
                long v = BitConverter.ToInt64(data, at);
                at += 8;
                return v;
            }

            public float F32()
            {
                if (!Take(4)) return 0f;
                float v = BitConverter.ToSingle(data, at);
                at += 4;
                return v;
            }

            public ushort U16()
            {
                if (!Take(2)) return 0;
                ushort v = BitConverter.ToUInt16(data, at);
                at += 2;
                return v;
            }

            public byte U8()
            {
                if (!Take(1)) return 0;
                return data[at++];
            }

            public string Str()
            {
                // The length comes first. If fewer bytes follow, "" is returned and Ok is cleared.
                // The bytes 03 00 'a' 'b' 'c' give "abc" and advance five bytes.
                int length = U16();
                if (!Take(length)) return string.Empty;
                string v = Encoding.UTF8.GetString(data, at, length);
                at += length;
                return v;
            }
        }
    }
}
