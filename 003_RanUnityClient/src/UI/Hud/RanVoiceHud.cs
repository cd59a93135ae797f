/*
 * Turns the HUD mic button into a control that talks when held and opens a menu when tapped, and
 * sets up the speakers button beside it. Bind adds this component to the mic button and builds the
 * channel letters and a plate that names who is speaking. It then hooks the button events and
 * RanVoiceClient.Changed and attaches the voice client. A mic press records the time and whether
 * talking was possible, Update turns a hold into push-to-talk, and the release either ends that
 * talk or handles a tap. Menus are built fresh on each open and destroyed on close, and Redraw
 * turns the voice client's state into visibility, icons, letters and names.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The mic and speakers buttons of the HUD: hold the mic to talk, tap
    /// either for a menu, and show which people are being heard.
    /// </summary>
    public sealed class RanVoiceHud : MonoBehaviour
    {
        /// <summary>
        /// The palette shared by Redraw and the menus: Grey marks an icon whose state is
        /// unavailable, Ready and Live colour idle and active text, and the three backs fill the
        /// menu panel and its unselected and selected rows.
        /// </summary>
        private static readonly Color Grey    = new Color(0.55f, 0.56f, 0.60f, 1f);
        private static readonly Color Ready   = Color.white;
        private static readonly Color Live    = new Color(0.45f, 1f, 0.50f, 1f);
        private static readonly Color MenuBack= new Color(0.08f, 0.085f, 0.10f, 0.96f);
        private static readonly Color RowBack = new Color(0.18f, 0.19f, 0.21f, 1f);
        private static readonly Color RowOn   = new Color(0.20f, 0.42f, 0.24f, 1f);

        /// <summary>
        /// Both are set by Bind before Build runs. The mic is required, but the speaker may be
        /// null, and each use of it is guarded, either directly or by OpenMenu's null check.
        /// </summary>
        private RanHudButton mic;
        private RanHudButton speaker;

        // A channel letter ("P" or "G") drawn over each button in place of
        // its icon.
        private Text micLetter;
        private Text spkLetter;

        /// <summary>
        /// The speaking-names label and its dark plate. The plate's active state changes only when
        /// the joined names differ from the last ones drawn.
        /// </summary>
        private Text   speakers;
        private Image  speakersBack;
        /// <summary>
        /// The open menu and its tap catcher. Both are null while no menu is open, and CloseMenu
        /// clears them together.
        /// </summary>
        private RectTransform menu;
        private RectTransform blocker;

        // Mic: a tap opens the talk menu, a hold sends.
        private float downAt = -1f;
        /// <summary>
        /// downAt is -1 while no press is in progress. downWasUsable is sampled at press time, so a
        /// change in voice state during a hold does not switch between talking and the menu.
        /// pttFromTouch marks that this press already started push-to-talk. keyHeld tracks the B
        /// key on its own, so each source sends its own PttUp.
        /// </summary>
        private bool downWasUsable;
        private bool pttFromTouch;
        private bool keyHeld;

        // Holding the mic this long starts push-to-talk.
        private const float HoldForPtt = 0.30f;

        /// <summary>Attaches to the mic button and sets up the speakers
        /// button.</summary>
        public static void Bind(RanHudButton micButton, RanHudButton speakerButton)
        {
            // Without a mic button there is nothing to host the component, so nothing is built and
            // the voice client is not attached.
            if (micButton == null) return;
            var hud = micButton.gameObject.AddComponent<RanVoiceHud>();
            hud.mic = micButton;
            hud.speaker = speakerButton;
            // The fields must be set first, because Build sizes everything from this transform and
            // subscribes to both buttons.
            hud.Build();

            RanVoiceClient.Attach();
        }

        /// <summary>
        /// The mic button's width in canvas units; every HUD and menu size is a multiple of it. For
        /// example, with D = 100 a menu row is 105 tall and 440 wide.
        /// </summary>
        private float D { get { return ((RectTransform)transform).sizeDelta.x; } }

        private void Build()
        {
            var me = (RectTransform)transform;
            float d = D;

            // ---- two letters, drawn over the buttons ------------------
            //
            // Children of the buttons, so they move with them.
            micLetter = Letter(me);
            if (speaker != null)
                spkLetter = Letter((RectTransform)speaker.transform);

            // ---- who is speaking --------------------------------------
            //
            // The names sit on a dark plate so they stay readable over the
            // scene.
            var plate = new GameObject("SpeakersBack",
                typeof(RectTransform), typeof(Image));
            // The plate hangs from the speakers button when there is one, else from the mic. It is
            // anchored at the parent's bottom-left corner with a top-left pivot, so it sits just
            // below the button: with d = 100 it starts 8 units down and measures 420 by 46.
            plate.transform.SetParent((speaker != null ? (RectTransform)speaker.transform : me), false);
            var pp = (RectTransform)plate.transform;
            pp.anchorMin = pp.anchorMax = new Vector2(0f, 0f);
            pp.pivot = new Vector2(0f, 1f);
            pp.anchoredPosition = new Vector2(0f, -d * 0.08f);
            pp.sizeDelta = new Vector2(d * 4.2f, d * 0.46f);
            speakersBack = plate.GetComponent<Image>();
            speakersBack.color = new Color(0f, 0f, 0f, 0.55f);
            speakersBack.raycastTarget = false;

            // With d = 100 the font is 26, and Stretch insets the text 10 units on each side of
            // the plate.
            speakers = MakeText(pp, "Speakers", Mathf.RoundToInt(d * 0.26f), TextAnchor.MiddleLeft, Live);
            Stretch(speakers.rectTransform, d * 0.10f);

            // The plate stays hidden until Redraw finds at least one speaking name.
            plate.SetActive(false);

            mic.Pressed += OnMicDown;
            mic.Released += OnMicUp;
            if (speaker != null)
                speaker.Pressed += () => ToggleMenu(forMic: false);

            // Removed in OnDestroy, so the static event stops calling a destroyed HUD. The first
            // Redraw sets the initial icons and visibility.
            RanVoiceClient.Changed += Redraw;
            Redraw();
        }

        private Text Letter(RectTransform button)
        {
            // Each letter sizes from its own button, so the speakers letter follows that button's
            // width rather than D.
            float d = button.sizeDelta.x;
            Text t = MakeText(button, "Letter", Mathf.RoundToInt(d * 0.52f),
                TextAnchor.MiddleCenter, Live);
            Stretch(t.rectTransform, 0f);
            // With best fit off, the letter keeps its full size of 52% of the button width and
            // does not shrink.
            t.resizeTextForBestFit = false;
            t.gameObject.SetActive(false);
            return t;
        }

        /// <summary>
        /// Fills the parent at full height, inset horizontally by pad on each side.
        /// </summary>
        private static void Stretch(RectTransform rt, float pad)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(pad, 0f);
            rt.offsetMax = new Vector2(-pad, 0f);
        }

        // Bold text with a black outline, shrinking to fit down to 10.
        private static Text MakeText(RectTransform parent, string name, int font,
            TextAnchor align, Color colour)
        {
            var go = new GameObject(name,
                typeof(RectTransform), typeof(Text), typeof(Outline));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            // A floor of 10 is applied, and resizeTextMaxSize matches fontSize, so best fit can
            // only shrink the text, never grow it.
            t.fontSize = Mathf.Max(10, font);
            t.fontStyle = FontStyle.Bold;
            t.alignment = align;
            t.color = colour;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 10;
            t.resizeTextMaxSize = t.fontSize;
            go.GetComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.85f);
            return t;
        }

        private void OnDestroy()
        {
            // Unhooks the static event, ends any push-to-talk still held, and removes the menu and
            // catcher, which live under the canvas and not under this object.
            RanVoiceClient.Changed -= Redraw;
            RanVoiceClient.PttUp();
            CloseMenu();
        }

        // ------------------------------------------------------------------
        // The mic: a hold talks, a tap opens the menu. Same button does both.
        // ------------------------------------------------------------------

        private void OnMicDown()
        {
            // Unscaled time keeps the hold timing working while the game's time scale is changed
            // or paused.
            downAt = Time.unscaledTime;
            pttFromTouch = false;
            string _;
            downWasUsable = RanVoiceClient.CanTalkNow(out _);
        }

        private void OnMicUp()
        {
            // A release with no recorded press is ignored, so a stray second release does nothing.
            if (downAt < 0f) return;
            downAt = -1f;

            // This press already became push-to-talk, so the release only stops talking and opens
            // no menu.
            if (pttFromTouch) { pttFromTouch = false; RanVoiceClient.PttUp(); return; }

            if (!downWasUsable)
            {
                // Talking is not possible now: retry a held request, or
                // open the voice window.
                CloseMenu();
                // When RetryIfHeld returns true, the voice window is not opened.
                if (RanVoiceClient.RetryIfHeld()) return;
                RanVoiceWindow.Open();
                return;
            }
            // A short tap while talking was possible toggles the mic menu.
            ToggleMenu(forMic: true);
        }

        private void Update()
        {
            // Checked every frame. For a press at 10.00 s, the first frame at or after 10.30 s
            // starts talking, and setting pttFromTouch keeps it from firing again during the same
            // hold.
            if (downAt >= 0f && !pttFromTouch && downWasUsable
                && Time.unscaledTime - downAt >= HoldForPtt)
            {
                pttFromTouch = true;
                // Any menu is closed so it does not stay open while talking.
                CloseMenu();
                RanVoiceClient.PttDown();
            }

            // Holding B talks on the PC layout, unless typing into a text
            // box or the options window is open.
            if (!RanPcSkillBar.UsesPcLayout || Keyboard.current == null) return;

            // Typing into UI or opening the options window makes want false, which ends a B-key
            // talk that is already running.
            bool want = !RanHotkeys.TypingIntoUi() && !RanOptionWindow.IsOpen
                     && Keyboard.current[Key.B].isPressed;

            // Edge-triggered, so PttDown and PttUp go out once per change of state rather than
            // every frame.
            if (want && !keyHeld) { keyHeld = true; RanVoiceClient.PttDown(); }
            else if (!want && keyHeld) { keyHeld = false; RanVoiceClient.PttUp(); }
        }

        // ------------------------------------------------------------------
        // Menus: a small panel beside the button, each row one choice.
        // ------------------------------------------------------------------

        private bool menuIsMic;

        private void ToggleMenu(bool forMic)
        {
            // Tapping the button whose menu is open closes it, while tapping the other button
            // swaps to its menu.
            bool same = menu != null && menuIsMic == forMic;
            CloseMenu();
            if (same) return;
            menuIsMic = forMic;

            // The selected flag on each row mirrors the current state. For the mic, the party or
            // guild row is selected when the mic is open on that channel, the close row when the
            // mic is closed, and the settings row never. For the speakers, the row matching the
            // party and club flags is selected, and the last row is also selected whenever Listen
            // is off.
            if (forMic)
                OpenMenu(mic, new[]
                {
                    (Tr.T("พูดในตี้"), RanVoiceClient.MicOpen && RanVoiceClient.EffectiveTalk == "p", (Action)(() => RanVoiceClient.OpenMicTo("p"))),
                    (Tr.T("พูดในกิล"), RanVoiceClient.MicOpen && RanVoiceClient.EffectiveTalk == "g", (Action)(() => RanVoiceClient.OpenMicTo("g"))),
                    (Tr.T("ปิดไมค์"),  !RanVoiceClient.MicOpen,                                       (Action)RanVoiceClient.CloseMic),
                    (Tr.T("ตั้งค่า"), false,                                                          (Action)RanVoiceWindow.Open),
                });
            else
                OpenMenu(speaker, new[]
                {
                    (Tr.T("ฟังทั้งตี้และกิล"), RanVoiceClient.Listen && RanVoiceClient.ListenParty && RanVoiceClient.ListenClub, (Action)(() => SetListen(true,  true))),
                    (Tr.T("ฟังเฉพาะตี้"),      RanVoiceClient.Listen && RanVoiceClient.ListenParty && !RanVoiceClient.ListenClub, (Action)(() => SetListen(true,  false))),
                    (Tr.T("ฟังเฉพาะกิล"),      RanVoiceClient.Listen && !RanVoiceClient.ListenParty && RanVoiceClient.ListenClub, (Action)(() => SetListen(false, true))),
                    (Tr.T("ปิดเสียงทั้งหมด"),  !RanVoiceClient.Listen || (!RanVoiceClient.ListenParty && !RanVoiceClient.ListenClub), (Action)(() => SetListen(false, false))),
                });
        }

        private static void SetListen(bool party, bool club)
        {
            // Choosing neither channel only turns Listen off and leaves the party and club flags
            // as they were.
            if (!party && !club) { RanVoiceClient.Listen = false; return; }
            RanVoiceClient.ListenParty = party;
            RanVoiceClient.ListenClub = club;
            RanVoiceClient.Listen = true;
        }

        /// <summary>Rows of (label, selected, action), opened beside the
        /// button.</summary>
        private void OpenMenu(RanHudButton under, (string Label, bool On, Action Pick)[] rows)
        {
            if (under == null) return;
            // The menu and catcher are siblings of the button, not children, so the CanvasGroup
            // that SetShown puts on the button does not act on them.
            var canvas = (RectTransform)under.transform.parent;
            float d = D;
            // With d = 100 this gives a row height of 105, a row width of 440 and a gap of 8.
            float row = d * 1.05f, width = d * 4.4f, gap = d * 0.08f;

            // A near-transparent catcher behind the menu: a tap outside it
            // closes the menu.
            blocker = new GameObject("VoiceMenuBlocker",
                typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            blocker.SetParent(canvas, false);
            blocker.anchorMin = Vector2.zero;
            blocker.anchorMax = Vector2.one;
            // Oversized, so it covers the screen beyond the parent's rect.
            blocker.offsetMin = new Vector2(-4000f, -4000f);
            blocker.offsetMax = new Vector2(4000f, 4000f);
            blocker.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);
            var taps = blocker.gameObject.AddComponent<EventTrigger>();
            var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            // Any pointer-down on the catcher, outside the menu, closes the menu.
            down.callback.AddListener(_ => CloseMenu());
            taps.triggers.Add(down);

            menu = new GameObject("VoiceMenu", typeof(RectTransform), typeof(Image))
                .GetComponent<RectTransform>();
            menu.SetParent(canvas, false);
            var ub = (RectTransform)under.transform;

            // The menu shares the button's anchor and has a top-left pivot, so it opens at the
            // button's top edge, to its right. For a button at (200, 150) with size 100 and d =
            // 100, the corner is at (266, 200), and four rows make it 456 by 460.
            menu.anchorMin = menu.anchorMax = ub.anchorMin;
            menu.pivot = new Vector2(0, 1);
            menu.anchoredPosition = ub.anchoredPosition + new Vector2(ub.sizeDelta.x * 0.5f + gap * 2f, ub.sizeDelta.y * 0.5f);
            menu.sizeDelta = new Vector2(width + gap * 2f, rows.Length * (row + gap) + gap);
            menu.GetComponent<Image>().color = MenuBack;
            menu.SetAsLastSibling();

            // Sorted above the rest of the HUD.
            OnTop(blocker.gameObject, 30000);
            // Each gets its own override-sorted canvas, with the menu one order above the catcher.
            // The GraphicRaycaster lets these nested canvases receive clicks.
            OnTop(menu.gameObject, 30001);

            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                var btn = new GameObject("Row" + i, typeof(RectTransform), typeof(Image), typeof(Button))
                    .GetComponent<RectTransform>();
                btn.SetParent(menu, false);
                btn.anchorMax = btn.anchorMin = new Vector2(0, 1);
                btn.pivot = new Vector2(0, 1);
                // Rows stack downward from the top. With d = 100, row 0 starts at -8 and row 1 at
                // -121.
                btn.anchoredPosition = new Vector2(gap, -gap - i * (row + gap));
                btn.sizeDelta = new Vector2(width, row);
                btn.GetComponent<Image>().color = r.On ? RowOn : RowBack;

                Text label = MakeText(btn, "Text", Mathf.RoundToInt(d * 0.44f), TextAnchor.MiddleLeft, r.On ? Live : Ready);
                label.text = r.Label;
                Stretch(label.rectTransform, d * 0.18f);

                Action act = r.Pick;
                btn.GetComponent<Button>().onClick.AddListener(() =>
                {
                    RanUnityClient.Assets.RanAudioManager.Instance.PlayButtonClick();
                    // The menu is closed before the chosen action runs.
                    CloseMenu();
                    act?.Invoke();
                });
            }
        }

        private static void OnTop(GameObject go, int order)
        {
            var canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = order;
            go.AddComponent<GraphicRaycaster>();
        }

        private void CloseMenu()
        {
            // Destroy is deferred to the end of the frame, so the fields are nulled at once and a
            // ToggleMenu in the same frame sees no menu.
            if (menu != null) Destroy(menu.gameObject);
            if (blocker != null) Destroy(blocker.gameObject);
            menu = null;
            blocker = null;
        }

        // ------------------------------------------------------------------
        // Redraw
        // ------------------------------------------------------------------

        /// <summary>Hides by alpha and stops it taking clicks, keeping the
        /// object active.</summary>
        private static void SetShown(GameObject go, bool show)
        {
            // The CanvasGroup is added on first use and reused after that.
            if (go == null) return;
            var g = go.GetComponent<CanvasGroup>();
            if (g == null) g = go.AddComponent<CanvasGroup>();
            g.alpha = show ? 1f : 0f;
            g.interactable = show;
            g.blocksRaycasts = show;
        }

        private void Redraw()
        {
            if (mic == null) return;

            // Enabled: shown once the server reports voice usable. Disabled:
            // shown unless the server reports it unusable.
            bool gated = RanVoiceClient.Enabled
                ? RanVoiceClient.ServerKnown && RanVoiceClient.Usable
                : !RanVoiceClient.ServerKnown || RanVoiceClient.Usable;
            // Voice enabled: the buttons show only once the server is known and usable. Voice
            // disabled: they hide only when the server is known and reports it unusable.
            SetShown(mic.gameObject, gated);
            if (speaker != null) SetShown(speaker.gameObject, gated);
            if (!gated) CloseMenu();

            bool canTalk = RanVoiceClient.CanTalkNow(out _);
            bool talking = RanVoiceClient.Talking;
            string effective = RanVoiceClient.EffectiveTalk;

            // While talking, the channel letter replaces the icon.
            bool showLetter = canTalk && talking && effective.Length > 0;
            if (micLetter != null)
            {
                micLetter.gameObject.SetActive(showLetter);
                micLetter.text = effective == "p" ? "P" : "G";
                micLetter.color = Live;
            }
            if (mic.Icon != null)
            {
                mic.Icon.enabled = !showLetter;
                mic.Icon.sprite = canTalk ? RanVoiceIcons.Mic : RanVoiceIcons.MicOff;
                mic.Icon.color = canTalk ? Ready : Grey;
            }

            if (speaker != null && speaker.Icon != null)
            {
                // Each channel counts only while Listen is on. With Listen on, party on and club
                // off, the icon hides and P shows; with both on, the plain speaker icon shows;
                // with neither, SpeakerOff shows in grey.
                bool party = RanVoiceClient.Listen && RanVoiceClient.ListenParty;
                bool club  = RanVoiceClient.Listen && RanVoiceClient.ListenClub;
                bool mixed = party != club;

                // Only hearing just one of party and club gets a letter.
                if (spkLetter != null)
                {
                    spkLetter.gameObject.SetActive(mixed);
                    spkLetter.text = party ? "P" : "G";
                    spkLetter.color = Ready;
                }
                speaker.Icon.enabled = !mixed;

                speaker.Icon.sprite = (party || club) ? RanVoiceIcons.Speaker : RanVoiceIcons.SpeakerOff;
                speaker.Icon.color = (party || club) ? Ready : Grey;
            }

            // Names of up to two people speaking and not muted.
            string names = string.Empty;
            // At most two names are joined. If A, B and C are speaking, the text is "A, B …". With
            // Listen off, names stays empty and the plate hides.
            int shown = 0;
            if (RanVoiceClient.Listen)
                foreach (var p in RanVoiceClient.People)
                {
                    if (!p.Speaking || p.Muted) continue;
                    if (shown == 2) { names += " …"; break; }
                    names += (shown > 0 ? ", " : string.Empty) + p.Name;
                    shown++;
                }

            // lastSpeakers starts null, so the first Redraw always writes the label and sets the
            // plate, even when no names are found.
            if (names != lastSpeakers)
            {
                lastSpeakers = names;
                speakers.text = names.Length > 0 ? Tr.F("กำลังพูด: {0}", names) : string.Empty;
                speakersBack.gameObject.SetActive(names.Length > 0);
            }
        }

        private string lastSpeakers;
    }
}
