/*
 * Builds and refreshes the bot settings window, with a full-width start/stop bar on top and two
 * scrolling panels below it. BuildContent lays out the fixed parts once and then calls Rebuild.
 * Rebuild destroys and re-creates every row in both panels from the current RanBotSettings values,
 * so each row reflects saved state at the time it is drawn. Most toggles write straight to
 * RanBotSettings and call Save. The potion, skill and sell-rule rows only raise public events for
 * other code to handle. Update polls the visible mob names once a second and rebuilds the right
 * panel when the list changes.
 */
using System;
using System.Collections.Generic;
using RanUnityClient;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
	/// <summary>
	/// หน้าต่างของบอท — ควบคุม / ยา / เป้าหมาย ในบานเดียว
	/// </summary>
	public sealed class RanBotWindow : RanAtlasWindow
	{
		private RectTransform leftContent;
		private RectTransform rightContent;
		private ScrollRect rightScroll;
		private RanScrollHeld rightHeld;
		private Text runLabel;

		private Image runFace;
		private float nextMobScan;

		private const float ClientW = 560f;
		private const float ClientH = 320f;
		private const float Pad = 10f;
		private const float Gap = 10f;
		private const float RunH = 40f; // แถบเปิด/ปิดเต็มกว้าง
		private const float RowH = 40f;
		private const float RowGap = 5f;
		private const float PanelY = RunH + Gap + Gap; // y เริ่มของพื้นที่ในสอง
		/// <summary>
		/// PanelY works out to 40 + 10 + 10 = 60, so both panels start 60 units below the top of
		/// the client area.
		/// </summary>
		private const float PanelH = ClientH - PanelY - Pad; // = 250
		private const float LeftW = 300f;
		private const float RightW = 230f;

		protected override string Title => "AUTO";
		protected override Vector2 ClientSize => new(ClientW, ClientH);
		protected override float HeightFraction => 0.86f;

		protected override void BuildContent()
		{
			// พื้นทั้งชิ้น
			RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground);

			// The run bar is built before the panels so runFace and runLabel exist before the
			// first PaintRunBar call.
			BuildRunBar();

			// แผงเลื่อนซ้ายและขวา
			leftContent = RanBotWidgets.ScrollPanel(
				Body, Font,
				new Vector4(Pad, PanelY, LeftW, PanelH), Scale, Tr.T("ยา สกิล และพฤติกรรม"),
				out _, out _);

			// Only the right panel keeps its ScrollRect and hold tracker, because Update reads
			// them to avoid rebuilding while the user is touching or flinging that list.
			rightContent = RanBotWidgets.ScrollPanel(
				Body, Font,
				new Vector4(Pad + LeftW + Gap, PanelY, RightW, PanelH), Scale, Tr.T("เป้าหมาย"),
				out rightScroll, out rightHeld);

			Rebuild();
		}

		public override void Show()
		{
			// The order matters: settings are synced first, so the rows drawn by Rebuild and the
			// bar colour show current values.
			base.Show();
			RanBotSettings.Sync();
			Rebuild();
			PaintRunBar();

			if (!RanBotSettings.WholeMap)
			{
				// The range ring only appears when attacking is limited to a radius, matching the
				// WholeMap toggle below.
				RanBotRangeVisualizer.Instance?.Show(RanBotSettings.Range);
			}
		}

		public override void Hide()
		{
			base.Hide();
			// Closing the window uses HideIfNotRunning rather than Hide, so the visualiser makes
			// the decision instead of the ring being removed outright.
			RanBotRangeVisualizer.Instance?.HideIfNotRunning();
		}

		private void BuildRunBar()
		{
			// ปุ่มเดียว สลับข้อความตามสถานะ
			RanHudButton button = RanBotWidgets.Button(
				Body, Font,
				new Vector4(Pad, Pad, ClientW - Pad * 2, RunH), Scale,
				"START",
				new Color(0.12f, 0.50f, 0.26f, 1f),
				() =>
				{
					// Running is flipped first so that PaintRunBar and the Begin/Stop branch both
					// see the new state.
					RanBotSettings.Running = !RanBotSettings.Running;
					PaintRunBar();
					if (RanBotSettings.Running)
					{
						RanAutoBot.Instance?.Begin();
						if (!RanBotSettings.WholeMap)
						{
							RanBotRangeVisualizer.Instance?.Show(RanBotSettings.Range, 4f);
						}
					}
					else
					{
						RanAutoBot.Instance?.Stop();
						RanBotRangeVisualizer.Instance?.HideIfNotRunning();
					}
					RanHudMobile.Instance?.PaintAuto();
					// Touch is called after every other side effect of the toggle, and Save is not
					// called here.
					RanBotSettings.Touch();
				});
			runFace = button.Face;
			runLabel = button.Label;
			PaintRunBar();
		}

		private void PaintRunBar()
		{
			// Guards against being called before BuildRunBar has assigned the button parts.
			if (runFace == null || runLabel == null)
			{
				return;
			}
			bool on = RanBotSettings.Running;
			// The face is red while running (the bar then offers STOP) and green while stopped.
			Color want = on ? new Color(0.68f, 0.20f, 0.20f, 1f) : new Color(0.12f, 0.50f, 0.26f, 1f);
			// The bronze tint is used only when the face currently shows the WindowButtonOn
			// sprite; otherwise the plain colour is set.
			runFace.color = runFace.sprite != null && runFace.sprite == RanHudSkin.WindowButtonOn
				? RanBotWidgets.BronzeTint(want) : want;
			runLabel.text = on ? Tr.T("STOP (หยุดบอท)") : Tr.T("START (เริ่มบอท)");
		}

		public void Rebuild()
		{
			RebuildLeft();
			RebuildRight();
		}

		private void RebuildLeft()
		{
			if (leftContent == null) return;
			// Saves the scroll offset before the rows are destroyed and restores it at the end, so
			// rebuilding does not jump the list back to the top.
			float keep = leftContent.anchoredPosition.y;
			for (int i = leftContent.childCount - 1; i >= 0; i--) Destroy(leftContent.GetChild(i).gameObject);

			float w = RanBotWidgets.PanelInner(LeftW);
			float y = 0f;

			// เปิดวิน ยาข้างบน สกิลข้างล่าง
			RanBotWidgets.Opens(
				leftContent, Font,
				new Vector4(0, y, w, 40), Scale,
				Tr.T("ตั้งค่าใช้ยา"), PotionSummary(),
				() => PotionsPressed?.Invoke());
			// Each standard row moves y down by 40 + 5 = 45 units.
			y += RowH + RowGap;

			RanBotWidgets.Opens(
				leftContent, Font,
				new Vector4(0, y, w, 40), Scale,
				Tr.T("สกิลออโต้"), SkillSummary(),
				() => SkillsPressed?.Invoke());
			y += RowH + RowGap;

			// A section header takes 6 units above it plus 22 below it (a 16-unit label and a
			// 6-unit gap).
			y += 6; RanBotWidgets.Section(leftContent, Font, new Vector4(0, y, w, 16), Scale, Tr.T("พฤติกรรม")); y += 22;
			RanBotWidgets.Check(
				leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("ยืนโจมตีกับที่"),
				() => RanBotSettings.StandStill,
				v => { RanBotSettings.StandStill = v; RanBotSettings.Save(); },
				Tr.T("ไม่เดินไล่ รอมอนเข้ามาเอง"));
			y += RowH + RowGap;
			RanBotWidgets.Check(
				leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("กลับจุดเดิม"),
				() => RanBotSettings.ReturnToAnchor,
				v => { RanBotSettings.ReturnToAnchor = v; RanBotSettings.Save(); },
				Tr.T("โดนลากออกนอกวง/ไม่มีมอนในวง → เดินกลับจุดที่กด START เอง"));
			y += RowH + RowGap;

			RanBotWidgets.Check(
				leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("เก็บของออโต้"),
				() => RanBotSettings.AutoPickup,
				v => { RanBotSettings.AutoPickup = v; RanBotSettings.Save(); },
				Tr.T("เดินไปเก็บของที่ตกในระยะ"));
			y += RowH + RowGap;

			RanBotWidgets.Check(
				leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("ใช้สร้อยคืนชีพออโต้"),
				() => RanBotSettings.AutoReviveNecklace,
				v => { RanBotSettings.AutoReviveNecklace = v; RanBotSettings.Save(); },
				Tr.T("ตายตอนบอททำงาน → ใช้สร้อยที่สวมอยู่ทันที ไม่เสีย EXP"));
			y += RowH + RowGap;

			// ขายของออโต้ เป็นคุณสมบัติพรีเมียม
			long sellLeft = RanAutoSellPass.RemainingSeconds();
			bool premium = sellLeft > 0;
			RanBotWidgets.Check(
				leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("ขายของออโต้ (VIP)"),
				() => RanBotSettings.AutoSell && premium,
				v =>
				{
					if (!premium)
					{
						RanHudMobile.Instance?.ShowNotice(Tr.T("ขายของออโต้: ต้องมีบัตรบอทขายออโต้ในกระเป๋า"));
						// Rebuilding after the refusal redraws the checkbox from the getter, which
						// resets it to unchecked.
						RebuildLeft();
						return;
					}
					RanBotSettings.AutoSell = v;
					if (!v)
					{
						RanAutoSell.Instance?.Cancel();
					}
					RanBotSettings.Save();
					// Rebuilding here adds or removes the sell-rules row and warning, which depend
					// on AutoSell.
					RebuildLeft();
				},
				premium ? Tr.F("บัตร{0} · กระเป๋าเต็ม → ขายทันที", RanAutoSellPass.RemainingText(sellLeft)) : Tr.T("ต้องใช้บัตรบอทขายออโต้ (7/15/30 วัน)"),
				premium);
			y += RowH + RowGap;

			if (premium && RanBotSettings.AutoSell)
			{
				RanBotWidgets.Opens(
					leftContent, Font,
					new Vector4(0, y, w, 40), Scale,
					Tr.T("กฎการขาย"), AutoSellSummary(),
					() => AutoSellPressed?.Invoke());
				y += RowH + RowGap;
				RanBotWidgets.Label(
					leftContent, Font, "SellWarn",
					new Vector4(4, y, w - 8, 26), Scale,
					Tr.T("ขายเฉพาะของที่ได้จากการล่าในรอบบอทนี้ ที่ไม่มีตีบวก"),
					9, TextAnchor.UpperLeft, RanBotWidgets.InkSoft);
				// The warning label is 26 units high plus a 5-unit gap, so it takes 31 units.
				y += 31;
			}

			y += 6; RanBotWidgets.Section(leftContent, Font, new Vector4(0, y, w, 16), Scale, Tr.T("ขอบเขตการโจมตี")); y += 22;
			RanBotWidgets.Check(
				leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("ทั้งหมด (ทั้งแมพ)"),
				() => RanBotSettings.WholeMap,
				v =>
				{
					RanBotSettings.WholeMap = v; RanBotSettings.Save();
					if (v)
					{
						RanBotRangeVisualizer.Instance?.Hide();
					}
					else
					{
						RanBotRangeVisualizer.Instance?.Show(RanBotSettings.Range);
					}

					// Rebuilds so the range slider below appears or disappears with the toggle.
					RebuildLeft();
				});
			y += RowH + RowGap;
			if (!RanBotSettings.WholeMap)
			{
				// The radius can be set from 50 to 2000 and is shown rounded, for example 137.6
				// shows as 138.
				RanBotWidgets.Range(
					leftContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("ระยะจากจุดยืน"), 50f, 2000f,
					RanBotSettings.Range,
					v =>
					{
						RanBotSettings.Range = v; RanBotSettings.Save();
						RanBotRangeVisualizer.Instance?.Show(v);
					},
					v => $"{Mathf.RoundToInt(v)}");
				y += RowH + RowGap;
			}

			// The content height is derived from the final y plus padding, multiplied by Scale
			// like the other sizes passed to the widgets.
			leftContent.sizeDelta = new Vector2(w * Scale, (y + Pad) * Scale);
			leftContent.anchoredPosition = new Vector2(0f, keep);
		}

		private void RebuildRight()
		{
			if (rightContent == null) return;
			float keep = rightContent.anchoredPosition.y;
			for (int i = rightContent.childCount - 1; i >= 0; i--) Destroy(rightContent.GetChild(i).gameObject);

			float w = RanBotWidgets.PanelInner(RightW);
			float y = 0f;
			// Toggling this rebuilds the right panel so the mob rows are redrawn with enabled set
			// to the opposite of AllMonsters.
			RanBotWidgets.Check(
				rightContent, Font, new Vector4(0, y, w, RowH), Scale, Tr.T("มอนสเตอร์ทั้งหมด"),
				() => RanBotSettings.AllMonsters,
				v => { RanBotSettings.AllMonsters = v; RanBotSettings.Save(); RebuildRight(); },
				Tr.T("ไม่สนใจรายชื่อด้านล่าง"));
			y += RowH + RowGap;

			// เลือก ✓ จากมอนที่เห็น เก็บใน AllowedMobs
			listed.Clear();
			foreach (string mob in VisibleMobNames())
			{
				listed.Add(mob);
				// captured holds this row's own name for the two lambdas.
				string captured = mob;
				RanBotWidgets.Check(
					rightContent, Font,
					new Vector4(6, y, w - 6, RowH), Scale, captured,
					() => RanBotSettings.AllowedMobs.Contains(captured),
					v =>
					{
						if (v)
						{
							RanBotSettings.AllowedMobs.Add(captured);
						}
						else
						{
							RanBotSettings.AllowedMobs.Remove(captured);
						}

						RanBotSettings.Save();
					}, enabled: !RanBotSettings.AllMonsters);
				y += RowH + RowGap;
			}

			if (listed.Count == 0)
			{
				RanBotWidgets.Label(
					rightContent, Font, "Empty",
					new Vector4(6, y, w - 6, RowH), Scale,
					Tr.T("ไม่มีมอนสเตอร์ในระยะที่มองเห็น"), 10,
					TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
				y += RowH + RowGap;
			}

			rightContent.sizeDelta = new Vector2(w * Scale, (y + Pad) * Scale);
			rightContent.anchoredPosition = new Vector2(0f, keep);
		}

		/// <summary>
		/// Removes duplicates but keeps the order in which names are first seen. For example, [A,
		/// B, A] becomes [A, B]. An empty list is returned when WorldNet.Instance is null.
		/// </summary>
		private List<string> VisibleMobNames()
		{
			List<string> names = new();
			WorldNet net = WorldNet.Instance;
			if (net == null)
			{
				return names;
			}
			foreach (string name in net.VisibleCrowNames())
			{
				if (!names.Contains(name))
				{
					names.Add(name);
				}
			}
			return names;
		}

		/// <summary>
		/// Example: a keep level of 5 with 2 wanted options gives "Lv5+" followed by "2 options",
		/// joined by two spaces. A keep level of 0 is left out.
		/// </summary>
		private static string AutoSellSummary()
		{
			List<string> parts = new();
			if (RanBotSettings.AutoSellKeepLevel > 0)
			{
				parts.Add(Tr.F("เก็บ Lv{0}+", RanBotSettings.AutoSellKeepLevel));
			}
			parts.Add(RanBotSettings.AutoSellWanted.Count == 0 ? Tr.T("ไม่มีออปชันที่เก็บ") : Tr.F("{0} ออปชัน", RanBotSettings.AutoSellWanted.Count));
			return string.Join("  ", parts);
		}

		/// <summary>
		/// Each gauge appears only when its threshold is above zero. For example, HP 40, MP 0 and
		/// SP 20 give "HP 40%  SP 20%", and all zeros give Off.
		/// </summary>
		private static string PotionSummary()
		{
			List<string> parts = new();
			if (RanBotSettings.HpPercent > 0)
			{
				parts.Add($"HP {RanBotSettings.HpPercent}%");
			}
			if (RanBotSettings.MpPercent > 0)
			{
				parts.Add($"MP {RanBotSettings.MpPercent}%");
			}
			if (RanBotSettings.SpPercent > 0)
			{
				parts.Add($"SP {RanBotSettings.SpPercent}%");
			}

			return parts.Count == 0 ? Tr.Pick("ปิด", "Off") : string.Join("  ", parts);
		}

		private static string SkillSummary()
		{
			int count = 0;
			// A slot counts as set when group or bar is nonzero. Three such slots show as 3 out of
			// the fixed 20.
			foreach ((int group, int bar) in RanBotSettings.Skills)
			{
				if (group != 0 || bar != 0)
				{
					count++;
				}
			}

			return count == 0 ? Tr.Pick("ปิด", "Off") : Tr.F("{0}/{1} สกิล", count, 20);
		}

		private void Update()
		{
			// แตะรายชื่อในมือ ให้แถวอยู่นิ่ง ๆ
			if (!IsOpen || Time.time < nextMobScan)
			{
				return;
			}

			// The next scan is scheduled before the hold and scroll checks, so a blocked scan is
			// retried one second later rather than every frame.
			nextMobScan = Time.time + 1f;
			if (rightHeld != null && rightHeld.Held)
			{
				return;
			}

			// A squared velocity above 1 means the list is still moving, so the rebuild waits.
			if (rightScroll != null && rightScroll.velocity.sqrMagnitude > 1f)
			{
				return;
			}

			List<string> now = VisibleMobNames();
			// Any change in count or order rebuilds the right panel. The same names in the same
			// order leave the rows untouched.
			if (now.Count != listed.Count)
			{
				RebuildRight();
				return;
			}
			for (int i = 0; i < now.Count; i++)
			{
				if (now[i] != listed[i])
				{
					RebuildRight();
					return;
				}
			}
		}

		/// <summary>
		/// Filled only by RebuildRight and read only by Update.
		/// </summary>
		private readonly List<string> listed = new();
		/// <summary>
		/// These are raised by the rows in the left panel. The window itself opens nothing in
		/// response.
		/// </summary>
		public event Action PotionsPressed;
		public event Action SkillsPressed;
		public event Action AutoSellPressed;
	}
}
