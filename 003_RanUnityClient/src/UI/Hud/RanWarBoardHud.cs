using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Live standings board left of the minimap. It shows what the current
    // warfront offers: the CTF match board for a Capture the Flag fight, the
    // club-battle kill rank inside a club map, and a recent kill feed for both.
    public sealed class RanWarBoardHud : MonoBehaviour
    {
        private float S = 1f;
        private const int Rows = 10; // leader-board capacity
        private const float ColW = 300f;
        private const float ColGap = 10f;
        private float PanelW => ColW * 2 + ColGap + 16f; // 632
        private const float HeaderH = 34f;
        private const float SubH = 27f;
        private const float RowH = 27f;
        private const float Pad = 8f;
        private const float Inset = 3f;
        private const float FoldSize = 30f;
        private const int RowFont = 18;
        private const int SubFont = 18;
        private const int TitleFont = 19;
        private float BodyH => Pad + SubH + Rows * RowH + Pad; // 313

        /// <summary>
        /// Also part of the stored-position key checked in Update.
        /// </summary>
        private const string DragKey = "warboard1014";
        private const string PrefHidden = "Ran_WarBoard1014_Hidden";

        // Player-chosen size of the board, stepped by the header buttons.
        private const string PrefScale = "Ran_WarBoard1016_Scale";
        private const float DefaultUserScale = 1.25f;
        private const float MinUserScale = 0.7f;
        private const float MaxUserScale = 2f;
        private const float ScaleStep = 0.1f;
        private const float SizeBtnW = 44f;

        private const string Gold = "#FFD86B";

        // --- kill feed (pushed from RanPvpClient, which owns both the combat
        // protocol and the school/name knowledge) --------------------------
        private struct Kill
        {
            public int KillerCha;
            public int VictimCha;
            public int SchoolKiller;
            public int SchoolVictim;
            public string Killer;
            public string Victim;
        }

        // One row of a leader board, whichever warfront it came from.
        private sealed class RankRow
        {
            public readonly string Name;
            public readonly int School;
            public readonly int Kills;
            public readonly int Deaths;

            public RankRow(string name, int school, int kills, int deaths)
            {
                Name = name;
                School = school;
                Kills = kills;
                Deaths = deaths;
            }

            // Most kills first; on a tie, fewer deaths first.
            public static int ByKills(RankRow a, RankRow b)
            {
                if (a.Kills == b.Kills)
                    return a.Deaths.CompareTo(b.Deaths);
                // Descending by kills. With 5 and 3 kills, the 5 goes first. On a 4/4 tie, 1 death
                // sorts before 2.
                return b.Kills.CompareTo(a.Kills);
            }
        }

        // The feed belongs to one warfront. Kills reported while no board is
        // looking at a context are discarded, so a Capture the Flag match
        // opens on a clean board instead of inheriting a previous club
        // battle's last frags; the clear itself is a version bump, read by the
        // HUD like every other standings change.
        private static string feedContext;
        /// <summary>
        /// Static, so PushKill can record kills while no board instance exists.
        /// </summary>
        private static readonly List<Kill> feed = new List<Kill>();
        private static int feedVersion;

        public static void PushKill(
            int killerCha,
            int victimCha,
            int schoolKiller,
            int schoolVictim,
            string killer,
            string victim)
        {
            string context = WarContext();
            // Kills outside any warfront are dropped and never stored.
            if (context == null)
                return;
            // A new context, including a new CTF start time on the same map, discards the old feed
            // before this kill is added.
            if (context != feedContext)
            {
                feed.Clear();
                feedContext = context;
            }
            // Newest first; the trim below caps the feed at Rows (10) entries.
            feed.Insert(0, new Kill
            {
                KillerCha = killerCha, VictimCha = victimCha,
                SchoolKiller = schoolKiller, SchoolVictim = schoolVictim,
                Killer = killer ?? "?", Victim = victim ?? "?"
            });
            if (feed.Count > Rows)
                feed.RemoveRange(Rows, feed.Count - Rows);
            // Every change bumps the version, and Update repaints when the version differs from
            // the one shown.
            feedVersion++;
        }

        // `ctf:<start time>` while a match is under way, `club:<room>` inside
        // a club map while a club battle is declared, otherwise null.
        private static string WarContext()
        {
            // Only the Start, Done and Reward states on this map count as a CTF context. The start
            // time makes each match a distinct context.
            if (GameSession.MapId == 222
                && (RanCtfWarClient.State == RanCtfWarClient.CtfState.Start
                    || RanCtfWarClient.State == RanCtfWarClient.CtfState.Done
                    || RanCtfWarClient.State == RanCtfWarClient.CtfState.Reward))
            {
                return "ctf:" + RanCtfWarClient.StartUnix;
            }
            if (RanClubWarClient.LandIsClubMap && RanClubWarClient.LandBattle)
                return "club:" + RanClubWarClient.LandRoomId;
            return null;
        }

        private RectTransform root;
        private RectTransform body;
        private Text toggleLabel;
        private Text feedEmpty;
        private Text rankEmpty;
        private readonly Text[] feedLines = new Text[Rows];
        private readonly Text[] rankNames = new Text[Rows];
        private readonly Text[] rankScores = new Text[Rows];
        private Text measure; // hidden text that width-measures before justifying
        private Font font;
        /// <summary>
        /// -1 forces the first repaint.
        /// </summary>
        private int shownFeed = -1;
        private int shownCtf = -1;
        private int shownClub = -1;
        // Name column widths: the kill feed gets the wider one, which is where
        // the long names show.
        private const float FeedNameW = 138f; // 300 - feed name x(8) - 153 - gap
        private const float RankNameW = 170f; // rank colWidth 210 - name x(30) - gap
        // Standings are polled every half second: warfront standings do not
        // need a per-frame rebuild.
        private float nextPoll;
        // The warfront the board is currently showing. CTF and club battles
        // share the left of the screen and can follow one another at a match
        // boundary, while the visibility refresh below only runs on the
        // inactive-to-active edge, so a context change forces a repaint here.
        private string shownContext;

        public static RanWarBoardHud Create(RectTransform parent, float hudScale = 1f)
        {
            var go = new GameObject("RanWarBoardHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var hud = go.AddComponent<RanWarBoardHud>();
            // HUD scale is floored at 0.8.
            hud.S = Mathf.Max(0.8f, hudScale);
            var host = (RectTransform)go.transform;
            host.anchorMin = Vector2.zero;
            host.anchorMax = Vector2.one;
            host.offsetMin = host.offsetMax = Vector2.zero;
            hud.Build(host);
            return hud;
        }

        private static bool Hidden
        {
            // Missing or zero means unfolded.
            get => PlayerPrefs.GetInt(PrefHidden, 0) != 0;
            set
            {
                PlayerPrefs.SetInt(PrefHidden, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        private static float UserScale
        {
            get
            {
                float scale = PlayerPrefs.GetFloat(PrefScale, DefaultUserScale);
                // Mathf.Clamp passes NaN through unchanged, so a NaN read from prefs would reach
                // localScale without this check.
                if (float.IsNaN(scale))
                    return DefaultUserScale;
                return Mathf.Clamp(scale, MinUserScale, MaxUserScale);
            }
            set
            {
                // Clamped on write as well as on read.
                PlayerPrefs.SetFloat(PrefScale, Mathf.Clamp(value, MinUserScale, MaxUserScale));
                PlayerPrefs.Save();
            }
        }

        private void ApplyScale()
        {
            // Final scale is the HUD scale times the player's scale. At S 1 with the default, that
            // is 1.25.
            root.localScale = Vector3.one * (S * UserScale);
        }

        private void StepScale(int dir)
        {
            // Rounding to tenths keeps repeated steps from drifting. From the default 1.25, one A+
            // gives 1.4. At 2.0 a further A+ computes 2.1, which the setter clamps back to 2.
            UserScale = Mathf.Round((UserScale + dir * ScaleStep) * 10f) / 10f;
            ApplyScale();
        }

        private void Build(RectTransform host)
        {
            // Falls back to an OS font when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // --- frame ------------------------------------------------------
            var go = new GameObject("Board", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(host, false);
            root = (RectTransform)go.transform;
            var image = go.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(image, 1f, MinUserScale);
            image.raycastTarget = true;

            // Top-right anchor and pivot, so a negative anchored x moves the board left from the
            // right edge.
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(1f, 1f);
            ApplyScale();
            // Starts left of the minimap; see DefaultPosition.
            root.anchoredPosition = DefaultPosition(false);
            root.sizeDelta = new Vector2(PanelW, HeaderH);

            // --- header strip -----------------------------------------------
            var head = new GameObject("Header", typeof(RectTransform), typeof(Image));
            head.transform.SetParent(root, false);
            var headRt = (RectTransform)head.transform;
            headRt.anchorMin = headRt.anchorMax = new Vector2(0f, 1f);
            headRt.pivot = new Vector2(0f, 1f);
            headRt.anchoredPosition = Vector2.zero;
            headRt.sizeDelta = new Vector2(PanelW, HeaderH);
            var headImage = head.GetComponent<Image>();
            if (!RanHudSkin.SkinTitle(headImage, HeaderH))
            {
                headImage.color = new Color(0.1f, 0.11f, 0.13f, 0.92f);
                RanPartyWindowParts.Outline(headRt, new Color(0.55f, 0.57f, 0.62f, 1f));
            }
            headImage.raycastTarget = true;
            RanDraggableWindow.Attach(root, headRt, DragKey);

            // Title text starts past the frame's title indent.
            float titlePad = Mathf.Max(8f, RanOverlayChrome.TitleIndent(HeaderH));
            // Title width leaves room for the fold button, its gap and both size buttons.
            MakeText(headRt, "Title", new Vector2(titlePad, 0f),
                new Vector2(PanelW - titlePad - FoldSize - 8f - (SizeBtnW * 2f + 8f), HeaderH),
                TitleFont, HeaderInk, TextAnchor.MiddleLeft, true)
                .text = Tr.T("สนามรบ");

            // --- fold / unfold ----------------------------------------------
            var toggle = new GameObject("Toggle", typeof(RectTransform), typeof(Image));
            toggle.transform.SetParent(headRt, false);
            var toggleRt = (RectTransform)toggle.transform;
            toggleRt.anchorMin = toggleRt.anchorMax = new Vector2(1f, 0.5f);
            toggleRt.pivot = new Vector2(1f, 0.5f);
            toggleRt.anchoredPosition = new Vector2(-4f, 0f);
            toggleRt.sizeDelta = new Vector2(FoldSize, FoldSize);
            var toggleImage = toggle.GetComponent<Image>();
            if (!RanHudSkin.SkinButton(toggleImage, false, 0.55f))
                toggleImage.color = new Color(1f, 1f, 1f, 0.06f);
            toggleImage.raycastTarget = true;
            toggleLabel = MakeText(toggleRt, "T", Vector2.zero,
                new Vector2(FoldSize, FoldSize), TitleFont, HeaderInk, TextAnchor.MiddleCenter, true);
            var button = toggle.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Fold state persists through Hidden, and Layout applies it at once.
            button.onClick.AddListener(() =>
            {
                Hidden = !Hidden;
                Layout();
            });

            // Two size steps beside the fold button, to grow the window and
            // shrink it back.
            SizeButton(headRt, "Bigger", "A+", -(FoldSize + 8f), +1);
            // Offsets from the right edge: A+ sits at -38 and A− at -86.
            SizeButton(headRt, "Smaller", "A−", -(FoldSize + 8f + SizeBtnW + 4f), -1);

            // --- folding body -----------------------------------------------
            var bodyGo = new GameObject("Body", typeof(RectTransform), typeof(Image));
            bodyGo.transform.SetParent(root, false);
            body = (RectTransform)bodyGo.transform;
            body.anchorMin = body.anchorMax = new Vector2(0f, 1f);
            body.pivot = new Vector2(0f, 1f);
            body.anchoredPosition = new Vector2(Inset, -HeaderH);
            body.sizeDelta = new Vector2(PanelW - Inset * 2f, BodyH);
            var bodyImage = bodyGo.GetComponent<Image>();
            // The frame already holds the backdrop, borders and studs; the
            // body is only a folding container below the header.
            bodyImage.color = new Color(0f, 0f, 0f, 0f);
            bodyImage.raycastTarget = true;

            // --- kill feed column -------------------------------------------
            float x0 = Pad;
            // The rank column starts at 8 + 300 + 10 = 318.
            float x1 = Pad + ColW + ColGap;
            MakeText(body, "FeedHead", new Vector2(x0, Pad), new Vector2(ColW, SubH),
                SubFont, SubInk, TextAnchor.MiddleLeft, true).text = Tr.T("ฆ่าล่าสุด");
            MakeText(body, "RankHead", new Vector2(x1, Pad), new Vector2(210f, SubH),
                SubFont, SubInk, TextAnchor.MiddleLeft, true).text = Tr.T("อันดับฆ่า");

            // Right-aligned kill/death totals make the rank a contest instead
            // of a plain name list.
            MakeText(body, "RankHeadScore", new Vector2(x1 + ColW - 90f, Pad),
                    new Vector2(90f, SubH), RowFont - 2, DimInk, TextAnchor.MiddleRight, false)
                .text = Tr.T("ฆ่า / ตาย");

            for (int i = 0; i < Rows; i++)
            {
                // Row 0 starts at y 35 and row 9 at 278. The last row ends at 305, and adding Pad
                // gives BodyH (313).
                float y = Pad + SubH + i * RowH;
                var line = MakeText(body, "Feed" + i, new Vector2(x0, y), new Vector2(ColW, RowH),
                    RowFont, Color.white, TextAnchor.MiddleLeft, false);
                feedLines[i] = line;
                line.supportRichText = true;

                rankNames[i] = MakeText(body, "RankName" + i, new Vector2(x1, y),
                    new Vector2(210f, RowH), RowFont, Color.white, TextAnchor.MiddleLeft, false);
                rankNames[i].supportRichText = true;
                rankScores[i] = MakeText(body, "RankScore" + i, new Vector2(x1 + ColW - 90f, y),
                    new Vector2(90f, RowH), RowFont, Color.white, TextAnchor.MiddleRight, true);
                rankScores[i].supportRichText = true;
            }

            // The empty notes take the first row slot. Repaint shows them only when a column has
            // no rows.
            feedEmpty = MakeText(body, "FeedEmpty", new Vector2(x0, Pad + SubH),
                new Vector2(ColW, RowH), RowFont, DimInk, TextAnchor.MiddleLeft, false);
            feedEmpty.text = Tr.T("ยังไม่มีการฆ่า");

            rankEmpty = MakeText(body, "RankEmpty", new Vector2(x1, Pad + SubH),
                new Vector2(ColW, RowH), RowFont, DimInk, TextAnchor.MiddleLeft, false);
            rankEmpty.text = Tr.T("ยังไม่มีการฆ่า");

            // --- a text that width-measures itself, for clipping a name ------
            measure = MakeText(body, "Measure", Vector2.zero, new Vector2(ColW, RowH),
                RowFont, Color.clear, TextAnchor.MiddleLeft, true);
            measure.gameObject.SetActive(false);

            // Starts hidden; Update shows it on the first poll that finds a war context.
            root.gameObject.SetActive(false);
        }

        // A step button on the header strip. `dir` is the scale step it
        // applies; the caption sits inside the button, not beside it.
        private void SizeButton(RectTransform header, string name, string caption, float x, int dir)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(header, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(SizeBtnW, FoldSize);
            var image = go.GetComponent<Image>();
            if (!RanHudSkin.SkinButton(image, false, 0.55f))
                image.color = new Color(1f, 1f, 1f, 0.06f);
            image.raycastTarget = true;
            MakeText(rt, "T", Vector2.zero, new Vector2(SizeBtnW, FoldSize),
                SubFont - 1, HeaderInk, TextAnchor.MiddleCenter, true).text = caption;
            var button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => StepScale(dir));
        }

        // The board sits left of the minimap. During a Capture the Flag match
        // it is walked further out when a tyranny board is on screen and the
        // default spot would cover it, and it is kept inside its parent.
        private Vector2 DefaultPosition(bool besideTyranny)
        {
            // Layout positions and sizes are scaled by S, like the board itself.
            Vector2 mini = RanHudLayout.Pos("minimap") * S;
            Vector2 miniSize = RanHudLayout.Size("minimap") * S;

            var pos = new Vector2(mini.x - miniSize.x - 8f, mini.y);

            if (besideTyranny)
            {
                var tyranny = FindTyrannyBoard();
                if (tyranny != null && tyranny.gameObject.activeInHierarchy)
                    pos.x = Mathf.Min(pos.x,
                        tyranny.anchoredPosition.x - tyranny.rect.width * tyranny.localScale.x - 8f);
            }
            // Keep the whole board on screen once its parent has a size.
            if (root != null)
            {
                var parent = root.parent as RectTransform;
                // A parent narrower than 100 is treated as not yet laid out, so the clamp is
                // skipped. Clamping against a zero-width parent would give a meaningless bound.
                if (parent != null && parent.rect.width > 100f)
                    pos.x = Mathf.Max(pos.x,
                        -parent.rect.width + 8f + PanelW * root.localScale.x);
            }
            return pos;
        }

        private static RectTransform FindTyrannyBoard()
        {
            var hud = FindFirstObjectByType<RanTyrannyHud>();
            return hud != null ? hud.transform.Find("Board") as RectTransform : null;
        }

        private void Update()
        {
            // Unscaled time keeps polling running when timeScale is zero.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.5f;

            string context = WarContext();
            bool active = context != null;
            if (root.gameObject.activeSelf != active)
            {
                root.gameObject.SetActive(active);
                if (active)
                {
                    // Last sibling, so the board draws over the other HUD children.
                    transform.SetAsLastSibling();
                    // A remembered position is the player's own and is kept.
                    if (!PlayerPrefs.HasKey($"Ran_Win_{DragKey}_{GameSession.ChaNum}_x"))
                        root.anchoredPosition = DefaultPosition(context.StartsWith("ctf:"));
                    // Force a repaint on the next opening change.
                    shownFeed = shownCtf = shownClub = -1;
                    Layout();
                }
            }
            if (!active) return;
            // A context switch may leave every counter unchanged, so resetting the shown versions
            // is what forces the repaint.
            if (context != shownContext)
            {
                shownContext = context;
                shownFeed = shownCtf = shownClub = -1;
            }
            // Clears a feed left from an earlier context even when no new kill arrives. Bumping
            // the version makes the next check repaint the empty state.
            if (feedContext != context && feed.Count > 0)
            {
                // Club kills arriving inside a match window would fill the CTF
                // board with names that play no part in it.
                feed.Clear();
                feedContext = context;
                feedVersion++;
            }
            if (feedVersion != shownFeed
                || RanCtfWarClient.StatisticsVersion != shownCtf
                || RanClubWarClient.KillRankVersion != shownClub)
            {
                shownFeed = feedVersion;
                shownCtf = RanCtfWarClient.StatisticsVersion;
                shownClub = RanClubWarClient.KillRankVersion;
                Repaint(context);
            }
        }

        private void Layout()
        {
            bool hidden = Hidden;
            toggleLabel.text = hidden ? "+" : "−";
            body.gameObject.SetActive(!hidden);
            // Unfolded height is 34 + 313 + 3 = 350; folded, only the 34 header remains.
            root.sizeDelta = new Vector2(PanelW, hidden ? HeaderH : HeaderH + BodyH + Inset);
        }

        private void Repaint(string ctx)
        {
            string mine = GameSession.Name ?? "";

            feedEmpty.gameObject.SetActive(feed.Count == 0);
            for (int i = 0; i < Rows; i++)
            {
                bool has = i < feed.Count;
                feedLines[i].gameObject.SetActive(has);
                if (!has) continue;
                Kill kill = feed[i];
                feedLines[i].text =
                    Name(Fit(RanPvpClient.PlainName(kill.Killer), FeedNameW),
                         kill.SchoolKiller, kill.KillerCha == GameSession.ChaNum, false)
                    + " <color=#9AA3AE>»</color> "
                    + Name(Fit(RanPvpClient.PlainName(kill.Victim), FeedNameW),
                           kill.SchoolVictim, kill.VictimCha == GameSession.ChaNum, true);
            }

            // The leader board of whatever warfront the fight uses: the CTF
            // match board, otherwise the club-battle kill rank of the club map
            // we are standing in.
            var rows = new List<RankRow>();
            if (ctx.StartsWith("ctf:"))
            {
                // Club rows and players without a kill are left out. The rest are sorted and then
                // trimmed to Rows.
                foreach (RanCtfWarClient.StatRow row in RanCtfWarClient.Statistics)
                {
                    if (!row.IsClub && row.Kills > 0)
                        rows.Add(new RankRow(row.Name, row.School, row.Kills, row.Deaths));
                }
                rows.Sort(RankRow.ByKills);
                if (rows.Count > Rows) rows.RemoveRange(Rows, rows.Count - Rows);
            }
            else if (RanClubWarClient.KillRankRoom == RanClubWarClient.LandRoomId)
            {
                foreach (RanClubWarClient.KillRankRow row in RanClubWarClient.KillRank)
                {
                    if (rows.Count >= Rows) break;
                    rows.Add(new RankRow(row.Name, row.School, row.Kills, row.Deaths));
                }
            }

            rankEmpty.gameObject.SetActive(rows.Count == 0);
            for (int i = 0; i < Rows; i++)
            {
                bool has = i < rows.Count;
                rankNames[i].gameObject.SetActive(has);
                rankScores[i].gameObject.SetActive(has);
                if (!has) continue;
                RankRow row = rows[i];
                string name = row.Name ?? "?";
                int school = row.School;
                int kills = row.Kills;
                int deaths = row.Deaths;
                // An empty name never counts as ours, even when GameSession.Name is null and mine
                // is "".
                bool mineIt = name.Length > 0 && name == mine;
                // The top three get gold rank numbers.
                string rank = i < 3
                    ? "<color=" + Gold + ">" + (i + 1) + ".</color>"
                    : (i + 1) + ".";
                rankNames[i].text = rank + " "
                    + Name(Fit(RanPvpClient.PlainName(name), RankNameW), school, mineIt, false);
                rankScores[i].text = kills + " <color=#9AA3AE>/ " + deaths + "</color>";
            }
        }

        // Clip a name to `width`, leaning on the hidden measure text.
        private string Fit(string name, float width)
        {
            // The measure text is switched on only for the duration of the call, so it is never
            // visible.
            measure.gameObject.SetActive(true);
            string fit = RanKillFeedArt.Fit(measure, name, width);
            measure.gameObject.SetActive(false);
            return fit;
        }

        // A player name coloured by its faction, flagging our own account.
        // Names are escaped first: a broadcast with a stray "<" would
        // otherwise swallow the rest of the line as a bogus color tag.
        private static string Name(string name, int school, bool mine, bool dim = false)
        {
            string text = (name ?? "?").Replace("<", "‹").Replace(">", "›");
            // Our own name is gold and bold regardless of school.
            if (mine) return "<color=#FFD86B><b>" + text + "</b></color>";
            // Only schools 0 to 2 get a faction colour; any other value falls back to near-white.
            Color c = school >= 0 && school <= 2
                ? RanCtfWarClient.SchoolColorOf(school)
                : new Color(0.92f, 0.93f, 0.95f);
            // Victims are pulled 35% toward grey.
            if (dim) c = Color.Lerp(c, new Color(0.6f, 0.62f, 0.66f), 0.35f);
            return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + text + "</color>";
        }

        private Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size,
            int fontSize, Color ink, TextAnchor align, bool bold)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // pos.y counts downward from the top anchor, hence the negation.
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;

            var t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = ink;
            // Text never wraps; names are clipped beforehand by Fit.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;

            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }

        private static readonly Color HeaderInk = new Color(1f, 0.92f, 0.68f);
        private static readonly Color SubInk = new Color(0.8f, 0.84f, 0.9f);
        private static readonly Color DimInk = new Color(0.62f, 0.66f, 0.72f);
    }
}
