using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Exception = System.Exception;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Esc system menu for the in-world HUD. Opening it dims the scene;
    /// the buttons leave for character or server selection, open the
    /// options or shortcut keys, lead to account deletion, quit the game,
    /// or close the menu.
    /// </summary>
    public class RanEscMenu : MonoBehaviour
    {
        const string DeleteAccountUrl = "https://game-portal.example/account/delete";

        /// <summary>
        /// The live menu, or null when none is attached.
        /// </summary>
        public static RanEscMenu Instance { get; private set; }

        /// <summary>
        /// Creates an inactive menu covering the parent. The panel is
        /// built in Awake, when the menu is first shown.
        /// </summary>
        public static RanEscMenu Attach(Transform parent)
        {
            var go = new GameObject("RanEscMenu", typeof(RectTransform), typeof(RanEscMenu));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            // Kept inactive, so Awake, and with it BuildMenu, waits until the first Toggle.
            // Instance is set at once, so callers can reach the menu before it has a panel.
            go.SetActive(false);
            var menu = go.GetComponent<RanEscMenu>();
            Instance = menu;
            return menu;
        }

        void OnDestroy()
        {
            // Only the registered menu clears Instance. A later Attach may already have replaced
            // it.
            if (Instance == this) Instance = null;
        }

        void Awake()
        {
            BuildMenu();
        }


        /// <summary>
        /// Activating the object for the first time runs Awake and builds the panel before the
        /// sibling reorder below.
        /// </summary>
        public void Toggle()
        {
            gameObject.SetActive(!gameObject.activeSelf);
            if (gameObject.activeSelf)
            {
                // Re-assert topmost on every open.
                transform.SetAsLastSibling();
            }
        }

        void BuildMenu()
        {
            // A dimmed full-screen catcher closes the menu on a tap
            // outside the panel.
            gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
            // The container's own Image takes raycasts, so taps on the panel never reach this
            // button. Only the dimmed area around it closes the menu.
            gameObject.AddComponent<Button>().onClick.AddListener(Toggle);

            var container = new GameObject("Container", typeof(RectTransform), typeof(Image));
            var rt = container.GetComponent<RectTransform>();
            rt.SetParent(transform, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            var containerImage = container.GetComponent<Image>();
            containerImage.color = new Color(0.15f, 0.15f, 0.15f, 0.95f);
            container.AddComponent<Button>().transition = Selectable.Transition.None;
            if (!RanHudSkin.SkinFrame(containerImage, 1f))
                RanPartyWindowParts.Outline(rt, new Color(0.55f, 0.57f, 0.62f, 1f));

            float ui = RanUiScale.WindowScale;
            // S reads ui when it is called, not when it is defined. The shrink below therefore
            // applies to every size computed after it, but not to panelH and panelW.
            int S(float v) => Mathf.RoundToInt(v * ui);
            float panelH = 570f * ui;
            float panelW = 420f * ui;
            float safeLogical = 845f;
            // A zero screen height would divide by zero, so a fixed value is used instead.
            float safePhysical = Screen.height > 0
                ? safeLogical * Screen.width / Screen.height
                : 1502f;
            // This factor only shrinks, never grows. With ui = 2, panelH = 1140 and 845 * 0.94 /
            // 1140 ≈ 0.70. On a 16:9 screen safePhysical ≈ 1502, so 1502 * 0.94 / 840 ≈ 1.68. The
            // smaller factor wins, so ui becomes about 1.39.
            ui *= Mathf.Min(1f,
                Mathf.Min(safeLogical * 0.94f / panelH,
                          safePhysical * 0.94f / panelW));
            int pad = S(22), gap = S(11);
            int rowH = S(38);
            // fontSize goes in as CreateButton's height argument, so it is each button's row
            // height. buttonSize is the text size.
            int fontSize = S(50);
            int width = S(420);
            int titleSize = S(30);
            int buttonSize = S(26);

            var vlg = container.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(pad, pad, pad, pad);
            vlg.spacing = gap;
            vlg.childAlignment = TextAnchor.MiddleCenter;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            // The height is the title row plus eight button rows, with eight gaps between the nine
            // children. At ui = 1 that is 44 + 38 + 400 + 88 = 570 high by 420 wide.
            rt.sizeDelta = new Vector2(width,
                pad * 2 + rowH + 8 * fontSize + gap * 8);

            CreateTitle(container.transform, Tr.T("ระบบ"), rowH, titleSize);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("เลือกตัวละคร"), OnSelectCharacter);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("เลือกเซิร์ฟเวอร์"), OnServerList);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("ตัวเลือก"), OnOption);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("ตั้งปุ่มลัด"), OnShortcutKeys);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("ช่วยเหลือ"), null);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("ลบบัญชี"), OnDeleteAccount);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("ออกจากเกม"), OnExitGame);
            CreateButton(fontSize, buttonSize, container.transform, Tr.T("ยกเลิก"), Toggle);
        }


        void CreateTitle(Transform parent, string caption, int height, int fontSize)
        {
            var go = new GameObject("Title",
                typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            go.GetComponent<RectTransform>().SetParent(parent, false);
            var layout = go.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
            var text = go.GetComponent<Text>();
            text.text = caption;
            // Falls back to an OS Arial when the game font is not loaded. The size 14 is
            // overridden just below.
            text.font = RanFont.Main
                ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(1f, 0.92f, 0.68f);
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
        }

        void OnOption() { Toggle(); RanOptionWindow.Show(transform.parent); }

        void OnShortcutKeys() { Toggle(); RanOptionWindow.ShowKeys(transform.parent); }


        void CreateButton(int height, int fontSize, Transform parent, string label,
            UnityEngine.Events.UnityAction action)
        {
            var go = new GameObject(label + "Btn",
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.GetComponent<RectTransform>().SetParent(parent, false);
            var layout = go.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;

            var image = go.GetComponent<Image>();
            image.color = new Color(0.3f, 0.3f, 0.3f, 1f);
            RanHudSkin.SkinButton(image, false, 0.7f);

            var button = go.GetComponent<Button>();
            // A null action leaves a button that does nothing when pressed.
            if (action != null) button.onClick.AddListener(action);

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.SetParent(go.transform, false);
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.sizeDelta = Vector2.zero;
            var text = textGo.GetComponent<Text>();
            text.text = label;
            text.font = RanFont.Main
                ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            text.fontSize = fontSize;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleCenter;
            // Labels are neither wrapped nor clipped, so a long label spills past the button
            // edges.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        // Leave the world for the character select screen without
        // closing the client.
        void OnSelectCharacter()
        {
            Debug.Log("[EscMenu] Select Character clicked.");
            // Session state is dropped before the world is torn down. The network connection stays
            // open on this path.
            ForgetWorldState("selectchar");
            WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(false);
            if (LoginUIController.Instance != null)
                LoginUIController.Instance.ReturnToCharacterSelect();
        }

        public void LeaveWorldKeepingSession()
        {
            OnServerList();
        }


        // Leave the world for the server list: the socket is closed and
        // the login screen relogs to show the servers.
        void OnServerList()
        {
            Debug.Log("[EscMenu] Server List clicked.");
            ForgetWorldState("serverlist");
            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
            {
                // Order matters here. The request is sent while the socket is still open, and the
                // connection watch is told to expect the drop before Disconnect closes it.
                byte[] request = PacketHandler.CreatePacket(174u, null);
                NetworkManager.Instance.SendData(request);
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }
            // State is forgotten and the socket closed before teardown, and the login UI is built
            // before its controller is asked to relog.
            WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(false);
            if (LoginUIController.Instance != null)
                LoginUIController.Instance.ReloginForServerList();
        }

        static void ForgetWorldState(string how)
        {
            // Forget the private-market snapshot with the session.
            RanUnityClient.World.RanMarketClient.ForgetMyStall();
            // Chat history is session scoped.
            RanHudMobile.ResetChatHistory();
            // Record the transition for crash reports.
            RanPage.Mark("leave " + how);
            RanMemoryTelemetry.Event("leave:" + how);
        }


        void OnDeleteAccount()
        {
            RanConfirmDialog.Ask(
                Tr.T("ลบบัญชี"),
                Tr.T("การลบบัญชีเป็นการถาวร ตัวละคร ไอเทม และพอยต์ทั้งหมดจะหายไป และล็อกอินไม่ได้อีก\nกดยืนยันเพื่อไปหน้าลบบัญชี (ต้องใส่รหัสผ่านอีกครั้ง)"),
                () => { Application.OpenURL(DeleteAccountUrl); },
                true, null, null);
        }


        void OnExitGame()
        {
            Debug.Log("[EscMenu] Exit Game clicked.");
            Application.Quit();
        }
    }
}
