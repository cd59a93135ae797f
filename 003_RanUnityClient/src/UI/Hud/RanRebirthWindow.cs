/*
 * Shows a pending death offer from RanDeathClient and lets the player pick one of the revive modes
 * it allows, tested as bit flags 1, 2, 4 and 8. ShowOffer resets per-offer state, picks a default
 * mode, centres only the allowed buttons and may press skill or, for the bot, the necklace at
 * once. Press starts a five-second unscaled countdown, except skill, which sends at once, and
 * SendNow passes the mode to RanDeathClient.SendResurrectReq. Update drives the countdown, the
 * offer's own auto timer and the bot's delayed necklace use. Server feedback (OnFb) unlocks the
 * buttons on failure, and OnCleared drops the offer and hides the window.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
	/// <summary>
	/// วินโดว์คืนชีพ: แสดงเฉพาะโหมดที่ข้อเสนออนุญาต (1 เช็คพอยท์, 2 กู้EXP, 4 สร้อย, 8 สกิล),
	/// นับถอยหลังก่อนส่งคำขอจริง และเลือกโหมดเริ่มต้นเมื่อหมดเวลา; รูปพื้น NOTIFY_MAIN_IMAGE โปร่ง 0.35.
	/// </summary>
	public sealed class RanRebirthWindow : RanAtlasWindow
	{
		protected override string Title { get { return RanGameText.Get("PLAYER_REBIRTH"); } }
		protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
		protected override float HeightFraction { get { return 0.55f; } }
		protected override bool IsDraggable { get { return false; } }
		protected override float BackdropAlpha { get { return 0.35f; } }

		/// <summary>
		/// The mode values double as bit flags for offer.Allows, as the type passed to
		/// SendResurrectReq and as the type compared in OnFb.
		/// </summary>
		private const int ModeCheckpoint = 1;
		private const int ModeRecoverExp = 2;
		private const int ModeItem = 4;
		private const int ModeSkill = 8;

		/// <summary>นับถอยหลังก่อนส่งคำขอคืนชีพจริง (ยกเว้นสกิลที่ส่งทันที).</summary>
		private const float ReviveCountdownSeconds = 5f;
		/// <summary>
		/// Set when the bot wanted the necklace while its item delay was active; Update polls it
		/// and presses the item mode once the delay ends.
		/// </summary>
		private bool botNecklaceAfterCool;

		protected override void BuildContent()
		{
			// Opaque panel over the whole design area; it takes no raycasts, so it never swallows
			// clicks.
			RectTransform frame = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
			Image fr = frame.gameObject.AddComponent<Image>();
			fr.color = PanelBack;
			fr.raycastTarget = false;
			RanPartyWindowParts.Outline(frame, PanelEdge);

			Image main = Art(Body, "REBIRTH_WINDOW_NOTIFY_MAIN_IMAGE");
			if (main != null)
			{
				// The art is made fully transparent when it has no sprite, so a missing sprite
				// draws nothing instead of a white block.
				main.color = new Color(1f, 1f, 1f, main.sprite != null ? 0.35f : 0f);
			}

			question = TextAt(Body, "Question", new Vector4(29f, 30f, 402f, 70f), string.Empty, TextAnchor.MiddleCenter, White);
			// Font sizes scale with the window but keep a floor: at Scale 0.5, 14 × 0.5 = 7 is
			// raised to 9.
			question.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
			question.horizontalOverflow = HorizontalWrapMode.Wrap;
			info = TextAt(Body, "Info", new Vector4(29f, 104f, 402f, 56f), string.Empty, TextAnchor.MiddleCenter, Orange);
			info.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
			info.horizontalOverflow = HorizontalWrapMode.Wrap;
			WrapInside(info, 1);
			caption = TextAt(Body, "Caption", new Vector4(29f, 160f, 402f, 48f), string.Empty, TextAnchor.MiddleCenter, White);
			caption.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * Scale));
			caption.horizontalOverflow = HorizontalWrapMode.Wrap;
			WrapInside(caption, 1);

			// Every button is created at x = 0; ShowOffer hides the modes the offer does not allow
			// and repositions the rest. Word indices 0, 2, 1 label checkpoint, EXP recovery and
			// necklace.
			checkpointButton = Button(
				"Checkpoint",
				RanGameWord.Get("REBIRTH_BUTTON", 0),
				delegate { Press(ModeCheckpoint); },
				out checkpointHb);
			expButton = Button(
				"RecoverExp",
				RanGameWord.Get("REBIRTH_BUTTON", 2),
				delegate { Press(ModeRecoverExp); },
				out expHb);
			itemButton = Button(
				"Necklace",
				RanGameWord.Get("REBIRTH_BUTTON", 1),
				delegate { Press(ModeItem); },
				out itemHb);
			skillButton = Button(
				"SkillRevive",
				Tr.T("ชุบด้วยสกิล"),
				delegate { Press(ModeSkill); },
				out skillHb);
			BuildCountdown();
			// While an offer is still pending, closing the window reopens it, so the player cannot
			// dismiss it without resolving the offer.
			Closed += delegate
			{
				// ยังมีข้อเสนอค้างอยู่ = เปิดหน้าต่างกลับมา
				if (shown != null)
				{
					Show();
				}
			};
		}

		private RectTransform Button(string name, string text, Action onRelease, out RanHudButton hb)
		{
			RectTransform rect = RanPartyWindowParts.RectButton(Place, Scale,
				(p, n, r, c) => TextAt(p, n, r, c, TextAnchor.MiddleLeft, null), Body, name,
				new Vector4(0f, Design.ButtonY, Design.ButtonW, Design.ButtonH), text, Color.white, onRelease);
			// hb may be null if the button has no RanHudButton; SetButtons checks each one before
			// use.
			hb = rect.GetComponent<RanHudButton>();
			return rect;
		}

		private void BuildCountdown()
		{
			countdownRoot = Place(Body, "Countdown", new Vector4(0f, 0f, Design.Width, Design.Height));
			Image overlay = countdownRoot.gameObject.AddComponent<Image>();
			overlay.color = new Color(0.04f, 0.045f, 0.06f, 0.94f);
			// Unlike the panel, this overlay takes raycasts, so it blocks the mode buttons while
			// the countdown runs.
			overlay.raycastTarget = true;
			countdownNumber = TextAt(countdownRoot, "Number", new Vector4(20f, 70f, 420f, 110f), string.Empty,
				TextAnchor.MiddleCenter, new Color(0.95f, 0.30f, 0.26f));
			countdownNumber.fontSize = Mathf.Max(28, Mathf.RoundToInt(86f * Scale));
			countdownNumber.fontStyle = FontStyle.Bold;
			countdownNumber.horizontalOverflow = HorizontalWrapMode.Overflow;
			countdownNumber.verticalOverflow = VerticalWrapMode.Overflow;
			countdownLine = TextAt(countdownRoot, "Line", new Vector4(20f, 182f, 420f, 40f), string.Empty,
				TextAnchor.MiddleCenter, White);
			countdownLine.fontSize = Mathf.Max(10, Mathf.RoundToInt(16f * Scale));
			WrapInside(countdownLine, 1);
			// The overlay stays hidden until Press starts a countdown.
			countdownRoot.gameObject.SetActive(false);
		}
		private Text question;
		private Text info;
		private Text caption;
		private RectTransform countdownRoot;
		private Text countdownNumber;
		private Text countdownLine;
		private RectTransform checkpointButton;
		private RectTransform expButton;
		private RectTransform itemButton;
		private RectTransform skillButton;
		private RanHudButton checkpointHb;
		private RanHudButton expHb;
		private RanHudButton itemHb;
		private RanHudButton skillHb;
		/// <summary>
		/// The offer being shown; null means there is no offer, and the refresh, update and press
		/// paths return early.
		/// </summary>
		private RanDeathClient.Info shown;
		private int defaultAction;
		/// <summary>
		/// Mode already sent or chosen when the auto timer ran out; non-zero blocks Press until
		/// feedback or clearing resets it.
		/// </summary>
		private int pressed;
		/// <summary>
		/// Last whole second shown for the offer's auto timer, so the question text is rebuilt once
		/// per second rather than every frame.
		/// </summary>
		private float lastSecond = -1f;
		private int lastCountdownShown = -1;
		/// <summary>
		/// Mode waiting for the countdown to finish; 0 means no countdown is running.
		/// </summary>
		private int pendingType;
		private float countdownLeft;

		private void OnEnable()
		{
			// The events are static, so the window subscribes only while enabled and does not
			// receive them while disabled.
			RanDeathClient.FbReceived += OnFb;
			RanDeathClient.Cleared += OnCleared;
		}

		private void OnDisable()
		{
			RanDeathClient.FbReceived -= OnFb;
			RanDeathClient.Cleared -= OnCleared;
		}

		public void ShowOffer(RanDeathClient.Info offer)
		{
			if (offer == null)
			{
				return;
			}
			shown = offer;
			pressed = 0;
			lastSecond = -1f;
			botNecklaceAfterCool = false;
			// Drops any countdown overlay left from a previous offer before the new one is laid
			// out.
			CancelCountdown();
			// ลำดับโหมดเริ่มต้น: สกิล > สร้อย > กู้EXP > เช็คพอยท์
			if (offer.Allows(ModeSkill))
			{
				defaultAction = ModeSkill;
			}
			else if (offer.Allows(ModeItem))
			{
				defaultAction = ModeItem;
			}
			else if (offer.Allows(ModeRecoverExp))
			{
				defaultAction = ModeRecoverExp;
			}
			else
			{
				defaultAction = ModeCheckpoint;
			}
			// The AutoRebirth option overrides the priority above whenever checkpoint is allowed.
			if (RanGameOptions.AutoRebirth && offer.Allows(ModeCheckpoint))
			{
				defaultAction = ModeCheckpoint;
			}
			// แสดงเฉพาะปุ่มของโหมดที่ข้อเสนออนุญาต
			var visible = new List<RectTransform>();
			checkpointButton.gameObject.SetActive(offer.Allows(ModeCheckpoint));
			expButton.gameObject.SetActive(offer.Allows(ModeRecoverExp));
			itemButton.gameObject.SetActive(offer.Allows(ModeItem));
			skillButton.gameObject.SetActive(offer.Allows(ModeSkill));
			if (skillButton.gameObject.activeSelf)
			{
				visible.Add(skillButton);
			}
			if (checkpointButton.gameObject.activeSelf)
			{
				visible.Add(checkpointButton);
			}
			if (expButton.gameObject.activeSelf)
			{
				visible.Add(expButton);
			}
			if (itemButton.gameObject.activeSelf)
			{
				visible.Add(itemButton);
			}
			// Centring example: three buttons give 3 × 132 + 2 × 12 = 420, so startX = (460 − 420)
			// × Scale / 2 = 20 × Scale, and each next button sits 144 × Scale further right.
			float totalW = visible.Count * Design.ButtonW + (visible.Count - 1) * Design.Gap;
			float startX = (Design.Width - totalW) * Scale / 2f;
			foreach (RectTransform modeButton in visible)
			{
				modeButton.anchoredPosition = new Vector2(startX, -Design.ButtonY * Scale);
				startX += (Design.ButtonW + Design.Gap) * Scale;
			}
			SetButtons(true);
			RefreshInfo();
			RefreshQuestion();
			Show();
			// ชุบด้วยสกิลได้ = ส่งทันที; บอทใช้สร้อยคืนชีพให้อัตโนมัติ
			if (offer.Allows(ModeSkill))
			{
				Press(ModeSkill);
				return;
			}
			if (RanBotSettings.AutoReviveNecklace && RanBotSettings.Running && offer.Allows(ModeItem))
			{
				// While the necklace is on delay, the bot only notes it; Update presses the
				// necklace once the delay clears.
				if (RanDeathClient.ReviveItemCooling)
				{
					RanHudMobile.Instance?.ShowNotice(RanDeathClient.ReviveItemCoolText);
					RanHudMobile.Instance?.AddChatLine(Tr.T("บอท: สร้อยคืนชีพติดดีเลย์ จะใช้ให้เมื่อพ้นดีเลย์"));
					botNecklaceAfterCool = true;
					return;
				}
				RanHudMobile.Instance?.AddChatLine(Tr.T("บอท: ใช้สร้อยคืนชีพให้อัตโนมัติ"));
				Press(ModeItem);
			}
		}

		private void SetButtons(bool on)
		{
			if (checkpointHb != null)
			{
				checkpointHb.Interactable = on;
			}
			if (skillHb != null)
			{
				skillHb.Interactable = on;
			}
			if (expHb != null)
			{
				expHb.Interactable = on;
			}
			if (itemHb != null)
			{
				itemHb.Interactable = on;
			}
		}

		private void RefreshInfo()
		{
			if (shown == null)
			{
				return;
			}
			// ExpToNext is clamped to at least 1 so the percentages never divide by zero. Example:
			// ExpToNext 10000, DecExp 500, ReExp 200 gives 5% lost and 300 (3%) recoverable.
			long expMax = Math.Max(1L, GameSession.ExpToNext);
			float decPercent = shown.DecExp / (float)expMax * 100f;
			long recoverExp = shown.DecExp - shown.ReExp;
			float recoverPercent = recoverExp / (float)expMax * 100f;
			string curExpText = shown.DecExp.ToString("N0");
			// Falls back to "map " plus the raw id when the catalog cannot resolve the start map.
			string startMap = RanMapCatalog.Resolve(shown.StartMap) ?? ("map " + shown.StartMap);
			switch (defaultAction)
			{
				case ModeRecoverExp:
					info.text = RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_NOTIFY_RECOVERY_EXP", 0), curExpText, decPercent) +
						"\n" + RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_NOTIFY_RECOVERY_EXP", 1),
							recoverExp.ToString("N0"), recoverPercent);
					break;

				case ModeItem:
					info.text = RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_NOTIFY_CURRENT_POS_REBIRTH"), curExpText, decPercent);
					break;

				default:
					info.text = RanGameText.Get("REBIRTH_WINDOW_NOTIFY_CHECK_POS_REBIRTH");
					break;
			}
			// Caption lines are joined with a newline only between entries that are present, so no
			// blank leading line appears.
			var lines = new System.Text.StringBuilder();
			if (shown.Allows(ModeCheckpoint))
			{
				lines.Append(RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_CHECK_POINT", 0), startMap))
					.Append(' ')
					.Append(RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_CHECK_POINT", 1), curExpText, decPercent));
			}
			if (shown.Allows(ModeRecoverExp))
			{
				lines.Append(lines.Length > 0 ? "\n" : string.Empty)
					.Append(RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_RECOVERY_EXP"),
						startMap, shown.ReCost.ToString("N0"), shown.ReExp.ToString("N0")));
			}
			if (shown.Allows(ModeItem))
			{
				lines.Append(lines.Length > 0 ? "\n" : string.Empty)
					.Append(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_CURRENT_POSITION"));
			}
			caption.text = lines.ToString();
		}

		/// <summary>คำถาม + นับถอยหลัง + สถานะรอเซิร์ฟเวอร์.</summary>
		private void RefreshQuestion()
		{
			if (shown == null)
			{
				return;
			}
			// A running countdown takes precedence over the waiting text; seconds are clamped to
			// at least 1, so 0.2 s left still shows 1.
			if (pendingType != 0)
			{
				int seconds = Mathf.Max(1, Mathf.CeilToInt(countdownLeft));
				question.text = Tr.F("ลุกขึ้นในอีก {0} วินาที", seconds);
				if (countdownNumber != null)
				{
					countdownNumber.text = seconds.ToString();
				}
				if (countdownLine != null)
				{
					countdownLine.text = Tr.F("ลุกขึ้นในอีก {0} วินาที", seconds);
				}
				return;
			}
			if (pressed != 0)
			{
				question.text = RanGameText.Get("WAITSERVER_MESSAGE");
				return;
			}
			// Maps the default mode to the AUTO_REBIRTH_ACTION word: necklace → 1, EXP → 2,
			// checkpoint and skill → 0.
			int askType = defaultAction == ModeItem ? 1 : defaultAction == ModeRecoverExp ? 2 : 0;
			float left = shown.AutoLeft;
			question.text = RanGameText.Get("REBIRTH_WINDOW_QUESTION", 0) + "\n" +
				RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_QUESTION", 1),
				Mathf.CeilToInt(left).ToString(),
				RanGameWord.Get("AUTO_REBIRTH_ACTION", askType));
		}

		private void Update()
		{
			if (!IsOpen || shown == null)
			{
				return;
			}
			// กดเองหรือกำลังนับถอยหลังแล้ว ไม่ต้องรอใช้สร้อยให้บอทอีก
			if (botNecklaceAfterCool && (pressed != 0 || pendingType != 0))
			{
				botNecklaceAfterCool = false;
			}
			// พ้นดีเลย์สร้อยแล้ว ใช้สร้อยให้บอท
			if (botNecklaceAfterCool && !RanDeathClient.ReviveItemCooling)
			{
				botNecklaceAfterCool = false;
				if (RanBotSettings.AutoReviveNecklace && RanBotSettings.Running && shown.Allows(ModeItem))
				{
					RanHudMobile.Instance?.AddChatLine(Tr.T("บอท: ใช้สร้อยคืนชีพให้อัตโนมัติ"));
					Press(ModeItem);
				}
			}
			if (pendingType != 0)
			{
				// Unscaled time keeps the countdown running even when Time.timeScale is 0; the
				// text is refreshed only when the shown second changes, and the request is sent
				// once the time reaches zero.
				countdownLeft -= Time.unscaledDeltaTime;
				int seconds = Mathf.Max(1, Mathf.CeilToInt(countdownLeft));
				if (seconds != lastCountdownShown)
				{
					lastCountdownShown = seconds;
					RefreshQuestion();
				}
				if (countdownLeft <= 0f)
				{
					SendNow(pendingType);
				}
				return;
			}
			float sec = Mathf.Ceil(shown.AutoLeft);
			if (sec != lastSecond)
			{
				lastSecond = sec;
				RefreshQuestion();
			}
			// When the offer's auto timer expires, the default mode is recorded as pressed and the
			// buttons lock with the waiting text; no request is sent from here.
			if (shown.AutoLeft <= 0f && pressed == 0)
			{
				pressed = defaultAction;
				SetButtons(false);
				RefreshQuestion();
			}
		}

		private void Press(int type)
		{
			// A press is ignored when there is no offer, a mode was already sent, a countdown is
			// running, or the offer does not allow the mode.
			if (shown == null || pressed != 0 || pendingType != 0 || !shown.Allows(type))
			{
				return;
			}
			// A necklace press during its delay only shows the notice and leaves all state
			// unchanged, so it can be pressed again later.
			if (type == ModeItem && RanDeathClient.ReviveItemCooling)
			{
				RanHudMobile.Instance?.ShowNotice(RanDeathClient.ReviveItemCoolText);
				return;
			}
			// สกิลส่งทันทีโดยไม่นับถอยหลัง
			if (type == ModeSkill)
			{
				SendNow(type);
				return;
			}
			pendingType = type;
			countdownLeft = ReviveCountdownSeconds;
			// Reset to -1 so the first Update after the press always refreshes the number.
			lastCountdownShown = -1;
			SetButtons(false);
			ShowCountdown(true);
			RefreshQuestion();
		}

		private void SendNow(int type)
		{
			// pendingType is cleared before RefreshQuestion, so the question shows the
			// waiting-for-server text instead of the countdown.
			pendingType = 0;
			pressed = type;
			ShowCountdown(false);
			SetButtons(false);
			RefreshQuestion();
			RanDeathClient.SendResurrectReq(type);
		}

		private void CancelCountdown()
		{
			pendingType = 0;
			countdownLeft = 0f;
			lastCountdownShown = -1;
			ShowCountdown(false);
		}

		private void ShowCountdown(bool on)
		{
			if (countdownRoot != null)
			{
				countdownRoot.gameObject.SetActive(on);
			}
		}

		private void OnFb(int type, int result, long re, long cost)
		{
			// A null failure text means success; for EXP recovery with result 1, the recovered
			// amount and its percentage of ExpToNext go to chat.
			string notice = RanDeathClient.FailureText(type, result);
			if (notice == null)
			{
				if (type == ModeRecoverExp && result == 1)
				{
					RanHudMobile.Instance?.AddChatLine(RanItemCustom.Printf(
						RanGameText.Get("REBIRTH_WINDOW_NOTIFY_RECOVERY_EXP", 0), re.ToString("N0"),
						re / (float)Math.Max(1L, GameSession.ExpToNext) * 100f));
				}
				return;
			}
			RanHudMobile.Instance?.ShowNotice(notice);
			// Necklace result 4 shows only as a notice; every other failure is also written to
			// chat.
			if (type != ModeItem || result != 4)
			{
				RanHudMobile.Instance?.AddChatLine(notice);
			}
			// After a failure the window goes back to choosable: no pressed mode, no countdown,
			// buttons enabled.
			pressed = 0;
			CancelCountdown();
			SetButtons(true);
			RefreshQuestion();
		}

		private void OnCleared()
		{
			// shown is cleared before Hide, so the Closed handler does not reopen the window.
			shown = null;
			pressed = 0;
			botNecklaceAfterCool = false;
			CancelCountdown();
			if (IsOpen)
			{
				Hide();
			}
		}

		private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
		private static readonly Color PanelEdge = new Color(0.5f, 0.52f, 0.56f, 1f);
		private static readonly Color White = new Color(0.96f, 0.96f, 0.97f);
		private static readonly Color Orange = new Color(1f, 0.66f, 0.25f);

		/// <summary>ขนาดออกแบบของหน้าต่างและแถวปุ่ม (หน่วยก่อนคูณสเกล).</summary>
		private static class Design
		{
			public const float Width = 460f;
			public const float Height = 290f;
			public const float ButtonW = 132f;
			public const float ButtonH = 52f;
			public const float ButtonY = 214f;
			public const float Gap = 12f;
		}
	}
}
