using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using OwnedItem = RanUnityClient.Network.GameSession.OwnedItem;
using ItemOption = RanUnityClient.Network.GameSession.ItemOption;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The "ข้อมูลผู้เล่น" info window for another character. A head line holds the
    /// name and the level / class / school line. Below it, the left column lists the
    /// six base stats, the HP / MP / SP caps and the four combat values. The middle
    /// column holds the worn-gear boxes, with a gear tab and a fashion / vehicle tab
    /// when the detailed worn set is known. The right column holds the scrolling list
    /// of learned skills. The window is built once on demand and shows whatever
    /// ShowInfo was last handed.
    /// </summary>
    public sealed class RanReferCharWindow : RanAtlasWindow
    {
        /// <summary>One learned skill of the info reply: the skill id and its rank.</summary>
        public struct SkillRef { public int Mid; public int Sid; public byte Rank; }

        /// <summary>One worn piece of the short reply: the slot, the item id and its grade.</summary>
        public struct WornSlotRef { public int Slot; public int Mid; public int Sid; public byte Grade; }

        /// <summary>One of the four legacy worn pieces: the item id and its grade.</summary>
        public struct WornRef
        {
            public int Mid;
            public int Sid;
            public byte Grade;
        }

        /// <summary>One worn piece of the detailed reply.</summary>
        public sealed class WornDetail
        {
            public bool Fashion;                // the fashion plane, else the gear plane
            public int Slot;                    // the slot the piece is worn in
            public RanUnityClient.Network.GameSession.OwnedItem Item;
        }

        /// <summary>The filled panel — the inspected character's name, class line,
        /// stats, worn pieces and skills. Detailed reads carry Details; the short
        /// answers carry WornAll or the four-piece Worn set.</summary>
        public sealed class Info
        {
            public string Name = string.Empty;
            /// <summary>The inspected character's key; 0 when the reply does not carry it.</summary>
            public int ChaNum;
            public int Level;
            /// <summary>The class index that resolves the class label.</summary>
            public int ClassIndex;
            public int School;                  // index into the school names; outside the range hides the school segment
            public int Sex;
            public int Pow;
            public int Str;
            public int Spi;
            public int Dex;
            public int Int;
            public int Sta;
            public int MaxHp;
            public int MaxMp;
            public int MaxSp;
            public int Defense;
            public int PowMelee;
            public int PowRange;
            public int PowMagic;
            /// <summary>
            /// Index 0..3 holds the pieces for slots 1, 2, 4 and 5 in that order; FindPiece and
            /// LegacyGrade both rely on this mapping.
            /// </summary>
            public readonly WornRef[] Worn = new WornRef[4];
            public List<SkillRef> Skills;                 // null when the reply carries no skill list
            public List<WornSlotRef> WornAll;             // the short reply's worn set
            public List<WornDetail> Details;              // the detailed worn set; null for the short answers
            public bool DetailHidden;                     // the inspected player hides the item details
        }

        /// <summary>Design-space metrics of the window.</summary>
        private static class Design
        {
            public const float Width = 960f;
            public const float Height = 450f;
            public const float Pad = 12f;
            public const float HeadH = 40f;
            public const float StatX = 12f;
            public const float StatW = 300f;
            public const float RowH = 27f;
            public const float GearX = 328f;
            public const float GearW = 360f;
            public const float GearIcon = 56f;
            public const float GearPitchX = 88f;
            public const float GearPitchY = 90f;
            public const float SkillX = 704f;
            public const float SkillW = 244f;
        }

        /// <summary>
        /// There is only one window per session, and ShowInfo refills it for each inspect.
        /// </summary>
        private static RanReferCharWindow instance;

        private Text nameText;
        private Text subText;
        private readonly Text[] baseVal = new Text[6];
        private readonly Text[] poolVal = new Text[3];
        private readonly Text[] combatVal = new Text[4];

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.12f, 1f);
        private static readonly Color CardBack = new Color(0.055f, 0.06f, 0.07f, 1f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        private static readonly Color TextDim = new Color(0.62f, 0.64f, 0.68f);
        private static readonly Color StatVal = new Color(0.7f, 0.9f, 1f);

        private static readonly string[] StatLabels = { "พลัง", "แข็งแกร่ง", "จิตวิญญาณ", "ว่องไว", "สติปัญญา", "อดทน" };
        private static readonly string[] PoolLabels = { "HP", "MP", "SP" };
        private static readonly string[] CombatLabels = { "ป้องกัน", "โจมตีประชิด", "โจมตีระยะไกล", "โจมตีเวทมนตร์" };
        private static readonly string[] SchoolNames = { "สว", "ฮ", "ฟ" };
        // The gear tab's boxes: the slot each box shows and its label.
        private static readonly (int slot, string label)[] GearSlots =
        {
            (0, "หมวก"), (1, "เสื้อ"), (2, "กางเกง"), (14, "เข็มขัด"), (3, "ถุงมือ"), (4, "รองเท้า"),
            (5, "อาวุธ"), (6, "มือซ้าย"), (7, "สร้อยคอ"), (8, "กำไล"),
            (9, "แหวนขวา"), (10, "แหวนซ้าย"),
            (15, "ต่างหู"), (16, "ต่างหู"),
            (17, "เครื่องประดับ"), (18, "เครื่องประดับ")
        };
        // The fashion / vehicle tab's boxes: the slot each box shows, whether it is read
        // from the fashion plane, and its label.
        private static readonly int[] ExtraSlot = { 0, 1, 2, 3, 4, 5, 14, 15, 13, 11, 12 };
        /// <summary>
        /// ExtraSlot, ExtraFashion and ExtraName are read by the same index and must stay the same
        /// length. That length must not exceed GearSlots.Length, because the box arrays are sized
        /// from GearSlots.
        /// </summary>
        private static readonly bool[] ExtraFashion = { true, true, true, true, true, true, true, true, false, false, false };
        private static readonly string[] ExtraName = { "หมวก", "เสื้อ", "กางเกง", "ถุงมือ", "รองเท้า", "อาวุธ", "ปีก", "ออร่ามังกร", "พาหนะ", "อาวุธชุด 2", "มือซ้ายชุด 2" };
        private static readonly Color TabOn = new Color(0.30f, 0.42f, 0.62f, 1f);
        private static readonly Color TabOff = new Color(0.17f, 0.18f, 0.21f, 1f);

        private readonly Image[] gearIcon = new Image[GearSlots.Length];
        private readonly Text[] gearGrade = new Text[GearSlots.Length];
        private readonly Text[] gearName = new Text[GearSlots.Length];
        private readonly GameObject[] gearRoot = new GameObject[GearSlots.Length];
        private readonly GameObject[] gearTap = new GameObject[GearSlots.Length];  // per-box tap surface
        /// <summary>
        /// A default OwnedItem marks an empty box; boxHas is the gate for taps.
        /// </summary>
        private readonly OwnedItem[] boxItem = new OwnedItem[GearSlots.Length];    // what each box shows (default == empty)
        private readonly bool[] boxHas = new bool[GearSlots.Length];               // box holds a catalogued piece (tappable)
        private Text gearHead;
        private GameObject tabGearGo, tabExtraGo;
        private Image tabGearFace, tabExtraFace;
        private Info shownInfo;                                                   // the panel's current data — feeds the tabs
        private int gearTab;                                                      // 0 = gear tab, 1 = fashion / vehicle tab
        private RanItemInfoWindow peekPanel;                                      // the detail window the last gear tap opened
        /// <summary>
        /// This is compared against the panel's generation on close, so a panel reused by a later
        /// tap is left open.
        /// </summary>
        private int peekGeneration;                                               // its DisplayGeneration at that time

        private readonly List<Text> skillRows = new List<Text>();
        private RectTransform skillContent;

        /// <summary>Parses the detailed worn-piece tail: a marker byte (at least 1), a
        /// record count, then per record a length byte followed by the slot byte
        /// (bit 7 = fashion plane, low 7 bits = slot), mid and sid (little-endian
        /// ushorts), a flag byte, three item bytes, the option-pair count and the
        /// 3-byte option pairs (at most five kept). The flags add, in order:
        ///   0x01 — 5 detail bytes;
        ///   0x02 — an 8-byte value;
        ///   0x04 — a second 8-byte value;
        ///   0x08 — a ushort count (1 when absent);
        ///   0x10 — the disguise mid and sid.
        /// Unknown trailing bytes of a record are skipped. Returns null on a torn or
        /// missing tail.</summary>
        public static List<WornDetail> ParseDetailTail(byte[] p, int o)
        {
            // A missing buffer, a negative offset, fewer than two bytes, or a marker byte of 0 all
            // mean there is no detailed tail, so the caller gets null rather than an empty list.
            if (p == null || o < 0 || o + 2 > p.Length || p[o] < 1) return null;
            int records = p[o + 1];
            o += 2;
            // The record count is a single byte, so at most 255 records are expected.
            var details = new List<WornDetail>(records);
            for (int r = 0; r < records; r++)
            {
                // Each record needs at least its length byte; running out here means the reply was
                // cut short.
                if (o >= p.Length) return null;
                int rlen = p[o++];
                int rend = o + rlen;
                // A record must cover the 10 fixed bytes and end inside the buffer. One bad record
                // voids the whole tail: null is returned, never a partial list.
                if (rlen < DetailFixedBytes || rend > p.Length) return null;
                // fb walks inside the record, while o stays at its start so the next record can be
                // found from rend.
                int fb = o;
                int raw = p[fb++];
                // Little-endian ushort: << binds tighter than |, so bytes 0x34 0x12 read as
                // 0x1234.
                int mid = p[fb] | p[fb + 1] << 8;
                fb += 2;
                int sid = p[fb] | p[fb + 1] << 8;
                fb += 2;
                int flags = p[fb++];
                byte prefix = p[fb++];
                byte grade = p[fb++];
                byte suffix = p[fb++];
                int n = p[fb++];
                // All option pairs must fit inside the record before any of them is read.
                if (fb + n * 3 > rend) return null;
                ItemOption[] options = null;
                if (n > 0)
                {
                    // Only five option slots are kept, but the loop still steps over every pair.
                    // With n = 7, five are stored and all 21 bytes are consumed, so the flag
                    // fields after them stay aligned.
                    options = new ItemOption[n < 5 ? n : 5];
                    for (int i = 0; i < n; i++)
                    {
                        if (i < options.Length)
                            options[i] = new ItemOption(p[fb], (short)(p[fb + 1] | p[fb + 2] << 8));
                        fb += 3;
                    }
                }
                byte[] detail = null;
                // The optional fields follow in flag-bit order (0x01, 0x02, 0x04, 0x08, 0x10).
                // Reading them in any other order would shift every later field.
                if ((flags & DetailFlagResist) != 0)
                {
                    if (fb + 5 > rend) return null;
                    detail = new byte[5];
                    for (int i = 0; i < 5; i++) detail[i] = p[fb + i];
                    fb += 5;
                }
                long expire = 0;
                if ((flags & DetailFlagBorn) != 0)
                {
                    if (fb + 8 > rend) return null;
                    expire = ReadLong(p, fb);
                    fb += 8;
                }
                long periodStart = 0;
                if ((flags & DetailFlagPeriodEx) != 0)
                {
                    if (fb + 8 > rend) return null;
                    periodStart = ReadLong(p, fb);
                    fb += 8;
                }
                // Without flag 0x08 the piece counts as a single item.
                int listCount = 1;
                if ((flags & DetailFlagCount) != 0)
                {
                    if (fb + 2 > rend) return null;
                    listCount = p[fb] | p[fb + 1] << 8;
                    fb += 2;
                }
                int disMid = 0, disSid = 0;
                if ((flags & DetailFlagDisguise) != 0)
                {
                    if (fb + 4 > rend) return null;
                    disMid = p[fb] | p[fb + 1] << 8;
                    disSid = p[fb + 2] | p[fb + 3] << 8;
                    fb += 4;
                }
                // Only the low 7 bits are the slot; bit 7 picks the plane. For example, 0x85 is
                // fashion slot 5.
                int slot = raw & 0x7F;
                var piece = new WornDetail
                {
                    Fashion = (raw & DetailFashionBit) != 0,
                    Slot = slot,
                    Item = new OwnedItem(slot, mid, sid, listCount, 0L, prefix, grade, suffix,
                        detail, expire, options, -1, false, false, 0, 0,
                        periodStart, disMid, disSid),
                };
                details.Add(piece);
                // The next record starts at rend, not fb, so bytes that a newer sender appends to
                // a record are stepped over.
                o = rend;                                    // forward-compat: skip trailing unknown bytes
            }
            return details;
        }

        /// <summary>Walks the same tail without parsing it: returns the byte that follows
        /// the records, or 0 when there is no tail or it is torn.</summary>
        public static int DetailTrailer(byte[] p, int o)
        {
            // This applies the same preconditions as ParseDetailTail. Note that a real trailing
            // byte of 0 reads the same as a missing or torn tail.
            if (p == null || o < 0 || o + 2 > p.Length || p[o] < 1) return 0;
            int records = p[o + 1];
            o += 2;
            for (int r = 0; r < records; r++)
            {
                if (o >= p.Length) return 0;
                int rlen = p[o++];
                // Only record lengths are checked here; option counts and flag fields inside a
                // record are not walked.
                if (rlen < DetailFixedBytes || o + rlen > p.Length) return 0;
                o += rlen;
            }
            if (o >= p.Length) return 0;                    // no trailing byte = a torn reply
            return p[o];
        }

        private static long ReadLong(byte[] p, int q)
        {
            // Little-endian 64-bit read. The low half is held as uint so that a set bit 31 does
            // not sign-extend into the high half. Bytes 01 00 00 00 02 00 00 00 give
            // 0x0000000200000001.
            uint lo = (uint)(p[q] | p[q + 1] << 8 | p[q + 2] << 16 | p[q + 3] << 24);
            return (long)((uint)(p[q + 4] | p[q + 5] << 8 | p[q + 6] << 16 | p[q + 7] << 24)) << 32 | lo;
        }

        // The detailed tail's record layout.
        private const int DetailFashionBit = 0x80;      // slot byte: the fashion (vs gear) plane
        /// <summary>
        /// 1 slot + 2 mid + 2 sid + 1 flags + 3 item bytes + 1 option count = 10.
        /// </summary>
        private const int DetailFixedBytes = 10;        // slot mid(2) sid(2) flags three item bytes nOptPairs
        private const int DetailFlagResist = 0x01;      // 5 detail bytes
        private const int DetailFlagBorn = 0x02;        // an 8-byte value
        private const int DetailFlagPeriodEx = 0x04;    // a second 8-byte value
        private const int DetailFlagCount = 0x08;       // a ushort count
        private const int DetailFlagDisguise = 0x10;    // the disguise mid and sid

        protected override string Title { get { return Tr.T("ข้อมูลผู้เล่น"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.92f; } }
        protected override bool IsDraggable { get { return true; } }

        /// <summary>Fills the panel from a server reply, building it on first use.</summary>
        public static void ShowInfo(Info info)
        {
            var canvas = FindCanvas();
            // With no canvas on screen, the reply is dropped silently.
            if (canvas == null) return;
            if (instance == null) instance = Create<RanReferCharWindow>(canvas);
            if (instance == null) return;
            // The detail panel opened for the previous character is closed before the new data is
            // filled in, so it cannot outlive the inspect it belongs to.
            instance.ClosePeek();
            instance.Fill(info);
            instance.Show();
        }

        public override void Hide()
        {
            // Closing this window also closes the item detail it opened, but only if that panel
            // still shows this window's piece.
            ClosePeek();
            base.Hide();
        }

        private void ClosePeek()
        {
            // The field is cleared before the check, so a panel is handled at most once.
            var p = peekPanel;
            peekPanel = null;
            // Only close a panel that still shows what this window opened in it: the
            // shared detail panel may have been reused by other taps since.
            if (p != null && p.IsOpen && p.DisplayGeneration == peekGeneration) p.Hide();
        }

        // The screen's UI root — the parent of the existing window, else the root
        // canvas with the highest sorting order.
        private static Transform FindCanvas()
        {
            // Once built, the window stays under the parent it was created in.
            if (instance != null) return instance.transform.parent;
            var all = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas fallback = null;
            foreach (var c in all)
            {
                // Only root canvases are candidates. The highest sortingOrder wins, and on a tie
                // the first one found is kept.
                if (c == null || !c.isRootCanvas) continue;
                if (fallback == null || c.sortingOrder > fallback.sortingOrder) fallback = c;
            }
            return fallback == null ? null : fallback.transform;
        }

        // A font size scaled with the window unit, never below 11.
        private int F(float px) { return Mathf.Max(11, Mathf.RoundToInt(px * Scale)); }

        private void OnGearTapped(int box)
        {
            // Boxes with no resolved item, including every hidden box, ignore taps.
            if (box < 0 || box >= boxHas.Length || !boxHas[box]) return;
            var piece = boxItem[box];
            // The item is looked up again at tap time; a piece the item table cannot resolve opens
            // nothing.
            if (RanItemTable.Get(piece.MainId, piece.SubId) == null) return;
            var hud = RanHudWindows.Instance;
            if (hud == null) return;
            var panel = hud.ItemInfo;
            if (panel == null) return;
            panel.DisplayInspected(piece);                  // the detail readout for the other character's worn piece
            if (shownInfo != null && shownInfo.DetailHidden)    // the inspected player hides the details
                RanHudMobile.Instance?.ShowNotice(Tr.T("ผู้เล่นคนนี้ปิดการแสดงรายละเอียดไอเทม - ดูค่าปรับเรทไม่ได้"));
            peekPanel = panel;                              // the panel we just opened — closed on reopen
            // The generation is read after DisplayInspected so that it matches the content this
            // tap put into the panel.
            peekGeneration = panel.DisplayGeneration;
        }

        /// <summary>Resolves a box to the worn piece the server sent for it (the
        /// detailed Details set), falling back to the short reply's WornAll, then the
        /// four-piece Worn set. Returns false for an empty box; 'detailed' marks a
        /// piece taken from Details.</summary>
        private static bool FindPiece(Info info, int slot, bool fashion,
                                      out OwnedItem piece, out bool detailed)
        {
            piece = default(OwnedItem);
            detailed = false;
            if (info == null) return false;
            if (info.Details != null)
                for (int d = 0; d < info.Details.Count; d++)
                {
                    var w = info.Details[d];
                    if (w != null && w.Fashion == fashion && w.Slot == slot)
                    {
                        piece = w.Item;
                        detailed = true;
                        return true;
                    }
                }
            if (fashion) return false;                      // the short answers carry no fashion rows
            if (info.WornAll != null)
            {
                // The list is searched from the end, so when a slot appears twice the last entry
                // wins.
                for (int i = info.WornAll.Count - 1; i >= 0; i--)
                {
                    var w = info.WornAll[i];
                    if (w.Slot == slot)
                    {
                        // RedrawGear reads this grade back through GradeDamage, so it must stay in
                        // this argument position.
                        piece = new OwnedItem(slot, w.Mid, w.Sid, 1, 0L, (byte)0, w.Grade, (byte)0, null, 0L, null);
                        return true;
                    }
                }
                // Once WornAll is present, the four-piece Worn set is never consulted, even for a
                // slot that WornAll lacks.
                return false;
            }
            // Only slots 1, 2, 4 and 5 exist in the four-piece set; every other slot shows empty.
            int li;
            switch (slot)
            {
                case 1: li = 0; break;
                case 2: li = 1; break;
                case 4: li = 2; break;
                case 5: li = 3; break;
                default: li = -1; break;
            }
            if (li < 0) return false;
            var r = info.Worn[li];
            if (r.Mid == 0 && r.Sid == 0) return false;     // slot left empty
            // This piece carries no grade; RedrawGear takes the grade from LegacyGrade instead.
            piece = new OwnedItem(slot, r.Mid, r.Sid, 1);
            return true;
        }

        // The grade of the four-piece Worn set's entry for a slot; 0 for other slots.
        private static int LegacyGrade(Info info, int slot)
        {
            // This mapping must match the switch in FindPiece.
            int li;
            switch (slot)
            {
                case 1: li = 0; break;
                case 2: li = 1; break;
                case 4: li = 2; break;
                case 5: li = 3; break;
                default: li = -1; break;
            }
            return li < 0 ? 0 : info.Worn[li].Grade;
        }

        // The icon child of a gear tile: fills the tile with a 3px inset, hidden until set.
        private Image ArtChild(RectTransform icon)
        {
            var go = new GameObject("Art", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(icon, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(3f * Scale, 3f * Scale);
            rt.offsetMax = new Vector2(-3f * Scale, -3f * Scale);
            var img = go.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            // The image stays disabled until RedrawGear assigns a sprite, so empty tiles show no
            // blank image.
            img.enabled = false;
            return img;
        }

        protected override void BuildContent()
        {
            const float gearTop = 44f;
            const float listTop = 70f;
            // The panel background behind all columns.
            var backRect = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var back = backRect.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            nameText = TextAt(Body, "Name", new Vector4(12f, 6f, 420f, 30f), string.Empty, TextAnchor.MiddleLeft,
                new Color?(Gold));                                                 // the character name
            nameText.fontSize = F(20f);
            nameText.fontStyle = FontStyle.Bold;
            subText = TextAt(Body, "Sub", new Vector4(442f, 6f, 506f, 30f), string.Empty, TextAnchor.MiddleLeft,
                new Color?(TextDim));                                              // the level / class / school line
            subText.fontSize = F(15f);

            // The stat panel: base stats in two columns, then the pool caps and the
            // combat values, labels left and values right-aligned.
            var statPanel = Place(Body, "Stats", new Vector4(Design.StatX, gearTop, Design.StatW, 394f));
            var panelBg = statPanel.gameObject.AddComponent<Image>();
            panelBg.color = CardBack;
            panelBg.raycastTarget = false;
            float y = 8f;
            const float colW = 140f;
            // Six base stats are laid out two per row. y advances after each odd index, so they
            // take three rows (8 to 89).
            for (int i = 0; i < 6; i++)
            {
                float col = 10f + (i % 2) * colW;
                var lab = TextAt(statPanel, "BL" + i, new Vector4(col, y, colW - 62f, Design.RowH), Tr.T(StatLabels[i]), TextAnchor.MiddleLeft,
                    new Color?(TextDim));
                lab.fontSize = F(14f);
                baseVal[i] = TextAt(statPanel, "BV" + i, new Vector4(col + colW - 62f, y, 56f, Design.RowH), "0", TextAnchor.MiddleRight,
                    new Color?(StatVal));
                baseVal[i].fontSize = F(15f);
                baseVal[i].fontStyle = FontStyle.Bold;
                if (i % 2 == 1) y += Design.RowH;
            }
            // The sections stack as follows: pools from y = 97 to 178, then combat rows from 186
            // to 294. This keeps them clear of the tap hint at 360 inside the 394-high panel.
            y += 8f;                                                    // section gap
            for (int i = 0; i < 3; i++)
            {
                var lab = TextAt(statPanel, "PL" + i, new Vector4(10f, y, 184f, Design.RowH), PoolLabels[i], TextAnchor.MiddleLeft,
                    new Color?(TextDim));
                lab.fontSize = F(14f);
                poolVal[i] = TextAt(statPanel, "PV" + i, new Vector4(194f, y, 96f, Design.RowH), "0", TextAnchor.MiddleRight,
                    new Color?(StatVal));
                poolVal[i].fontSize = F(15f);
                poolVal[i].fontStyle = FontStyle.Bold;
                y += Design.RowH;
            }
            y += 8f;                                                    // section gap
            for (int i = 0; i < 4; i++)                                 // the four combat rows
            {
                var lab = TextAt(statPanel, "CL" + i, new Vector4(10f, y, 184f, Design.RowH), Tr.T(CombatLabels[i]), TextAnchor.MiddleLeft,
                    new Color?(TextDim));
                lab.fontSize = F(14f);
                combatVal[i] = TextAt(statPanel, "CV" + i, new Vector4(194f, y, 96f, Design.RowH), "0", TextAnchor.MiddleRight,
                    new Color?(StatVal));
                combatVal[i].fontSize = F(15f);
                combatVal[i].fontStyle = FontStyle.Bold;
                y += Design.RowH;
            }
            gearHead = TextAt(Body, "GearHead", new Vector4(Design.GearX, gearTop, Design.GearW, 22f), Tr.T("อุปกรณ์สวมใส่"), TextAnchor.MiddleLeft,
                new Color?(TextDim));
            gearHead.fontSize = F(14f);
            TextAt(statPanel, "TapHint", new Vector4(10f, 360f, 280f, 26f), Tr.T("แตะไอเทมเพื่อดูรายละเอียด"), TextAnchor.MiddleLeft,
                new Color?(TextDim)).fontSize = F(14f);

            // The two-tab header over the gear boxes; shown only when the detailed worn
            // set is known, the background colour marks the live tab.
            tabGearGo = MakeTab("TabGear", new Vector4(Design.GearX - 2f, 38f, 172f, 30f), Tr.T("อุปกรณ์สวมใส่"), 0, out tabGearFace);
            tabExtraGo = MakeTab("TabExtra", new Vector4(Design.GearX + 176f, 38f, 172f, 30f), Tr.T("แฟชั่น / พาหนะ"), 1, out tabExtraFace);
            // The tabs stay hidden until an inspect with Details arrives; RedrawGear toggles them.
            tabGearGo.SetActive(false);
            tabExtraGo.SetActive(false);

            for (int k = 0; k < GearSlots.Length; k++)
            {
                // Sixteen boxes fill four rows. For example, k = 5 gives col 1 and row 1, so the
                // box sits at x = 416, y = 160.
                var col = k % 4;                                        // gear grid, 4 wide
                var row = k / 4;
                float bx = Design.GearX + col * Design.GearPitchX;
                float by = listTop + row * Design.GearPitchY;
                var tile = Place(Body, "Gear" + k, new Vector4(bx, by, Design.GearIcon, Design.GearIcon));
                gearRoot[k] = tile.gameObject;
                var shell = tile.gameObject.AddComponent<Image>();
                shell.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");                // the box face
                shell.raycastTarget = false;
                if (shell.sprite == null) shell.color = new Color(0f, 0f, 0f, 0.5f);    // no atlas — plain box shading
                gearIcon[k] = ArtChild(tile);                                            // the icon fills the tile
                // Enhancement grade stamp on the tile corner ("+N").
                gearGrade[k] = TextAt(tile, "G", new Vector4(0f, 38f, Design.GearIcon - 3f, 16f), string.Empty,
                    TextAnchor.MiddleRight, new Color?(Gold));
                gearGrade[k].fontSize = F(13f);
                gearGrade[k].fontStyle = FontStyle.Bold;
                gearName[k] = TextAt(Body, "GN" + k, new Vector4(bx - 12f, by + Design.GearIcon + 2f, 80f, 16f), Tr.T(GearSlots[k].label), TextAnchor.MiddleCenter,
                    new Color?(TextDim));
                gearName[k].fontSize = F(12f);
                WrapInside(gearName[k], 2);

                // Tap the box (and its label strip) → the item detail window.
                var tap = Place(Body, "GearTap" + k, new Vector4(bx - 14f, by - 2f, 84f, Design.GearIcon + 30f));
                var tapImg = tap.gameObject.AddComponent<Image>();
                // This is fully transparent but kept as a raycast target, since the Button needs a
                // Graphic to receive clicks.
                tapImg.color = new Color(0f, 0f, 0f, 0f);
                tapImg.raycastTarget = true;
                var tapBtn = tap.gameObject.AddComponent<Button>();
                tapBtn.transition = Selectable.Transition.None;
                // A C# for-loop variable is shared across iterations, so capturing k directly
                // would make every box report the final k.
                int box = k;                                             // per-iteration capture
                tapBtn.onClick.AddListener(() => OnGearTapped(box));
                gearTap[k] = tap.gameObject;
            }

            // The learned-skill list: a masked vertical scroller of one row per skill.
            TextAt(Body, "SkillHead", new Vector4(Design.SkillX, gearTop, Design.SkillW, 22f), Tr.T("สกิลที่เรียนแล้ว"), TextAnchor.MiddleLeft,
                new Color?(TextDim)).fontSize = F(14f);
            var viewport = Place(Body, "Skills", new Vector4(Design.SkillX, listTop, Design.SkillW, 368f));
            var viewBg = viewport.gameObject.AddComponent<Image>();
            viewBg.color = CardBack;
            // The viewport background takes raycasts so that drags over empty space between rows
            // still scroll the list.
            viewBg.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport, false);
            skillContent = content.GetComponent<RectTransform>();
            skillContent.anchorMin = new Vector2(0f, 1f);
            skillContent.anchorMax = new Vector2(1f, 1f);
            skillContent.pivot = new Vector2(0.5f, 1f);
            skillContent.offsetMin = Vector2.zero;
            skillContent.offsetMax = Vector2.zero;
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 2f * Scale;
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            var fit = content.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = skillContent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
        }

        // One tab header: a coloured face with a centred caption; a tap selects the tab.
        private GameObject MakeTab(string name, Vector4 win, string caption, int tab, out Image face)
        {
            var rt = Place(Body, name, win);
            face = rt.gameObject.AddComponent<Image>();
            face.color = TabOff;
            face.raycastTarget = true;
            var cap = TextAt(rt, "Label", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter,
                new Color?(TextOn));
            cap.fontSize = F(14f);
            cap.fontStyle = FontStyle.Bold;
            var button = rt.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => SelectGearTab(tab));
            return rt.gameObject;
        }

        private void SelectGearTab(int tab)
        {
            // Any request for the fashion tab falls back to the gear tab while there is no
            // detailed set.
            if (shownInfo == null || shownInfo.Details == null) tab = 0;  // without the detailed set only the gear tab exists
            // Tapping the tab that is already live plays no sound and does not repaint.
            if (gearTab == tab) return;
            gearTab = tab;
            RanAudioManager.Instance?.PlayUISound(201, 1f);
            RedrawGear();
        }

        private void Fill(Info info)
        {
            nameText.text = info.Name;
            string classLine = RanCharClassWord.Full(info.ClassIndex);
            // A school outside the name table drops the " · สถาบัน" segment entirely.
            string schoolText = info.School < 0 || info.School >= SchoolNames.Length ? string.Empty : Tr.T(SchoolNames[info.School]);
            // Separators are added only for non-empty parts, so a missing class or school leaves
            // no dangling " · ".
            subText.text = Tr.F("เลเวล {0}", info.Level) + (classLine.Length > 0 ? " · " + classLine : string.Empty)
                + (schoolText.Length > 0 ? Tr.F(" · สถาบัน {0}", schoolText) : string.Empty);
            int[] bases = { info.Pow, info.Str, info.Spi, info.Dex, info.Int, info.Sta };
            for (int i = 0; i < 6; i++) baseVal[i].text = bases[i].ToString("N0");
            int[] pools = { info.MaxHp, info.MaxMp, info.MaxSp };
            for (int i = 0; i < 3; i++) poolVal[i].text = pools[i].ToString("N0");
            int[] combat = { info.Defense, info.PowMelee, info.PowRange, info.PowMagic };
            for (int i = 0; i < 4; i++) combatVal[i].text = combat[i].ToString("N0");
            // shownInfo must be set before RedrawGear, which reads only this field.
            shownInfo = info;
            gearTab = 0;                                                     // each new inspect opens the gear tab
            RedrawGear();

            // Skill rows are pooled: existing rows are reused first, and new ones are created only
            // when the list is longer than any seen before.
            int shown = 0;
            if (info.Skills != null)
                foreach (var s in info.Skills)
                {
                    var skill = RanSkillTable.Get(s.Mid, s.Sid);
                    // A skipped skill does not use up a row, so the shown rows stay contiguous.
                    if (skill == null) continue;                              // a skill this client's table does not know
                    Text row;
                    if (shown < skillRows.Count) row = skillRows[shown];
                    else
                    {
                        var go = new GameObject("S", typeof(RectTransform));
                        go.transform.SetParent(skillContent, false);
                        // The row height follows the window scale, like the font sizes.
                        go.AddComponent<LayoutElement>().preferredHeight = 22f * Scale;
                        row = go.AddComponent<Text>();
                        row.font = nameText.font;
                        row.alignment = TextAnchor.MiddleLeft;
                        row.fontSize = F(13f);
                        row.raycastTarget = false;
                        skillRows.Add(row);
                    }
                    row.gameObject.SetActive(true);
                    row.text = string.Format("{0}  Lv.{1}", skill.Name, s.Rank);     // name + rank
                    row.color = TextOn;
                    shown++;
                }
            // Rows left over from a longer earlier list are hidden rather than destroyed.
            for (int i = shown; i < skillRows.Count; i++) skillRows[i].gameObject.SetActive(false);
        }

        // Repaints the gear boxes from the shown info for the live tab: the detailed
        // set when present, else the short replies (gear tab only).
        private void RedrawGear()
        {
            var info = shownInfo;
            if (info == null) return;
            // Tabs exist only with the detailed set. Without it, the plain heading shows and the
            // gear tab is forced.
            bool hasDetails = info.Details != null;
            if (!hasDetails) gearTab = 0;
            gearHead.gameObject.SetActive(!hasDetails);
            tabGearGo.SetActive(hasDetails);
            tabExtraGo.SetActive(hasDetails);
            tabGearFace.color = gearTab == 0 ? TabOn : TabOff;
            tabExtraFace.color = gearTab == 1 ? TabOn : TabOff;
            // The gear tab uses all 16 boxes and the fashion / vehicle tab uses 11, so boxes 11 to
            // 15 are hidden there.
            int count = gearTab == 0 ? GearSlots.Length : ExtraSlot.Length;  // boxes used by the live tab
            for (int k = 0; k < GearSlots.Length; k++)
            {
                bool active = k < count;
                gearRoot[k].SetActive(active);
                gearName[k].gameObject.SetActive(active);
                gearTap[k].SetActive(active);
                // Data is reset before the inactive skip, so a hidden box can never be tapped with
                // the previous tab's piece.
                boxHas[k] = false;                                           // inactive tiles reset too
                boxItem[k] = default(OwnedItem);
                if (!active) continue;
                int slot = gearTab == 0 ? GearSlots[k].slot : ExtraSlot[k];
                bool fashion = gearTab != 0 && ExtraFashion[k];
                string label = gearTab == 0 ? GearSlots[k].label : ExtraName[k];
                bool filled = FindPiece(info, slot, fashion, out var piece, out bool detailed);
                var item = filled ? RanItemTable.Get(piece.MainId, piece.SubId) : null;
                int grade = 0;
                if (filled)
                {
                    // A detailed piece is graded from its item data only when the table knows the
                    // item; otherwise it shows no stamp.
                    if (detailed) grade = item != null ? RanItemCustom.DisplayGrade(piece) : 0;
                    else if (info.WornAll != null) grade = piece.GradeDamage;   // short reply: the wire grade
                    else grade = LegacyGrade(info, slot);                // the four-piece set's grade
                }
                gearIcon[k].sprite = item == null ? null : item.Icon;
                gearIcon[k].enabled = item != null && item.Icon != null;
                gearGrade[k].text = grade > 0 ? "+" + grade : string.Empty;
                gearName[k].text = filled && item != null ? item.Name : Tr.T(label);
                // Empty boxes show the dulled slot name.
                gearName[k].color = filled ? TextOn : TextDim;
                // A piece the item table cannot resolve still fills the box, shown with the slot
                // label, but it is not tappable.
                boxHas[k] = filled && item != null;                          // tappable box (item lookup resolved)
                boxItem[k] = piece;
            }
        }
    }
}
