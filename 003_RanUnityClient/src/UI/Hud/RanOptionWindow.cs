/*
 * Builds and runs the in-game options window entirely from code, using uGUI objects created at
 * runtime. Show builds the window once on first use, sizing it to the canvas, and later calls only
 * bring it to the front and reload the current values. A rail of tab buttons on the left switches
 * which full-size panel is visible in the content area on the right. Each control writes straight
 * to a settings class as soon as it is pressed, and then repaints its own button group from those
 * settings. Window size, the single instance and the font are static, so they are fixed by the
 * first build. Touch screens get larger, scaled layouts, and two tabs (screen mode and hotkeys)
 * exist only on the PC layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using RanUnityClient.World;
using RanUnityClient.Assets;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Pure-uGUI Option window — a tabbed panel: ซ้ายเป็นรางแท็บ (จอภาพ /
    /// โหมดหน้าจอ / เสียง / อินเตอร์เฟส / เกม / ปุ่มลัด / การควบคุม), ขวาเป็น
    /// หน้าจอตั้งค่าของแท็บนั้น.
    /// </summary>
    public sealed class RanOptionWindow : MonoBehaviour
    {
        /// <summary>
        /// Identifies the tab panels. Screen and Keys are only built on the PC layout, so code that
        /// uses their panels or buttons must allow for null.
        /// </summary>
        enum TabType { Display, Screen, Audio, Ui, Game, Keys, Control }

        /// <summary>
        /// Set once by Build and reused by every later Show, Close and Toggle call. Because of this
        /// there is only ever one window, and its layout is decided only when it is first built.
        /// </summary>
        static RanOptionWindow instance;

        /// <summary>
        /// RailW is the width of the tab rail. BaseWinW is the narrowest window width, used on PC
        /// and as the starting width on touch before MeasureWindow widens it.
        /// </summary>
        const float BaseWinW = 780f, RailW = 170f;
        const float TouchMargin = 6f;          // เว้นขอบจอ
        const float TouchWinH = 420f;          // สูงหน้าต่างบนมือถือ
        /// <summary>
        /// PlayerPrefs key under which Bc stores the name of the last step reached while opening
        /// the window. BcDone deletes it again once opening has finished without an error.
        /// </summary>
        const string CrumbKey = "opt.crumb";
        /// <summary>
        /// Written by MeasureWindow before the build, then read by every layout computation.
        /// Changing these after Build has no effect on the widgets that already exist.
        /// </summary>
        static float WinW = 780f, WinH = 460f; // ขนาด "ในแกน canvas" (ภายใน Scale)
        static float WinScale = 1f;            // ขยายให้เต็มจอ
        static bool Touch => !IsPcScreen;
        static bool IsPcScreen => RanPcSkillBar.UsesPcLayout;
        /// <summary>
        /// Width of the right-hand content area, which is the window minus the rail and 30 units of
        /// margin. For the base width this is 780 - 170 - 30 = 580, and most tab layouts are
        /// centred on this value.
        /// </summary>
        static float ContentW => WinW - RailW - 30f;

        static readonly Color WinBack = new Color(0.08f, 0.09f, 0.11f, 0.97f);
        static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        static readonly Color BoxBack = new Color(0.055f, 0.06f, 0.07f, 1f);
        static readonly Color Edge = new Color(0.45f, 0.48f, 0.52f, 0.8f);
        static readonly Color TabOn = new Color(0.38f, 0.42f, 0.48f, 1f);
        static readonly Color TabOff = new Color(0.20f, 0.21f, 0.24f, 1f);
        static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        static readonly Color TextDim = new Color(0.62f, 0.63f, 0.66f);
        static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        static readonly Color Orange = new Color(0.92f, 0.58f, 0.12f);

        // Display tab state
        TabType currentTab = TabType.Display;
        GameObject displayPanel, screenPanel, audioPanel, uiPanel, gamePanel, keysPanel;
        Button displayTabBtn, screenTabBtn, audioTabBtn, uiTabBtn, gameTabBtn, keysTabBtn;
        Button controlTabBtn;
        GameObject controlPanel;
        /// <summary>
        /// Shows the description of the selected camera perspective. It is rewritten by
        /// LoadPerspectiveValues each time the perspective changes.
        /// </summary>
        Text perspectiveNote;         // คำอธิบายมุมที่เลือก
        Button restoreGfxButton;
        Slider renderScaleSlider;
        Text renderScaleValue;
        Text countryNow;
        /// <summary>
        /// The left-to-right order of the four preset buttons. LoadDisplayValues compares
        /// PresetOrder[i] with the current preset to decide which button to highlight, so this
        /// array and the button captions must stay in the same order.
        /// </summary>
        readonly RanGraphicsOptions.Preset[] PresetOrder =
        {
            RanGraphicsOptions.Preset.Lowest, RanGraphicsOptions.Preset.Smooth,
            RanGraphicsOptions.Preset.Balanced, RanGraphicsOptions.Preset.Sharp
        };
        /// <summary>
        /// The four arrays below are filled by BuildDisplayTab. They are kept so that
        /// LoadDisplayValues can repaint or resync them later, and each slot may be null if its
        /// section was not built.
        /// </summary>
        readonly Button[] presetButtons = new Button[4];
        readonly Toggle[] softToggles = new Toggle[4];
        readonly Button[] fpsButtons = new Button[4];
        /// <summary>
        /// Frame-rate caps, one per FPS button. A button is highlighted only when
        /// RanGraphicsOptions.TargetFps equals its value exactly, so a stored value outside this
        /// list leaves none of them highlighted.
        /// </summary>
        readonly int[] FpsChoices = { 30, 60, 90, 120 };
        /// <summary>
        /// These two lists grow in step, one button per resolution choice. LoadDisplayValues reads
        /// resolutionChoices[i] for resolutionButtons[i], so they must never be filled separately.
        /// </summary>
        readonly List<Button> resolutionButtons = new List<Button>();
        readonly List<Vector2Int> resolutionChoices = new List<Vector2Int>();
        readonly Button[] fxLevelButtons = new Button[5];    // สูงสุด/สูง/กลาง/ต่ำ/ปิด
        readonly Button[] fxWhoButtons = new Button[2];      // เห็น: ตัวเอง / ทุกคน
        readonly Button[] costumeButtons = new Button[2];    // คนอื่น: แสดงชุด / ไม่ใส่ชุด
        readonly Button[] warViewButtons = new Button[5];    // ศึก: ระยะมองคนอื่น Auto/ใกล้/กลาง/ไกล/ทุกคน
        readonly Button[] dmgButtons = new Button[3];        // ตัวเลขดาเมจ: ทุกคน/ของฉัน/ปิด
        readonly Button[] pickupLineButtons = new Button[2]; // ข้อความเก็บของในแชท: ไม่แสดง/แสดง
        readonly Button[] chatLangButtons = new Button[3];  // ภาษาแชท: ทั้งหมด/ไทย/EN
        readonly Button[] badWordButtons = new Button[2];   // คำหยาบ: แสดง/ซ่อน
        readonly Button[] headLockButtons = new Button[2];  // ใช้ล็อคหัวไหม: ใช่/ไม่ใช่
        /// <summary>
        /// One entry per hotkey row: the action and the text label on its button. RefreshKeyLabels
        /// rewrites every label from the current bindings, which also clears any "..." placeholder
        /// left by capture.
        /// </summary>
        readonly List<(RanKeyBindings.Action a, Text label)> keyRows = new List<(RanKeyBindings.Action, Text)>();
        /// <summary>
        /// Non-null while the hotkey tab is waiting for a key press. Update polls the keyboard only
        /// while this has a value, and it clears the field as soon as any key arrives.
        /// </summary>
        RanKeyBindings.Action? capturing;   // กำลังรอกดปุ่มใหม่ของแถวนี้
        Text keyHint;
        // Audio tab controls
        Slider sfxSlider, envSlider, bgmSlider;
        Toggle sfxMuteToggle, envMuteToggle, bgmMuteToggle;
        /// <summary>
        /// Set true while LoadDisplayValues pushes stored values into the controls. This lets the
        /// render-scale slider listener skip writing back the value it is only being shown.
        /// </summary>
        bool loadingDisplay;
        Button fullscreenBtn, windowedBtn;

        /// <summary>
        /// True only when the window has been built and is active. A window that is hidden or not
        /// yet built both count as closed.
        /// </summary>
        public static bool IsOpen => instance != null && instance.gameObject.activeSelf;

        /// <summary>เปิดถ้าปิด ปิดถ้าเปิดอยู่</summary>
        public static void Toggle(Transform canvas)
        {
            // If there is no window yet, or it is hidden, this goes through Show so that it gets
            // built and its values loaded. Otherwise it hides the window, which works like Close.
            if (instance == null || !instance.gameObject.activeSelf)
            {
                Show(canvas);
                return;
            }
            instance.gameObject.SetActive(false);
            // The same sound id that Close plays, so both ways of closing sound alike.
            RanAudioManager.Instance.PlayUISound(201);
        }

        static void Bc(string step)
        {
            // Writes the step at once and saves PlayerPrefs. If the open fails or the process
            // stops partway, the last step reached stays stored. Any exception from PlayerPrefs is
            // swallowed so that the breadcrumb can never break the window itself.
            try { PlayerPrefs.SetString(CrumbKey, step); PlayerPrefs.Save(); } catch { }
        }
        static void BcDone()
        {
            // Removes the breadcrumb, marking that the open path finished. Errors are ignored here
            // too.
            try { PlayerPrefs.DeleteKey(CrumbKey); PlayerPrefs.Save(); } catch { }
        }

        public static void Show(Transform canvas)
        {
            // The breadcrumb steps below run in the same order as the work they label. The stored
            // value therefore names the stage that was running when a failure happened.
            Bc("Show:เข้า");
            try
            {
                // Builds only the first time. After that Show reuses the existing object, with the
                // size it was given when it was built.
                if (instance == null) Build(canvas);
                Bc("Show:ยกหน้าต่างขึ้นบน");
                // Moves the window to the end of its parent's children so it draws above the other
                // HUD elements, before it is shown and its layer is claimed.
                instance.transform.SetAsLastSibling();
                instance.gameObject.SetActive(true);
                Bc("Show:จัดชั้นหน้าต่าง");
                RanAtlasWindow.ClaimWindowLayer(instance.gameObject);
                Bc("Show:โหลดค่า");
                // Values are reloaded every time the window opens, so any changes made elsewhere
                // since the last open are shown.
                instance.LoadValues();
                Bc("Show:เสียงเปิดหน้าต่าง");
                RanAudioManager.Instance.PlayUISound(200);
                BcDone();
            }
            catch (Exception e)
            {
                // The exception type and message are kept in the breadcrumb as well as the log,
                // and the method returns normally. A failed open therefore leaves whatever part of
                // the window was already made, and does not throw to the caller.
                Bc("จับได้ " + e.GetType().Name + ": " + e.Message);
                Debug.LogError("[option] เปิดหน้าตัวเลือกล้ม: " + e);
            }
        }

        public static void ShowKeys(Transform canvas)
        {
            Show(canvas);
            // The Keys tab exists only on the PC layout. On touch this opens the window on
            // whatever tab was last shown.
            if (IsPcScreen && instance != null) instance.SwitchTab(TabType.Keys);
        }

        public static void Close()
        {
            // Does nothing if the window was never built or is already hidden, so it is safe to
            // call more than once. The object is kept, and a later Show reactivates it.
            if (instance != null && instance.gameObject.activeSelf)
            {
                instance.gameObject.SetActive(false);
                RanAudioManager.Instance.PlayUISound(201);
            }
        }

        /// <summary>คำนวณขนาดหน้าต่าง: PC สูง 610 ขนาดคงที่ · มือถือสูง 420 แล้วขยายให้พอดีจอ
        /// (ความกว้างยืดได้ถึง 1600)</summary>
        static void MeasureWindow(Transform canvas)
        {
            // PC keeps a fixed size of 780 by 610 at scale 1. The rest of this method only runs
            // for touch.
            WinH = IsPcScreen ? 610f : TouchWinH;
            WinW = BaseWinW;
            WinScale = 1f;
            if (IsPcScreen) return;
            Vector2 size = CanvasSize(canvas);
            // TouchMargin is kept free on every side. Example on a 2000 x 845 canvas: availW =
            // 1988 and availH = 833.
            float availW = size.x - 2f * TouchMargin;
            float availH = size.y - 2f * TouchMargin;
            // A canvas with no measurable size leaves the default 780 x 420 at scale 1.
            if (availW < 1f || availH < 1f) return;
            // The scale fits the height, or the base width if that is tighter, and never shrinks
            // below 1. For 2000 x 845 this gives min(833/420 ≈ 1.983, 1988/780 ≈ 2.549) = 1.983.
            WinScale = Mathf.Max(1f, Mathf.Min(availH / WinH, availW / BaseWinW));
            // The width is then stretched, in canvas units before scaling, to fill the space left
            // over. For the example, 1988 / 1.983 ≈ 1002, which is inside the 780 to 1600 range.
            // On a 16:9 canvas the width usually stays near 780.
            WinW = Mathf.Clamp(availW / WinScale, BaseWinW, 1600f);
        }

        /// <summary>ขนาด canvas จริงของ HUD (หาไม่เจอ → คำนวณจากอัตราส่วนจอ)</summary>
        static Vector2 CanvasSize(Transform canvas)
        {
            // Uses the root canvas's own rect, because that holds the reference-scaled size the
            // window lives in, rather than screen pixels.
            Canvas parentCanvas = canvas != null ? canvas.GetComponentInParent<Canvas>() : null;
            if (parentCanvas != null && parentCanvas.rootCanvas != null &&
                parentCanvas.rootCanvas.transform is RectTransform crt &&
                crt.rect.width > 1f && crt.rect.height > 1f)
                return crt.rect.size;
            // Fallback when no usable canvas rect exists. It keeps a height of 845 and derives the
            // width from the screen's aspect ratio. For example 1920 x 1080 gives 845 × 1920 /
            // 1080 ≈ 1502, which is also the value used when Screen.height is 0.
            const float refHeight = 845f;
            float refWidth = Screen.height > 0
                ? refHeight * Screen.width / Screen.height : 1502f;
            return new Vector2(refWidth, refHeight);
        }

        /// <summary>
        /// Set by Build before any text is created. CreateText assigns it to every Text, so it must
        /// be in place before BuildWindowUI runs.
        /// </summary>
        static Font defaultFont;

        // ---- builders ----
        static void Build(Transform canvas)
        {
            // The order below matters: the font and size must be known before any widget is made,
            // and instance must be set before the tab UI is built.
            Bc("Build:ฟอนต์");
            // Falls back to an OS font when RanFont.Main is null.
            defaultFont = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            Bc("Build:วัดขนาด");
            MeasureWindow(canvas);
            var go = new GameObject("RanOptionWindow", typeof(RectTransform));
            // worldPositionStays is false, so the window takes the canvas's local space. Its
            // centre anchor and pivot then place it in the middle of the canvas.
            go.transform.SetParent(canvas, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(WinW, WinH);
            rt.anchoredPosition = Vector2.zero;
            // Touch windows are enlarged through localScale, not by changing sizes. Every layout
            // number in this class is therefore in unscaled units.
            rt.localScale = new Vector3(WinScale, WinScale, 1f);

            Bc("Build:ฉากหลัง");
            // Passes Close as the callback, so whatever the backdrop invokes hides the window the
            // same way as the X button.
            RanModalBackdrop.Attach(rt, 0.55f, Close);

            instance = go.AddComponent<RanOptionWindow>();
            // BuildWindowUI needs the instance to exist first, because tab button listeners
            // capture this component.
            instance.BuildWindowUI(go.transform);
            Bc("Build:สลับแท็บแรก");
            // Shows the Display tab and hides the other panels, so that only one panel is visible
            // right after the build.
            instance.SwitchTab(TabType.Display);
            Bc("Build:โหลดค่า");
            instance.LoadValues();
        }

        static void SharpenTexts(Transform root, float scale)
        {
            // Does nothing at scale 1.01 or below. Above that, each Text is redrawn at a larger
            // font size and then scaled back down, so the text renders at the window's scaled
            // resolution instead of being blown up.
            if (scale <= 1.01f) return;
            foreach (Text t in root.GetComponentsInChildren<Text>(true))
            {
                RectTransform rt = t.rectTransform;
                // Skips texts that already have a non-1 scale, so running this twice does not
                // enlarge them twice.
                if (!Mathf.Approximately(rt.localScale.x, 1f)) continue;
                Vector2 size = rt.rect.size;
                Vector2 p = rt.pivot;
                // Works out the rect's visual centre from its pivot, so that switching the anchors
                // and pivot to the centre below does not move the text.
                Vector3 pos = rt.localPosition + new Vector3((0.5f - p.x) * size.x, (0.5f - p.y) * size.y, 0f);
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                // Example at scale 2: a 100 x 20 rect at font 15 becomes 200 x 40 at font 30 with
                // localScale 0.5. It looks the same size, but is rendered at twice the detail.
                rt.sizeDelta = size * scale;
                rt.localScale = new Vector3(1f / scale, 1f / scale, 1f);
                rt.localPosition = pos; // คงกึ่งกลางจุดเดิม
                t.fontSize = Mathf.Clamp(Mathf.RoundToInt(t.fontSize * scale), 1, 300);
                // Shadow and Outline offsets are scaled by the same factor, so they look unchanged
                // after the 1/scale shrink.
                foreach (Shadow sh in t.GetComponents<Shadow>()) sh.effectDistance *= scale;
            }
        }

        // =================== window frame ===================
        void BuildWindowUI(Transform root)
        {
            Bc("UI:กรอบหน้าต่าง");
            // The window's background image sits on the root object itself. When skinning is not
            // available, an outline is added instead of a frame sprite.
            Image bg = root.gameObject.AddComponent<Image>();
            bg.color = WinBack;
            bool framed = RanHudSkin.SkinFrame(bg, 0.8f);
            if (!framed)
            {
                Outline edge = root.gameObject.AddComponent<Outline>();
                edge.effectColor = Edge;
                edge.effectDistance = new Vector2(2f, -2f);
            }

            // title bar
            RectTransform titleBar = CreateChild(root, "TitleBar",
                new Vector2(0f, WinH * 0.5f - 22f), new Vector2(WinW - 16f, 34f));
            // The title sits 22 units below the window's top edge. When the frame skin is used,
            // the title text is padded 44 units on the left instead of 12.
            Text title = CreateText(titleBar, Tr.T("Option"), 20, TextAnchor.MiddleLeft, TextOn);
            title.fontStyle = FontStyle.Bold;
            SetFullStretch(title.rectTransform, framed ? 44f : 12f, 0f, 0f, 0f);
            if (framed) RanHudSkin.SkinTitle(titleBar.gameObject.AddComponent<Image>(), 34f);
            Button closeBtn = CreateButton(titleBar, "X", new Vector2(WinW * 0.5f - 34f, 0f),
                new Vector2(40f, 32f), TabOff);
            closeBtn.onClick.AddListener(Close);
            // When the close sprite is applied, the "X" caption is cleared and the button grows to
            // 44 x 44 to match the sprite.
            if (RanHudSkin.SkinClose(closeBtn.GetComponent<Image>()))
            {
                closeBtn.GetComponentInChildren<Text>().text = string.Empty;
                ((RectTransform)closeBtn.transform).sizeDelta = new Vector2(44f, 44f);
            }

            // left tab rail
            float railLeft = -WinW * 0.5f + 85f + 10f; // half rail width + margin
            // The rail's centre is at -WinW/2 + 95, which is half of RailW plus a 10-unit margin.
            // For a 780-wide window it spans -380 to -210, with the content area starting 10 units
            // further right.
            RectTransform rail = CreateChild(root, "TabRail",
                new Vector2(railLeft, -20f), new Vector2(RailW, WinH - 60f));
            rail.gameObject.AddComponent<Image>().color = PanelBack;

            // ti only increases for tabs that are actually created. Rail buttons therefore stack
            // with no gaps on touch, where the Screen and Keys tabs are skipped.
            int ti = 0;
            displayTabBtn = RailTab(rail, Tr.T("จอภาพ"), ti++);
            if (IsPcScreen) screenTabBtn = RailTab(rail, Tr.T("โหมดหน้าจอ"), ti++);
            audioTabBtn = RailTab(rail, Tr.T("เสียง"), ti++);
            uiTabBtn = RailTab(rail, Tr.T("อินเตอร์เฟส"), ti++);
            gameTabBtn = RailTab(rail, Tr.T("เกม"), ti++);
            if (IsPcScreen) keysTabBtn = RailTab(rail, Tr.T("ปุ่มลัด"), ti++);

            controlTabBtn = RailTab(rail, Tr.T("การควบคุม"), ti++);
            controlTabBtn.onClick.AddListener(() => SwitchTab(TabType.Control));

            displayTabBtn.onClick.AddListener(() => SwitchTab(TabType.Display));
            // These two buttons are null on touch, so their listeners are only added on PC.
            screenTabBtn?.onClick.AddListener(() => SwitchTab(TabType.Screen));
            audioTabBtn.onClick.AddListener(() => SwitchTab(TabType.Audio));
            uiTabBtn.onClick.AddListener(() => SwitchTab(TabType.Ui));
            gameTabBtn.onClick.AddListener(() => SwitchTab(TabType.Game));
            keysTabBtn?.onClick.AddListener(() => SwitchTab(TabType.Keys));

            // content area
            float contentLeft = railLeft + RailW * 0.5f + 10f + ContentW * 0.5f;
            // For a 780-wide window: contentLeft = -295 + 85 + 10 + 290 = 90, so the area spans
            // -200 to 380 and leaves 10 units on the right.
            RectTransform content = CreateChild(root, "ContentArea",
                new Vector2(contentLeft, -20f), new Vector2(ContentW, WinH - 60f));
            content.gameObject.AddComponent<Image>().color = PanelBack;

            // build each tab panel (full-stretch sub-panel toggled by SwitchTab)
            displayPanel = FullPanel(content, "DisplayPanel");
            // Every panel fills the content area. SwitchTab decides which one is active, and the
            // Screen and Keys panels are left null on touch.
            screenPanel = IsPcScreen ? FullPanel(content, "ScreenPanel") : null;
            audioPanel = FullPanel(content, "AudioPanel");
            uiPanel = FullPanel(content, "UiPanel");
            gamePanel = FullPanel(content, "GamePanel");
            controlPanel = FullPanel(content, "ControlPanel");
            keysPanel = IsPcScreen ? FullPanel(content, "KeysPanel") : null;

            Bc("UI:แท็บจอภาพ");
            // Each builder stores the controls it creates in fields. LoadValues and the refresh
            // methods read these fields later, so the builders must run before any of them.
            BuildDisplayTab(displayPanel.transform);
            if (screenPanel != null) { Bc("UI:แท็บโหมดหน้าจอ"); BuildScreenTab(screenPanel.transform); }
            Bc("UI:แท็บเสียง");
            BuildAudioTab(audioPanel.transform);
            Bc("UI:แท็บอินเตอร์เฟส");
            BuildUiTab(uiPanel.transform);
            Bc("UI:แท็บเกม");
            BuildGameTab(gamePanel.transform);
            if (controlPanel != null) { Bc("UI:แท็บการควบคุม"); BuildControlTab(controlPanel.transform); }
            if (keysPanel != null) { Bc("UI:แท็บปุ่มลัด"); BuildKeysTab(keysPanel.transform); }
        }

        UnityEngine.UI.Button RailTab(RectTransform rail, string caption, int index)
        {
            // Touch rail buttons are 48 high with a 6 gap, and PC ones are 56 high with an 8 gap.
            // On PC the rail is 610 - 60 = 550 high, so index 0 is centred at 275 - 40 = 235 and
            // index 1 at 235 - 64 = 171.
            float h = Touch ? 48f : 56f;
            float step = Touch ? 6f : 8f;            // ระยะห่างกันนิ้วไม่กดเพี้ยน
            float top = Touch ? 34f : 40f;
            Button b = CreateButton(rail, caption, new Vector2(0f, rail.sizeDelta.y * 0.5f - top - index * (h + step)), new Vector2(RailW - 16f, h), TabOff);
            b.GetComponentInChildren<Text>().fontSize = 18;
            return b;
        }

        GameObject FullPanel(RectTransform parent, string name)
        {
            // Starts at zero size and is then stretched to fill its parent with no inset.
            RectTransform p = CreateChild(parent, name, Vector2.zero, Vector2.zero);
            SetFullStretch(p, 0f, 0f, 0f, 0f);
            return p.gameObject;
        }

        void SwitchTab(TabType tab)
        {
            // Plays the click sound on every switch, including the first one during Build, and
            // then sets each panel's active state and each tab's highlight from the new tab.
            currentTab = tab;
            RanAudioManager.Instance.PlayButtonClick();
            displayPanel.SetActive(tab == TabType.Display);
            if (screenPanel != null) screenPanel.SetActive(tab == TabType.Screen);
            audioPanel.SetActive(tab == TabType.Audio);
            uiPanel.SetActive(tab == TabType.Ui);
            gamePanel.SetActive(tab == TabType.Game);
            if (controlPanel != null) controlPanel.SetActive(tab == TabType.Control);
            if (keysPanel != null) keysPanel.SetActive(tab == TabType.Keys);
            Paint(displayTabBtn.GetComponent<Image>(), tab == TabType.Display);
            if (screenTabBtn != null) Paint(screenTabBtn.GetComponent<Image>(), tab == TabType.Screen);
            Paint(audioTabBtn.GetComponent<Image>(), tab == TabType.Audio);
            Paint(uiTabBtn.GetComponent<Image>(), tab == TabType.Ui);
            Paint(gameTabBtn.GetComponent<Image>(), tab == TabType.Game);
            if (controlTabBtn != null) Paint(controlTabBtn.GetComponent<Image>(), tab == TabType.Control);
            if (keysTabBtn != null) Paint(keysTabBtn.GetComponent<Image>(), tab == TabType.Keys);
        }

        // =================== display tab ===================
        void BuildDisplayTab(Transform outerParent)
        {
            // the whole tab scrolls
            float viewH = WinH - 60f;
            // The whole display tab is placed inside a scrolling body. Positions below are
            // measured as if the body were exactly one viewport high, and FitScrollBody adjusts
            // them at the end.
            RectTransform body = ScrollBody(outerParent, viewH);
            Transform parent = body;
            float topUsed = viewH * 0.5f; // used-top measured in viewport space

            // The restore button sits on the same row as this header, at the right edge.
            Header(parent, Tr.T("คุณภาพการแสดงผล"), topUsed - 30f);
            // ปุ่มคืนค่าเดิม — โผล่เฉพาะเมื่อมีค่ากราฟิกเดิมให้คืน
            restoreGfxButton = CreateButton(parent, Tr.T("คืนค่าเดิม"), new Vector2(ContentW * 0.5f - 100, topUsed - 30f),
                               new Vector2(RailW, 40f), new Color(0.55f, 0.40f, 0.12f, 1f));
            // This button has a custom colour, so CreateButton gives it an outline, not the skin,
            // and Paint never changes it. LoadDisplayValues only shows or hides it.
            restoreGfxButton.GetComponentInChildren<Text>().fontSize = 16;
            restoreGfxButton.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                // The notice is shown only when the restore reports success. The controls are
                // reloaded either way so they match whatever values are now in effect.
                if (RanGraphicsOptions.RestoreBefore())
                    RanHudMobile.Instance?.ShowNotice(Tr.T("คืนค่ากราฟิกเดิมแล้ว"));
                LoadDisplayValues();
            });

            string[] presetCaption = { Tr.T("ต่ำสุด"), Tr.T("ลื่น"), Tr.T("กลาง"), Tr.T("ชัด") };
            string[] presetSub     = { Tr.T("เครื่องอ่อน/สงคราม"), Tr.T("ประหยัดเครื่อง"), Tr.T("สมดุล"), Tr.T("ภาพเต็ม") };
            // There are four buttons, three 10-unit gaps and a 20-unit margin on each side, so 70
            // units are taken off. With ContentW 580, bw = 127.5 and the button centres are at
            // -206.25, -68.75, 68.75 and 206.25.
            float bw = (ContentW - 70f) / 4f;
            for (int p = 0; p < 4; p++)
            {
                // Copied into a loop-local so that each listener closure keeps its own preset, not
                // the shared loop variable.
                RanGraphicsOptions.Preset preset = PresetOrder[p];
                float x = -ContentW * 0.5f + 20f + bw * 0.5f + p * (bw + 10f);
                Button b = CreateButton(parent, presetCaption[p],
                                        new Vector2(x, topUsed - 82f), new Vector2(bw, 64f), TabOff);
                Text l = b.GetComponentInChildren<Text>(); l.fontSize = 20; l.fontStyle = FontStyle.Bold;
                Text sub = CreateText(b.transform, presetSub[p], 12, TextAnchor.LowerCenter, TextDim);
                SetFullStretch(sub.rectTransform, 0f, 0f, 0f, 6f);
                presetButtons[p] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    // A preset can change render scale, FPS and effect options together. Because
                    // of that, both the display controls and the effect button groups are
                    // refreshed after it is applied.
                    RanGraphicsOptions.ApplyPreset(preset);
                    LoadDisplayValues();
                    RefreshSkillFxButtons();
                });
            }

            // --- Render Scale (ความละเอียดภาพ) ---
            Text rsLabel = CreateText(parent, Tr.T("ความละเอียดภาพ (Render Scale)"), 15, TextAnchor.MiddleLeft, TextOn);
            // These label positions are centre positions: -ContentW/2 + 130 puts a 240-wide
            // label's left edge 10 units inside the content area.
            rsLabel.rectTransform.anchoredPosition = new Vector2(-ContentW * 0.5f + 130f, topUsed - 150f);
            rsLabel.rectTransform.sizeDelta = new Vector2(240f, 24f);
            renderScaleValue = CreateText(parent, "0.85", 15, TextAnchor.MiddleRight, Gold);
            renderScaleValue.rectTransform.anchoredPosition = new Vector2(ContentW * 0.5f - 60f, topUsed - 150f);
            renderScaleValue.rectTransform.sizeDelta = new Vector2(80f, 24f);
            renderScaleSlider = CreateSlider(parent, new Vector2(0f, topUsed - 182f), new Vector2(ContentW - 60f, 26f));
            renderScaleSlider.minValue = 0.5f; renderScaleSlider.maxValue = 1.0f;
            // Applies the setting while the slider is dragged, but not while LoadDisplayValues is
            // setting the value. The displayed number uses two decimals, within the 0.5 to 1.0
            // range set above.
            renderScaleSlider.onValueChanged.AddListener((float v) =>
            {
                if (loadingDisplay) return;
                RanGraphicsOptions.SetRenderScale(v);
                renderScaleValue.text = v.ToString("0.00");
            });

            // --- Frame Rate limiting buttons ---
            Text fpsLabel = CreateText(parent, Tr.T("จำกัดเฟรมเรต (FPS)"), 15, TextAnchor.MiddleLeft, TextOn);
            // The FPS row uses the same four-column formula as the presets, so its buttons line up
            // under the preset buttons.
            fpsLabel.rectTransform.anchoredPosition = new Vector2(-ContentW * 0.5f + 130f, topUsed - 226f);
            fpsLabel.rectTransform.sizeDelta = new Vector2(240f, 24f);
            float fw = (ContentW - 70f) / 4f;
            for (int f = 0; f < FpsChoices.Length; f++)
            {
                int fps = FpsChoices[f];
                float x = -ContentW * 0.5f + 20f + fw * 0.5f + f * (fw + 10f);
                Button b = CreateButton(parent, fps.ToString(), new Vector2(x, topUsed - 262f), new Vector2(fw, 44f), TabOff);
                fpsButtons[f] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    RanGraphicsOptions.SetTargetFps(fps);
                    LoadDisplayValues();
                });
            }

            // --- Effect level ---
            float fxTop = topUsed - 326f;
            // From here on, each section's top is worked out from the previous one, so moving or
            // resizing one section shifts all the sections below it.
            Header(parent, Tr.Pick("ระดับเอฟเฟกต์", "Effect Level"), fxTop);
            string[] fxCaption = { Tr.Pick("สูงสุด", "Max"), Tr.Pick("สูง", "High"), Tr.Pick("กลาง", "Medium"), Tr.Pick("ต่ำ", "Low"), Tr.Pick("ปิด", "Off") };
            float lw = (ContentW - 80f) / 5f;
            for (int i = 0; i < fxLevelButtons.Length; i++)
            {
                // แถว 0..4 = Level 4..0 (สูงสุด → ปิด)
                RanFxLevel.Level lvl = (RanFxLevel.Level)(4 - i);
                // Five columns: four 10-unit gaps plus 40 units of margin make the 80 taken off.
                // The button at i = 0 is level 4, and i = 4 is level 0.
                float x = -ContentW * 0.5f + 20f + lw * 0.5f + i * (lw + 10f);
                Button b = CreateButton(parent, fxCaption[i], new Vector2(x, fxTop - 44f), new Vector2(lw, 44f), TabOff);
                b.GetComponentInChildren<Text>().fontSize = 15;
                fxLevelButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanFxLevel.Set(lvl);
                    RefreshSkillFxButtons();
                });
            }

            // --- Whose effects to show (ตัวเอง / ทุกคน) ---
            float whoTop = fxTop - 100f;
            // The two-column width ww is reused later by the costume row.
            Header(parent, Tr.Pick("แสดงเอฟเฟกต์ของ", "Show Effects Of"), whoTop);
            string[] whoCaption = { Tr.Pick("ตัวเองเท่านั้น", "Only Me"), Tr.Pick("ทุกคน", "Everyone") };
            RanSkillFxOption.Mode[] whoMode = { RanSkillFxOption.Mode.Mine, RanSkillFxOption.Mode.All };
            float ww = (ContentW - 50f) / 2f;
            for (int i = 0; i < fxWhoButtons.Length; i++)
            {
                RanSkillFxOption.Mode mode = whoMode[i];
                float x = -ContentW * 0.5f + 20f + ww * 0.5f + i * (ww + 10f);
                Button b = CreateButton(parent, whoCaption[i], new Vector2(x, whoTop - 44f), new Vector2(ww, 44f), TabOff);
                b.GetComponentInChildren<Text>().fontSize = 15;
                fxWhoButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanSkillFxOption.Set(mode);
                    RefreshSkillFxButtons();
                });
            }
            // The hint is two lines because of the explicit \n. Text in this window overflows
            // instead of wrapping, so line breaks have to be written in.
            Text whoHint = CreateText(parent,
                Tr.Pick("ระดับ = จำนวนอนุภาคของเอฟเฟกต์สกิล ชุด อาวุธ ปีก (สูงสุด = เต็มตามต้นฉบับ เครื่องแรงตั้งสูงสุดได้)\nตัวเองเท่านั้น = ซ่อนเอฟเฟกต์และออร่ามังกรของคนอื่น | ท่าร่ายและความเสียหายเหมือนเดิมทุกโหมด",
                        "Level = particle amount of skill, costume, weapon and wing effects (Max = full, for strong devices)\nOnly Me = hide other players' effects and dragon auras | Casting and damage are the same in every mode"),
                12, TextAnchor.UpperLeft, TextDim);
            whoHint.rectTransform.anchoredPosition = new Vector2(0f, whoTop - 92f);
            whoHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 40f);

            // --- Damage numbers mode (ทุกคน / ของฉัน / ปิด) ---
            float dmgTop = whoTop - 136f;
            // The stored damage-numbers value is the button index itself (0, 1 or 2).
            // RefreshSkillFxButtons highlights it by comparing the index directly.
            Header(parent, Tr.Pick("ตัวเลขดาเมจ", "Damage Numbers"), dmgTop);
            string[] dmgCaption = { Tr.Pick("แสดงทั้งหมด", "Show All"), Tr.Pick("ของตัวเองเท่านั้น", "Only Mine"), Tr.Pick("ปิด", "Off") };
            int[] dmgMode = { 0, 1, 2 };
            float dw = (ContentW - 60f) / 3f;
            for (int i = 0; i < dmgButtons.Length; i++)
            {
                int mode = dmgMode[i];
                float x = -ContentW * 0.5f + 20f + dw * 0.5f + i * (dw + 10f);
                Button b = CreateButton(parent, dmgCaption[i], new Vector2(x, dmgTop - 44f), new Vector2(dw, 44f), TabOff);
                b.GetComponentInChildren<Text>().fontSize = 15;
                dmgButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.DamageNumbers = mode;
                    RefreshSkillFxButtons();
                });
            }
            Text dmgHint = CreateText(parent,
                Tr.Pick("ของตัวเองเท่านั้น = เห็นเฉพาะเลขที่เราตีและเลขที่โดนตัวเรา | ปิด = ไม่มีเลขดาเมจเลย - ลดกระตุกตอนคนเยอะ",
                        "Only Mine = only numbers for your own hits and hits on you | Off = no damage numbers at all - less lag in crowds"),
                12, TextAnchor.UpperLeft, TextDim);
            dmgHint.rectTransform.anchoredPosition = new Vector2(0f, dmgTop - 82f);
            dmgHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 22f);

            // --- Other characters' costume ---
            float coTop = dmgTop - 118f;
            // The row labelled "No Costume" is index 1, which maps to HideOthersCostume = true.
            Header(parent, Tr.Pick("การแสดงผลตัวละครอื่น", "Other Characters"), coTop);
            string[] coCaption = { Tr.Pick("แบบปกติ", "Normal"), Tr.Pick("แบบไม่ใส่ชุด", "No Costume") };
            for (int i = 0; i < costumeButtons.Length; i++)
            {
                bool hide = i == 1;
                float x = -ContentW * 0.5f + 20f + ww * 0.5f + i * (ww + 10f);
                Button b = CreateButton(parent, coCaption[i], new Vector2(x, coTop - 44f), new Vector2(ww, 44f), TabOff);
                b.GetComponentInChildren<Text>().fontSize = 15;
                costumeButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    // Remote players' outfits are refreshed only when the value actually changes,
                    // so pressing the button that is already selected costs nothing.
                    if (RanGameOptions.HideOthersCostume != hide)
                    {
                        RanGameOptions.HideOthersCostume = hide;
                        RemotePlayerManager.RefreshOutfitOption();
                    }
                    RefreshSkillFxButtons();
                });
            }
            Text coHint = CreateText(parent,
                Tr.Pick("แบบไม่ใส่ชุด = เห็นคนอื่นเป็นชุดนักเรียน ไม่มีหมวก ถุงมือ ออร่า แสงตีบวก - ลดแลคตอนคนเยอะ (ชุดตัวเองเห็นปกติ)",
                        "No Costume = other players show as school uniform, no hats, gloves, auras or upgrade glow - less lag in crowds"),
                12, TextAnchor.UpperLeft, TextDim);
            coHint.rectTransform.anchoredPosition = new Vector2(0f, coTop - 82f);
            coHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 22f);

            // --- View range in War ---
            float warTop = coTop - 118f;
            // The header text is long, and with overflow turned on it may run past its
            // 30-unit-high, ContentW-wide box instead of wrapping.
            Header(parent, Tr.Pick("ระยะมองเห็นผู้เล่นอื่นในศึก (ไฟฟ้า / กิลวอร์)", "Player View Range in War (School War / Guild War)"), warTop);
            string[] warCaption = { Tr.Pick("อัตโนมัติ", "Auto"), Tr.Pick("ใกล้", "Near"), Tr.Pick("กลาง", "Medium"), Tr.Pick("ไกล", "Far"), Tr.Pick("ทุกคน", "Everyone") };
            // Same spacing as the effect-level row: five buttons, 40 units of margin and four
            // 10-unit gaps.
            float warW = (ContentW - 40f - 40f) / warViewButtons.Length;
            for (int i = 0; i < warViewButtons.Length; i++)
            {
                // Each button stores the range value from the shared choices table, not its index.
                // The highlight in RefreshSkillFxButtons checks the same table, so a stored range
                // that is not in the table lights no button.
                int range = RanGameOptions.WarViewChoices[i];
                float x = -ContentW * 0.5f + 20f + warW * 0.5f + i * (warW + 10f);
                Button b = CreateButton(parent, warCaption[i], new Vector2(x, warTop - 44f), new Vector2(warW, 44f), TabOff);
                b.GetComponentInChildren<Text>().fontSize = 15;
                warViewButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.WarViewRange = range;
                    RefreshSkillFxButtons();
                });
            }
            Text warHint = CreateText(parent,
                Tr.Pick("ทุกคน = เห็นไกลสุดทุกแมพ พร้อมชื่อตัวละครทุกคนที่เห็น (ค่าเริ่มต้น) ; ถ้าแลคเลือก ใกล้ 100 / กลาง 130 / ไกล 160 = ในศึกเห็นคนเท่าระยะนั้น ชื่อคนไกลถูกซ่อน นอกศึกเห็นตามจอ (ระยะสกิลยังถึงทุกระดับ)",
                        "Everyone = farthest view on every map, with every visible player's name (default) ; if it lags pick Near 100 / Medium 130 / Far 160 = that exact range in war, far names hidden, screen range elsewhere (skills still reach)"),
                12, TextAnchor.UpperLeft, TextDim);
            warHint.rectTransform.anchoredPosition = new Vector2(0f, warTop - 82f);
            warHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 22f);

            // --- ภาพนวล ---
            float softTop = warTop - 118f;
            // This section is built only when the soft-look feature is available. When it is not,
            // softTop stays at warTop - 118 and the closing tip moves up into that space.
            if (RanSoftLook.Available)
            {
                Header(parent, Tr.T("ภาพนวล"), softTop);
                float trow = softTop - 42f;
                float rw = (ContentW - 50f) * 0.5f;
                // Two columns, each (ContentW - 50)/2 wide, centred at ±rx. With ContentW 580, rw
                // = 265 and rx = 137.5.
                float rx = (ContentW - 50f) * 0.25f + 5f;
                // Each checkbox starts from the current value and writes back live. The toggles
                // are also kept in softToggles so LoadDisplayValues can resync them without firing
                // these callbacks.
                softToggles[0] = CreateLiveCheckbox(parent, Tr.T("ลบรอยหยัก (ขอบเนียน)"),
                    RanSoftLook.AntiAlias, new Vector2(-rx, trow), v => RanSoftLook.AntiAlias = v, rw);
                softToggles[1] = CreateLiveCheckbox(parent, Tr.T("แสงฟุ้ง (สกิลเรืองแสง)"),
                    RanSoftLook.Bloom, new Vector2(rx, trow), v => RanSoftLook.Bloom = v, rw);
                trow -= 38f;
                softToggles[2] = CreateLiveCheckbox(parent, Tr.T("โทนสีนุ่ม"),
                    RanSoftLook.Tone, new Vector2(-rx, trow), v => RanSoftLook.Tone = v, rw);
                softToggles[3] = CreateLiveCheckbox(parent, Tr.T("เงานุ่ม (ขอบเงาไม่แข็ง)"),
                    RanSoftLook.SoftShadow, new Vector2(rx, trow), v => RanSoftLook.SoftShadow = v, rw);
                trow -= 40f;
                RectTransform srow = CreateChild(parent, "SoftStrengthRow", new Vector2(0f, trow), new Vector2(ContentW - 40f, 30f));
                Text ssL = CreateText(srow, Tr.T("ความนวล"), 15, TextAnchor.MiddleLeft, TextOn);
                ssL.rectTransform.anchoredPosition = new Vector2(-(ContentW - 40f) * 0.5f + 70f, 0f);
                ssL.rectTransform.sizeDelta = new Vector2(140f, 24f);
                Text ssVal = CreateText(srow, Mathf.RoundToInt(RanSoftLook.Strength * 100f) + "%", 15, TextAnchor.MiddleRight, Gold);
                ssVal.rectTransform.anchoredPosition = new Vector2((ContentW - 40f) * 0.5f - 40f, 0f);
                ssVal.rectTransform.sizeDelta = new Vector2(80f, 24f);
                Slider ss = CreateSlider(srow, new Vector2(20f, -2f), new Vector2(ContentW - 300f, 20f));
                ss.minValue = 0f;
                ss.maxValue = 1f;
                // The value is set before the listener is added, so the first assignment does not
                // write the setting back.
                ss.value = RanSoftLook.Strength;
                ss.onValueChanged.AddListener((float v) =>
                {
                    RanSoftLook.Strength = v;
                    // Shows the strength as a whole percent. For example, 0.374 shows as 37%.
                    ssVal.text = Mathf.RoundToInt(v * 100f) + "%";
                });
                trow -= 34f;
                Text ssHint = CreateText(parent, Tr.T("คอลัมน์ซ้ายแทบไม่กินเครื่อง | คอลัมน์ขวากินเครื่องปานกลาง - เครื่องร้อนหรือเฟรมตกให้ปิดฝั่งขวาก่อน"),
                    12, TextAnchor.UpperLeft, TextDim);
                ssHint.rectTransform.anchoredPosition = new Vector2(0f, trow);
                ssHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 22f);
                // Moves the bottom of this section down so that the tip below goes underneath the
                // strength hint.
                softTop = trow - 40f;
            }
            float tipY = softTop - 6f;
            Text tip = CreateText(parent,
                Tr.T("ต่ำสุด = ลื่น + เอฟเฟกต์ต่ำเฉพาะตัวเอง + คนอื่นไม่ใส่ชุด (เครื่องอ่อน/สงคราม)\nลื่น = ปิดเงา + ลดความละเอียด | ชัด = ความละเอียดเต็ม เงาไกล\nการตั้งค่ามีผลทันทีและจำไว้ให้ตอนเปิดเกมครั้งหน้า"),
                12, TextAnchor.UpperLeft, TextDim);
            tip.rectTransform.anchoredPosition = new Vector2(0f, tipY);
            tip.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 60f);
            // The tip's rect is 60 high and centred on tipY. A lowest point of tipY - 70 therefore
            // covers the tip's lower edge plus a 40-unit margin, before FitScrollBody adds its own
            // pad.
            FitScrollBody(body, topUsed, tipY - 70f);
        }

        // ====================== screen tab ======================
        void BuildScreenTab(Transform parent)
        {
            // This tab does not scroll, so every position is measured from the top of the visible
            // panel.
            float topUsed = (WinH - 60f) * 0.5f;
            Header(parent, Tr.T("โหมดหน้าจอ"), topUsed - 30f);

            // fullscreen vs windowed
            float hw = (ContentW - 50f) / 2f;
            // Two buttons, each (ContentW - 50)/2 wide, one on each side of a 10-unit gap.
            fullscreenBtn = CreateButton(parent, Tr.T("เต็มจอ"),
                new Vector2(-ContentW * 0.5f + 20f + hw * 0.5f, topUsed - 82f), new Vector2(hw, 48f), TabOff);
            fullscreenBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                // เต็มจอแบบไร้ขอบ ใช้ความละเอียดสูงสุดที่จอรองรับ
                Resolution res = Screen.resolutions.Length > 0
                    ? Screen.resolutions[Screen.resolutions.Length - 1]
                    : Screen.currentResolution;
                // Always switches to borderless full screen at the chosen resolution. When
                // Screen.resolutions is empty, the current resolution is used instead.
                Screen.SetResolution(res.width, res.height, FullScreenMode.FullScreenWindow);
                LoadDisplayValues();
            });
            windowedBtn = CreateButton(parent, Tr.T("หน้าต่าง"),
                new Vector2(-ContentW * 0.5f + 20f + hw * 1.5f + 10f, topUsed - 82f), new Vector2(hw, 48f), TabOff);
            windowedBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                // The window is kept 120 pixels smaller than the display in each direction, but
                // never smaller than 1024 x 576. For example, on a 1366 x 768 display running full
                // screen, this gives 1246 x 648.
                int width = Mathf.Min(Screen.width, Display.main.systemWidth - 120);
                int height = Mathf.Min(Screen.height, Display.main.systemHeight - 120);
                Screen.SetResolution(Mathf.Max(width, 1024), Mathf.Max(height, 576), FullScreenMode.Windowed);
                LoadDisplayValues();
            });

            // resolution
            Header(parent, Tr.T("ขนาดหน้าจอ"), topUsed - 150f);
            // Fills resolutionChoices first. The number of choices then decides the grid layout
            // below.
            BuildResolutionChoices();
            // Up to three columns. With a single choice there is one column, which is as wide as
            // the content.
            int cols = Mathf.Min(3, Mathf.Max(1, resolutionChoices.Count));
            float rw = (ContentW - 40 - (cols - 1) * 10f) / cols;
            for (int i = 0; i < resolutionChoices.Count; i++)
            {
                Vector2Int res = resolutionChoices[i];
                int col = i % cols, row = i / cols;
                float x = -ContentW * 0.5f + 20f + col * (rw + 10f) + rw * 0.5f;
                // Buttons fill left to right and then wrap into rows 54 units apart. The fifth
                // choice (i = 4) goes in column 1 of row 1.
                Button b = CreateButton(parent, $"{res.x}x{res.y}", new Vector2(x, topUsed - 202f - row * 54f), new Vector2(rw, 44f), TabOff);
                b.GetComponentInChildren<Text>().fontSize = 15;
                resolutionButtons.Add(b);
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    // Keeps the current full-screen mode and changes only the size.
                    Screen.SetResolution(res.x, res.y, Screen.fullScreenMode);
                    LoadDisplayValues();
                });
            }
            // The info text goes below the last row of buttons. rows is at least 1, so the text
            // does not move up when the list is small.
            int rows = Mathf.Max(1, Mathf.CeilToInt(resolutionChoices.Count / (float)cols));
            Text infoText = CreateText(parent,
                Tr.T("เต็มจอเป็นแบบไร้ขอบ สลับหน้าต่างอื่นได้เร็ว\nขนาดหน้าจอมีผลทันที และจำไว้ให้ตอนเปิดเกมครั้งหน้า"),
                12, TextAnchor.UpperLeft, TextDim);
            infoText.rectTransform.anchoredPosition = new Vector2(0f, topUsed - 202f - rows * 54f - 22f);
            infoText.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 60f);
        }

        /// <summary>Re-style the effect/damage/costume/war-view buttons against the current values.</summary>
        void RefreshSkillFxButtons()
        {
            // Rebuilds the highlight of the effect, damage, costume and war-view groups from the
            // stored settings, so every click handler in those groups can call it after any
            // change.
            int mode = RanGameOptions.DamageNumbers;
            for (int i = 0; i < dmgButtons.Length; i++)
                if (dmgButtons[i] != null) Paint(dmgButtons[i].GetComponent<Image>(), i == mode);
            // ระดับเอฟเฟกต์: แถว 0..4 = Level 4..0 (Max..Off)
            int lvl = (int)RanFxLevel.Current;
            // Reverses the layout mapping. Level 3 (High) lights the button at index 1.
            for (int i = 0; i < fxLevelButtons.Length; i++)
                if (fxLevelButtons[i] != null) Paint(fxLevelButtons[i].GetComponent<Image>(), (4 - i) == lvl);
            bool mine = RanSkillFxOption.Current == RanSkillFxOption.Mode.Mine;
            for (int i = 0; i < fxWhoButtons.Length; i++) // แถว 0 = ตัวเอง (Mine), แถว 1 = ทุกคน (All)
                if (fxWhoButtons[i] != null) Paint(fxWhoButtons[i].GetComponent<Image>(), (i == 0) == mine);
            bool hide = RanGameOptions.HideOthersCostume;
            for (int i = 0; i < costumeButtons.Length; i++) // แถว 0 = แสดง (false), แถว 1 = ไม่ใส่ชุด (true)
                if (costumeButtons[i] != null) Paint(costumeButtons[i].GetComponent<Image>(), (i == 1) == hide);
            int wv = RanGameOptions.WarViewRange;
            for (int i = 0; i < warViewButtons.Length; i++)
                if (warViewButtons[i] != null)
                    Paint(warViewButtons[i].GetComponent<Image>(), RanGameOptions.WarViewChoices[i] == wv);
        }

        void BuildResolutionChoices()
        {
            // Keeps resolutions at least 1280 wide with an aspect between 1.5 and 2.5. For
            // example, 1280 x 1024 (1.25) is dropped and 1920 x 1080 (≈1.78) is kept.
            resolutionChoices.Clear();
            HashSet<int> seen = new HashSet<int>();
            foreach (Resolution r in Screen.resolutions)
            {
                if (r.width < 1280) continue;
                float aspect = (float)r.width / r.height;
                if (aspect < 1.5f || aspect > 2.5f) continue;
                // Packs width and height into a single number, so entries that differ only in
                // refresh rate count as one choice.
                int key = r.width * 65536 + r.height;
                if (seen.Add(key)) resolutionChoices.Add(new Vector2Int(r.width, r.height));
            }
            // Sorted from smallest to largest pixel count.
            resolutionChoices.Sort((a, b) => (a.x * a.y).CompareTo(b.x * b.y));
            while (resolutionChoices.Count > 5) resolutionChoices.RemoveAt(resolutionChoices.Count - 2 - (resolutionChoices.Count % 2));
            // When nothing passes the filter, there is still one button, for the display's native
            // size.
            if (resolutionChoices.Count == 0)
                resolutionChoices.Add(new Vector2Int(Display.main.systemWidth, Display.main.systemHeight));
        }

        void LoadDisplayValues()
        {
            loadingDisplay = true;
            RefreshSkillFxButtons();
            // ปุ่มคืนค่าเดิม: โผล่เฉพาะเมื่อมีค่าเดิมให้คืน
            if (restoreGfxButton != null)
                restoreGfxButton.gameObject.SetActive(RanGraphicsOptions.HasBefore);
            // SetIsOnWithoutNotify updates the checkboxes without firing their onChanged
            // callbacks. Loading therefore never writes the settings it is only displaying.
            bool[] sVals = { RanSoftLook.AntiAlias, RanSoftLook.Bloom, RanSoftLook.Tone, RanSoftLook.SoftShadow };
            for (int i = 0; i < softToggles.Length; i++)
                if (softToggles[i] != null) softToggles[i].SetIsOnWithoutNotify(sVals[i]);
            RanGraphicsOptions.Preset current = RanGraphicsOptions.CurrentPreset;
            for (int i = 0; i < presetButtons.Length; i++)
                if (presetButtons[i] != null) Paint(presetButtons[i].GetComponent<Image>(), PresetOrder[i] == current);
            int curFps = RanGraphicsOptions.TargetFps;
            for (int i = 0; i < fpsButtons.Length; i++)
                if (fpsButtons[i] != null) Paint(fpsButtons[i].GetComponent<Image>(), FpsChoices[i] == curFps);
            // Setting the slider value fires its listener, and loadingDisplay is what makes that
            // listener ignore it.
            if (renderScaleSlider != null) { renderScaleSlider.value = RanGraphicsOptions.RenderScale; renderScaleValue.text = RanGraphicsOptions.RenderScale.ToString("0.00"); }
            // fullscreenBtn only exists on the PC screen tab, so this block is skipped on touch.
            if (fullscreenBtn != null)
            {
                // Any mode other than Windowed, including exclusive full screen, counts as full
                // screen for the highlight.
                bool fs = Screen.fullScreenMode != FullScreenMode.Windowed;
                Paint(fullscreenBtn.GetComponent<Image>(), fs);
                Paint(windowedBtn.GetComponent<Image>(), !fs);
                for (int i = 0; i < resolutionButtons.Count; i++)
                {
                    Vector2Int res = resolutionChoices[i];
                    // A resolution button is highlighted only when the current screen size matches
                    // it exactly. On a size that is not in the list, none is lit.
                    bool active = Screen.width == res.x && Screen.height == res.y;
                    Paint(resolutionButtons[i].GetComponent<Image>(), active);
                }
            }
            // Must be reset here, because it is also the only place the flag is set. If it stayed
            // true, the render-scale slider would stop applying changes.
            loadingDisplay = false;
        }

        // =================== audio tab ===================
        void BuildAudioTab(Transform outerParent)
        {
            // Scrolls like the display tab. On touch the three rows plus the buttons are taller
            // than the 360-unit viewport.
            float viewH = WinH - 60f;
            RectTransform body = ScrollBody(outerParent, viewH);
            Transform parent = body;
            float topUsed = viewH * 0.5f;
            Header(parent, Tr.T("เสียง"), topUsed - 30f);

            // Each row creates its slider and mute toggle through out parameters. The listeners
            // are added here, after CreateAudioRow has already set the slider to its 0.8 default.
            CreateAudioRow(parent, Tr.T("เสียงเอฟเฟกต์ (SFX)"), topUsed - 90f, out sfxSlider, out sfxMuteToggle);
            sfxSlider.onValueChanged.AddListener((v) => RanAudioManager.Instance.SetSfxVolume(v));
            // Muting is saved at once, but volume changes are only saved by the Save button or by
            // a mute change.
            sfxMuteToggle.onValueChanged.AddListener((m) => { RanAudioManager.Instance.SetSfxMute(m); RanAudioManager.Instance.SaveSettings(); });

            CreateAudioRow(parent, Tr.T("เสียงบรรยากาศ"), topUsed - 180f, out envSlider, out envMuteToggle);
            envSlider.onValueChanged.AddListener((v) => RanAudioManager.Instance.SetAmbienceVolume(v));
            envMuteToggle.onValueChanged.AddListener((m) => { RanAudioManager.Instance.SetAmbienceMute(m); RanAudioManager.Instance.SaveSettings(); });

            CreateAudioRow(parent, Tr.T("เพลงประกอบ (BGM)"), topUsed - 270f, out bgmSlider, out bgmMuteToggle);
            bgmSlider.onValueChanged.AddListener((v) => RanAudioManager.Instance.SetBgmVolume(v));
            bgmMuteToggle.onValueChanged.AddListener((m) => { RanAudioManager.Instance.SetBgmMute(m); RanAudioManager.Instance.SaveSettings(); });

            // On touch the Save button comes right after the rows. On PC it is pinned 40 units
            // above the panel's bottom edge, for example at -235 when WinH is 610.
            Button save = CreateButton(parent, Tr.T("บันทึก"), new Vector2(0f, Touch ? topUsed - 345f : -topUsed + 40f), new Vector2(180f, 44f), TabOn);
            save.onClick.AddListener(() => { RanAudioManager.Instance.PlayButtonClick(); RanAudioManager.Instance.SaveSettings(); });

            // ตั้งค่าคุยด้วยเสียง: Touch = แถวใต้ปุ่มบันทึก
            float footerY = Touch ? topUsed - 367f : -topUsed + 24f;
            if (RanVoiceClient.Available)
            {
                // On touch, WinH equals TouchWinH, so topUsed is 180 and voiceY is -240. That is
                // below the viewport, which is why it has to be reached by scrolling.
                float voiceY = Touch ? topUsed - TouchWinH : -topUsed + 92f;
                if (!Touch)
                    save.GetComponent<RectTransform>().anchoredPosition = new Vector2(-110f, -topUsed + 40f);
                Button voice = CreateButton(parent, Tr.T("ตั้งค่าคุยด้วยเสียง"),
                    Touch ? new Vector2(0f, voiceY) : new Vector2(110f, -topUsed + 40f),
                    new Vector2(Touch ? 300f : 200f, 44f), TabOn); // บน PC = คู่บันทึก
                voice.onClick.AddListener(() => { RanAudioManager.Instance.PlayButtonClick(); RanVoiceWindow.Open(); });
                if (Touch) footerY = voiceY - 22f;
            }

            FitScrollBody(body, topUsed, footerY, 24f);
        }

        void CreateAudioRow(Transform parent, string title, float yPos,
                            out Slider slider, out Toggle muteToggle)
        {
            // Row is 70 high. The label and mute toggle sit in its upper half at y = 20, and the
            // slider sits below them at y = -14.
            RectTransform row = CreateChild(parent, title + "_Row", new Vector2(0f, yPos), new Vector2(ContentW - 40f, 70f));
            float rw = ContentW - 40f;

            Text label = CreateText(row, title, 15, TextAnchor.MiddleLeft, TextOn);
            label.rectTransform.anchoredPosition = new Vector2(-rw * 0.5f + 120f, 20f);
            label.rectTransform.sizeDelta = new Vector2(220f, 24f);

            RectTransform toggleRect = CreateChild(row, "MuteToggle", new Vector2(rw * 0.5f - 60f, 20f), new Vector2(28f, 28f));
            Image bgImg = toggleRect.gameObject.AddComponent<Image>();
            bgImg.color = BoxBack;
            Image checkImg = CreateChild(toggleRect, "Checkmark", Vector2.zero, new Vector2(18f, 18f)).gameObject.AddComponent<Image>();
            checkImg.color = Gold;
            // The toggle lives on the box image itself. The check image is what Unity shows or
            // hides as isOn changes.
            muteToggle = toggleRect.gameObject.AddComponent<Toggle>();
            muteToggle.targetGraphic = bgImg;
            muteToggle.graphic = checkImg;

            Text muteLabel = CreateText(row, Tr.Pick("ปิด", "Mute"), 12, TextAnchor.MiddleLeft, TextDim);
            muteLabel.rectTransform.anchoredPosition = new Vector2(rw * 0.5f - 30f, 20f);
            muteLabel.rectTransform.sizeDelta = new Vector2(40f, 24f);

            slider = CreateSlider(row, new Vector2(0f, -14f), new Vector2(rw - 20f, 24f));
            slider.minValue = 0f; slider.maxValue = 1f;
            // A placeholder value. LoadAudioValues replaces it with the stored volume when the
            // window opens.
            slider.value = 0.8f;
        }

        void LoadValues()
        {
            // Runs every time the window is shown, after the tabs are built. The Game and Control
            // tabs are not reloaded here: they are filled with their current values only when they
            // are built.
            LoadDisplayValues();
            LoadAudioValues();
            LoadUiValues();
        }

        void LoadAudioValues()
        {
            RanAudioManager am = RanAudioManager.Instance;
            // Loads the saved audio settings before reading them. Setting the controls below goes
            // through their listeners, which push the same values back to the audio manager, and
            // for the mute toggles also save them.
            am.LoadSettings();
            if (sfxSlider != null) sfxSlider.value = am.sfxVolume;
            if (sfxMuteToggle != null) sfxMuteToggle.isOn = am.sfxMuted;
            if (envSlider != null) envSlider.value = am.ambienceVolume;
            if (envMuteToggle != null) envMuteToggle.isOn = am.ambienceMuted;
            if (bgmSlider != null) bgmSlider.value = am.bgmVolume;
            if (bgmMuteToggle != null) bgmMuteToggle.isOn = am.bgmMuted;
        }

        // =================== ui tab (ปรับแต่งขนาด UI — รองรับจอทุกขนาด) ===================
        void BuildUiTab(Transform outerParent)
        {
            // Positions are relative to the top of the viewport, and FitScrollBody at the end
            // stretches the body down to topUsed - 540 plus padding.
            float viewH = WinH - 60f;
            RectTransform body = ScrollBody(outerParent, viewH);
            Transform parent = body;
            float topUsed = viewH * 0.5f;
            Header(parent, Tr.T("ขนาดอินเตอร์เฟส"), topUsed - 30f);
            Button edit = CreateButton(parent, Tr.T("ปรับแต่ง UI"),
                new Vector2(ContentW * 0.5f - 96f, topUsed - 30f), new Vector2(172f, 38f), TabOn);
            edit.onClick.AddListener(() =>
            {
                RanAudioManager.Instance?.PlayButtonClick();
                // Does nothing until the gameplay HUD exists, so the button is silent on screens
                // where there is no layout to edit.
                if (RanHudMobile.Instance == null) return; // ยังไม่ได้เข้าไปฉากเล่น → ไม่มีอะไรให้แต่ง
                RanHudLayoutEditor.Open();
            });
            Text info = CreateText(parent, Tr.T("กดปุ่ม “ปรับแต่ง UI” เพื่อลากย้ายและย่อขยายปุ่มบนหน้าจอเกมได้เอง\nผังที่ตั้งไว้จะถูกจำแยกตามไอดี และแยกระหว่างจอมือถือกับจอใหญ่"),
                13, TextAnchor.UpperLeft, TextDim);
            info.rectTransform.anchoredPosition = new Vector2(0f, topUsed - 96f);
            info.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 60f);

            // --- ภาษาข้อความในแชท ---
            Header(parent, Tr.T("ภาษาข้อความในแชท"), topUsed - 174f);
            // The stored chat language is the button index: 0 all, 1 Thai, 2 English.
            string[] langCaption = { Tr.T("แสดงทั้งหมด"), Tr.T("เฉพาะไทย"), Tr.T("เฉพาะ EN") };
            float lw = (ContentW - 60f) / 3f;
            for (int i = 0; i < chatLangButtons.Length; i++)
            {
                int mode = i;
                float x = -ContentW * 0.5f + 20f + lw * 0.5f + i * (lw + 10f);
                Button b = CreateButton(parent, langCaption[i],
                    new Vector2(x, topUsed - 218f), new Vector2(lw, 44f), TabOff);
                chatLangButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.ChatLanguage = mode;
                    // The chat filter is re-applied straight away, so the displayed chat reflects
                    // the new language choice without waiting for new messages.
                    RanHudMobile.Instance?.RefreshChatFilter();
                    RefreshChatLangButtons();
                });
            }
            Text langHint = CreateText(parent, Tr.T("กรองเฉพาะข้อความที่ผู้เล่นคนอื่นพิมพ์ (ไทย = มีอักษรไทย, EN = อักษรละตินล้วน) กระซิบถึงเราและประกาศแสดงเสมอ"),
                12, TextAnchor.UpperCenter, TextDim);
            langHint.rectTransform.anchoredPosition = new Vector2(0f, topUsed - 254f);
            langHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 24f);

            // --- คำหยาบในแชท ---
            Header(parent, Tr.T("คำหยาบในแชท"), topUsed - 292f);
            // Index 1 means hiding is on. The same index rule is used by RefreshBadWordButtons.
            string[] badCaption = { Tr.T("แสดง"), Tr.T("ซ่อน (xxx)") };
            float bw = (ContentW - 50f) / 2f;
            for (int i = 0; i < badWordButtons.Length; i++)
            {
                bool hide = i == 1;
                float x = -ContentW * 0.5f + 20f + bw * 0.5f + i * (bw + 10f);
                Button b = CreateButton(parent, badCaption[i], new Vector2(x, topUsed - 336f), new Vector2(bw, 44f), TabOff);
                badWordButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.HideBadWords = hide;
                    // Calls RanBadWordClient.Push after storing the new choice.
                    RanBadWordClient.Push();
                    RefreshBadWordButtons();
                });
            }
            Text badHint = CreateText(parent,
                Tr.T("ซ่อน = คำหยาบที่คนอื่นพิมพ์จะขึ้นเป็น xxx เฉพาะบนจอของเรา (ข้อความเก่าที่ขึ้นไปแล้วไม่เปลี่ยน)"),
                12, TextAnchor.UpperCenter, TextDim);
            badHint.rectTransform.anchoredPosition = new Vector2(0f, topUsed - 372f);
            badHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 40f);
            // These rows are highlighted when they are built, and again on each click.
            RefreshBadWordButtons();

            // --- แสดงข้อความเก็บไอเทม/เงินในแชท ---
            Header(parent, Tr.T("แสดงข้อความเก็บไอเทม/เงินในแชท"), topUsed - 420f);
            // The pickup row reuses bw, the two-column width from the bad-word row, so both rows
            // line up.
            string[] pickCaption = { Tr.T("ไม่แสดง"), Tr.T("แสดง") };
            for (int i = 0; i < pickupLineButtons.Length; i++)
            {
                bool show = i == 1;
                float x = -ContentW * 0.5f + 20f + bw * 0.5f + i * (bw + 10f);
                Button b = CreateButton(parent, pickCaption[i], new Vector2(x, topUsed - 464f), new Vector2(bw, 44f), TabOff);
                pickupLineButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.ChatPickupLines = show;
                    RefreshPickupLineButtons();
                });
            }
            Text pickHint = CreateText(parent,
                Tr.T("ไม่แสดง = เก็บของ/เงินแล้วไม่ขึ้นในแชท (ป้ายสีเขียว “ได้รับ” ยังขึ้นตามปกติ)"),
                15, TextAnchor.UpperCenter, TextDim);
            pickHint.rectTransform.anchoredPosition = new Vector2(0f, topUsed - 500f);
            pickHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 40f);
            RefreshPickupLineButtons();
            FitScrollBody(body, topUsed, topUsed - 540f, 24f);
        }

        void RefreshPickupLineButtons()
        {
            // Index 1 ("show") lights when pickup lines are shown, and index 0 lights otherwise.
            bool show = RanGameOptions.ChatPickupLines;
            for (int i = 0; i < pickupLineButtons.Length; i++)
                if (pickupLineButtons[i] != null)
                    Paint(pickupLineButtons[i].GetComponent<Image>(), (i == 1) == show);
        }

        void RefreshBadWordButtons()
        {
            bool hide = RanGameOptions.HideBadWords;
            for (int i = 0; i < badWordButtons.Length; i++)
                if (badWordButtons[i] != null)
                    Paint(badWordButtons[i].GetComponent<Image>(), (i == 1) == hide);
        }

        void RefreshChatLangButtons()
        {
            // A stored value outside 0–2 lights no button.
            int mode = RanGameOptions.ChatLanguage;
            for (int i = 0; i < chatLangButtons.Length; i++)
                if (chatLangButtons[i] != null)
                    Paint(chatLangButtons[i].GetComponent<Image>(), i == mode);
        }

        void LoadUiValues()
        {
            RefreshChatLangButtons();
        }

        /// <summary>แถว "ใช้ล็อคหัว: [ใช่] [ไม่ใช่]" — toggle 2 ปุ่ม</summary>
        void CreateHeadLockRow(Transform parent, Vector2 pos)
        {
            // On touch the row is ContentW - 20 wide, kept between 520 and 760. On PC it is fixed
            // at 520, matching CreateLiveCheckbox so that it lines up with the checkboxes around
            // it.
            float w = Touch ? Mathf.Clamp(ContentW - 20f, 520f, 760f) : 520f;
            float h = Touch ? 32f : 28f;
            RectTransform box = CreateChild(parent, "HeadLockUse_Box", pos, new Vector2(w, h));
            float btnW = 84f, gap = 6f;
            // The label takes whatever space the two buttons, three gaps and 20 units of padding
            // leave. At w = 520 that is 520 - 168 - 18 - 20 = 314.
            float labelW = w - 2f * btnW - 3f * gap - 20f;
            Text label = CreateText(box, Tr.T("ใช้ล็อคหัว (เกมล็อกเป้าให้เอง)"), 15, TextAnchor.MiddleLeft, TextOn);
            label.rectTransform.anchoredPosition = new Vector2(-w * 0.5f + 20f + labelW * 0.5f, 0f);
            label.rectTransform.sizeDelta = new Vector2(labelW, 26f);
            string[] caps = { Tr.T("ใช่"), Tr.T("ไม่ใช่") };
            for (int j = 0; j < headLockButtons.Length; j++)
            {
                bool use = j == 0;
                // Both buttons are right-aligned. At w = 520, "yes" (j = 0) is centred at 122 and
                // "no" (j = 1) at 212.
                float bx = w * 0.5f - gap - btnW * 0.5f - (1 - j) * (btnW + gap);
                Button b = CreateButton(box, caps[j], new Vector2(bx, 0f), new Vector2(btnW, h), TabOff);
                headLockButtons[j] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.HeadLockUse = use;
                    RefreshHeadLockButtons();
                });
            }
            RefreshHeadLockButtons();
        }

        void RefreshHeadLockButtons()
        {
            bool use = RanGameOptions.HeadLockUse;
            for (int i = 0; i < headLockButtons.Length; i++)
                if (headLockButtons[i] != null)
                    Paint(headLockButtons[i].GetComponent<Image>(), (i == 0) == use); // แถว 0 = ใช่ (use)
        }

        // =================== keys tab (PC เท่านั้น) ===================
        void BuildKeysTab(Transform parent)
        {
            // This tab does not scroll. All rows have to fit under the header on the 610-high PC
            // window.
            float topUsed = (WinH - 60f) * 0.5f;
            Header(parent, Tr.T("ปุ่มลัด"), topUsed - 26f);
            keyHint = CreateText(parent, Tr.T("กดปุ่มด้านขวาของบรรทัด แล้วกดปุ่มบนคีย์บอร์ดที่ต้องการ · ESC = ยกเลิกการตั้ง"),
                12, TextAnchor.MiddleLeft, TextDim);
            keyHint.rectTransform.anchoredPosition = new Vector2(0f, topUsed - 50f);
            keyHint.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 22f);

            float colW = (ContentW - 40f) / 3f;
            float rowH = 26f;
            int perCol = Mathf.CeilToInt(RanKeyBindings.Rows.Length / 3f);
            for (int i = 0; i < RanKeyBindings.Rows.Length; i++)
            {
                var (action, job, _) = RanKeyBindings.Rows[i];
                int col = i / perCol, r = i % perCol;
                float x = -ContentW * 0.5f + 20f + col * colW;
                float y = topUsed - 76f - r * rowH;
                Text lbl = CreateText(parent, job, 13, TextAnchor.MiddleLeft, TextOn);
                lbl.rectTransform.anchoredPosition = new Vector2(x + colW * 0.3f, y);
                lbl.rectTransform.sizeDelta = new Vector2(colW * 0.6f, rowH - 4f);
                // Each button shows the action's current key. Its Text is kept in keyRows so that
                // later changes can relabel it.
                Button b = CreateButton(parent, RanKeyBindings.LabelOf(action), new Vector2(x + colW * 0.8f, y), new Vector2(colW * 0.36f, rowH - 5f), TabOff);
                Text btnLabel = b.GetComponentInChildren<Text>();
                btnLabel.fontSize = 12;
                keyRows.Add((action, btnLabel));
                // Copied into a local so each listener captures its own action.
                RanKeyBindings.Action captured = action;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    // Starts capture. Pressing another row's button while waiting simply changes
                    // the target, and the row that was abandoned keeps its "..." until
                    // RefreshKeyLabels runs.
                    capturing = captured;
                    btnLabel.text = "...";
                    keyHint.text = Tr.F("กดปุ่มที่ต้องการสำหรับ \"{0}\" (ESC = ยกเลิก)", RowLabel(captured));
                });
            }

            // ข้างล่างซ้าย: คืนค่าเริ่มต้น
            Button reset = CreateButton(parent, Tr.T("คืนค่าเริ่มต้นทั้งหมด"), new Vector2(-ContentW * 0.5f + 110f, topUsed - 76f - perCol * rowH - 16f), new Vector2(200f, 34f), TabOff);
            // Placed below the last row of the tallest column, on the left. The number-key
            // checkbox sits on the same line to the right.
            reset.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                RanKeyBindings.ResetAll();
                RefreshKeyLabels();
                keyHint.text = Tr.T("คืนค่าปุ่มลัดทั้งหมดกลับเป็นค่าเริ่มต้นแล้ว");
            });

            // This checkbox is not kept in a field, so it shows the value it had when built and is
            // not refreshed when the window reopens.
            CreateLiveCheckbox(parent, Tr.T("ใช้ปุ่มเลข 0-9 บนคีย์บอร์ด (ปิด = กดเลขแล้วไม่ใช้สกิล)"),
                               RanKeyBindings.NumberKeysEnabled,
                               new Vector2(115f, topUsed - 76f - perCol * rowH - 16f),
                               on => RanKeyBindings.NumberKeysEnabled = on,
                               ContentW - 270f);
        }

        static string RowLabel(RanKeyBindings.Action a)
        {
            // Looks up the row's display name. Any action not listed in Rows falls back to the
            // enum name.
            foreach (var (action, job, _) in RanKeyBindings.Rows)
                if (action == a) return job;
            return a.ToString();
        }

        void RefreshKeyLabels()
        {
            foreach (var (action, label) in keyRows)
                if (label != null) label.text = RanKeyBindings.LabelOf(action);
        }

        void Update()
        {
            // Update runs every frame on this component, but only does work while a capture is
            // pending.
            if (capturing == null) return;
            Keyboard kb = Keyboard.current;
            // With no keyboard present, capture stays pending until one appears or the window is
            // closed.
            if (kb == null) return;
            foreach (var key in kb.allKeys)
            {
                if (!key.wasPressedThisFrame) continue;
                RanKeyBindings.Action target = capturing.Value;
                // Capture ends on the first key pressed this frame. That covers Escape, a refused
                // movement key and a successful binding, so every one of these needs the row
                // button pressed again before another key can be captured.
                capturing = null;
                if (key.keyCode == Key.Escape)
                {
                    keyHint.text = Tr.T("ยกเลิกแล้ว - ปุ่มเดิมยังใช้ได้ตามปกติ");
                    RefreshKeyLabels();
                    return;
                }
                // Movement keys are refused. Refreshing the labels puts back the old key that
                // "..." had replaced.
                if (RanKeyBindings.IsMovementKey(key.keyCode))
                {
                    keyHint.text = Tr.F("{0} เป็นปุ่มบังคับเดิน ตั้งเป็นปุ่มลัดไม่ได้", RanKeyBindings.Label(key.keyCode));
                    RefreshKeyLabels();
                    return;
                }
                // The conflict is checked before the new binding is stored. Any other action that
                // already used this key then has its binding set to Key.None, so the key ends up
                // bound only to the target.
                RanKeyBindings.Action? displaced = RanKeyBindings.ConflictOf(target, key.keyCode);
                RanKeyBindings.Set(target, key.keyCode);
                if (displaced != null)
                {
                    RanKeyBindings.Set(displaced.Value, Key.None);
                    keyHint.text = Tr.F("ตั้ง {0} ให้ \"{1}\" แล้ว · \"{2}\" ถูกปลดปุ่มเพราะซ้ำกัน",
                        RanKeyBindings.Label(key.keyCode), RowLabel(target), RowLabel(displaced.Value));
                }
                else
                {
                    keyHint.text = Tr.F("ตั้ง {0} ให้ \"{1}\" แล้ว", RanKeyBindings.Label(key.keyCode), RowLabel(target));
                }
                // Relabels every row, not just the target, because a displaced action's label has
                // changed too.
                RefreshKeyLabels();
                // Returns after the first pressed key, so other keys pressed in the same frame are
                // ignored.
                return;
            }
        }

        // =================== game tab ===================
        void BuildGameTab(Transform outerParent)
        {
            // Uses a fixed body height of 760, and all rows are placed from a fixed top of 340.
            // FitScrollBody later grows the body if the rows run past that.
            Bc("แท็บเกม:กล่องเลื่อน");
            RectTransform body = ScrollBody(outerParent, 760f);
            Transform parent = body;
            Header(parent, Tr.T("เกม"), 340f);
            Bc("แท็บเกม:เดินเควส");
            // qy is the running position of the current row, and each step below moves it down by
            // that row's height.
            float qy = 304f;
            CreateLiveCheckbox(parent, Tr.T("เดินเควสอัตโนมัติเมื่อแตะเควส"),
                RanQuestNavigator.AutoNavOnTap, new Vector2(0f, qy),
                v => RanQuestNavigator.AutoNavOnTap = v);
            qy -= 26f;
            Text qHint = CreateText(parent,
                Tr.T("ปิด = แตะชื่อเควสใน tracker เปิดหน้าต่างเควส | เปิด = เดินไปทำเควสเลย (ปุ่ม ▶ ไป ใช้ได้ทั้งสองแบบ)"),
                11, TextAnchor.MiddleCenter, TextDim);
            qHint.rectTransform.anchoredPosition = new Vector2(0f, qy);
            qHint.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 20f);
            qy -= 30f;
            Bc("แท็บเกม:ประหยัดแบต");
            CreateLiveCheckbox(parent, Tr.T("โหมดประหยัดแบต (หรี่จอเมื่อไม่ได้ใช้งาน)"),
                RanBatterySaver.SettingEnabled, new Vector2(0f, qy),
                v => RanBatterySaver.SettingEnabled = v);
            qy -= 30f;
            // The minutes row has three parts: a label on the left, the value on the right, and a
            // slider between them.
            RectTransform batRow = CreateChild(parent, "BatteryMinutesRow",
                new Vector2(0f, qy), new Vector2(ContentW - 40f, 30f));
            Text batLabel = CreateText(batRow, Tr.T("หรี่จอหลังไม่ได้แตะ"), 12,
                TextAnchor.MiddleLeft, TextDim);
            batLabel.rectTransform.anchoredPosition = new Vector2(-(ContentW - 40f) * 0.5f + 130f, 0f);
            batLabel.rectTransform.sizeDelta = new Vector2(240f, 22f);
            Text batValue = CreateText(batRow, Tr.F("{0} นาที", RanBatterySaver.SettingMinutes),
                12, TextAnchor.MiddleRight, TextOn);
            batValue.rectTransform.anchoredPosition = new Vector2((ContentW - 40f) * 0.5f - 60f, 0f);
            batValue.rectTransform.sizeDelta = new Vector2(100f, 22f);
            Slider batSlider = CreateSlider(batRow, new Vector2(0f, -2f), new Vector2(ContentW - 260f, 20f));
            batSlider.minValue = 1f;
            batSlider.maxValue = 30f;
            // wholeNumbers limits the slider to whole minutes from 1 to 30, and the listener still
            // rounds before storing the value.
            batSlider.wholeNumbers = true;
            batSlider.value = RanBatterySaver.SettingMinutes;
            batSlider.onValueChanged.AddListener(v =>
            {
                int m = Mathf.RoundToInt(v);
                RanBatterySaver.SettingMinutes = m;
                batValue.text = Tr.F("{0} นาที", m);
            });
            qy -= 34f;
            Bc("แท็บเกม:สวิตช์ RANPARAM");
            // Touch rows are 34 apart and PC rows 30. This spacing is used for every checkbox from
            // here down.
            float rowStep = Touch ? 34f : 30f;
            CreateLiveCheckbox(parent, Tr.T("ปฏิเสธคำเชิญปาร์ตี้อัตโนมัติ (Refuse Party)"),
                RanGameOptions.RefuseParty, new Vector2(0f, qy), v => RanGameOptions.RefuseParty = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("ปฏิเสธคำขอแลกเปลี่ยนอัตโนมัติ (Refuse Trade)"),
                RanGameOptions.RefuseTrade, new Vector2(0f, qy), v => RanGameOptions.RefuseTrade = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("ปฏิเสธคำขอดวลอัตโนมัติ (Refuse Duel)"),
                RanGameOptions.RefuseDuel, new Vector2(0f, qy), v => RanGameOptions.RefuseDuel = v);
            qy -= rowStep;
            Text l2 = CreateText(parent, Tr.T("ป้ายเหนือหัว - ตัวเอง"), 13, TextAnchor.MiddleLeft, TextDim);
            l2.rectTransform.anchoredPosition = new Vector2(0f, qy);
            l2.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 22f);
            // Section labels take up 80% of a row step, so they sit a little closer to the rows
            // they introduce.
            qy -= rowStep * 0.8f;
            CreateLiveCheckbox(parent, Tr.T("แสดงชื่อตัวเอง"),
                RanGameOptions.ShowOwnName, new Vector2(0f, qy), v => RanGameOptions.ShowOwnName = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงชื่อกิลด์ของตัวเอง"),
                RanGameOptions.ShowOwnGuildName, new Vector2(0f, qy), v => RanGameOptions.ShowOwnGuildName = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงฉายาของตัวเอง (อันดับ / ตำแหน่ง / กิจกรรม)"),
                RanGameOptions.ShowOwnTitles, new Vector2(0f, qy), v => RanGameOptions.ShowOwnTitles = v);
            qy -= rowStep;
            Text l3 = CreateText(parent, Tr.T("ป้ายเหนือหัว - ผู้เล่นคนอื่น"), 13, TextAnchor.MiddleLeft, TextDim);
            l3.rectTransform.anchoredPosition = new Vector2(0f, qy);
            l3.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 22f);
            qy -= rowStep * 0.8f;
            CreateLiveCheckbox(parent, Tr.T("แสดงชื่อผู้เล่นคนอื่น (Name Display)"),
                RanGameOptions.NameDisplay, new Vector2(0f, qy), v => RanGameOptions.NameDisplay = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงชื่อกิลด์ของคนอื่น"),
                RanGameOptions.ShowGuildName, new Vector2(0f, qy), v => RanGameOptions.ShowGuildName = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงฉายาของคนอื่น (อันดับ / ตำแหน่ง / กิจกรรม)"),
                RanGameOptions.ShowTitles, new Vector2(0f, qy), v => RanGameOptions.ShowTitles = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงป้ายร้านค้าส่วนตัวของคนอื่น"),
                RanGameOptions.ShowStallSign, new Vector2(0f, qy), v => RanGameOptions.ShowStallSign = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงหลอด HP มอนสเตอร์อัตโนมัติ (Auto crow HP bar)"),
                RanGameOptions.AutoCrowHp, new Vector2(0f, qy), v => RanGameOptions.AutoCrowHp = v);
            qy -= rowStep;
            // The head-lock row uses the same width rule as the checkboxes, so its buttons line up
            // with their boxes.
            CreateHeadLockRow(parent, new Vector2(0f, qy));
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("แสดงลูกศรล็อคหัวเหนือเป้าหมาย (เมื่อใช้ล็อคหัว)"),
                RanGameOptions.HeadLockMarker, new Vector2(0f, qy), v => RanGameOptions.HeadLockMarker = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("ฟื้นคืนชีพที่จุดเกิดอัตโนมัติ (Auto-rebirth)"),
                RanGameOptions.AutoRebirth, new Vector2(0f, qy), v => RanGameOptions.AutoRebirth = v);
            qy -= rowStep;
            CreateLiveCheckbox(parent, Tr.T("ให้ผู้อื่นดูค่าปรับเรทไอเทมของฉัน (ปิด = เห็นแค่ว่าใส่อะไร)"),
                RanInspectPrivacy.AllowInspect, new Vector2(0f, qy), v => RanInspectPrivacy.AllowInspect = v);
            qy -= rowStep;
            Bc("แท็บเกม:โน้ต RANPARAM");
            Text ng = CreateText(parent, Tr.T("ตัวเลือกเหล่านี้บันทึกในเครื่องนี้เท่านั้น (RANPARAM ของเกมต้นฉบับ)"),
                11, TextAnchor.MiddleCenter, TextDim);
            ng.rectTransform.anchoredPosition = new Vector2(0f, qy - 6f);
            ng.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 20f);
            qy -= 30f;

            Bc("แท็บเกม:เลือกประเทศ");
            // The country header is drawn 10 units below qy. BuildCountryRow then places the
            // status line and the buttons 30 and 60 units below that header.
            BuildCountryRow(parent, qy - 10f);
            qy -= 44f;
            Bc("แท็บเกม:โน้ตประเทศ");
            Text cn = CreateText(parent,
                Tr.T("ใช้กับศึกยึดเกาะเท่านั้น • ยังไม่เลือกประเทศจะเข้าศึกไม่ได้ • ปาร์ตี้ต้องเป็นประเทศเดียวกันทั้งปาร์ตี้\nผูกกับบัญชี ไม่ใช่ตัวละคร • ไม่มีผลกับภาษา เซิร์ฟที่เข้า หรือกิจกรรมอื่น"),
                11, TextAnchor.UpperCenter, TextDim);
            cn.rectTransform.anchoredPosition = new Vector2(0f, qy - 76f);
            cn.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 40f);
            qy -= 130f;
            Bc("แท็บเกม:ปรับความสูง");
            // 370 is used as the content top here, so the body is sized from just above the header
            // at 340.
            FitScrollBody(body, 370f, qy, 24f);
        }

        // =================== ควบคุม tab (การควบคุม + มุมกล้อง) ===================
        readonly Button[] perspectiveButtons = new Button[2];
        /// <summary>
        /// Indices match the mode arrays in BuildControlTab and LoadControlModeValues: 0 is Classic
        /// and 1 is Modern.
        /// </summary>
        readonly Button[] controlModeButtons = new Button[2];
        /// <summary>
        /// Holds either a one-off warning or the mode description. LoadControlModeValues only
        /// writes the description when this is empty.
        /// </summary>
        Text controlModeNote;

        void BuildControlTab(Transform outerParent)
        {
            // Fixed body height of 700, with the first row at c = 310. From there c walks down and
            // is finally passed to FitScrollBody.
            RectTransform body = ScrollBody(outerParent, 700f);
            Transform parent = body;
            float halfW = (ContentW - 60f) / 2f;
            // Two equal columns: each (ContentW - 60)/2 wide.
            float c = 310f;

            // The whole control-mode section, including the right-click checkbox, exists only when
            // the mode can be chosen.
            if (RanControlMode.Selectable)
            {
                Header(parent, Tr.T("การควบคุม"), c);
                c -= 56f;
                RanControlMode.Mode[] modes = { RanControlMode.Mode.Classic, RanControlMode.Mode.Modern };
                for (int i = 0; i < modes.Length; i++)
                {
                    RanControlMode.Mode mode = modes[i];
                    float x = -ContentW * 0.5f + 20f + halfW * 0.5f + i * (halfW + 10f);
                    Button b = CreateButton(parent, RanControlMode.Label(mode), new Vector2(x, c), new Vector2(halfW, 64f), TabOff);
                    Text l = b.GetComponentInChildren<Text>(); l.fontSize = 20; l.fontStyle = FontStyle.Bold;
                    controlModeButtons[i] = b;
                    b.onClick.AddListener(() =>
                    {
                        RanAudioManager.Instance.PlayButtonClick();
                        // สลับเป็นโหมดโมเดิร์น ⇒ ถอด W A S D + ลูกศร ออกจากปุ่มลัด
                        if (mode == RanControlMode.Mode.Modern)
                        {
                            // When switching to Modern, movement keys are first removed from any
                            // hotkeys that use them, before the mode changes. The note reports how
                            // many were removed, and it is set only when there were some.
                            List<RanKeyBindings.Action> moved = RanKeyBindings.ClearMovementConflicts();
                            if (moved.Count > 0)
                                controlModeNote.text = Tr.F(
                                    "สลับเป็นโหมดโมเดิร์นแล้ว - ถอดปุ่มเดินออกจาก {0} คำสั่ง เพราะ W A S D และลูกศรกลับมาเป็นปุ่มเดิน (ตั้งใหม่ได้ที่แท็บปุ่มลัด)",
                                    moved.Count);
                        }
                        RanControlMode.Current = mode;
                        // Repaints the two buttons. The note is left as it is if a warning was
                        // just written into it.
                        LoadControlModeValues();
                    });
                }
                c -= 60f;
                controlModeNote = CreateText(parent, "", 12, TextAnchor.UpperCenter, TextOn);
                controlModeNote.rectTransform.anchoredPosition = new Vector2(0f, c);
                controlModeNote.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 44f);
                c -= 54f;
                // Called after the note exists, so the mode description appears in it straight
                // away when the tab is built.
                LoadControlModeValues();
                CreateLiveCheckbox(parent,
                    Tr.T("คลิกขวา = ล็อกศัตรูที่ใกล้สุด ออกสกิลที่เลือก แล้วตีต่อเนื่อง (ปิด = ออกสกิลใส่เป้าที่เลือกไว้ครั้งเดียว)"),
                    RanGameOptions.RightClickAuto, new Vector2(0f, c), v => RanGameOptions.RightClickAuto = v, ContentW - 40f);
                c -= 52f;
            }
            CreateLiveCheckbox(parent,
                Tr.T("แตะ/คลิกพื้นเพื่อเดิน (ปิด = ใช้แค่ปุ่มบังคับทิศทาง)"),
                RanGameOptions.TapToMove, new Vector2(0f, c), v => RanGameOptions.TapToMove = v, ContentW - 40f);
            c -= 52f;
            CreateLiveCheckbox(parent,
                Tr.T("กดสกิลตอนไม่มีเป้า ให้หาเป้าแล้ววิ่งเข้าไปเอง (ปิด = ต้องเลือกเป้าก่อน)"),
                RanGameOptions.SkillAutoTarget, new Vector2(0f, c), v => RanGameOptions.SkillAutoTarget = v, ContentW - 40f);
            c -= 52f;

            Header(parent, Tr.T("มุมกล้อง"), c);
            c -= 52f;

            RanCameraPerspective.Mode[] perspectives = { RanCameraPerspective.Mode.Flat, RanCameraPerspective.Mode.Free };
            for (int i = 0; i < perspectives.Length; i++)
            {
                RanCameraPerspective.Mode view = perspectives[i];
                float bx = -ContentW * 0.5f + 20f + halfW * 0.5f + i * (halfW + 10f);
                // Captions and the text below come from RanCameraPerspective, so this tab holds no
                // perspective wording of its own.
                Button b = CreateButton(parent, RanCameraPerspective.Label(view), new Vector2(bx, c), new Vector2(halfW, 56f), TabOff);
                Text l = b.GetComponentInChildren<Text>(); l.fontSize = 16; l.fontStyle = FontStyle.Bold;
                perspectiveButtons[i] = b;
                b.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    RanCameraPerspective.Current = view;
                    LoadPerspectiveValues();
                });
            }
            c -= 52f;
            perspectiveNote = CreateText(parent, "", 12, TextAnchor.UpperCenter, TextDim);
            perspectiveNote.rectTransform.anchoredPosition = new Vector2(0f, c);
            perspectiveNote.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 34f);
            c -= 44f;

            Text pitchText = CreateText(parent, "", 15, TextAnchor.MiddleCenter, Color.white);
            pitchText.rectTransform.anchoredPosition = new Vector2(0f, c);
            pitchText.rectTransform.sizeDelta = new Vector2(ContentW - 260f, 52f);
            System.Action refreshPitch = () =>
            {
                // Shows the pitch rounded to whole degrees. It is rebuilt after each button press
                // by calling refreshPitch.
                pitchText.text = Tr.F("มุมกล้อง สูง/ต่ำ (2.5D): {0:0}°  (PC: PageUp / PageDown)", RanCameraPerspective.FlatPitch);
            };
            refreshPitch();
            Button down = CreateButton(parent, Tr.T("ต่ำลง"), new Vector2(-ContentW * 0.5f + 70f, c), new Vector2(110f, 52f), TabOff);
            Button up = CreateButton(parent, Tr.T("สูงขึ้น"), new Vector2(ContentW * 0.5f - 70f, c), new Vector2(110f, 52f), TabOff);
            // Each press moves the pitch by 4 degrees and saves it at once.
            down.onClick.AddListener(() => { RanAudioManager.Instance.PlayButtonClick(); RanCameraPerspective.FlatPitch -= 4f; RanCameraPerspective.SavePitch(); refreshPitch(); });
            up.onClick.AddListener(() => { RanAudioManager.Instance.PlayButtonClick(); RanCameraPerspective.FlatPitch += 4f; RanCameraPerspective.SavePitch(); refreshPitch(); });
            c -= 62f;
            LoadPerspectiveValues();

            // การเล็งสกิล — เฉพาะจอมือถือ
            if (!RanPcSkillBar.UsesPcLayout)
            {
                // Only on the touch layout: this section adds the drag-to-aim options below the
                // camera rows.
                Header(parent, Tr.T("การเล็งสกิล"), c);
                c -= 46f;
                CreateLiveCheckbox(parent, Tr.T("กดค้างที่ปุ่มสกิลแล้วลากเพื่อเล็ง"),
                    RanGameOptions.DragAim, new Vector2(0f, c), v => RanGameOptions.DragAim = v);
                c -= 30f;
                CreateLiveCheckbox(parent, Tr.T("ให้เวลาช้าลงระหว่างเล็ง"),
                    RanGameOptions.AimSlowMotion, new Vector2(0f, c), v => RanGameOptions.AimSlowMotion = v);
                c -= 34f;
                Text ahint = CreateText(parent,
                    Tr.T("แตะเบา ๆ = ร่ายทันทีเหมือนเดิม • ลากออกนอกวง = เล็ง (ลูกศร/พัดเรดาร์/วง ตามรูปทรงจริงของสกิล)\nปล่อยนิ้ว = ร่ายไปทางที่เล็ง • ลากกลับเข้ากลางปุ่ม = ยกเลิก ไม่เสียคูลดาวน์\nบัฟตัวเองกับสกิลวงรอบตัวไม่มีอะไรให้เล็ง จึงเป็นการแตะอย่างเดียว"),
                    11, TextAnchor.UpperCenter, TextDim);
                ahint.rectTransform.anchoredPosition = new Vector2(0f, c - 22f);
                ahint.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 54f);
                c -= 66f;
            }

            // When the mode cannot be chosen, the tab ends after the camera and aim sections. The
            // long two-mode explanation below is shown only when the mode is selectable.
            if (!RanControlMode.Selectable) { FitScrollBody(body, 340f, c, 24f); return; }
            Text note = CreateText(parent,
                Tr.T("แบบดั้งเดิม — เหมือนพีซีต้นฉบับ\n" +
                    "   คลิกซ้ายที่พื้น = เดินไป · คลิกซ้ายที่ศัตรู = เลือกเป้าแล้ววิ่งเข้าไปตี\n" +
                    "   คลิกขวา = ล็อกศัตรูที่ใกล้สุดให้เอง ออกสกิลที่เลือก แล้วตีต่อเนื่องจนตาย (วิ่งเข้าระยะให้เอง)\n" +
                    "   คลิกขวาที่ตัวศัตรูตรง ๆ = เลือกตัวนั้น · ปิดช่องด้านบน = คลิกขวาออกสกิลใส่เป้าที่เลือกไว้ครั้งเดียว\n" +
                    "   กดปุ่มกลาง (ล้อเมาส์) ค้างแล้วลาก = หมุนกล้อง · หมุนล้อ = ซูม\n" +
                    "   ไม่ใช้ W A S D เดิน ปุ่มพวกนี้เอาไปผูกกับสกิลได้ที่แท็บปุ่มลัด\n\n" +
                    "แบบโมเดิร์น — แบบที่เล่นกันอยู่\n" +
                    "   W A S D เดิน · คลิกซ้ายค้างแล้วลาก = หมุนกล้อง · คลิกขวา = ล็อกศัตรูใกล้สุด + ออกสกิล + ตีต่อเนื่อง\n\n" +
                    "ทั้งสองแบบ คลิกขวาไม่หมุนกล้อง และเดินออกเองเมื่อไหร่ก็หยุดตีทันที"),
                12, TextAnchor.UpperLeft, TextDim);
            // The note is 230 units tall and its centre sits 125 units below c, so its top edge is
            // 10 units under c.
            note.rectTransform.sizeDelta = new Vector2(ContentW - 40f, 230f);
            note.rectTransform.anchoredPosition = new Vector2(0f, c - 10f - 115f);
            c -= 250f;
            FitScrollBody(body, 340f, c, 24f);
        }

        /// <summary>
        /// Highlights the button that matches the current perspective and rewrites the description.
        /// The mode array order has to match the one used to build the buttons.
        /// </summary>
        void LoadPerspectiveValues()
        {
            RanCameraPerspective.Mode cur = RanCameraPerspective.Current;
            RanCameraPerspective.Mode[] modes = { RanCameraPerspective.Mode.Flat, RanCameraPerspective.Mode.Free };
            for (int i = 0; i < perspectiveButtons.Length; i++)
                if (perspectiveButtons[i] != null)
                    Paint(perspectiveButtons[i].GetComponent<Image>(), modes[i] == cur);
            if (perspectiveNote != null) perspectiveNote.text = RanCameraPerspective.Describe(cur);
        }

        void LoadControlModeValues()
        {
            // Same pattern as LoadPerspectiveValues: repaint by the index in the array, then fill
            // in the description.
            RanControlMode.Mode cur = RanControlMode.Current;
            RanControlMode.Mode[] modes = { RanControlMode.Mode.Classic, RanControlMode.Mode.Modern };
            for (int i = 0; i < controlModeButtons.Length; i++)
                if (controlModeButtons[i] != null)
                    Paint(controlModeButtons[i].GetComponent<Image>(), modes[i] == cur);
            // คำอธิบายโหมด — ไม่แตะถ้ามีข้อความอยู่แล้ว (เช่นคำเตือนตอนสลับการควบคุม)
            if (controlModeNote != null && controlModeNote.text.Length == 0)
                controlModeNote.text = RanControlMode.Describe(cur);
        }

        void BuildCountryRow(Transform parent, float y)
        {
            Header(parent, Tr.T("ประเทศ"), y);
            y -= 30f;

            countryNow = CreateText(parent, string.Empty, 12, TextAnchor.MiddleCenter, TextDim);
            countryNow.rectTransform.anchoredPosition = new Vector2(0f, y);
            countryNow.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 20f);
            y -= 30f;

            IReadOnlyList<RanCountryClient.Country> list = RanCountryClient.All;
            // With no countries listed, only the header and the status line are shown. No event
            // subscription is made and the line stays blank.
            if (list.Count == 0) return;
            const float gap = 6f;
            // Buttons are at most 96 wide and shrink to fit all of them. For example, three
            // countries in ContentW 580 give min(96, 548/3) = 96, and the row is centred with
            // button centres at -102, 0 and 102.
            float bw = Mathf.Min(96f, (ContentW - 20f - gap * (list.Count - 1)) / Mathf.Max(1, list.Count));
            float startX = -(bw * list.Count + gap * (list.Count - 1)) * 0.5f + bw * 0.5f;
            for (int i = 0; i < list.Count; i++)
            {
                RanCountryClient.Country c = list[i];
                Button b = CreateButton(parent, c.Name, new Vector2(startX, y), new Vector2(bw, 40f), TabOff);
                int continent = c.Continent;
                int id = c.Id;
                // The continent and id are copied into locals so each button sets its own country.
                b.onClick.AddListener(() => RanCountryClient.Set(continent, id));
                startX += bw + gap;
            }

            // The status line is updated whenever RanCountryClient raises Changed, so a selection
            // made by a button shows up once the client reports the change.
            RanCountryClient.Changed += RefreshCountryLine;
            RefreshCountryLine();
        }

        void RefreshCountryLine()
        {
            // Returns early if the status line has not been created yet.
            if (countryNow == null) return;
            // A Country_ value of 0 shows the "not chosen" text, and any other value is looked up
            // by name.
            countryNow.text = RanCountryClient.Country_ == 0
                ? Tr.T("ยังไม่ได้เลือกประเทศ")
                : Tr.F("ประเทศปัจจุบัน: {0}", RanCountryClient.NameOf(RanCountryClient.Country_));
        }

        // =================== ui helpers ===================
        static void Header(Transform parent, string caption, float y)
        {
            // A bold, centred section title, ContentW - 20 wide and 30 high, centred at the given
            // y.
            Text t = CreateText(parent, caption, 18, TextAnchor.MiddleCenter, TextOn);
            t.fontStyle = FontStyle.Bold;
            t.rectTransform.anchoredPosition = new Vector2(0f, y);
            t.rectTransform.sizeDelta = new Vector2(ContentW - 20f, 30f);
        }


        static Slider CreateSlider(Transform parent, Vector2 pos, Vector2 size)
        {
            // The root holds the background and the Slider component. The fill and handle are
            // nested below it.
            RectTransform bgRect = CreateChild(parent, "Slider", pos, size);
            bgRect.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.13f, 0.15f);
            Outline edge = bgRect.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0.35f, 0.38f, 0.42f);
            edge.effectDistance = new Vector2(1f, -1f);

            RectTransform fillArea = CreateChild(bgRect, "Fill Area", Vector2.zero, Vector2.zero);
            // The fill area is inset 3 units inside the background's edge. The Slider drives the
            // fill by moving its anchors, so the fill's own size stays zero.
            SetFullStretch(fillArea, 3f, 3f, 3f, 3f);
            Component fill = CreateChild(fillArea, "Fill", Vector2.zero, Vector2.zero);
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.sizeDelta = Vector2.zero;
            fill.gameObject.AddComponent<Image>().color = Orange;

            RectTransform slideArea = CreateChild(bgRect, "Handle Slide Area", Vector2.zero, Vector2.zero);
            // The handle area is inset 10 units on each side, so the 22-wide handle stays inside
            // the bar at both ends.
            SetFullStretch(slideArea, 10f, 0f, 10f, 0f);

            Component handle = CreateChild(slideArea, "Handle", Vector2.zero, new Vector2(22f, 0f));
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = new Vector2(0.5f, 0f);
            handleRect.anchorMax = new Vector2(0.5f, 1f);
            handleRect.sizeDelta = new Vector2(22f, 6f);
            Image handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.color = new Color(0.85f, 0.86f, 0.88f);

            // The Slider is added last, once the fill and handle exist, and then wired to them.
            // Its range is left at the defaults here, so callers set their own min and max.
            Slider slider = bgRect.gameObject.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = handleImg;
            return slider;
        }

        static RectTransform CreateChild(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            // Unity's default RectTransform anchors and pivot are the centre of the parent, so pos
            // is measured from the parent's centre unless the caller changes the anchors.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return rt;
        }

        static Button CreateButton(Transform parent, string label, Vector2 pos,
                                   Vector2 size, Color color)
        {
            // The object is named after the caption. Buttons with the same caption get the same
            // name, which does not affect how they work.
            RectTransform rt = CreateChild(parent, label + "Btn", pos, size);
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            // Skinning is tried only for the two standard tab colours. Any other colour, or a
            // failed skin, gets a thin outline instead.
            if (!((color == TabOn || color == TabOff) && RanHudSkin.SkinButton(img, color == TabOn, 0.55f)))
            {
                Outline edge = rt.gameObject.AddComponent<Outline>();
                edge.effectColor = new Color(0.4f, 0.4f, 0.45f, 0.6f);
                edge.effectDistance = new Vector2(1f, -1f);
            }
            Button b = rt.gameObject.AddComponent<Button>();
            // The caption fills the whole button. Text has raycastTarget turned off, so clicks go
            // to the button image.
            Text txt = CreateText(rt, label, 15, TextAnchor.MiddleCenter, TextOn);
            SetFullStretch(txt.rectTransform, 0f, 0f, 0f, 0f);
            return b;
        }

        /// <summary>tab/button active/inactive — ใช้สกินถ้ามี ไม่งั้นใช้สี TabOn/TabOff</summary>
        static void Paint(Image image, bool on)
        {
            // When a skin is available, it decides the active and inactive look. Otherwise the
            // image is just given the TabOn or TabOff colour.
            if (image == null) return;
            if (!RanHudSkin.SkinButton(image, on, 0.55f)) image.color = on ? TabOn : TabOff;
        }

        static Text CreateText(Transform parent, string text, int fontSize,
                               TextAnchor align, Color color)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = defaultFont;
            // Touch screens raise any smaller size up to 13, while PC uses the size exactly as
            // given.
            t.fontSize = Touch ? Mathf.Max(fontSize, 13) : fontSize; // touch baseline 13
            t.alignment = align;
            t.color = color;
            // Text never blocks clicks or scrolling. Both overflow modes are on, so text is
            // neither wrapped nor clipped, and multi-line hints need explicit line breaks.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        static Toggle CreateLiveCheckbox(Transform parent, string label, bool value,
                                         Vector2 pos, Action<bool> onChanged, float width = -1f)
        {
            // When no width is given, the row is fixed at 520 on PC, and ContentW - 20 on touch
            // kept between 520 and 760.
            float w = width > 0 ? width
                : (Touch ? Mathf.Clamp(ContentW - 20f, 520f, 760f) : 520f);
            RectTransform bgRect = CreateChild(parent, label + "_Box", pos, new Vector2(w, 30f));
            Text text = CreateText(bgRect, label, 15, TextAnchor.MiddleLeft, TextOn);
            // The label is shifted 20 units left and is 80 units narrower than the row, which
            // leaves room for the 26-unit box on the right.
            text.rectTransform.anchoredPosition = new Vector2(-20f, 0f);
            text.rectTransform.sizeDelta = new Vector2(w - 80f, 26f);

            RectTransform toggleRect = CreateChild(bgRect, "Toggle", new Vector2(w * 0.5f - 20f, 0f), new Vector2(26f, 26f));
            Image bgImg = toggleRect.gameObject.AddComponent<Image>();
            bgImg.color = BoxBack;
            Outline edge = toggleRect.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color(0.35f, 0.38f, 0.42f);
            edge.effectDistance = new Vector2(1f, -1f);
            Image checkImg = CreateChild(toggleRect, "Check", Vector2.zero, new Vector2(16f, 16f)).gameObject.AddComponent<Image>();
            checkImg.color = Gold;
            // Only the transparent row image takes hits, so a tap anywhere on the row flips the
            // toggle.
            bgImg.raycastTarget = false;
            // ทั้งแถวรับการแตะ (รูปโปร่งใสเป็นพื้นที่กด)
            Image rowHit = bgRect.gameObject.AddComponent<Image>();
            rowHit.color = new Color(0, 0, 0, 0);
            Toggle t = bgRect.gameObject.AddComponent<Toggle>();
            t.targetGraphic = bgImg;
            t.graphic = checkImg;
            // The initial value is set before the listener is attached, so building a checkbox
            // never calls onChanged.
            t.isOn = value;
            t.onValueChanged.AddListener(v => onChanged?.Invoke(v));
            return t;
        }

        // =================== scroll support (content fits the window) ===================
        /// <summary>Viewport + ScrollRect + แถบเลื่อนแนวตั้ง คืนค่า Body ที่ใส่เนื้อหาได้</summary>
        static RectTransform ScrollBody(Transform parent, float bodyHeight)
        {
            // The viewport fills the panel, and RectMask2D clips anything outside it. The
            // invisible image catches drags on empty space, so those drags scroll too.
            RectTransform viewport = CreateChild(parent, "Viewport", Vector2.zero, Vector2.zero);
            SetFullStretch(viewport, 0f, 0f, 0f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();
            Image vpImg = viewport.gameObject.AddComponent<Image>();
            vpImg.color = new Color(0f, 0f, 0f, 0f);
            vpImg.raycastTarget = true;

            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Touch gets an elastic overscroll. PC uses Clamped, so the content stops at its
            // edges.
            scroll.movementType = Touch ? ScrollRect.MovementType.Elastic : ScrollRect.MovementType.Clamped;
            scroll.elasticity = 0.08f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            scroll.scrollSensitivity = 28f;
            scroll.viewport = viewport;

            // The scrollbar is a sibling of the viewport, not a child, so the mask does not clip
            // it. It sits 3 units in from the right edge and is 12 units shorter than the panel.
            RectTransform sb = CreateChild(parent, "Scrollbar", Vector2.zero, Vector2.zero);
            sb.anchorMin = new Vector2(1f, 0f);
            sb.anchorMax = new Vector2(1f, 1f);
            sb.pivot = new Vector2(1f, 0.5f);
            sb.sizeDelta = new Vector2(Touch ? 12f : 10f, -12f);
            sb.anchoredPosition = new Vector2(-3f, 0f);
            sb.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            RectTransform handleR = CreateChild(sb, "Handle", Vector2.zero, Vector2.zero);
            SetFullStretch(handleR, 0f, 0f, 0f, 0f);
            Image hImg = handleR.gameObject.AddComponent<Image>();
            hImg.color = new Color(0.92f, 0.58f, 0.12f, 0.9f);
            Scrollbar bar = sb.gameObject.AddComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handleR;
            bar.targetGraphic = hImg;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The body is anchored to the viewport's top edge with a top pivot and stretches
            // across its width. Its height is bodyHeight until FitScrollBody grows it.
            RectTransform body = CreateChild(viewport, "Body", Vector2.zero, Vector2.zero);
            body.anchorMin = new Vector2(0f, 1f);
            body.anchorMax = new Vector2(1f, 1f);
            body.pivot = new Vector2(0.5f, 1f);
            body.offsetMin = new Vector2(0f, 0f);
            body.offsetMax = new Vector2(0f, 0f);
            body.sizeDelta = new Vector2(0f, bodyHeight);
            body.anchoredPosition = Vector2.zero;
            scroll.content = body;
            return body;
        }

        /// <summary>Grow a scroll-Body to its actual content height so the overflow can be
        /// reached. topUsed = ขอบบนของเนื้อหา, lowestY = จุดต่ำสุดของเนื้อหา, pad = ระยะเผื่อขอบล่าง.</summary>
        static void FitScrollBody(RectTransform body, float topUsed, float lowestY, float pad = 24f)
        {
            // Example with a 400-high body, topUsed 200, lowestY -500 and pad 24: needed is 724
            // and over is 324.
            float needed = topUsed - lowestY + pad;
            float over = needed - body.sizeDelta.y;
            // When the content already fits, the body keeps its height and only snaps back to the
            // top.
            if (over <= 0f)
            {
                body.anchoredPosition = Vector2.zero;
                return;
            }
            body.sizeDelta = new Vector2(0f, needed);
            // The body's top is fixed, so growing it by over moves its centre down by over/2.
            // Children anchored at the centre are moved up by the same amount (162 in the
            // example), so they keep their place relative to the top.
            float shift = over * 0.5f;
            for (int i = 0; i < body.childCount; i++)
            {
                RectTransform ch = body.GetChild(i) as RectTransform;
                if (ch == null) continue;
                // ข้ามลูกที่ยืดเต็ม ขยับเฉพาะแถวที่วางตำแหน่งเอง
                if (!Mathf.Approximately(ch.anchorMin.y, ch.anchorMax.y)) continue;
                // Children whose anchors are stretched vertically are skipped, because their
                // position is not measured from the centre.
                ch.anchoredPosition = new Vector2(ch.anchoredPosition.x, ch.anchoredPosition.y + shift);
            }
            body.anchoredPosition = Vector2.zero;
        }

        static void SetFullStretch(RectTransform rect, float left, float top, float right, float bottom)
        {
            // Anchors the rect to all four edges of its parent, then sets left, top, right and
            // bottom insets. The top and right insets are passed as positive numbers and negated
            // here.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }
    }
}
