/*
 * Shows the club's head-election vote as a scrollable list of candidates, with a vote or withdraw
 * button on each row. Open reuses a single static window: it clears the cached vote, shows the
 * window, sends a request and redraws. Events from RanClubClient then trigger further redraws or
 * close the window. Update redraws once when no vote data has arrived six seconds after the
 * request. Redraw destroys the previous rows and rebuilds them from RanClubClient.Vote, and the
 * vote and withdraw buttons share one cooldown timestamp that a vote reply resets.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Club head-elect vote window.</summary>
    public sealed class RanClubVoteWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one shared window. Open creates it on first use and reuses it afterwards.
        /// </summary>
        static RanClubVoteWindow instance;
        Text headText;
        Text ruleText;
        Text statusText;
        RectTransform listContent;
        /// <summary>
        /// Set in BuildContent from the list's inner width, so Redraw and BuildRow size their rows
        /// to the list built there.
        /// </summary>
        float listW;
        /// <summary>
        /// Realtime at the last Ask. Update compares it against a six-second limit.
        /// </summary>
        float askedAt;
        /// <summary>
        /// Realtime before which vote and withdraw clicks are ignored. A confirmed vote or a passed
        /// Busy check sets it two seconds ahead, and OnVoteChanged resets it to zero so a reply
        /// re-enables the buttons at once.
        /// </summary>
        float busyUntil;
        /// <summary>
        /// Keeps Update from redrawing more than once per request. Ask clears it again.
        /// </summary>
        bool timeoutShown;

        /// <summary>
        /// Every Design size picks between two values by this flag, and it is read on each access.
        /// </summary>
        static bool Pc => RanPcSkillBar.UsesPcLayout;
        /// <summary>
        /// Sizes in design units. Font sizes are multiplied by Scale where they are applied.
        /// </summary>
        static class Design
        {
            public static float Width => Pc ? 780f : 1000f;
            public static float Height => Pc ? 520f : 620f;
            public static int HeadFont => Pc ? 18 : 25;
            public static int InfoFont => Pc ? 16 : 21;
            public static int RowFont => Pc ? 16 : 22;
            public static int NoteFont => Pc ? 14 : 19;
            public static int VotesFont => Pc ? 18 : 25;
            public static int RowBtnFont => Pc ? 16 : 23;
            public static int BtnFont => Pc ? 18 : 26;
            public static float RowH => Pc ? 60f : 84f;
            public static float RowGap => Pc ? 6f : 8f;
            public static float RowBtnW => Pc ? 120f : 170f;
            public static float RowBtnH => Pc ? 44f : 64f;
            public static float VotesW => Pc ? 130f : 170f;
            public static float BtnH => Pc ? 50f : 72f;
            /// <summary>
            /// The same padding is used in both layouts.
            /// </summary>
            public const float Pad = 16f;
        }

        static readonly Color PanelBack = new Color(0.085f, 0.09f, 0.105f, 1f);
        static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        static readonly Color RowBack = new Color(0.14f, 0.145f, 0.16f, 1f);
        static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        static readonly Color RowMine = new Color(0.26f, 0.21f, 0.10f, 1f);
        static readonly Color Gold = new Color(1.00f, 0.86f, 0.36f);
        static readonly Color Good = new Color(0.50f, 0.90f, 0.52f);
        static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        static readonly Color TextDim = new Color(0.66f, 0.68f, 0.72f);
        static readonly Color BtnGreen = new Color(0.55f, 0.95f, 0.60f);
        static readonly Color BtnRed = new Color(1.00f, 0.62f, 0.58f);
        static readonly Color BtnOff = new Color(0.45f, 0.45f, 0.48f);
        static readonly Color BtnGrey = new Color(0.85f, 0.85f, 0.85f);

        protected override string Title => Tr.T("โหวตเปลี่ยนหัวกิล");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => Pc ? 0.80f : 0.94f;
        protected override bool IsDraggable => Pc;

        /// <summary>
        /// Returns without doing anything when there is no canvas or the player is not in a club.
        /// The second null check covers Create returning nothing. The order is clear, show,
        /// request, then redraw.
        /// </summary>
        public static void Open(Transform canvas)
        {
            if (canvas == null || !RanClubClient.InClub)
            {
                return;
            }
            if (instance == null)
            {
                instance = Create<RanClubVoteWindow>(canvas);
            }
            if (instance == null)
            {
                return;
            }
            RanClubClient.ClearVote();
            instance.Show();
            instance.Ask();
            instance.Redraw();
        }

        /// <summary>
        /// Restarts the timeout clock and clears the flag, so Update can report a missing reply for
        /// this new request.
        /// </summary>
        void Ask()
        {
            askedAt = Time.realtimeSinceStartup;
            timeoutShown = false;
            RanClubClient.SendVoteReq(0, 0);
        }

        /// <summary>
        /// Subscribes to the client events while the window is enabled, and OnDisable removes the
        /// same three handlers.
        /// </summary>
        void OnEnable()
        {
            RanClubClient.VoteChanged += OnVoteChanged;
            RanClubClient.MasterChanged += OnMasterChanged;
            RanClubClient.Changed += OnClubChanged;
        }

        void OnDisable()
        {
            RanClubClient.VoteChanged -= OnVoteChanged;
            RanClubClient.MasterChanged -= OnMasterChanged;
            RanClubClient.Changed -= OnClubChanged;
        }

        /// <summary>
        /// Any vote reply ends the click cooldown, so the next click is accepted without waiting
        /// out the two seconds.
        /// </summary>
        void OnVoteChanged()
        {
            busyUntil = 0f;
            Redraw();
        }

        /// <summary>
        /// Does nothing while closed. If the player is now master the window hides itself.
        /// Otherwise the vote data is cleared and requested again, because it belonged to the
        /// previous master.
        /// </summary>
        void OnMasterChanged()
        {
            if (!IsOpen)
            {
                return;
            }
            if (RanClubClient.IsMaster)
            {
                Hide();
            }
            else
            {
                RanClubClient.ClearVote();
                Ask();
                Redraw();
            }
        }

        /// <summary>
        /// Closes the window once the player is no longer in a club.
        /// </summary>
        void OnClubChanged()
        {
            if (IsOpen && !RanClubClient.InClub)
            {
                Hide();
            }
        }

        /// <summary>
        /// Example: asked at 100.0. At 105.9 the difference of 5.9 returns early. At 106.0 the flag
        /// is set and the window redraws once. It stays quiet until Ask runs again or vote data
        /// arrives.
        /// </summary>
        void Update()
        {
            if (!IsOpen || timeoutShown || RanClubClient.Vote != null)
            {
                return;
            }
            if (Time.realtimeSinceStartup - askedAt < 6f)
            {
                return;
            }
            timeoutShown = true;
            Redraw();
        }

        /// <summary>
        /// Lays out fixed rects top-down. PC trace: w=780, h=520, s=16, innerW=748. The head is
        /// 28.8 high, so y goes from 16 to 46.8. infoH is 24, so after the rule line y is 72.8. The
        /// status line is placed 24 high, but y advances 54, to 126.8. btnTop is 520-16-50=454, so
        /// listH is 454-10-126.8=317.2.
        /// </summary>
        protected override void BuildContent()
        {
            float w = Design.Width;
            float h = Design.Height;
            float s = Design.Pad;
            float innerW = w - s * 2f;

            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, w, h));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Content is absolutely placed against Body (the fixed design box), not top-anchored.
            float y = s;
            float headH = Design.HeadFont * 1.6f;
            headText = TextAt(Body, "Head", new Vector4(s, y, innerW, headH), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            headText.fontSize = Mathf.RoundToInt(Design.HeadFont * Scale);
            headText.fontStyle = FontStyle.Bold;
            WrapInside(headText, 1);
            y += headH + 2f;

            float infoH = Design.InfoFont * 1.5f;
            ruleText = TextAt(Body, "Rule", new Vector4(s, y, innerW, infoH), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            ruleText.fontSize = Mathf.RoundToInt(Design.InfoFont * Scale);
            WrapInside(ruleText, 1);
            y += infoH + 2f;
            statusText = TextAt(Body, "Status", new Vector4(s, y, innerW, infoH), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            statusText.fontSize = Mathf.RoundToInt(Design.InfoFont * Scale);
            WrapInside(statusText, 2);
            y += infoH * 2f + 6f;

            // Buttons hug the bottom edge in fixed pixels; the list takes whatever sits between.
            float btnTop = h - s - Design.BtnH;
            float listH = btnTop - 10f - y;
            listW = innerW;

            RectTransform listParent = Place(Body, "List", new Vector4(s, y, innerW, listH));
            // Clips rows that have scrolled outside the list's rect.
            listParent.gameObject.AddComponent<RectMask2D>();
            Image listImage = listParent.gameObject.AddComponent<Image>();
            listImage.color = new Color(0f, 0f, 0f, 0.18f);
            listImage.raycastTarget = true;
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(listParent, false);
            listContent = content.GetComponent<RectTransform>();
            // The content is pinned to the top edge and stretches across the width. Its height is
            // set later in Redraw through sizeDelta.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            ScrollRect scroll = listParent.gameObject.AddComponent<ScrollRect>();
            listParent.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = listParent;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops scrolling past the first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            // Plain labels, no icon art.
            float half = (innerW - 12f) * 0.5f;
            BigButton(Body, "Refresh", new Vector4(s, btnTop, half, Design.BtnH), Tr.T("รีเฟรช"), BtnGrey,
                () =>
                {
                    RanClubClient.ClearVote();
                    Ask();
                    Redraw();
                });
            BigButton(Body, "Close", new Vector4(s + half + 12f, btnTop, half, Design.BtnH), Tr.T("ปิด"), BtnGrey, Hide);
        }

        /// <summary>
        /// Wraps RanPartyWindowParts.RectButton. A null action becomes an empty one, so disabled
        /// vote buttons still build but do nothing. The label font is BtnFont when the rect's width
        /// w is at least BtnH, and RowBtnFont otherwise.
        /// </summary>
        RectTransform BigButton(RectTransform parent, string name, Vector4 win, string caption, Color tint,
            Action act)
        {
            RectTransform button = RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), parent, "cvote_" + name, win,
                caption, tint, act ?? (() => { }));
            // The label font follows the button's own height.
            Text label = button.Find("Label")?.GetComponent<Text>();
            if (label != null)
            {
                label.fontSize = Mathf.RoundToInt((win.w >= Design.BtnH ? Design.BtnFont : Design.RowBtnFont) * Scale);
                WrapInside(label, 1);
            }
            return button;
        }

        /// <summary>Escape member-controlled strings so a name or note cannot switch Unity rich text into
        /// bold/invisible mode. The HUD logs color-code their own lines; here the source is data.</summary>
        static string Esc(string s)
        {
            // Example: "<b>X" becomes "‹b›X". A null input becomes an empty string.
            return (s ?? string.Empty).Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>
        /// Every object Redraw and BuildRow create under listContent, kept so the next Redraw can
        /// destroy them.
        /// </summary>
        readonly List<GameObject> rows = new List<GameObject>();

        /// <summary>
        /// Returns before BuildContent has created the texts. Old rows are destroyed before either
        /// branch so that no stale candidates remain.
        /// </summary>
        void Redraw()
        {
            if (headText == null || listContent == null)
            {
                return;
            }
            RanClubClient.VoteState vote = RanClubClient.Vote;
            foreach (GameObject row in rows)
            {
                if (row != null)
                {
                    UnityEngine.Object.Destroy(row);
                }
            }
            rows.Clear();

            // With no vote data, the head shows the master's name if one is known. The status text
            // depends on timeoutShown, and the list height collapses to zero.
            if (vote == null)
            {
                headText.text = RanClubClient.MasterName.Length > 0
                    ? Tr.F("หัวกิล {0}", Esc(RanClubClient.MasterName))
                    : string.Empty;
                ruleText.text = string.Empty;
                statusText.color = TextDim;
                statusText.text = timeoutShown ? Tr.T("ยังไม่ได้รับข้อมูลจากเซิร์ฟเวอร์ กดรีเฟรชเพื่อลองใหม่") : Tr.T("กำลังโหลด...");
                listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, 0f);
                return;
            }

            // Non-positive server values fall back to 10 votes and 5 days. The fallback vote count
            // is also passed to every row and to the confirm text.
            int need = vote.VotesNeeded > 0 ? vote.VotesNeeded : 10;
            int offlineDays = vote.OfflineDays > 0 ? vote.OfflineDays : 5;
            string masterName = Esc(vote.MasterName.Length > 0 ? vote.MasterName : RanClubClient.MasterName);
            // A negative hour count selects the header variant without a day count. Otherwise
            // hours are divided by 24 with integer division, so 53 hours shows 2 days.
            headText.text = vote.MasterOfflineHours < 0
                ? Tr.F("หัวกิล {0} · หัวกิลยังออนอยู่", masterName)
                : Tr.F("หัวกิล {0} · ไม่ออน {1} วัน", masterName, vote.MasterOfflineHours / 24);
            ruleText.text = Tr.F("หัวกิลไม่ออนครบ {0} วัน สมาชิกโหวตเลือกหัวกิลใหม่ได้ ครบ {1} เสียงเปลี่ยนทันที", offlineDays, need);
            // Priority: a server reason, then a closed vote, then the can-vote text, otherwise
            // empty. The color is Good when the vote is open and the player can vote, Gold when
            // open but not allowed, and TextDim otherwise.
            string status = !string.IsNullOrEmpty(vote.Reason) ? Tr.Server(vote.Reason)
                : !vote.Open ? Tr.T("ยังไม่เปิดโหวต")
                : vote.CanVote ? Tr.T("เปิดโหวตแล้ว เลือกคนที่จะเป็นหัวกิลใหม่")
                : string.Empty;
            statusText.text = status;
            statusText.color = vote.Open && vote.CanVote ? Good : (vote.Open ? Gold : TextDim);

            // Rank by votes, then level, then name, so the leading candidate is obvious.
            List<RanClubClient.VoteCandidate> sorted = new List<RanClubClient.VoteCandidate>(vote.Candidates);
            // Example: A has 3 votes at level 50, B has 3 at level 60, and C has 5. The order is
            // C, B, A. Equal votes and levels fall back to ordinal name order.
            sorted.Sort((a, b) =>
            {
                if (a.Votes != b.Votes)
                {
                    return b.Votes.CompareTo(a.Votes);
                }
                if (a.Level != b.Level)
                {
                    return b.Level.CompareTo(a.Level);
                }
                return string.Compare(a.Name, b.Name, StringComparison.Ordinal);
            });

            // Rows start 6 units down and each takes RowH plus RowGap. The empty placeholder
            // counts as one row.
            float y = 6f;
            if (sorted.Count == 0)
            {
                RectTransform empty = Place(listContent, "Empty", new Vector4(12f, y, listW - 24f, Design.RowH));
                rows.Add(empty.gameObject);
                Text emptyText = TextAt(empty, "T", new Vector4(0f, 0f, listW - 24f, Design.RowH), Tr.T("ยังไม่มีรายชื่อให้โหวต"),
                    TextAnchor.MiddleCenter, TextDim);
                emptyText.fontSize = Mathf.RoundToInt(Design.RowFont * Scale);
                y += Design.RowH + Design.RowGap;
            }
            foreach (RanClubClient.VoteCandidate c in sorted)
            {
                BuildRow(c, vote, need, y);
                y += Design.RowH + Design.RowGap;
            }
            // On PC with three candidates, y is 6+3*66=204, and the content height is 204 times
            // Scale.
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, y * Scale);
        }

        /// <summary>
        /// A row counts as the player's own only when MyVoteChaNum is nonzero and matches the
        /// candidate, so zero means no vote cast.
        /// </summary>
        void BuildRow(RanClubClient.VoteCandidate c, RanClubClient.VoteState v, int need, float y)
        {
            float rowW = listW - 12f;
            float rowH = Design.RowH;
            bool mine = v.MyVoteChaNum != 0 && v.MyVoteChaNum == c.ChaNum;

            RectTransform row = Place(listContent, "C" + c.ChaNum, new Vector4(6f, y, rowW, rowH));
            rows.Add(row.gameObject);
            Image image = row.gameObject.AddComponent<Image>();
            image.color = mine ? RowMine : RowBack;
            image.raycastTarget = false;
            RanPartyWindowParts.Outline(row, mine ? Gold : RowEdge);

            // The action button owns the right edge and is vertically centered.
            float btnW = Design.RowBtnW;
            float btnH = Design.RowBtnH;
            float votesW = Design.VotesW;
            float left = 14f;
            // PC trace with listW 748: rowW 736, button x 736-120-12=604, votes column at
            // 604-12-130=462, and name width 462-14-8=440.
            float right = rowW - btnW - 12f;
            float votesX = right - 12f - votesW;
            float textW = votesX - left - 8f;

            string cls = RanCharClassWord.Full(c.ClassIndex);
            string sub = cls.Length > 0 ? " · " + cls : string.Empty;
            // Only the name is escaped, because the bold and color tags around it must stay live
            // rich text. The level color comes from TextDim as a hex string.
            string nameLine = string.Format("<b>{0}</b>  <color=#{1}>Lv.{2}{3}</color>", Esc(c.Name),
                ColorUtility.ToHtmlStringRGB(TextDim), c.Level, sub);
            float line = rowH * 0.52f;
            Text nameText = TextAt(row, "Name", new Vector4(left, 4f, textW, line), nameLine,
                TextAnchor.MiddleLeft, mine ? Gold : TextOn);
            nameText.fontSize = Mathf.RoundToInt(Design.RowFont * Scale);
            nameText.supportRichText = true;
            WrapInside(nameText, 1);
            // Show the server's note for the candidate, or mark the player's own vote.
            string note = !string.IsNullOrEmpty(c.Note) ? Tr.Server(c.Note)
                : mine ? Tr.T("เสียงของคุณ")
                : string.Empty;
            if (note.Length > 0)
            {
                Text noteText = TextAt(row, "Note", new Vector4(left, 4f + line, textW, rowH - line - 8f), Esc(note),
                    TextAnchor.MiddleLeft, mine && string.IsNullOrEmpty(c.Note) ? Gold : TextDim);
                noteText.fontSize = Mathf.RoundToInt(Design.NoteFont * Scale);
                WrapInside(noteText, 1);
            }

            Text votesText = TextAt(row, "Votes", new Vector4(votesX, 0f, votesW, rowH),
                Tr.F("{0}/{1} เสียง", c.Votes, need), TextAnchor.MiddleCenter, c.Votes > 0 ? Gold : TextDim);
            votesText.fontSize = Mathf.RoundToInt(Design.VotesFont * Scale);
            votesText.fontStyle = FontStyle.Bold;
            WrapInside(votesText, 1);

            // Centers the button vertically. On PC, (60-44)/2 gives an offset of 8.
            Vector4 btnWin = new Vector4(right, (rowH - btnH) * 0.5f, btnW, btnH);
            // The player's own row gets a withdraw button guarded by Busy. Other rows get a vote
            // button that is enabled only when the vote is open, the player can vote and the
            // candidate is eligible. When disabled it gets BtnOff and a null action.
            if (mine)
            {
                BigButton(row, "Withdraw" + c.ChaNum, btnWin, Tr.T("ยกเลิก"), BtnRed,
                    () =>
                    {
                        if (Busy())
                        {
                            return;
                        }
                        RanClubClient.SendVoteReq(2, 0);
                    });
            }
            else
            {
                bool enabled = v.Open && v.CanVote && c.Eligible;
                // Copied into locals for the click and confirm callbacks.
                int chaNum = c.ChaNum;
                string who = c.Name;
                BigButton(row, "Vote" + c.ChaNum, btnWin, Tr.T("โหวต"), enabled ? BtnGreen : BtnOff,
                    enabled ? (Action)(() =>
                    {
                        // The click only checks the cooldown. It is started once the dialog is
                        // confirmed, so cancelling the dialog leaves voting available.
                        if (Time.realtimeSinceStartup < busyUntil)
                        {
                            return;
                        }
                        RanConfirmDialog.Ask(Tr.T("โหวตหัวกิล"),
                            Tr.F("โหวตให้ {0} เป็นหัวกิล?", Esc(who)) + "\n" + Tr.F("ครบ {0} เสียงเปลี่ยนเป็นหัวกิลทันที หัวกิลเดิมจะเป็นสมาชิกธรรมดา", need),
                            () =>
                            {
                                busyUntil = Time.realtimeSinceStartup + 2.0f;
                                RanClubClient.SendVoteReq(1, chaNum);
                            });
                    }) : null);
            }
        }

        /// <summary>Two-second cooldown for the withdraw button.</summary>
        bool Busy()
        {
            float now = Time.realtimeSinceStartup;
            if (now < busyUntil)
            {
                return true;
            }
            busyUntil = now + 2.0f;
            return false;
        }
    }
}
