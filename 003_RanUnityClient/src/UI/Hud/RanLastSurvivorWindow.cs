/*
 * A single window for the last-survivor event that reads all of its data from static properties on
 * RanLastSurvivorClient and GameSession. Open finds or creates the one instance, asks the host for
 * state and draws at once. After that, Update asks again every 10 seconds and redraws every half
 * second. Redraw rebuilds the header, info lines, rules and primary button from pure helpers:
 * StatusLine, MyLine, Rules and Primary. StatusLine and CardButton are public, so other screens
 * can show the same status text and caption without opening the window.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// <para> ศึกผู้รอดคนสุดท้าย: the window for the last-survivor event.</para>
    /// <para/>
    /// <para> It has four jobs. Players read the rules, see what is running now or what is scheduled,</para>
    /// <para>tap <see cref="RanLastSurvivorClient.Register"/>, and come back to check whether they are</para>
    /// <para>registered, fighting or eliminated.</para>
    /// <para/>
    /// <para> The buttons are painted Images driven by <see cref="RanHudButton"/>. They are not Unity</para>
    /// <para>Button components. Every size below is in window pixels.</para>
    /// </summary>
    public sealed class RanLastSurvivorWindow : RanAtlasWindow
    {
        /// <summary>
        /// Created lazily by Open and reused afterwards, so the window is built only once and its
        /// fields survive a close.
        /// </summary>
        private static RanLastSurvivorWindow instance;

        // Header block, under the banner.
        private Text  statusText;
        /// <summary>
        /// Holds two lines: the level and host channel, then either the player's own status or a
        /// prompt to move to the host channel.
        /// </summary>
        private Text  infoText;

        // Rules box, a recessed panel holding only text.
        private Text  rulesText;

        // Bottom bar: one primary button that changes with state, with a close button beside it.
        private Text     primaryLabel;
        /// <summary>
        /// Repainted on every Redraw. It gets BtnOff whenever the state says the button is off.
        /// </summary>
        private Image    primaryFace;
        /// <summary>
        /// The callback that a tap on the primary button runs. Primary returns it, and it is null
        /// whenever the button is disabled.
        /// </summary>
        private System.Action primaryAction;
        /// <summary>
        /// Guards the tap handler. Redraw sets it from state, and the tap handler clears it right
        /// after running an action.
        /// </summary>
        private bool     primaryEnabled;

        /// <summary>
        /// Earliest realtime at which Update may redraw again. A tap pushes it 1.5 seconds ahead,
        /// which holds the lock for that long.
        /// </summary>
        private float    nextDraw;
        private float    nextAsk;          // ask the host for fresh state while open

        /// <summary>
        /// Read on every access, so each Design value follows the current PC or mobile layout flag.
        /// </summary>
        private static bool Pc => RanPcSkillBar.UsesPcLayout;

        // ---------------------------------------------------------------- tone

        private static readonly Color PanelBack = new Color(0.085f, 0.090f, 0.105f, 1f);
        /// <summary>
        /// Sits a little lighter than PanelBack, so the rules box looks recessed into the body.
        /// </summary>
        private static readonly Color RuleBack  = new Color(0.125f, 0.130f, 0.150f, 1f);

        /// <summary>
        /// Status tones. Redraw maps tone 1 to Good, 0 to LiveRed, 2 to Gold, and any other value
        /// to TextDim.
        /// </summary>
        private static readonly Color Gold     = new Color(1.00f, 0.86f, 0.36f);
        private static readonly Color Good     = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color LiveRed  = new Color(0.98f, 0.40f, 0.36f);
        private static readonly Color TextOn   = new Color(0.95f, 0.95f, 0.97f);
        private static readonly Color TextDim  = new Color(0.66f, 0.68f, 0.72f);

        /// <summary>
        /// Faces for enabled primary buttons: blue moves channel, green registers, red unregisters.
        /// </summary>
        private static readonly Color BtnBlue  = new Color(0.22f, 0.42f, 0.66f, 1f);
        private static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.30f, 1f);
        private static readonly Color BtnRed   = new Color(0.62f, 0.26f, 0.24f, 1f);
        /// <summary>
        /// Used for every disabled primary state. Redraw also swaps to it whenever the button is
        /// off, whatever colour Primary chose.
        /// </summary>
        private static readonly Color BtnOff   = new Color(0.22f, 0.23f, 0.26f, 1f);
        private static readonly Color BtnGrey  = new Color(0.30f, 0.30f, 0.34f, 1f);

        // --------------------------------------------------------------------- layout (window PIXELS)

        private static class Design
        {
            /// <summary>
            /// All heights and widths in BuildContent are built from these design pixels. Only font
            /// sizes are multiplied by Scale.
            /// </summary>
            public const float Pad = 16f;                 // breathing room inside the work zone

            /// <summary>
            /// The PC layout is smaller than the mobile one, so the mobile sizes leave more room
            /// for touch targets.
            /// </summary>
            public static float Width  => Pc ? 640f : 820f;
            public static float Height => Pc ? 470f : 580f;
            public static float BtnH   => Pc ? 50f  : 72f;

            /// <summary>
            /// Line heights in BuildContent are derived from these sizes, for example a status row
            /// of StatusFont × 1.7.
            /// </summary>
            public static int StatusFont => Pc ? 18 : 25;
            public static int InfoFont   => Pc ? 16 : 21;
            public static int RuleFont   => Pc ? 16 : 23;
            public static int BtnFont    => Pc ? 18 : 26;
        }

        /// <summary>
        /// Safe to call again while open: it reuses the instance, asks for state and redraws with
        /// whatever state is already cached.
        /// </summary>
        public static void Open()
        {
            // Returns null when no root canvas exists, and then nothing is created.
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            // Create may still fail, which is why instance is checked a second time on the next
            // line.
            if (instance == null) instance = Create<RanLastSurvivorWindow>(canvas);
            if (instance == null) return;
            instance.Show();
            RanLastSurvivorClient.RequestState();
            // Pushes the next automatic request 10 seconds out, so Update does not send a second
            // request straight after this one.
            instance.nextAsk = Time.realtimeSinceStartup + 10f;
            instance.Redraw();
        }

        /// <summary>
        /// Reuses the existing window's parent. Otherwise it picks the root canvas with the highest
        /// sortingOrder, and on a tie the first one found is kept.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas pick = null;
            foreach (Canvas c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (c == null || !c.isRootCanvas) continue;
                if (pick == null || c.sortingOrder > pick.sortingOrder) pick = c;
            }
            return pick != null ? pick.transform : null;
        }

        // --------------------------------------------------------------------------------- window

        protected override string Title => Tr.T("ศึกผู้รอดคนสุดท้าย");
        /// <summary>
        /// Taken from Design, so the client area tracks the PC or mobile sizes.
        /// </summary>
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        /// <summary>
        /// Along with IsDraggable, these are layout hints for the base window. Only PC windows can
        /// be dragged.
        /// </summary>
        protected override float HeightFraction => Pc ? 0.80f : 0.94f;
        protected override bool IsDraggable => Pc;

        /// <summary>
        /// Lays out top to bottom with a running top value, then anchors the bottom bar from H. The
        /// rules box takes whatever height is left between them. Worked for PC: innerW = 640 − 32 =
        /// 608. The status row ends at 16 + 30.6 + 4 = 50.6, and the info block at 50.6 + 51.2 + 6
        /// = 107.8. barY is 470 − 16 − 50 = 404, which leaves a rules height of 394 − 107.8 =
        /// 286.2.
        /// </summary>
        protected override void BuildContent()
        {
            float W = Design.Width;
            float H = Design.Height;
            float pad = Design.Pad;
            float innerW = W - pad * 2f;

            // Window body.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, W, H)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            // The backdrop ignores raycasts, so it never swallows taps meant for the painted
            // buttons.
            back.raycastTarget = false;

            // ---- header, top-anchored inside the work zone ----
            float top = pad;
            // Starts empty. Redraw fills in the text and picks the colour from the status tone.
            statusText = TextAt(Body, "Status", new Vector4(pad, top, innerW, Design.StatusFont * 1.7f),
                string.Empty, TextAnchor.MiddleLeft, Gold);
            statusText.fontSize  = Mathf.RoundToInt(Design.StatusFont * Scale);
            statusText.fontStyle = FontStyle.Bold;
            WrapInside(statusText, 1);
            // Moves top past the status row plus a 4-pixel gap, so the info block starts right
            // under it.
            top += Design.StatusFont * 1.7f + 4f;

            // Two lines of info text.
            infoText = TextAt(Body, "Info", new Vector4(pad, top, innerW, Design.InfoFont * 1.6f * 2f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            infoText.fontSize = Mathf.RoundToInt(Design.InfoFont * Scale);
            infoText.horizontalOverflow = HorizontalWrapMode.Wrap;
            infoText.verticalOverflow = VerticalWrapMode.Truncate;
            infoText.resizeTextForBestFit = true;
            // Best fit may shrink text to three quarters of the base size, but never below 10. At
            // Scale 1 on PC that is max(10, 12) = 12.
            infoText.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(Design.InfoFont * 0.75f * Scale));
            // Capping the maximum at the normal size means best fit only ever shrinks text, so
            // long lines never grow past the design size.
            infoText.resizeTextMaxSize = infoText.fontSize;
            top += Design.InfoFont * 1.6f * 2f + 6f;

            // The bar's top edge, measured from the bottom of the window so the buttons stay
            // anchored whatever the header takes up.
            float barY = H - pad - Design.BtnH;

            // ---- rules, a recessed panel that grows down to the bar ----
            float rulesH = (barY - 10f) - top;
            // Leaves a 10-pixel gap above the bar. If the header grew past barY − 10, this height
            // would go negative.
            Image backR = Place(Body, "RulesBack", new Vector4(pad, top, innerW, rulesH))
                .gameObject.AddComponent<Image>();
            backR.color = RuleBack;
            backR.raycastTarget = false;

            // Inset 12 pixels on each side and 8 at top and bottom, so the text sits inside the
            // recessed box.
            rulesText = TextAt(Body, "Rules", new Vector4(pad + 12f, top + 8f, innerW - 24f, rulesH - 16f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            rulesText.fontSize = Mathf.RoundToInt(Design.RuleFont * Scale);
            rulesText.horizontalOverflow = HorizontalWrapMode.Wrap;
            rulesText.verticalOverflow = VerticalWrapMode.Truncate;
            rulesText.resizeTextForBestFit = true;
            rulesText.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(Design.RuleFont * 0.75f * Scale));
            rulesText.resizeTextMaxSize = rulesText.fontSize;
            rulesText.lineSpacing = 1.2f;

            // ---- bottom bar: primary | close ----
            float barW = innerW;
            // On PC, 608 × 0.6 rounds to 365 for the primary button. The close button gets 608 −
            // 365 − 12 = 231 after the 12-pixel gap.
            float primaryColWidth = Mathf.Round(barW * 0.6f);        // primary slot, decided by state below
            float closeColWidth = barW - primaryColWidth - 12f;
            RectTransform primaryArea = Place(Body, "Primary",
                new Vector4(pad, barY, primaryColWidth, Design.BtnH));
            // Painted page graphics, not styled Unity Buttons: RanHudButton owns the tap.
            primaryFace = primaryArea.gameObject.AddComponent<Image>();
            primaryFace.color = BtnGreen;
            // The face must take raycasts, or RanHudButton on the same object would get no pointer
            // events.
            primaryFace.raycastTarget = true;

            primaryLabel = TextAt(primaryArea, "L", new Vector4(0f, 0f, primaryColWidth, Design.BtnH),
                string.Empty, TextAnchor.MiddleCenter, Color.white);
            primaryLabel.fontSize = Mathf.RoundToInt(Design.BtnFont * Scale);
            primaryLabel.fontStyle = FontStyle.Bold;
            WrapInside(primaryLabel, 1);
            RanHudButton primaryBtn = primaryArea.gameObject.AddComponent<RanHudButton>();
            primaryBtn.Id = "ls_primary";
            primaryBtn.Init(primaryFace, null, primaryLabel);
            // Reads primaryEnabled and primaryAction at tap time, so every tap acts on the most
            // recent Redraw.
            primaryBtn.Released += () =>
            {
                // Disabled states never run a server action.
                if (!primaryEnabled || primaryAction == null) return;
                primaryAction();
                // Lock the button for a moment so a second tap cannot double-enqueue.
                // Cleared on every Redraw.
                primaryEnabled = false;
                nextDraw = Time.realtimeSinceStartup + 1.5f;
            };

            // Placed 12 pixels right of the primary slot, so the two buttons fill the bar width
            // exactly.
            RectTransform closeArea = Place(Body, "Close",
                new Vector4(pad + primaryColWidth + 12f, barY, closeColWidth, Design.BtnH));
            Image closeFace = closeArea.gameObject.AddComponent<Image>();
            closeFace.color = BtnGrey;
            closeFace.raycastTarget = true;
            Text closeLabel = TextAt(closeArea, "L", new Vector4(0f, 0f, closeColWidth, Design.BtnH),
                Tr.T("ปิด"), TextAnchor.MiddleCenter, Color.white);
            closeLabel.fontSize = Mathf.RoundToInt(Design.BtnFont * Scale);
            closeLabel.fontStyle = FontStyle.Bold;
            RanHudButton closeBtn = closeArea.gameObject.AddComponent<RanHudButton>();
            closeBtn.Id = "ls_close";
            closeBtn.Init(closeFace, null, closeLabel);
            // Close only hides the window. The instance and its built children stay for the next
            // Open.
            closeBtn.Released += Hide;
        }

        // --------------------------------------------------------------------------------- refresh

        private void Update()
        {
            // While hidden, the window neither polls the host nor redraws.
            if (!IsOpen) return;
            float now = Time.realtimeSinceStartup;
            if (now >= nextAsk)
            {
                nextAsk = now + 10f;                       // stays fresh while the page is up
                RanLastSurvivorClient.RequestState();
            }
            // Redraws are capped at two per second, unless a recent tap has pushed nextDraw
            // further out.
            if (now < nextDraw) return;
            nextDraw = now + 0.5f;
            Redraw();
        }

        /// <summary>
        /// Re-enabling the primary button here is what ends the lock set by a tap.
        /// </summary>
        private void Redraw()
        {
            // Skips drawing before BuildContent has created the text elements.
            if (statusText == null) return;

            var (tone, line) = StatusLine();
            statusText.text = line;
            statusText.color = tone == 1 ? Good : tone == 0 ? LiveRed : tone == 2 ? Gold : TextDim;

            // The level threshold falls back in order: the live MinLevel, then CardLevel, then 250
            // when neither is positive.
            int lv = RanLastSurvivorClient.MinLevel > 0 ? RanLastSurvivorClient.MinLevel
                   : RanLastSurvivorClient.CardLevel > 0 ? RanLastSurvivorClient.CardLevel : 250;

            // Stays blank until the first state arrives. Off the host channel, it shows the
            // player's current channel only when GameSession.ChannelNo is positive.
            infoText.text = !RanLastSurvivorClient.HaveState
                ? string.Empty
                : RanLastSurvivorClient.OnHost
                    ? Tr.F("เลเวล {0} ขึ้นไป · จัดที่ช่อง {1}", lv, RanLastSurvivorClient.HostChannel)
                      + "\n" + MyLine()
                    : (GameSession.ChannelNo > 0
                        ? Tr.F("เลเวล {0} ขึ้นไป · จัดที่ช่อง {1} (ตอนนี้คุณอยู่ช่อง {2})",
                            lv, RanLastSurvivorClient.HostChannel, GameSession.ChannelNo)
                        : Tr.F("เลเวล {0} ขึ้นไป · จัดที่ช่อง {1}", lv, RanLastSurvivorClient.HostChannel))
                      + "\n" + Tr.F("ย้ายไปช่อง {0} ก่อนจึงจะสมัครได้", RanLastSurvivorClient.HostChannel);

            rulesText.text = Rules();

            // Primary decides the label, face, enabled flag and action together, so the button can
            // never show one state and act on another.
            var (label, face, on, action) = Primary(lv);
            primaryLabel.text = label;
            primaryFace.color = on ? face : BtnOff;
            primaryLabel.color = on ? Color.white : TextDim;
            primaryEnabled = on;
            primaryAction = action;
        }

        /// <summary>
        /// Maps the player's own status to a sentence. When the player has no listed status, a
        /// sentence appears only while registration is open, and otherwise it returns an empty
        /// string.
        /// </summary>
        private static string MyLine()
        {
            switch (RanLastSurvivorClient.MyStatus)
            {
                case RanLastSurvivorClient.LsStatus.Registered: return Tr.T("คุณสมัครแล้ว - อยู่ช่องนี้และออนไลน์ไว้ตอนเริ่ม");
                case RanLastSurvivorClient.LsStatus.Playing:    return Tr.T("คุณกำลังแข่งอยู่");
                case RanLastSurvivorClient.LsStatus.Eliminated: return Tr.T("คุณตกรอบแล้ว - รางวัลส่งทางจดหมายตอนจบ");
                case RanLastSurvivorClient.LsStatus.Finished:   return Tr.T("จบการแข่งขันแล้ว - รางวัลส่งทางจดหมาย");
                default:
                    return RanLastSurvivorClient.Phase == RanLastSurvivorClient.LsPhase.Registering
                        ? Tr.T("คุณยังไม่ได้สมัคร")
                        : string.Empty;
            }
        }

        /// <summary>
        /// Non-positive card values fall back to defaults: 30 minutes of registration, 5-minute
        /// rounds and groups of 50.
        /// </summary>
        private static string Rules()
        {
            int reg = RanLastSurvivorClient.CardReadyMin > 0 ? RanLastSurvivorClient.CardReadyMin : 30;
            int rnd = RanLastSurvivorClient.CardRoundMin > 0 ? RanLastSurvivorClient.CardRoundMin : 5;
            int grp = RanLastSurvivorClient.CardGroupSize > 0 ? RanLastSurvivorClient.CardGroupSize : 50;
            return
                "• " + Tr.F("สมัครช่วงเปิดรับ {0} นาทีก่อนเริ่ม - ต้องออนไลน์อยู่ช่องเจ้าภาพตอนเริ่ม", reg) + "\n" +
                "• " + Tr.F("สุ่มแบ่งกลุ่มละประมาณ {0} คน แต่ละกลุ่มสู้ในสนามของตัวเอง ตีได้ทุกคน รอบละ {1} นาที", grp, rnd) + "\n" +
                "• " + Tr.T("ตายไม่ตกรอบ - เกิดใหม่จุดสุ่ม อมตะ 5 วิ (โจมตีก่อน = หมดอมตะ)") + "\n" +
                "• " + Tr.T("ฆ่า +3 · ช่วยฆ่า +1 · ตาย -1 · ฆ่าคนที่ฆ่าต่อเนื่อง 3 ขึ้นไปได้แต้มมากกว่า") + "\n" +
                "• " + Tr.T("หมดเวลา: ท็อป 20% ของกลุ่มผ่าน ที่เหลือตกรอบ · เหลือ 10 คน = รอบชิง คะแนนสูงสุดเป็นแชมป์") + "\n" +
                "• " + Tr.T("ในสนามใช้ได้เฉพาะยากิจกรรมที่แจกให้ · รางวัลส่งทางจดหมาย");
        }

        /// <summary>
        /// Checks run in order: no state, event disabled, off the host channel, then phase and the
        /// player's status. Only three outcomes are tappable: switch channel, register and
        /// unregister.
        /// </summary>
        private static (string label, Color face, bool on, System.Action action) Primary(int lv)
        {
            if (!RanLastSurvivorClient.HaveState)
                return (Tr.T("กำลังโหลด..."), BtnOff, false, null);
            if (!RanLastSurvivorClient.Enabled)
                return (Tr.T("ยังไม่เปิดกิจกรรม"), BtnOff, false, null);

            int host = RanLastSurvivorClient.HostChannel;

            if (!RanLastSurvivorClient.OnHost)
            {
                // With no host channel known, there is nowhere to send the player, so the button
                // stays off.
                if (host <= 0) return (Tr.T("ยังไม่เปิดรับสมัคร"), BtnOff, false, null);
                // Captures host in the closure. If the transfer call returns false, the player
                // sees a chat system message.
                return (Tr.F("ไปช่อง {0}", host), BtnBlue, true, () =>
                {
                    if (!RanChannelTransfer.SwitchTo(host))
                        RanChatManager.PrintSystem(Tr.T("ย้ายชาแนลไม่สำเร็จ กรุณาลองใหม่"));
                });
            }

            switch (RanLastSurvivorClient.Phase)
            {
                case RanLastSurvivorClient.LsPhase.Registering:
                    // Already registered during registration: the same slot becomes a red
                    // unregister button.
                    if (RanLastSurvivorClient.MyStatus == RanLastSurvivorClient.LsStatus.Registered)
                        return (Tr.T("ยกเลิกสมัคร"), BtnRed, true, RanLastSurvivorClient.Unregister);
                    // Too low a level: greyed, with the required level shown.
                    if (GameSession.Level > 0 && GameSession.Level < lv)
                        return (Tr.F("ต้องเลเวล {0} ขึ้นไป", lv), BtnOff, false, null);
                    // A level of 0 is treated as unknown and does not block registration. Only a
                    // known level below lv greys the button.
                    return (Tr.T("สมัครเข้าร่วม"), BtnGreen, true, RanLastSurvivorClient.Register);

                // Every running-phase case is disabled, so nobody can register or leave mid-match
                // from here.
                case RanLastSurvivorClient.LsPhase.Running:
                    switch (RanLastSurvivorClient.MyStatus)
                    {
                        case RanLastSurvivorClient.LsStatus.Playing:    return (Tr.T("กำลังแข่ง"), BtnOff, false, null);
                        case RanLastSurvivorClient.LsStatus.Eliminated: return (Tr.T("ตกรอบแล้ว"), BtnOff, false, null);
                        default:                                        return (Tr.T("กำลังแข่ง - ปิดรับสมัคร"), BtnOff, false, null);
                    }

                // Any other phase leaves the button off.
                default:
                    return (Tr.T("ยังไม่เปิดรับสมัคร"), BtnOff, false, null);
            }
        }

        /// <summary>
        /// Formats seconds as m:ss, or h:mm:ss from one hour up: 125 gives 2:05 and 3725 gives
        /// 1:02:05. Negative input shows as 0:00.
        /// </summary>
        private static string Clock(int s)
        {
            s = Mathf.Max(0, s);
            return s >= 3600
                ? string.Format("{0}:{1:00}:{2:00}", s / 3600, (s / 60) % 60, s % 60)
                : string.Format("{0}:{1:00}", s / 60, s % 60);
        }

        /// <summary>
        /// Both arrays are indexed by the integer value of DayOfWeek, so Sunday must stay at index
        /// 0.
        /// </summary>
        private static readonly string[] DayTh = { "อาทิตย์", "จันทร์", "อังคาร", "พุธ", "พฤหัส", "ศุกร์", "เสาร์" };
        private static readonly string[] DayEn = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

        // Server time is UTC+7.
        private static string WhenText(int secs)
        {
            // Both dates are shifted by a fixed 7 hours from UTC, so "today" and "tomorrow" are
            // judged by the server's calendar and not the device's.
            System.DateTime now = System.DateTime.UtcNow.AddHours(7);
            System.DateTime when = now.AddSeconds(secs);
            // A start later on the same server day shows only the clock time plus the countdown.
            if (when.Date == now.Date)
                return Tr.F("{0:HH:mm} (อีก {1})", when, Clock(secs));
            // A start on the next server day gets a "Tomorrow" prefix, and the countdown can then
            // run past an hour.
            if (when.Date == now.Date.AddDays(1))
                return Tr.Pick("พรุ่งนี้ ", "Tomorrow ")
                    + Tr.F("{0:HH:mm} (อีก {1})", when, Clock(secs));
            // Further out, it shows the weekday, the date and the whole days left. secs / 86400
            // truncates, so 2.5 days shows as 2.
            int dow = (int)when.DayOfWeek;
            return Tr.Pick(DayTh[dow], DayEn[dow]) + " " + when.ToString("dd/MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + string.Format(Tr.Pick(" (อีก {0} วัน)", " (in {0} days)"), secs / 86400);
        }

        /// <summary>
        /// Returns a tone code with the status text. 3 means no usable state, 1 means registration
        /// is open, 0 means a match is running and 2 means scheduled or idle.
        /// </summary>
        public static (int tone, string text) StatusLine()
        {
            if (!RanLastSurvivorClient.HaveState)
                return (3, Tr.T("กำลังโหลด..."));
            if (!RanLastSurvivorClient.Enabled)
                return (3, Tr.T("ยังไม่เปิดกิจกรรม"));

            // A negative value means no round is scheduled, and several branches below test for
            // that.
            int secs = RanLastSurvivorClient.SecondsToNextNow;
            int channel = RanLastSurvivorClient.HostChannel;

            // Only on the host channel does the status line show the live phase, registration
            // count and remaining players.
            if (RanLastSurvivorClient.OnHost)
            {
                switch (RanLastSurvivorClient.Phase)
                {
                    case RanLastSurvivorClient.LsPhase.Registering:
                    {
                        string mine = RanLastSurvivorClient.MyStatus == RanLastSurvivorClient.LsStatus.Registered
                            ? Tr.T(" · คุณสมัครแล้ว") : string.Empty;
                        return (1, Tr.F("เปิดรับสมัคร · เริ่มใน {0} · สมัครแล้ว {1} คน",
                            Clock(Mathf.Max(0, secs)), RanLastSurvivorClient.Registered) + mine);
                    }
                    case RanLastSurvivorClient.LsPhase.Running:
                    {
                        string where = RanLastSurvivorClient.IsFinal
                            ? Tr.T("รอบชิง")
                            : Tr.F("รอบที่ {0}", RanLastSurvivorClient.Round);
                        return (0, Tr.F("กำลังแข่ง · {0} · เหลือ {1} คน",
                            where, RanLastSurvivorClient.Remaining));
                    }
                    default:
                    {
                        // With no upcoming round, the line says the schedule is empty and does not
                        // format a negative time.
                        if (secs < 0) return (2, Tr.T("ยังไม่มีรอบในตาราง"));
                        return (2, Tr.F("รอบถัดไป {0}", WhenText(secs)));
                    }
                }
            }

            // Off the host channel, the line works only from the countdown. Example: secs = 1500
            // with the default 30-minute window is at most 1800, so it shows registration as open,
            // with tone 1.
            if (secs >= 0)
            {
                int window = RanLastSurvivorClient.CardReadyMin > 0 ? RanLastSurvivorClient.CardReadyMin : 30;
                // Registration counts as open once the start is within the card's ready window, in
                // minutes.
                if (secs <= window * 60)
                    return (1, Tr.F("เปิดรับสมัครที่ช่อง {0} · เริ่มใน {1}", channel, Clock(secs)));
                return (2, Tr.F("รอบถัดไป {0} · จัดที่ช่อง {1}", WhenText(secs), channel));
            }
            // With no scheduled round, only the host channel is shown.
            return (2, Tr.F("จัดที่ช่อง {0}", channel));
        }

        /// <summary>Caption and tone for an event button that opens this window.</summary>
        public static (string caption, int tone) CardButton()
        {
            // The caption tracks state only on the host channel with state loaded and the event
            // enabled: registering gives register or registered, and running gives view status.
            if (RanLastSurvivorClient.HaveState && RanLastSurvivorClient.Enabled
                && RanLastSurvivorClient.OnHost)
            {
                if (RanLastSurvivorClient.Phase ==
                    RanLastSurvivorClient.LsPhase.Registering)
                {
                    return RanLastSurvivorClient.MyStatus == RanLastSurvivorClient.LsStatus.Registered
                        ? (Tr.T("สมัครแล้ว"), 2)
                        : (Tr.T("สมัคร"), 1);
                }
                if (RanLastSurvivorClient.Phase == RanLastSurvivorClient.LsPhase.Running)
                    return (Tr.T("ดูสถานะ"), 0);
            }
            // Every other case, including off the host channel or before state arrives, falls back
            // to a details caption with tone 0.
            return (Tr.T("รายละเอียด"), 0);
        }
    }
}
