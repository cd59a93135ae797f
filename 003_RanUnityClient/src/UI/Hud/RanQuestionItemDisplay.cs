/*
 * Shows the on-screen feedback for question-box items: a short three-layer pop banner when an item
 * fires, a faint banner that stays up while a timed effect runs, and a clickable box icon with a
 * draining gauge and seconds label. Create builds the whole UI tree once, publishes the component
 * as Instance and subscribes to RanQBoxOption changes. Callers then drive it with Play for the
 * pop, and with KeepStart and KeepStop for the timed state. Update animates the pop from
 * playedTime, blinks the lock while the option alarm is on, and counts down the gauge while
 * keepType is non-zero.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The Question-Item status banners and the quest-item gauge.
    ///
    /// This renderer turns an active box type into:
    ///   - a short sequence of pop banners, one per start,
    ///   - a persistent low-alpha banner while the effect lasts, and
    ///   - the small remaining-time gauge beside the box icon.
    /// </summary>
    public sealed class RanQuestionItemDisplay : MonoBehaviour
    {
        /// <summary>
        /// Question item type ids. BannerControl, IconControl and EffectFor map these ids to art,
        /// and 0 is also the value keepType holds when no timed effect is active.
        /// </summary>
        public const int None = 0;
        public const int SpeedUp = 1;
        public const int Crazy = 2;
        public const int AttackUp = 3;
        public const int ExpUp = 4;
        public const int ExpGet = 5;
        public const int Lucky = 6;
        public const int Bomb = 7;
        public const int MobGen = 8;
        public const int SpeedUpM = 9;
        public const int Madness = 10;
        public const int AttackUpM = 11;
        public const int Heal = 12;

        /// <summary>
        /// The count of pop layers. BeginTime, EndTime and Ratio each hold exactly three entries
        /// indexed by copy, so changing this means changing those arrays too.
        /// </summary>
        private const int CopyCount = 3;

        private readonly Image[] copies = new Image[CopyCount];
        /// <summary>
        /// A negative value means no pop sequence is running. Play sets it to 0, Update advances it
        /// each frame and sets it back to -1 once every copy has faded out.
        /// </summary>
        private float playedTime = -1f;
        /// <summary>
        /// The last whole-second value written to gaugeText. int.MinValue can never equal a ceiling
        /// of a non-negative time, so the first Update after KeepStart always rewrites the label.
        /// </summary>
        private int lastGaugeSecs = int.MinValue;

        private RectTransform bannerRoot;
        private Image keepBanner;
        private RectTransform iconRoot;
        private Image iconImage;
        private Image gaugeFill;
        private Text gaugeText;
        private Image lockImage;
        private GameObject gaugeBack;
        /// <summary>
        /// A non-zero value means the gauge is counting down. RefreshLock also checks it, so it
        /// does not overwrite the effect icon with the default button sprite.
        /// </summary>
        private int keepType;
        private float keepTimeLeft;
        /// <summary>
        /// The divisor for the gauge fill. KeepStart keeps it at 0.01 or more, so Update never
        /// divides by zero.
        /// </summary>
        private float keepTimeTotal;

        /// <summary>The active question item type in the gauge, 0 when none.</summary>
        public int ActiveType => keepType;
        /// <summary>
        /// Holds the int parameters passed to KeepStart, stored as floats. KeepStop resets both to
        /// 0.
        /// </summary>
        public float ActiveParam1 { get; private set; }
        public float ActiveParam2 { get; private set; }

        /// <summary>
        /// Holds the most recently created display. OnDestroy clears it only if it still points at
        /// that same object, so an older instance being destroyed cannot wipe out a newer one.
        /// </summary>
        public static RanQuestionItemDisplay Instance { get; private set; }

        /// <summary>
        /// Stretches a new root over the parent and builds the UI before anything else. RefreshLock
        /// then has the lock and icon images to update when it runs at the end, and again whenever
        /// RanQBoxOption.Changed fires.
        /// </summary>
        public static RanQuestionItemDisplay Create(Transform parent)
        {
            GameObject go = new GameObject(
                "RanQuestionItemDisplay",
                typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform root = go.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            RanQuestionItemDisplay display =
                go.AddComponent<RanQuestionItemDisplay>();
            display.Build(root);
            Instance = display;
            RanQBoxOption.Hook();
            RanQBoxOption.Changed += display.RefreshLock;
            display.RefreshLock();
            return display;
        }

        /// <summary>
        /// Unsubscribes from the static Changed event, so the event does not keep calling
        /// RefreshLock on a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            RanQBoxOption.Changed -= RefreshLock;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Effect files used by the immediate QuestionItem types.
        /// </summary>
        public static readonly string[] EffectFiles =
        {
            "QI_expget.egp",
            "QI_bomb.egp",
            "QI_heal.egp",
        };

        /// <summary>Interface control -> activity banner relation map.</summary>
        private static string BannerControl(int emType)
        {
            switch (emType)
            {
                case SpeedUp:
                    return "QUESTION_ITEM_SPEED_UP";
                case Crazy:
                    return "QUESTION_ITEM_CRAZY_TIME";
                case AttackUp:
                    return "QUESTION_ITEM_POWER_UP";
                case ExpUp:
                    return "QUESTION_ITEM_EXP_TIME";
                case ExpGet:
                    return "QUESTION_ITEM_EXP_GET";
                case Lucky:
                    return "QUESTION_ITEM_LUCKY";
                case Bomb:
                    return "QUESTION_ITEM_BOMB";
                case MobGen:
                    return "QUESTION_ITEM_OHNO";
                case SpeedUpM:
                    return "QUESTION_ITEM_SPEED_UP_M";
                case Madness:
                    return "QUESTION_ITEM_MADNESS";
                case AttackUpM:
                    return "QUESTION_ITEM_ATTACK_UP_M";
                case Heal:
                    return "QUESTION_ITEM_HEAL";
            }
            return null;
        }

        /// <summary>The small signboard graphics used in the gauge icon.</summary>
        private static string IconControl(int emType)
        {
            switch (emType)
            {
                case SpeedUp:
                    return "Q_BOX_SPEED_UP";
                case Crazy:
                    return "Q_BOX_CRAZY_TIME";
                case AttackUp:
                    return "Q_BOX_POWER_UP";
                case ExpUp:
                    return "Q_BOX_EXP_TIME";
                case Lucky:
                    return "Q_BOX_LUCKY";
                case SpeedUpM:
                    return "Q_BOX_SPEED_UP_MAX";
                case Madness:
                    return "Q_BOX_MADNESS_TIME";
                case AttackUpM:
                    return "Q_BOX_POWER_UP_MAX";
            }
            return null;
        }

        /// <summary>Pressure effect for the immediate QuestionItem types.</summary>
        public static string EffectFor(int emType)
        {
            switch (emType)
            {
                case ExpGet: return "QI_expget.egp";
                case Bomb: return "QI_bomb.egp";
                case Heal: return "QI_heal.egp";
                default: return null;
            }
        }

        /// <summary>
        /// Localized display label for a question item type, read from the
        /// ITEM_QUE_TYPE comment table.
        /// </summary>
        public static string TypeName(int emType)
        {
            // A missing table entry gives an empty string, not null, so callers can show the
            // result directly.
            return RanComment.GetOrNull("ITEM_QUE_TYPE", emType) ?? string.Empty;
        }

        private void Build(RectTransform root)
        {
            // The banner's vertical offset comes from the atlas layout's Win[1], with 140 used
            // when that control is absent. The root is placed that far below the top-centre anchor
            // that Node uses.
            RanUiAtlas.Control position =
                RanUiAtlas.Get("QUESTION_ITEM_POSITION");
            float vy = position != null ? position.Win[1] : 140f;
            bannerRoot = Node(root, "Banner", new Vector2(0f, -vy));

            // All three copies share one centre point and start hidden. Play assigns their sprite
            // and size, and Update reveals them.
            for (int i = 0; i < CopyCount; i++)
            {
                GameObject copyGo = new GameObject(
                    $"Copy{i}",
                    typeof(RectTransform));
                copyGo.transform.SetParent(bannerRoot, false);
                Image image = copyGo.AddComponent<Image>();
                image.raycastTarget = false;
                image.preserveAspect = true;
                image.enabled = false;
                RectTransform rect = copyGo.GetComponent<RectTransform>();
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                copies[i] = image;
            }

            // The keep banner is created after the copies, so as a later sibling it draws on top
            // of them at the same centre.
            GameObject keepGo = new GameObject("Keep", typeof(RectTransform));
            keepGo.transform.SetParent(bannerRoot, false);
            keepBanner = keepGo.AddComponent<Image>();
            keepBanner.raycastTarget = false;
            keepBanner.preserveAspect = true;
            keepBanner.enabled = false;
            RectTransform keepRect = keepGo.GetComponent<RectTransform>();
            keepRect.anchorMin = keepRect.anchorMax = new Vector2(0.5f, 0.5f);
            keepRect.pivot = new Vector2(0.5f, 0.5f);
            keepRect.anchoredPosition = Vector2.zero;

            BuildIcon(root);
        }

        private void BuildIcon(RectTransform root)
        {
            // The box icon sits at a fixed offset from the top-left corner. Inside it, the 46x46
            // icon and the lock overlay share one square, and the gauge strip sits just to their
            // right.
            iconRoot = Node(root, "QBox", Vector2.zero);
            iconRoot.anchorMin = iconRoot.anchorMax = new Vector2(0f, 1f);
            iconRoot.pivot = new Vector2(0f, 1f);
            iconRoot.anchoredPosition = new Vector2(365f, -34f);
            iconRoot.sizeDelta = new Vector2(150f, 46f);

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(iconRoot, false);
            iconImage = iconGo.AddComponent<Image>();
            // The icon is the only raycast target here, because RanHudButton needs it to receive
            // press and hover events.
            iconImage.raycastTarget = true;
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 1f);
            iconRect.pivot = new Vector2(0f, 1f);
            iconRect.anchoredPosition = Vector2.zero;
            iconRect.sizeDelta = new Vector2(46f, 46f);

            GameObject lockGo = new GameObject("Lock", typeof(RectTransform));
            lockGo.transform.SetParent(iconRoot, false);
            lockImage = lockGo.AddComponent<Image>();
            lockImage.sprite = RanUiAtlas.SpriteFor("QBOX_BUTTON_BUTTON_LOCK");
            lockImage.raycastTarget = false;
            lockImage.preserveAspect = true;
            // The lock starts hidden; RefreshLock and the alarm blink in Update decide when it
            // shows.
            lockImage.enabled = false;
            RectTransform lockRect = lockGo.GetComponent<RectTransform>();
            lockRect.anchorMin = lockRect.anchorMax = new Vector2(0f, 1f);
            lockRect.pivot = new Vector2(0f, 1f);
            lockRect.anchoredPosition = Vector2.zero;
            lockRect.sizeDelta = new Vector2(46f, 46f);

            RanHudButton button = iconGo.AddComponent<RanHudButton>();
            button.Id = "qbox";
            button.Init(iconImage, null, null);
            button.Pressed += OnIconPressed;
            // Hovering the icon shows the option's help message through the mobile HUD, if one
            // exists.
            button.HoverEntered += () =>
            {
                RanHudMobile.Instance?.ShowNotice(
                    RanGameText.Get("QBOX_BUTTON_MESSAGE"));
            };

            gaugeBack = new GameObject("GaugeBack", typeof(RectTransform));
            gaugeBack.transform.SetParent(iconRoot, false);
            Image backImage = gaugeBack.AddComponent<Image>();
            backImage.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);
            backImage.raycastTarget = false;
            RectTransform back = gaugeBack.GetComponent<RectTransform>();
            back.anchorMin = back.anchorMax = new Vector2(0f, 1f);
            back.pivot = new Vector2(0f, 1f);
            back.anchoredPosition = new Vector2(47f, 0f);
            // The background is a 7-pixel-wide strip beginning one pixel past the 46-pixel icon.
            back.sizeDelta = new Vector2(7f, 46f);

            GameObject fillGo = new GameObject("GaugeFill", typeof(RectTransform));
            fillGo.transform.SetParent(gaugeBack.transform, false);
            gaugeFill = fillGo.AddComponent<Image>();
            gaugeFill.color = new Color(0.36f, 0.9f, 0.36f, 0.95f);
            gaugeFill.raycastTarget = false;
            gaugeFill.sprite = RanHudSkin.Load("solid");
            // A vertical fill anchored at the bottom shrinks downward as the time runs out. For
            // example, a fillAmount of 0.25 leaves only the lowest quarter lit.
            gaugeFill.type = Image.Type.Filled;
            gaugeFill.fillMethod = Image.FillMethod.Vertical;
            gaugeFill.fillOrigin = (int)Image.OriginVertical.Bottom;
            gaugeFill.fillAmount = 1f;
            RectTransform fill = fillGo.GetComponent<RectTransform>();
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            // A one-pixel inset on each side leaves the dark background showing as a border around
            // the fill.
            fill.offsetMin = new Vector2(1f, 1f);
            fill.offsetMax = new Vector2(-1f, -1f);

            GameObject textGo = new GameObject(
                "GaugeText",
                typeof(RectTransform));
            textGo.transform.SetParent(iconRoot, false);
            gaugeText = textGo.AddComponent<Text>();
            gaugeText.font = RanFont.Main;
            gaugeText.fontSize = 12;
            gaugeText.alignment = TextAnchor.LowerRight;
            gaugeText.color = new Color(1f, 0.92f, 0.6f);
            gaugeText.raycastTarget = false;
            RectTransform gt = textGo.GetComponent<RectTransform>();
            gt.anchorMin = new Vector2(0f, 1f);
            gt.anchorMax = new Vector2(0f, 1f);
            gt.pivot = new Vector2(0f, 1f);
            gt.anchoredPosition = new Vector2(0f, 0f);
            gt.sizeDelta = new Vector2(44f, 44f);
            Shadow shadow = textGo.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            // Puts everything into the idle state: banner off, gauge hidden, text empty, and the
            // default button sprite applied through RefreshLock.
            KeepStop();
        }

        private void OnIconPressed()
        {
            // A false result from Toggle selects a fixed translated notice. Otherwise the message
            // depends on the new Enabled value, using a translated text when the option is on and
            // the game text QBOX_OPTION_DISABLE_MSG when it is off.
            string message = !RanQBoxOption.Toggle()
                ? Tr.T("หัวปาร์ตี้เป็นคนตั้งโหมดเก็บกล่อง ?")
                : RanQBoxOption.Enabled
                    ? Tr.T("เก็บกล่อง ? ตามปกติ")
                    : RanGameText.Get("QBOX_OPTION_DISABLE_MSG");
            RanHudMobile.Instance?.ShowNotice(message);
            // Called directly here as well as through the Changed subscription, so the lock is
            // updated right after the click.
            RefreshLock();
        }

        private void RefreshLock()
        {
            if (lockImage != null)
            {
                // The lock overlay is visible whenever the option is disabled.
                lockImage.enabled = !RanQBoxOption.Enabled;
            }

            // The default button art is restored only while no timed effect is showing, and the
            // image stays off if the atlas has no such sprite.
            if (iconImage != null && keepType == 0)
            {
                iconImage.sprite = RanUiAtlas.SpriteFor("QBOX_BUTTON_BUTTON");
                iconImage.enabled = iconImage.sprite != null;
            }

            // Resetting the counter restarts the 0.2-second blink phase from a full interval.
            blinkTime = 0f;
        }

        /// <summary>
        /// Creates a zero-size anchor point at the parent's top centre. Children are then
        /// positioned relative to that point, not stretched over it.
        /// </summary>
        private static RectTransform Node(
            RectTransform parent,
            string name,
            Vector2 position)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Starts the small pop sequence for a received question item type.
        /// </summary>
        public void Play(int emType)
        {
            Sprite sprite = RanUiAtlas.SpriteFor(BannerControl(emType));
            if (sprite == null)
            {
                Debug.LogWarning(
                    $"[qitem] no banner art for emType {emType} - " +
                    "run Tools/make_hud_layout.py and Tools/make_ui_atlas.py.");
                return;
            }

            for (int i = 0; i < copies.Length; i++)
            {
                Image image = copies[i];
                image.sprite = sprite;
                image.enabled = false;
                image.color = Color.white;
                image.rectTransform.sizeDelta = new Vector2(
                    sprite.rect.width * Ratio[i],
                    sprite.rect.height * Ratio[i]);
            }

            playedTime = 0f;
        }

        /// <summary>Starts the persistent low-alpha banner and the gauge.</summary>
        public void KeepStart(
            int emType,
            float seconds,
            int param1,
            int param2)
        {
            // Clearing first drops any previous effect's banner, params and label, so a new effect
            // replaces the old one rather than merging with it.
            KeepStop();
            Sprite sprite = RanUiAtlas.SpriteFor(BannerControl(emType));
            if (sprite != null)
            {
                keepBanner.sprite = sprite;
                keepBanner.rectTransform.sizeDelta = new Vector2(
                    sprite.rect.width,
                    sprite.rect.height);
                // The keep banner uses alpha 50/255, about 0.2. When no sprite exists, it stays
                // off because KeepStop has already disabled it.
                keepBanner.color = new Color(1f, 1f, 1f, KeepAlpha);
                keepBanner.enabled = true;
            }

            keepType = emType;
            // A duration of 0 or less becomes 0.01 seconds, so the gauge empties in the next
            // frame.
            keepTimeTotal = Mathf.Max(0.01f, seconds);
            keepTimeLeft = keepTimeTotal;
            lastGaugeSecs = int.MinValue;
            ActiveParam1 = param1;
            ActiveParam2 = param2;

            Sprite icon = RanUiAtlas.SpriteFor(IconControl(emType));
            if (icon != null)
            {
                iconImage.sprite = icon;
                iconImage.enabled = true;
            }
            else
            {
                iconImage.enabled = false;
            }

            gaugeFill.fillAmount = 1f;
            if (gaugeBack != null) gaugeBack.SetActive(true);
            // The icon root is never deactivated in this class, but it is switched on here in case
            // another caller has hidden it.
            iconRoot.gameObject.SetActive(true);
        }

        /// <summary>Stops the persistent banner and hides the gauge.</summary>
        public void KeepStop()
        {
            // keepType must be cleared before the RefreshLock call at the end, because RefreshLock
            // restores the default icon only when keepType is 0.
            keepType = 0;
            keepTimeLeft = 0f;
            ActiveParam1 = 0f;
            ActiveParam2 = 0f;
            if (keepBanner != null) keepBanner.enabled = false;
            if (gaugeBack != null) gaugeBack.SetActive(false);
            if (gaugeText != null) gaugeText.text = string.Empty;
            RefreshLock();
        }

        /// <summary>
        /// Time since the lock last changed state while the alarm blinks.
        /// </summary>
        private float blinkTime;
        /// <summary>
        /// The two larger pop copies show at 100/255 alpha, about 0.39. The smallest copy, index 2,
        /// shows fully opaque.
        /// </summary>
        private const float BigAlpha = 100f / 255f;
        private const float FadeSeconds = 0.25f;
        private const float KeepAlpha = 50f / 255f;
        /// <summary>
        /// Copy 0 shows from 0 to 0.2 s, copy 1 from 0.1 to 0.3 s, and copy 2 from 0.2 to 0.7 s.
        /// Each then fades over FadeSeconds, so the sequence ends at 0.95 s.
        /// </summary>
        private static readonly float[] BeginTime = { 0f, 0.1f, 0.2f };
        private static readonly float[] EndTime = { 0.2f, 0.3f, 0.7f };
        private static readonly float[] Ratio = { 2.4f, 1.7f, 1f };

        private void Update()
        {
            float dt = Time.deltaTime;

            // While the alarm is set, the lock toggles every 0.2 seconds, overriding the state
            // RefreshLock gave it.
            if (RanQBoxOption.Alarm && lockImage != null)
            {
                blinkTime += dt;
                if (blinkTime >= 0.2f)
                {
                    blinkTime = 0f;
                    lockImage.enabled = !lockImage.enabled;
                }
            }

            // --- Pop banner sequence ---
            if (playedTime >= 0f)
            {
                playedTime += dt;
                bool any = false;

                for (int i = 0; i < copies.Length; i++)
                {
                    Image image = copies[i];
                    // A copy in its show window is drawn at its base alpha and keeps the sequence
                    // alive.
                    if (playedTime >= BeginTime[i] &&
                        playedTime <= EndTime[i])
                    {
                        image.enabled = true;
                        float alpha = i != 2 ? BigAlpha : 1f;
                        image.color = new Color(1f, 1f, 1f, alpha);
                        any = true;
                        continue;
                    }

                    if (playedTime > EndTime[i])
                    {
                        float fadeAlpha = i != 2 ? BigAlpha : 1f;
                        // The fade is linear over 0.25 s. At playedTime 0.35, copy 0 is 0.15 s
                        // past its end, so fadeT is 0.6 and alpha is about 0.39 times 0.4, or
                        // 0.16. Copy 1 is 0.05 s past, so fadeT is 0.2 and alpha is about 0.31.
                        float fadeT = (playedTime - EndTime[i]) / FadeSeconds;
                        if (fadeT >= 1f)
                        {
                            image.enabled = false;
                        }
                        else
                        {
                            image.enabled = true;
                            image.color = new Color(
                                1f,
                                1f,
                                1f,
                                Mathf.Lerp(fadeAlpha, 0f, fadeT));
                            any = true;
                        }
                        continue;
                    }

                    // This copy has not started yet.
                    any = true;
                }

                // The sequence ends only when every copy has faded out.
                if (!any) playedTime = -1f;
            }

            if (keepType != 0)
            {
                // The countdown clamps at 0. Reaching 0 does not call KeepStop, so the gauge stays
                // empty showing 0s until a caller stops it.
                keepTimeLeft = Mathf.Max(0f, keepTimeLeft - dt);
                gaugeFill.fillAmount = keepTimeLeft / keepTimeTotal;
                // The label rounds up, so 4.2 seconds left reads 5s. The string is rebuilt only
                // when that whole number changes, not every frame.
                int seconds = Mathf.CeilToInt(keepTimeLeft);
                if (seconds != lastGaugeSecs)
                {
                    lastGaugeSecs = seconds;
                    gaugeText.text = seconds + "s";
                }
            }
        }
    }
}
