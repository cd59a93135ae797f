/*
 * Shows the attendance tasks of RanAttendanceClient in a single lazily created window. EnsureWired
 * subscribes the static handlers once. OpenRequested creates the window under the canvas that
 * holds the HUD windows, redraws it and shows it. Changed redraws it only while it is open.
 * RewardAnswered reports the server's answer as a message. Redraw rebuilds every row from
 * RanAttendanceClient.Tasks into the scroll content set up by BuildContent.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The daily attendance book, opened over the game when the server's book sync asks for it
    /// (RanAttendanceClient.OpenRequested): today's tasks with their progress and a Take button
    /// for each finished task's reward.
    /// </summary>
    public sealed class RanEventPromptWindow : RanAtlasWindow
    {
        private const float Width = 460f, Height = 360f, Pad = 10f, RowH = 56f, RowGap = 6f;

        /// <summary>
        /// Shared by all calls, so the attendance events get one set of handlers for the whole run.
        /// </summary>
        private static bool wired;
        /// <summary>
        /// The one window used by every open request; OnDestroy clears it.
        /// </summary>
        private static RanEventPromptWindow instance;
        private RectTransform content;

        protected override string Title => Tr.T("ภารกิจประจำวัน");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.8f;

        /// <summary>Listens once to the attendance book so the server can open it.</summary>
        public static void EnsureWired()
        {
            // Without this guard, a second call would add duplicate handlers, and each open,
            // redraw or reward message would then happen twice.
            if (wired) return;
            wired = true;
            RanAttendanceClient.OpenRequested += OpenOverGame;
            // A closed or missing window is not redrawn here; OpenOverGame redraws it before
            // showing it anyway.
            RanAttendanceClient.Changed += () => { if (instance != null && instance.IsOpen) instance.Redraw(); };
            RanAttendanceClient.RewardAnswered += OnReward;
        }

        private static void OpenOverGame()
        {
            // Nothing opens until the client holds a book to show.
            if (!RanAttendanceClient.HasBook) return;
            // The window is parented to the canvas holding RanHudWindows; with no HUD windows
            // there is nowhere to put it, and the request is dropped.
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            if (instance == null) instance = Create<RanEventPromptWindow>(canvas);
            // Create can still fail, so the result is checked again before use.
            if (instance == null) return;
            // Redraw runs before Show, so the window opens with the current tasks rather than the
            // rows of an earlier opening.
            instance.Redraw();
            instance.Show();
        }

        private static void OnReward(int task, bool ok, int code)
        {
            // On success only a confirmation is printed, and the code is not looked at.
            if (ok) { RanTradeClient.Print(Tr.T("รับรางวัลแล้ว")); return; }
            // Failure codes the switch does not know all get the generic refusal.
            switch (code)
            {
                case RanAttendanceClient.TakeNotCompleted: RanTradeClient.Refuse(Tr.T("ภารกิจยังไม่สำเร็จ")); break;
                case RanAttendanceClient.TakeAlready: RanTradeClient.Refuse(Tr.T("รับรางวัลไปแล้ว")); break;
                default: RanTradeClient.Refuse(Tr.T("รับรางวัลไม่ได้")); break;
            }
        }

        private void OnDestroy()
        {
            // Clearing the static reference makes the next open request build a new window instead
            // of using a destroyed one.
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            // content is the scroll panel's content rect; Redraw fills it with rows and sets its
            // size.
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 2f), Scale,
                Tr.F("วันที่ {0}", RanAttendanceClient.Day), out _, out _);
        }

        private void Redraw()
        {
            // Removes every row from the previous draw, walking backwards so the child indices
            // stay valid.
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;
            for (int i = 0; i < RanAttendanceClient.TaskCount; i++)
            {
                // The index is copied so each button's handler sends the reward request for its
                // own task.
                int index = i;
                RanAttendanceClient.Task task = RanAttendanceClient.Tasks[i];
                string title = RanAttendanceClient.TypeCaption(task.Type)
                    + string.Format("  {0}/{1} {2}", task.Value, task.ValueBase, RanAttendanceClient.ValueUnit(task.Type));
                string reward = Tr.F("รางวัล {0:N0} เงิน  {1:N0} EXP", task.RewardMoney, task.RewardExp);
                RanBotWidgets.Plate(content, "Task" + i, new Vector4(0f, y, width, RowH), Scale, RanBotWidgets.Row);
                RanBotWidgets.Label(content, Font, "Title" + i, new Vector4(8f, y + 4f, width - 130f, 22f), Scale, title, 12,
                    TextAnchor.MiddleLeft, task.IsCompleted ? RanBotWidgets.Live : RanBotWidgets.Ink);
                RanBotWidgets.Label(content, Font, "Reward" + i, new Vector4(8f, y + 28f, width - 130f, 20f), Scale, reward, 10,
                    TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                // The button is enabled even for a taken reward; the handler below then sends
                // nothing.
                string caption = task.Took ? Tr.T("รับแล้ว") : Tr.T("รับรางวัล");
                // The button sits at the right of the row (x = width - 116, 110 wide); both labels
                // are width - 130 wide, so they stop before it.
                RanBotWidgets.Button(content, Font, new Vector4(width - 116f, y + 8f, 110f, RowH - 16f), Scale, caption,
                    task.IsCompleted && !task.Took ? RanBotWidgets.RowHot : RanBotWidgets.Row, () =>
                    {
                        // Took is read from the task as it was when the row was drawn; the
                        // server's answer arrives through RewardAnswered, and a later Changed
                        // event redraws the row.
                        if (!task.Took) RanAttendanceClient.SendTakeReward(index);
                    });
                // Each row takes 56 + 6 = 62 units, so five tasks leave y at 310.
                y += RowH + RowGap;
            }
            // The size is given in scaled units to match the rows, which are placed with Scale;
            // for example, five tasks at Scale 1.5 give 310 × 1.5 = 465 of scroll height.
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
        }
    }
}
