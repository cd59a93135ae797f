/*
 * Shows a ranking window with three areas: a left column of board tabs, a centre 3D podium for the
 * top three, and a right-hand table with optional filter chips. Opening the window restores the
 * saved tab, makes sure a podium renderer exists, redraws the tabs and fetches the board as JSON
 * over HTTP. Boards are cached per full request URL for 60 seconds. ShowBoard rebuilds the tabs,
 * filters, rows and podium labels, then asks the game server for the top three characters' looks
 * with a binary message. The static Handle method parses the reply into a shared look cache and
 * re-applies the figures if the window exists. A serial counter drops responses from fetches that
 * a newer tab or filter click has replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Runs as one static instance, created on the first ToggleFromMenu call and cleared in
    /// OnDestroy; the look cache stays static so Handle can fill it even when no window exists.
    /// </summary>
    public sealed class RanRankingWindow : RanAtlasWindow
    {
        // ------------------------------------------------------------ singleton
        private static RanRankingWindow instance;

        private const string ApiUrl = "https://ranking.game-server.example/api/ranking";
        private const string PrefTab = "rank_tab_by";
        /// <summary>
        /// Shared freshness limit for both caches, compared against Time.unscaledTime so a paused
        /// game does not freeze expiry.
        /// </summary>
        private const float CacheSeconds = 60f;

        private const uint MsgLooksRequest = 0x265Au;
        private const uint MsgLooksReply = 0x265Bu;
        /// <summary>
        /// Handle acknowledges this message type and does nothing else with it.
        /// </summary>
        private const uint MsgIgnored = 0x2603u;

        /// <summary>
        /// Keyed by the complete request URL, so each combination of board, world group, language
        /// and filters gets its own entry; old entries are overwritten on refetch and skipped by
        /// the age check rather than removed.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> boardCache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Keyed by character name, with one entry per name reported by the server, including names
        /// the server did not find.
        /// </summary>
        private static readonly Dictionary<string, LookEntry> lookCache = new Dictionary<string, LookEntry>();

        /// <summary>
        /// DefaultBy and DefaultLabel are parallel arrays used only when the board supplies no
        /// tabs; RedrawTabs indexes DefaultLabel by the DefaultBy position, so both must keep the
        /// same length.
        /// </summary>
        private static readonly string[] DefaultBy = { "level", "tyranny", "clubwar", "guild", "rich", "class", "boss", "warmvp", "school", "crosswar", "kill" };
        private static readonly string[] DefaultLabel = { "เลเวล", "Tyranny", "กิลด์วอร์", "กิลด์", "ความรวย", "อาชีพ", "จอมล่าบอส", "MVP สงคราม", "โรงเรียน", "ไฟฟ้าข้ามเซิร์ฟ", "อันดับฆ่า" };

        private static readonly Color PanelBack = new Color(0.07f, 0.07f, 0.1f, 1f);
        private static readonly Color CardBack = new Color(0.05f, 0.055f, 0.075f, 1f);
        private static readonly Color RowBack = new Color(0.11f, 0.115f, 0.15f, 1f);
        private static readonly Color RowAlt = new Color(0.13f, 0.135f, 0.17f, 1f);
        private static readonly Color RowMine = new Color(0.18f, 0.32f, 0.22f, 1f);
        private static readonly Color TabOn = new Color(0.42f, 0.33f, 0.8f, 1f);
        private static readonly Color TabOff = new Color(0.15f, 0.15f, 0.2f, 1f);
        private static readonly Color ChipOn = new Color(0.3f, 0.42f, 0.62f, 1f);
        private static readonly Color ChipOff = new Color(0.17f, 0.18f, 0.23f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.98f);
        private static readonly Color TextDim = new Color(0.66f, 0.68f, 0.74f);
        /// <summary>
        /// Indexed by rank minus one for podium badges, name lines and the first table column;
        /// Medal[0] also colours the active tab label.
        /// </summary>
        private static readonly Color[] Medal =
        {
            new Color(1f, 0.84f, 0.32f),
            new Color(0.82f, 0.87f, 0.95f),
            new Color(0.9f, 0.58f, 0.34f)
        };

        /// <summary>
        /// Built once by BackdropTexture and GlowTexture and shared by every window instance.
        /// </summary>
        private static Texture2D backdrop;
        private static Texture2D glowTex;

        private BoardJ board;
        /// <summary>
        /// Incremented on every Fetch, including cache hits, so any coroutine still holding an
        /// older serial discards its result.
        /// </summary>
        private int fetchSerial;
        private string shownBy = "level";
        /// <summary>
        /// Filter choices keyed as "by|param" to value, so selections on one board do not leak into
        /// the URLs of others.
        /// </summary>
        private readonly Dictionary<string, string> chosen = new Dictionary<string, string>();
        /// <summary>
        /// Character names for podium slots by rank minus one, or null for an empty slot;
        /// RequestLooks and ApplyPodiumLooks both read it.
        /// </summary>
        private string[] podiumNames = new string[3];

        private RectTransform tabContent;
        private readonly List<Image> tabFaces = new List<Image>();
        private readonly List<Text> tabLabels = new List<Text>();
        /// <summary>
        /// Holds the board key of each visible tab button in order; click handlers look up their
        /// index here at click time.
        /// </summary>
        private readonly List<string> tabBys = new List<string>();

        private RectTransform podArea;
        private RawImage podImage;
        private RanRankPodium3D podium;
        private Text podTitle;
        private Text podNote;
        private Text statusText;
        private readonly RectTransform[] podLabel = new RectTransform[3];
        private readonly Text[] podName = new Text[3];
        private readonly Text[] podLine = new Text[3];
        private readonly Text[] podBadge = new Text[3];
        /// <summary>
        /// The last array handed to the podium; HadFigures checks it to decide whether an all-empty
        /// update is still needed.
        /// </summary>
        private RanRankPodium3D.Figure[] shownFigures;

        private RectTransform filterRow;
        private RectTransform headRow;
        private RectTransform listViewport;
        private RectTransform listContent;
        private float tableTop;
        /// <summary>
        /// Table rows created by the last DrawTable; the next call destroys them before building
        /// new ones.
        /// </summary>
        private readonly List<GameObject> rowPool = new List<GameObject>();

        /// <summary>
        /// Starts ten seconds in the past so the first looks request is not delayed by the 2.05
        /// second throttle.
        /// </summary>
        private float lastLooksReqAt = -10f;

        protected override string Title => Tr.T("อันดับ");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.86f;
        protected override float MaxScreenFraction => 0.94f;

        public static void ToggleFromMenu()
        {
            // The canvas must exist before the window can be created; without one the menu action
            // does nothing.
            Transform canvas = FindCanvas();
            if (canvas == null)
                return;
            if (instance == null)
                instance = Create<RanRankingWindow>(canvas);
            // Create can yield null, so the toggle is skipped rather than dereferencing a missing
            // window.
            if (instance == null)
                return;
            instance.Toggle();
            // Setup and fetching run only on the open transition; the close path goes through
            // Hide.
            if (instance.IsOpen)
                instance.OnOpened();
        }

        private static Transform FindCanvas()
        {
            // After creation, the window's current parent is reused instead of searching the scene
            // again.
            if (instance != null)
                return instance.transform.parent;

            Canvas best = null;
            // Picks the root canvas with the highest sortingOrder so the window draws above other
            // UI; on a tie the first one found is kept.
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (canvas == null || !canvas.isRootCanvas)
                    continue;
                if (best == null || canvas.sortingOrder > best.sortingOrder)
                    best = canvas;
            }
            return best != null ? best.transform : null;
        }

        private void OnDestroy()
        {
            // Clears the static reference only if it points at this object, so a newer instance is
            // not lost.
            if (instance == this)
                instance = null;
        }

        public override void Hide()
        {
            base.Hide();
            // The podium renderer is destroyed on hide and its texture unhooked; EnsurePodium
            // builds a fresh one on the next open.
            if (podium != null)
            {
                Destroy(podium);
                podium = null;
            }
            if (podImage != null)
                podImage.texture = null;
        }

        private void OnOpened()
        {
            string saved = PlayerPrefs.GetString(PrefTab, "level");
            // The saved key is accepted if it is a default tab or one of the tabs from the last
            // server board; anything else falls back to "level".
            shownBy = Array.IndexOf(DefaultBy, saved) >= 0 || tabBys.Contains(saved) ? saved : "level";
            EnsurePodium();
            RedrawTabs();
            Fetch();
        }

        private void EnsurePodium()
        {
            // podImage exists only after BuildContent, and an existing podium is reused.
            if (podium != null || podImage == null)
                return;
            podImage.color = Color.white;
            podium = RanRankPodium3D.Create(podImage);
            // The Framed callback lets the podium move the name labels whenever it reframes its
            // figures.
            if (podium != null)
                podium.Framed = PlacePodLabels;
            // A new renderer shows no figures yet, so the record of shown figures is reset.
            shownFigures = null;
        }

        // ------------------------------------------------------------ network
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType == MsgIgnored)
                return true;
            if (msgType != MsgLooksReply)
                return false;
            // An empty reply is still consumed, but it changes nothing.
            if (p == null || p.Length < 1)
                return true;

            int at = 0;
            // For example, the bytes 01, 02 00, 'a' 'b', 00 give one entry, "ab", marked not
            // found.
            int count = p[at++];
            for (int i = 0; i < count; i++)
            {
                string name;
                // On truncated data the loop stops and keeps the entries already stored.
                if (!RdS(p, ref at, out name) || at + 1 > p.Length)
                    break;
                bool found = p[at++] != 0;
                byte[] payload = null;
                if (found)
                {
                    if (at + 2 > p.Length)
                        break;
                    int len = BitConverter.ToUInt16(p, at);
                    at += 2;
                    if (at + len > p.Length)
                        break;
                    payload = new byte[len];
                    Buffer.BlockCopy(p, at, payload, 0, len);
                    at += len;
                }
                // Not-found names are cached too, so RequestLooks does not ask for them again
                // within CacheSeconds.
                lookCache[name] = new LookEntry { Found = found && payload != null, Payload = payload, At = Time.unscaledTime };
            }
            // The cache is filled even if no window exists; an open window redraws its figures
            // right away.
            instance?.ApplyPodiumLooks();
            return true;
        }

        /// <summary>
        /// Reads a u16 length-prefixed UTF-8 string. A zero length yields an empty string, and a
        /// length running past the buffer returns false.
        /// </summary>
        private static bool RdS(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (at + 2 > p.Length)
                return false;
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            if (at + len > p.Length)
                return false;
            if (len > 0)
            {
                v = Encoding.UTF8.GetString(p, at, len);
                at += len;
            }
            return true;
        }

        // ------------------------------------------------------------ fetching
        private string UrlFor(string by)
        {
            // The URL carries the board key, world group and a language code from Tr.IsThai, then
            // any filter choices saved for this board.
            StringBuilder sb = new StringBuilder(ApiUrl);
            sb.Append("?by=").Append(UnityWebRequest.EscapeURL(by));
            sb.Append("&srv=").Append(GameSession.WorldGroup);
            sb.Append("&lang=").Append(Tr.IsThai ? "th" : "en");
            foreach (KeyValuePair<string, string> kv in chosen)
            {
                // Only choices stored under this board's prefix are used; for example,
                // chosen["guild|season"] = "3" with by "guild" appends "&season=3".
                if (!kv.Key.StartsWith(by + "|", StringComparison.Ordinal))
                    continue;
                string param = kv.Key.Substring(by.Length + 1);
                sb.Append('&').Append(UnityWebRequest.EscapeURL(param)).Append('=').Append(UnityWebRequest.EscapeURL(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        private void Fetch()
        {
            string url = UrlFor(shownBy);
            CacheEntry cached;
            // A fresh cache hit still bumps fetchSerial, so a slower request for another tab
            // cannot overwrite this board when it arrives.
            if (boardCache.TryGetValue(url, out cached) && cached != null && Time.unscaledTime - cached.At < CacheSeconds)
            {
                fetchSerial++;
                ShowBoard(cached.Board);
                return;
            }
            SetStatus(Tr.T("กำลังโหลดอันดับ..."));
            // This serial is what the coroutine checks after its request completes.
            int serial = ++fetchSerial;
            StartCoroutine(FetchRoutine(url, serial));
        }

        private IEnumerator FetchRoutine(string url, int serial)
        {
            BoardJ got = null;
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                // Timeout in seconds; a timed-out request lands in the failure branch.
                req.timeout = 15;
                yield return req.SendWebRequest();
                // Checked before the result is read, so a superseded request is dropped even if it
                // succeeded.
                if (serial != fetchSerial)
                    yield break;

                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        got = JsonUtility.FromJson<BoardJ>(req.downloadHandler.text);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[ranking] bad json: " + e.Message);
                    }
                }
                else
                {
                    Debug.LogWarning("[ranking] " + url + " -> " + req.error);
                }
            }

            // On failure the previous board stays shown and the status line asks the player to tap
            // a tab to retry.
            if (got == null)
            {
                SetStatus(Tr.T("โหลดอันดับไม่ได้ แตะแท็บเพื่อลองใหม่"));
                yield break;
            }
            // Only successfully parsed boards are cached, so failures are retried on the next
            // Fetch.
            boardCache[url] = new CacheEntry { Board = got, At = Time.unscaledTime };
            ShowBoard(got);
        }

        private void SetStatus(string s)
        {
            if (statusText == null)
                return;
            statusText.text = s ?? string.Empty;
            // A null or empty message hides the status text entirely.
            statusText.gameObject.SetActive(!string.IsNullOrEmpty(s));
        }

        // ------------------------------------------------------------ layout
        protected override void BuildContent()
        {
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            BuildTabs();
            BuildPodiumPanel();
            BuildTable();
            // Draws the default tabs before any board has arrived.
            RedrawTabs();
        }

        private void BuildTabs()
        {
            RectTransform tabs = Place(Body, "Tabs", new Vector4(4f, 4f, Design.TabW, 398f));
            tabs.gameObject.AddComponent<Image>().color = CardBack;
            tabs.gameObject.AddComponent<RectMask2D>();
            // The tab column scrolls vertically inside its mask.
            tabContent = MakeScrollContent(tabs, 6f, 4);

            RectTransform titles = Place(Body, "MyTitles", new Vector4(4f, 408f, Design.TabW, 58f));
            Image face = titles.gameObject.AddComponent<Image>();
            face.color = new Color(0.62f, 0.44f, 0.12f, 1f);
            Text label = FillTextIn(titles, "L", TextAnchor.MiddleCenter, Color.white, 19f);
            label.text = Tr.T("ฉายาของฉัน");
            label.fontStyle = FontStyle.Bold;
            label.resizeTextForBestFit = true;
            // Best-fit text shrinks to at least 10 (13 scaled) and never grows past the configured
            // font size.
            label.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            label.resizeTextMaxSize = label.fontSize;
            RanHudButton button = titles.gameObject.AddComponent<RanHudButton>();
            button.Id = "rank_my_titles";
            button.Init(face, null, label);
            // This button opens the title window instead of a ranking board.
            button.Released += RanRankTitleWindow.OpenFromMenu;
        }

        private void RedrawTabs()
        {
            if (tabContent == null)
                return;

            List<string> bys = new List<string>();
            List<string> labels = new List<string>();
            // Tabs from the server replace the defaults. Entries with no key are skipped, and a
            // missing label falls back to the key.
            if (board != null && board.tabs != null && board.tabs.Length != 0)
            {
                foreach (TabJ tab in board.tabs)
                {
                    if (tab == null || string.IsNullOrEmpty(tab.by))
                        continue;
                    bys.Add(tab.by);
                    labels.Add(tab.label ?? tab.by);
                }
            }
            else
            {
                for (int i = 0; i < DefaultBy.Length; i++)
                {
                    bys.Add(DefaultBy[i]);
                    labels.Add(Tr.T(DefaultLabel[i]));
                }
            }

            // Buttons are only ever added; for example, after 11 default tabs a board with 8 tabs
            // hides the last 3.
            while (tabFaces.Count < bys.Count)
                BuildTabButton(tabFaces.Count);

            // Rebuilt in the same order as the visible buttons, so a button's index maps to its
            // board key.
            tabBys.Clear();
            for (int i = 0; i < tabFaces.Count; i++)
            {
                bool used = i < bys.Count;
                tabFaces[i].gameObject.SetActive(used);
                if (!used)
                    continue;
                tabBys.Add(bys[i]);
                tabLabels[i].text = labels[i];
                bool on = bys[i] == shownBy;
                tabFaces[i].color = on ? TabOn : TabOff;
                tabLabels[i].color = on ? Medal[0] : TextOn;
            }
        }

        private void BuildTabButton(int index)
        {
            GameObject go = new GameObject("Tab" + index, typeof(RectTransform));
            go.transform.SetParent(tabContent, false);
            go.AddComponent<LayoutElement>().preferredHeight = Design.TabH * Scale;
            Image face = go.AddComponent<Image>();
            face.color = TabOff;
            Text label = FillTextIn((RectTransform)go.transform, "L", TextAnchor.MiddleCenter, TextOn, 17f);
            label.fontStyle = FontStyle.Bold;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
            label.resizeTextMaxSize = label.fontSize;
            RanHudButton button = go.AddComponent<RanHudButton>();
            button.Id = "rank_tab_v" + index;
            button.Init(face, null, label);
            // The handler captures the index, not the key, and reads tabBys on each click, so
            // relabelled tabs need no new listener; the guard ignores clicks on hidden buttons.
            button.Released += () =>
            {
                if (index >= tabBys.Count)
                    return;
                shownBy = tabBys[index];
                // Saves the choice so OnOpened can restore it next time.
                PlayerPrefs.SetString(PrefTab, shownBy);
                RedrawTabs();
                Fetch();
            };
            tabFaces.Add(face);
            tabLabels.Add(label);
        }

        private void BuildPodiumPanel()
        {
            // Layers are drawn in creation order: gradient backdrop, glow, the 3D render target,
            // title and note, the rank labels, and finally the status text on top.
            podArea = Place(Body, "Podium", new Vector4(Design.PodX, 4f, Design.PodW, 462f));
            RawImage back = podArea.gameObject.AddComponent<RawImage>();
            back.texture = BackdropTexture();
            back.raycastTarget = false;

            RawImage glow = Place(podArea, "Glow", new Vector4(72f, 30f, 256f, 256f)).gameObject.AddComponent<RawImage>();
            glow.texture = GlowTexture();
            glow.color = new Color(0.75f, 0.62f, 1f, 0.55f);
            glow.raycastTarget = false;

            RectTransform stage = Place(podArea, "Stage", new Vector4(0f, 0f, Design.PodW, 462f));
            podImage = stage.gameObject.AddComponent<RawImage>();
            podImage.raycastTarget = false;

            podTitle = TextAt(podArea, "Title", new Vector4(10f, 6f, 380f, 30f), string.Empty, TextAnchor.MiddleCenter, Medal[0]);
            podTitle.fontSize = Mathf.RoundToInt(21f * Scale);
            podTitle.fontStyle = FontStyle.Bold;

            podNote = TextAt(podArea, "Note", new Vector4(10f, 34f, 380f, 22f), string.Empty, TextAnchor.MiddleCenter, TextDim);
            podNote.fontSize = Mathf.RoundToInt(14f * Scale);
            WrapInside(podNote, 1);

            for (int i = 0; i < 3; i++)
            {
                RectTransform label = Place(podArea, "Label" + (i + 1), new Vector4(0f, 0f, 120f, 74f));
                // With a top-centre pivot, the position set by PlacePodLabels marks the top middle
                // of the label under the figure.
                label.pivot = new Vector2(0.5f, 1f);
                podLabel[i] = label;

                RectTransform badge = Place(label, "Badge", new Vector4(45f, 0f, 30f, 30f));
                Image disc = badge.gameObject.AddComponent<Image>();
                disc.sprite = RanHudSkin.CircleMask;
                disc.color = Medal[i];
                disc.raycastTarget = false;
                podBadge[i] = FillTextIn(badge, "N", TextAnchor.MiddleCenter, new Color(0.12f, 0.1f, 0.16f), 18f);
                podBadge[i].text = (i + 1).ToString();
                podBadge[i].fontStyle = FontStyle.Bold;

                podName[i] = TextAt(label, "Name", new Vector4(0f, 31f, 120f, 24f), string.Empty, TextAnchor.MiddleCenter, Color.white);
                podName[i].fontSize = Mathf.RoundToInt(17f * Scale);
                podName[i].fontStyle = FontStyle.Bold;
                WrapInside(podName[i], 1);
                AddShadow(podName[i]);

                podLine[i] = TextAt(label, "Line", new Vector4(0f, 54f, 120f, 20f), string.Empty, TextAnchor.MiddleCenter, Medal[i]);
                podLine[i].fontSize = Mathf.RoundToInt(14f * Scale);
                WrapInside(podLine[i], 1);
                AddShadow(podLine[i]);

                // Labels stay hidden until a board includes that rank.
                label.gameObject.SetActive(false);
            }

            statusText = TextAt(podArea, "Status", new Vector4(10f, 207.9f, 380f, 40f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            statusText.fontSize = Mathf.RoundToInt(16f * Scale);
            WrapInside(statusText, 2);
        }

        private void BuildTable()
        {
            float x = Design.TableX;
            // The table fills the area right of TableX with a 4 unit margin: 1000 - 566 - 4 = 430.
            float width = Design.Width - Design.TableX - 4f;

            filterRow = Place(Body, "Filters", new Vector4(x, 4f, width, Design.FilterH));
            filterRow.gameObject.AddComponent<RectMask2D>();
            // The row lays chips out side by side; each chip's width comes from the LayoutElement
            // added in DrawFilters.
            HorizontalLayoutGroup row = filterRow.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = Design.TabGap * Scale;
            row.childControlWidth = true;
            row.childForceExpandWidth = false;
            row.childControlHeight = true;
            row.childForceExpandHeight = true;

            headRow = Place(Body, "Head", new Vector4(x, 48f, width, Design.HeadH));
            Image head = headRow.gameObject.AddComponent<Image>();
            head.color = new Color(0.2f, 0.17f, 0.36f, 1f);
            head.raycastTarget = false;

            // Equals the head row's Y of 48 plus HeadH 34 plus 2; DrawFilters recomputes this
            // position for each board.
            tableTop = 84f;
            listViewport = Place(Body, "List", new Vector4(x, tableTop, width, Design.Height - tableTop - 4f));
            listViewport.gameObject.AddComponent<Image>().color = CardBack;
            listViewport.gameObject.AddComponent<RectMask2D>();
            listContent = MakeScrollContent(listViewport, 2f, 2);
        }

        /// <summary>
        /// Builds a top-anchored content object whose height grows with its children through
        /// ContentSizeFitter, inside a vertical-only ScrollRect on the viewport. Spacing is scaled
        /// but padding is not.
        /// </summary>
        private RectTransform MakeScrollContent(RectTransform viewport, float spacing, int pad)
        {
            GameObject go = new GameObject("Content", typeof(RectTransform));
            go.transform.SetParent(viewport, false);
            RectTransform content = go.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing * Scale;
            layout.padding = new RectOffset(pad, pad, pad, pad);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;
            return content;
        }

        // ------------------------------------------------------------ board
        private void ShowBoard(BoardJ b)
        {
            // Stored even when null, so RedrawTabs falls back to the default tabs until a board is
            // shown.
            board = b;
            if (b == null)
                return;
            // The board's own key takes precedence, so the highlighted tab matches the board the
            // server actually returned.
            if (!string.IsNullOrEmpty(b.by) && b.by != shownBy)
                shownBy = b.by;

            RedrawTabs();
            SetStatus(null);
            podTitle.text = b.title ?? string.Empty;
            podNote.text = b.note ?? string.Empty;
            DrawFilters(b);
            DrawTable(b);

            // Cleared first so a rank missing from this board does not keep the previous name.
            for (int i = 0; i < 3; i++)
                podiumNames[i] = null;

            if (b.podium != null)
            {
                foreach (PodJ pod in b.podium)
                {
                    // Ranks outside 1 to 3 are ignored; if a rank appears twice, the later entry
                    // wins.
                    if (pod == null || pod.rank < 1 || pod.rank > 3)
                        continue;
                    int slot = pod.rank - 1;
                    podiumNames[slot] = string.IsNullOrEmpty(pod.cha) ? null : pod.cha;
                    // The label prefers line1 and falls back to the character name.
                    podName[slot].text = pod.line1 ?? pod.cha ?? string.Empty;
                    podLine[slot].text = pod.line2 ?? string.Empty;
                }
            }

            for (int i = 0; i < 3; i++)
            {
                int rank = i + 1;
                // A label is shown when its rank is present, even if that entry has no character
                // name and so gets no figure.
                bool has = b.podium != null && Array.Exists(b.podium, q => q != null && q.rank == rank);
                podLabel[i].gameObject.SetActive(has);
                if (!has)
                {
                    podName[i].text = string.Empty;
                    podLine[i].text = string.Empty;
                }
            }

            // Runs after the status was cleared above, so an empty podium still shows a message.
            if (b.podium == null || b.podium.Length == 0)
                SetStatus(Tr.T("ยังไม่มีอันดับ"));

            // The podium must exist before looks are applied. RequestLooks may be delayed, so
            // cached looks are applied at once and labels repositioned for the current frame.
            EnsurePodium();
            RequestLooks();
            ApplyPodiumLooks();
            PlacePodLabels();
        }

        private void DrawFilters(BoardJ b)
        {
            // Destroy is deferred to the end of the frame, so the old chips count as children
            // until then.
            foreach (Transform child in filterRow)
                Destroy(child.gameObject);

            bool any = b.filters != null && b.filters.Length != 0;
            filterRow.gameObject.SetActive(any);

            // Without filters the head row moves up into the filter space: the list starts at 4 +
            // 34 + 2 = 40 with height 470 - 40 - 4 = 426, instead of 84 and 382.
            float headY = any ? 48f : 4f;
            headRow.anchoredPosition = new Vector2(headRow.anchoredPosition.x, -headY * Scale);
            float listY = headY + Design.HeadH + 2f;
            listViewport.anchoredPosition = new Vector2(listViewport.anchoredPosition.x, -listY * Scale);
            listViewport.sizeDelta = new Vector2(listViewport.sizeDelta.x, (Design.Height - listY - 4f) * Scale);
            if (!any)
                return;

            foreach (FilterJ filter in b.filters)
            {
                if (filter == null)
                    continue;

                GameObject chip = new GameObject("F", typeof(RectTransform));
                chip.transform.SetParent(filterRow, false);
                Image face = chip.AddComponent<Image>();
                if (RanHudSkin.Plate != null)
                {
                    face.sprite = RanHudSkin.Plate;
                    face.type = Image.Type.Sliced;
                }
                face.color = filter.on ? ChipOn : ChipOff;

                Text label = FillTextIn((RectTransform)chip.transform, "L", TextAnchor.MiddleCenter, TextOn, 15f);
                label.text = filter.label ?? filter.value;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Width is the label's preferred width plus 22 units of padding, but at least 64
                // units, both scaled.
                chip.AddComponent<LayoutElement>().preferredWidth = Mathf.Max(64f * Scale, label.preferredWidth + 22f * Scale);

                RanHudButton button = chip.AddComponent<RanHudButton>();
                button.Id = "rank_filter";
                button.Init(face, null, label);
                // Captured at build time so a click is stored under the board this chip belongs
                // to, even if the tab changes before it fires.
                string by = shownBy;
                string param = filter.param;
                string value = filter.value;
                button.Released += () =>
                {
                    // A new value replaces the previous one for that parameter; the new URL is a
                    // different cache key, so Fetch requests it unless it is fresh.
                    chosen[by + "|" + param] = value;
                    Fetch();
                };
            }
        }

        private void DrawTable(BoardJ b)
        {
            float width = Design.Width - Design.TableX - 4f;
            // With no columns the header and rows get no cells, and totalWeight stays 0 until the
            // guard below sets it.
            ColumnJ[] columns = b.columns ?? new ColumnJ[0];

            float totalWeight = 0f;
            // A null column or a non-positive weight counts as 1. For example, weights 2, 1, 1
            // over usable 418 give widths 209, 104.5 and 104.5.
            foreach (ColumnJ col in columns)
                totalWeight += col != null && col.w > 0f ? col.w : 1f;
            if (totalWeight <= 0f)
                totalWeight = 1f;

            foreach (Transform child in headRow)
                Destroy(child.gameObject);

            float x = 6f;
            float usable = width - 12f;
            foreach (ColumnJ col in columns)
            {
                float w = usable * ((col != null && col.w > 0f ? col.w : 1f) / totalWeight);
                // Each cell is 4 units narrower than its slot to leave a gap between columns.
                Text head = TextAt(headRow, "H", new Vector4(x, 0f, w - 4f, Design.HeadH), (col != null ? col.label : null) ?? "", AlignOf(col), TextDim);
                head.fontSize = Mathf.RoundToInt(14f * Scale);
                head.fontStyle = FontStyle.Bold;
                WrapInside(head, 1);
                x += w;
            }

            foreach (GameObject old in rowPool)
            {
                if (old != null)
                    Destroy(old);
            }
            rowPool.Clear();

            RowJ[] rows = b.rows ?? new RowJ[0];
            string me = GameSession.Name ?? string.Empty;
            // At most 100 rows are built. r counts null rows too, so striping and medal colours
            // follow the array position.
            for (int r = 0; r < rows.Length && r < 100; r++)
            {
                RowJ row = rows[r];
                if (row == null)
                    continue;

                GameObject go = new GameObject("R" + r, typeof(RectTransform));
                go.transform.SetParent(listContent, false);
                go.AddComponent<LayoutElement>().preferredHeight = Design.RowH * Scale;
                Image back = go.AddComponent<Image>();
                // The player's own row is highlighted by an exact match with the session name;
                // rows without a character never match.
                bool mine = !string.IsNullOrEmpty(row.cha) && row.cha == me;
                back.color = mine ? RowMine : r % 2 == 0 ? RowBack : RowAlt;
                back.raycastTarget = false;
                rowPool.Add(go);

                x = 6f;
                string[] cells = row.cells ?? new string[0];
                for (int c = 0; c < columns.Length; c++)
                {
                    ColumnJ col = columns[c];
                    float w = usable * ((col != null && col.w > 0f ? col.w : 1f) / totalWeight);
                    string cell = c < cells.Length ? cells[c] : string.Empty;
                    // The first column uses medal colours for the first three rows and dimmed text
                    // after that; other columns use normal text.
                    Color color = c == 0 && r < 3 ? Medal[r] : c == 0 ? TextDim : TextOn;
                    Text text = TextAt((RectTransform)go.transform, "C", new Vector4(x, 0f, w - 4f, Design.RowH), cell ?? "", AlignOf(col), color);
                    text.fontSize = Mathf.RoundToInt(16f * Scale);
                    if (c == 0 || r < 3)
                        text.fontStyle = FontStyle.Bold;
                    WrapInside(text, 1);
                    x += w;
                }
            }
            // Scrolls back to the top for each new board.
            listContent.anchoredPosition = Vector2.zero;
        }

        private static TextAnchor AlignOf(ColumnJ c)
        {
            // "r" and "c" select right and centre; anything else, including null, aligns left.
            switch ((c != null ? c.align : null) ?? "l")
            {
                case "r": return TextAnchor.MiddleRight;
                case "c": return TextAnchor.MiddleCenter;
                default: return TextAnchor.MiddleLeft;
            }
        }

        // ------------------------------------------------------------ podium looks
        private void RequestLooks()
        {
            if (NetworkManager.Instance == null)
                return;

            List<string> wanted = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                string name = podiumNames[i];
                // Duplicate names are skipped, as are names with a cache entry younger than
                // CacheSeconds, whether found or not.
                if (string.IsNullOrEmpty(name) || wanted.Contains(name))
                    continue;
                LookEntry entry;
                if (!lookCache.TryGetValue(name, out entry) || entry == null || !(Time.unscaledTime - entry.At < CacheSeconds))
                    wanted.Add(name);
            }
            if (wanted.Count == 0)
                return;

            // Allows one request per 2.05 seconds. For example, if the last request was at t = 10
            // and now is 11, it is rescheduled 1.05 seconds later, replacing any pending retry.
            float wait = 2.05f - (Time.unscaledTime - lastLooksReqAt);
            if (wait > 0f)
            {
                CancelInvoke(nameof(RequestLooksLater));
                Invoke(nameof(RequestLooksLater), wait);
                return;
            }
            lastLooksReqAt = Time.unscaledTime;

            // The body is a count byte, then for each name a little-endian u16 length and at most
            // 48 bytes of UTF-8.
            List<byte> body = new List<byte> { (byte)wanted.Count };
            foreach (string name in wanted)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(name);
                int len = Mathf.Min(bytes.Length, 48);
                body.Add((byte)(len & 0xFF));
                body.Add((byte)(len >> 8));
                for (int i = 0; i < len; i++)
                    body.Add(bytes[i]);
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgLooksRequest, body.ToArray()));
        }

        private void RequestLooksLater()
        {
            // A delayed request is dropped if the window closed in the meantime.
            if (IsOpen)
                RequestLooks();
        }

        private void ApplyPodiumLooks()
        {
            if (podium == null)
                return;

            RanRankPodium3D.Figure[] figures = new RanRankPodium3D.Figure[3];
            bool any = false;
            for (int i = 0; i < 3; i++)
            {
                string name = podiumNames[i];
                LookEntry entry;
                WorldNet.SpawnLook look;
                // A figure is built only for a named slot whose cached look was found and parses.
                if (!string.IsNullOrEmpty(name) && lookCache.TryGetValue(name, out entry) && entry != null && entry.Found
                    && WorldNet.ParseSpawnLook(entry.Payload, out look))
                {
                    figures[i] = new RanRankPodium3D.Figure
                    {
                        Look = look,
                        Key = name + "#" + entry.Payload.Length + "#" + entry.At
                    };
                    any = true;
                }
            }

            // If nothing can be shown now and nothing was shown before, the podium is left alone.
            // Otherwise the array is passed even when all slots are null, replacing the figures
            // shown before.
            if (!any && !HadFigures())
            {
                PlacePodLabels();
                return;
            }
            shownFigures = figures;
            podium.SetFigures(figures, false);
        }

        private bool HadFigures()
        {
            if (shownFigures == null)
                return false;
            foreach (RanRankPodium3D.Figure figure in shownFigures)
            {
                if (figure != null)
                    return true;
            }
            return false;
        }

        private void PlacePodLabels()
        {
            if (podium == null || podArea == null)
                return;

            // Podium viewport coordinates are scaled by the render image size; for example, (0.5,
            // 0.6) on a 400 by 462 image gives x = 200 and y = -184.8 + 4 scaled.
            Vector2 size = podImage.rectTransform.rect.size;
            for (int i = 0; i < 3; i++)
            {
                if (podLabel[i] == null)
                    continue;
                Vector2 vp = podium.ViewportOf(i, false);
                float x = vp.x * size.x;
                float y = -(1f - vp.y) * size.y + 4f * Scale;
                podLabel[i].anchoredPosition = new Vector2(x, y);
                // The first-place label is drawn 8% larger.
                podLabel[i].localScale = Vector3.one * (i == 0 ? 1.08f : 1f);
            }
        }

        // ------------------------------------------------------------ helpers
        private Text FillTextIn(RectTransform parent, string name, TextAnchor align, Color color, float size)
        {
            // The holder stretches over the parent with 4 units of inset on each side, and the
            // text fills the holder, so long labels keep off the edges.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(4f, 0f);
            rt.offsetMax = new Vector2(-4f, 0f);

            Text text = TextAt(rt, "T", new Vector4(0f, 0f, 1f, 1f), string.Empty, align, color);
            RectTransform trt = (RectTransform)text.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.pivot = new Vector2(0.5f, 0.5f);
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            // Sizes are in design units and are multiplied by the window Scale.
            text.fontSize = Mathf.RoundToInt(size * Scale);
            text.raycastTarget = false;
            return text;
        }

        private static void AddShadow(Text t)
        {
            if (t == null)
                return;
            // An Outline offset down-right acts as a drop shadow for names over the 3D scene.
            Outline outline = t.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        private static Texture2D BackdropTexture()
        {
            if (backdrop != null)
                return backdrop;

            // A 1 by 128 texture with a vertical gradient: from the bottom colour to the mid
            // colour across the lower 45%, then to the top colour; for example, y = 57 gives t ≈
            // 0.449, almost exactly the mid colour.
            backdrop = new Texture2D(1, 128, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "RankBackdrop"
            };
            Color top = new Color(0.05f, 0.04f, 0.12f);
            Color mid = new Color(0.2f, 0.14f, 0.4f);
            Color bottom = new Color(0.06f, 0.05f, 0.11f);
            for (int y = 0; y < 128; y++)
            {
                float t = y / 127f;
                Color c = t < 0.45f ? Color.Lerp(bottom, mid, t / 0.45f) : Color.Lerp(mid, top, (t - 0.45f) / 0.55f);
                backdrop.SetPixel(0, y, c);
            }
            backdrop.Apply();
            return backdrop;
        }

        private static Texture2D GlowTexture()
        {
            if (glowTex != null)
                return glowTex;

            // A 64 by 64 white texture whose alpha is (1 - distance)² from the centre and 0 beyond
            // the radius; for example, at half the radius the alpha is 0.25.
            glowTex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "RankGlow"
            };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // The 0.5 offset samples pixel centres so the falloff is symmetric around the
                    // middle.
                    float dx = (x - 32f + 0.5f) / 32f;
                    float dy = (y - 32f + 0.5f) / 32f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    glowTex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }
            glowTex.Apply();
            return glowTex;
        }

        // ------------------------------------------------------------ JSON
        [Serializable]
        public sealed class TabJ
        {
            /// <summary>
            /// Field names must match the JSON keys, because JsonUtility maps public fields by
            /// name.
            /// </summary>
            public string by;
            public string label;
        }

        [Serializable]
        public sealed class FilterJ
        {
            /// <summary>
            /// param becomes a query key with value as its value through chosen and UrlFor; on
            /// selects the highlighted chip colour.
            /// </summary>
            public string param;
            public string value;
            public string label;
            public bool on;
        }

        [Serializable]
        public sealed class ColumnJ
        {
            public string label;
            /// <summary>
            /// w is a relative width weight, where values of 0 or less count as 1; align takes "l",
            /// "r" or "c".
            /// </summary>
            public float w;
            public string align;
        }

        [Serializable]
        public sealed class RowJ
        {
            /// <summary>
            /// Cells line up with columns by index, with missing cells left blank; cha is compared
            /// with the session name to highlight the player's own row.
            /// </summary>
            public string[] cells;
            public string cha;
        }

        [Serializable]
        public sealed class PodJ
        {
            /// <summary>
            /// Only ranks 1 to 3 are used; others are ignored by ShowBoard.
            /// </summary>
            public int rank;
            public string cha;
            public string line1;
            public string line2;
        }

        [Serializable]
        public sealed class BoardJ
        {
            /// <summary>
            /// When set, by replaces the selected tab in ShowBoard.
            /// </summary>
            public string by;
            public int srv;
            public string title;
            public string note;
            public TabJ[] tabs;
            public FilterJ[] filters;
            public ColumnJ[] columns;
            public RowJ[] rows;
            public PodJ[] podium;
        }

        private sealed class CacheEntry
        {
            public BoardJ Board;
            /// <summary>
            /// The Time.unscaledTime when the board was stored, used for the 60 second freshness
            /// check.
            /// </summary>
            public float At;
        }

        private sealed class LookEntry
        {
            /// <summary>
            /// True only when the server reported the name and its payload was read in full.
            /// </summary>
            public bool Found;
            public byte[] Payload;
            public float At;
        }

        private static class Design
        {
            /// <summary>
            /// Layout constants in design units; every placement is multiplied by Scale at build
            /// time.
            /// </summary>
            public const float Width = 1000f;
            public const float Height = 470f;
            public const float TabW = 150f;
            public const float TabH = 50f;
            public const float TabGap = 5f;
            public const float PodX = 158f;
            public const float PodW = 400f;
            public const float TableX = 566f;
            public const float FilterH = 40f;
            public const float HeadH = 34f;
            public const float RowH = 38f;
        }
    }
}
