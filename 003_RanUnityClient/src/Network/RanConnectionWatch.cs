/*
 * Watches for a lost connection while a character is in the world, and hands each drop to
 * RanReconnect once. Ensure creates one persistent host object. Start hooks OnDropped to
 * NetworkManager.OnDisconnected. Update covers two more cases: a connected socket that has been
 * silent too long, which it cuts itself, and a connection found gone two seconds after the app
 * resumes. The static expected flag marks a deliberate disconnect so the next drop is swallowed.
 * The shown flag blocks a second overlay until NoteReconnected or SelfTestDismiss clears it.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    /// <summary>
    /// เฝ้าดูสายหลุดขณะอยู่ในโลก แล้วเปิดหน้าต่อสายใหม่ให้อัตโนมัติ
    /// </summary>
    /// <remarks>
    /// การหลุดมีอยู่สามทาง และ <see cref="NetworkManager.OnDisconnected"/> รู้ทางเดียว
    ///   1) ซ็อกเก็ตตาย <c>OnDisconnected</c> ยิงมา
    ///   2) กลับเข้าแอปหลังพักไว้ แล้วพบว่าสายหลุดไปแล้ว
    ///   3) เซิร์ฟไม่ส่งอะไรมาเลย บนซ็อกเก็ตที่ TCP บอกว่ายังต่ออยู่ -
    ///      เงียบเกิน <see cref="SilenceLimitSeconds"/> จะตัดเองแล้วให้ทางที่หนึ่งพาไปต่อใหม่
    /// </remarks>
    public sealed class RanConnectionWatch : MonoBehaviour
    {
        /// <summary>
        /// เงียบเกินนี้ถือว่าเซิร์ฟหายไปแล้ว ทั้งที่ซ็อกเก็ตยังต่ออยู่
        /// </summary>
        public const float SilenceLimitSeconds = 150f;

        /// <summary>
        /// The single watcher created by Ensure; the static members reach the per-instance shown
        /// flag through it.
        /// </summary>
        static RanConnectionWatch instance;

        /// <summary>
        /// หน้าหลุดขึ้นแล้ว ไม่ต้องขึ้นซ้ำจนกว่าจะต่อใหม่สำเร็จหรือปิดหน้าทดสอบ
        /// </summary>
        bool shown;

        /// <summary>
        /// เวลาที่จะเช็คสายหลังกลับเข้าแอป (0 = ไม่ต้องเช็ค)
        /// </summary>
        float graceUntil;

        /// <summary>ตั้งใจตัดเอง - ไม่ต้องขึ้นหน้าหลุด</summary>
        static bool expected;

        /// <summary>
        /// Unscaled time of the last silence cut, or -1 before the first one; it limits silence
        /// cuts to one every 30 seconds.
        /// </summary>
        static float silenceLoggedAt = -1f;

        public static void Ensure()
        {
            // Ensure can be called repeatedly, and only the first call creates the host;
            // DontDestroyOnLoad keeps it alive through scene changes and world teardown.
            if (instance != null) return;
            GameObject host = new GameObject("ConnectionWatch");
            Object.DontDestroyOnLoad(host);
            instance = host.AddComponent<RanConnectionWatch>();
        }

        void Start()
        {
            // The handler is attached only if NetworkManager exists when Start runs; otherwise
            // only the Update checks can notice a drop.
            if (NetworkManager.Instance != null) NetworkManager.Instance.OnDisconnected += OnDropped;
        }

        void OnDestroy()
        {
            // Detaches the handler so the event does not keep calling into a destroyed component.
            if (NetworkManager.Instance != null) NetworkManager.Instance.OnDisconnected -= OnDropped;
        }

        /// <summary>บอกว่านี่คือการตัดเอง จะไม่ขึ้นหน้าหลุด</summary>
        public static void ExpectDisconnect() { expected = true; }

        void OnApplicationPause(bool paused)
        {
            // กลับเข้ามา - นับเวลาเงียบใหม่ เพราะช่วงที่แอปพักไว้ไม่ได้รับอะไรอยู่แล้ว
            // แล้วรอสักครู่ค่อยเช็คว่าสายยังอยู่ไหม
            if (!paused && NetworkManager.Instance != null) NetworkManager.Instance.NoteServerDataNow();

            // graceUntil is a one-shot deadline where 0 means off; resuming at unscaled time 100 s
            // schedules one connection check on the first frame at or after 102 s.
            if (!paused) graceUntil = Time.unscaledTime + 2f;
        }

        void Update()
        {
            // A deliberate cut that never raised OnDisconnected would leave expected set, so it is
            // cleared once a character is connected again; without this, a later real drop would
            // be ignored.
            if (expected && NetworkManager.Instance != null && NetworkManager.Instance.IsConnected
                && GameSession.HasCharacter)
                expected = false;

            // No checks while the overlay is up, outside the world, or during a pending transfer,
            // which reconnects by its own path.
            if (shown || !InWorld || GameSession.PendingTransfer != null) return;

            NetworkManager net = NetworkManager.Instance;

            // Example: IsConnected is true and the last server data arrived 151 s ago, which is
            // over 150, so this branch runs.
            if (net != null && net.IsConnected && !expected
                && net.SecondsSinceServerData > SilenceLimitSeconds)
            {
                // ตัดเอง ไม่รอ TCP แจ้ง - มันอาจไม่แจ้งเลยก็ได้
                if (silenceLoggedAt < 0f || Time.unscaledTime - silenceLoggedAt > 30f)
                {
                    silenceLoggedAt = Time.unscaledTime;
                    Debug.LogWarning($"[net] เซิร์ฟเงียบ {net.SecondsSinceServerData:F0} วิ (เกิน {SilenceLimitSeconds:F0}) ทั้งที่ซ็อกเก็ตยังต่ออยู่ - ถือว่าสายตาย ตัดเองแล้วต่อใหม่");
                    // Resets the silence timer before disconnecting, so the next frames do not see
                    // the same stale value and cut again; the drop itself is left to the
                    // OnDisconnected path.
                    net.NoteServerDataNow();
                    net.Disconnect();
                }
                // Returns even when the 30-second throttle skips the cut, so the resume check is
                // not reached while the server is silent.
                return;
            }

            if (graceUntil <= 0f || Time.unscaledTime < graceUntil) return;
            // Clearing the deadline makes the resume check run only once per resume.
            graceUntil = 0f;

            // Covers a connection that died while the app was paused and raised no event that
            // reached OnDropped.
            if (net != null && !net.IsConnected) OnDropped();
        }

        /// <summary>
        /// During reconnect teardown, WorldNet.Instance becomes null, so further drops are ignored
        /// until a world exists again.
        /// </summary>
        static bool InWorld =>
            GameSession.HasCharacter && WorldNet.Instance != null;

        void OnDropped()
        {
            if (shown || !InWorld) return;
            if (GameSession.PendingTransfer != null) return;   // วาปยังพาไปต่อเอง ไม่ใช่ความผิดปกติ

            // expected absorbs exactly one drop and is then cleared.
            if (expected)
            {
                // ตัดเอง ไม่ใช่การหลุด
                expected = false;
                return;
            }

            // Set before Begin, so a second drop in the same frame cannot open another overlay.
            shown = true;
            RanReconnect.Begin(transform);
        }

        /// <summary>
        /// ยืนยันว่าต่อใหม่สำเร็จ ให้เตือนอีกทีถ้าหลุดอีก
        /// </summary>
        internal static void NoteReconnected()
        {
            // The watcher may not exist yet; expected is still cleared either way.
            if (instance != null) instance.shown = false;
            expected = false;
        }

        /// <summary>เปิดหน้าหลุดแบบทดสอบ โดยไม่ตัดสายจริง</summary>
        internal static void SelfTestTrigger()
        {
            Ensure();
            // Shares the shown flag with real drops, so a real drop does not stack a second
            // overlay over the test one.
            if (instance.shown) return;
            instance.shown = true;
            RanReconnect.BuildSelfTestOverlay(instance.transform);
        }

        /// <summary>ปุ่มบนหน้าหลุดที่เปิดอยู่ - เลือก QuitBtn ก่อน ถ้าไม่มีเอาปุ่มแรกที่เจอ</summary>
        internal static Button SelfTestButton
        {
            get
            {
                // The overlay canvas is parented under the watcher's transform, and Transform.Find
                // searches only direct children by name, so a null result means no overlay is
                // open.
                Transform t = instance != null ? instance.transform.Find(RanReconnect.OverlayName) : null;
                if (t == null) return null;

                // Passing true includes inactive buttons in the search.
                foreach (Button b in t.GetComponentsInChildren<Button>(true))
                    if (b != null && b.gameObject.name == "QuitBtn") return b;

                return t.GetComponentInChildren<Button>(true);
            }
        }

        /// <summary>ปิดหน้าหลุดแบบทดสอบ แล้วให้เตือนได้อีก</summary>
        internal static void SelfTestDismiss()
        {
            if (instance == null) return;
            // Stops any reconnect cycle before removing the overlay, then clears shown so a later
            // drop can open a fresh one.
            RanReconnect.Cancel();
            Transform t = instance.transform.Find(RanReconnect.OverlayName);
            if (t != null) Object.Destroy(t.gameObject);
            instance.shown = false;
        }
    }
}
