/*
 * Shows the activity book window with one row per activity, giving its title, its value/target
 * progress and a tick when done. A single static instance is created lazily under the HUD canvas
 * and toggled from the menu. Each time it opens, it first draws the cached list and then asks the
 * activity client for a sync. The client's Changed event redraws the list, but only while the
 * window is open.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The activity book from the event menu: asks the server for a fresh sync (ACTIVITY_SYNC_REQ)
    /// and lists each activity with its progress, redrawn whenever the list changes.
    /// </summary>
    public sealed class RanActivityWindow : RanAtlasWindow
    {
        private const float Width = 420f, Height = 260f, Pad = 12f, RowH = 40f, RowGap = 4f;

        /// <summary>
        /// The one shared window. It is reset to null when that window is destroyed, so the next
        /// toggle creates a new one.
        /// </summary>
        private static RanActivityWindow instance;
        private Text summary;
        private RectTransform content;

        protected override string Title => Tr.T("สมุดกิจกรรม (Activity)");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.5f;

        /// <summary>Opens the book from the event menu, or closes it.</summary>
        public static void ToggleFromMenu()
        {
            // The window is created under the parent of the HUD windows object, which is the
            // canvas. With no HUD, the call does nothing.
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            if (instance == null) instance = Create<RanActivityWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            // Closing does no work. Opening first draws the cached data, and the sync reply then
            // arrives through Changed.
            if (!instance.IsOpen) return;
            instance.Redraw();
            RanActivityClient.RequestSync();
        }

        private void OnDestroy()
        {
            // Unsubscribes from the static event so a destroyed window is no longer called.
            RanActivityClient.Changed -= OnChanged;
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            summary = RanBotWidgets.Label(Body, Font, "Summary", new Vector4(Pad, Pad, Width - Pad * 2f, 18f), Scale,
                string.Empty, 12, TextAnchor.MiddleLeft, RanBotWidgets.Ink);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad + 24f, Width - Pad * 2f, Height - Pad * 2f - 24f),
                Scale, null, out _, out _);
            // Subscribes once, when the content is built, which pairs with the unsubscribe in
            // OnDestroy.
            RanActivityClient.Changed += OnChanged;
        }

        private void OnChanged()
        {
            // Updates that arrive while the window is closed are skipped; the next open redraws
            // anyway.
            if (IsOpen) Redraw();
        }

        /// <summary>One row per activity: its title, its progress and whether it is done.</summary>
        private void Redraw()
        {
            // Before BuildContent has run there is nothing to draw into.
            if (summary == null || content == null) return;
            summary.text = Tr.F("รายการทั้งหมด {0}", RanActivityClient.All.Count);
            // Runs backwards so child indices stay valid while the rows are removed.
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;
            foreach (RanActivityClient.Activity a in RanActivityClient.All)
            {
                Image row = RanBotWidgets.Plate(content, "Activity " + a.Id, new Vector4(0f, y, width, RowH), Scale, RanBotWidgets.Row);
                RanBotWidgets.Label(row.rectTransform, Font, "Title", new Vector4(8f, 4f, width - 56f, 16f), Scale,
                    a.Title, 12, TextAnchor.MiddleLeft, a.Done ? RanBotWidgets.Accent : RanBotWidgets.Ink);
                RanBotWidgets.Label(row.rectTransform, Font, "Progress", new Vector4(8f, RowH - 18f, width - 56f, 14f), Scale,
                    a.Value + "/" + a.Target, 10, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                RanBotWidgets.Label(row.rectTransform, Font, "State", new Vector4(width - 40f, 0f, 32f, RowH), Scale,
                    a.Done ? "✓" : string.Empty, 11, TextAnchor.MiddleRight, RanBotWidgets.Accent);
                // Rows are stacked 44 units apart: a 40-unit row plus a 4-unit gap.
                y += RowH + RowGap;
            }
            // The content height is the stacked rows times Scale, which sets how far the scroll
            // panel can scroll.
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
        }
    }
}
