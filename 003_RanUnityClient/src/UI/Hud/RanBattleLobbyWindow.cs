/*
 * Keeps one lobby window that is created on demand under the HUD windows' canvas, refreshed and
 * shown when the player enters the CTF queue, and hidden when either battle begins. BuildContent
 * subscribes Redraw to RanCtfClient.Changed, and OnDestroy removes it again. The leave button
 * steps out of the queue and hides the window.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The battle lobby: shown when the player enters the capture-the-flag queue, with the queue
    /// count and the countdown, and a button to leave the queue. Joining a battle (CTF or CTI)
    /// closes it.
    /// </summary>
    public sealed class RanBattleLobbyWindow : RanAtlasWindow
    {
        private const float Width = 400f, Height = 220f, Pad = 12f;

        /// <summary>
        /// The one window the static notifications share; OnDestroy clears it so the next queue
        /// notice builds a new one.
        /// </summary>
        private static RanBattleLobbyWindow instance;
        private Text status;

        protected override string Title => Tr.T("ชิงธง");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.5f;

        /// <summary>The player entered the CTF queue.</summary>
        public static void NotifyCtfQueue()
        {
            // With no HUD windows there is no canvas to parent to, and the notice is dropped.
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            if (instance == null) instance = Create<RanBattleLobbyWindow>(canvas);
            // If Create yields nothing, the notice is dropped.
            if (instance == null) return;
            instance.Redraw();
            instance.Show();
        }

        /// <summary>The CTF battle began: the lobby closes.</summary>
        public static void NotifyCtfJoined() => CloseLobby();

        /// <summary>A CTI battle began: the lobby closes.</summary>
        public static void NotifyCtiJoined() => CloseLobby();

        private static void CloseLobby()
        {
            if (instance != null && instance.IsOpen) instance.Hide();
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            status = RanBotWidgets.Label(Body, Font, "Status", new Vector4(Pad, Pad, Width - Pad * 2f, 90f), Scale, string.Empty, 12,
                TextAnchor.UpperLeft, RanBotWidgets.Ink);
            status.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, Height - Pad - 42f, Width - Pad * 2f, 42f), Scale,
                Tr.T("ออกจากคิว"), RanBotWidgets.Row, () =>
                {
                    // ToggleQueue is called only while InQueue is true, and the window hides in
                    // both cases.
                    if (RanCtfClient.InQueue) RanCtfClient.ToggleQueue();
                    Hide();
                });
            // From here until OnDestroy, every RanCtfClient change redraws the status.
            RanCtfClient.Changed += Redraw;
        }

        private void OnDestroy()
        {
            RanCtfClient.Changed -= Redraw;
            if (instance == this) instance = null;
        }

        private void Redraw()
        {
            // NotifyCtfQueue may call this before BuildContent has made the label.
            if (status == null) return;
            if (!RanCtfClient.InQueue) { status.text = Tr.T("ไม่ได้อยู่ในคิว"); return; }
            // A QueueSecondsToStart of zero or more shows the countdown, so 0 still reads as
            // starting in 0 seconds. A negative value shows the count against QueueMinPlayers.
            status.text = RanCtfClient.QueueSecondsToStart >= 0
                ? Tr.F("คิวชิงธง {0} คน - เริ่มใน {1} วินาที", RanCtfClient.QueueCount, RanCtfClient.QueueSecondsToStart)
                : Tr.F("คิวชิงธง {0} คน (รอครบ {1} คนจึงนับถอยหลัง)", RanCtfClient.QueueCount, RanCtfClient.QueueMinPlayers);
        }
    }
}
