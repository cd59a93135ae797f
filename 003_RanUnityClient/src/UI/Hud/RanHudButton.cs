using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using RanUnityClient.Assets;

namespace RanUnityClient.UI.Hud
{
    /// <summary>PC HUD button: hover + press feedback, icon pop, disabled notice, optional label.
    /// <para><b>Tap slop:</b> on a scroll-owned button the core fires on RELEASE and is cancelled
    /// when the pointer was dragging or moved further than <see cref="EventSystem.pixelDragThreshold"/>
    /// between press and release.</para>
    /// </summary>
    public sealed class RanHudButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IPointerClickHandler, IPointerEnterHandler
    {
        private bool longMode;          // pressing with long-press support → fire on HOLD, not release
        private float longDownAt;
        /// <summary>Raised on a right-click while the button is interactable.</summary>
        public event Action RightPressed;

        private Image cooldownSweep;    // dark circular wipe over the face
        private Text cooldownText;      // remaining time, centred on the icon
        private float cooldownTotal;
        private float cooldownLeft;
        private float cooldownEndAt;    // Time.realtimeSinceStartup when the cooldown expires
        private string lastCooldownLabel;
        private RectTransform iconClip; // circular mask parent built when an icon is filled
        private Sprite placeholder;     // original icon sprite, restored by RestorePlaceholder
        private bool iconFilled;        // the icon currently sits inside the circular mask
        // The icon's authored offsets, captured in Init and restored when the icon is un-filled.
        private Vector2 iconOffsetMin;
        private Vector2 iconOffsetMax;

        /// <summary>Inset of the circular icon mask on each side, as a fraction of the face width.</summary>
        private const float FaceInset = 0.086f;

        /// <summary>Size of a filled icon as a multiple of its mask; the excess is clipped away.</summary>
        private const float IconOverscan = 1.2f;

        /// <summary>Binds the face, icon and label graphics of this button.</summary>
        internal void Init(Image face, Image icon = null, Text label = null)
        {
            Face = face; Icon = icon; Label = label;
            // The colour the layout wrote: the pressed and disabled tints derive from it.
            if (face != null) faceColor = face.color;
            // Label-only buttons get the shared bronze face.
            if (icon == null && label != null) RanBronzeFace.Attach(face);
            // Remember the authored rect so FillIcon(false) can restore it.
            if (icon != null)
            {
                placeholder = icon.sprite;
                if (icon.transform is RectTransform iconRt)
                {
                    iconOffsetMin = iconRt.offsetMin;
                    iconOffsetMax = iconRt.offsetMax;
                }
            }
        }

        /// <summary>Un-fills the icon and puts the authored placeholder sprite back.</summary>
        public void RestorePlaceholder()
        {
            FillIcon(false);
            if (Icon != null && placeholder != null) Icon.sprite = placeholder;
        }

        /// <summary>With <paramref name="fill"/> true, moves the icon into a circular mask and sizes it
        /// to cover the face; with false, puts it back under the button with its authored rect.</summary>
        public void FillIcon(bool fill)
        {
            // Asking for the state the icon is already in does nothing, so the rect and parent are
            // not rebuilt.
            if (Icon == null || fill == iconFilled) return;
            var ri = Icon.transform as RectTransform;
            if (ri == null) return;
            // The button must sit on a RectTransform, or this cast throws.
            float faceW = ((RectTransform)transform).rect.width;
            if (fill)
            {
                if (iconClip == null)
                {
                    var clipGo = new GameObject("IconClip",
                        typeof(RectTransform), typeof(Image), typeof(Mask));
                    clipGo.transform.SetParent(transform, false);
                    iconClip = clipGo.GetComponent<RectTransform>();
                    iconClip.anchorMin = Vector2.zero; iconClip.anchorMax = Vector2.one;
                    // The inset is taken from the face width only when the clip is first built. A
                    // later resize of the face does not move the mask.
                    float inset = faceW * FaceInset;
                    iconClip.offsetMin = new Vector2(inset, inset);
                    iconClip.offsetMax = new Vector2(-inset, -inset);
                    // Siblings draw in order, so the clip goes first and sits beneath the label
                    // and the cooldown wipe and readout added later.
                    iconClip.SetAsFirstSibling();
                    var mimg = clipGo.GetComponent<Image>();
                    mimg.sprite = RanHudSkin.CircleMask;
                    // The mask must not take pointer events away from the button, and its circle
                    // graphic only clips and is never drawn.
                    mimg.raycastTarget = false;
                    clipGo.GetComponent<Mask>().showMaskGraphic = false;
                }
                ri.SetParent(iconClip, false);
                ri.anchorMin = Vector2.zero; ri.anchorMax = Vector2.one;
                // Grow the icon past the mask on every side so it spans IconOverscan × the mask.
                float half = faceW * 0.828f * (IconOverscan - 1f) * 0.5f;
                ri.offsetMin = new Vector2(-half, -half);
                ri.offsetMax = new Vector2(half, half);
                Icon.preserveAspect = false;
            }
            else
            {
                ri.SetParent(transform, false);
                // Index 0 puts the icon back at the bottom of the draw order, under the label.
                ri.SetSiblingIndex(0);
                ri.anchorMin = Vector2.zero; ri.anchorMax = Vector2.one;
                // Restore the authored offsets captured in Init.
                ri.offsetMin = iconOffsetMin;
                ri.offsetMax = iconOffsetMax;
                Icon.preserveAspect = true;
            }
            iconFilled = fill;
        }

        /// <summary>Circular wipe + remaining-time readout counting down the given seconds.</summary>
        public void StartCooldown(float seconds)
        {
            // Zero or negative seconds change nothing, and any running cooldown carries on.
            if (seconds <= 0f) return;
            if (cooldownSweep == null)
            {
                var go = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(transform, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                cooldownSweep = go.GetComponent<Image>();
                cooldownSweep.sprite = RanHudSkin.CircleMask;
                cooldownSweep.color = new Color(0f, 0f, 0.0f, 0.62f);
                cooldownSweep.type = Image.Type.Filled;
                cooldownSweep.fillMethod = Image.FillMethod.Radial360;
                cooldownSweep.fillOrigin = (int)Image.Origin360.Top;
                cooldownSweep.fillClockwise = false; // counter-clockwise drain from 12 o'clock
                cooldownSweep.raycastTarget = false;
            }
            if (cooldownText == null)
            {
                var go = new GameObject("CooldownLeft", typeof(RectTransform), typeof(Text));
                go.transform.SetParent(transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                cooldownText = go.GetComponent<Text>();
                cooldownText.font = RanDraggableWindow.UiFont;
                cooldownText.fontSize = 20;
                cooldownText.fontStyle = FontStyle.Bold;
                cooldownText.alignment = TextAnchor.MiddleCenter;
                cooldownText.color = Color.white;
                cooldownText.raycastTarget = false;
                cooldownText.horizontalOverflow = HorizontalWrapMode.Overflow;
                cooldownText.verticalOverflow = VerticalWrapMode.Overflow;
            }
            cooldownTotal = seconds;
            cooldownLeft = seconds;
            // Update works out the remaining time from this wall-clock end, not by subtracting
            // frame deltas.
            cooldownEndAt = Time.realtimeSinceStartup + seconds;
            cooldownSweep.enabled = true;
            cooldownSweep.fillAmount = 1f;
            // This matches the full fill set above, so the wipe is not rewritten until it drops
            // 1.5%. The null label forces the readout to be written on the next Update.
            lastSweep = 1f;
            cooldownText.enabled = true;
            lastCooldownLabel = null;
        }

        /// <summary>Shows a cooldown with the given remaining and total time (a reopened window
        /// must not restart a clock that is already running); hides it when nothing remains.</summary>
        public void ShowCooldown(float remaining, float total)
        {
            // Clearing cooldownLeft ends OnCooldown at once, and both overlays are hidden without
            // waiting for Update.
            if (remaining <= 0f) { cooldownLeft = 0f; cooldownTotal = 0f; lastSweep = -1f; lastCooldownLabel = null; if (cooldownSweep != null) cooldownSweep.enabled = false; if (cooldownText != null) cooldownText.enabled = false; return; }
            // A missing total falls back to the remaining time, which gives a full wipe.
            // StartCooldown also resets the end time, and the next lines override it.
            StartCooldown(total > 0f ? total : remaining);
            // Remaining time is capped at the total. Example: remaining 4 and total 10 give fill
            // 0.4 on the next Update; remaining 12 and total 10 give 10.
            cooldownLeft = Mathf.Min(remaining, cooldownTotal);
            cooldownEndAt = Time.realtimeSinceStartup + cooldownLeft;
        }

        /// <summary>Whole seconds rounded up from one second on, tenths below it.</summary>
        private static string CooldownLabel(float left)
        {
            // Examples: 2.3 shows "3", 1.0 shows "1", and 0.42 shows "0.4".
            return left >= 1f ? Mathf.CeilToInt(left).ToString() : left.ToString("0.0");
        }

        void Update()
        {
            // Long-press: fire once while the pointer is still down and has been held for
            // LongPressSeconds (press-and-release fires nothing).
            if (longMode && pressing && Time.unscaledTime - longDownAt >= LongPressSeconds)
            {
                // The flags are cleared before the event fires, so the hold fires once and a later
                // up or exit finds no pending press.
                pressing = false;
                longMode = false;
                transform.localScale = Vector3.one;
                if (Face != null) Face.color = interactable ? faceColor : faceColor * 0.55f;
                // The cooldown and interactable state are checked when the hold completes, not
                // when it starts.
                if (PressAllowed)
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    LongPressed?.Invoke();
                }
            }
            // cooldownLeft is zero whenever no cooldown runs, so idle buttons stop here.
            if (cooldownLeft <= 0f) return;
            // Wall-clock source of truth: unaffected by frame hiccups and Time.timeScale.
            cooldownLeft = cooldownEndAt - Time.realtimeSinceStartup;
            if (cooldownLeft <= 0f)
            {
                cooldownLeft = 0f;
                if (cooldownSweep != null) cooldownSweep.enabled = false;
                if (cooldownText != null) { cooldownText.enabled = false; lastCooldownLabel = null; }
                return;
            }
            // The readout is rewritten only when its displayed string changes.
            if (cooldownText != null)
            {
                string label = CooldownLabel(cooldownLeft);
                if (label != lastCooldownLabel)
                {
                    lastCooldownLabel = label;
                    cooldownText.text = label;
                }
            }
            if (cooldownSweep != null)
            {
                // Example: 4 s left of 10 gives fill 0.4. A 10 s cooldown therefore redraws about
                // every 0.15 s.
                float f = cooldownTotal > 0f ? cooldownLeft / cooldownTotal : 0f;
                // Refresh the wipe only when it moved by at least 1.5% of the drain.
                if (lastSweep < 0f || Mathf.Abs(f - lastSweep) >= 0.015f)
                {
                    lastSweep = f;
                    cooldownSweep.fillAmount = f;
                }
            }
        }

        /// <summary>The event system's own drag threshold in pixels (10 without an event system).</summary>
        private float TapSlop
        {
            get
            {
                var es = EventSystem.current;
                // Without an event system the slop is a fixed 10 pixels.
                return es != null ? es.pixelDragThreshold : 10f;
            }
        }

        bool FireOnRelease()
        {
            if (!scanned)
            {
                // The ScrollRect lookup runs once, on the first press. Moving the button under or
                // out of a ScrollRect later does not change the result.
                scanned = true;
                // Buttons inside a ScrollRect fire on release so a drag can cancel them.
                fireOnRelease = GetComponentInParent<ScrollRect>() != null;
            }
            return fireOnRelease;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            RanUnityClient.World.RanPointerGesture.LastUITime = Time.time;
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // A disabled button with no reason falls through to PressAllowed, which is false, so
            // it does nothing.
            if (!interactable && !string.IsNullOrEmpty(DisabledReason))
            {
                RanHudMobile.Instance?.ShowNotice(DisabledReason);
                return;
            }
            if (!PressAllowed) return;
            // Color * float scales alpha too, so a face with alpha 0.6 goes to 0.81 while pressed.
            transform.localScale = Vector3.one * 0.93f;
            if (Face != null) Face.color = faceColor * 1.35f;
            // A hold time takes precedence over the ScrollRect release mode.
            if (LongPressSeconds > 0f)
            {
                // HOLD mode: no sound/core call on press; Update() fires once the hold
                // completes, and a release before that fires Pressed as a tap.
                pressedAt = eventData.position;
                pressing = true;
                longMode = true;
                // Unscaled time, so a paused or slowed Time.timeScale does not stretch the hold.
                longDownAt = Time.unscaledTime;
            }
            else if (FireOnRelease())
            {
                pressedAt = eventData.position;
                pressing = true;
            }
            else
            {
                RanAudioManager.Instance.PlayButtonClick();
                Pressed?.Invoke();
            }
        }

        /// <summary>Right click on an interactable button raises <see cref="RightPressed"/>.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // Only interactable is checked, so a right-click still fires during a cooldown.
            if (eventData.button == PointerEventData.InputButton.Right && interactable)
            {
                RightPressed?.Invoke();
            }
        }

        /// <summary>Raised when a mouse pointer enters / leaves the button.</summary>
        public event Action HoverEntered;
        public event Action HoverExited;

        /// <summary>True for the mouse pointer id, or an Input System pointer of type mouse/pen.</summary>
        public static bool IsMousePointer(PointerEventData eventData)
        {
            if (eventData == null) return false;
            // kMouseLeftId is the mouse's left-button id in the built-in pointer ids.
            if (eventData.pointerId == PointerEventData.kMouseLeftId) return true;
            return eventData is ExtendedPointerEventData ext && ext.pointerType == UIPointerType.MouseOrPen;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (IsMousePointer(eventData)) HoverEntered?.Invoke();
        }

        /// <summary>Slot index; -1 when unassigned.</summary>
        public int Slot { get; set; } = -1;

        /// <summary>Fires when a press is accepted: on press down, or on release for buttons inside
        /// a ScrollRect (where a drag cancels it).</summary>
        public event Action Pressed;
        /// <summary>Fires on release, or when a press is cancelled by leaving the button, while interactable.</summary>
        public event Action Released;

        /// <summary>NONZERO turns the button into a hold button: the press does nothing but
        /// tint and shrink the face, and <see cref="LongPressed"/> fires once after this many
        /// seconds of continuous hold. Releasing first fires <see cref="Pressed"/> as a tap;
        /// dragging off first fires nothing.</summary>
        public float LongPressSeconds { get; set; }

        /// <summary>Fires once when the hold completes, only on a button with
        /// <see cref="LongPressSeconds"/> set.</summary>
        public event Action LongPressed;

        /// <summary>Registry key ("hp", "content"…).</summary>
        public string Id { get; set; }
        public Image Face { get; set; }
        public Image Icon { get; set; }
        public Text Label { get; set; }

        /// <summary>Idle face colour; the pressed and disabled tints derive from it.</summary>
        Color faceColor = Color.white;
        bool interactable = true;
        public bool Interactable
        {
            get => interactable;
            set
            {
                interactable = value;
                if (Face != null) Face.color = value ? faceColor : faceColor * 0.55f;
                if (Icon != null) Icon.color = value ? Color.white : new Color(0.42f, 0.42f, 0.42f);
            }
        }

        /// <summary>Shown as a notice when pressed while disabled.</summary>
        public string DisabledReason { get; set; }

        /// <summary>True while a cooldown is counting down on this button.</summary>
        public bool OnCooldown => cooldownLeft > 0f;

        /// <summary>Forward the press even while cooling down.</summary>
        public bool NotifyPressWhileCooling { get; set; }

        /// <summary>
        /// NotifyPressWhileCooling only lifts the cooldown block. A disabled button still never
        /// fires.
        /// </summary>
        bool PressAllowed => interactable && (!OnCooldown || NotifyPressWhileCooling);

        /// <summary>Re-colour the idle face for game state; disabled stays dimmed.</summary>
        public void SetFaceColor(Color colour)
        {
            faceColor = colour;
            // While disabled, the new colour is stored and shown at 55%, which includes 55% of its
            // alpha.
            if (Face != null) Face.color = interactable ? colour : colour * 0.55f;
        }

        float lastSweep = -1f;

        // ----- pointer/touch feedback -------------------------------------
        bool fireOnRelease;          // cached ownership check (see FireOnRelease)
        bool scanned;
        Vector2 pressedAt;
        bool pressing;

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            RanUnityClient.World.RanPointerGesture.LastUITime = Time.time;
            transform.localScale = Vector3.one;
            if (Face != null) Face.color = interactable ? faceColor : faceColor * 0.55f;
            if (pressing)
            {
                pressing = false;
                longMode = false;
                // A drag, or a move past the tap slop, cancels the press.
                bool cancelled = eventData.dragging
                    || (eventData.position - pressedAt).magnitude > TapSlop;
                // The press fires only if it is still allowed at release. A cooldown started
                // during the press blocks it.
                if (PressAllowed && !cancelled)
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    Pressed?.Invoke();
                }
            }
            if (interactable) Released?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Only a mouse pointer drives hover.
            if (IsMousePointer(eventData)) HoverExited?.Invoke();
            // Exit matters only while a press is still waiting for a release or a hold.
            if (!pressing) return;
            pressing = false;
            longMode = false;
            transform.localScale = Vector3.one;
            if (Face != null) Face.color = interactable ? faceColor : faceColor * 0.55f;
            // The press was cancelled by leaving the button.
            if (interactable) Released?.Invoke();
        }
    }
}
