/*
 * Runs the reconnect cycle after RanConnectionWatch reports a drop, using a persistent singleton,
 * a three-phase state machine stepped in Update, and a full-screen overlay. Begin copies the
 * character, world group and channel, captures session state, and waits FirstDelaySeconds. Each
 * round cuts the connection, tears down the world, rebuilds the login UI and asks
 * LoginUIController to log the same character back in. A round succeeds when a live world with
 * that character appears; at its deadline it fails and waits LaterDelaySeconds. Success restores
 * the captured state; the last failed round, or the Quit button, goes to the login page.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    /// <summary>
    /// ลองต่อสายกลับใหม่หลังหลุด
    /// </summary>
    /// <remarks>
    /// <para>
    /// ลอง 5 รอบ รอบแรกเริ่มหลัง 10 วินาที รอบต่อ ๆ ไปเว้น 30 วินาทีหลังรอบก่อนหมดเวลา
    /// </para>
    /// <para>
    /// ครบทุกรอบแล้วยังไม่ได้ กลับหน้าล็อกอิน
    /// </para>
    /// </remarks>
    public sealed class RanReconnect : MonoBehaviour
    {
        /// <summary>
        /// Timeline for a drop at t=0: round 1 runs 10–40 s, round 2 70–100, round 3 130–160, round
        /// 4 190–220, round 5 250–280, and the failure at 280 s leaves to login.
        /// </summary>
        public const int MaxRounds = 5;
        public const float FirstDelaySeconds = 10f;
        public const float LaterDelaySeconds = 30f;

        /// <summary>
        /// เวลาสูงสุดของแต่ละรอบ ตั้งแต่เริ่มล็อกอินจนกลับเข้าโลก
        /// </summary>
        public const float AttemptTimeoutSeconds = 30f;

        /// <summary>
        /// Shared by Begin and BuildSelfTestOverlay, so the real overlay and the test overlay
        /// belong to the same component.
        /// </summary>
        static RanReconnect instance;

        enum Phase { Waiting, Attempting, Done }
        /// <summary>
        /// Starts at Done, so Active is false and Update does nothing until Begin.
        /// </summary>
        Phase phase = Phase.Done;

        int round;
        float nextAttemptAt;
        float attemptStartedAt;
        float attemptDeadline;
        /// <summary>
        /// False at the start of each attempt, until the old world is gone or 5 seconds have
        /// passed; success is not checked before then.
        /// </summary>
        bool worldGone;

        // สำเนาตัวละครและชาแนลที่จะต่อกลับ
        int chaNum;
        int channelNo;
        int worldGroup;

        /// <summary>
        /// Null whenever no overlay exists, which makes Paint a no-op.
        /// </summary>
        Text message;

        public static bool Active => instance != null && instance.phase != Phase.Done;

        public static void Begin(Transform host)
        {
            if (Active) return;                         // หลุดซ้อน ไม่เอารอบใหม่ทับ

            // Created on first use and kept across scene loads, because the attempt itself tears
            // down the world scene.
            if (instance == null)
            {
                GameObject go = new GameObject("Reconnect");
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<RanReconnect>();
            }

            instance.BeginInternal(host);
        }

        void BeginInternal(Transform host)
        {
            // These copies are the reconnect target: BackInWorld compares GameSession.ChaNum
            // against chaNum, and login is asked for this world group and channel.
            chaNum = GameSession.ChaNum;
            channelNo = GameSession.ChannelNo;
            worldGroup = GameSession.WorldGroup;

            // จดสถานะไว้ก่อนที่โลกเดิมจะถูกล้าง
            RanSessionRestore.Capture();

            // round counts finished or started attempts; it starts at 0 so the first StartAttempt
            // makes it 1.
            round = 0;
            phase = Phase.Waiting;
            nextAttemptAt = Time.unscaledTime + FirstDelaySeconds;

            BuildOverlay(host);
            Paint();

            Debug.LogWarning($"[Reconnect] สายหลุดขณะอยู่ในโลก (ChaNum={chaNum} ชาแนล {channelNo}) - " +
                             $"จะลองต่อใหม่ {MaxRounds} รอบ");
        }

        void Update()
        {
            switch (phase)
            {
                case Phase.Waiting:
                    // While waiting, Paint runs every frame to update the countdown.
                    if (Time.unscaledTime >= nextAttemptAt) StartAttempt();
                    else Paint();
                    break;

                case Phase.Attempting:
                    if (!worldGone)
                    {
                        // รอให้โลกเก่าหายไปก่อน (หรือครบ 5 วินาที) ไม่งั้นโลกเก่าจะถูกนับว่ากลับเข้าโลกแล้ว
                        if (WorldNet.Instance == null || Time.unscaledTime - attemptStartedAt > 5f)
                            worldGone = true;
                    }

                    // Success is checked before the deadline, so a world that appears on the
                    // deadline frame still counts as success.
                    if (worldGone && BackInWorld()) { Succeed(); break; }
                    if (Time.unscaledTime >= attemptDeadline) FailRound();
                    break;
            }
        }

        bool BackInWorld()
        {
            // All five conditions must hold; a connected session on a different character does not
            // count.
            return NetworkManager.Instance != null
                && NetworkManager.Instance.IsConnected
                && GameSession.HasCharacter
                && GameSession.ChaNum == chaNum
                && WorldNet.Instance != null;
        }

        /// <summary>
        /// ตัดสายเก่า ทิ้งโลกเก่า แล้วล็อกอินกลับตัวละครและชาแนลเดิม
        /// </summary>
        void StartAttempt()
        {
            // The deadline is fixed when the attempt starts; e.g. starting at 70 s gives a
            // deadline of 100 s.
            round++;
            phase = Phase.Attempting;
            worldGone = false;
            attemptStartedAt = Time.unscaledTime;
            attemptDeadline = attemptStartedAt + AttemptTimeoutSeconds;
            Paint();

            if (NetworkManager.Instance != null)
            {
                // Marks the cut as deliberate before disconnecting, so the watcher does not treat
                // it as a new drop.
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }

            // ทิ้งโลกเก่าทันที
            if (WorldNet.Instance != null)
                WorldSceneBuilder.Teardown();

            // สร้างหน้าล็อกอินก่อน แล้วให้มันพาล็อกอินกลับเอง
            LoginSceneBuilder.BuildLoginUI(false);

            // Without a controller nothing drives the login, so the round simply runs out its 30
            // seconds and counts as a failure.
            LoginUIController login = LoginUIController.Instance;
            if (login != null)
                login.BeginReconnect(chaNum, worldGroup, channelNo);
            else
            {
                Debug.LogWarning("[Reconnect] ไม่มี LoginUIController - รอบนี้จะหมดเวลาแล้วลองใหม่");
            }

            Debug.LogWarning($"[Reconnect] รอบที่ {round}/{MaxRounds} - กำลังล็อกอินกลับชาแนล {channelNo}");
        }

        void FailRound()
        {
            // round was already incremented in StartAttempt, so this is true after the fifth
            // attempt fails.
            if (round >= MaxRounds)
            {
                Debug.LogWarning($"[Reconnect] ครบ {MaxRounds} รอบแล้วยังต่อไม่ได้ - กลับหน้าล็อกอิน");
                LeaveToLogin();
                return;
            }

            phase = Phase.Waiting;
            nextAttemptAt = Time.unscaledTime + LaterDelaySeconds;
            Paint();
        }

        void Succeed()
        {
            // Phase goes to Done first so Update stops stepping, then the overlay is removed and
            // the watcher is re-armed for future drops.
            phase = Phase.Done;
            DestroyOverlay();
            RanConnectionWatch.NoteReconnected();
            RanChatManager.PrintSystem(Tr.T("เชื่อมต่อใหม่สำเร็จ กลับเข้าเกมแล้ว"));
            Debug.LogWarning($"[Reconnect] ต่อใหม่สำเร็จในรอบที่ {round}");

            // คืนบอทและร้านที่จดไว้ก่อนหลุด
            RanSessionRestore.OnBackInWorld();
        }

        void LeaveToLogin()
        {
            // Forget disarms the captured state, so nothing is restored on this path.
            phase = Phase.Done;
            RanSessionRestore.Forget();
            DestroyOverlay();
            // Re-arms the watcher even though no reconnection happened, so a later session can
            // still raise the overlay.
            RanConnectionWatch.NoteReconnected();

            // Only a live connection is cut here, and it is marked deliberate first, as in
            // StartAttempt.
            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
            {
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }

            if (WorldNet.Instance != null) WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(false);

            // ปลดจอโหลดที่อาจค้างอยู่ แล้วให้ BackToLoginPage เป็นคนวางหน้าใหม่
            RanLoadingScreen.Release();

            // The null-conditional skips the page change if no controller exists.
            LoginUIController.Instance?.BackToLoginPage();
        }

        void Paint()
        {
            if (message == null) return;

            if (phase == Phase.Attempting)
            {
                message.text = Tr.T("การเชื่อมต่อหลุด") + "\n" +
                               Tr.F("กำลังเชื่อมต่อใหม่... (ครั้งที่ {0}/{1})", round, MaxRounds);
                return;
            }

            // The Done text is what the self-test overlay shows.
            if (phase == Phase.Done)
            {
                message.text = Tr.T("การเชื่อมต่อหลุด") + "\n" + Tr.T("ตัวละครและไอเทมถูกบันทึกไว้แล้ว");
                return;
            }

            // Example: 7.3 s remain, CeilToInt gives 8. After round 2 fails, the text reads
            // attempt 3/5; Min keeps the count from passing MaxRounds.
            int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(nextAttemptAt - Time.unscaledTime));
            message.text = Tr.T("การเชื่อมต่อหลุด") + "\n" +
                Tr.F("กำลังเชื่อมต่อใหม่ใน {0} วินาที (ครั้งที่ {1}/{2})",
                    secondsLeft, Mathf.Min(round + 1, MaxRounds), MaxRounds);
        }

        // ---------------------------------------------------------------- หน้าจอ

        public const string OverlayName = "DisconnectOverlay";

        GameObject overlay;

        /// <summary>
        /// หน้าจอหลุดแบบ uGUI ทับทุกอย่าง มีข้อความกับปุ่มลองใหม่/กลับหน้าล็อกอิน
        /// </summary>
        void BuildOverlay(Transform host)
        {
            // Rebuilding first removes any previous overlay, so at most one exists per component.
            DestroyOverlay();

            // The canvas name is what the watcher's Find and SelfTestButton look up.
            GameObject canvasObj = new GameObject(OverlayName, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parented under the caller's transform when given, otherwise under this component.
            canvasObj.transform.SetParent(host != null ? host : transform, false);
            overlay = canvasObj;
            Canvas canvas = canvasObj.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay canvas above overlay canvases with lower
            // orders.
            canvas.sortingOrder = 32000;

            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 1920x1080 reference, weighing width and height equally at 0.5.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(canvasObj.transform, false);
            RectTransform boxRect = (RectTransform)box.transform;
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.pivot     = new Vector2(0.5f, 0.5f);
            boxRect.anchoredPosition = Vector2.zero;
            boxRect.sizeDelta = new Vector2(1000f, 420f);
            Image boxImage = box.GetComponent<Image>();
            boxImage.color = new Color(0.07f, 0.075f, 0.09f, 0.98f);
            boxImage.raycastTarget = true;
            RanPartyWindowParts.Outline(boxRect, new Color(0.85f, 0.68f, 0.22f, 1f));

            RanModalBackdrop.Attach(boxRect, 0.86f);

            GameObject msgObj = new GameObject("Message", typeof(RectTransform), typeof(Text));
            msgObj.transform.SetParent(box.transform, false);
            RectTransform msgRect = (RectTransform)msgObj.transform;
            msgRect.anchorMin = msgRect.anchorMax = new Vector2(0.5f, 0.7f);
            msgRect.pivot     = new Vector2(0.5f, 0.5f);
            msgRect.anchoredPosition = Vector2.zero;
            msgRect.sizeDelta = new Vector2(920f, 190f);
            message = msgObj.GetComponent<Text>();
            message.font = RanFont.Main;
            message.fontSize = 34;
            message.alignment = TextAnchor.MiddleCenter;
            message.color = Color.white;
            message.horizontalOverflow = HorizontalWrapMode.Wrap;
            message.verticalOverflow   = VerticalWrapMode.Truncate;
            message.raycastTarget = false;

            // Retry only takes effect while waiting: setting nextAttemptAt to 0 makes the next
            // Update start the attempt. During an attempt it does nothing.
            MakeButton(box.transform, "RetryBtn", new Vector2(-170f, 0f), Tr.T("ลองใหม่เดี๋ยวนี้"),
                       new Color(0.18f, 0.50f, 0.26f),
                       () => { if (phase == Phase.Waiting) nextAttemptAt = 0f; });

            // Quit works in any phase, including mid-attempt, and leaves to login at once.
            MakeButton(box.transform, "QuitBtn", new Vector2(170f, 0f), Tr.T("กลับหน้าล็อกอิน"),
                       new Color(0.60f, 0.24f, 0.22f),
                       () => LeaveToLogin());
        }

        void MakeButton(Transform parent, string name, Vector2 offset, string label, Color face, UnityEngine.Events.UnityAction action)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            // Buttons are anchored at 22% of the box height and placed 170 units left and right of
            // centre; each is 320x84.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.22f);
            rt.pivot     = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(320f, 84f);
            go.GetComponent<Image>().color = face;
            go.GetComponent<Button>().onClick.AddListener(action);

            GameObject txt = new GameObject("Label", typeof(RectTransform), typeof(Text));
            txt.transform.SetParent(go.transform, false);
            RectTransform tr = (RectTransform)txt.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            // Zero offsets with full-stretch anchors make the label fill the whole button.
            tr.offsetMin = tr.offsetMax = Vector2.zero;
            Text t = txt.GetComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = 30;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.text = label;
        }

        internal static void BuildSelfTestOverlay(Transform host)
        {
            if (instance == null)
            {
                GameObject go = new GameObject("Reconnect");
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<RanReconnect>();
            }

            // Phase Done keeps Update idle and makes Paint show the saved-data text, so the test
            // overlay never starts attempts.
            instance.phase = Phase.Done;
            instance.round = 1;
            instance.BuildOverlay(host);
            instance.Paint();
        }

        internal static void Cancel()
        {
            // Stops the cycle and removes the overlay, but leaves captured session state and the
            // watcher's shown flag to the caller.
            if (instance == null) return;
            instance.phase = Phase.Done;
            instance.DestroyOverlay();
        }

        void DestroyOverlay()
        {
            if (overlay != null) Destroy(overlay);
            // Clearing both references makes later calls harmless and stops Paint from writing to
            // a destroyed Text.
            overlay = null;
            message = null;
        }
    }
}
