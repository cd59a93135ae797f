/*
 * Builds every pre-game page on one screen-space canvas named LoginCanvas: login with register and
 * language panels, server and channel selection, a character list around a 3D roster, two-step
 * character creation, a PIN pad, a wait notice and a confirm dialog. BuildLoginUI has to run
 * first, because each Show and Hide method finds that canvas by name and returns silently when it
 * is absent. Pages swap by retiring named children of the canvas, building a fresh panel and
 * pointing the shared Background image at the page's art. Choices leave through caller-supplied
 * callbacks, and the only static value that changes between calls is the last chosen world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.CharacterCreation;
using RanUnityClient.World;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
/// <summary>
/// Pages are built anew in code on each call. Per-page state, such as the chosen class or the
/// selected character, lives in locals captured by that page's button closures, so it is dropped
/// when the page is retired.
/// </summary>
public static class LoginSceneBuilder
{
        // Class icon x sex -> class index.
        private static readonly int[,] CharacterTypeToClassIndex =
        {
            { 0, 6 }, { 1, 7 }, { 8, 2 }, { 9, 3 }, { 4, 5 },
            { 10, 11 }, { 12, 13 }, { 14, 15 }
        };

        /// <summary>
        /// Each rect is one 128-pixel quadrant of a 256-pixel atlas in UV units, since 128/256 =
        /// 0.5. UV y grows upward, so y 0.5 is the upper half: school 0 is upper left, 1 upper
        /// right and 2 lower left. The array length of 3 also serves as the valid-school bound in
        /// SelectCharacter.
        /// </summary>
        private static readonly Rect[] SchoolMarkUvs =
        {
            new Rect(0f / 256f, 128f / 256f, 128f / 256f, 128f / 256f),
            new Rect(128f / 256f, 128f / 256f, 128f / 256f, 128f / 256f),
            new Rect(0f / 256f, 0f / 256f, 128f / 256f, 128f / 256f)
        };
        /// <summary>
        /// Suffix appended to atlas paths per school. ClassAtlas and GenderAtlas clamp the school
        /// to 0..2 before indexing, so school 7 uses the last suffix.
        /// </summary>
        private static readonly string[] SchoolArtSuffix = { "sm", "ha", "bh" };
        /// <summary>
        /// Portrait quadrants for class icons 0 to 3 only. Icons from FirstBoardIcon on take
        /// BoardUv with a separate texture, so this array is never indexed past 3.
        /// </summary>
        private static readonly Rect[] ClassPortraitUvs =
        {
            new Rect(0f / 256f, 128f / 256f, 128f / 256f, 128f / 256f),
            new Rect(128f / 256f, 128f / 256f, 128f / 256f, 128f / 256f),
            new Rect(0f / 256f, 0f / 256f, 128f / 256f, 128f / 256f),
            new Rect(128f / 256f, 0f / 256f, 128f / 256f, 128f / 256f)
        };
        /// <summary>
        /// Slots 0 and 1 hold the male and female art used for the chosen sex and for the info
        /// mark. Refresh gives the unchosen gender button slot iSex + 2, so with sex 0 chosen,
        /// button 1 shows slot 3.
        /// </summary>
        private static readonly Rect[] GenderPortraitUvs =
        {
            new Rect(0.02f, 0.727f, 0.22f, 0.214f),
            new Rect(0.26f, 0.707f, 0.23f, 0.2f),
            new Rect(0.52f, 0.727f, 0.22f, 0.214f),
            new Rect(0.76f, 0.707f, 0.23f, 0.2f)
        };
        /// <summary>
        /// Maps a class icon to the number at the end of the NEW_CHAR_SELECT_CLASS_DEC text key:
        /// icon 0 reads DEC3, icon 4 reads DEC0 and icon 7 reads DEC7.
        /// </summary>
        private static readonly int[] ClassDescriptionIndex = { 3, 1, 2, 4, 0, 5, 6, 7 };
        /// <summary>
        /// Maps a class icon to a CLASS_NAME_NO_SEX word index. It is an identity map, read only
        /// through ClassDisplayName, which clamps the icon to 0..7.
        /// </summary>
        private static readonly int[] ClassWordIndex = { 0, 1, 2, 3, 4, 5, 6, 7 };
        /// <summary>
        /// Stem of each icon's board texture name, indexed by class icon. ClassBoard is only
        /// reached for icons 4 to 7, where UsesBoard holds.
        /// </summary>
        private static readonly string[] BoardStem =
        {
            "fight", "arms", "archer", "spirit", "extreme", "scientist", "assassin", "tricker"
        };
        /// <summary>
        /// Full width and upper half of a board texture, shared by every board icon in place of a
        /// portrait quadrant.
        /// </summary>
        private static readonly Rect BoardUv = new Rect(0f, 128f / 256f, 1f, 128f / 256f);
        /// <summary>
        /// Maps a face slot to a face id. Both lists have six entries but differ: slot 3 is face 4
        /// for sex 0 and face 3 for sex 1, and only sex 0 can reach face 6.
        /// </summary>
        private static readonly int[] MaleFaceIds = { 0, 1, 2, 4, 5, 6 };
        private static readonly int[] FemaleFaceIds = { 0, 1, 2, 3, 4, 5 };
        /// <summary>
        /// Number of class icons. It matches the rows of CharacterTypeToClassIndex and the buttons
        /// in the creation grid (two rows of four), and it is the bound ResolveClassIndex clamps
        /// to.
        /// </summary>
        private const int ClassIconCount = 8;

        // Icons from FirstBoardIcon on use the board art; Extreme needs level 100.
        private const int FirstBoardIcon = 4;
        /// <summary>
        /// Equal to FirstBoardIcon, so the one level-gated icon is also the first board icon.
        /// RequiredLevelFor returns 100 for it and 0 for every other icon.
        /// </summary>
        private const int ExtremeIcon = 4;

        /// <summary>
        /// Hair style counts per sex, looked up by HairCountFor. StepHair wraps the selected style
        /// modulo this count, which gives styles 0 to 8.
        /// </summary>
        private const int MaleHairStyleCount = 9;
        private const int FemaleHairStyleCount = 9;
        /// <summary>
        /// The only mutable static. It keeps the last clicked world across ShowServerSelect calls,
        /// so a reopened server page highlights that world again. An index outside the new list is
        /// reset to 0 there.
        /// </summary>
        private static int selectedWorldIndex = 0;

        /// <summary>
        /// The same name is used to create the wait notice and to find and retire it, so only one
        /// notice exists on the canvas at a time.
        /// </summary>
        private const string LoginWaitNoticeName = "LoginWaitNotice";
        /// <summary>
        /// Resources paths for page art. SetPageBackground falls back to the login background when
        /// either one is missing.
        /// </summary>
        private const string ServerSelectBackground = "UI/bg_server_select";
        private const string CharacterSelectBackground = "UI/bg_char_select";

        // A camera usable for the page: top-level and not rendering to a texture.
        private static Camera PageCamera(Camera candidate)
        {
            // A null candidate stays null, so a missing Camera.main falls through to the scene
            // search.
            if (candidate == null) return null;
            // Only a camera on a root object counts; child cameras are rejected.
            if (candidate.transform.parent != null) return null;
            // A camera that draws into a RenderTexture does not reach the screen, so it cannot
            // stand behind the page.
            if (candidate.targetTexture != null) return null;
            return candidate;
        }

        /// <summary>
        /// Ensures the scene has one usable, active camera with an audio listener, reusing an
        /// existing camera when possible and creating one otherwise. It is internal, so other
        /// classes in the assembly can call it.
        /// </summary>
        internal static void EnsureCamera()
        {
            Camera camera = PageCamera(Camera.main);
            if (camera == null)
            {
                // FindObjectsInactive.Include lets a disabled camera be reused. With
                // FindObjectsSortMode.None the first acceptable camera found wins, and the search
                // has no set order.
                foreach (Camera candidate in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (candidate.targetTexture == null && PageCamera(candidate) != null)
                    {
                        camera = candidate;
                        break;
                    }
                }
            }
            if (camera == null)
            {
                // Tagging the new camera MainCamera lets Camera.main find it on later calls
                // instead of creating another. The black solid clear leaves a black screen behind
                // the overlay canvas.
                camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>();
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
            }
            // A camera picked by the search that includes inactive objects may sit on a disabled
            // object, so it is switched on here.
            if (!camera.gameObject.activeSelf) camera.gameObject.SetActive(true);
            EnsureAudioListener(camera);
        }

        /// <summary>
        /// Returns at the first listener that is active and enabled anywhere in the scene. Only
        /// when none is found does it add one to the camera, and not even then if the camera
        /// already carries a listener component, even a disabled one.
        /// </summary>
        private static void EnsureAudioListener(Camera camera)
        {
            foreach (AudioListener listener in UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (listener.isActiveAndEnabled) return;
            }
            if (camera.GetComponent<AudioListener>() == null)
                camera.gameObject.AddComponent<AudioListener>();
        }

        /// <summary>
        /// Creates the login canvas once per scene. If a LoginCanvas already exists, a call only
        /// reapplies the login background and returns, so autoLogin has no effect. SwitchLanguage
        /// renames the old canvas so its rebuild gets past that check.
        /// </summary>
        public static void BuildLoginUI(bool autoLogin = false)
        {
            // Reads the language property once before any translated text is built; the value
            // itself is discarded.
            _ = RanLanguage.IsThai;
            EnsureCamera();
            // Without an EventSystem, no button, toggle or field on the canvas receives clicks or
            // typing.
            EnsureEventSystem();

            // GameObject.Find matches only active objects with the exact name, so a renamed or
            // hidden canvas is not found.
            GameObject existingCanvas = GameObject.Find("LoginCanvas");
            if (existingCanvas != null)
            {
                // The ?. guards against a canvas with no Background child; in that case nothing is
                // refreshed.
                Image existingBackground = existingCanvas.transform.Find("Background")?.GetComponent<Image>();
                if (existingBackground != null) ApplyLoginBackground(existingBackground);
                return;
            }

            GameObject canvasGO = new GameObject("LoginCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Overlay mode draws over the whole screen and needs no camera reference.
            canvasGO.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = canvasGO.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout units assume 1920x1080. With matchWidthOrHeight at 0.5, the scale blends the
            // width and height ratios logarithmically. On a 1280x720 screen both ratios are 2/3,
            // so the 640-unit login panel is about 427 pixels wide.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // The background is the canvas's first child, so every later child draws on top of it.
            ApplyLoginBackground(CreateFullscreenImage(canvasGO.transform, "Background"));
            CreateVersionStamp(canvasGO.transform);

            // ---- Login panel ----
            GameObject panelGO = new GameObject("LoginPanel", typeof(Image));
            // SetParent with worldPositionStays false keeps the new RectTransform's local values,
            // so the sizes and positions set afterward are in canvas units.
            panelGO.transform.SetParent(canvasGO.transform, false);
            Image panelImage = panelGO.GetComponent<Image>();
            panelImage.color = new Color(0.04f, 0.06f, 0.1f, 0.88f);
            RanUiSkin.ApplyFrame(panelImage, RanUiSkin.PanelRadius);
            // 640x440, centred on the canvas. The fields and buttons below are placed relative to
            // the panel's centre.
            SetAnchoredRect(panelGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(640f, 440f));

            // The logo is optional; without the resource, the panel is built the same way with no
            // logo.
            Sprite logo = LoadUiSprite("UI/logo_gardevan");
            if (logo != null)
            {
                GameObject logoGO = new GameObject("Logo", typeof(Image));
                logoGO.transform.SetParent(panelGO.transform, false);
                Image logoImage = logoGO.GetComponent<Image>();
                logoImage.sprite = logo;
                logoImage.preserveAspect = true;
                logoImage.raycastTarget = false;
                RectTransform logoRect = logoGO.GetComponent<RectTransform>();
                logoRect.anchorMin = logoRect.anchorMax = new Vector2(0.5f, 1f);
                // Anchored to the panel's top edge with a bottom pivot, so the logo sits above the
                // panel with its base 6 units over the edge.
                logoRect.pivot = new Vector2(0.5f, 0f);
                // The height is fixed at 190 and the width follows the sprite's aspect ratio: a
                // 400x200 sprite gives 380x190.
                logoRect.sizeDelta = new Vector2(190f * logo.rect.width / logo.rect.height, 190f);
                logoRect.anchoredPosition = new Vector2(0f, 6f);
            }

            // CreateHeaderBar is the local function defined below; it adds a thin accent strip
            // along the panel's top.
            CreateHeaderBar(panelGO.transform, "HeaderBar");

            // The last two arguments set the masking flag and the short badge text shown at the
            // field's left edge.
            InputField usernameField = CreateInputField(panelGO.transform, "UsernameField", Tr.Pick("Username (ไอดี)", "Username"), false, "ID");
            SetAnchoredRect(usernameField.GetComponent<RectTransform>(), new Vector2(0f, 115f), new Vector2(560f, 72f));
            InputField passwordField = CreateInputField(panelGO.transform, "PasswordField", Tr.Pick("Password (รหัสผ่าน)", "Password"), true, "PASS");
            SetAnchoredRect(passwordField.GetComponent<RectTransform>(), new Vector2(0f, 25f), new Vector2(560f, 72f));
            // Each field gets a RanKeyboardShift whose Panel is the login panel's RectTransform,
            // so both fields refer to the same panel.
            foreach (InputField field in new[] { usernameField, passwordField })
                field.gameObject.AddComponent<RanKeyboardShift>().Panel = panelGO.GetComponent<RectTransform>();

            Toggle rememberToggle = CreateToggle(panelGO.transform, "RememberToggle", Tr.Pick("Remember ID (จำไอดี)", "Remember ID"));
            SetAnchoredRect(rememberToggle.GetComponent<RectTransform>(), new Vector2(0f, -42f), new Vector2(560f, 40f));

            GameObject loginButtonGO = CreateSolidButton(panelGO.transform, "LoginButton", new Color(0.85f, 0.14f, 0.14f, 0.95f),
                new Vector2(0f, -135f), new Vector2(260f, 72f), "LOGIN", 28, true);
            GameObject registerNavGO = CreateSolidButton(panelGO.transform, "RegisterNavButton", new Color(0.14f, 0.45f, 0.85f, 0.95f),
                new Vector2(145f, -135f), new Vector2(260f, 72f), "REGISTER", 28, true);
            // Left inactive after building. Its listener below still swaps to the register panel
            // if the button is ever shown.
            registerNavGO.SetActive(false);

            // Transparent link buttons that pass their address to Application.OpenURL when
            // clicked.
            CreateLegalLink(panelGO.transform, "PrivacyLink", Tr.T("นโยบายความเป็นส่วนตัว"), new Vector2(-105f, -192f), "https://portal.example/legal/privacy");
            CreateLegalLink(panelGO.transform, "TermsLink", Tr.T("ข้อตกลงการใช้งาน"), new Vector2(105f, -192f), "https://portal.example/legal/terms");

            // ---- Language switch ----
            GameObject languageButtonGO = new GameObject("LanguageButton", typeof(Image), typeof(Button));
            // Parented to the canvas rather than the login panel, so it can stay visible while
            // other panels replace the login panel. LangButtonGate decides when it shows.
            languageButtonGO.transform.SetParent(canvasGO.transform, false);
            languageButtonGO.GetComponent<Image>().color = new Color(0.16f, 0.17f, 0.2f, 0.95f);
            // With corner (1,1) and offset (-24,-24), the 96x72 button sits 24 units in from the
            // top-right corner.
            SetCornerRect(languageButtonGO.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(-24f, -24f), new Vector2(96f, 72f));
            RanUiSkin.ApplyButton(languageButtonGO.GetComponent<Button>(), RanUiSkin.ButtonRadius, true);
            // The caption is fixed at build time. Switching language rebuilds the canvas, which
            // redraws it.
            Text languageText = CreateText(languageButtonGO.transform, "Text", RanLanguage.IsThai ? "TH" : "EN", 28, TextAnchor.MiddleCenter);
            Stretch(languageText.rectTransform, 0f);
            languageText.color = new Color(0.95f, 0.9f, 0.7f);
            languageText.fontStyle = FontStyle.Bold;

            // Language chooser, hidden until the language button opens it.
            GameObject langPanelGO = new GameObject("LanguagePanel", typeof(Image));
            langPanelGO.transform.SetParent(canvasGO.transform, false);
            Image langPanelImage = langPanelGO.GetComponent<Image>();
            langPanelImage.color = new Color(0.04f, 0.06f, 0.1f, 0.94f);
            RanUiSkin.ApplyFrame(langPanelImage, RanUiSkin.PanelRadius);
            SetAnchoredRect(langPanelGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(560f, 360f));
            Text langTitle = CreateText(langPanelGO.transform, "Title", Tr.Pick("เลือกภาษา / Select Language", "Select Language / เลือกภาษา"), 30, TextAnchor.MiddleCenter);
            SetAnchoredRect(langTitle.rectTransform, new Vector2(0f, 120f), new Vector2(520f, 50f));
            langTitle.color = new Color(0.95f, 0.9f, 0.7f);
            langTitle.fontStyle = FontStyle.Bold;

            Color activeLanguage = new Color(0.85f, 0.68f, 0.15f, 0.95f);
            Color idleLanguage = new Color(0.2f, 0.22f, 0.26f, 0.95f);
            // The button for the current language gets the gold active colour and the other gets
            // the idle grey; this is also set once per build.
            GameObject thaiButtonGO = CreateSolidButton(langPanelGO.transform, "ThaiButton", RanLanguage.IsThai ? activeLanguage : idleLanguage,
                new Vector2(0f, 45f), new Vector2(440f, 72f), "ไทย (Thai)", 28, true);
            GameObject englishButtonGO = CreateSolidButton(langPanelGO.transform, "EnglishButton", !RanLanguage.IsThai ? activeLanguage : idleLanguage,
                new Vector2(0f, -40f), new Vector2(440f, 72f), "English", 28, true);
            GameObject langCancelGO = CreateSolidButton(langPanelGO.transform, "LangCancelButton", new Color(0.35f, 0.35f, 0.38f, 0.95f),
                new Vector2(0f, -130f), new Vector2(300f, 60f), Tr.Pick("ยกเลิก / Cancel", "Cancel / ยกเลิก"), 24, false);
            langPanelGO.SetActive(false);

            // ---- Register panel ----
            GameObject regPanelGO = new GameObject("RegisterPanel", typeof(Image));
            // Register panel, the same 640-unit width as the login panel and taller to hold a
            // third field.
            regPanelGO.transform.SetParent(canvasGO.transform, false);
            Image regPanelImage = regPanelGO.GetComponent<Image>();
            regPanelImage.color = new Color(0.04f, 0.06f, 0.1f, 0.94f);
            RanUiSkin.ApplyFrame(regPanelImage, RanUiSkin.PanelRadius);
            SetAnchoredRect(regPanelGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(640f, 520f));

            CreateHeaderBar(regPanelGO.transform, "RegHeaderBar");

            Text regTitle = CreateText(regPanelGO.transform, "Title", "REGISTER ACCOUNT", 32, TextAnchor.MiddleCenter);
            SetCornerRect(regTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(500f, 50f));
            regTitle.fontStyle = FontStyle.Bold;
            regTitle.color = new Color(1f, 0.85f, 0.3f);

            InputField regUserField = CreateInputField(regPanelGO.transform, "RegUsernameField", Tr.Pick("Username (ไอดี)", "Username"), false, "ID");
            SetAnchoredRect(regUserField.GetComponent<RectTransform>(), new Vector2(0f, 130f), new Vector2(560f, 68f));
            InputField regPassField = CreateInputField(regPanelGO.transform, "RegPasswordField", Tr.Pick("Password (รหัสผ่าน)", "Password"), true, "PASS");
            SetAnchoredRect(regPassField.GetComponent<RectTransform>(), new Vector2(0f, 50f), new Vector2(560f, 68f));
            InputField regConfirmField = CreateInputField(regPanelGO.transform, "RegConfirmField", Tr.Pick("Confirm Password (ยืนยันรหัส)", "Confirm Password"), true, "CONF");
            SetAnchoredRect(regConfirmField.GetComponent<RectTransform>(), new Vector2(0f, -30f), new Vector2(560f, 68f));
            // All three register fields use the register panel for their keyboard shift.
            foreach (InputField field in new[] { regUserField, regPassField, regConfirmField })
                field.gameObject.AddComponent<RanKeyboardShift>().Panel = regPanelGO.GetComponent<RectTransform>();

            GameObject submitRegGO = CreateSolidButton(regPanelGO.transform, "SubmitRegButton", new Color(0.15f, 0.65f, 0.25f, 0.95f),
                new Vector2(-145f, -160f), new Vector2(260f, 64f), "SUBMIT", 26, true);
            GameObject cancelRegGO = CreateSolidButton(regPanelGO.transform, "CancelRegButton", new Color(0.4f, 0.45f, 0.5f, 0.95f),
                new Vector2(145f, -160f), new Vector2(260f, 64f), "CANCEL", 26, true);
            // Hidden until the register navigation button swaps it in for the login panel.
            regPanelGO.SetActive(false);

            // ---- Status line ----
            Text statusText = CreateText(canvasGO.transform, "StatusText", "", 26, TextAnchor.MiddleCenter);
            // Anchored to the bottom centre, 54 units up and 980 wide. It starts inactive and is
            // handed to the controller as statusText.
            SetCornerRect(statusText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 54f), new Vector2(980f, 54f));
            statusText.color = new Color(1f, 0.84f, 0.32f);
            statusText.gameObject.SetActive(false);

            // ---- Controller wiring ----
            GameObject controllerGO = GameObject.Find("LoginController") ?? new GameObject("LoginController");
            // The controller object and component are reused when present. After a language
            // switch, the new canvas's widgets are assigned to the same controller, replacing its
            // references to the destroyed ones.
            LoginUIController controller = controllerGO.TryGetComponent(out LoginUIController existingController)
                ? existingController : controllerGO.AddComponent<LoginUIController>();
            controller.usernameField = usernameField;
            controller.passwordField = passwordField;
            controller.statusText = statusText;
            controller.rememberIdToggle = rememberToggle;

            // Remember-ID is stored as an int, where 1 means on, and the toggle mirrors it.
            bool rememberId = PlayerPrefs.GetInt("Ran_RememberID", 0) == 1;
            rememberToggle.isOn = rememberId;
            if (rememberId)
            {
                string savedUsername = PlayerPrefs.GetString("Ran_SavedUsername", "");
                // An empty saved name leaves the field untouched.
                if (!string.IsNullOrEmpty(savedUsername))
                {
                    usernameField.text = savedUsername;
                    // The controller's own usernameInput copy is set alongside the field text.
                    controller.usernameInput = savedUsername;
                }
            }

            // A login click goes straight to the controller; the builder takes no part in
            // authentication.
            loginButtonGO.GetComponent<Button>().onClick.AddListener(controller.OnClickLogin);
            // Panel switches only toggle activity, so the fields keep whatever was typed.
            registerNavGO.GetComponent<Button>().onClick.AddListener(() =>
            {
                panelGO.SetActive(false);
                regPanelGO.SetActive(true);
            });
            cancelRegGO.GetComponent<Button>().onClick.AddListener(() =>
            {
                regPanelGO.SetActive(false);
                panelGO.SetActive(true);
            });
            submitRegGO.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The register panel closes only when the controller invokes the passed callback.
                // If the callback is never called, the panel stays open with its entries.
                controller.RegisterAccount(regUserField.text, regPassField.text, regConfirmField.text, () =>
                {
                    regPanelGO.SetActive(false);
                    panelGO.SetActive(true);
                });
            });
            languageButtonGO.GetComponent<Button>().onClick.AddListener(() =>
            {
                panelGO.SetActive(false);
                langPanelGO.SetActive(true);
            });
            // Cancel returns to the login panel without changing the language.
            langCancelGO.GetComponent<Button>().onClick.AddListener(() =>
            {
                langPanelGO.SetActive(false);
                panelGO.SetActive(true);
            });
            // Each language button rebuilds the whole canvas, even when the chosen language is
            // already active.
            thaiButtonGO.GetComponent<Button>().onClick.AddListener(() => SwitchLanguage("th"));
            englishButtonGO.GetComponent<Button>().onClick.AddListener(() => SwitchLanguage("en"));

            // The gate lives on the canvas, so a language switch destroys it along with the canvas
            // and the rebuild creates a new one.
            LangButtonGate gate = canvasGO.AddComponent<LangButtonGate>();
            gate.Button = languageButtonGO;
            gate.LoginPanel = panelGO;
            gate.RegisterPanel = regPanelGO;
            gate.LanguagePanel = langPanelGO;

            // Runs after all wiring and the remembered username are in place, so the controller
            // sees a fully built page.
            if (autoLogin) controller.OnClickLogin();

            // Rebuilds the whole canvas in the chosen language.
            void SwitchLanguage(string lang)
            {
                RanLanguage.Set(lang);
                // Destroy takes effect at the end of the frame. Renaming first keeps the rebuild's
                // GameObject.Find("LoginCanvas") from returning the dying canvas; otherwise the
                // rebuild would take the early return and no new page would be built.
                canvasGO.name = "LoginCanvas_Old";
                UnityEngine.Object.Destroy(canvasGO);
                // autoLogin is false here, so switching language never logs in.
                BuildLoginUI(false);
            }

            // Builds a gold strip stretched between a panel's top corners. It is inset 18 units on
            // each side (sizeDelta -36), 5 units tall and 6 below the top edge. The strip is
            // hidden whenever RanHudSkin.WindowFrame is set.
            void CreateHeaderBar(Transform parent, string name)
            {
                GameObject barGO = new GameObject(name, typeof(Image));
                barGO.transform.SetParent(parent, false);
                barGO.GetComponent<Image>().color = new Color(0.85f, 0.68f, 0.15f, 0.9f);
                RanUiSkin.ApplyFrame(barGO.GetComponent<Image>(), 3);
                if (RanHudSkin.WindowFrame != null) barGO.SetActive(false);
                RectTransform barRect = barGO.GetComponent<RectTransform>();
                barRect.anchorMin = new Vector2(0f, 1f);
                barRect.anchorMax = new Vector2(1f, 1f);
                barRect.pivot = new Vector2(0.5f, 1f);
                barRect.anchoredPosition = new Vector2(0f, -6f);
                barRect.sizeDelta = new Vector2(-36f, 5f);
            }

            // Makes a centre-anchored coloured button with a white caption stretched over its
            // face; bold text is optional.
            GameObject CreateSolidButton(Transform parent, string name, Color color, Vector2 position, Vector2 size, string label, int fontSize, bool bold)
            {
                GameObject go = new GameObject(name, typeof(Image), typeof(Button));
                go.transform.SetParent(parent, false);
                go.GetComponent<Image>().color = color;
                SetAnchoredRect(go.GetComponent<RectTransform>(), position, size);
                RanUiSkin.ApplyButton(go.GetComponent<Button>(), RanUiSkin.ButtonRadius, true);
                Text text = CreateText(go.transform, "Text", label, fontSize, TextAnchor.MiddleCenter);
                Stretch(text.rectTransform, 0f);
                text.color = Color.white;
                if (bold) text.fontStyle = FontStyle.Bold;
                return go;
            }
        }

        /// <summary>
        /// Builds a Toggle by hand: a 28x28 box at the left edge with an inset checkmark, and a
        /// label filling the rest of the row.
        /// </summary>
        private static Toggle CreateToggle(Transform parent, string name, string labelText)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Toggle));
            go.transform.SetParent(parent, false);
            Toggle toggle = go.GetComponent<Toggle>();

            GameObject boxGO = new GameObject("Background", typeof(RectTransform), typeof(Image));
            boxGO.transform.SetParent(go.transform, false);
            Image box = boxGO.GetComponent<Image>();
            box.color = new Color(0.2f, 0.2f, 0.2f, 0.9f);
            RanUiSkin.ApplyFrame(box, 6);
            RectTransform boxRect = boxGO.GetComponent<RectTransform>();
            boxRect.anchorMin = new Vector2(0f, 0.5f);
            boxRect.anchorMax = new Vector2(0f, 0.5f);
            // The left-middle anchors and pivot keep the box flush with the toggle's left edge at
            // any row width.
            boxRect.pivot = new Vector2(0f, 0.5f);
            boxRect.anchoredPosition = new Vector2(0f, 0f);
            boxRect.sizeDelta = new Vector2(28f, 28f);

            GameObject checkGO = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            checkGO.transform.SetParent(boxGO.transform, false);
            Image check = checkGO.GetComponent<Image>();
            check.color = new Color(0.85f, 0.2f, 0.2f, 1f);
            RanUiSkin.ApplyFrame(check, 4);
            // A 4-unit inset leaves the checkmark as a smaller square inside the box.
            Stretch(checkGO.GetComponent<RectTransform>(), 4f);
            // graphic is the image the toggle shows and hides with its state; targetGraphic is the
            // box that takes press and hover tints.
            toggle.graphic = check;
            toggle.targetGraphic = box;

            Text label = CreateText(go.transform, "Label", labelText, 22, TextAnchor.MiddleLeft);
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = new Vector2(0f, 0.5f);
            labelRect.anchorMax = new Vector2(1f, 0.5f);
            labelRect.pivot = new Vector2(0f, 0.5f);
            // Starting 36 units in with width -36 makes the label span from just right of the box
            // to the row's right edge.
            labelRect.anchoredPosition = new Vector2(36f, 0f);
            labelRect.sizeDelta = new Vector2(-36f, 30f);
            label.color = Color.white;
            return toggle;
        }

        /// <summary>
        /// Returns 100 for the Extreme icon and 0 otherwise. The value is only used to draw a level
        /// badge and does not block selection.
        /// </summary>
        private static int RequiredLevelFor(int classIcon) => classIcon == ExtremeIcon ? 100 : 0;

        /// <summary>
        /// Looks up the class index for an icon and sex after clamping both into the table. (2, 0)
        /// gives 8 and (2, 1) gives 2, while the out-of-range (9, 5) is clamped to (7, 1) and gives
        /// 15. ClassIconOf maps back, returning icon 2 for both 8 and 2.
        /// </summary>
        private static int ResolveClassIndex(int characterTypeIcon, int sex)
        {
            characterTypeIcon = Mathf.Clamp(characterTypeIcon, 0, ClassIconCount - 1);
            sex = Mathf.Clamp(sex, 0, 1);
            return CharacterTypeToClassIndex[characterTypeIcon, sex];
        }

        /// <summary>
        /// Shows the roster page on the login canvas. Only the first six characters are listed, and
        /// the first is selected when any exist. Server select, create, delete and enter-game
        /// clicks go to the callbacks; delete and enter receive the selected entry.
        /// </summary>
        public static void ShowCharacterList(
            IReadOnlyList<CharacterListEntry> characters,
            Action onCreateCharacter,
            Action<CharacterListEntry> onDeleteCharacter,
            Action onBackToServerSelect,
            Action<CharacterListEntry> onEnterGame)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            // Without a login canvas the call does nothing, and none of the callbacks can ever
            // fire.
            if (canvasGO == null) return;

            // Page methods retire the same set of named children, so moving between pages in any
            // order leaves a single page on the canvas.
            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null) loginPanel.gameObject.SetActive(false);
            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");

            SetPageBackground(canvasGO, CharacterSelectBackground);

            GameObject panelGO = new GameObject("CharacterListPanel", typeof(RectTransform));
            panelGO.transform.SetParent(canvasGO.transform, false);
            // Full-screen container for everything the page creates, so retiring it removes the
            // whole page.
            Stretch(panelGO.GetComponent<RectTransform>(), 0f);

            // A null list is treated as empty.
            bool hasCharacters = characters != null && characters.Count > 0;
            var shown = new List<CharacterListEntry>();
            // Capped at six; entries past that are ignored here and in the count text.
            if (hasCharacters)
                for (int i = 0; i < characters.Count && i < 6; i++) shown.Add(characters[i]);
            // -1 when there is nothing to select, which makes TryGetSelectedCharacter refuse.
            int selectedIndex = hasCharacters ? 0 : -1;

            // Full-screen 3D roster; name plates live in their own layer.
            RawImage stage = new GameObject("RosterStage", typeof(RawImage)).GetComponent<RawImage>();
            // The stage fills the page behind the cards. It takes raycasts only when there are
            // characters to click.
            stage.transform.SetParent(panelGO.transform, false);
            Stretch(stage.rectTransform, 0f);
            stage.raycastTarget = hasCharacters;
            // Name plates get their own full-screen layer, created after the stage so they draw
            // over it.
            GameObject labelLayer = new GameObject("NamePlates", typeof(RectTransform));
            labelLayer.transform.SetParent(panelGO.transform, false);
            Stretch(labelLayer.GetComponent<RectTransform>(), 0f);
            labelLayer.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0.5f);

            // Left information card: name, level, school and class.
            GameObject profile = CreatePagePanel(panelGO.transform, "ProfilePanel", new Vector2(0f, 1f),
                new Vector2(26f, -26f), new Vector2(470f, 700f));
            Text pageTitle = CreateText(profile.transform, "Title", RanGameWord.Get("CREATE_CHARACTER_PAGE", 1), 28, TextAnchor.MiddleCenter);
            SetAnchoredRect(pageTitle.rectTransform, new Vector2(0f, 300f), new Vector2(430f, 46f));
            pageTitle.color = new Color(1f, 0.84f, 0.32f);
            pageTitle.fontStyle = FontStyle.Bold;

            Text profileName = CreateText(profile.transform, "Name", string.Empty, 36, TextAnchor.MiddleCenter);
            SetAnchoredRect(profileName.rectTransform, new Vector2(0f, 240f), new Vector2(430f, 54f));
            profileName.color = Color.white;
            profileName.fontStyle = FontStyle.Bold;
            // Long names run past the 430-unit box instead of wrapping.
            profileName.horizontalOverflow = HorizontalWrapMode.Overflow;
            Text profileLevel = CreateText(profile.transform, "Level", string.Empty, 26, TextAnchor.MiddleCenter);
            SetAnchoredRect(profileLevel.rectTransform, new Vector2(0f, 196f), new Vector2(430f, 40f));
            profileLevel.color = new Color(0.82f, 0.86f, 0.94f);

            // Starts on school 0's quadrant. SelectCharacter swaps the quadrant per character and
            // hides the mark for an unknown school.
            RawImage profileSchoolMark = CreateAtlasImage(profile.transform, "SchoolMark",
                "UI/CharacterCreation/gui_03_schoolmarkbig", SchoolMarkUvs[0],
                new Vector2(-160f, 100f), new Vector2(92f, 92f));
            Text profileSchool = CreateInfoHeading(profile.transform, "School", new Vector2(64f, 100f), 28);
            // Starts with the school 0, sex 0 portrait art; SelectCharacter replaces both the
            // texture and the UV.
            RawImage profileClassMark = CreateAtlasImage(profile.transform, "ClassMark",
                ClassAtlas(0, 0), ClassPortraitUvs[0],
                new Vector2(-160f, -20f), new Vector2(92f, 92f));
            Text profileClass = CreateInfoHeading(profile.transform, "Class", new Vector2(64f, -20f), 28);

            Text profileClassText = CreateInfoBody(profile.transform, "ClassDescription", new Vector2(0f, -190f), new Vector2(420f, 240f));

            // Checks once whether the roster stage's map content is ready, before any branch below
            // runs.
            bool stageReady = RanMapBundles.StageReady(true);
            if (hasCharacters)
            {
                // With lazy content, the loading screen first runs FillDepMisses to gather what
                // each shown character lacks, then mounts the stage.
                if (RanLazyContent.Enabled)
                {
                    // One flag per shown character, kept across passes of FillDepMisses.
                    var dressedClean = new bool[shown.Count];
                    var rosterMisses = new List<RanLazyContent.MissKey>();
                    RanLoadingScreen.RunContent(true, FillDepMisses, () =>
                    {
                        // The page may have been retired while loading. The destroyed RawImage
                        // then compares equal to null, so nothing is mounted.
                        if (stage != null) MountRosterStage();
                    });

                    // Collects each character's missing parts; a character
                    // found complete is skipped on later passes.
                    IEnumerator FillDepMisses(List<string> required)
                    {
                        for (int iChar = 0; iChar < shown.Count; iChar++)
                        {
                            // Stops collecting as soon as the page is gone.
                            if (stage == null) yield break;
                            if (dressedClean[iChar]) continue;
                            yield return CharacterRoster3D.CollectEntryMisses(shown[iChar], required, rosterMisses);
                            // A character is marked clean when the shared miss list is still empty
                            // after its own collection.
                            if (rosterMisses.Count == 0) dressedClean[iChar] = true;
                        }
                    }
                }
                else if (!stageReady)
                {
                    // Content is not ready and lazy loading is off, so the stage is mounted only
                    // after the loading screen finishes.
                    RanLoadingScreen.RunContent(true, () =>
                    {
                        if (stage != null) MountRosterStage();
                    });
                }
                else
                {
                    // Everything is ready, so the stage is mounted at once with no loading screen.
                    MountRosterStage();
                }
            }
            else
            {
                // An empty roster still marks the page stage through the same three loading paths,
                // so the marker is set in every branch.
                if (RanLazyContent.Enabled)
                    RanLoadingScreen.RunContent(true, NoExtraContent, () => RanPage.Mark("stage:select"));
                else if (!stageReady)
                    RanLoadingScreen.RunContent(true, () => RanPage.Mark("stage:select"));
                else
                    RanPage.Mark("stage:select");
                // With no characters, the stage and profile card are hidden and a prompt naming
                // the create button takes their place.
                stage.gameObject.SetActive(false);
                profile.SetActive(false);
                Text empty = CreateText(panelGO.transform, "EmptyText", Tr.F("ยังไม่มีตัวละคร\nกด {0} เพื่อสร้างตัวละครแรก", RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 0)), 34, TextAnchor.MiddleCenter);
                SetAnchoredRect(empty.rectTransform, new Vector2(0f, 60f), new Vector2(900f, 160f));
                empty.color = new Color(1f, 0.84f, 0.32f);
            }

            // Bottom action command strip.
            Button serverSelectButton = CreateCornerButton(panelGO.transform, "ServerSelectButton", "Server Select",
                new Vector2(0f, 0f), new Vector2(26f, 26f), new Vector2(250f, 78f));
            // The ?. lets a caller pass null for any callback; the click then does nothing.
            serverSelectButton.onClick.AddListener(() => onBackToServerSelect?.Invoke());
            // The bottom buttons line up from the left edge: server select spans 26 to 276, create
            // 288 to 478, and delete starts at 490, leaving 12-unit gaps.
            Button createButton = CreateCornerButton(panelGO.transform, "CreateButton", RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 0),
                new Vector2(0f, 0f), new Vector2(288f, 26f), new Vector2(190f, 78f));
            createButton.onClick.AddListener(() => onCreateCharacter?.Invoke());
            Button deleteButton = CreateCornerButton(panelGO.transform, "DeleteButton", RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 2),
                new Vector2(0f, 0f), new Vector2(490f, 26f), new Vector2(190f, 78f));
            Image deleteFace = deleteButton.GetComponent<Image>();
            // The bronze skin is tried first. The plain red face colour applies only when
            // SetBronzeOn returns false.
            if (!RanUiSkin.SetBronzeOn(deleteFace, false)) deleteFace.color = new Color(0.42f, 0.14f, 0.14f, 0.96f);
            // Delete and start are disabled when the roster is empty.
            deleteButton.interactable = hasCharacters;
            deleteButton.onClick.AddListener(() =>
            {
                // The selection is checked again at click time, so an entry that fails
                // TryGetSelectedCharacter never reaches the callback.
                if (TryGetSelectedCharacter(out CharacterListEntry chosen)) onDeleteCharacter?.Invoke(chosen);
            });
            Button startButton = CreateCornerButton(panelGO.transform, "StartButton", RanGameWord.Get("SELECT_CHARACTER_PAGE_BUTTON", 1),
                new Vector2(1f, 0f), new Vector2(-26f, 26f), new Vector2(260f, 88f));
            Image startFace = startButton.GetComponent<Image>();
            if (!RanUiSkin.SetBronzeOn(startFace, true)) startFace.color = new Color(0.16f, 0.46f, 0.22f, 0.96f);
            startButton.interactable = hasCharacters;
            startButton.onClick.AddListener(() =>
            {
                if (TryGetSelectedCharacter(out CharacterListEntry chosen)) onEnterGame?.Invoke(chosen);
            });
            // Shows how many entries are on screen, so the number is at most 6.
            Text countText = CreateText(panelGO.transform, "CountText", Tr.F("คุณมีตัวละครเหลืออยู่ ({0}) ตัว", shown.Count), 28, TextAnchor.MiddleCenter);
            SetCornerRect(countText.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 34f), new Vector2(620f, 44f));
            countText.color = Color.white;
            countText.raycastTarget = false;

            // Fills the profile for the first character right away, before the 3D stage is
            // mounted.
            if (hasCharacters) SelectCharacter(selectedIndex);

            // Adds the 3D roster to the stage image, builds its name plates in labelLayer and
            // routes roster clicks into the selection. It runs either immediately or later from a
            // loading callback.
            void MountRosterStage()
            {
                RanPage.Mark("stage:select");
                CharacterRoster3D roster = stage.gameObject.AddComponent<CharacterRoster3D>();
                roster.Build(stage, labelLayer.GetComponent<RectTransform>(), shown, index =>
                {
                    // The clicked index is stored before the profile refresh, so start and delete
                    // act on it.
                    selectedIndex = index;
                    SelectCharacter(index);
                });
                roster.BuildLabels(shown, RanFont.Main);
            }

            bool TryGetSelectedCharacter(out CharacterListEntry picked)
            {
                // Requires an in-range index and a DbNum above zero. An entry with DbNum 0 is
                // shown but cannot be entered or deleted.
                if (selectedIndex >= 0 && selectedIndex < shown.Count && shown[selectedIndex].DbNum > 0)
                {
                    picked = shown[selectedIndex];
                    return true;
                }
                picked = default;
                return false;
            }

            // Fills the profile card from one entry; an out-of-range index is ignored.
            void SelectCharacter(int index)
            {
                if (index < 0 || index >= shown.Count) return;
                CharacterListEntry entry = shown[index];
                profileName.text = entry.DisplayName;
                // A level of 0 or below shows nothing.
                profileLevel.text = entry.Level > 0 ? $"Lv. {entry.Level}" : string.Empty;
                // A negative School means unknown, and the school is then derived from UpperMid. A
                // result outside 0..2 still counts as no school.
                int schoolIndex = entry.School >= 0 ? entry.School : RanUniformIndex.ResolveSchool(entry.UpperMid);
                bool hasSchool = schoolIndex >= 0 && schoolIndex < SchoolMarkUvs.Length;
                profileSchoolMark.gameObject.SetActive(hasSchool);
                // An unknown school shows "-" and hides the mark.
                profileSchool.text = RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 0) + ": " + (hasSchool ? RanGameExtText.Get("NEW_CHAR_SELECT_SCHOOL_NAME", schoolIndex) : "-");
                if (hasSchool) profileSchoolMark.uvRect = SchoolMarkUvs[schoolIndex];
                // Unknown class indices give -1, which hides the class mark and clears the
                // description.
                int classIcon = ClassIconOf(entry.ClassIndex);
                bool hasClass = classIcon >= 0;
                profileClassMark.gameObject.SetActive(hasClass);
                profileClass.text = RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 1) + ": " + (hasClass ? ClassDisplayName(classIcon) : "-");
                profileClassText.text = hasClass ? RanGameExtText.GetParagraph($"NEW_CHAR_SELECT_CLASS_DEC{ClassDescriptionIndex[classIcon]}") : string.Empty;
                if (hasClass)
                {
                    // Board icons load the per-sex board texture; the rest load the class atlas
                    // for the character's school and sex, using school 0 when the school is
                    // unknown. For example, class index 11 is icon 5, a board icon, so sex 1 loads
                    // w_scientist_board with BoardUv.
                    profileClassMark.texture = Resources.Load<Texture2D>(
                        UsesBoard(classIcon) ? ClassBoard(classIcon, entry.Sex)
                            : ClassAtlas(hasSchool ? schoolIndex : 0, entry.Sex));
                    profileClassMark.uvRect = UsesBoard(classIcon) ? BoardUv : ClassPortraitUvs[classIcon];
                }
            }
        }

        // Class index (per sex) -> class icon, or -1 when unknown.
        private static int ClassIconOf(int classIndex)
        {
            // The inverse of CharacterTypeToClassIndex: both class indices in a row return that
            // row's icon, so 10 and 11 both return 5.
            switch (classIndex)
            {
                case 0: case 6: return 0;
                case 1: case 7: return 1;
                case 2: case 8: return 2;
                case 3: case 9: return 3;
                case 4: case 5: return 4;
                case 10: case 11: return 5;
                case 12: case 13: return 6;
                case 14: case 15: return 7;
                // Any index outside 0..15 returns -1, and callers then treat the class as unknown.
                default: return -1;
            }
        }

        // ---- Login Canvas ----

        private static void CreateLegalLink(Transform parent, string name, string label, Vector2 pos, string url)
        {
            var goLink = new GameObject(name, typeof(Image), typeof(Button));
            goLink.transform.SetParent(parent, false);
            // The image is fully transparent and is there only to give the button a 200x34 raycast
            // area.
            goLink.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            SetAnchoredRect(goLink.GetComponent<RectTransform>(), pos, new Vector2(200f, 34f));

            // The italic comes from rich-text tags, which supportRichText enables.
            var linkText = CreateText(goLink.transform, "Text", "<i>" + label + "</i>", 18, TextAnchor.MiddleCenter);
            Stretch(linkText.rectTransform, 0f);
            linkText.supportRichText = true;
            linkText.color = new Color(0.78f, 0.82f, 0.9f, 0.95f);

            goLink.GetComponent<Button>().onClick.AddListener(() => Application.OpenURL(url));
        }

        /// <summary>
        /// Makes a button anchored and pivoted at a canvas corner with a fixed size; the offset
        /// moves it in from that corner.
        /// </summary>
        private static Button CreateCornerButton(Transform parent, string name, string label, Vector2 corner, Vector2 offset, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.12f, 0.16f, 0.20f, 0.94f);
            SetCornerRect(go.GetComponent<RectTransform>(), corner, offset, size);
            Button button = go.GetComponent<Button>();
            // Uses ApplyButton's default arguments, unlike the explicit radius used by the other
            // builders.
            RanUiSkin.ApplyButton(button);

            Text text = CreateText(go.transform, "Text", label, 28, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform, 0f);
            text.color = Color.white;
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;

            return button;
        }

        /// <summary>
        /// Returns the name of a class icon from CLASS_NAME_NO_SEX, after clamping the icon to
        /// 0..7.
        /// </summary>
        private static string ClassDisplayName(int classIcon)
            => RanGameWord.Get("CLASS_NAME_NO_SEX", ClassWordIndex[Mathf.Clamp(classIcon, 0, ClassWordIndex.Length - 1)]);

        /// <summary>
        /// Builds the board texture path for an icon and sex: (5, 0) gives
        /// UI/CharacterCreation/m_scientist_board. Any sex other than 0 uses "w".
        /// </summary>
        private static string ClassBoard(int classIcon, int sex)
            => "UI/CharacterCreation/" + (sex == 0 ? "m" : "w") + "_"
               + BoardStem[Mathf.Clamp(classIcon, 0, BoardStem.Length - 1)] + "_board";

        /// <summary>
        /// Icons 4 to 7 use board art; icons 0 to 3 use atlas quadrants.
        /// </summary>
        private static bool UsesBoard(int classIcon) => classIcon >= FirstBoardIcon;
        /// <summary>
        /// Only sex 1 uses the female count; every other value uses the male count.
        /// </summary>
        private static int HairCountFor(int sex) => sex == 1 ? FemaleHairStyleCount : MaleHairStyleCount;
        /// <summary>
        /// Only sex 0 uses the male face list; every other value gets the female list.
        /// </summary>
        private static int[] FaceIds(int sex) => sex == 0 ? MaleFaceIds : FemaleFaceIds;

        // Style-name table key per class and sex.
        private static string StyleNameKey(string table, int classIcon, int sex)
        {
            // Icons above 3 clamp to 3, so every board class reads the spirit keys. Sex 0 gets an
            // _M suffix only for archer and spirit, while fighter and arms add _W for the other
            // sex. For example, (2, 0) gives table + "_ARCHER_M" and (0, 1) gives table +
            // "_FIGHTER_W".
            switch (Mathf.Clamp(classIcon, 0, 3))
            {
                case 0: return sex == 0 ? table + "_FIGHTER" : table + "_FIGHTER_W";
                case 1: return sex == 0 ? table + "_ARMS" : table + "_ARMS_W";
                case 2: return sex == 0 ? table + "_ARCHER_M" : table + "_ARCHER";
                default: return sex == 0 ? table + "_SPIRIT_M" : table + "_SPIRIT";
            }
        }

        private static string StyleLabel(string table, int classIcon, int sex, int styleId)
        {
            // A missing entry falls back to the one-based style number, so style 0 shows "1".
            string text = RanGameWord.GetOrNull(StyleNameKey(table, classIcon, sex), styleId);
            return text ?? (styleId + 1).ToString();
        }

        /// <summary>
        /// Builds the class atlas path from the base name, then "man" for sex 0 or "women"
        /// otherwise, then the clamped school's suffix.
        /// </summary>
        private static string ClassAtlas(int school, int sex)
            => "UI/CharacterCreation/gui_05_addclass" + (sex == 0 ? "man" : "women") + SchoolArtSuffix[Mathf.Clamp(school, 0, 2)];

        /// <summary>
        /// Builds the gender atlas path per school. Sex is chosen by UV slot within this texture,
        /// not by a separate texture.
        /// </summary>
        private static string GenderAtlas(int school)
            => "UI/CharacterCreation/gui_04_addscgen_classbigg" + SchoolArtSuffix[Mathf.Clamp(school, 0, 2)];

        /// <summary>
        /// Two-step creation page. Step one picks school, sex and class; step two picks face, hair
        /// style, hair colour and name. The primary button advances, then creates; back returns to
        /// step one, then cancels. Every control updates shared locals and calls Refresh, which
        /// redraws the panels and the 3D preview together.
        /// </summary>
        public static void ShowCreateCharacter(
            Action<string, int, int, int, int, int, int> onCreateCharacter,
            Action onCancel)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;
            // The page marker is set once a canvas is found, before any content is built.
            RanPage.Mark("stage:create");

            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null) loginPanel.gameObject.SetActive(false);
            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");

            SetPageBackground(canvasGO, CharacterSelectBackground);

            GameObject panelGO = new GameObject("CharacterPanel", typeof(RectTransform));
            panelGO.transform.SetParent(canvasGO.transform, false);
            Stretch(panelGO.GetComponent<RectTransform>(), 0f);

            // Selection state captured by every closure below. School, sex and class icon all
            // start at 0; faceSlot is an index into FaceIds, not a face id.
            int selectedClass = 0;
            int selectedSchool = 0;
            int selectedSex = 0;
            int faceSlot = 0;
            int selectedHair = 0;
            int hairColorSlot = 0;
            // The swatch list is read on every refresh, and hairColorSlot indexes it.
            var hairColors = RanHairColor.Swatches;

            // Shared 3D character stage across the full background.
            RawImage portrait = new GameObject("CharacterPortrait", typeof(RawImage)).GetComponent<RawImage>();
            portrait.transform.SetParent(panelGO.transform, false);
            Stretch(portrait.rectTransform, 0f);
            // Forces a layout pass, so the stretched portrait already has its full-screen rect
            // when Attach runs.
            Canvas.ForceUpdateCanvases();
            // One preview component per page, reused by every refresh, turn and step change.
            CharacterPreview3D preview3D = portrait.gameObject.AddComponent<CharacterPreview3D>();
            preview3D.Attach(portrait);

            // Both steps share the portrait and the footer; switching steps only toggles these two
            // containers.
            GameObject stepOne = new GameObject("SelectSchoolClassStep", typeof(RectTransform));
            stepOne.transform.SetParent(panelGO.transform, false);
            Stretch(stepOne.GetComponent<RectTransform>(), 0f);
            GameObject stepTwo = new GameObject("SelectStyleStep", typeof(RectTransform));
            stepTwo.transform.SetParent(panelGO.transform, false);
            Stretch(stepTwo.GetComponent<RectTransform>(), 0f);

            // ---- Step 1 controls: school, gender, class ----
            GameObject choicePanel = CreatePagePanel(stepOne.transform, "ChoicePanel", new Vector2(1f, 1f),
                new Vector2(-26f, -26f), new Vector2(470f, 780f));
            CreateSectionLabel(choicePanel.transform, "SchoolLabel", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 0), 340f);
            var schoolButtons = new Button[3];
            // Three school buttons, 146 units apart at x -146, 0 and 146.
            for (int iSchool = 0; iSchool < 3; iSchool++)
            {
                schoolButtons[iSchool] = CreateAtlasButton(choicePanel.transform, "School" + iSchool,
                    "UI/CharacterCreation/gui_03_schoolmarkbig", SchoolMarkUvs[iSchool],
                    new Vector2(-146f + iSchool * 146f, 248f), new Vector2(122f, 122f));
                // Only the recommended school gets the advice text, drawn at the bottom inside its
                // button.
                if (iSchool == LoginUIController.RecommendedSchool)
                {
                    var advice = CreateText(schoolButtons[iSchool].transform, "Advice", Tr.T("★ แนะนำ"), 17, TextAnchor.LowerCenter);
                    Stretch(advice.rectTransform, 3f);
                    advice.raycastTarget = false;
                    advice.fontStyle = FontStyle.Bold;
                    advice.color = new Color(1f, 0.84f, 0.32f);
                }
            }

            CreateSectionLabel(choicePanel.transform, "GenderLabel", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 6), 150f);
            var genderButtons = new Button[2];
            // The gender buttons start with slots 0 and 1; the first Refresh sets the selected and
            // unselected art.
            for (int iSex = 0; iSex < 2; iSex++)
            {
                genderButtons[iSex] = CreateAtlasButton(choicePanel.transform, "Gender" + iSex,
                    GenderAtlas(selectedSchool), GenderPortraitUvs[iSex],
                    new Vector2(-84f + iSex * 168f, 58f), new Vector2(132f, 148f));
            }

            CreateSectionLabel(choicePanel.transform, "ClassLabel", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 1), -50f);
            var classButtons = new Button[ClassIconCount];
            // Two rows of four. Icon 5 lands in column 1, row 1, at (-162 + 108, -136 - 112) =
            // (-54, -248).
            for (int iClass = 0; iClass < ClassIconCount; iClass++)
            {
                int column = iClass % 4;
                int row = iClass / 4;
                Vector2 position = new Vector2(-162f + column * 108f, -136f - row * 112f);
                classButtons[iClass] = CreateAtlasButton(choicePanel.transform, "Class" + iClass,
                    UsesBoard(iClass) ? ClassBoard(iClass, selectedSex) : ClassAtlas(selectedSchool, selectedSex),
                    UsesBoard(iClass) ? BoardUv : ClassPortraitUvs[iClass], position, new Vector2(100f, 100f));
                // Only icons with a level rule get a badge. The badge is informational, and
                // clicking still selects the class.
                int levelRule = RequiredLevelFor(iClass);
                if (levelRule > 0)
                {
                    var badge = CreateText(classButtons[iClass].transform, "Rule", "Lv." + levelRule + "+", 16, TextAnchor.LowerCenter);
                    Stretch(badge.rectTransform, 3f);
                    badge.raycastTarget = false;
                    badge.fontStyle = FontStyle.Bold;
                    badge.color = new Color(1f, 0.84f, 0.32f);
                }
            }

            // ---- Step 1 information panel ----
            GameObject infoPanel = CreatePagePanel(stepOne.transform, "InfoPanel", new Vector2(0f, 1f),
                new Vector2(26f, -104f), new Vector2(470f, 720f));
            // The info panel marks start on school 0 and sex 0 art; Refresh replaces them.
            RawImage schoolMark = CreateAtlasImage(infoPanel.transform, "SchoolMark", "UI/CharacterCreation/gui_03_schoolmarkbig",
                SchoolMarkUvs[0], new Vector2(-186f, 300f), new Vector2(76f, 76f));
            Text schoolName = CreateInfoHeading(infoPanel.transform, "SchoolName", new Vector2(42f, 300f), 34);
            Text schoolDescription = CreateInfoBody(infoPanel.transform, "SchoolDescription", new Vector2(0f, 190f), new Vector2(420f, 180f));

            RawImage genderMark = CreateAtlasImage(infoPanel.transform, "GenderMark", GenderAtlas(selectedSchool),
                GenderPortraitUvs[0], new Vector2(-186f, 60f), new Vector2(72f, 76f));
            Text genderName = CreateInfoHeading(infoPanel.transform, "GenderName", new Vector2(42f, 60f), 30);

            RawImage classMark = CreateAtlasImage(infoPanel.transform, "ClassMark", ClassAtlas(selectedSchool, selectedSex),
                ClassPortraitUvs[0], new Vector2(-186f, -40f), new Vector2(76f, 76f));
            Text className = CreateInfoHeading(infoPanel.transform, "ClassName", new Vector2(42f, -40f), 30);
            Text classDescription = CreateInfoBody(infoPanel.transform, "ClassDescription", new Vector2(0f, -190f), new Vector2(420f, 240f));

            // ---- Step 2 controls: face, hair, color, name ----
            GameObject stylePanel = CreatePagePanel(stepTwo.transform, "StylePanel", new Vector2(1f, 1f),
                new Vector2(-26f, -26f), new Vector2(470f, 640f));
            Text styleTitle = CreateText(stylePanel.transform, "Title", RanGameWord.Get("CREATE_CHARACTER_PAGE", 0), 34, TextAnchor.MiddleCenter);
            SetAnchoredRect(styleTitle.rectTransform, new Vector2(0f, 272f), new Vector2(430f, 52f));
            styleTitle.color = new Color(1f, 0.84f, 0.32f);
            styleTitle.fontStyle = FontStyle.Bold;
            // The summary line belongs to the step-two container, outside the style panel, at the
            // top left.
            Text summary = CreateText(stepTwo.transform, "Summary", "", 26, TextAnchor.MiddleLeft);
            SetCornerRect(summary.rectTransform, new Vector2(0f, 1f), new Vector2(26f, -104f), new Vector2(720f, 44f));
            summary.color = new Color(0.86f, 0.9f, 0.98f);

            CreateSectionLabel(stylePanel.transform, "FaceLabel", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 2), 200f);
            // Each value text is centred between its < and > buttons, which sit 180 units to
            // either side.
            Text faceValue = CreateArrowRowValue(stylePanel.transform, "FaceValue", 140f);
            Button facePrevButton = CreateArrowButton(stylePanel.transform, "FacePrev", "<", new Vector2(-180f, 140f));
            Button faceNextButton = CreateArrowButton(stylePanel.transform, "FaceNext", ">", new Vector2(180f, 140f));

            CreateSectionLabel(stylePanel.transform, "HairLabel", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 3), 62f);
            Text hairValue = CreateArrowRowValue(stylePanel.transform, "HairValue", 2f);
            Button hairPrevButton = CreateArrowButton(stylePanel.transform, "HairPrev", "<", new Vector2(-180f, 2f));
            Button hairNextButton = CreateArrowButton(stylePanel.transform, "HairNext", ">", new Vector2(180f, 2f));

            CreateSectionLabel(stylePanel.transform, "HairColorLabel", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 7), -76f);
            // The swatch shows the chosen hair colour behind its name and takes no clicks.
            Image hairColorSwatch = new GameObject("HairColorSwatch", typeof(Image)).GetComponent<Image>();
            hairColorSwatch.transform.SetParent(stylePanel.transform, false);
            hairColorSwatch.raycastTarget = false;
            RanUiSkin.ApplyFrame(hairColorSwatch, 10);
            SetAnchoredRect(hairColorSwatch.rectTransform, new Vector2(0f, -136f), new Vector2(250f, 50f));
            Text hairColorName = CreateText(hairColorSwatch.transform, "Name", "", 22, TextAnchor.MiddleCenter);
            Stretch(hairColorName.rectTransform, 0f);
            hairColorName.raycastTarget = false;
            hairColorName.fontStyle = FontStyle.Bold;
            Button hairColorPrevButton = CreateArrowButton(stylePanel.transform, "HairColorPrev", "<", new Vector2(-180f, -136f));
            Button hairColorNextButton = CreateArrowButton(stylePanel.transform, "HairColorNext", ">", new Vector2(180f, -136f));

            InputField nameField = CreateInputField(stylePanel.transform, "CharacterNameField", RanGameWord.Get("CREATE_CHARACTER_PAGE_STATIC", 4));
            SetAnchoredRect(nameField.GetComponent<RectTransform>(), new Vector2(0f, -232f), new Vector2(420f, 68f));
            // Names are cut at 16 characters as they are typed.
            nameField.characterLimit = 16;

            // Keep the style panel clear of the software keyboard.
            nameField.gameObject.AddComponent<RanKeyboardShift>().Panel = stylePanel.GetComponent<RectTransform>();
            // Resizes both the placeholder and the typed text to 26.
            foreach (var child in nameField.GetComponentsInChildren<Text>(true)) child.fontSize = 26;

            // ---- Shared footer buttons ----
            Button backButton = CreateTextChoiceButton(panelGO.transform,
                RanGameExtText.Get("NEW_CHAR_SELECT_PREV_BUTTON", 0),
                Vector2.zero, new Vector2(250f, 66f));
            // CreateTextChoiceButton names the object after its label, so the object is renamed to
            // a fixed name here.
            SetCornerRect(backButton.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(26f, -22f), new Vector2(250f, 66f));
            backButton.gameObject.name = "BackButton";
            Button primaryButton = CreateTextChoiceButton(panelGO.transform, "Primary", Vector2.zero, new Vector2(320f, 84f));
            SetCornerRect(primaryButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-26f, 26f), new Vector2(320f, 84f));
            primaryButton.gameObject.name = "PrimaryButton";
            // Bronze skin first, with a flat green face if the skin cannot be applied.
            if (!RanUiSkin.SetBronzeOn(primaryButton.GetComponent<Image>(), true))
                primaryButton.GetComponent<Image>().color = new Color(0.16f, 0.46f, 0.22f, 0.96f);
            // SetStep rewrites this label for each step.
            Text primaryLabel = primaryButton.GetComponentInChildren<Text>();

            // Anchor and pivot sit at the bottom-right corner. The 70-unit round buttons occupy x
            // -518 to -448 and -438 to -368 from the right edge, left of the primary button, which
            // spans -346 to -26.
            Button turnLeftButton = CreateRoundButton(panelGO.transform, "TurnLeft", "<", new Vector2(-448f, 32f));
            Button turnRightButton = CreateRoundButton(panelGO.transform, "TurnRight", ">", new Vector2(-368f, 32f));
            // Each click turns the preview by 30 degrees in its direction.
            turnLeftButton.onClick.AddListener(() => preview3D.Turn(-30f));
            turnRightButton.onClick.AddListener(() => preview3D.Turn(30f));

            // ---- Local refresh helpers ----
            int CurrentFace() => FaceIds(selectedSex)[Mathf.Clamp(faceSlot, 0, FaceIds(selectedSex).Length - 1)];

            // Sends the resolved class index, the face id for the current slot (clamped to the
            // current sex's list by CurrentFace) and the hair colour resolved for sex and style to
            // the preview.
            void RefreshPreview()
            {
                preview3D.ApplyStyle(ResolveClassIndex(selectedClass, selectedSex), selectedSex, CurrentFace(), selectedHair, selectedSchool,
                    RanHairColor.Resolve(hairColors[hairColorSlot].Packed, selectedSex, selectedHair));
            }

            // Redraws everything from the selection locals. Textures are loaded through Resources
            // on each call, and the class and gender atlases are fetched once per refresh and
            // shared by the buttons and marks.
            void Refresh()
            {
                Texture2D classAtlas = Resources.Load<Texture2D>(ClassAtlas(selectedSchool, selectedSex));
                Texture2D genderAtlas = Resources.Load<Texture2D>(GenderAtlas(selectedSchool));

                for (int iSchool = 0; iSchool < schoolButtons.Length; iSchool++)
                    SetChoiceSelected(schoolButtons[iSchool], iSchool == selectedSchool);

                for (int iSex = 0; iSex < genderButtons.Length; iSex++)
                {
                    RawImage artwork = AtlasArtOf(genderButtons[iSex]);
                    artwork.texture = genderAtlas;
                    // The chosen sex uses slot 0 or 1 and the other button uses slot 2 or 3. With
                    // sex 1 chosen, button 0 shows slot 2 and button 1 shows slot 1.
                    artwork.uvRect = GenderPortraitUvs[iSex + (iSex == selectedSex ? 0 : 2)];
                    SetChoiceSelected(genderButtons[iSex], iSex == selectedSex);
                }

                for (int iClass = 0; iClass < ClassIconCount; iClass++)
                {
                    // Board icons load their own board texture for the current sex; the others
                    // share the atlas loaded above.
                    AtlasArtOf(classButtons[iClass]).texture = UsesBoard(iClass)
                        ? Resources.Load<Texture2D>(ClassBoard(iClass, selectedSex)) : classAtlas;
                    SetChoiceSelected(classButtons[iClass], iClass == selectedClass);
                }

                schoolMark.uvRect = SchoolMarkUvs[selectedSchool];
                schoolName.text = RanGameExtText.Get("NEW_CHAR_SELECT_SCHOOL_NAME", selectedSchool);
                schoolDescription.text = RanGameExtText.GetParagraph(
                    $"NEW_CHAR_SELECT_SCHOOL_DEC{selectedSchool}");
                // The recommended school appends the bonus note, with the multiplier formatted as
                // "0.#": 1.5 shows as 1.5 and 2 as 2.
                if (selectedSchool == LoginUIController.RecommendedSchool)
                    schoolDescription.text += "\n\n" + Tr.F(
                        "★ โรงเรียนแนะนำ: สร้างตัวละครที่นี่รับ EXP x{0} จนถึง Lv.{1} (สิทธิ์ครั้งเดียวต่อไอดี)",
                        LoginUIController.SchoolBonusMultiplier.ToString("0.#"),
                        LoginUIController.SchoolBonusMaxLevel);
                genderMark.texture = genderAtlas;
                genderMark.uvRect = GenderPortraitUvs[selectedSex];
                genderName.text = RanGameExtText.Get("NEW_CHAR_SELECT_SEX_NAME", selectedSex);
                classMark.texture = UsesBoard(selectedClass) ? Resources.Load<Texture2D>(ClassBoard(selectedClass, selectedSex)) : classAtlas;
                classMark.uvRect = UsesBoard(selectedClass) ? BoardUv : ClassPortraitUvs[selectedClass];
                className.text = ClassDisplayName(selectedClass);
                classDescription.text = RanGameExtText.GetParagraph(
                    $"NEW_CHAR_SELECT_CLASS_DEC{ClassDescriptionIndex[selectedClass]}");
                // The summary joins the three headings, so it always matches their current text.
                summary.text = schoolName.text + "   ·   " + genderName.text + "   ·   " + className.text;
                faceValue.text = StyleLabel("FACE_NAME", selectedClass, selectedSex, CurrentFace());
                hairValue.text = StyleLabel("HAIR_NAME", selectedClass, selectedSex, selectedHair);
                RanHairColor.Swatch hairColor = hairColors[hairColorSlot];
                // An untinted colour gets a neutral dark swatch instead of its packed colour.
                bool untinted = RanHairColor.IsUntinted(hairColor.Packed);
                hairColorSwatch.color = untinted ? new Color(0.22f, 0.24f, 0.27f, 1f) : RanHairColor.ToColor(hairColor.Packed);
                hairColorName.text = hairColor.Name;
                // Dark swatches get white text and light ones near-black. grayscale weights r, g
                // and b by 0.299, 0.587 and 0.114, so pure yellow is about 0.89 and gets dark
                // text, while pure blue is about 0.11 and gets white.
                hairColorName.color = untinted || hairColorSwatch.color.grayscale <= 0.55f ? Color.white : new Color(0.08f, 0.08f, 0.1f);
                RefreshPreview();
            }

            // Shows one step, relabels the back and primary buttons and reframes the preview. Step
            // 0 is school, sex and class; step 1 is style and name.
            void SetStep(int step)
            {
                stepOne.SetActive(step == 0);
                stepTwo.SetActive(step == 1);
                backButton.GetComponentInChildren<Text>().text = step == 0
                    ? RanGameExtText.Get("NEW_CHAR_SELECT_PREV_BUTTON", 0)
                    : RanGameExtText.Get("NEW_CHAR_SELECT_STAGE_TITLE", 2);
                primaryLabel.text = step == 0
                    ? RanGameExtText.Get("NEW_CHAR_SELECT_PREV_BUTTON", 1)
                    : RanGameWord.Get("CREATE_CHARACTER_PAGE", 0);

                // Each step has its own preview framing pair.
                if (step == 0)
                    preview3D.SetFraming(0.8f, 0.11f);
                else
                    preview3D.SetFraming(0.5f, 0.26f);
            }

            void StepFace(int direction)
            {
                int count = FaceIds(selectedSex).Length;
                // Wraps both ways. With six faces, stepping back from slot 0 gives (0 - 1 + 6) % 6
                // = 5.
                faceSlot = (faceSlot + direction + count) % count;
                RanAudioManager.Instance.PlayButtonClick();
                Refresh();
            }

            void StepHair(int direction)
            {
                int count = HairCountFor(selectedSex);
                // A style left over from a larger count is reset to 0 before stepping; with both
                // counts at 9, this has no effect.
                if (selectedHair >= count) selectedHair = 0;
                selectedHair = (selectedHair + direction + count) % count;
                RanAudioManager.Instance.PlayButtonClick();
                Refresh();
            }

            void StepHairColor(int direction)
            {
                int count = hairColors.Length;
                // The double modulo keeps the slot in range for any direction. With 5 swatches,
                // slot 0 and direction -1 give ((-1 % 5) + 5) % 5 = 4.
                hairColorSlot = ((hairColorSlot + direction) % count + count) % count;
                RanAudioManager.Instance.PlayButtonClick();
                Refresh();
            }

            for (int iSchool = 0; iSchool < schoolButtons.Length; iSchool++)
            {
                // A per-iteration copy, so each handler keeps its own index rather than the loop
                // variable's final value.
                int value = iSchool;
                schoolButtons[iSchool].onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    selectedSchool = value;
                    Refresh();
                });
            }
            for (int iSex = 0; iSex < genderButtons.Length; iSex++)
            {
                int value = iSex;
                genderButtons[iSex].onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    selectedSex = value;
                    // Keeps the face slot inside the new sex's list; the hair style is not
                    // adjusted here.
                    faceSlot = Mathf.Min(faceSlot, FaceIds(selectedSex).Length - 1);
                    Refresh();
                });
            }
            for (int iClass = 0; iClass < classButtons.Length; iClass++)
            {
                int value = iClass;
                classButtons[iClass].onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    selectedClass = value;
                    Refresh();
                    // After the redraw, the class's swing sound plays, resolved for the current
                    // sex.
                    RanAudioManager.Instance.PlaySFX(RanSoundTable.GetAttackSwingSound(ResolveClassIndex(selectedClass, selectedSex), 1), 1f);
                });
            }

            facePrevButton.onClick.AddListener(() => StepFace(-1));
            faceNextButton.onClick.AddListener(() => StepFace(+1));
            hairPrevButton.onClick.AddListener(() => StepHair(-1));
            hairNextButton.onClick.AddListener(() => StepHair(+1));
            hairColorPrevButton.onClick.AddListener(() => StepHairColor(-1));
            hairColorNextButton.onClick.AddListener(() => StepHairColor(+1));
            backButton.onClick.AddListener(() =>
            {
                // On step two, back only returns to step one and keeps all choices.
                if (stepTwo.activeSelf)
                {
                    SetStep(0);
                    return;
                }
                // On step one, back cancels through the caller when a handler was given.
                if (onCancel != null) onCancel();
                else
                {
                    // Without a cancel handler, fall back to server select.
                    Retire(panelGO);
                    // Falls back to an empty server page with no selection callback and no back
                    // button, which shows the no-server message.
                    ShowServerSelect(Array.Empty<WorldEntry>(), null);
                }
            });
            primaryButton.onClick.AddListener(() =>
            {
                // The first press only advances; nothing is sent until the press on step two.
                if (stepOne.activeSelf)
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    SetStep(1);
                    return;
                }
                RanAudioManager.Instance.PlayUISound(413, 1f); // SOUND_GUI_REGEN_SELECT
                // Arguments in order: the name as typed, the class index from icon and sex,
                // school, face id, hair style, sex and resolved hair colour. The page stays up,
                // and the caller decides what follows.
                onCreateCharacter?.Invoke(nameField.text, ResolveClassIndex(selectedClass, selectedSex),
                    selectedSchool, CurrentFace(), selectedHair, selectedSex,
                    RanHairColor.Resolve(hairColors[hairColorSlot].Packed, selectedSex, selectedHair));
            });

            // The first Refresh fills every text and art slot and applies the preview before step
            // one shows.
            Refresh();
            SetStep(0);
        }

        // Four-digit PIN entry over the login canvas.
        public static void ShowPinPad(string headerText, Action<string> onConfirm, Action onCancel = null)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;
            // Replaces any PIN pad already open.
            DestroyChildPanel(canvasGO.transform, "PinPanel");

            GameObject root = new GameObject("PinPanel", typeof(RectTransform));
            root.transform.SetParent(canvasGO.transform, false);
            var rt = root.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // As the last sibling, the pad draws above every other child, including dialogs
            // created earlier.
            root.transform.SetAsLastSibling();

            // Right after creation the layout may not have run, giving a zero-size rect; a
            // 1080x1920 size is then assumed so the centre point is still usable.
            Vector2 size = rt.rect.size;
            if (size.x <= 1f || size.y <= 1f) size = new Vector2(1080f, 1920f);
            Vector2 center = size * 0.5f;
            // Falls back to an OS Arial at size 14 when the main font is missing.
            Font font = RanFont.Main
                        ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            var modal = new RanNumpadModal(rt, center, 2f, font);
            // Both outcomes destroy the root before calling back. The trailing 4 matches the
            // four-digit entry.
            modal.OpenPin(headerText, typed =>
            {
                UnityEngine.Object.Destroy(root);
                onConfirm?.Invoke(typed);
            }, () =>
            {
                UnityEngine.Object.Destroy(root);
                onCancel?.Invoke();
            }, 4);
        }

        public static void HidePinPad()
        {
            // Does nothing when there is no canvas or no pad.
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO != null) DestroyChildPanel(canvasGO.transform, "PinPanel");
        }

        /// <summary>
        /// Returns to the login page. Page children are retired, the login background is restored
        /// and the login panel is shown again with its fields as they were left.
        /// </summary>
        public static void ShowLoginPage()
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;

            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");

            // Restore the login background.
            Transform bgTransform = canvasGO.transform.Find("Background");
            if (bgTransform != null && bgTransform.TryGetComponent<Image>(out var bgImage))
            {
                ApplyLoginBackground(bgImage);
            }

            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null) loginPanel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Server page, with a world list on the left and the selected world's channels on the
        /// right. A channel click reports that channel's ServerIndex, not its row, and a full
        /// channel opens a notice instead. The back button appears only when onBackToLogin is
        /// given.
        /// </summary>
        public static void ShowServerSelect(IReadOnlyList<WorldEntry> worlds, Action<int> onSelectServer, Action onBackToLogin = null)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;

            Transform loginPanel = canvasGO.transform.Find("LoginPanel");
            if (loginPanel != null) loginPanel.gameObject.SetActive(false);
            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");
            DestroyChildPanel(canvasGO.transform, "PinPanel");
            DestroyChildPanel(canvasGO.transform, "ServerPanel");
            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            DestroyChildPanel(canvasGO.transform, "CharacterPanel");
            DestroyChildPanel(canvasGO.transform, "CharacterListPanel");

            SetPageBackground(canvasGO, ServerSelectBackground);

            GameObject panelGO = new GameObject("ServerPanel", typeof(Image));
            panelGO.transform.SetParent(canvasGO.transform, false);
            panelGO.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
            RanUiSkin.ApplyFrame(panelGO.GetComponent<Image>());
            // 1400x700 and centred; the two list panels sit 350 units to either side of the
            // centre.
            SetAnchoredRect(panelGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(1400f, 700f));

            Text titleText = CreateText(panelGO.transform, "Title", RanGameWord.Get("SELECT_SERVER", 0), 34, TextAnchor.MiddleCenter);
            SetAnchoredRect(titleText.rectTransform, new Vector2(0f, 300f), new Vector2(1300f, 56f));
            titleText.color = Color.white;
            titleText.fontStyle = FontStyle.Bold;

            DestroyChildPanel(canvasGO.transform, "ServerBackButton");
            if (onBackToLogin != null)
            {
                // Parented to the canvas rather than the server panel, which is why page methods
                // retire ServerBackButton by name separately.
                Button backButton = CreateCornerButton(canvasGO.transform, "ServerBackButton", Tr.Pick("กลับหน้าล็อกอิน", "Back to login"),
                    new Vector2(0f, 0f), new Vector2(26f, 26f), new Vector2(280f, 78f));
                backButton.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    // Removes itself before calling back.
                    DestroyChildPanel(canvasGO.transform, "ServerBackButton");
                    onBackToLogin();
                });
            }

            // With no worlds, the page stops after the message; the back button, created above,
            // still works.
            if (worlds == null || worlds.Count == 0)
            {
                Text empty = CreateText(panelGO.transform, "EmptyText", "No server available.", 24, TextAnchor.MiddleCenter);
                SetAnchoredRect(empty.rectTransform, Vector2.zero, new Vector2(640f, 48f));
                empty.color = Color.white;
                return;
            }

            GameObject worldListGO = new GameObject("ServerList", typeof(Image));
            worldListGO.transform.SetParent(panelGO.transform, false);
            worldListGO.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            RanUiSkin.ApplyFrame(worldListGO.GetComponent<Image>(), 10);
            SetAnchoredRect(worldListGO.GetComponent<RectTransform>(), new Vector2(-350f, -30f), new Vector2(670f, 580f));
            Text leftHead = CreateText(worldListGO.transform, "Head", Tr.T("เซิร์ฟเวอร์"), 26, TextAnchor.MiddleCenter);
            SetAnchoredRect(leftHead.rectTransform, new Vector2(0f, 258f), new Vector2(640f, 44f));
            leftHead.color = new Color(1f, 0.84f, 0.42f);
            leftHead.fontStyle = FontStyle.Bold;

            GameObject channelPanelGO = new GameObject("ChannelPanel", typeof(Image));
            channelPanelGO.transform.SetParent(panelGO.transform, false);
            channelPanelGO.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            RanUiSkin.ApplyFrame(channelPanelGO.GetComponent<Image>(), 10);
            SetAnchoredRect(channelPanelGO.GetComponent<RectTransform>(), new Vector2(350f, -30f), new Vector2(670f, 580f));
            Text rightHead = CreateText(channelPanelGO.transform, "Head", "", 26, TextAnchor.MiddleCenter);
            SetAnchoredRect(rightHead.rectTransform, new Vector2(0f, 258f), new Vector2(640f, 44f));
            rightHead.color = new Color(1f, 0.84f, 0.42f);
            rightHead.fontStyle = FontStyle.Bold;

            GameObject rowsGO = new GameObject("ChannelRows", typeof(RectTransform));
            rowsGO.transform.SetParent(channelPanelGO.transform, false);
            SetAnchoredRect(rowsGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(670f, 580f));

            // The unsigned compare catches negative and too-large indices in one test: -1 becomes
            // a huge unsigned value and is reset to 0.
            if ((uint)selectedWorldIndex >= (uint)worlds.Count) selectedWorldIndex = 0;
            var worldButtons = new List<Image>();
            // At most seven worlds, stepped 72 units down from y 200, so the seventh row sits at
            // 200 - 6 * 72 = -232.
            for (int i = 0; i < Mathf.Min(worlds.Count, 7); i++)
            {
                // A per-iteration copy for the click closure.
                int worldIndex = i;
                WorldEntry world = worlds[i];
                GameObject buttonGO = new GameObject($"ServerButton{i + 1}", typeof(Image), typeof(Button));
                buttonGO.transform.SetParent(worldListGO.transform, false);
                buttonGO.GetComponent<Image>().color = new Color(0.12f, 0.16f, 0.19f, 0.92f);
                SetAnchoredRect(buttonGO.GetComponent<RectTransform>(), new Vector2(0f, 200f - i * 72f), new Vector2(630f, 64f));
                RanUiSkin.ApplyButton(buttonGO.GetComponent<Button>(), 10, true);
                worldButtons.Add(buttonGO.GetComponent<Image>());

                Text worldName = CreateText(buttonGO.transform, "Text", world.Name, 30, TextAnchor.MiddleCenter);
                SetAnchoredRect(worldName.rectTransform, Vector2.zero, new Vector2(600f, 58f));
                worldName.color = Color.white;
                worldName.fontStyle = FontStyle.Bold;
                worldName.horizontalOverflow = HorizontalWrapMode.Overflow;

                if (world.IsNew)
                {
                    Text newBadge = CreateText(buttonGO.transform, "New", "NEW", 18, TextAnchor.MiddleCenter);
                    SetAnchoredRect(newBadge.rectTransform, new Vector2(275f, 0f), new Vector2(60f, 30f));
                    newBadge.color = new Color(1f, 0.84f, 0.42f);
                    newBadge.fontStyle = FontStyle.Bold;
                }

                buttonGO.GetComponent<Button>().onClick.AddListener(() => SelectWorld(worldIndex));
            }

            // Highlights the chosen world, then rebuilds its channel rows from scratch.
            void SelectWorld(int worldIndex)
            {
                selectedWorldIndex = worldIndex;
                for (int i = 0; i < worldButtons.Count; i++)
                {
                    // Uses the bronze highlight when available; otherwise the chosen row is flat
                    // red and the others get the idle colour.
                    if (!RanUiSkin.SetBronzeOn(worldButtons[i], i == worldIndex))
                        worldButtons[i].color = i == worldIndex
                            ? new Color(0.55f, 0.12f, 0.14f, 0.95f)
                            : new Color(0.12f, 0.16f, 0.19f, 0.92f);
                }
                WorldEntry world = worlds[worldIndex];
                rightHead.text = world.Name;
                // Old rows are destroyed at the end of the frame, while the new ones are added
                // now.
                foreach (Transform child in rowsGO.transform) UnityEngine.Object.Destroy(child.gameObject);
                // At most eight channels. Eight rows use a 63-unit pitch and 57-unit height, so
                // the last row sits at 200 - 7 * 63 = -241; a 72-unit pitch would put it at -304,
                // past the 580-tall panel's lower edge at -290.
                int count = Mathf.Min(world.Channels.Count, 8);
                float pitch = count > 7 ? 63f : 72f;
                float height = count > 7 ? 57f : 64f;
                for (int iChannel = 0; iChannel < count; iChannel++)
                {
                    ChannelEntry channel = world.Channels[iChannel];
                    GameObject buttonGO = new GameObject($"ChannelButton{iChannel + 1}", typeof(Image), typeof(Button));
                    buttonGO.transform.SetParent(rowsGO.transform, false);
                    buttonGO.GetComponent<Image>().color = new Color(0.12f, 0.16f, 0.19f, 0.92f);
                    SetAnchoredRect(buttonGO.GetComponent<RectTransform>(), new Vector2(0f, 200f - iChannel * pitch), new Vector2(630f, height));
                    RanUiSkin.ApplyButton(buttonGO.GetComponent<Button>(), 10, true);

                    GameObject dotGO = new GameObject("Light", typeof(Image));
                    dotGO.transform.SetParent(buttonGO.transform, false);
                    dotGO.GetComponent<Image>().sprite = RanUiSkin.Plate();
                    dotGO.GetComponent<Image>().type = Image.Type.Sliced;
                    // The dot is green for an open channel and red otherwise.
                    dotGO.GetComponent<Image>().color = channel.Open ? new Color(0.30f, 0.95f, 0.45f) : new Color(1f, 0.25f, 0.25f);
                    SetAnchoredRect(dotGO.GetComponent<RectTransform>(), new Vector2(-285f, 0f), new Vector2(22f, 22f));

                    Text channelName = CreateText(buttonGO.transform, "Text", channel.Label, 30, TextAnchor.MiddleLeft);
                    SetAnchoredRect(channelName.rectTransform, new Vector2(-40f, 0f), new Vector2(440f, 58f));
                    channelName.color = Color.white;
                    channelName.fontStyle = FontStyle.Bold;
                    channelName.horizontalOverflow = HorizontalWrapMode.Overflow;

                    Text stateText = CreateText(buttonGO.transform, "State", channel.State, 28, TextAnchor.MiddleRight);
                    SetAnchoredRect(stateText.rectTransform, new Vector2(200f, 0f), new Vector2(210f, 58f));
                    stateText.color = channel.StateColor;
                    stateText.fontStyle = FontStyle.Bold;

                    // Copied into locals so the closure keeps this row's values.
                    int serverIndex = channel.ServerIndex;
                    bool full = channel.Full;
                    buttonGO.GetComponent<Button>().onClick.AddListener(() =>
                    {
                        if (full)
                        {
                            // A full channel shows a notice. onConfirm is null, so OK only closes
                            // it.
                            ShowConfirmDialog(RanGameWord.Get("SELECT_SERVER", 0), RanGameExtText.Get("LOGINSTAGE_FULL", 0), "OK", null);
                            return;
                        }
                        onSelectServer?.Invoke(serverIndex);
                    });
                }
            }

            // Fills the channel side for the remembered world when the page opens.
            SelectWorld(selectedWorldIndex);
        }

        /// <summary>
        /// Empty requirement step for lazy loading when there is nothing to check.
        /// </summary>
        private static IEnumerator NoExtraContent(List<string> required)
        {
            yield break;
        }

        /// <summary>
        /// Modal notice with a single cancel button; any earlier notice is replaced. Cancel retires
        /// the notice before calling back, and otherwise HideLoginWaitNotice removes it.
        /// </summary>
        public static void ShowLoginWaitNotice(string message, Action onCancel)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;
            DestroyChildPanel(canvasGO.transform, LoginWaitNoticeName);
            GameObject dialogGO = new GameObject(LoginWaitNoticeName, typeof(Image));
            dialogGO.transform.SetParent(canvasGO.transform, false);
            Image dimmer = dialogGO.GetComponent<Image>();
            dimmer.color = new Color(0f, 0f, 0f, 0.72f);
            // The full-screen dimmer takes raycasts, so nothing underneath can be clicked while it
            // is up.
            dimmer.raycastTarget = true;
            Stretch(dialogGO.GetComponent<RectTransform>(), 0f);
            dialogGO.transform.SetAsLastSibling();

            GameObject box = new GameObject("Box", typeof(Image));
            box.transform.SetParent(dialogGO.transform, false);
            box.GetComponent<Image>().color = new Color(0.05f, 0.06f, 0.08f, 0.98f);
            RanUiSkin.ApplyFrame(box.GetComponent<Image>());
            SetAnchoredRect(box.GetComponent<RectTransform>(), Vector2.zero, new Vector2(720f, 340f));

            Text messageText = CreateText(box.transform, "Message", message, 30, TextAnchor.MiddleCenter);
            SetAnchoredRect(messageText.rectTransform, new Vector2(0f, 50f), new Vector2(640f, 180f));
            messageText.color = Color.white;
            messageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            messageText.verticalOverflow = VerticalWrapMode.Truncate;
            // Best-fit shrinks a long message down to size 18 before it is truncated.
            messageText.resizeTextForBestFit = true;
            messageText.resizeTextMinSize = 18;
            messageText.resizeTextMaxSize = 30;

            Button cancelButton = CreateTextChoiceButton(box.transform, Tr.T("ยกเลิก"), new Vector2(0f, -110f), new Vector2(300f, 76f));
            cancelButton.onClick.AddListener(() =>
            {
                Retire(dialogGO);
                onCancel?.Invoke();
            });
        }

        public static void HideLoginWaitNotice()
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO != null) DestroyChildPanel(canvasGO.transform, LoginWaitNoticeName);
        }

        /// <summary>
        /// Modal dialog with cancel and confirm buttons; any open dialog is replaced. Both buttons
        /// retire the dialog before their callback, so a callback can open a new dialog. A positive
        /// countdown disables confirm for that many seconds.
        /// </summary>
        public static void ShowConfirmDialog(string title, string message, string confirmLabel, Action onConfirm, Action onCancel = null, int countdownSeconds = 0)
        {
            GameObject canvasGO = GameObject.Find("LoginCanvas");
            if (canvasGO == null) return;

            DestroyChildPanel(canvasGO.transform, "ConfirmDialog");

            GameObject dialogGO = new GameObject("ConfirmDialog", typeof(Image));
            dialogGO.transform.SetParent(canvasGO.transform, false);
            Image dimmer = dialogGO.GetComponent<Image>();
            dimmer.color = new Color(0f, 0f, 0f, 0.72f);
            dimmer.raycastTarget = true;
            Stretch(dialogGO.GetComponent<RectTransform>(), 0f);
            dialogGO.transform.SetAsLastSibling();

            GameObject panelGO = new GameObject("Box", typeof(Image));
            panelGO.transform.SetParent(dialogGO.transform, false);
            panelGO.GetComponent<Image>().color = new Color(0.05f, 0.06f, 0.08f, 0.98f);
            RanUiSkin.ApplyFrame(panelGO.GetComponent<Image>());
            SetAnchoredRect(panelGO.GetComponent<RectTransform>(), Vector2.zero, new Vector2(720f, 380f));

            Text titleText = CreateText(panelGO.transform, "Title", title, 38, TextAnchor.MiddleCenter);
            SetAnchoredRect(titleText.rectTransform, new Vector2(0f, 128f), new Vector2(660f, 56f));
            titleText.color = new Color(1f, 0.84f, 0.32f);
            titleText.fontStyle = FontStyle.Bold;

            Text messageText = CreateText(panelGO.transform, "Message", message, 28, TextAnchor.MiddleCenter);
            SetAnchoredRect(messageText.rectTransform, new Vector2(0f, 20f), new Vector2(640f, 160f));
            messageText.color = Color.white;
            messageText.horizontalOverflow = HorizontalWrapMode.Wrap;
            messageText.verticalOverflow = VerticalWrapMode.Truncate;
            messageText.resizeTextForBestFit = true;
            messageText.resizeTextMinSize = 16;
            messageText.resizeTextMaxSize = 28;

            Button cancelButton = CreateTextChoiceButton(panelGO.transform, "CANCEL", new Vector2(-165f, -118f), new Vector2(300f, 76f));
            cancelButton.onClick.AddListener(() =>
            {
                Retire(dialogGO);
                onCancel?.Invoke();
            });

            Button confirmButton = CreateTextChoiceButton(panelGO.transform, confirmLabel, new Vector2(165f, -118f), new Vector2(300f, 76f));
            Image confirmFace = confirmButton.GetComponent<Image>();
            // Confirm gets the bronze skin when possible and a dark red face otherwise.
            if (!RanUiSkin.SetBronzeOn(confirmFace, true)) confirmFace.color = new Color(0.55f, 0.13f, 0.13f, 0.98f);
            confirmButton.onClick.AddListener(() =>
            {
                Retire(dialogGO);
                onConfirm?.Invoke();
            });

            // A countdown of zero or less leaves confirm usable at once.
            if (countdownSeconds > 0)
                dialogGO.AddComponent<ConfirmCountdown>().Begin(confirmButton, confirmLabel, countdownSeconds);
        }

        private static void DestroyChildPanel(Transform parent, string name)
        {
            // Transform.Find with a plain name looks only at direct children, so only panels
            // placed directly on the canvas are matched.
            Transform child = parent.Find(name);
            if (child == null) return;
            Retire(child.gameObject);
        }

        // Destroy is deferred to the end of the frame, so hide and rename the
        // object first; a Find in the same frame then no longer returns it.
        private static void Retire(GameObject go)
        {
            // A null object is ignored.
            if (go == null) return;
            go.SetActive(false);
            go.name = go.name + " (retired)";
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Anchors and pivot sit on the same corner, so the offset counts from that corner. Corner
        /// (1,0) with offset (-26, 26) puts the rect's bottom-right corner 26 units in from the
        /// right and bottom edges.
        /// </summary>
        private static void SetCornerRect(RectTransform rect, Vector2 corner, Vector2 offset, Vector2 size)
        {
            rect.anchorMin = corner;
            rect.anchorMax = corner;
            rect.pivot = corner;
            rect.anchoredPosition = offset;
            rect.sizeDelta = size;
        }

        private static GameObject CreatePagePanel(Transform parent, string name, Vector2 corner, Vector2 offset, Vector2 size)
        {
            // Dark translucent card pinned to a corner of its parent.
            GameObject panel = new GameObject(name, typeof(Image));
            panel.transform.SetParent(parent, false);
            Image image = panel.GetComponent<Image>();
            image.color = new Color(0.015f, 0.025f, 0.035f, 0.80f);
            RanUiSkin.ApplyFrame(image);
            SetCornerRect(panel.GetComponent<RectTransform>(), corner, offset, size);
            return panel;
        }
        private static Text CreateSectionLabel(Transform parent, string name, string label, float y)
        {
            // Gold heading centred at a given height in a 430-wide card; it takes no raycasts.
            Text text = CreateText(parent, name, label, 30, TextAnchor.MiddleCenter);
            SetAnchoredRect(text.rectTransform, new Vector2(0f, y), new Vector2(430f, 44f));
            text.color = new Color(1f, 0.84f, 0.32f);
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;
            return text;
        }

        private static Text CreateInfoHeading(Transform parent, string name, Vector2 position, int fontSize)
        {
            // Left-aligned 330x52 heading whose long text runs past its box.
            Text text = CreateText(parent, name, string.Empty, fontSize, TextAnchor.MiddleLeft);
            SetAnchoredRect(text.rectTransform, position, new Vector2(330f, 52f));
            text.color = Color.white;
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        private static Text CreateInfoBody(Transform parent, string name, Vector2 position, Vector2 size)
        {
            // Top-left body text that wraps at its width and grows downward past its height.
            Text text = CreateText(parent, name, string.Empty, 20, TextAnchor.UpperLeft);
            SetAnchoredRect(text.rectTransform, position, size);
            text.color = new Color(0.82f, 0.86f, 0.94f);
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.lineSpacing = 1.1f;
            return text;
        }

        private static Text CreateArrowRowValue(Transform parent, string name, float y)
        {
            // Centred 250-wide value line for an arrow row; it takes no raycasts.
            Text text = CreateText(parent, name, string.Empty, 28, TextAnchor.MiddleCenter);
            SetAnchoredRect(text.rectTransform, new Vector2(0f, y), new Vector2(250f, 56f));
            text.color = Color.white;
            text.raycastTarget = false;
            return text;
        }

        private static Button CreateArrowButton(Transform parent, string name, string glyph, Vector2 position)
        {
            // 62x62 square button showing a single glyph.
            GameObject go = new GameObject(name, typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.12f, 0.16f, 0.20f, 0.96f);
            SetAnchoredRect(go.GetComponent<RectTransform>(), position, new Vector2(62f, 62f));
            Button button = go.GetComponent<Button>();
            RanUiSkin.ApplyButton(button, 10, true);
            Text text = CreateText(go.transform, "Text", glyph, 32, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform, 0f);
            text.color = Color.white;
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;
            return button;
        }

        private static Button CreateRoundButton(Transform parent, string name, string glyph, Vector2 offset)
        {
            GameObject go = new GameObject(name, typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            // Unity's built-in knob sprite gives the button its round shape.
            image.sprite = Resources.GetBuiltinResource<Sprite>("UI/Skin/Knob.psd");
            image.color = new Color(0.10f, 0.12f, 0.15f, 0.94f);
            SetCornerRect(go.GetComponent<RectTransform>(), new Vector2(1f, 0f), offset, new Vector2(70f, 70f));
            RanUiSkin.ApplyPressResponse(go.GetComponent<Button>());
            Text text = CreateText(go.transform, "Text", glyph, 30, TextAnchor.MiddleCenter);
            Stretch(text.rectTransform, 0f);
            text.color = Color.white;
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;
            return go.GetComponent<Button>();
        }

        private static RawImage CreateAtlasImage(Transform parent, string name, string resourcePath, Rect uvRect, Vector2 position, Vector2 size)
        {
            // Non-interactive region of a Resources texture. A missing texture leaves the RawImage
            // with no texture.
            RawImage image = new GameObject(name, typeof(RawImage)).GetComponent<RawImage>();
            image.transform.SetParent(parent, false);
            image.texture = Resources.Load<Texture2D>(resourcePath);
            image.uvRect = uvRect;
            image.color = Color.white;
            image.raycastTarget = false;
            SetAnchoredRect(image.rectTransform, position, size);
            return image;
        }

        private static RawImage AtlasArtOf(Button button)
            => button.transform.Find("Art").GetComponent<RawImage>();

        private static void SetChoiceSelected(Button button, bool selected)
        {
            // A selected choice gets a gold face and the others the idle dark colour; this
            // overwrites any earlier face colour.
            button.GetComponent<Image>().color = selected
                ? new Color(0.72f, 0.58f, 0.08f, 1f)
                : new Color(0.12f, 0.14f, 0.16f, 0.94f);
        }

        private static Button CreateTextChoiceButton(Transform parent, string label, Vector2 position, Vector2 size)
        {
            // The object is named after the label with spaces removed, so "Back to login" becomes
            // "Backtologin".
            GameObject go = new GameObject(label.Replace(" ", string.Empty), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.08f, 0.10f, 0.12f, 0.94f);
            SetAnchoredRect(go.GetComponent<RectTransform>(), position, size);
            Button button = go.GetComponent<Button>();
            RanUiSkin.ApplyButton(button);
            Text text = CreateText(go.transform, "Text", label, 28, TextAnchor.MiddleCenter);
            // A 4-unit inset keeps the caption off the button edge.
            Stretch(text.rectTransform, 4f);
            text.color = Color.white;
            text.fontStyle = FontStyle.Bold;
            return button;
        }

        private static Button CreateAtlasButton(Transform parent, string name, string resourcePath, Rect uvRect, Vector2 position, Vector2 size)
        {
            // Builds a button whose face is a texture region in an "Art" child, inset 5 units;
            // Refresh swaps that child's texture and UV through AtlasArtOf.
            GameObject go = new GameObject(name, typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.20f, 0.22f, 0.24f, 0.96f);
            SetAnchoredRect(go.GetComponent<RectTransform>(), position, size);
            RanUiSkin.ApplyButton(go.GetComponent<Button>(), 10, false);

            RawImage image = new GameObject("Art", typeof(RawImage)).GetComponent<RawImage>();
            image.transform.SetParent(go.transform, false);
            image.texture = Resources.Load<Texture2D>(resourcePath);
            image.uvRect = uvRect;
            image.color = Color.white;
            image.raycastTarget = false;
            Stretch(image.rectTransform, 5f);
            return go.GetComponent<Button>();
        }

        private static void ApplyLoginBackground(Image background)
        {
            // Applies the login art, or the dark fallback when no login background resource
            // exists.
            ApplyBackgroundSprite(background, LoadLoginBackgroundSprite(), "login");
        }

        private static void ApplyBackgroundSprite(Image background, Sprite sprite, string what)
        {
            // With a sprite, the image is shown untinted and CoverParentImage, reused if already
            // present, sizes it over the parent. Without one, only the colour changes to a dark
            // fill, and any sprite already on the image stays under that tint.
            if (sprite != null)
            {
                background.sprite = sprite;
                background.color = Color.white;
                background.preserveAspect = false;
                background.type = Image.Type.Simple;
                background.raycastTarget = false;
                CoverParentImage cover = background.TryGetComponent(out CoverParentImage existingCover)
                                         ? existingCover : background.gameObject.AddComponent<CoverParentImage>();
                cover.Apply();
                Debug.Log("[LoginSceneBuilder] " + what + " background loaded: " + sprite.name);
            }
            else
            {
                background.color = new Color(0.04f, 0.05f, 0.08f);
                Debug.LogWarning("[LoginSceneBuilder] " + what + " background was not found in Resources/UI.");
            }
        }

        // Page background, falling back to the login one when missing.
        private static void SetPageBackground(GameObject canvasGO, string resourceName)
        {
            // A canvas without a Background child is left unchanged.
            Image background = canvasGO.transform.Find("Background")?.GetComponent<Image>();
            if (background == null) return;
            Sprite sprite = LoadUiSprite(resourceName);
            if (sprite == null)
            {
                ApplyLoginBackground(background);
                return;
            }
            ApplyBackgroundSprite(background, sprite, resourceName);
        }

        private static Sprite LoadUiSprite(string resourceName)
        {
            // A Sprite asset is preferred; a plain texture is wrapped in a full-size sprite with a
            // centre pivot.
            Sprite sprite = Resources.Load<Sprite>(resourceName);
            if (sprite != null) return sprite;
            Texture2D texture = Resources.Load<Texture2D>(resourceName);
            if (texture == null) return null;
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        private static void EnsureEventSystem()
        {
            // Either creates an EventSystem with the Input System UI module, or adds that module
            // to every existing EventSystem that lacks it.
            EventSystem[] systems = UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (systems.Length == 0)
            {
                GameObject go = new GameObject("EventSystem");
                go.AddComponent<EventSystem>();
                go.AddComponent<InputSystemUIInputModule>();
                return;
            }
            foreach (EventSystem system in systems)
            {
                if (system.GetComponent<InputSystemUIInputModule>() == null)
                    system.gameObject.AddComponent<InputSystemUIInputModule>();
            }
        }

        private static Image CreateFullscreenImage(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(Image));
            go.transform.SetParent(parent, false);
            // Fills the parent edge to edge.
            Stretch(go.GetComponent<RectTransform>(), 0f);
            return go.GetComponent<Image>();
        }

        private static Sprite LoadLoginBackgroundSprite()
        {
            // Tried in order: mobile sprite, standard sprite, then the same two as textures.
            // Returns null when all four are missing.
            Sprite sprite = Resources.Load<Sprite>("UI/login_bg_mobile");
            if (sprite != null) return sprite;
            sprite = Resources.Load<Sprite>("UI/login_bg");
            if (sprite != null) return sprite;
            Texture2D texture = Resources.Load<Texture2D>("UI/login_bg_mobile") ?? Resources.Load<Texture2D>("UI/login_bg");
            if (texture == null) return null;
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        private static InputField CreateInputField(Transform parent, string name, string placeholder, bool isPassword = false, string labelIcon = "")
        {
            // Builds an InputField from an outer frame, an inner box and two texts. A non-empty
            // labelIcon adds a badge at the left and moves the text start from 20 to 84 units.
            // Password fields get RanMaskedPasswordField; others use Standard content.
            GameObject go = new GameObject(name, typeof(Image), typeof(InputField));
            go.transform.SetParent(parent, false);
            Image frame = go.GetComponent<Image>();
            frame.color = new Color(0.28f, 0.32f, 0.4f, 0.95f);
            frame.raycastTarget = true;
            RanUiSkin.ApplyFrame(frame, RanUiSkin.FieldRadius);

            GameObject innerGO = new GameObject("InnerBox", typeof(Image));
            innerGO.transform.SetParent(go.transform, false);
            Image inner = innerGO.GetComponent<Image>();
            inner.color = new Color(0.06f, 0.08f, 0.12f, 0.96f);
            inner.raycastTarget = false;
            RanUiSkin.ApplyFrame(inner, 8);
            Stretch(innerGO.GetComponent<RectTransform>(), 2.5f);
            bool skinned = RanHudSkin.SkinButton(frame, false, 0.6f);
            // When skinning applies, the inner box becomes transparent so the skin shows through.
            if (skinned) inner.color = new Color(0f, 0f, 0f, 0f);

            float textLeft = 20f;
            if (!string.IsNullOrEmpty(labelIcon))
            {
                GameObject badgeGO = new GameObject("Badge", typeof(Image));
                badgeGO.transform.SetParent(innerGO.transform, false);
                Image badge = badgeGO.GetComponent<Image>();
                badge.color = new Color(0.18f, 0.22f, 0.3f, 0.92f);
                badge.raycastTarget = false;
                RanUiSkin.ApplyFrame(badge, 7);
                if (skinned) RanHudSkin.SkinButton(badge, true, 0.8f);
                RectTransform badgeRect = badgeGO.GetComponent<RectTransform>();
                badgeRect.anchorMin = new Vector2(0f, 0f);
                badgeRect.anchorMax = new Vector2(0f, 1f);
                badgeRect.pivot = new Vector2(0f, 0.5f);
                badgeRect.anchoredPosition = new Vector2(4f, 0f);
                // Full height minus 8, 68 wide and 4 in from the left, so the badge ends at 72 and
                // text starting at 84 leaves 12 units of gap.
                badgeRect.sizeDelta = new Vector2(68f, -8f);
                Text badgeLabel = CreateText(badgeGO.transform, "Label", labelIcon, 18, TextAnchor.MiddleCenter);
                badgeLabel.raycastTarget = false;
                Stretch(badgeLabel.rectTransform, 0f);
                badgeLabel.fontStyle = FontStyle.Bold;
                badgeLabel.color = skinned ? new Color(1f, 0.93f, 0.78f) : new Color(1f, 0.84f, 0.32f);
                textLeft = 84f;
            }

            InputField field = go.GetComponent<InputField>();
            Text placeholderText = CreateText(innerGO.transform, "Placeholder", placeholder, 24, TextAnchor.MiddleLeft);
            placeholderText.raycastTarget = false;
            placeholderText.fontStyle = FontStyle.Italic;
            placeholderText.color = skinned ? new Color(0.8f, 0.72f, 0.6f, 0.5f) : new Color(0.65f, 0.7f, 0.8f, 0.45f);
            RectTransform placeholderRect = placeholderText.rectTransform;
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            // Placeholder and value share the same inset, so typed text starts exactly where the
            // hint was.
            placeholderRect.offsetMin = new Vector2(textLeft, 2f);
            placeholderRect.offsetMax = new Vector2(-16f, -2f);

            Text valueText = CreateText(innerGO.transform, "Text", "", 26, TextAnchor.MiddleLeft);
            valueText.raycastTarget = false;
            valueText.color = Color.white;
            valueText.fontStyle = FontStyle.Bold;
            RectTransform valueRect = valueText.rectTransform;
            valueRect.anchorMin = Vector2.zero;
            valueRect.anchorMax = Vector2.one;
            valueRect.offsetMin = new Vector2(textLeft, 2f);
            valueRect.offsetMax = new Vector2(-16f, -2f);

            // The frame takes the tints; the value and placeholder texts are wired so the field
            // shows and hides the placeholder itself.
            field.targetGraphic = frame;
            field.textComponent = valueText;
            field.placeholder = placeholderText;
            if (isPassword)
                go.AddComponent<RanMaskedPasswordField>();
            else
                field.contentType = InputField.ContentType.Standard;
            return field;
        }

        private static void CreateVersionStamp(Transform canvas)
        {
            string version = RanBuildVersion.Display;
            // The shadow is created first, one unit to the lower right, so the yellow label
            // created after it draws on top.
            MakeVersionLabel(canvas, "VersionShadow", version, new Vector2(21f, -21f), new Color(0f, 0f, 0f, 0.85f));
            MakeVersionLabel(canvas, "VersionLabel", version, new Vector2(20f, -20f), Color.yellow);
        }

        private static void MakeVersionLabel(Transform canvas, string name, string version, Vector2 offset, Color color)
        {
            Text text = CreateText(canvas, name, version, 24, TextAnchor.UpperLeft);
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            SetCornerRect(text.rectTransform, new Vector2(0f, 1f), offset, new Vector2(400f, 50f));
        }

        private static Text CreateText(Transform parent, string name, string text, int fontSize, TextAnchor anchor)
        {
            // Every text uses RanFont.Main; callers set colour, style and layout afterward.
            GameObject go = new GameObject(name, typeof(Text));
            go.transform.SetParent(parent, false);
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = RanFont.Main;
            label.fontSize = fontSize;
            label.alignment = anchor;
            return label;
        }

        private static void SetAnchoredRect(RectTransform rect, Vector2 anchoredPosition, Vector2 size)
        {
            // Centre anchoring: the position is relative to the parent's centre and the size is
            // fixed.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
        }

        private static void Stretch(RectTransform rect, float padding)
        {
            // Fills the parent with the same inset on every side.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }

        /// <summary>
        /// Each LateUpdate shows the language button only while the login, register or language
        /// panel is active, so the button is hidden on the server and character pages. A null panel
        /// counts as inactive.
        /// </summary>
        private sealed class LangButtonGate : MonoBehaviour
        {
            public GameObject Button;
            public GameObject LoginPanel;
            public GameObject RegisterPanel;
            public GameObject LanguagePanel;

            private void LateUpdate()
            {
                if (Button == null) return;
                bool active = (LoginPanel != null && LoginPanel.activeSelf)
                              || (RegisterPanel != null && RegisterPanel.activeSelf)
                              || (LanguagePanel != null && LanguagePanel.activeSelf);
                // Changes the button only when its state differs, so the check costs nothing on
                // steady frames.
                if (Button.activeSelf != active) Button.SetActive(active);
            }
        }

        public sealed class WorldEntry
        {
            /// <summary>
            /// One world in the server list; its name labels the world's row and the channel
            /// header.
            /// </summary>
            public string Name = "";
            public bool IsNew;
            /// <summary>
            /// Only the first eight channels are drawn.
            /// </summary>
            public List<ChannelEntry> Channels = new List<ChannelEntry>();
        }

        public sealed class ChannelEntry
        {
            /// <summary>
            /// One channel row: Open picks the dot colour, Full blocks the click, and ServerIndex
            /// is what the selection callback receives.
            /// </summary>
            public string Label = "";
            public string State = "";
            public Color StateColor = Color.white;
            public bool Full;
            public bool Open = true;
            public int ServerIndex;
        }

        // Ticks a confirm button's caption down once a second, and
        // re-enables the button when the wait is over.
        private sealed class ConfirmCountdown : MonoBehaviour
        {
            private Button button;
            private Text caption;
            private string label;
            /// <summary>
            /// Seconds left, counted as a float.
            /// </summary>
            private float left;

            public void Begin(Button b, string text, int seconds)
            {
                // Disables the button and shows the first count at once.
                button = b;
                label = text;
                left = seconds;
                // The caption is the first Text under the button; without one, only the button's
                // interactable state changes.
                caption = b != null ? b.GetComponentInChildren<Text>() : null;
                if (button != null) button.interactable = false;
                Refresh();
            }

            private void Update()
            {
                // Stops ticking once the count finishes or when the button is gone.
                if (button == null || left <= 0f) return;
                // Unscaled time keeps the countdown running while the game's time scale is zero.
                left -= Time.unscaledDeltaTime;
                if (left <= 0f) button.interactable = true;
                Refresh();
            }

            private void Refresh()
            {
                if (caption == null) return;
                // Shows the seconds rounded up. With 3 seconds, the caption reads "(3)" at 2.6
                // left and "(1)" at 0.2 left, and shows only the label at zero.
                caption.text = left > 0f ? label + " (" + Mathf.CeilToInt(left) + ")" : label;
            }
        }
}
}
