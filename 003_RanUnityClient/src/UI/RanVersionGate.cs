/*
 * Decides from server configuration text whether this build may play, and shows the matching
 * full-screen prompt. Read must run first: it resets and refills the shared static state and
 * stores a bundle base setting in PlayerPrefs. Callers then check Blocked before ShowModal, a gate
 * that offers only download-and-quit or quit. PlayUpdateAvailable gates ShowPlayPrompt, which the
 * player can dismiss. Both prompts are built in code on their own overlay canvases through the
 * Panel, Text and Button helpers, with frames and buttons styled by RanUiSkin.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Client-version gate. The server advertises <c>Version:M.m.p</c> in
    /// <c>servers.ini</c>; when the installed build is older than that, <see cref="Blocked"/>
    /// is set, and a single full screen prompt explains what is happening in the player's
    /// own language and sends them to the download page.
    /// </summary>
    public static class RanVersionGate
    {
        /// <summary>The version embedded in this build.</summary>
        public static string Current { get { return Application.version; } }

        /// <summary>Version the server wants. Empty until <c>servers.ini</c> arrives.</summary>
        public static string Required { get; private set; } = "";

        /// <summary>Where to send the player for a newer build. Empty when unset.</summary>
        public static string DownloadUrl { get; private set; } = "";

        /// <summary>True once servers.ini has been read.</summary>
        public static bool Checked { get; private set; }

        /// <summary>True only when the build is provably older than the server's.</summary>
        public static bool Blocked { get; private set; }

        /// <summary>
        /// เวอร์ชันล่าสุดที่ประกาศไว้สำหรับช่องทาง Google Play (บรรทัด <c>VersionPlay=</c> ใน servers.ini)
        /// แยกจาก <see cref="Required"/>
        /// </summary>
        public static string PlayLatest { get; private set; } = "";

        /// <summary>ใช้ตัดสินว่าจะแสดง <see cref="ShowPlayPrompt"/> หรือไม่ ล้างเป็น false ทุกครั้งที่อ่าน servers.ini</summary>
        public static bool PlayUpdateAvailable { get; private set; }

        /// <summary>
        /// Every value is reset before parsing, so rereading text that lacks a line clears the old
        /// value. Checked becomes true even for empty text, and empty text leaves the build
        /// unblocked.
        /// </summary>
        public static void Read(string configText)
        {
            Required = "";
            DownloadUrl = "";
            Blocked = false;
            Checked = true;
            PlayLatest = "";
            PlayUpdateAvailable = false;
            if (string.IsNullOrWhiteSpace(configText)) return;

            const string versionKey = "Version:";
            const string urlKey = "Download:";
            // ที่อยู่ฐานของ bundle ฝั่ง PC: มีค่าก็เก็บไว้ ค่าว่างก็ลบทิ้ง
            const string basePcKey = "BundleBasePc:";
            // Splitting on both \r and \n turns each CRLF into an extra empty entry, which matches
            // no key. Keys match case-insensitively on trimmed lines, and a repeated key keeps its
            // last value.
            foreach (string raw in configText.Split('\r', '\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("VersionPlay=", System.StringComparison.OrdinalIgnoreCase))
                {
                    PlayLatest = line.Substring("VersionPlay=".Length).Trim();
                }
                else if (line.StartsWith(versionKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    Required = line.Substring(versionKey.Length).Trim();
                }
                else if (line.StartsWith(urlKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    DownloadUrl = line.Substring(urlKey.Length).Trim();
                }
                else if (line.StartsWith(basePcKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    string v = line.Substring(basePcKey.Length).Trim();
                    // This setting goes to PlayerPrefs, so it persists across launches; every
                    // other value lives only in static state.
                    if (v.Length > 0) PlayerPrefs.SetString("ep9.bundleBasePc", v);
                    else PlayerPrefs.DeleteKey("ep9.bundleBasePc");
                }
            }
            // The Play check does not depend on Required and runs even when no Version line is
            // present.
            PlayUpdateAvailable = PlayLatest.Length > 0 && Compare(Current, PlayLatest) < 0;
            if (Required.Length == 0) return;
            // Example: Current 0.7.5 against Required 0.7.27 compares 0 = 0, then 7 = 7, then 5 <
            // 27, giving -1 and Blocked true. Equal or newer builds pass.
            Blocked = Compare(Current, Required) < 0;
            Debug.Log("[Version] เวอร์ชันเครื่องนี้ " + Current + " / เซิร์ฟต้องการ " + Required
                + (Blocked ? " -> ต้องอัปเดตก่อน" : " -> ผ่าน"));
        }

        /// <summary>
        /// Dotted numeric compare. A lexicographic compare would call "0.7.5" newer than
        /// "0.7.27".
        /// </summary>
        public static int Compare(string a, string b)
        {
            // Reads only the leading digits of a part and stops at the first non-digit, so
            // "3-beta" is 3, while "rc1" or an empty part is 0.
            int Num(string s)
            {
                int n = 0;
                for (int i = 0; i < s.Length && s[i] >= '0' && s[i] <= '9'; i++) n = n * 10 + (s[i] - '0');
                return n;
            }
            // Null inputs behave as empty strings, which parse as a single part equal to 0.
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            // Missing trailing parts count as 0, so "1.2" equals "1.2.0" and is older than
            // "1.2.1". The result is only ever -1, 0 or 1.
            int count = Mathf.Max(pa.Length, pb.Length);
            for (int i = 0; i < count; i++)
            {
                int x = i < pa.Length ? Num(pa[i]) : 0;
                int y = i < pb.Length ? Num(pb[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        /// <summary>The full screen modal. Safe to call more than once.</summary>
        public static void ShowModal()
        {
            // The modal is built once and then reused: later calls only reactivate it. Its text
            // therefore keeps the Current, Required and DownloadUrl values from the first build.
            if (modal != null)
            {
                modal.SetActive(true);
                return;
            }

            modal = new GameObject("RanVersionGate");
            // The gate survives scene loads instead of being torn down with the scene that opened
            // it.
            Object.DontDestroyOnLoad(modal);

            GameObject canvasGo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(modal.transform, false);
            Canvas canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts above the Play prompt's 31000, so the gate covers that prompt if both are
            // open.
            canvas.sortingOrder = 32000;
            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            // Scales from a 1920x1080 reference, weighting width and height equally, so the fixed
            // pixel sizes below keep their proportions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            Image tint = Panel(canvasGo.transform, "Tint");
            RectTransform tintRT = tint.rectTransform;
            tintRT.anchorMin = Vector2.zero;
            tintRT.anchorMax = Vector2.one;
            tintRT.offsetMin = Vector2.zero;
            tintRT.offsetMax = Vector2.zero;
            tint.color = new Color(0f, 0f, 0f, 0.86f);
            // A full-screen raycast target swallows clicks meant for the game UI beneath, so only
            // the modal's own buttons respond.
            tint.raycastTarget = true;

            Image box = Panel(canvasGo.transform, "Box");
            RectTransform boxRT = box.rectTransform;
            boxRT.anchorMin = boxRT.anchorMax = new Vector2(0.5f, 0.5f);
            boxRT.sizeDelta = new Vector2(860f, 470f);
            boxRT.anchoredPosition = Vector2.zero;
            RanUiSkin.ApplyFrame(box, RanUiSkin.PanelRadius);

            Text(box.transform, "Title", new Vector2(0, 168), new Vector2(800, 62),
                Tr.T("มีเวอร์ชันใหม่ ต้องอัปเดตก่อนเข้าเล่น"), 38, new Color(1f, 0.84f, 0.35f));
            Text(box.transform, "TitleEn", new Vector2(0, 122), new Vector2(800, 40),
                Tr.Pick("A new version is required to play", string.Empty), 22, new Color(0.72f, 0.74f, 0.80f));

            string body = Tr.F("เวอร์ชันในเครื่องของคุณ  <b>{0}</b>\n", Current)
                        + Tr.F("เวอร์ชันล่าสุดของเซิร์ฟเวอร์  <b>{0}</b>\n\n", Required)
                        + Tr.T("กรุณาดาวน์โหลดตัวเกมเวอร์ชันใหม่แล้วติดตั้งทับ\nจากนั้นจึงเข้าเกมได้ตามปกติ");
            Text(box.transform, "Body", new Vector2(0, 6), new Vector2(760, 190), body, 26,
                new Color(0.92f, 0.93f, 0.96f)).supportRichText = true;

            // With a URL, two 330-wide buttons with a 24 gap are centred as a pair: startX = -(330
            // + 24) / 2 = -177, then adding 354 puts Quit at 177. Without a URL only Quit appears,
            // 260 wide, at 0.
            bool hasUrl = DownloadUrl.Length > 0;
            float btnW = hasUrl ? 330f : 260f;
            float gap = 24f;
            float startX = hasUrl ? -(btnW + gap) * 0.5f : 0f;

            if (hasUrl)
            {
                Button(box.transform, "Download", new Vector2(startX, -168), new Vector2(btnW, 78),
                    Tr.T("ไปหน้าดาวน์โหลด"), new Color(0.16f, 0.52f, 0.22f), () =>
                    {
                        Application.OpenURL(DownloadUrl);
                        // The game quits right after opening the page, so this path never returns
                        // to play.
                        Quit();
                    });
                startX += btnW + gap;
            }

            Button(box.transform, "Quit", new Vector2(startX, -168), new Vector2(btnW, 78),
                Tr.T("ปิดเกม"), new Color(0.42f, 0.16f, 0.16f), Quit);
        }

        /// <summary>
        /// Shared by the Quit button, passed as a method group, and by the download action.
        /// </summary>
        private static void Quit()
        {
            RanAppQuit.Quit();
        }

        /// <summary>
        /// Modal ให้อัปเดตแบบ <b>เลือกได้</b> สำหรับรุ่น Play — คนละอย่างกับประตูว่าเวอร์ชันเก่าไป.
        /// กด "ไว้ทีหลัง" เล่นต่อได้เหมือนเดิม, กด "อัปเดต" เปิด Play Store ของแอปนี้.
        /// แสดงได้ครั้งเดียว.
        /// </summary>
        public static void ShowPlayPrompt()
        {
            // The flag is set before building and never cleared. The prompt appears at most once
            // per run, even if a later Read reports a newer Play version.
            if (!PlayUpdateAvailable || playPromptShown) return;
            playPromptShown = true;

            GameObject root = new GameObject("RanPlayUpdatePrompt");
            Object.DontDestroyOnLoad(root);
            GameObject canvasGo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(root.transform, false);
            Canvas canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the gate's 32000, so a blocking modal stays on top of this optional one.
            canvas.sortingOrder = 31000;
            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            Image tint = Panel(canvasGo.transform, "Tint");
            RectTransform tintRT = tint.rectTransform;
            tintRT.anchorMin = Vector2.zero; tintRT.anchorMax = Vector2.one;
            tintRT.offsetMin = Vector2.zero; tintRT.offsetMax = Vector2.zero;
            tint.color = new Color(0f, 0f, 0f, 0.72f);
            tint.raycastTarget = true;

            Image box = Panel(canvasGo.transform, "Box");
            RectTransform boxRT = box.rectTransform;
            boxRT.anchorMin = boxRT.anchorMax = new Vector2(0.5f, 0.5f);
            boxRT.sizeDelta = new Vector2(860f, 430f);
            boxRT.anchoredPosition = Vector2.zero;
            RanUiSkin.ApplyFrame(box, RanUiSkin.PanelRadius);

            Text(box.transform, "Title", new Vector2(0, 150), new Vector2(800, 62),
                Tr.T("มีอัปเดตใหม่บน Google Play"), 38, new Color(1f, 0.84f, 0.35f));
            string body = Tr.F("แอปในเครื่อง  <b>{0}</b>   รุ่นล่าสุด  <b>{1}</b>\n\n", Current, PlayLatest)
                          + Tr.T("กด \"อัปเดต\" เพื่อไปอัปเดตที่ Play Store\nยังเล่นต่อได้ตามปกติถ้ากด \"ไว้ทีหลัง\"");
            Text(box.transform, "Body", new Vector2(0, 20), new Vector2(780, 190), body, 28,
                new Color(0.92f, 0.93f, 0.96f)).supportRichText = true;

            Button(box.transform, "Update", new Vector2(-177, -150), new Vector2(330, 84),
                Tr.T("อัปเดต"), new Color(0.16f, 0.52f, 0.22f), () =>
                {
                    string pkg = Application.identifier;
                    // If opening the store app link throws, the web store page for the same
                    // application identifier opens instead. The prompt is destroyed in both cases.
                    try { Application.OpenURL("market://details?id=" + pkg); }
                    catch (System.Exception) { Application.OpenURL("https://play.google.com/store/apps/details?id=" + pkg); }
                    Object.Destroy(root);
                });
            // Later only destroys the prompt and changes no state; playPromptShown keeps the
            // prompt from reappearing.
            Button(box.transform, "Later", new Vector2(177, -150), new Vector2(330, 84),
                Tr.T("ไว้ทีหลัง"), new Color(0.30f, 0.30f, 0.34f), () => Object.Destroy(root));
        }

        /// <summary>
        /// Only ever set to true, in ShowPlayPrompt.
        /// </summary>
        private static bool playPromptShown;

        /// <summary>
        /// Root of the blocking gate; null until the first ShowModal, then reused.
        /// </summary>
        private static GameObject modal;

        /// <summary>
        /// Creates an Image under parent with a default rect; callers set anchors, size and colour
        /// afterwards.
        /// </summary>
        private static Image Panel(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            return go.GetComponent<Image>();
        }

        /// <summary>
        /// Builds a centre-anchored label at pos with the given size. It wraps horizontally and
        /// overflows vertically, so long text is not cut off, and it ignores raycasts.
        /// </summary>
        private static Text Text(Transform parent, string name, Vector2 pos, Vector2 size, string content, int fontSize, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            Text t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = fontSize;
            t.color = color;
            t.text = content;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Builds a coloured Image with a centred caption and a Button that forwards clicks to
        /// onClick, then hands it to RanUiSkin.ApplyButton. The back colour sets the bronze on
        /// state there: the green Update and Download buttons and the red Quit button (saturation
        /// about 0.62, value 0.42) count as accent, while the grey Later button does not.
        /// </summary>
        private static void Button(Transform parent, string name, Vector2 pos, Vector2 size, string caption, Color back, System.Action onClick)
        {
            Image img = Panel(parent, name);
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            img.color = back;
            Text(img.transform, "Caption", Vector2.zero, size, caption, 27, Color.white);
            Button btn = img.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            // The wrapping lambda calls whatever delegate was passed in, whether a lambda or the
            // Quit method group.
            btn.onClick.AddListener(() => onClick());
            RanUiSkin.ApplyButton(btn);
        }
    }
}
