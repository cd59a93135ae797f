/*
 * Builds a fixed pool of member frames once and then rewrites them in place, never creating or
 * destroying frame objects. Redraw fills the frames in order from the party's member list, skips
 * the character itself, and hides every frame left over. It runs when the dock toggles the bar,
 * after the party client raises Changed (which only sets a dirty flag), and at least every half
 * second from Update, so HP and map state stay current. A tap looks the member up again by the
 * stored number before targeting, so a frame with old data does nothing.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The party's members stacked on the left (layout "partyBar"), one frame each with the
    /// name, level and an HP bar, the master's name in gold and members on another map or
    /// offline dimmed. The dock's Party button shows it (<see cref="SetShown"/>); it stays hidden
    /// while the character has no party. Tapping a member on the same map targets them.
    /// </summary>
    public sealed class RanPartyHudBar : MonoBehaviour
    {
        /// <summary>
        /// Set by Create and cleared in OnDestroy only while it still refers to this bar, so
        /// destroying an older bar cannot unset a newer one.
        /// </summary>
        public static RanPartyHudBar Instance { get; private set; }

        /// <summary>
        /// Frame height and gap in layout units; BuildFrame multiplies them by the scale, so frame
        /// 2 at scale 1 sits 2 × (38 + 2) = 80 units below the top.
        /// </summary>
        private const float FrameH = 38f, FrameGap = 2f;
        /// <summary>
        /// Longest wait between redraws that nothing forced; a dirty flag skips the wait.
        /// </summary>
        private const float RefreshSeconds = 0.5f;
        private static readonly Color Back = new Color(0.06f, 0.07f, 0.09f, 0.72f);
        private static readonly Color HpColor = new Color(0.86f, 0.22f, 0.2f, 0.95f);
        private static readonly Color Gold = new Color(1f, 0.84f, 0.36f);

        private sealed class Frame
        {
            public GameObject Root;
            public Text Name;
            public Image Hp;
            public CanvasGroup Group;
            /// <summary>
            /// Character number of the member drawn here, or 0 while the frame is unused; Target
            /// looks the member up by it.
            /// </summary>
            public int ChaNum;
        }

        private readonly List<Frame> frames = new List<Frame>();
        private float scale = 1f;
        /// <summary>
        /// Dock state; the bar is visible only when this and InParty are both true.
        /// </summary>
        private bool shown;
        /// <summary>
        /// Starts true so the first Update redraws even before any Changed event.
        /// </summary>
        private bool dirty = true;
        private float nextRefresh;

        /// <summary>
        /// Anchor and pivot both take the layout's anchor point, so the position is an offset from
        /// that corner. The width passed to BuildFrame is unscaled because BuildFrame applies the
        /// scale itself.
        /// </summary>
        public static RanPartyHudBar Create(RectTransform parent, float scale)
        {
            var go = new GameObject("RanPartyHudBar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Vector2 anchor = RanHudLayout.AnchorOf("partyBar");
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = RanHudLayout.Pos("partyBar") * scale;
            rt.sizeDelta = RanHudLayout.Size("partyBar") * scale;

            var bar = go.AddComponent<RanPartyHudBar>();
            bar.scale = scale;
            float width = RanHudLayout.Size("partyBar").x;
            // Everyone but the character itself.
            for (int i = 0; i < RanPartyClient.MaxMembers - 1; i++)
                bar.frames.Add(bar.BuildFrame(rt, i, width));
            // Changed only marks the bar dirty and the redraw happens on the next Update, so
            // several events in one frame cost one redraw; OnDestroy unsubscribes.
            RanPartyClient.Changed += bar.MarkDirty;
            Instance = bar;
            // The first draw: with shown still false, every frame ends hidden.
            bar.Redraw();
            return bar;
        }

        /// <summary>Whether the dock has the party panel up; the bar shows only with a party as well.</summary>
        public void SetShown(bool on)
        {
            shown = on;
            Redraw();
        }

        private Frame BuildFrame(RectTransform parent, int index, float width)
        {
            // The CanvasGroup lets Redraw dim a whole frame, children included, with one alpha
            // value.
            var go = new GameObject("Member" + index, typeof(RectTransform), typeof(Image), typeof(Button), typeof(CanvasGroup));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Top-left anchor and pivot stack the frames downward from the bar's top edge.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, -index * (FrameH + FrameGap) * scale);
            rt.sizeDelta = new Vector2(width, FrameH) * scale;
            var back = go.GetComponent<Image>();
            back.color = Back;
            back.raycastTarget = true;

            var nameGo = new GameObject("Name", typeof(RectTransform), typeof(Text));
            nameGo.transform.SetParent(rt, false);
            var nrt = (RectTransform)nameGo.transform;
            nrt.anchorMin = new Vector2(0f, 0.4f);
            nrt.anchorMax = Vector2.one;
            nrt.offsetMin = new Vector2(6f * scale, 0f);
            nrt.offsetMax = new Vector2(-4f * scale, 0f);
            var name = nameGo.GetComponent<Text>();
            name.font = RanFont.Main;
            // Font size follows the scale but never drops below 8; at scale 0.4, round(6) = 6 is
            // raised to 8.
            name.fontSize = Mathf.Max(8, Mathf.RoundToInt(15f * scale));
            name.alignment = TextAnchor.MiddleLeft;
            name.raycastTarget = false;
            name.horizontalOverflow = HorizontalWrapMode.Overflow;

            var track = new GameObject("HpTrack", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(rt, false);
            var trt = (RectTransform)track.transform;
            trt.anchorMin = new Vector2(0f, 0.12f);
            trt.anchorMax = new Vector2(1f, 0.36f);
            trt.offsetMin = new Vector2(6f * scale, 0f);
            trt.offsetMax = new Vector2(-6f * scale, 0f);
            var trackImage = track.GetComponent<Image>();
            trackImage.color = new Color(0f, 0f, 0f, 0.6f);
            trackImage.raycastTarget = false;
            var hpGo = new GameObject("Hp", typeof(RectTransform), typeof(Image));
            hpGo.transform.SetParent(trt, false);
            var hrt = (RectTransform)hpGo.transform;
            hrt.anchorMin = Vector2.zero;
            hrt.anchorMax = Vector2.one;
            hrt.offsetMin = hrt.offsetMax = Vector2.zero;
            var hp = hpGo.GetComponent<Image>();
            hp.sprite = RanHudSkin.Load("solid");
            // A horizontal filled image: Redraw sets fillAmount to the HP share, so the bar
            // shrinks from the right without resizing its rect.
            hp.type = Image.Type.Filled;
            hp.fillMethod = Image.FillMethod.Horizontal;
            hp.color = HpColor;
            hp.raycastTarget = false;

            // The click listener captures this frame object, not an index, so a tap reads
            // whichever ChaNum Redraw stored last.
            var frame = new Frame { Root = go, Name = name, Hp = hp, Group = go.GetComponent<CanvasGroup>() };
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => Target(frame));
            // Frames start hidden until Redraw assigns them a member.
            go.SetActive(false);
            return frame;
        }

        private static void Target(Frame frame)
        {
            RanPartyClient.Member member = RanPartyClient.Find(frame.ChaNum);
            // Members that are gone, offline or on another map cannot be targeted; Redraw draws
            // the last two dimmed.
            if (member == null || member.Offline || !member.IsSameMap) return;
            CombatController.Instance?.SelectPlayerTarget(frame.ChaNum);
        }

        private void MarkDirty() => dirty = true;

        private void Update()
        {
            // Redraws when the bar is marked dirty or when the interval has passed, whichever
            // comes first.
            if (!dirty && Time.unscaledTime < nextRefresh) return;
            Redraw();
        }

        private void Redraw()
        {
            // The flag is cleared before the work, so a Changed event raised during the redraw
            // still forces another one.
            dirty = false;
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            bool visible = shown && RanPartyClient.InParty;
            int used = 0;
            if (visible)
            {
                foreach (RanPartyClient.Member member in RanPartyClient.Members)
                {
                    // Members beyond the pool are dropped; the pool holds MaxMembers - 1 because
                    // the character itself never takes a frame.
                    if (used >= frames.Count) break;
                    // Null entries and the character itself are skipped, so frames stay packed:
                    // with members [self, A, B], A takes frame 0 and B takes frame 1.
                    if (member == null || member.ChaNum == GameSession.ChaNum) continue;
                    Frame frame = frames[used++];
                    frame.ChaNum = member.ChaNum;
                    frame.Name.text = "Lv." + member.Level + " " + member.Name;
                    frame.Name.color = member.ChaNum == RanPartyClient.MasterChaNum ? Gold : Color.white;
                    // A MaxHp of 0 or less shows an empty bar and avoids dividing by zero; the
                    // clamp caps overflow, so 1200 of 1000 fills to 1.
                    frame.Hp.fillAmount = member.MaxHp > 0 ? Mathf.Clamp01((float)member.Hp / member.MaxHp) : 0f;
                    // Half alpha marks exactly the members that Target refuses.
                    frame.Group.alpha = member.Offline || !member.IsSameMap ? 0.5f : 1f;
                    if (!frame.Root.activeSelf) frame.Root.SetActive(true);
                }
            }
            // Every frame after the last one filled is cleared and hidden; when the bar is not
            // visible, that is all of them.
            for (int i = used; i < frames.Count; i++)
            {
                // Cleared so no unused frame keeps an old member number.
                frames[i].ChaNum = 0;
                if (frames[i].Root.activeSelf) frames[i].Root.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            RanPartyClient.Changed -= MarkDirty;
            if (Instance == this) Instance = null;
        }
    }
}
