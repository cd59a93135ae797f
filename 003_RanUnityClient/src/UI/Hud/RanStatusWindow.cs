/*
 * Builds and drives a three-panel character status window from code-drawn boxes, outlines and
 * text, with no image art. BuildContent lays out a left panel of stat rows with +/- staging
 * controls, a middle panel of derived combat values and resistances, and a right panel of
 * additional options, keeping a Text handle for each value so the public Set methods can update it
 * later. Stat points are staged in a pending array against freePoints from SetAttributes; Raise,
 * Lower, ResetPending and Hide edit it, Repaint redraws it, and PendingChanged reports it. Apply
 * asks for confirmation and raises StatApplyPressed with a copy of the batch, while Update drives
 * hold-to-repeat buttons and times out the lazily built tooltip.
 */
using RanUnityClient.World;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Sizes in this class are design units; Line and ShowTip multiply them by the base window's
    /// Scale when applying them.
    /// </summary>
    public sealed class RanStatusWindow : RanAtlasWindow
    {
        // A STATUS window split into three panels with no image art,
        // all drawn in code.
        private static class Design
        {
            /// <summary>
            /// The three panels share this height, and their x ranges (0–230, 236–466, 472–700)
            /// leave 6-unit gutters between them.
            /// </summary>
            public const float Width = 700, Height = 336;

            public const float LeftX = 0, LeftW = 230;
            public const float MidX = 236, MidW = 230;
            public const float RightX = 472, RightW = 228;

            public const float TitleY = 4, TitleH = 18;

            public const float PointRowY = 26, PointRowH = 28;

            /// <summary>
            /// Stat row n starts at StatY + n * (StatRowH + StatRowGap), so the five drawn rows
            /// start at 60, 99, 138, 177 and 216, and the last ends at 252, above the action
            /// buttons at ActionY 265.
            /// </summary>
            public const float StatY = 60, StatRowH = 36, StatRowGap = 3;
            public const float StatNameX = 12, StatNameW = 36;
            public const float StatBaseX = 48, StatBaseW = 52;
            public const float StatTopH = 19;
            /// <summary>
            /// The bonus line and the pending tag sit 18 units below the row top, so they overlap
            /// the 19-unit top line by one unit.
            /// </summary>
            public const float StatSubY = 18, StatSubH = 16;
            public const float StatPendX = 100, StatPendW = 44;
            /// <summary>
            /// The row box starts at x 8 and is 138 wide, ending at 146, so the 34-wide plus and
            /// minus buttons span 152–186 and 190–224 inside the 230-wide left panel.
            /// </summary>
            public const float StatPlusX = 152, StatMinusX = 190;
            public const float StatButtonW = 34;
            public const int StatRowsDrawn = 5; // the Int row carries no controls

            public const float ActionY = 265, ActionH = 36;

            /// <summary>
            /// Derived rows are 21 apart from y 26, so the eleven rows end at 26 + 11 * 21 = 257,
            /// just above the resist box drawn at 262.
            /// </summary>
            public const float TableY = 26, TableRowH = 21;
            public const float TableLabelX = 8, TableLabelW = 110;
            public const float TableValueX = 118, TableValueW = 50;
            public const float TableDashX = 170, TableDashW = 16;
            public const float TableItemX = 188, TableItemW = 36;

            /// <summary>
            /// Resists are laid out in two columns, so the five named resists take three rows, at
            /// 266, 285 and 304.
            /// </summary>
            public const float ResistY = 266, ResistRowH = 19;

            /// <summary>
            /// Sixteen option rows, 19 apart from y 26, end at 26 + 16 * 19 = 330, inside the 336
            /// body height.
            /// </summary>
            public const float OptY = 26, OptRowH = 19;
            public const float OptLabelX = 8, OptLabelW = 135;
            public const float OptAX = 143, OptAW = 48;
            public const float OptBX = 193, OptBW = 30;
        }

        /// <summary>
        /// Position of Int in the parallel stat arrays; BuildStatBlock skips it, so its statBase
        /// entry stays null and Repaint passes over it.
        /// </summary>
        private const int IntStatIndex = 3;

        private static readonly Color PanelBack = new Color(0.100f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.500f, 0.520f, 0.560f, 1f);
        private static readonly Color BoxBack = new Color(0.055f, 0.060f, 0.070f, 1f);
        private static readonly Color BoxEdge = new Color(0.400f, 0.420f, 0.460f, 1f);
        private static readonly Color TextOn = new Color(0.960f, 0.960f, 0.970f);
        private static readonly Color TextDim = new Color(0.620f, 0.630f, 0.660f);
        private static readonly Color Gold = new Color(1.000f, 0.860f, 0.360f);
        // Action buttons (Reset / Send) use a dark red rather than bright
        // primary red.
        private static readonly Color ActionRed = new Color(0.620f, 0.130f, 0.130f, 1f);
        private static readonly Color Rising = new Color(0.300f, 0.850f, 0.320f);
        private static readonly Color TipBlue = new Color(0.5294118f, 0.80784315f, 0.98039216f);

        /// <summary>
        /// StatNames, StatKeys, StatTipKeys and the six-slot state arrays below share one stat
        /// order, and the argument order of SetAttributes follows it.
        /// </summary>
        private static readonly string[] StatNames =
        {
            "Pow", "Dex", "Spi", "Int", "Str", "Stm",
        };

        private static readonly string[] StatKeys =
        {
            "POW", "DEX", "SPI", "INT", "STR", "STA",
        };

        /// <summary>
        /// Indexed by row number: SetCombatStats fills rows 0–7 and SetVitals fills rows 8–10, so
        /// DerivedTipKeys must keep the same length and order.
        /// </summary>
        private static readonly string[] DerivedRows =
        {
            "ความแรงต่ำสุด", "ความแรงสูงสุด", "ป้องกัน", "ถนัด", "เล็ง",
            "พลังงาน", "แม่นยำ", "หลบหลีก", "HP", "MP", "SP",
        };

        private static readonly string[] DerivedTipKeys =
        {
            "CHARACTER_WINDOW_ATTACK_MIN_TOOLTIP", "CHARACTER_WINDOW_ATTACK_MAX_TOOLTIP",
            "CHARACTER_WINDOW_DEFENSE_TOOLTIP", "CHARACTER_WINDOW_FIGHT_TOOLTIP",
            "CHARACTER_WINDOW_SHOOT_TOOLTIP", "CHARACTER_WINDOW_STAMINA_TOOLTIP",
            "CHARACTER_WINDOW_HIT_TOOLTIP", "CHARACTER_WINDOW_AVOID_TOOLTIP",
            "CHARACTER_WINDOW_HP_TOOLTIP", "CHARACTER_WINDOW_MP_TOOLTIP",
            "CHARACTER_WINDOW_SP_TOOLTIP",
        };

        /// <summary>
        /// The null slot lines up with Int, which has no row; TipZone returns early on a null key.
        /// </summary>
        private static readonly string[] StatTipKeys =
        {
            "CHARACTER_WINDOW_POW_TOOLTIP", "CHARACTER_WINDOW_DEX_TOOLTIP",
            "CHARACTER_WINDOW_SPI_TOOLTIP", null,
            "CHARACTER_WINDOW_STR_TOOLTIP", "CHARACTER_WINDOW_STA_TOOLTIP",
        };

        /// <summary>
        /// Parallel to ResistRows. SetCombatStats writes the rows in this order (fire, poison,
        /// cold, spirit, electric), not in the order of its own arguments.
        /// </summary>
        private static readonly string[] ResistTipKeys =
        {
            "CHARACTER_WINDOW_FIRE_RESIST_TOOLTIP",
            "CHARACTER_WINDOW_POISON_RESIST_TOOLTIP",
            "CHARACTER_WINDOW_COLD_RESIST_TOOLTIP",
            "CHARACTER_WINDOW_SPIRIT_RESIST_TOOLTIP",
            "CHARACTER_WINDOW_ELECTRIC_RESIST_TOOLTIP",
            null,
        };

        /// <summary>
        /// BuildResistBlock skips the blank sixth entry, so resistValue[5] stays null and SetResist
        /// ignores row 5.
        /// </summary>
        private static readonly string[] ResistRows =
        {
            "ไฟ", "พิษ", "น้ำแข็ง", "เทพย์", "ไฟฟ้า", "",
        };

        /// <summary>
        /// Each index here is also the row argument of SetOption, and OptionTipKeys and
        /// OptionIsPercent must keep the same length of sixteen.
        /// </summary>
        private static readonly string[] OptionRows =
        {
            "คริติคอล", "Strike Hit", "ความเร็วในการเคลื่อนที่",
            "ความเร็วในการโจมตี", "EXP", "ฟื้นฟู HP", "ฟื้นฟู MP", "ฟื้นฟู SP",
            "ฟื้นฟู CP", "น้ำยา HP", "น้ำยา MP", "น้ำยา SP",
            "ความแรง % (ของสวม)", "ป้องกัน % (ของสวม)",
            "แม่นยำ % (ของสวม)", "หลบหลีก % (ของสวม)",
        };

        // Additional-options label tooltips, one per OptionRows entry. The
        // trailing four (% of worn gear) have no key.
        private static readonly string[] OptionTipKeys =
        {
            "CHARACTER_WINDOW_ADDITION_CRITICAL_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_CRUSHING_BLOW_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_MOVE_SPEED_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_ATK_SPEED_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_EXP_MULTIPLE_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_PER_HP_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_PER_MP_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_PER_SP_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_PER_CP_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_INT_HP_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_INT_MP_TOOLTIP",
            "CHARACTER_WINDOW_ADDITION_INC_INT_SP_TOOLTIP",
            null, null, null, null,
        };

        // Rows whose values render with a literal % suffix; the potion
        // rows show plain numbers.
        private static readonly bool[] OptionIsPercent =
        {
            true, true, true, true, true,
            true, true, true, false, false, false, false,
            true, true, true, true,
        };

        /// <summary>
        /// Points staged per stat and not yet sent. Remaining subtracts their sum from freePoints,
        /// and PendingChanged hands out this array itself, not a copy.
        /// </summary>
        private readonly int[] pending = new int[6];
        /// <summary>
        /// The last stat values reported by SetAttributes; a change in any of them is taken to mean
        /// the staged batch was accepted.
        /// </summary>
        private readonly int[] committed = new int[6];
        /// <summary>
        /// itemShare and setShare hold bonuses per stat, and Repaint shows each one only when it is
        /// above zero, on the line under the base value.
        /// </summary>
        private readonly int[] itemShare = new int[6];
        private readonly int[] setShare = new int[6];
        /// <summary>
        /// Text handles for each stat row. The Int slot is never created, so these stay null there.
        /// </summary>
        private readonly Text[] statBase = new Text[6];
        private readonly Text[] statItem = new Text[6];
        private readonly Text[] statTotal = new Text[6];
        private readonly Text[] statPendTag = new Text[6];
        /// <summary>
        /// One handle per DerivedRows entry: the value here, and the arrow and magnitude columns
        /// that SetDerivedDelta writes.
        /// </summary>
        private readonly Text[] derivedValue = new Text[DerivedRows.Length];
        // Green ▲ / red ▼ / grey - marking which derived rows the pending
        // stats are about to raise or lower.
        private readonly Text[] derivedArrow = new Text[DerivedRows.Length];
        private readonly Text[] derivedItem = new Text[DerivedRows.Length];
        private readonly Text[] resistValue = new Text[ResistRows.Length];
        /// <summary>
        /// Option columns: A holds the own value and B the value from items, both formatted by
        /// SetOption.
        /// </summary>
        private readonly Text[] optionA = new Text[OptionRows.Length];
        private readonly Text[] optionB = new Text[OptionRows.Length];
        private Text pointText;
        private Text nameText;

        /// <summary>
        /// Unspent points as last reported by SetAttributes; the staged totals are measured against
        /// it.
        /// </summary>
        private int freePoints;

        /// <summary>
        /// Raised after each change to pending with the live array, so subscribers see any later
        /// edits to it.
        /// </summary>
        public event Action<int[]> PendingChanged;
        /// <summary>
        /// Raised with a cloned snapshot of the staged points once the player confirms, or straight
        /// away when no message box instance exists.
        /// </summary>
        public event Action<int[]> StatApplyPressed;

        protected override string Title => "STATUS";
        protected override Vector2 ClientSize =>
            new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.88f;

        // Stat tooltip hover state: a tip shows while the cursor is on a
        // labelled zone.
        private RectTransform tipRoot;
        private Text tipLabel;
        /// <summary>
        /// Key of the tip now shown, cleared by HideTip; a press on the same zone uses it to toggle
        /// that tip off.
        /// </summary>
        private string tipKey;
        /// <summary>
        /// True while the cursor is over a tip zone. It keeps Update from timing the tip out and
        /// keeps a press from closing it.
        /// </summary>
        private bool tipHover;
        /// <summary>
        /// ShowTip sets this eight seconds ahead on the unscaled clock, so the timeout still runs
        /// when timeScale is zero.
        /// </summary>
        private float tipUntil;

        /// <summary>
        /// Builds the three panels, then fills them. The Build methods store the Text handles that
        /// the setters and Repaint write to later.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform left = Panel(Body, "Left", Design.LeftX, 0,
                Design.LeftW, Design.Height);
            RectTransform mid = Panel(Body, "Mid", Design.MidX, 0,
                Design.MidW, Design.Height);
            RectTransform right = Panel(Body, "Right", Design.RightX, 0,
                Design.RightW, Design.Height);

            BuildStatBlock(left);
            BuildDerivedTable(mid);
            BuildResistBlock(mid);
            BuildOptionPanel(right);
        }

        /// <summary>
        /// Lays out the left panel: the title, the free-point badge with its help zone, five stat
        /// rows with +/- buttons, and the Reset and Send buttons.
        /// </summary>
        private void BuildStatBlock(RectTransform parent)
        {
            // A small dot before the section title.
            Image hdrDot = Place(parent, "StatDot", new Vector4(8, 8, 10, 10))
                .gameObject.AddComponent<Image>();
            hdrDot.color = TextOn;
            hdrDot.raycastTarget = false;
            nameText = Line(parent, "StatTitle", 24, 4, 198, 18,
                Tr.T("ความสามารถ"), TextAnchor.MiddleLeft, TextOn, 12);
            nameText.fontStyle = FontStyle.Bold;

            // Free-point badge: label, ? help and the readout box.
            Box(parent, "PointLabelBox", 8, Design.PointRowY, 66, Design.PointRowH);
            Line(parent, "PointLabel", 8, Design.PointRowY, 66, Design.PointRowH, Tr.T("แต้ม"),
                TextAnchor.MiddleCenter, TextDim, 12);
            Box(parent, "PointHelpBox", 80, Design.PointRowY, 30, Design.PointRowH);
            Line(parent, "PointHelp", 80, Design.PointRowY, 30, Design.PointRowH, "?",
                TextAnchor.MiddleCenter, TextOn, 12);
            TipZone(parent, 80, Design.PointRowY, 30, Design.PointRowH,
                "CHARACTER_WINDOW_POINT_QUESTION_BUTTON", 350f);
            Box(parent, "PointBox", 116, Design.PointRowY, 106, Design.PointRowH);
            pointText = Line(parent, "PointValue", 116, Design.PointRowY, 106, Design.PointRowH, "0",
                TextAnchor.MiddleCenter, Gold, 15);
            pointText.fontStyle = FontStyle.Bold;

            // row counts drawn rows apart from i, so skipping Int leaves no gap: Str takes the
            // fourth slot at y 177 and Stm the fifth at 216.
            int row = 0;
            for (int i = 0; i < StatNames.Length; i++)
            {
                if (i == IntStatIndex)
                {
                    // Int has no row and no +/- controls.
                    continue;
                }

                float y = Design.StatY + row * (Design.StatRowH + Design.StatRowGap);
                row++;
                string stat = StatNames[i];

                // Per-row cell with a 1px grey border.
                Box(parent, "StatBox" + i, 8, y, 138, 36);

                Line(parent, "StatName" + i, Design.StatNameX, y, Design.StatNameW, Design.StatTopH,
                    stat, TextAnchor.MiddleLeft, TextDim, 11);
                // The zone is 44 wide and spans the full 36-unit row height, so it covers the stat
                // name and the bonus line beneath it.
                TipZone(parent, Design.StatNameX, y, 44, Design.StatRowH, StatTipKeys[i], 300f);
                statBase[i] = Line(parent, "StatBase" + i, Design.StatBaseX, y, Design.StatBaseW,
                    Design.StatTopH, "0", TextAnchor.MiddleRight, TextOn, 12);
                statBase[i].fontStyle = FontStyle.Bold;
                // Item / set bonuses ride in a second line under the figure
                // instead of a third column.
                statItem[i] = Line(parent, "StatItem" + i, Design.StatNameX, y + Design.StatSubY, 88, Design.StatSubH,
                    string.Empty, TextAnchor.MiddleLeft, Rising, 10);
                statTotal[i] = Line(parent, "StatTotal" + i, Design.StatPendX, y, Design.StatPendW,
                    Design.StatTopH, string.Empty, TextAnchor.MiddleRight,
                    Rising, 12);
                statTotal[i].fontStyle = FontStyle.Bold;
                statPendTag[i] = Line(parent, "StatPendTag" + i, 94, y + Design.StatSubY, 50,
                    Design.StatSubH, string.Empty, TextAnchor.MiddleRight, Rising,
                    10);

                // A per-iteration copy for the lambdas; a for-loop variable is shared across
                // iterations, so capturing i directly would give every button the final index.
                int index = i;
                // +/- buttons, click-repeatable while held.
                ActionBox(parent, "StatPlus" + i, Design.StatPlusX, y, Design.StatButtonW,
                    Design.StatRowH, "+", BoxBack, TextOn, () => Raise(index));
                ActionBox(parent, "StatMinus" + i, Design.StatMinusX, y, Design.StatButtonW,
                    Design.StatRowH, "-", BoxBack, TextOn, () => Lower(index));
            }

            // Two 103-wide buttons at x 8 and 119 leave an 8-unit gap between them and end at 222.
            float actionW = 103;
            ActionBox(parent, "StatReset", 8, Design.ActionY, actionW,
                Design.ActionH, Tr.T("รีเซ็ต"), ActionRed, TextOn, onPress: ResetPending);
            // Apply is passed as a method group so that the press handler in ActionBox can
            // recognise it by delegate equality and skip hold repeat.
            ActionBox(parent, "StatApply", 16 + actionW, Design.ActionY, actionW,
                Design.ActionH, Tr.T("ยืนยัน"), ActionRed, TextOn, onPress: Apply);
        }

        /// <summary>
        /// Builds the eleven-row derived table. Each row has a label with a tip zone, a value, a
        /// trend arrow and a delta column, starting as 0, - and 0.
        /// </summary>
        private void BuildDerivedTable(RectTransform parent)
        {
            // Header sub-header has no drawn divider.
            Line(parent, "TableTitle", 8, 4, 214, 18, Tr.T("ค่าพลัง"),
                TextAnchor.MiddleLeft, TextOn, 12).fontStyle = FontStyle.Bold;

            for (int i = 0; i < DerivedRows.Length; i++)
            {
                float y = Design.TableY + i * Design.TableRowH;
                Line(parent, "DerivedLabel" + i, Design.TableLabelX, y,
                    Design.TableLabelW, Design.TableRowH, Tr.T(DerivedRows[i]), TextAnchor.MiddleLeft,
                    TextDim, 11);
                TipZone(parent, Design.TableLabelX, y, Design.TableLabelW, Design.TableRowH, DerivedTipKeys[i], 300f);
                derivedValue[i] = Line(parent, "DerivedValue" + i, Design.TableValueX, y,
                    Design.TableValueW, Design.TableRowH, "0", TextAnchor.MiddleRight,
                    TextOn, 11);
                derivedArrow[i] = Line(parent, "DerivedArrow" + i, Design.TableDashX, y,
                    Design.TableDashW, Design.TableRowH, "-", TextAnchor.MiddleCenter,
                    TextDim, 11);
                derivedItem[i] = Line(parent, "DerivedItem" + i, Design.TableItemX, y,
                    Design.TableItemW, Design.TableRowH, "0", TextAnchor.MiddleRight,
                    TextDim, 11);
            }
        }

        /// <summary>
        /// Draws the resist block below the derived table in the same middle panel.
        /// </summary>
        private void BuildResistBlock(RectTransform parent)
        {
            // A grey 1px cell border is the only visual group of the
            // resist rows.
            Box(parent, "ResistBox", 8, 262, 214, 65);
            // Two-column layout: columns at x 12 and 12 + 103, rows at
            // ResistY + row * ResistRowH.
            float colWidth = 103;
            for (int i = 0; i < ResistRows.Length; i++)
            {
                if (string.IsNullOrEmpty(ResistRows[i]))
                {
                    continue;
                }

                // Columns fill row by row. For i = 3 (spirit), col 1 and row 1 give x = 12 + 103 =
                // 115 and y = 266 + 19 = 285.
                int col = i % 2;
                int row = i / 2;
                float x = 12 + col * colWidth;
                float y = Design.ResistY + row * Design.ResistRowH;
                // The label takes 55% of the column, about 56.65 units, and the value the next
                // 40%, leaving 5% as a gap.
                Line(parent, "ResistLabel" + i, x, y, colWidth * 0.55f,
                    Design.ResistRowH, Tr.T(ResistRows[i]), TextAnchor.MiddleLeft,
                    TextDim, 11);
                TipZone(parent, x, y, colWidth * 0.55f, Design.ResistRowH, ResistTipKeys[i], 300f);
                resistValue[i] = Line(parent, "ResistValue" + i,
                    x + colWidth * 0.55f, y, colWidth * 0.4f, Design.ResistRowH, "0",
                    TextAnchor.MiddleRight, TextOn, 11);
            }
        }

        /// <summary>
        /// Builds the right panel: a title with a ? help zone, then sixteen option rows.
        /// </summary>
        private void BuildOptionPanel(RectTransform parent)
        {
            // Option list: label, own value and item value per row, rows at
            // y = 26 + row * 19.
            Line(parent, "OptTitle", 8, Design.TitleY, 196, Design.TitleH,
                Tr.T("ออพชั่นเพิ่มเติม"), TextAnchor.MiddleLeft, TextOn,
                12).fontStyle = FontStyle.Bold;
            Line(parent, "OptHelp", 204, Design.TitleY, 16, Design.TitleH,
                "?", TextAnchor.MiddleCenter, TextOn, 11);
            // The zone covers x 196–226 and reaches 2 units above and below the title line, a
            // larger hit area than the 16 by 18 drawn ?.
            TipZone(parent, 196, Design.TitleY - 2, 30, Design.TitleH + 4,
                "CHARACTER_ADDITION_WINDOW_POINT_QUESTION_BUTTON", 360f);

            for (int i = 0; i < OptionRows.Length; i++)
            {
                float y = Design.OptY + i * Design.OptRowH;
                // Percent rows start out showing "0.00%".
                string placeholder = OptionIsPercent[i] ? "0.00%" : "0";

                Line(parent, "OptLabel" + i, Design.OptLabelX, y, Design.OptLabelW,
                    Design.OptRowH, Tr.T(OptionRows[i]), TextAnchor.MiddleLeft, TextDim,
                    11);
                TipZone(parent, Design.OptLabelX, y, Design.OptLabelW, Design.OptRowH, OptionTipKeys[i], 300f);
                optionA[i] = Line(parent, "OptA" + i, Design.OptAX, y,
                    Design.OptAW, Design.OptRowH,
                    placeholder,
                    TextAnchor.MiddleRight, TextOn, 11);
                optionB[i] = Line(parent, "OptB" + i, Design.OptBX, y,
                    Design.OptBW, Design.OptRowH,
                    placeholder,
                    TextAnchor.MiddleRight, TextDim, 11);
            }
        }

        // An invisible hit zone over a label: hovering shows its help tip,
        // and a press toggles it for touch / click.
        private void TipZone(RectTransform panel, float x, float y,
            float w, float h, string key, float width)
        {
            // Rows whose key is null or empty get no zone at all, so they neither show nor catch
            // tips.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            RectTransform zone = Place(panel, "Tip_" + key,
                new Vector4(x, y, w, h));
            Image hit = zone.gameObject.AddComponent<Image>();
            // Fully transparent but still a raycast target, so the zone receives pointer events
            // without drawing anything.
            hit.color = new Color(0, 0, 0, 0);
            hit.raycastTarget = true;

            // The zone's window-relative left edge (panel + zone x).
            float bx = panel.anchoredPosition.x / Scale + x;

            // Hover enter/exit show and hide the tip, and a press toggles
            // it for the touch / mouse click path.
            RanHudButton hover = zone.gameObject.AddComponent<RanHudButton>();
            hover.Id = "tip_" + key;
            hover.Init(hit, null, null);
            // A press closes the tip only when this zone's tip is open and nothing is hovering, as
            // on touch. With a mouse, hover has already set tipHover, so a click shows the tip
            // again and restarts its timeout.
            hover.Pressed += () =>
            {
                if (tipKey == key && tipRoot != null
                    && tipRoot.gameObject.activeSelf && !tipHover)
                {
                    HideTip();
                }
                else
                {
                    ShowTip(key, bx, y, h, width);
                }
            };
            // tipHover is set before the tip is shown, so Update will not time it out while the
            // cursor stays on the zone.
            hover.HoverEntered += () =>
            {
                tipHover = true;
                ShowTip(key, bx, y, h, width);
            };
            // Leaving any zone hides the current tip, whichever zone it was opened from.
            hover.HoverExited += () =>
            {
                tipHover = false;
                HideTip();
            };
        }

        /// <summary>
        /// Creates the tip once, lazily from ShowTip. A single panel serves every zone and is moved
        /// and resized on each show.
        /// </summary>
        private void BuildTip()
        {
            // Dark tip body with a gold 1px border and a wrapping label.
            tipRoot = Place(Body, "StatTip", new Vector4(0, 0, 300, 40));
            Image back = tipRoot.gameObject.AddComponent<Image>();
            back.color = new Color(0.06f, 0.065f, 0.08f, 0.97f);
            // The body is a raycast target, so a click on it reaches tipClose instead of passing
            // to the controls underneath.
            back.raycastTarget = true;
            Outline(tipRoot, Gold);

            tipLabel = Line(tipRoot, "Text", 8, 6, 284, 28, string.Empty,
                TextAnchor.UpperLeft, TipBlue, 11);
            tipLabel.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Touch and mouse can both tap/click the tip to dismiss it.
            RanHudButton tipClose = tipRoot.gameObject.AddComponent<RanHudButton>();
            tipClose.Id = "stattipclose";
            tipClose.Init(back, null, tipLabel);
            tipClose.Pressed += HideTip;

            // Starts hidden; ShowTip activates it.
            tipRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Gathers the tip text, builds the tip if needed, sizes it to the wrapped text and places
        /// it by the zone. x, y and h are the zone's design-unit rectangle, and width is the tip
        /// body width.
        /// </summary>
        private void ShowTip(string key, float x, float y, float h, float width)
        {
            // A tip body spans one or more text rows; render every row.
            // Keys without suffixed rows fall back to the bare key.
            int lines = RanGameText.LineCount(key);
            var sb = new StringBuilder();
            for (int line = 0; line < lines; line++)
            {
                if (line > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(RanGameText.Get(key, line));
            }

            if (lines <= 0)
            {
                sb.Append(RanGameText.Get(key));
            }

            // An empty result returns before anything else, so a tip already open for another key
            // stays as it is.
            if (sb.Length == 0)
            {
                return;
            }

            if (tipRoot == null)
            {
                BuildTip();
            }

            RectTransform textXform = (RectTransform)tipLabel.transform;
            // The label width is set before the text so that preferredHeight below is measured
            // with wrapping at that width; the 20-unit height is only provisional.
            textXform.sizeDelta = new Vector2((width - 16f) * Scale, 20f * Scale);
            tipLabel.text = sb.ToString();
            // Tip body width is fixed; height comes from the preferred size
            // of the top-anchored label, converted back to window px plus
            // the insets.
            float h2 = (tipLabel.preferredHeight / Mathf.Max(0.01f, Scale)) + 12f;
            // Example at Scale 1 and width 300: a preferred height of 40 gives h2 = 52, a 300 by
            // 52 body and a 284 by 40 label inside the 8 and 6 unit insets.
            tipRoot.sizeDelta = new Vector2(width * Scale, h2 * Scale);
            textXform.sizeDelta = new Vector2((width - 16f) * Scale, (h2 - 12f) * Scale);

            // Left-aligned with the hovered zone, clamped inside the window,
            // below the zone unless it would overflow.
            float clampedX = Mathf.Clamp(x, 4f, Mathf.Max(4f, 700f - width - 4f));
            float below = y + h + 2f;
            const float body = 332f; // window body height in px
            // Example: a resist label at y 266 with h 19 puts below at 287. A 52-tall tip would
            // end at 339, past 332, so it moves above to 266 − 52 − 2 = 212.
            if (below + h2 > body)
            {
                below = Mathf.Max(4f, y - h2 - 2f); // flip above when it overflows
            }

            // Design y grows downward, so it is negated for anchoredPosition.
            tipRoot.anchoredPosition = new Vector2(clampedX * Scale, -below * Scale);
            // Moved to the last sibling so it draws over the panels built before it.
            tipRoot.SetAsLastSibling();
            tipRoot.gameObject.SetActive(true);
            tipKey = key;
            tipUntil = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// Hides the tip if it has been built and forgets its key. It can run before BuildTip,
        /// since it checks tipRoot.
        /// </summary>
        private void HideTip()
        {
            if (tipRoot != null)
            {
                tipRoot.gameObject.SetActive(false);
            }

            tipKey = null;
        }

        /// <summary>
        /// A panel is a PanelBack fill that ignores raycasts, plus a PanelEdge outline.
        /// </summary>
        private RectTransform Panel(RectTransform parent, string name,
            float x, float y, float w, float h)
        {
            RectTransform panel = Place(parent, name, new Vector4(x, y, w, h));
            Image back = panel.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            Outline(panel, PanelEdge);
            return panel;
        }

        /// <summary>
        /// Same as Panel but in the darker box colours, used for the cells behind labels and
        /// values.
        /// </summary>
        private RectTransform Box(RectTransform parent, string name,
            float x, float y, float w, float h)
        {
            RectTransform box = Place(parent, name, new Vector4(x, y, w, h));
            Image back = box.gameObject.AddComponent<Image>();
            back.color = BoxBack;
            back.raycastTarget = false;
            Outline(box, BoxEdge);
            return box;
        }

        // A framed button with a centred caption, click-repeatable while held.
        private void ActionBox(RectTransform parent, string name, float x, float y,
            float w, float h, string caption, Color back, Color text, Action onPress)
        {
            RectTransform box = Place(parent, name, new Vector4(x, y, w, h));
            Image fill = box.gameObject.AddComponent<Image>();
            fill.color = back;
            // The fill is the raycast target, so the whole box is clickable, including the area
            // under the caption, which ignores raycasts.
            fill.raycastTarget = true;
            Outline(box, BoxEdge);
            Line(box, "Caption", 0, 0, w, h, caption,
                TextAnchor.MiddleCenter, text, 11);

            RanHudButton button = box.gameObject.AddComponent<RanHudButton>();
            button.Id = name;
            button.Init(fill, null, null);
            // The action runs once on press. Repeats then start after HoldDelay; they do not start
            // immediately. Apply never repeats.
            button.Pressed += () =>
            {
                onPress?.Invoke();
                // Delegate equality matches the Apply passed from BuildStatBlock, since both refer
                // to the same method on this instance, so the Send button never starts a repeat.
                if (onPress != (Action)Apply)
                {
                    BeginHoldRepeat(onPress);
                }
            };
            // Releasing any button clears the stored action, which ends the repeat started by
            // BeginHoldRepeat.
            button.Released += EndHoldRepeat;
        }

        // Holding a button repeats its click: first repeat after 0.7s, then
        // every 1/5s, and once held past 3.7s every 1/15s.
        private Action holdAction;
        private float holdNextAt;
        private float holdStartedAt;
        private const float HoldDelay = 0.7f;
        private const float HoldSlowRate = 5f;
        private const float HoldFastAfter = 3.7f;
        private const float HoldFastRate = 15f;

        /// <summary>
        /// Starts the repeat clock. The press has already run the action once, so the first repeat
        /// comes HoldDelay later.
        /// </summary>
        private void BeginHoldRepeat(Action action)
        {
            holdAction = action;
            holdStartedAt = Time.unscaledTime;
            holdNextAt = Time.unscaledTime + HoldDelay;
        }

        private void EndHoldRepeat()
        {
            holdAction = null;
        }

        /// <summary>
        /// Unity calls this when the window is disabled. Clearing the action keeps a button held at
        /// that moment from firing again once the window is re-enabled, and any open tip is closed.
        /// </summary>
        private void OnDisable()
        {
            holdAction = null;
            HideTip();
        }

        // Hiding the window abandons any unapplied pending points, so
        // re-showing must not resurrect stale +N rows.
        public override void Hide()
        {
            base.Hide();
            holdAction = null;

            // PendingChanged is raised only when something was actually cleared, so hiding an idle
            // window notifies no one.
            bool anyPending = false;
            for (int i = 0; i < pending.Length; i++)
            {
                if (pending[i] != 0)
                {
                    anyPending = true;
                    pending[i] = 0;
                }
            }

            // Runs after pending is zeroed, so each SetDerivedDelta(i, 0) call resets its row to
            // grey -.
            ClearDerivedDelta();

            if (anyPending)
            {
                Repaint();
                PendingChanged?.Invoke(pending);
            }
        }

        /// <summary>
        /// Runs each frame: it first times out an unhovered tip, then fires the held action when it
        /// is due.
        /// </summary>
        private void Update()
        {
            if (tipRoot != null && tipRoot.gameObject.activeSelf
                && !tipHover && Time.unscaledTime > tipUntil)
            {
                HideTip();
            }

            if (holdAction == null || Time.unscaledTime < holdNextAt)
            {
                return;
            }

            // The action fires at most once per frame, so at the 1/15s spacing the real rate also
            // depends on the frame rate.
            holdAction.Invoke();
            // Example: a press at t 0 runs once, then repeats at 0.7, 0.9, 1.1 and every 0.2s
            // after. Once more than 3.7s have passed since the press, the gap drops to about
            // 0.067s.
            float rate = Time.unscaledTime - holdStartedAt > HoldFastAfter ? HoldFastRate : HoldSlowRate;
            holdNextAt = Time.unscaledTime + (1f / rate);
        }

        /// <summary>
        /// Adds four 1-unit strips as children: top, bottom, left and right. Anchors stretch each
        /// strip along its edge and the offsets give its thickness, which is not multiplied by
        /// Scale.
        /// </summary>
        private void Outline(RectTransform target, Color colour)
        {
            // For the top strip, anchors (0,1)–(1,1) span the full width at the top, and
            // offsetMin.y of −1 gives it one unit of height going down.
            var edges = new (Vector2 min, Vector2 max, Vector2 lo, Vector2 hi)[]
            {
                (new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -1), new Vector2(0, 0)),
                (new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1)),
                (new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 0)),
                (new Vector2(1, 0), new Vector2(1, 1), new Vector2(-1, 0), new Vector2(0, 0)),
            };
            foreach (var edge in edges)
            {
                GameObject child = new GameObject("Edge",
                    typeof(RectTransform), typeof(Image));
                child.transform.SetParent(target, false);
                RectTransform rt = child.GetComponent<RectTransform>();
                rt.anchorMin = edge.min;
                rt.anchorMax = edge.max;
                rt.offsetMin = edge.lo;
                rt.offsetMax = edge.hi;
                Image image = child.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }

        /// <summary>
        /// Creates a Text cell in the base window Font, with the size given in design units and
        /// scaled here, so 11 at Scale 2 becomes 22. Overflow in both directions lets text spill
        /// past the cell rather than be cut off.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y,
            float w, float h, string text, TextAnchor anchor,
            Color colour, int size)
        {
            Text textComponent = Place(parent, name, new Vector4(x, y, w, h))
                .gameObject.AddComponent<Text>();
            textComponent.font = Font;
            textComponent.fontSize = Mathf.RoundToInt(size * Scale);
            textComponent.alignment = anchor;
            textComponent.color = colour;
            textComponent.text = text;
            textComponent.raycastTarget = false;
            textComponent.horizontalOverflow = HorizontalWrapMode.Overflow;
            textComponent.verticalOverflow = VerticalWrapMode.Overflow;
            return textComponent;
        }

        // The window shows no name, EXP or social details; these are kept
        // so the shared status wiring still compiles.
        public void SetName(string name)
        {
        }

        public void SetExp(long exp, long maxExp)
        {
        }

        // Only the maximums feed the HP / MP / SP rows of the derived table.
        public void SetVitals(int level, int hp, int maxHp, int mp, int maxMp,
            int sp, int maxSp)
        {
            // Rows 8, 9 and 10 are the HP, MP and SP rows of DerivedRows; the level and the
            // current values are not shown.
            SetDerived(8, maxHp);
            SetDerived(9, maxMp);
            SetDerived(10, maxSp);
        }

        // Detail/section tabs are not present in this window.
        public void SetSocial(string school, string className, string rank,
            string status, int activityPoint)
        {
        }

        /// <summary>
        /// Takes the confirmed stats and the free points. Any difference from committed clears
        /// pending and raises PendingChanged; otherwise it only repaints, so staged points survive
        /// repeated identical updates.
        /// </summary>
        public void SetAttributes(int pow, int dex, int spi, int intel, int str,
            int sta, int points)
        {
            int[] incoming = { pow, dex, spi, intel, str, sta };
            bool committedChanged = false;
            for (int i = 0; i < incoming.Length; i++)
            {
                if (committed[i] != incoming[i])
                {
                    committedChanged = true;
                }

                committed[i] = incoming[i];
            }

            // Replaced before Repaint, so the badge shows the new count minus any points still
            // staged, e.g. 10 with 3 staged shows 7.
            freePoints = points;

            // A confirmed value landing for a point we had staged means
            // the batch went through.
            if (committedChanged)
            {
                Array.Clear(pending, 0, pending.Length);
                Repaint();
                PendingChanged?.Invoke(pending);
            }
            else
            {
                Repaint();
            }
        }

        /// <summary>
        /// Copies the item bonuses into itemShare and repaints. The Int value is stored too, though
        /// no row shows it.
        /// </summary>
        public void SetAttributeItemShare(int pow, int dex, int spi, int intel,
            int str, int sta)
        {
            int[] incoming = { pow, dex, spi, intel, str, sta };
            for (int i = 0; i < incoming.Length && i < itemShare.Length; i++)
            {
                itemShare[i] = incoming[i];
            }

            Repaint();
        }

        public void SetAttributeSetShare(int pow, int dex, int spi, int intel,
            int str, int sta)
        {
            int[] incoming = { pow, dex, spi, intel, str, sta };
            for (int i = 0; i < incoming.Length && i < setShare.Length; i++)
            {
                setShare[i] = incoming[i];
            }

            Repaint();
        }

        /// <summary>
        /// Stages one point, but refuses once Remaining reaches zero: with freePoints 10 and 4 + 6
        /// already staged, a further press shows the notice instead.
        /// </summary>
        private void Raise(int index)
        {
            if (index < 0 || index >= pending.Length)
            {
                return;
            }

            if (Remaining() <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("แต้มสถานะหมดแล้ว"));
                return;
            }

            pending[index]++;
            Repaint();
            PendingChanged?.Invoke(pending);
        }

        /// <summary>
        /// Unstages one point but never goes below zero, so a held minus stops changing anything at
        /// zero and stops notifying listeners.
        /// </summary>
        private void Lower(int index)
        {
            if (index < 0 || index >= pending.Length)
            {
                return;
            }

            if (pending[index] <= 0)
            {
                return;
            }

            pending[index]--;
            Repaint();
            PendingChanged?.Invoke(pending);
        }

        /// <summary>
        /// Clears every staged point; PendingChanged fires even when nothing was staged.
        /// </summary>
        private void ResetPending()
        {
            Array.Clear(pending, 0, pending.Length);
            Repaint();
            PendingChanged?.Invoke(pending);
        }

        /// <summary>
        /// Sends nothing when no points are staged. Otherwise it builds a confirmation that lists
        /// each raised stat, such as "Pow +3  Dex +1", with the staged total of 4 as the first
        /// format argument.
        /// </summary>
        private void Apply()
        {
            // Never send a zero-point batch.
            if (Remaining() == freePoints)
            {
                return;
            }

            // Confirm before spending: a stat raise cannot be taken back.
            var sb = new StringBuilder();
            for (int i = 0; i < pending.Length && i < StatNames.Length; i++)
            {
                if (pending[i] <= 0)
                {
                    continue;
                }

                sb.Append(sb.Length > 0 ? "  " : string.Empty)
                    .Append(StatNames[i]).Append(" +").Append(pending[i]);
            }

            string message = Tr.F("ลงแต้มสเตตัส {0}\n{1}\nเมื่อยืนยันแล้วถอนแต้มคืนไม่ได้ ต้องการยืนยันไหม?", freePoints - Remaining(), sb.ToString());
            // Snapshot the pending batch now: the confirmation commits the
            // current points, not whatever the player adds before the
            // confirmation box is answered.
            int[] promised = (int[])pending.Clone();
            // Without a message box instance, the snapshot is sent straight away with no
            // confirmation.
            RanHudWindows msgBox = RanHudWindows.Instance;
            if (msgBox == null)
            {
                StatApplyPressed?.Invoke(promised);
                return;
            }

            // pending is not cleared here; SetAttributes clears it later, when it receives changed
            // stat values.
            msgBox.ClubBattleAsk.ShowConfirm(message, () => StatApplyPressed?.Invoke(promised));
        }

        /// <summary>
        /// Free points minus all staged points, e.g. freePoints 10 with pending 3, 0, 0, 0, 2, 0
        /// gives 5. Apply compares it with freePoints to detect an empty batch.
        /// </summary>
        private int Remaining()
        {
            int spent = 0;
            for (int i = 0; i < pending.Length; i++)
            {
                spent += pending[i];
            }

            return freePoints - spent;
        }

        /// <summary>
        /// Redraws the stat rows from committed, itemShare, setShare and pending, then the
        /// free-point badge. It does not touch the derived arrows; callers set those through
        /// SetDerivedDelta.
        /// </summary>
        private void Repaint()
        {
            for (int i = 0; i < committed.Length && i < statBase.Length; i++)
            {
                if (statBase[i] == null)
                {
                    continue;
                }

                statBase[i].text = committed[i].ToString();
                if (statItem[i] != null)
                {
                    // Example: itemShare 5 and setShare 2 give the item caption, two spaces, then
                    // the set caption; with only a set bonus, the set caption stands alone.
                    string item = itemShare[i] > 0
                        ? Tr.F("ไอเทม +{0}", itemShare[i])
                        : string.Empty;
                    if (setShare[i] > 0)
                    {
                        item = (item.Length > 0 ? item + "  " : string.Empty)
                            + Tr.F("เซ็ต +{0}", setShare[i]);
                    }

                    statItem[i].text = item;
                }

                bool raised = pending[i] > 0;
                // The staged count sits on the top line; the "awaiting
                // confirm" tag sits beneath it.
                statTotal[i].text = raised ? "+" + pending[i] : string.Empty;
                if (statPendTag[i] != null)
                {
                    statPendTag[i].text = raised
                        ? Tr.T("รอยืนยัน")
                        : string.Empty;
                }
            }

            if (pointText != null)
            {
                pointText.text = Remaining().ToString();
            }
        }

        /// <summary>
        /// Fills derived rows 0–7 and the five resist rows. The parameter order differs from the
        /// row order, so reqPa, reqSa and reqMa land on rows 3–5, and the resists are reordered to
        /// match ResistRows.
        /// </summary>
        public void SetCombatStats(int minDamage, int maxDamage, int defense, int hit,
            int avoid, int reqPa, int reqSa, int reqMa, int rFire, int rCold, int rElec,
            int rPois, int rSpir)
        {
            // Rows: ความแรงต่ำสุด ความแรงสูงสุด ป้องกัน ถนัด เล็ง พลังงาน
            // แม่นยำ หลบหลีก; HP MP SP come from SetVitals.
            SetDerived(0, minDamage);
            SetDerived(1, maxDamage);
            SetDerived(2, defense);
            SetDerived(3, reqPa);
            SetDerived(4, reqSa);
            SetDerived(5, reqMa);
            SetDerived(6, hit);
            SetDerived(7, avoid);
            SetResist(0, rFire);
            SetResist(1, rPois); // poison
            SetResist(2, rCold);
            SetResist(3, rSpir);
            SetResist(4, rElec);
        }

        /// <summary>
        /// Ignores rows that are out of range or have no Text, so callers need no bounds check.
        /// </summary>
        private void SetDerived(int row, int value)
        {
            if (row < 0 || row >= derivedValue.Length || derivedValue[row] == null)
            {
                return;
            }

            derivedValue[row].text = value.ToString();
        }

        // Marks a derived row by whether the current pending stats are
        // about to raise it (green ▲), lower it (red ▼) or leave it
        // (grey -). Only shown while points are staged.
        public void SetDerivedDelta(int row, int delta)
        {
            if (row < 0 || row >= derivedArrow.Length || derivedArrow[row] == null)
            {
                return;
            }

            // freePoints − Remaining() is the staged total, so a nonzero delta is forced to 0
            // while nothing is staged, and arrows appear only during a pending batch.
            if (delta != 0 && freePoints - Remaining() == 0)
            {
                delta = 0;
            }

            bool up = delta > 0;
            bool down = delta < 0;
            derivedArrow[row].text = up ? "▲" : down ? "▼" : "-";
            derivedArrow[row].color = up
                ? Rising
                : down ? ActionRed : TextDim;
            // The delta column shows the magnitude only, with direction given by arrow and colour:
            // −3 shows ▼ and 3, both in ActionRed.
            derivedItem[row].text = Mathf.Abs(delta).ToString();
            derivedItem[row].color = up
                ? Rising
                : down ? ActionRed : TextDim;
        }

        /// <summary>
        /// Resets every derived row to grey - and 0.
        /// </summary>
        public void ClearDerivedDelta()
        {
            for (int i = 0; i < derivedArrow.Length; i++)
            {
                SetDerivedDelta(i, 0);
            }
        }

        private void SetResist(int row, int value)
        {
            if (row < 0 || row >= resistValue.Length || resistValue[row] == null)
            {
                return;
            }

            resistValue[row].text = value.ToString();
        }

        /// <summary>
        /// Writes both option columns for a row. Percent rows use the custom format "0.00'%'",
        /// where the quoted % is a literal, so 12.5 shows 12.50% instead of being multiplied by
        /// 100; other rows round to a whole number, and a NaN fromItems leaves column B blank.
        /// </summary>
        public void SetOption(int row, float own, float fromItems)
        {
            if (row < 0 || row >= optionA.Length || optionA[row] == null)
            {
                return;
            }

            string format = OptionIsPercent[row] ? "0.00'%'" : "0";
            optionA[row].text = own.ToString(format);
            optionB[row].text = float.IsNaN(fromItems) ? string.Empty : fromItems.ToString(format);
        }
    }
}
