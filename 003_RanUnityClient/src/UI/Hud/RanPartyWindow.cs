/*
 * Builds and runs the party window. It has a header with the item and money split conditions and
 * Finder, Invite and Options buttons, a goal line, eight member rows, and modal overlays for
 * member actions, confirmations, invitations, option changes and the party goal. BuildContent
 * creates every widget once. Refresh then refills the rows from RanPartyClient, or from
 * GameSession alone when there is no party; it runs when the window is toggled open, when it is
 * enabled, and whenever RanPartyClient.Changed fires. Update re-reads only the local player's
 * coordinates and bars, every 15th frame. A row tap opens an action sheet, and its leave, kick,
 * delegate and dissolve entries pass through a yes/no dialog before calling RanPartyClient.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// หน้าต่างปาร์ตี้ — รายชื่อสมาชิก, เงื่อนไขแบ่งไอเท็ม/เงิน, เป้าหมายปาร์ตี้ และเมนูจัดการสมาชิก
    /// </summary>
    public sealed class RanPartyWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one shared window. Toggle creates it on first use, and IsShown and Close both accept
        /// it still being null before that.
        /// </summary>
        private static RanPartyWindow instance;
        /// <summary>
        /// Layout sizes in window units. The Touch-dependent values are static readonly, so they
        /// are fixed once when this nested class is first used; a later switch of
        /// RanPcSkillBar.UsesPcLayout does not change them.
        /// </summary>
        private static class Design
        {
            public const float Width  = 520f;
            public const float Height = 434f;
            public const float Pad    = 6f;

            /// <summary>เลย์เอาต์สำหรับจอสัมผัส (ไม่ใช่เลย์เอาต์ PC)</summary>
            private static bool Touch => !RanPcSkillBar.UsesPcLayout;
            /// <summary>
            /// HeadY is the same in both layouts. Only the header height and the elements below it
            /// grow on touch.
            /// </summary>
            public static readonly float HeadY        = Touch ? 4f  : 4f;
            public static readonly float HeadH        = Touch ? 46f : 32f;
            public static readonly float GoalY        = Touch ? 52f : 38f;
            public static readonly float GoalH        = Touch ? 30f : 28f;
            /// <summary>
            /// Rows start below the goal strip with a small gap. On PC the strip ends at 38 + 28 =
            /// 66 and rows start at 74; on touch it ends at 52 + 30 = 82 and rows start at 86.
            /// </summary>
            public static readonly float RowsY        = Touch ? 86f : 74f;
            public static readonly float RowH         = Touch ? 39f : 40f;
            /// <summary>
            /// RowPitch is the distance between the tops of consecutive rows. The pitch minus the
            /// row height leaves a 4-unit gap in both layouts (44 − 40 and 43 − 39).
            /// </summary>
            public static readonly float RowPitch     = Touch ? 43f : 44f;
            public static readonly float ButtonW      = Touch ? 100f : 84f;
            public static readonly float ButtonH      = Touch ? 42f : 28f;
            public static readonly float SheetW       = Touch ? 340f : 240f;
            public static readonly float SheetRowH    = Touch ? 58f : 44f;
            public static readonly float AskW         = Touch ? 400f : 320f;
            public static readonly float AskH         = Touch ? 200f : 150f;
            public static readonly float AskBtnW      = Touch ? 150f : 120f;
            public static readonly float AskBtnH      = Touch ? 54f : 40f;
            public static readonly float OptW         = Touch ? 440f : 360f;
            public static readonly float OptRowH      = Touch ? 52f : 40f;
            public static readonly float HeadTextW    = Touch ? 180f : 224f;

            /// <summary>
            /// Fixed column positions measured from the window's left edge. BuildRow subtracts Pad
            /// from each X because row children are placed inside a row that itself starts at Pad,
            /// so the name text sits at 34 − 6 = 28 inside the row.
            /// </summary>
            public const float NameX  = 34f;
            public const float NameW  = 150f;
            public const float LevelX = 186f;
            public const float LevelW = 48f;
            /// <summary>
            /// The Right text spans 240 to 514 and shows a map name or the offline label when the
            /// bars are hidden. The bars (244 to 424) and coordinates (430 to 514) use the same
            /// space when the member is on the local map.
            /// </summary>
            public const float RightX = 240f;
            public const float RightW = 274f;
            public const float BarX   = 244f;
            public const float BarW   = 180f;
            public const float CoordX = 430f;
            public const float CoordW = 84f;
        }

        /// <summary>
        /// Palette shared by the panels, rows and overlays. RowSelf highlights the local player's
        /// row, and RowEmpty fills unused slots.
        /// </summary>
        private static readonly Color PanelBack  = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge  = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowBack    = new Color(0.14f, 0.145f, 0.16f, 1f);
        private static readonly Color RowSelf    = new Color(0.18f, 0.21f, 0.26f, 1f);
        private static readonly Color RowEmpty   = new Color(0.115f, 0.12f, 0.13f, 1f);
        private static readonly Color RowEdge    = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn     = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff    = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold       = new Color(1.00f, 0.86f, 0.36f);
        private static readonly Color HpCol      = new Color(0.80f, 0.17f, 0.17f);
        private static readonly Color MpCol      = new Color(0.24f, 0.34f, 0.86f);
        private static readonly Color BarBack    = new Color(0, 0, 0, 0.6f);
        /// <summary>
        /// Level text colour for a member whose max HP is known (above zero) and whose HP is zero
        /// or less.
        /// </summary>
        private static readonly Color DeadLevel  = new Color(1f, 0.25f, 0.25f);

        /// <summary>
        /// False until the first Toggle has created the window, and false whenever it is hidden.
        /// </summary>
        public static bool IsShown => instance != null && instance.IsOpen;

        /// <summary>
        /// Creates the window under the given canvas on the first call only; later calls ignore the
        /// argument. It then flips the open state and refreshes only when the window has just
        /// opened.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance == null) instance = Create<RanPartyWindow>(canvas);
            instance.Toggle();
            if (instance.IsOpen) instance.Refresh();
        }

        /// <summary>
        /// Hides the window if it exists; does nothing if it was never created.
        /// </summary>
        public static void Close()
        {
            if (instance != null) instance.Hide();
        }

        /// <summary>
        /// Always eight slots. Refresh loops over rows.Length, so only the first eight roster
        /// entries can appear.
        /// </summary>
        private readonly Row[] rows = new Row[8];
        private Text optionText, noteText;
        private RectTransform inviteButton, optionButton;
        private Text inviteLabel, optionLabel;
        private RectTransform sheet, confirm, nameEntry, optionSheet;
        private Text confirmText;
        /// <summary>
        /// Callback for the confirmation dialog's Yes button. Each Ask call replaces it.
        /// </summary>
        private Action confirmYes;
        private InputField nameField;
        /// <summary>
        /// Working copies of the item and money choices in the option sheet. They are loaded from
        /// RanPartyClient.Option when the sheet opens and sent only when OK is pressed.
        /// </summary>
        private int optItem, optMoney;
        private Text optItemLabel, optMoneyLabel;
        private Text goalText;
        private RectTransform goalButton, goalSheet;
        private InputField goalNoteField;
        /// <summary>
        /// Goal currently picked in the goal sheet, from 1 to 4. It is preset to the party's
        /// current goal, or to 1 when no goal is set.
        /// </summary>
        private int goalPick;
        /// <summary>
        /// Goal buttons in the order 1, 2, 3, 4, so PaintGoalPicks can pair list index i with
        /// goals[i].
        /// </summary>
        private readonly List<RanHudButton> goalPickButtons = new List<RanHudButton>();

        protected override string Title => RanGameWord.Get("PARTY_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.84f;

        /// <summary>
        /// Creates the background, header text, buttons, goal strip, eight rows and the no-party
        /// note, then fills them through Refresh. Refresh returns early while rows[0] is null, so
        /// any call made before this method finishes does nothing.
        /// </summary>
        protected override void BuildContent()
        {
            Panel(Body, "Back", 0f, 0f, Design.Width, Design.Height);

            optionText = TextAt(Body, "Options", new Vector4(10f, Design.HeadY, Design.HeadTextW, Design.HeadH), string.Empty,
                               TextAnchor.MiddleLeft, TextOn);
            // The font follows the window Scale but never drops below 9. At Scale 0.5, 12 × 0.5 =
            // 6, which is raised to 9.
            optionText.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            WrapInside(optionText, 1);

            // The buttons are laid out from the right edge. Options sits at rightEdge − ButtonW,
            // Invite one button width plus 6 further left, and Finder two such steps left. On PC:
            // rightEdge 514, Options at 430, Invite at 340, Finder at 250, and by = 4 + (32 − 28)
            // / 2 = 6.
            float rightEdge = Design.Width - Design.Pad;
            float bx = rightEdge - Design.ButtonW;
            float by = Design.HeadY + (Design.HeadH - Design.ButtonH) * 0.5f;
            optionButton = RectButton(Body, "Option", new Vector4(bx, by, Design.ButtonW, Design.ButtonH),
                                      RanGameWord.Get("PARTY_RENEWAL_INFO_TEXT", 1), out optionLabel, ShowOptionSheet);
            inviteButton = RectButton(Body, "Invite", new Vector4(bx - Design.ButtonW - 6f, by, Design.ButtonW, Design.ButtonH),
                                      Tr.T("ชวนตี้"), out inviteLabel, ShowNameEntry);

            // ปุ่มค้นหาตี้ — เปิดหน้าต่างค้นหาปาร์ตี้ (RanPartyFinderWindow)
            RectButton(Body, "Finder", new Vector4(bx - (Design.ButtonW + 6f) * 2f, by, Design.ButtonW, Design.ButtonH),
                       Tr.T("ค้นหาตี้"), out _, () => RanPartyFinderWindow.Toggle(transform.parent),
                       new Color(1f, 0.92f, 0.7f));
            // The goal text takes the width left over after the 104-wide button and a 12 gap: 520
            // − 12 − 104 − 12 = 392.
            float goalBtnW = 104f;
            goalText = TextAt(Body, "Goal", new Vector4(10f, Design.GoalY, Design.Width - Design.Pad * 2f - goalBtnW - 12f, Design.GoalH), string.Empty,
                             TextAnchor.MiddleLeft, Gold);
            goalText.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            WrapInside(goalText, 1);
            // The goal button is inset 2 units from the top and bottom of the goal strip.
            goalButton = RectButton(Body, "GoalSet", new Vector4(rightEdge - goalBtnW, Design.GoalY + 2f, goalBtnW, Design.GoalH - 4f),
                                    Tr.T("ตั้งเป้าหมาย"), out _, ShowGoalSheet, new Color(0.80f, 0.94f, 1f));

            // Rows are built in index order, so rows[i] is the slot whose tap reports index i to
            // OnRowTapped.
            for (int i = 0; i < rows.Length; i++) rows[i] = BuildRow(i);

            // The note sits just below the first row, where the single self row leaves space while
            // there is no party. Refresh shows it only in that case.
            noteText = TextAt(Body, "Note", new Vector4(Design.Pad, Design.RowsY + Design.RowPitch + 6f, Design.Width - Design.Pad * 2f, 30f),
                              RanGameText.Get("PARTY_RENEWAL_NONPARTY_TEXT"),
                              TextAnchor.MiddleCenter, TextOff);
            noteText.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            Refresh();
        }

        /// <summary>
        /// Builds one slot at the height RowsY + index × RowPitch; for PC index 3 that is 74 + 3 ×
        /// 44 = 206. The slot holds a mark, name, level, HP/MP bars, coordinates and a right-side
        /// text. A transparent tap layer added last covers the whole row and forwards releases as
        /// OnRowTapped(index).
        /// </summary>
        private Row BuildRow(int index)
        {
            float y = Design.RowsY + index * Design.RowPitch;
            var row = new Row();
            row.Root = Place(Body, $"Slot{index}", new Vector4(Design.Pad, y, Design.Width - Design.Pad * 2f, Design.RowH));
            row.Back = row.Root.gameObject.AddComponent<Image>();
            row.Back.color = RowEmpty;
            row.Back.raycastTarget = true;
            Outline(row.Root, RowEdge);

            // ช่องหมายเลขแถว (★ = หัวตี้)
            const float markW = 28f;
            row.Mark = TextAt(row.Root, "Mark", new Vector4(4f, 0f, markW, Design.RowH), string.Empty,
                              TextAnchor.MiddleCenter, Gold);
            row.Mark.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            row.Name = TextAt(row.Root, "Name", new Vector4(Design.NameX - Design.Pad, 0f, Design.NameW, Design.RowH), string.Empty,
                              TextAnchor.MiddleLeft, TextOn);
            row.Name.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            row.Level = TextAt(row.Root, "Level", new Vector4(Design.LevelX - Design.Pad, 0f, Design.LevelW, Design.RowH), string.Empty,
                               TextAnchor.MiddleLeft, TextOn);
            row.Level.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));

            // แถบ HP / MP
            const float barW = Design.BarW, barH = 11f, barX = Design.BarX - Design.Pad, hpY = 8f, mpY = 23f;
            // The HP bar is 11 units high at y 8 inside the row. The MP bar below it, at y 23, is
            // 3 units thinner; both are BarW wide.
            row.HpTrack = Place(row.Root, "HpTrack", new Vector4(barX, hpY, barW, barH));
            Image hpBack = row.HpTrack.gameObject.AddComponent<Image>(); hpBack.color = BarBack; hpBack.raycastTarget = false;
            row.HpFill = Fill(row.HpTrack, HpCol);
            row.MpTrack = Place(row.Root, "MpTrack", new Vector4(barX, mpY, barW, barH - 3f));
            Image mpBack = row.MpTrack.gameObject.AddComponent<Image>(); mpBack.color = BarBack; mpBack.raycastTarget = false;
            row.MpFill = Fill(row.MpTrack, MpCol);

            row.Coord = TextAt(row.Root, "Coord", new Vector4(Design.CoordX - Design.Pad, 0f, Design.CoordW, Design.RowH), string.Empty,
                               TextAnchor.MiddleRight, TextOn);
            row.Coord.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            row.Right = TextAt(row.Root, "Right", new Vector4(Design.RightX - Design.Pad, 0f, Design.RightW, Design.RowH), string.Empty,
                               TextAnchor.MiddleLeft, TextOff);
            row.Right.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));

            // พื้นที่แตะทั้งแถว
            var tap = Place(row.Root, "Tap", new Vector4(0f, 0f, Design.Width - Design.Pad * 2f, Design.RowH));
            Image hit = tap.gameObject.AddComponent<Image>(); hit.color = new Color(1, 1, 1, 0); hit.raycastTarget = true;
            // The background stops catching raycasts, so taps land on the transparent tap image
            // added above it.
            row.Back.raycastTarget = false;
            row.Button = tap.gameObject.AddComponent<RanHudButton>();
            row.Button.Id = "party_slot" + index;
            row.Button.Init(hit, null, null);
            // The index is copied into a local so each row's closure keeps its own slot number.
            int captured = index;
            row.Button.Released += () => OnRowTapped(captured);
            return row;
        }

        /// <summary>
        /// Adds a child image inset 1 unit inside the track. It is set to horizontal fill from the
        /// left, so fillAmount from 0 to 1 sets the bar length.
        /// </summary>
        private static Image Fill(RectTransform track, Color colour)
        {
            var go = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(track, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(1f, 1f); rt.offsetMax = new Vector2(-1f, -1f);
            var image = go.GetComponent<Image>();
            image.color = colour; image.raycastTarget = false;
            image.sprite = RanHudSkin.Load("solid"); image.type = Image.Type.Filled; image.fillMethod = Image.FillMethod.Horizontal; image.fillOrigin = 0;
            return image;
        }

        // ---------------- Lifecycle ----------------

        private void OnEnable()
        {
            // Subscribes so that party changes redraw the window. OnDisable removes the handler,
            // so the static event does not call a disabled window.
            RanPartyClient.Changed += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            RanPartyClient.Changed -= Refresh;
        }

        private void Update()
        {
            // Runs only while the window is open and in a party, on every 15th frame (about four
            // times a second at 60 fps). It touches only the local player's row.
            if (IsOpen && RanPartyClient.InParty && Time.frameCount % 15 == 0)
                RefreshSelfCoords();
        }

        // ---------------- Refresh ----------------

        private void Refresh()
        {
            // Nothing to fill until BuildContent has created the rows.
            if (rows[0] == null) return;
            bool grouped = RanPartyClient.InParty;
            bool leader = RanPartyClient.IsMaster;

            // The split conditions are shown only in a party, using the word table's labels for
            // item and money.
            optionText.text = grouped
                ? $"[{RanGameWord.Get("PARTY_MODAL_CONDITION", 0)} : {RanPartyClient.Option.ItemWord}]  [{RanGameWord.Get("PARTY_MODAL_CONDITION", 1)} : {RanPartyClient.Option.MoneyWord}]"
                : string.Empty;
            // Options is shown only to a party leader. Invite is shown to anyone without a party
            // or to the leader, so ordinary members see neither button.
            optionButton.gameObject.SetActive(grouped && leader);
            inviteButton.gameObject.SetActive(!grouped || leader);
            noteText.gameObject.SetActive(!grouped);

            // เป้าหมายปาร์ตี้ — มีตี้แล้วแสดงเป้าหมาย, ยังไม่มีตี้แสดงคำอธิบาย
            if (goalText != null)
                goalText.text = grouped
                    ? Tr.F("เป้าหมาย: {0}", new object[] { RanPartyClient.GoalLine(RanPartyClient.Goal, RanPartyClient.GoalNote) })
                    : Tr.T("เป้าหมาย: มีตี้แล้วหัวตี้ตั้งได้ (เก็บเวล / ล่าบอส / กิจกรรม / อื่นๆ)");
            // The goal text is gold only in a party with a non-zero goal; otherwise it is drawn in
            // the dimmed text colour.
            if (goalText != null) goalText.color = grouped && RanPartyClient.Goal != 0 ? Gold : TextOff;
            if (goalButton != null) goalButton.gameObject.SetActive(grouped && leader);

            // ไม่มีปาร์ตี้: แสดงตัวเองแถวเดียว
            var roster = new List<RanPartyClient.Member>();
            // In a party the roster is RanPartyClient.Members. Without one it is a single member
            // built from GameSession fields.
            if (grouped) roster.AddRange(RanPartyClient.Members);
            else roster.Add(new RanPartyClient.Member
            {
                ChaNum = GameSession.ChaNum, Name = GameSession.Name, Level = GameSession.Level,
                MapId = GameSession.MapId, Hp = GameSession.Hp, MaxHp = GameSession.MaxHp,
                Mp = GameSession.Mp, MaxMp = GameSession.MaxMp, ClassIndex = GameSession.ClassIndex,
            });

            // Every slot is visited. Slots beyond the roster are blanked, their bars hidden, their
            // button disabled, and their ChaNum set to 0, which OnRowTapped treats as empty.
            for (int i = 0; i < rows.Length; i++)
            {
                Row row = rows[i];
                if (i >= roster.Count)
                {
                    row.ChaNum = 0;
                    row.Back.color = RowEmpty;
                    row.Mark.text = row.Name.text = row.Level.text = row.Right.text = row.Coord.text = string.Empty;
                    row.HpTrack.gameObject.SetActive(false);
                    row.MpTrack.gameObject.SetActive(false);
                    row.Button.Interactable = false;
                    continue;
                }

                RanPartyClient.Member m = roster[i];
                bool self = m.ChaNum == GameSession.ChaNum;
                // The master star only applies in a party; the solo row always shows its number.
                bool isMaster = grouped && m.ChaNum == RanPartyClient.MasterChaNum;
                row.ChaNum = m.ChaNum;
                row.Back.color = self ? RowSelf : RowBack;
                row.Button.Interactable = true;

                // The master gets a star; other rows get their 1-based slot number, e.g. slot
                // index 2 shows "3".
                row.Mark.text = isMaster ? "★" : (i + 1).ToString();
                row.Name.text = m.Name;
                row.Level.text = $"Lv.{m.Level}";
                // ตาย = Lv สีแดง
                row.Level.color = m.MaxHp > 0 && m.Hp <= 0 ? DeadLevel : TextOn;
                // For the local player, live GameSession HP, MP, level and map overwrite the
                // member's values. The bars and map comparison below then use those values, and
                // the level text is rewritten.
                if (self)
                {
                    m.Hp = GameSession.Hp; m.MaxHp = GameSession.MaxHp;
                    m.Mp = GameSession.Mp; m.MaxMp = GameSession.MaxMp;
                    m.Level = GameSession.Level; m.MapId = GameSession.MapId;
                    row.Level.text = $"Lv.{m.Level}";
                }

                // Bars and coordinates need the member to be online and on the local player's map.
                // After the overwrite above, the local player always has a matching map ID, so
                // only an Offline flag can hide their bars.
                bool sameMap = !m.Offline && m.MapId == GameSession.MapId;
                row.Name.color = m.Offline ? new Color(0.45f, 0.46f, 0.5f) : TextOn;

                row.HpTrack.gameObject.SetActive(sameMap);
                row.MpTrack.gameObject.SetActive(sameMap);
                if (sameMap)
                {
                    // Ratio clamped to 0..1, and 0 when the maximum is unknown, to avoid dividing
                    // by zero. HP 450 of 600 gives 0.75.
                    row.HpFill.fillAmount = m.MaxHp > 0 ? Mathf.Clamp01((float)m.Hp / m.MaxHp) : 0f;
                    row.MpFill.fillAmount = m.MaxMp > 0 ? Mathf.Clamp01((float)m.Mp / m.MaxMp) : 0f;
                    row.Right.text = string.Empty;
                    row.Coord.text = CoordsOf(m, self);
                }
                else if (m.Offline)
                {
                    row.Right.text = Tr.T("ออฟไลน์");
                    row.Coord.text = string.Empty;
                    // Offline grey replaces the level colour chosen earlier, including the dead
                    // red.
                    row.Level.color = new Color(0.45f, 0.46f, 0.5f);
                }
                else
                {
                    // อยู่คนละแผนที่ — แสดงชื่อแผนที่
                    RanMapAxis.Info info = RanMapAxis.Resolve(m.MapId);
                    // The map name comes from RanMapAxis first, then from RanMapCatalog. If both
                    // fail, the raw map ID number is shown.
                    row.Right.text = info != null ? info.Name : (RanMapCatalog.Resolve(m.MapId) ?? m.MapId.ToString());
                    row.Coord.text = string.Empty;
                }
            }
        }

        /// <summary>อัปเดตพิกัดและ HP/MP ของแถวตัวเอง</summary>
        private void RefreshSelfCoords()
        {
            // Updates only the local player's row, and only while its bars are visible, meaning it
            // was on the local map at the last Refresh. Other rows keep the values Refresh gave
            // them.
            foreach (Row row in rows)
            {
                if (row == null || row.ChaNum != GameSession.ChaNum || !row.HpTrack.gameObject.activeSelf) continue;
                row.Coord.text = CoordsOf(null, true);
                row.HpFill.fillAmount = GameSession.MaxHp > 0 ? Mathf.Clamp01((float)GameSession.Hp / GameSession.MaxHp) : 0f;
                row.MpFill.fillAmount = GameSession.MaxMp > 0 ? Mathf.Clamp01((float)GameSession.Mp / GameSession.MaxMp) : 0f;
            }
        }

        /// <summary>
        /// Turns a world position into map grid coordinates. For the local player, the position
        /// comes from the scene object tagged Player, or else one named PlayerCharacter or Player.
        /// For others it comes from the member's reported Position when HasPosition is set. The
        /// conversion always uses GameSession.MapId; Refresh calls this only for same-map members.
        /// Returns empty when no position is found or TryMapPos fails.
        /// </summary>
        private static string CoordsOf(RanPartyClient.Member m, bool self)
        {
            Vector3 pos;
            if (self)
            {
                GameObject player = GameObject.FindWithTag("Player")
                                  ?? GameObject.Find("PlayerCharacter")
                                  ?? GameObject.Find("Player");
                if (player == null) return string.Empty;
                pos = player.transform.position;
            }
            else
            {
                if (m == null || !m.HasPosition) return string.Empty;
                pos = m.Position;
            }

            if (!RanMapAxis.TryMapPos(GameSession.MapId, pos, out int x, out int y)) return string.Empty;
            // Each axis is padded to three digits: x 7, y 125 becomes "007 / 125".
            return $"{x:000} / {y:000}";
        }

        // ---------------- Tap ----------------

        private void OnRowTapped(int index)
        {
            Row row = rows[index];
            // Empty slots and the solo row have no menu.
            if (row == null || row.ChaNum == 0) return;
            if (!RanPartyClient.InParty) return; // ยังไม่มีตี้ ไม่มีเมนู

            int cha = row.ChaNum;
            bool self = cha == GameSession.ChaNum;
            bool leader = RanPartyClient.IsMaster;
            // The name comes from the party list, or is empty if the member is not found. It
            // serves as the sheet caption and the whisper target.
            string name = RanPartyClient.Find(cha)?.Name ?? string.Empty;

            // Entries depend on role. Another member's row offers whisper, plus delegate and kick
            // for the leader. The player's own row offers leave, plus dissolve for the leader.
            // Every entry except whisper first asks for confirmation.
            var items = new List<(string Text, Action Act)>();
            if (!self)
            {
                items.Add((RanGameWord.Get("PARTY_RENEWAL_POPUP_MENU_TEXT", 1), () =>
                {
                    // Whispering submits "/w name" through the chat manager, then closes the party
                    // window.
                    RanChatManager.Instance?.Submit("/w " + name);
                    Hide();
                }));
                if (leader)
                {
                    // "!= true" also passes when Find returns null, because null is not true. The
                    // delegate entry is therefore hidden only for a member found and marked
                    // Offline.
                    if (RanPartyClient.Find(cha)?.Offline != true)
                        items.Add((RanGameWord.Get("PARTY_RENEWAL_POPUP_MENU_TEXT", 0), () => Ask(RanGameText.Get("PARTY_DELEGATE_TEXT"), () => RanPartyClient.GiveLead(cha))));
                    items.Add((RanGameWord.Get("PARTY_RENEWAL_POPUP_MENU_TEXT", 6), () => Ask(RanGameText.Get("PARTY_EXPULSION_TEXT"), () => RanPartyClient.Kick(cha))));
                }
            }
            else
            {
                items.Add((RanGameWord.Get("PARTY_RENEWAL_INFO_TEXT", 8), () => Ask(RanGameText.Get("PARTY_SECEDE_TEXT"), RanPartyClient.Leave)));
                if (leader)
                    items.Add((RanGameWord.Get("PARTY_RENEWAL_INFO_TEXT", 3), () => Ask(RanGameText.Get("PARTY_RELEASE_PARTY_TEXT"), RanPartyClient.Dissolve)));
            }

            ShowSheet(name, items);
        }

        // ---------------- ชีท + ถามยืนยัน + ชวนตี้ + ตั้งค่า ----------------

        private void ShowSheet(string caption, List<(string, Action)> items)
        {
            // Sheet height is 8 pad + 26 caption + items × (rowH + 6) + a cancel row + 8 pad.
            // Three items on PC give 8 + 26 + 150 + 44 + 8 = 236, and the sheet is centred in the
            // window.
            CloseOverlay(ref sheet);
            float w = Design.SheetW;
            float rowH = Design.SheetRowH;
            float pad = 8f;
            float h = pad + 26f + items.Count * (rowH + 6f) + rowH + pad;
            float x = (Design.Width - w) * 0.5f;
            float y = (Design.Height - h) * 0.5f;
            sheet = Overlay("Sheet", x, y, w, h);

            TextAt(sheet, "Caption", new Vector4(0f, pad, w, 22f), caption, TextAnchor.MiddleCenter, Gold)
                .fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            float yy = pad + 26f;
            foreach ((string text, Action act) in items)
            {
                // Copies the action to a local so each button's closure keeps its own action.
                Action action = act;
                RectButton(sheet, "Item", new Vector4(pad, yy, w - pad * 2f, rowH), text, out _,
                           () => { CloseOverlay(ref sheet); action?.Invoke(); });
                yy += rowH + 6f;
            }
            RectButton(sheet, "Cancel", new Vector4(pad, yy, w - pad * 2f, rowH), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), out _,
                       () => CloseOverlay(ref sheet), new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// Opens a centred yes/no dialog holding the question, and stores the Yes action in
        /// confirmYes. No only closes the dialog.
        /// </summary>
        private void Ask(string question, Action yes)
        {
            CloseOverlay(ref confirm);
            float w = Design.AskW;
            float h = Design.AskH;
            confirm = Overlay("Confirm", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h);
            confirmYes = yes;

            TextAt(confirm, "Title", new Vector4(0f, 6f, w, 22f), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 0), TextAnchor.MiddleCenter, Gold)
                .fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            confirmText = TextAt(confirm, "Text", new Vector4(10f, 32f, w - 20f, 60f), question, TextAnchor.MiddleCenter, TextOn);
            confirmText.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            confirmText.horizontalOverflow = HorizontalWrapMode.Wrap;

            float bw = Design.AskBtnW;
            float bh = Design.AskBtnH;
            // Both buttons sit 10 units above the bottom and are centred with a 16-unit gap: Yes
            // ends 8 left of centre and No starts 8 right of it.
            float by = h - bh - 10f;
            RectButton(confirm, "Yes", new Vector4(w * 0.5f - bw - 8f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), out _,
                       () => { Action act = confirmYes; CloseOverlay(ref confirm); act?.Invoke(); });
            RectButton(confirm, "No", new Vector4(w * 0.5f + 8f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), out _,
                       () => CloseOverlay(ref confirm), new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// Opens the invite dialog with a single-line name field. OK trims the text and sends
        /// RanPartyClient.Invite(0, name) only when something is left; a blank or all-space entry
        /// just closes the dialog.
        /// </summary>
        private void ShowNameEntry()
        {
            CloseOverlay(ref nameEntry);
            float w = 340f, h = 140f;
            nameEntry = Overlay("NameEntry", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h);
            TextAt(nameEntry, "Title", new Vector4(0f, 6f, w, 22f), Tr.T("ชวนตี้"), TextAnchor.MiddleCenter, Gold)
                .fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            RectTransform field = Place(nameEntry, "Field", new Vector4(14f, 36f, w - 28f, 40f));
            Image fieldImage = field.gameObject.AddComponent<Image>();
            fieldImage.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldImage.raycastTarget = true;
            Outline(field, RowEdge);
            Text text = TextAt(field, "Text", new Vector4(8f, 0f, w - 44f, 40f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            text.supportRichText = false;
            nameField = field.gameObject.AddComponent<InputField>();
            nameField.textComponent = text;
            // Names are limited to 16 characters on one line.
            nameField.characterLimit = 16;
            nameField.lineType = InputField.LineType.SingleLine;

            float bw = 120f, bh = 40f;
            float by = h - bh - 10f;
            RectButton(nameEntry, "Ok", new Vector4(w * 0.5f - bw - 8f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), out _, () =>
            {
                string target = nameField != null ? nameField.text.Trim() : string.Empty;
                CloseOverlay(ref nameEntry);
                if (target.Length > 0) RanPartyClient.Invite(0, target);
            });
            RectButton(nameEntry, "Cancel", new Vector4(w * 0.5f + 8f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), out _,
                       () => CloseOverlay(ref nameEntry), new Color(0.85f, 0.85f, 0.85f));
            // Focuses the field so typing can start at once.
            nameField.ActivateInputField();
        }

        /// <summary>
        /// Leader only. Shows two cycling combos for the item and money split, loaded from the
        /// current option, and sends the change on OK.
        /// </summary>
        private void ShowOptionSheet()
        {
            if (!RanPartyClient.IsMaster) return;
            CloseOverlay(ref optionSheet);
            float rowH = Design.OptRowH;
            float w = Design.OptW;
            // Height is title 36 + 10 + two rows + 8 + button + 20. On PC that is 36 + 10 + 80 + 8
            // + 40 + 20 = 194.
            float h = 36f + 10f + rowH * 2f + 8f + Design.AskBtnH + 20f;
            optionSheet = Overlay("OptionSheet", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h);
            optItem = RanPartyClient.Option.Item;
            optMoney = RanPartyClient.Option.Money;

            TextAt(optionSheet, "Title", new Vector4(0f, 6f, w, 22f), RanGameWord.Get("PARTY_RENEWAL_INFO_TEXT", 1), TextAnchor.MiddleCenter, Gold)
                .fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            TextAt(optionSheet, "ItemStatic", new Vector4(14f, 36f, 120f, rowH), RanGameWord.Get("PARTY_MODAL_CONDITION", 0),
                   TextAnchor.MiddleLeft, TextOn).fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            // Each press steps the choice 0 → 1 → 2 → 3 → 0 and shows the matching word from the
            // PARTY_MODAL_ITEM_OPTION table.
            RectButton(optionSheet, "ItemCombo", new Vector4(140f, 36f, w - 154f, rowH), string.Empty, out optItemLabel,
                       () => { optItem = (optItem + 1) % 4; optItemLabel.text = RanGameWord.Get("PARTY_MODAL_ITEM_OPTION", optItem); });
            optItemLabel.text = RanGameWord.Get("PARTY_MODAL_ITEM_OPTION", Mathf.Clamp(optItem, 0, 3));

            float y2 = 36f + rowH + 8f;
            TextAt(optionSheet, "MoneyStatic", new Vector4(14f, y2, 120f, rowH), RanGameWord.Get("PARTY_MODAL_CONDITION", 1),
                   TextAnchor.MiddleLeft, TextOn).fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            RectButton(optionSheet, "MoneyCombo", new Vector4(140f, y2, w - 154f, rowH), string.Empty, out optMoneyLabel,
                       () => { optMoney = (optMoney + 1) % 4; optMoneyLabel.text = RanGameWord.Get("PARTY_MODAL_MONEY_OPTION", optMoney); });
            optMoneyLabel.text = RanGameWord.Get("PARTY_MODAL_MONEY_OPTION", optMoney);

            float bw = Design.AskBtnW;
            float bh = Design.AskBtnH;
            float by = h - bh - 10f;
            RectButton(optionSheet, "Ok", new Vector4(w * 0.5f - bw - 8f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), out _, () =>
            {
                // Choices are clamped to 0..3 before sending. The current Filter value is passed
                // through unchanged in the new option.
                int item = Mathf.Clamp(optItem, 0, 3);
                int money = Mathf.Clamp(optMoney, 0, 3);
                CloseOverlay(ref optionSheet);
                RanPartyClient.ChangeOption(new RanPartyOption(item, money, RanPartyClient.Option.Filter));
            });
            RectButton(optionSheet, "Cancel", new Vector4(w * 0.5f + 8f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), out _,
                       () => CloseOverlay(ref optionSheet), new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// Leader only. Shows four goal buttons in a 2 × 2 grid and a short note field. OK sends
        /// the picked goal and trimmed note, Clear sends goal 0 with an empty note, and Cancel only
        /// closes.
        /// </summary>
        private void ShowGoalSheet()
        {
            if (!RanPartyClient.IsMaster) return;
            // The button list is cleared before the new buttons are added, so indices match the
            // fresh sheet.
            CloseOverlay(ref goalSheet);
            goalPickButtons.Clear();
            float w = 380f, h = 250f;
            goalSheet = Overlay("GoalSheet", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h);
            // Goal 0 means no goal, so the picker starts on goal 1 in that case.
            goalPick = RanPartyClient.Goal == 0 ? 1 : RanPartyClient.Goal;

            TextAt(goalSheet, "Title", new Vector4(0f, 6f, w, 22f), Tr.T("เป้าหมายปาร์ตี้"), TextAnchor.MiddleCenter, Gold)
                .fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            // เลือกเป้าหมาย 4 แบบ (ตัวที่เลือกอยู่เป็นสีทอง)
            int[] goals = { 1, 2, 3, 4 };
            for (int i = 0; i < goals.Length; i++)
            {
                int goal = goals[i];
                // i / 2 gives the grid row and i % 2 the column. i = 3 gives y = 34 + 46 = 80 and
                // x = 14 + 182 = 196.
                float y = 34f + i / 2 * 46f, x = 14f + i % 2 * 182f;
                RanHudButton btn = RectButton(goalSheet, "Goal" + goal, new Vector4(x, y, 170f, 40f),
                                              RanPartyClient.GoalWord(goal), out _,
                                              () => { goalPick = goal; PaintGoalPicks(); }).GetComponent<RanHudButton>();
                // RectButton returns a RectTransform; the RanHudButton it carries is fetched so
                // its face colour can be repainted.
                if (btn != null)
                {
                    goalPickButtons.Add(btn);
                }
            }
            PaintGoalPicks();

            TextAt(goalSheet, "NoteStatic", new Vector4(14f, 126f, w - 28f, 20f), Tr.T("โน้ตสั้น ๆ (ใส่หรือไม่ใส่ก็ได้)"),
                   TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            RectTransform field = Place(goalSheet, "NoteField", new Vector4(14f, 148f, w - 28f, 40f));
            Image fieldImage = field.gameObject.AddComponent<Image>();
            fieldImage.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldImage.raycastTarget = true;
            Outline(field, RowEdge);
            Text text = TextAt(field, "Text", new Vector4(8f, 0f, w - 44f, 40f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            text.supportRichText = false;
            Text ph = TextAt(field, "Ph", new Vector4(8f, 0f, w - 44f, 40f), Tr.T("เช่น บอสชั้น 3, รอบ 2 ทุ่ม"), TextAnchor.MiddleLeft,
                            new Color(0.5f, 0.52f, 0.56f));
            ph.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            goalNoteField = field.gameObject.AddComponent<InputField>();
            goalNoteField.textComponent = text;
            goalNoteField.placeholder = ph;
            goalNoteField.characterLimit = 24;
            goalNoteField.lineType = InputField.LineType.SingleLine;
            // Prefills the current note so OK without editing keeps it.
            goalNoteField.text = RanPartyClient.GoalNote;

            float bw = 110f, bh = 40f;
            float by = h - bh - 10f;
            RectButton(goalSheet, "GoalClear", new Vector4(14f, by, 118f, bh), Tr.T("ล้างเป้าหมาย"), out _, () =>
            {
                CloseOverlay(ref goalSheet);
                RanPartyClient.SendSetGoal(0, string.Empty);
            }, new Color(0.85f, 0.85f, 0.85f));
            RectButton(goalSheet, "GoalOk", new Vector4(142f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), out _, () =>
            {
                // The goal and trimmed note are read before the sheet is closed. The note may be
                // empty.
                int goal = goalPick;
                string note = goalNoteField != null ? goalNoteField.text.Trim() : string.Empty;
                CloseOverlay(ref goalSheet);
                RanPartyClient.SendSetGoal(goal, note);
            });
            RectButton(goalSheet, "GoalCancel", new Vector4(258f, by, bw, bh), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), out _,
                       () => CloseOverlay(ref goalSheet), new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>ระบายสีปุ่มเป้าหมาย — ตัวที่เลือกเป็นสีทอง</summary>
        private void PaintGoalPicks()
        {
            int[] goals = { 1, 2, 3, 4 };
            // The loop is bounded by both lengths, so a short button list is tolerated.
            for (int i = 0; i < goalPickButtons.Count && i < goals.Length; i++)
            {
                if (goalPickButtons[i] == null) continue;
                goalPickButtons[i].SetFaceColor(goals[i] == goalPick ? Gold : new Color(0.72f, 0.74f, 0.78f));
            }
        }

        /// <summary>
        /// Delegates to CloseModalOverlay with the caller's field, so each overlay kind is closed
        /// through its own reference.
        /// </summary>
        private void CloseOverlay(ref RectTransform overlay) { CloseModalOverlay(ref overlay); }

        // ---------------- Framework ----------------

        private RectTransform Overlay(string name, float x, float y, float w, float h)
            => ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);

        /// <summary>
        /// Non-interactive background rectangle with an outline, used for the window's back panel.
        /// </summary>
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rect = Place(parent, name, new Vector4(x, y, w, h));
            Image back = rect.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            Outline(rect, PanelEdge);
            return rect;
        }

        /// <summary>
        /// Creates a sliced-sprite button with a bold centred label. Setting
        /// pixelsPerUnitMultiplier to 1 / Scale ties the slice border size to the window scale; the
        /// 0.01 floor keeps the division finite. The button ID is "party_" plus the lowercased
        /// name, e.g. "party_goalok", and a release runs onRelease if it is not null.
        /// </summary>
        private RectTransform RectButton(RectTransform parent, string name, Vector4 win, string caption, out Text label,
                                         Action onRelease, Color? tint = null)
        {
            RectTransform rect = Place(parent, name, win);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = tint ?? Color.white;
            image.raycastTarget = true;
            label = TextAt(rect, "Label", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;

            var btn = rect.gameObject.AddComponent<RanHudButton>();
            btn.Id = "party_" + name.ToLowerInvariant();
            btn.Init(image, null, label);
            btn.Released += () => onRelease?.Invoke();
            return rect;
        }

        /// <summary>
        /// Draws a 1-unit border inside the rectangle using four child images anchored to its
        /// edges. The top strip spans anchors (0,1)–(1,1) with offsetMin.y −1. The bottom has
        /// offsetMax.y 1, the left offsetMax.x 1, and the right offsetMin.x −1.
        /// </summary>
        private void Outline(RectTransform target, Color colour)
        {
            var edges = new[]
            {
                (new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -1), new Vector2(0, 0)),
                (new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1)),
                (new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 0)),
                (new Vector2(1, 0), new Vector2(1, 1), new Vector2(-1, 0), new Vector2(0, 0)),
            };
            foreach ((Vector2 amin, Vector2 amax, Vector2 offMin, Vector2 offMax) in edges)
            {
                var go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(target, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = amin; rt.anchorMax = amax; rt.offsetMin = offMin; rt.offsetMax = offMax;
                var image = go.GetComponent<Image>();
                image.color = colour; image.raycastTarget = false;
            }
        }

        /// <summary>แถวสมาชิกหนึ่งช่อง</summary>
        private sealed class Row
        {
            /// <summary>
            /// Widgets of one member slot. ChaNum is the character number shown in it, or 0 for an
            /// empty slot.
            /// </summary>
            public RectTransform Root;
            public Image Back;
            public RanHudButton Button;
            public Text Mark, Name, Level, Right, Coord;
            public RectTransform HpTrack, MpTrack;
            public Image HpFill, MpFill;
            public int ChaNum;
        }
    }
}
