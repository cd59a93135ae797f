/*
 * Runs the odd/even gamble against a dealer as a small stage machine in a single shared HUD
 * window. OpenFor resets the round and enters the bet stage. Button handlers and the per-frame
 * Update send request packets (type 9813), and most of them then move to Wait. The static Handle
 * passes feedback packets (9814) to OnFb, which picks the next stage. Enter sets which rows,
 * buttons and the bar are visible for each stage. The bet limits, timers and return rates are
 * static: they start from defaults and are replaced by info packets (9815), even when no window
 * exists yet.
 */
using System;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Gambling den (static odd/even minigame). Two steps:
    /// place the bet, then guess odd or even before a shaker revealed only after the guess.
    /// Then again-or-finish: keep the dividend and climb further, with the bar as the timer.
    /// Client 9813 -> server 9814.
    /// </summary>
    public sealed class RanGambleWindow : RanAtlasWindow
    {
        private const uint MsgReq = 9813; // NET_MSG_GCTRL_REQ_MGAME_ODDEVEN
        private const uint MsgFb = 9814;  // NET_MSG_GCTRL_REQ_MGAME_ODDEVEN_FB
        private const uint MsgInfo = 9815; // NET_MSG_GCTRL_MGAME_ODDEVEN_INFO

        /// <summary>
        /// Event codes go into the second int of every request body; feedback codes are read from
        /// the first int of a 9814 packet.
        /// </summary>
        private const int EvOk = 0, EvCancel = 1, EvSelect = 2, EvAgainOk = 3, EvShuffle = 4, EvFinish = 5;
        private const int FbOk = 0, FbFail = 1, FbMoneyFail = 2, FbMaxBatting = 3, FbMaxRound = 4, FbWin = 5, FbLose = 6, FbAgainOk = 7, FbFinishOk = 8;
        /// <summary>
        /// The coin case sent with a guess; OnFb also uses it to show which side came up.
        /// </summary>
        private const int CaseEven = 0, CaseOdd = 1;
        /// <summary>
        /// Seconds the revealed result stays on screen before Update either asks to finish a win or
        /// closes on a loss.
        /// </summary>
        private const float ResultSeconds = 3f;
        /// <summary>
        /// Used three ways: the minimum rate count Handle accepts, the upper bound of the round
        /// label, and the point where FbFinishOk closes instead of offering another round.
        /// </summary>
        private const int MaxRound = 5;

        private static class Design { public const float Width = 420, Height = 312, Pad = 14, ButtonW = 118, ButtonH = 46; }

        /// <summary>
        /// Wait means a request is outstanding or play is over: Update does nothing in it, OnCancel
        /// ignores it, and the Closed handler sends no cancel for it.
        /// </summary>
        private enum Stage { Bet, Select, Shuffle, Result, Again, Wait }
        private Stage stage = Stage.Wait;

        private static readonly Color PanelBack = new Color(0.09f, 0.095f, 0.11f, 1f);
        private static readonly Color PanelEdge = new Color(0.45f, 0.47f, 0.52f, 1f);
        private static readonly Color FieldBack = new Color(0.05f, 0.055f, 0.065f, 1f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        private static readonly Color Gold = new Color(1.0f, 0.86f, 0.36f);
        private static readonly Color Good = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color Bad = new Color(1.0f, 0.46f, 0.42f);
        private static readonly Color BarFill = new Color(0.95f, 0.55f, 0.20f, 1f);
        private static readonly Color BtnBlue = new Color(0.22f, 0.42f, 0.66f, 1f);
        private static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.30f, 1f);
        private static readonly Color BtnRed = new Color(0.55f, 0.26f, 0.24f, 1f);
        private static readonly Color BtnGrey = new Color(0.30f, 0.31f, 0.34f, 1f);

        /// <summary>
        /// The only window; Handle forwards feedback to it and OnDestroy clears it, so feedback
        /// that arrives with no window is dropped.
        /// </summary>
        private static RanGambleWindow instance;
        private int npc;
        /// <summary>
        /// Reset to zero by every Enter and advanced with unscaled time in Update, so a zero time
        /// scale does not stall the timer or the shaker.
        /// </summary>
        private float stageClock;
        private bool lastWin;
        private int lastCase;

        // server info, scripted defaults until 9815 arrives
        private static float[] returnRate = new float[] { 1.5f, 2f, 3f, 4f, 5f };
        /// <summary>
        /// Seconds allowed in Bet, Select and Again before Update auto-cancels; an info packet
        /// replaces it only with a positive value, and shuffleTime follows the same rule.
        /// </summary>
        private static float timeLimit = 60f;
        private static float shuffleTime = 2f;
        private static long minBet = 1L;
        private static long maxBet = 1000000000L;

        // round state
        private int round;
        /// <summary>
        /// Winnings carried between rounds; written on a win and on FbFinishOk, and multiplied by
        /// the next round's rate in the Again stage.
        /// </summary>
        private long dividend;
        /// <summary>
        /// Zero means no bet has been entered yet; RefreshBet caps it at maxBet.
        /// </summary>
        private long bet;

        private Text info, betLabel, betValue, getLabel, getValue, result, roundText;
        private RectTransform betRow, getRow, barBack, betField;
        private Image barFill;
        private RectTransform okBtn, cancelBtn, clearBtn, oddBtn, evenBtn;

        private RanNumpadModal numpad;

        protected override string Title { get { return RanUnityClient.World.RanGameWord.Get("GAMBLE_NAME_STATIC", 0); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.60f; } }

        /// <summary>Open for a dealer; resets the round and asks for the bet window.</summary>
        public static void OpenFor(Transform canvas, int npcGaeaId)
        {
            if (canvas == null) return;
            if (instance == null) instance = Create<RanGambleWindow>(canvas);
            if (instance == null) return;
            instance.npc = npcGaeaId;
            instance.round = 0;
            instance.dividend = 0;
            instance.bet = 0;
            instance.Show();
            instance.Enter(Stage.Bet);
        }

        /// <summary>
        /// Returns true when the message belongs to this window, even if it was too short to use,
        /// and false for any other type so the caller can route it elsewhere.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType == MsgInfo)
            {
                // info: D minBet, D maxBet, float timeLimit, float shuffleTime, u8 count, float[count]
                if (p == null || p.Length < 25) return true;
                // BitConverter reads the fields in machine byte order; minBet and maxBet are taken
                // without any check.
                minBet = BitConverter.ToInt64(p, 0);
                maxBet = BitConverter.ToInt64(p, 8);
                float limit = BitConverter.ToSingle(p, 16);
                float shuffle = BitConverter.ToSingle(p, 20);
                if (limit > 0) timeLimit = limit;
                if (shuffle > 0) shuffleTime = shuffle;
                // The rate table is replaced only when it has at least MaxRound entries and the
                // buffer holds them all. For example, a count of 5 needs 25 + 5 × 4 = 45 bytes;
                // otherwise the earlier table stays.
                int count = p[24];
                if (count >= MaxRound && p.Length >= 25 + count * 4)
                {
                    var rate = new float[count];
                    for (int i = 0; i < count; i++) rate[i] = BitConverter.ToSingle(p, 25 + i * 4);
                    returnRate = rate;
                }
                return true;
            }
            if (msgType != MsgFb) return false;
            // Feedback layout: int result at 0, int case at 4, long dividend at 8, and a ushort
            // round at 24; the 26-byte minimum covers that last field.
            if (p == null || p.Length < 26) return true;
            int res = BitConverter.ToInt32(p, 0);
            int cs = BitConverter.ToInt32(p, 4);
            long div = BitConverter.ToInt64(p, 8);
            int rnd = BitConverter.ToUInt16(p, 24);
            // A negative dividend is clamped to zero before OnFb sees it.
            instance?.OnFb(res, cs, Math.Max(0L, div), rnd);
            return true;
        }

        /// <summary>
        /// Builds the 20-byte body: npc id, event, coin case and an 8-byte bet. The defaults of
        /// case 1 and bet 0 fill the events that carry neither. With no network manager nothing is
        /// sent, but callers still change stage.
        /// </summary>
        private static void Send(int ev, int cs = 1, long betMoney = 0)
        {
            if (NetworkManager.Instance == null) return;
            // npcID, event_type, coinCase, iRandomMoney
            var body = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(instance != null ? instance.npc : 0), 0, body, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(ev), 0, body, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(cs), 0, body, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(betMoney), 0, body, 12, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgReq, body));
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        private static void Say(string text) { RanTradeClient.Refuse(text); }

        // Lines use different placeholders for the number; fill them all.
        private static string Fmt(string template, long number)
        {
            // Every placeholder form is replaced with the same number, grouped by thousands in the
            // current culture, so one call serves any of the templates.
            return template.Replace("%u", number.ToString("N0")).Replace("%1%", number.ToString("N0")).Replace("%d", number.ToString("N0"));
        }

        private void OnFb(int res, int cs, long div, int rnd)
        {
            switch (res)
            {
                case FbOk:
                    // the bet is in; now take the guess
                    Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_OK"));
                    Enter(Stage.Select);
                    break;
                // The stage is set to Wait before Hide, so the Closed handler sends no cancel for
                // a round the server already refused.
                case FbFail:
                    stage = Stage.Wait;
                    if (IsOpen) Hide();
                    break;
                case FbMoneyFail:
                    Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MONEY_FAIL"));
                    bet = 0;
                    Enter(Stage.Bet);
                    break;
                case FbMaxBatting:
                    Say(Fmt(RanGameText.Get("EMMGAME_ODDEVEN_FB_MAXBATTING"), maxBet));
                    bet = 0;
                    Enter(Stage.Bet);
                    break;
                case FbMaxRound:
                    Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MAXROUND"));
                    stage = Stage.Wait;
                    if (IsOpen) Hide();
                    break;
                case FbWin:
                case FbLose:
                    lastWin = res == FbWin;
                    lastCase = cs;
                    // The dividend changes only on a win; after a loss the window closes once the
                    // result pause ends, so the old value is not shown again.
                    if (lastWin) dividend = div;
                    RanAudioManager.Instance?.PlayUISound(lastWin ? "gamblewin" : "gamblelose", 1f);
                    Say(lastWin
                        ? Fmt(RanGameText.Get("EMMGAME_ODDEVEN_FB_WIN"), div)
                        : RanGameText.Get("EMMGAME_ODDEVEN_FB_LOSE"));
                    Enter(Stage.Result);
                    break;
                case FbAgainOk:
                    // The server's round is one higher than the local index. For example, rnd 2
                    // gives round 1 and the label "2 / 5".
                    round = Mathf.Max(0, rnd - 1);
                    Say(Fmt(RanGameText.Get("EMMGAME_ODDEVEN_FB_AGAIN_OK"), rnd));
                    Enter(Stage.Select);
                    break;
                case FbFinishOk:
                    // After the first win, rnd 1 makes round 1, which is below MaxRound, so Again
                    // shows the dividend times rate index 1 (2 with the defaults). With rnd 5 the
                    // window closes.
                    round = rnd;
                    dividend = div;
                    if (round < MaxRound) Enter(Stage.Again);
                    else { stage = Stage.Wait; if (IsOpen) Hide(); }
                    break;
            }
        }

        protected override void BuildContent()
        {
            var bg = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var back = bg.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RanPartyWindowParts.Outline(bg, PanelEdge);

            float w = Design.Width - Design.Pad * 2f;
            // Font sizes scale with the window but keep a floor. For example, at Scale 0.75 the
            // value 16 × 0.75 = 12 is raised to 14.
            int textPx = Mathf.Max(14, Mathf.RoundToInt(16f * Scale));
            int smallPx = Mathf.Max(13, Mathf.RoundToInt(14f * Scale));

            roundText = TextAt(Body, "Round", new Vector4(Design.Pad, 6, w, 20), string.Empty, TextAnchor.MiddleRight, Gold);
            roundText.fontSize = Mathf.Max(12, Mathf.RoundToInt(12f * Scale));

            info = TextAt(Body, "Info", new Vector4(Design.Pad, 22, w, 48), string.Empty, TextAnchor.MiddleCenter, TextOn);
            info.fontSize = textPx;
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(info);

            // bet row
            betRow = Place(Body, "BetRow", new Vector4(Design.Pad, 76, w, 44));
            betLabel = TextAt(betRow, "L", new Vector4(0, 0, 96, 44), RanGameWord.Get("GAMBLE_BETGET", 0), TextAnchor.MiddleLeft, Gold);
            betLabel.fontSize = smallPx;
            betField = Place(betRow, "Field", new Vector4(100, 0, w - 100, 44));
            var fieldImg = betField.gameObject.AddComponent<Image>();
            fieldImg.color = FieldBack;
            // The field must take raycasts so that a tap reaches the RanHudButton added next,
            // which opens the numpad.
            fieldImg.raycastTarget = true;
            RanPartyWindowParts.Outline(betField, PanelEdge);
            betValue = TextAt(betField, "Text", new Vector4(8, 0, w - 100 - 16, 44), string.Empty, TextAnchor.MiddleRight, TextOn);
            betValue.fontSize = textPx;
            var hudBet = betField.gameObject.AddComponent<RanHudButton>();
            hudBet.Id = "gamble_betfield";
            hudBet.Init(fieldImg, null, betValue);
            hudBet.Released += OpenBetPad;

            // running dividend, on its own row when a round is kept
            getRow = Place(Body, "GetRow", new Vector4(Design.Pad, 126, w, 36));
            getLabel = TextAt(getRow, "L", new Vector4(0, 0, 96, 36), RanGameWord.Get("GAMBLE_BETGET", 1), TextAnchor.MiddleLeft, Gold);
            getLabel.fontSize = smallPx;
            getValue = TextAt(getRow, "V", new Vector4(100, 0, w - 108, 36), string.Empty, TextAnchor.MiddleRight, TextOn);
            getValue.fontSize = textPx;

            // the odd/even result and the timer bar
            result = TextAt(Body, "Result", new Vector4(Design.Pad, 76, w, 96), string.Empty, TextAnchor.MiddleCenter, Gold);
            result.fontSize = Mathf.Max(40, Mathf.RoundToInt(48f * Scale));
            result.fontStyle = FontStyle.Bold;

            barBack = Place(Body, "Bar", new Vector4(Design.Pad, 172, w, 12));
            var barBackImg = barBack.gameObject.AddComponent<Image>();
            barBackImg.color = FieldBack;
            barBackImg.raycastTarget = false;
            var fill = Place(barBack, "Fill", new Vector4(0, 0, w, 12));
            barFill = fill.gameObject.AddComponent<Image>();
            barFill.color = BarFill;
            barFill.raycastTarget = false;
            barFill.sprite = RanHudSkin.RectButton;
            barFill.type = Image.Type.Filled;
            barFill.fillMethod = Image.FillMethod.Horizontal;
            barFill.fillOrigin = 0;

            // odd/even pick, centred
            float pairW = 260f, pairX = (Design.Width - pairW) * 0.5f;
            oddBtn = Button("Odd", Tr.Pick("คี่", "Odd"), new Vector4(pairX, 92, 118, 62), BtnBlue, () => OnSelect(true));
            evenBtn = Button("Even", Tr.Pick("คู่", "Even"), new Vector4(pairX + 118 + 24, 92, 118, 62), BtnGreen, () => OnSelect(false));

            // OK | Cancel | Clear along the bottom
            float rowY = Design.Height - Design.ButtonH - Design.Pad;
            float rowW = Design.ButtonW * 3 + 16;
            float rowX = (Design.Width - rowW) * 0.5f;
            okBtn = Button("Ok", RanGameWord.Get("GAMBLE_OKCANCEL", 0), new Vector4(rowX, rowY, Design.ButtonW, Design.ButtonH), BtnGreen, OnOk);
            cancelBtn = Button("Cancel", RanGameWord.Get("GAMBLE_OKCANCEL", 1), new Vector4(rowX + Design.ButtonW + 8, rowY, Design.ButtonW, Design.ButtonH), BtnRed, OnCancel);
            // Clear only acts at betting time, where it empties the bet
            clearBtn = Button("Clear", RanGameWord.Get("GAMBLE_OKCANCEL", 2), new Vector4(rowX + 252, rowY, Design.ButtonW, Design.ButtonH), BtnGrey, () => { if (stage == Stage.Bet) { bet = 0; RefreshBet(); } });

            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
            // When the window closes during an active stage, the server is told to cancel. The
            // stage goes to Wait first, so a second close cannot send a second cancel.
            Closed += () =>
            {
                numpad?.Close();
                if (stage != Stage.Wait) { stage = Stage.Wait; Send(EvCancel, 1); }
            };
        }

        /// <summary>
        /// Wraps the shared rect-button helper with left-aligned captions, then enlarges the
        /// caption font with a floor of 15.
        /// </summary>
        private RectTransform Button(string name, string caption, Vector4 win, Color tint, Action onRelease)
        {
            var btn = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), Body, name, win, caption, tint, onRelease);
            var label = btn.GetComponentInChildren<Text>();
            if (label != null) label.fontSize = Mathf.Max(15, Mathf.RoundToInt(17f * Scale));
            return btn;
        }

        private void Enter(Stage s)
        {
            stage = s;
            stageClock = 0;
            // These local flags hide the bet field inside this method; RefreshBet, called below,
            // still reads the field.
            bool bet = s == Stage.Bet, select = s == Stage.Select, again = s == Stage.Again;
            betRow.gameObject.SetActive(bet);
            // The payout row shows the expected payout in Bet and the kept dividend times the next
            // rate in Again.
            getRow.gameObject.SetActive(bet || again);
            barBack.gameObject.SetActive(bet || select || again);
            okBtn.gameObject.SetActive(bet || again);
            cancelBtn.gameObject.SetActive(bet || select || again);
            clearBtn.gameObject.SetActive(bet);
            oddBtn.gameObject.SetActive(select);
            evenBtn.gameObject.SetActive(select);
            result.gameObject.SetActive(s == Stage.Shuffle || s == Stage.Result);
            // Shows the round as one-based and clamps it to the range 1 to MaxRound. For example,
            // round 0 gives 1 / 5 and round 5 stays at 5 / 5.
            roundText.text = Tr.F("รอบ {0} / {1}", Mathf.Clamp(round + 1, 1, MaxRound), MaxRound);
            // Every stage starts with an empty bar; Update refills it only in the timed stages.
            if (barFill != null) barFill.fillAmount = 0f;

            switch (s)
            {
                case Stage.Bet:
                    info.text = RanGameText.Get("GAMBLE_START_INFO_TEXT");
                    RefreshBet();
                    break;
                case Stage.Select:
                    info.text = RanGameText.Get("GAMBLE_SELECT_INFO_TEXT");
                    break;
                case Stage.Shuffle:
                    info.text = RanGameText.Get("MINIGAME_ODDEVEN_PROCESS_ROLLING");
                    result.text = "...";
                    result.color = TextOn;
                    break;
                case Stage.Result:
                    info.text = RanGameText.Get(lastWin ? "MINIGAME_ODDEVEN_PROCESS_RESULT_WIN" : "MINIGAME_ODDEVEN_PROCESS_RESULT_LOSE");
                    result.text = lastCase == CaseOdd ? Tr.Pick("คี่", "Odd") : Tr.Pick("คู่", "Even");
                    result.color = lastWin ? Good : Bad;
                    break;
                case Stage.Again:
                    info.text = RanGameText.Get("GAMBLE_AGAIN_INFO_TEXT");
                    // the saved dividend times the next round's rate
                    getValue.text = ((long)(dividend * returnRate[Mathf.Clamp(round, 0, returnRate.Length - 1)])).ToString("N0");
                    break;
            }
        }

        private void RefreshBet()
        {
            if (bet > maxBet) bet = maxBet;
            betValue.text = bet > 0 ? bet.ToString("N0") : Tr.Pick("แตะเพื่อใส่เงิน", "tap to enter");
            betValue.color = bet > 0 ? TextOn : new Color(0.6f, 0.62f, 0.66f);
            // The preview always uses the first round's rate. For example, a bet of 1000 × 1.5
            // shows 1,500.
            getValue.text = bet > 0 ? ((long)(bet * returnRate[0])).ToString("N0") : string.Empty;
        }

        private void OpenBetPad()
        {
            if (stage != Stage.Bet || numpad == null) return;
            // The pad's ceiling is the lesser of maxBet and the player's money, with negative
            // money counted as zero. If that ceiling is below the minimum bet, itself at least 1,
            // the pad does not open.
            long cap = Math.Min(maxBet, Math.Max(0, GameSession.Money));
            if (cap < Math.Max(1L, minBet))
            {
                Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MONEY_FAIL"));
                return;
            }
            // The callback stores the chosen amount and refreshes the field and the preview.
            numpad.Open(
                RanGameWord.Get("GAMBLE_BETGET", 0),
                bet > 0 ? bet : Math.Max(1L, minBet),
                cap,
                v => { bet = v; RefreshBet(); },
                Math.Max(1L, minBet),
                null);
        }

        /// <summary>
        /// In Bet, an empty bet opens the pad instead of sending. The cap and the money are checked
        /// again before EvOk, and the window then waits for FbOk or a failure code. In Again, it
        /// waits for FbAgainOk.
        /// </summary>
        private void OnOk()
        {
            if (stage == Stage.Bet)
            {
                if (bet <= 0) { OpenBetPad(); return; }
                if (bet > maxBet) { Say(Fmt(RanGameText.Get("EMMGAME_ODDEVEN_FB_MAXBATTING"), maxBet)); return; }
                if (bet > GameSession.Money) { Say(RanGameText.Get("EMMGAME_ODDEVEN_FB_MONEY_FAIL")); return; }
                Send(EvOk, 1, bet);
                stage = Stage.Wait;
            }
            else if (stage == Stage.Again)
            {
                Send(EvAgainOk);
                stage = Stage.Wait;
            }
        }

        /// <summary>
        /// Ignored in Wait, so each active stage can send at most one cancel.
        /// </summary>
        private void OnCancel()
        {
            if (stage == Stage.Wait) return;
            Send(EvCancel);
            stage = Stage.Wait;
        }

        /// <summary>
        /// The guess is sent and the shaker starts at once without waiting for a reply; the outcome
        /// is requested later, when Update sees the shuffle time run out.
        /// </summary>
        private void OnSelect(bool odd)
        {
            if (stage != Stage.Select) return;
            Send(EvSelect, odd ? CaseOdd : CaseEven);
            RanAudioManager.Instance?.PlayUISound("gambleshuffle", 1f);
            Enter(Stage.Shuffle);
        }

        private void Update()
        {
            if (!IsOpen) return;
            stageClock += UnityEngine.Time.unscaledDeltaTime;
            switch (stage)
            {
                case Stage.Bet:
                case Stage.Select:
                case Stage.Again:
                    // The bar fills in proportion to elapsed time. For example, 30 s into a 60 s
                    // limit shows it half full. The 0.1 s floor prevents a division by zero.
                    if (barFill != null) barFill.fillAmount = Mathf.Clamp01(stageClock / Mathf.Max(0.1f, timeLimit));
                    if (stageClock > timeLimit)
                    {
                        // time-out counts as cancel, so closing cannot strand a round
                        numpad?.Close();
                        // Only the numpad closes here; OnCancel sends the cancel and moves to
                        // Wait, so the window itself stays open.
                        OnCancel();
                    }
                    break;
                case Stage.Shuffle:
                    // the shaker flickers until the shuffle time runs out, then asks for the result
                    result.text = (Mathf.FloorToInt(stageClock * 10f) % 2 == 0) ? Tr.Pick("คี่", "Odd") : Tr.Pick("คู่", "Even");
                    if (stageClock > shuffleTime)
                    {
                        // EvShuffle asks the server for the outcome, which arrives as FbWin or
                        // FbLose and enters Result.
                        Send(EvShuffle);
                        stage = Stage.Wait;
                        result.text = "...";
                    }
                    break;
                case Stage.Result:
                    if (stageClock >= ResultSeconds)
                    {
                        if (lastWin)
                        {
                            // win keeps pooling and leaves the window in waiting state
                            Send(EvFinish);
                            stage = Stage.Wait;
                        }
                        else
                        {
                            // lose ends the round and closes
                            stage = Stage.Wait;
                            Hide();
                        }
                    }
                    break;
            }
        }
    }
}
